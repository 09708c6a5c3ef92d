/*
 * Adds output, counter and sensor commands to the Spinel device. Each static method sends one
 * instruction with MasterSendAndReceive to the given protocol and address and decodes the reply,
 * and each instance overload passes the inherited Protocol and Address. Counter replies are a
 * tagged stream parsed by DecodeCounterMessage, while sensor replies are a sensor number byte
 * followed by fixed 30-byte records. When GetOutput or GetCounter cannot decode a reply, the zero
 * result becomes ACK_INVALID_DATA. GetSensorValue returns null values when the exchange fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using AppLib.Lib.Protocol.Modbus;
using AppLib.Lib.Protocol.Spinel;
using UtilsLib;

namespace AppLib.Lib.Device
{
  public class PapagoSpinel : DeviceSpinel
  {
    public PapagoSpinel()
      : base()
    { }
    public PapagoSpinel(SpinelProtocol protocol)
      : base(protocol)
    { }
    public PapagoSpinel(SpinelProtocol protocol, byte addr)
      : base(protocol,addr)
    { }

    /// <summary>
    /// Instrukce
    /// </summary>
    public const int INST_SET_OUTPUT = 0x20;
    /// <summary>
    /// Same value as the base INST_GET_DIGITAL_OUTPUTS, and INST_SET_OUTPUT above repeats the base
    /// value 0x20.
    /// </summary>
    public const int INST_GET_OUTPUT = 0x30;

    public const int INST_GET_COUNTER = 0x60;
    public const int INST_GET_SENSOR = 0x58;


    /// <summary>
    /// Nastavení výstupu
    /// </summary>
    /// <param name="spinel"></param>
    /// <param name="addr"></param>
    /// <param name="output"></param>
    /// <param name="state"></param>
    /// <returns></returns>
    public static int SetOutput(SpinelProtocol spinel, int addr, int output,bool state)
    {
      int ret = -1;

      byte[] resp;
      // The output number in the low bits and 0x80 for the state, as out_list builds it.
      byte[] param = new byte[] { (byte)(state ? (0x80 | output) : output) };
			// For output 3 switched on the parameter is 0x83, and switched off it is 0x03. Only
			// the return code of the exchange is passed back.
			ret = spinel.MasterSendAndReceive(addr, (byte)INST_SET_OUTPUT, param, out resp);

      return ret;
    }

    public int SetOutput(int output,bool state)
    {
      return SetOutput(Protocol,Address, output, state);
    }


    public static int GetOutput(SpinelProtocol spinel, int addr, int output, out bool state)
    {
      int ret = -1;
      state = false;

      byte[] resp;
      // No parameter goes with this request, and any non-zero first data byte counts as on.
      ret = spinel.MasterSendAndReceive(addr, (byte)INST_GET_OUTPUT,null, out resp);
      if (ret == 0)
      {
        // The state byte follows the 7 header bytes and comes before the checksum and end byte.
        if (!(resp.Length < 10))
        {
          state = resp[SpinelProtocol.DataPosition] != 0;
        }
        else
        {
          // Returns ACK_INVALID_DATA for a reply with no data byte.
          ret = SpinelProtocol.ACK_INVALID_DATA;
        }
      }

      return ret;
    }
    public int GetOutput(int output, out bool state)
    {
      return GetOutput(Protocol, Address, output, out state);
    }
 

    /// <summary>
    /// Fields not named by a tag in the reply keep these defaults, so Value stays "0" and Unit
    /// stays empty.
    /// </summary>
    public class Counter
    {
      
      public int Channel = 0;
      public bool InputState = false;
      public int Status = 0;

      public uint Count = 0;
      public double FloatCount = 0;
      public string Value = "0";
      public string Unit = string.Empty;
      public int Decimals = 0;

      public uint RawCount = 0;
      public string RawValue = "0";
    }

    /// <summary>
    /// Dekódování paketu v průběhu čtení stavu čítače
    /// </summary>
    /// <param name="msg"></param>
    /// <returns></returns>
    
    public static Counter[] DecodeCounterMessage(byte[] msg)
    {
      bool ok = true;
      List<Counter> count_arr = new List<Counter>(6);

      ByteBuffer bb = new ByteBuffer(msg, true);
      // Reading starts at the first data byte, and DecreaseSize drops the tail so that Available
      // counts only the payload.
      bb.ReadIndex = SpinelProtocol.DataPosition;

      Counter c = null;
      bb.DecreaseSize(SpinelProtocol.TailSize);

      try
      {
        // Each tag needs at least one following byte, so a single trailing byte ends the loop and
        // is ignored. An empty payload yields an empty array, not null.
        while (bb.Available >= 2)
        {
          var tag = bb.Read_Byte();
          // Tag 0x00 opens a new counter and every other tag fills the current one, so data before
          // the first 0x00 is rejected. For payload 00 02 01 01 the result is one counter with
          // Channel 2 and InputState true.
          if ((tag != 0) && (c == null)) throw new Exception();

          switch (tag)
          {
            case 0x00:
              c = new Counter();
              count_arr.Add(c);
              c.Channel = bb.Read_Byte(); break;
            case 0x01:
              c.InputState = bb.Read_Byte() != 0; break;
            case 0x02:
              c.Status = bb.Read_Byte(); break;
            case 0x03:
              // Multi-byte fields check the remaining length first, so a cut-off value is rejected
              // rather than read past the payload.
              if (bb.Available < 4) throw new Exception();
              c.Count = bb.Read_UInt32(); break;
            case 0x04:
              if (bb.Available < 4) throw new Exception();
              c.FloatCount = bb.Read_Single(); break;
            case 0x05:
              if (bb.Available < 10) throw new Exception();
              c.Value = bb.Read_String(10,null).Trim(); break;
            case 0x06:
              if (bb.Available < 10) throw new Exception();
              c.Unit = bb.Read_String(10, null).Trim(); break;
            case 0x07:
              c.Decimals = bb.Read_Byte(); break;
            case 0x08:
              if (bb.Available < 4) throw new Exception();
              c.RawCount = bb.Read_UInt32(); break;
            case 0x09:
              if (bb.Available < 10) throw new Exception();
              c.RawValue = bb.Read_String(10, null).Trim(); break;
            default:
              throw new Exception();
          }
        }
      }
      catch
      {
        // Any failure, including an unknown tag, discards the counters already decoded.
        ok = false;
      }

      return ok ? count_arr.ToArray() : null;
    }



    public static int GetCounter(SpinelProtocol spinel, int addr, int output, out Counter[] counts_array)
    {
      int ret = -1;
      counts_array = null;

      byte[] resp;
      // The output number travels as one parameter byte.
      ret = spinel.MasterSendAndReceive(addr, INST_GET_COUNTER, new byte[] { (byte)output }, out resp);
      if (ret == 0)
      {
        counts_array = DecodeCounterMessage(resp);
        if (counts_array == null)
        {
          // Returns ACK_INVALID_DATA when the counter reply cannot be decoded.
          ret = SpinelProtocol.ACK_INVALID_DATA;
        }          
      }

      return ret;
    }

    public int GetCounter(int output, out Counter[] counts_array)
    {
      return GetCounter(Protocol, Address, output, out counts_array);
    }



    public class SensorValue
    {
      public int SensorNumber = 0;
      public int ValueNumber = 0;
      public int Type = 0;
      public int Status = 0;
      public int Unit = 0;
      public string UnitText = string.Empty;

      public int ValueInt = 0;
      public double Value = 0;
      public string ValueText = string.Empty;
    }

    /// <summary>
    /// Čtení hodnot sensoru
    /// </summary>
    /// <param name="spinel"></param>
    /// <param name="addr"></param>
    /// <param name="sensor"></param>
    /// <param name="values"></param>
    /// <returns></returns>
    public static int GetSensorValue(SpinelProtocol spinel, int addr, int sensor,out SensorValue[] values)
    {
      byte[] resp;
			int ret = spinel.MasterSendAndReceive(addr, INST_GET_SENSOR, new byte[]{(byte)sensor}, out resp);
		  if(ret == 0)
      {
        ByteBuffer bb = SpinelProtocol.GetPacketData(resp);
        // Each record is 1+1+1+1+10+2+4+10 = 30 bytes after the leading sensor number byte. A
        // 61-byte payload gives (61-1)/30 = 2 records, and leftover bytes short of a full record
        // are not read.
        int count = (bb.Count - 1) / 30;

        int s_number = bb.Read_Byte();
        values = new SensorValue[count];
        for(int i = 0; i < count; i++)
        {
          SensorValue sv = new SensorValue();
          sv.SensorNumber = s_number;

          sv.ValueNumber = bb.Read_Byte();
          sv.Type = bb.Read_Byte();
          sv.Status = bb.Read_Byte();
          sv.Unit = bb.Read_Byte();
          sv.UnitText = bb.Read_String(10, Encoding.UTF8);
          // The integer and floating values use the _BE reads, and both text fields are 10 bytes
          // decoded as UTF-8 without trimming.
          sv.ValueInt = bb.Read_Int16_BE();
          sv.Value = bb.Read_Single_BE();
          sv.ValueText = bb.Read_String(10, Encoding.UTF8);

          values[i] = sv;
        }

      }
      else
      {
        values = null;
      }
      
      return ret;
    }

    public int GetSensorValue(int sensor, out SensorValue[] values)
    {
      return GetSensorValue(Protocol, Address, sensor, out values);
    }

  }
}
