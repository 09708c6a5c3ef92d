using System;
using System.Linq;
using System.Text;


using AppLib.Lib.Protocol.Modbus;
using UtilsLib;
using AppLib.Lib.Protocol.Spinel;

namespace AppLib.Lib.Device
{
	public class DeviceSpinel : IDisposable
	{
	public DeviceSpinel()
	{
	}

	public DeviceSpinel(SpinelProtocol protocol)
	{
		Protocol = protocol;
	}

	public DeviceSpinel(SpinelProtocol protocol,byte addr)
	{
		Protocol = protocol;
		Address = addr;
	}


	public SpinelProtocol Protocol = null;
	/// <summary>
	/// Default module address 0xFE is used when none is given.
	/// </summary>
	public byte Address = 0xFE;


	public const int INST_SET_STATUS = 0xE1;
	public const int INST_SET_USER_DATA = 0xE2;
	public const int INST_RESET = 0xE3;
	public const int INST_ENABLE_CONF = 0xE4;

	public const int INST_GET_STATUS = 0xF1;
	public const int INST_GET_USER_DATA = 0xF2;
	public const int INST_VERSION = 0xF3;
	public const int INST_COMM_ERRORS = 0xF4;

	public const int INST_SET_OUTPUT = 0x20;
	public const int INST_GET_DIGITAL_INPUTS = 0x31;
	public const int INST_GET_DIGITAL_OUTPUTS = 0x30;




    #region Univerzální příkazy

    /// <summary>
    /// Zjištění počtu syntaktických chyb při příjmu znaků
    /// </summary>
    /// <param name="spinel"></param>
    /// <param name="addr"></param>
    /// <param name="errors">-1 nebo počet chyb 0 až 255</param>
    /// <returns></returns>
    public static int GetCommErrors(SpinelProtocol spinel, int addr,out int errors)
    {
      int ret = -1;
      errors = -1;

      byte[] resp;
      // Returns the protocol result; errors stays -1 unless it is 0.
      ret = spinel.MasterSendAndReceive(addr, (byte)INST_COMM_ERRORS, null, out resp);
      if (ret == 0)
      {
        // In replies, data starts at offset 7 and the packet ends with 2 trailing bytes; here the
        // first data byte holds the count.
        errors = 0xff & resp[SpinelProtocol.DataPosition];
      }

      return ret;
    }

    /// <summary>
    /// Zjištění počtu syntaktických chyb při příjmu znaků
    /// </summary>
    /// <param name="errors">-1 nebo počet chyb 0 až 255</param>
    /// <returns></returns>
    public int GetCommErrors(out int errors)
    {
      return GetCommErrors(Protocol,Address,out errors);
    }



    /// <summary>
    /// Reset zařízení
    /// </summary>
    /// <param name="spinel"></param>
    /// <param name="addr"></param>
    /// <returns></returns>
    public static int DeviceReset(SpinelProtocol spinel, int addr)
    {
      byte[] resp;
      return spinel.MasterSendAndReceive(addr, (byte)INST_RESET, null, out resp);
    }

    /// <summary>
    /// Reset zařízení
    /// </summary>
    /// <returns></returns>
    public int DeviceReset()
    {
      return DeviceReset(Protocol,Address);
    }


    /// <summary>
    /// EnableConfig zařízení
    /// </summary>
    /// <param name="spinel"></param>
    /// <param name="addr"></param>
    /// <returns></returns>
    public static int EnableConfig(SpinelProtocol spinel, int addr)
    {
      byte[] resp;
      return spinel.MasterSendAndReceive(addr, (byte)INST_ENABLE_CONF, null, out resp);
    }

    /// <summary>
    /// EnableConfig zařízení
    /// </summary>
    /// <returns></returns>
    public int EnableConfig()
    {
      return EnableConfig(Protocol,Address);
    }



    
    /// <summary>
    /// Čtení stavového registru
    /// </summary>
    /// <param name="spinel"></param>
    /// <param name="addr"></param>
    /// <param name="status"></param>
    /// <returns></returns>
    public static int GetStatus(SpinelProtocol spinel, int addr,out int status)
    {
      int ret = -1;
      status = -1;

      byte[] resp;
      ret = spinel.MasterSendAndReceive(addr, (byte)INST_GET_STATUS, null, out resp);
      if (ret == 0)
      {
        status = 0xff & resp[SpinelProtocol.DataPosition];
      }

      return ret;
    }

    /// <summary>
    /// Čtení stavového registru
    /// </summary>
    /// <param name="status"></param>
    /// <returns></returns>
    public int GetStatus(out int status)
    {
      return GetStatus(Protocol,Address, out status);
    }



    /// <summary>
    /// Zápis stavového registru
    /// </summary>
    /// <param name="spinel"></param>
    /// <param name="addr"></param>
    /// <param name="status"></param>
    /// <returns></returns>
    public static int SetStatus(SpinelProtocol spinel, int addr, int status)
    {
      byte[] resp;
      return spinel.MasterSendAndReceive(addr, (byte)INST_SET_STATUS, new byte[] { (byte)status }, out resp);
    }

    /// <summary>
    /// Zápis stavového registru
    /// </summary>
    /// <param name="status"></param>
    /// <returns></returns>
    public int SetStatus(int status)
    {
      return SetStatus(Protocol,Address, status);
    }



    /// <summary>
    /// Čtení uživatelských dat
    /// </summary>
    /// <param name="spinel"></param>
    /// <param name="addr"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public static int GetUserData(SpinelProtocol spinel, int addr, out byte[] data)
    {
      int ret = -1;

      byte[] resp;
      ret = spinel.MasterSendAndReceive(addr, (byte)INST_GET_USER_DATA, null, out resp);
      if(ret == 0)
      {
        // Data lies between the 7-byte header and the 2 trailing bytes, so for example a 20-byte
        // reply yields 11 bytes.
        int len = resp.Length - SpinelProtocol.DataPosition - SpinelProtocol.TailSize;
        data = new byte[len];
        Array.Copy(resp, SpinelProtocol.DataPosition, data, 0, len);
      }
      else
      {
        // On failure data is empty rather than null.
        data = new byte[0];
      }

      return ret;
    }

    /// <summary>
    /// Čtení uživatelských dat
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public int GetUserData(out byte[] data)
    {
      return GetUserData(Protocol,Address, out data);
    }




    /// <summary>
    /// Zápis uživatelských dat
    /// </summary>
    /// <param name="spinel"></param>
    /// <param name="addr"></param>
    /// <param name="data_adr"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public static int SetUserData(SpinelProtocol spinel, int addr, int data_adr, byte[] data)
    {
      byte[] resp;
      // The first parameter byte is the start address in user data, followed by the bytes to
      // write.
      byte[] param = new byte[1 + data.Length];
      param[0] = (byte)data_adr;
      Array.Copy(data, 0, param, 1, data.Length);

      return spinel.MasterSendAndReceive(addr, (byte)INST_SET_USER_DATA, param, out resp);
    }

    /// <summary>
    /// Zápis uživatelských dat
    /// </summary>
    /// <param name="data_adr"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public int SetUserData(int data_adr, byte[] data)
    {
      return SetUserData(Protocol,Address, data_adr,data);
    }



    /// <summary>
    /// Zjištění verze
    /// </summary>
    /// <param name="spinel"></param>
    /// <param name="addr"></param>
    /// <param name="info"></param>
    /// <returns></returns>
    public static int GetVersionInfo(SpinelProtocol spinel, int addr, out string info)
    {
      int ret = -1;

      info = null;
      byte[] resp;
      ret = spinel.MasterSendAndReceive(addr, (byte)INST_VERSION, null, out resp);
      // Text is decoded only if at least 12 bytes are present, meaning 3 or more characters;
      // otherwise it is empty even when ret is 0.
      if ((ret == 0) && !(resp.Length < 9 + 3))
      {
        info = System.Text.Encoding.ASCII.GetString(resp, SpinelProtocol.DataPosition, resp.Length - SpinelProtocol.DataPosition - SpinelProtocol.TailSize);
      }
      else
      {
        info = String.Empty;
      }

      return ret;
    }

    /// <summary>
    /// Zjištění verze
    /// </summary>
    /// <param name="info"></param>
    /// <returns></returns>
    public int GetVersionInfo(out string info)
    {
      return GetVersionInfo(Protocol,Address, out info);
    }



    /// <summary>
    /// Zjištění digitálních vstupů
    /// </summary>
    /// <param name="inputs"></param>
    /// <returns></returns>
    static public int GetDigitalIO(SpinelProtocol spinel, int addr, byte inst, out bool[] inputs)
    {
      int ret = -1;

      inputs = null;
      byte[] resp;
      ret = spinel.MasterSendAndReceive(addr, inst, null, out resp);
      // resp is checked for null because it may be read even after a failed exchange.
      if (resp != null)
      {
        int byte_count = resp.Length - SpinelProtocol.DataPosition - SpinelProtocol.TailSize;
        if ((ret == 0) && !(byte_count < 1))
        {
          // Index 0 is left unused so that inputs are numbered from 1; for example 2 data bytes
          // give 17 entries.
          inputs = new bool[byte_count * 8 + 1];
          int i = 1;

          // Bytes are taken from last to first and bits from LSB up, so input 1 is bit 0 of the
          // last data byte.
          for (int j_byte = SpinelProtocol.DataPosition + byte_count - 1; j_byte >= SpinelProtocol.DataPosition; j_byte--)
          {
            for (int j_bit = 0; j_bit < 8; j_bit++)
              inputs[i++] = (resp[j_byte] & (1 << j_bit)) != 0;
          }
        }
      }

      return ret;
    }


    /// <summary>
    /// Zjištění digitálních vstupů
    /// </summary>
    /// <param name="inputs"></param>
    /// <returns></returns>
    static public int GetDigitalInputs(SpinelProtocol spinel, int addr, out bool[] inputs)
    {
      return GetDigitalIO(spinel, addr, INST_GET_DIGITAL_INPUTS,out inputs);
    }

    
    /// <summary>
    /// Zjištění digitálních vstupů
    /// </summary>
    /// <param name="inputs"></param>
    /// <returns></returns>
    public virtual int GetDigitalInputs(out bool[] inputs)
    {
      return GetDigitalInputs(Protocol,Address, out inputs);
    }


    /// <summary>
    /// Zjištění digitálních výstupů
    /// </summary>
    /// <param name="outputs"></param>
    /// <returns></returns>
    static public int GetDigitalOutputs(SpinelProtocol spinel, int addr, out bool[] outputs)
    {
      return GetDigitalIO(spinel, addr, INST_GET_DIGITAL_OUTPUTS, out outputs);
    }

    /// <summary>
    /// Zjištění digitálníchvýstupů
    /// </summary>
    /// <param name="outputs"></param>
    /// <returns></returns>
    public virtual int GetDigitalOutputs(out bool[] outputs)
    {
      return GetDigitalOutputs(Protocol, Address, out outputs);
    }

    /// <summary>
    /// Sestavení seznamu pro nastavení stavu výstupů
    /// </summary>
    /// <param name="param"></param>
    /// <param name="outputs"></param>
    /// <returns></returns>
    protected static ByteBuffer out_list(ByteBuffer param, params object[] outputs)
    {
      for (int i = 0; i + 1 < outputs.Length; i += 2 )
      {
        // The output number may be an int, a uint or any value whose text parses as int; 0 and
        // negatives are skipped.
        int output = (outputs[i] as int?) ?? 0;
        if (output == 0)
        {
          output = (int)((outputs[i] as uint?) ?? 0);
          if (output == 0)
          {
            if (!int.TryParse(outputs[i].ToString(), out output))
              output = 0;
          }
        }
        bool? state = outputs[i + 1] as bool?;
        // Pairs whose state is not a bool are skipped, and an odd trailing item is ignored.
        if((output > 0) && state.HasValue)
        {
          // Only the low byte is kept, so numbers above 127 collide with the 0x80 state bit.
          byte b = (byte)(output);
          if (state ?? false)
            b |= 0x80;
          param.Write(b);
        }
      }
      return param; 
    }

    /// <summary>
    /// Nastavení stavu výstupů
    /// </summary>
    /// <param name="spinel"></param>
    /// <param name="addr"></param>
    /// <param name="outputs"></param>
    /// <returns></returns>
    static public int SetOutputs(SpinelProtocol spinel, int addr, params object[] outputs)
    {
      byte[] resp;
      return spinel.MasterSendAndReceive(addr, (byte)INST_SET_OUTPUT, out_list(new ByteBuffer(),outputs).ToArray(), out resp);
    }

    /// <summary>
    /// Nastavení stavu výstupů
    /// </summary>
    /// <param name="outputs"></param>
    /// <returns></returns>
    public int SetOutputs(params object[] outputs)
    {
      return SetOutputs(Protocol,Address, outputs);
    }

    #endregion






    public void Dispose()
    {
      if (Protocol != null)
      {
        Protocol.Dispose();
        Protocol = null;
      }
    }

  }
}
