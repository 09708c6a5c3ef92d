/*
 * Reads measurements, the serial-number record and the clock from a device over the Spinel
 * protocol and wraps them in small result types. Each static method sends one instruction through
 * MasterSendAndReceive and returns its result. Reply bytes are read from
 * SpinelProtocol.DataPosition only when that result is 0. Each instance method forwards this
 * device's Protocol and Address. MeasureResult turns a raw reading into a scaled value with a unit
 * and a name looked up through LStr. MeasureResultExt uses a float and a text taken from the reply
 * instead. SnInfo decodes BCD-packed date fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AppLib.Lib.Protocol.Spinel;
using UtilsLib;

namespace AppLib.Lib.Device
{
    public class ThtSpinel : DeviceSpinel
    {
        public const int INST_MEASURE           = 0x51;
        public const int INST_MEASURE_EXT       = 0x58;
        public const int INST_TIME_READ         = 0x71;
        public const int INST_LOGREAD           = 0x90;
        public const int INST_LOGREADSTATE      = 0x99;
        public const int INST_LOGZEROUNREAD     = 0x89;
        public const int INST_LOGCLEAR          = 0x8E;
        public const int INST_SERIAL_NUMBER     = 0xFA;

        /// <summary>
        /// One reading decoded from a 4-byte Measure record: a type code, a state byte with flag
        /// bits, and a signed 16-bit raw value.
        /// </summary>
        public class MeasureResult
        {
            public const int TYPE_TEMP      = 1;
            public const int TYPE_HUMIDITY  = 2;
            public const int TYPE_DEW_POINT = 3;

            public int Type;
            public int State;
            public int Value;

            public virtual double RealValue
            {
                get
                {
                    // The three known types are sent in tenths, so a temperature Value of 235
                    // gives 23.5. Any other Type returns Value unscaled.
                    double coef = 1.0;

                    switch (Type)
                    {
                        case TYPE_TEMP:
                        case TYPE_HUMIDITY:
                        case TYPE_DEW_POINT:
                            coef = 0.1;
                            break;
                    }

                    return Value * coef;
                }
            }

            /// <summary>
            /// Bit 0x80 marks a valid reading. The low two bits and the next two bits are read as
            /// paired over/underflow codes, where 2 means over and 1 means under.
            /// </summary>
            private bool IsValid             => (State & 0x80) == 0x80;
            private bool MeasureOverflow     => (State & 0x03) == 0x02;
            private bool MeasureUnderflow    => (State & 0x03) == 0x01;
            private bool LimitOverflow       => (State & 0x0C) == 0x08;
            private bool LimitUnderflow      => (State & 0x0C) == 0x04;

            public string ValueUnit
            {
                get
                {
                    switch (Type)
                    {
                        case TYPE_TEMP:
                        case TYPE_DEW_POINT:
                            return "°C";
                        case TYPE_HUMIDITY:
                            return "%";
                    }
                    return string.Empty;
                }
            }

            public string ValueName
            {
                get
                {
                    switch (Type)
                    {
                        case TYPE_TEMP:
                            return WpfLib.Lib.LStr("Teplota");
                        case TYPE_HUMIDITY:
                            return WpfLib.Lib.LStr("Vlhkost");
                        case TYPE_DEW_POINT:
                            return WpfLib.Lib.LStr("Rosný bod");
                    }
                    // An unknown type shows as the looked-up "Typ" text followed by its number.
                    return string.Format("{0} {1}", WpfLib.Lib.LStr("Typ"), Type);
                }
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.Append(ValueName).Append(' ');

                // When bit 0x80 of State is clear, the invalid-value text replaces the number and
                // unit.
                if (IsValid)
                {
                    sb.Append(RealValue).Append(' ').Append(ValueUnit);
                }
                else
                {
                    sb.Append(WpfLib.Lib.LStr("Neplatná hodnota"));
                }
                
                return sb.ToString();
            }
        }

        /// <summary>
        /// Extended reading in which the float and text from the reply replace the scaled value and
        /// the formatted text.
        /// </summary>
        public class MeasureResultExt : MeasureResult
        {
            public double FloatResult;
            public string StringResult;

            public override double RealValue => FloatResult;

            public override string ToString()
            {
                return StringResult;
            }
        }

        public static int Measure(SpinelProtocol spinel, int addr, out MeasureResult[] data)
        {
            int rslt = -1;
            data = null;
            byte[] resp;
            // The request carries a single zero byte.
            rslt = spinel.MasterSendAndReceive(addr, INST_MEASURE, new byte[1], out resp);
            if (rslt == 0)
            {
                List<MeasureResult> list = new List<MeasureResult>(4);
                ByteBuffer buff = new ByteBuffer(resp, true);
                buff.ReadIndex = SpinelProtocol.DataPosition;
                // Reads consecutive 4-byte records: type, state and a 16-bit value. Any remainder
                // of fewer than 4 bytes is dropped, so 9 available bytes give 2 readings.
                while (buff.Available >= 4)
                {
                    MeasureResult item = new MeasureResult();
                    item.Type    = buff.Read_Byte();
                    item.State   = buff.Read_Byte();
                    item.Value   = buff.Read_Int16();
                    list.Add(item);
                }
                data = list.ToArray();
            }
            return rslt;
        }

        public int Measure(out MeasureResult[] data)
        {
            return Measure(Protocol, Address, out data);
        }

        public static int MeasureExt(SpinelProtocol spinel, int addr, out MeasureResultExt[] data)
        {
            int rslt = -1;
            data = null;
            byte[] resp;
            rslt = spinel.MasterSendAndReceive(addr, INST_MEASURE_EXT, new byte[1], out resp);
            if (rslt == 0)
            {
                List<MeasureResultExt> list = new List<MeasureResultExt>(4);
                ByteBuffer buff = new ByteBuffer(resp, true);
                buff.ReadIndex = SpinelProtocol.DataPosition;
                // Each extended record takes 18 bytes: type 1, state 1, value 2, float 4 and a
                // 10-byte string.
                while (buff.Available >= 18)
                {
                    MeasureResultExt item = new MeasureResultExt();
                    item.Type   = buff.Read_Byte();
                    item.State  = buff.Read_Byte();
                    item.Value = buff.Read_Int16();
                    item.FloatResult  = buff.Read_Single();
                    item.StringResult = buff.Read_String (10);
                    list.Add(item);
                }
                data = list.ToArray();
            }
            return rslt;
        }

        public int MeasureExt(out MeasureResultExt[] data)
        {
            return MeasureExt(Protocol, Address, out data);
        }

        /// <summary>
        /// Identification record from the serial-number reply. Date packs the year in its upper 16
        /// bits, the month in bits 8 to 13 and the day in bits 0 to 5, each as BCD digits.
        /// </summary>
        public struct SnInfo
        {
            public int ProductNumber;
            public int SerialNumber;
            public uint Date;

            /// <summary>
            /// Reads each 4-bit nibble as one decimal digit, lowest first. For example, 0x1234
            /// gives 4 + 30 + 200 + 1000 = 1234.
            /// </summary>
            private int BCD(uint value)
            {
                int sum = 0;
                uint d = 1;

                while (value != 0)
                {
                    sum += (int)(value & 0x0F) * (int)d;
                    d *= 10;
                    value = value >> 4;
                }

                return sum;
            }

            public DateTime RealDate
            {
                get
                {
                    // A BCD field outside DateTime's range, such as a month of 0, makes this
                    // constructor throw ArgumentOutOfRangeException.
                    DateTime result = new DateTime ( 
                        BCD((Date & 0xFFFF0000) >>16),
                        BCD((Date & 0x3F00) >> 8),
                        BCD((Date & 0x3F))
                        );
                    return result;
                }
            }

            public override string ToString()
            {
                return string.Format("{0}/{1}  {2:dd.M.yyyy}", ProductNumber, SerialNumber, RealDate);
            }
        }

        public static int GetSnInfo(SpinelProtocol spinel, int addr, out SnInfo info)
        {
            int rslt = -1;
            info = new SnInfo();
            byte[] resp;
            rslt = spinel.MasterSendAndReceive(addr, INST_SERIAL_NUMBER, null, out resp);
            if (rslt == 0)
            {
                // A reply shorter than 17 bytes returns ACK_INVALID_DATA, as PapagoSpinel.GetOutput
                // does, and info keeps its zero defaults.
                if (resp.Length >= 17)
                {
                    ByteBuffer buff = new ByteBuffer(resp, true);
                    buff.ReadIndex = SpinelProtocol.DataPosition;
                    // Reads two 16-bit numbers and then the 32-bit packed date, in that order,
                    // starting at the data position.
                    info.ProductNumber = buff.Read_UInt16();
                    info.SerialNumber = buff.Read_UInt16();
                    info.Date = buff.Read_UInt32();
                }
                else rslt = SpinelProtocol.ACK_INVALID_DATA;
            }
            return rslt;
        }

        public int GetSnInfo(out SnInfo info)
        {
            return GetSnInfo(Protocol, Address, out info);
        }

        public static int GetTime(SpinelProtocol spinel, int addr, out DateTime date)
        {
            int rslt = -1;
            byte[] resp;
            rslt = spinel.MasterSendAndReceive(addr, INST_TIME_READ, null, out resp);
            if (rslt == 0)
            {
                // From offset 7 the reply holds hour, minute and second, then one byte that is not
                // read, then day, month, year. The year byte counts from 2000.
                if (resp.Length >= 16)
                {
                    int pos = SpinelProtocol.DataPosition;
                    // Bytes outside DateTime's valid ranges make this constructor throw
                    // ArgumentOutOfRangeException rather than return a default.
                    date = new DateTime(2000 + resp[pos + 6], resp[pos + 5], resp[pos + 4], resp[pos], resp[pos + 1], resp[pos + 2]);
                }
                else
                {
                    // A short reply gets the same fixed default as a failed call, so date is
                    // assigned on every path while rslt still reports 0.
                    date = new DateTime(2000, 1, 1);
                }
            }
            else
            {
                date = new DateTime(2000, 1, 1);
            }
            return rslt;
        }

        public int GetTime(out DateTime date)
        {
            return GetTime(Protocol, Address, out date);
        }
    }
}
