/*
 * Implements the FacWieg command set on top of DeviceA3A4: an info exchange, a state query, and
 * configuration read and write. Each command goes through MasterSendAndReceive with a fixed
 * expected value. Configuration holds every setting; it builds the write command through Command
 * and is rebuilt from a read reply by FromCmd, both using one field order with big-endian
 * multi-byte fields. CmdStateData is rebuilt from a state reply the same way. When a reply arrives
 * but does not parse, the command methods return RESULT_BAD_DATA and leave the out value null.
 */
using AppLib.Lib.Device;
using AppLib.Lib.Protocol.Sea;
using System;
using UtilsLib;

namespace FacWiegConfigurator
{
    class FacWiegDevice : DeviceA3A4
    {
        /// <summary>
        /// Values this side sends in its own info block during CmdInfo. DEVICE_PRODUCT_NUMBER is
        /// different: it is what a connected device must report back.
        /// </summary>
        public const uint PRODUCT_NUMBER = 0xC58E15;
        public const uint PRODUCT_VERSION = 0x3040210;

        public const uint PROTOCOL_VERSION = 0;
        public const uint HW_VARIANT = 0;
        public const uint DEVICE_PRODUCT_NUMBER = 0xC58832;

        /// <summary>
        /// Returned when a command succeeds at transport level but FromCmd rejects the reply.
        /// </summary>
        private const int RESULT_BAD_DATA = 2;

        public FacWiegDevice()
        {

        }

        public FacWiegDevice(A3A4Protocol protocol)
            :base(protocol)
        {

        }

        /// <summary>
        /// Sends this side's info block and returns the base result code. slaveInfo holds what the
        /// device reported, which callers compare with DEVICE_PRODUCT_NUMBER.
        /// </summary>
        public int CmdInfo(out CmdInfoData slaveInfo)
        {
            var info = new CmdInfoData(PROTOCOL_VERSION, PRODUCT_NUMBER, PRODUCT_VERSION, HW_VARIANT);
            return base.CmdInfo(info, out slaveInfo);
        }

        /// <summary>
        /// Sends the one-byte state query; state stays null unless the exchange succeeds and the
        /// reply parses.
        /// </summary>
        public int CmdState(out CmdStateData state)
        {
            var query = new byte[] { CmdStateData.CMD_STATE };
            state = null;
            byte[] rply;
            var opResult = MasterSendAndReceive(Protocol, query, out rply, 0x90);
            if (opResult == DEVICE_RESULT_OK)
            {
                state = CmdStateData.FromCmd(rply);
                if (state == null)
                    opResult = RESULT_BAD_DATA;
            }
            return opResult;
        }

        /// <summary>
        /// Sends the bytes from config.Command. The reply content is not inspected; only the result
        /// code is returned.
        /// </summary>
        public int CmdWriteConfiguration(Configuration config)
        {
            byte[] query = config.Command;
            byte[] rply;
            var opResult = MasterSendAndReceive(Protocol, query, out rply, 0xA9);
            return opResult;
        }

        /// <summary>
        /// Sends a three-byte read request and parses the reply with Configuration.FromCmd.
        /// </summary>
        public int CmdReadConfiguration(out Configuration config)
        {
            byte[] query = { Configuration.CMD_CFGREAD, 0x02, 0x00 };
            config = null;
            byte[] rply;
            var opResult = MasterSendAndReceive(Protocol, query, out rply, 0xA8);
            if (opResult == DEVICE_RESULT_OK)
            {
                config=Configuration.FromCmd(rply);
                if (config == null)
                    opResult = RESULT_BAD_DATA;
            }
            return opResult;
        }

        /// <summary>
        /// The field defaults below are what a new Configuration carries until FromCmd or a caller
        /// overwrites them.
        /// </summary>
        public class Configuration
        {
            public const int CMD_CFGREAD = 0x28;
            public const int CMD_CFGWRITE = 0x29;

            /// <summary>
            /// Members travel as single bytes. FromCmd casts whatever byte arrives, so a value
            /// outside these members is kept as a bare number.
            /// </summary>
            public enum ProtocolType
            {
                FATEK_MASTER = 0x0A,
                FATEK_SLAVE = 0x14,
                MODBUS_RTU_MASTER = 0x1E,
                MODBUS_RTU_SLAVE = 0x28
            }

            public enum Parity
            {
                NONE, EVEN, ODD
            }

            public enum ModbusRegisterClass
            {
                NONE = 0,
                COIL = 0x01,
                DISCRETE_INPUTS = 0x02,
                HOLDING_REGISTERS = 0x04,
                INPUT_REGISTERS = 0x03
            };

            /// <summary>
            /// Version and Length are sent by Command and filled by FromCmd, but Equals ignores
            /// them.
            /// </summary>
            public const uint ACTUAL_VERSION = 2;
            public const uint ACTUAL_LENGTH = 39;

            public uint Version = ACTUAL_VERSION;
            public uint Length = ACTUAL_LENGTH;

            public ProtocolType Protocol = ProtocolType.MODBUS_RTU_SLAVE;

            public uint Protocol_Address = 1;
            public uint Protocol_ResponseTimeout = 500; /* ms */
            public uint Protocol_ResponseDelay = 10;      /* ms */
            public uint Port_Baudrate = 115200;
            public Parity Port_Parity = Parity.NONE;
            public uint Port_DataBits = 8;
            public uint Wiegand_Bits = 0;
            public uint Wiegand_DataSwap = 0;
            public uint Wiegand_DataSize = 6;
            public string Fatek_RegIndicatorEL = "M";
            public uint Fatek_RegIndicatorIndex = 1803;
            public string Fatek_RegDataEL = "R";
            public uint Fatek_RegDataIndex = 3042;  /* R 3042 */
            public string Fatek_RegDiagnosticEL = "R";
            public uint Fatek_RegDiagnosticIndex = 3032; /* R 3032 */
            public ModbusRegisterClass Modbus_IndicatorClass = ModbusRegisterClass.COIL;
            public uint Modbus_IndicatorIndex = 0;
            public ModbusRegisterClass Modbus_DataClass = ModbusRegisterClass.HOLDING_REGISTERS;
            public uint Modbus_DataIndex = 0;
            public ModbusRegisterClass Modbus_DiagnosticClass = ModbusRegisterClass.HOLDING_REGISTERS;
            public uint Modbus_DiagnosticIndex = 100;

            /// <summary>
            /// Compares every setting field except Version and Length. It overloads Equals rather
            /// than overriding Equals(object), so object.Equals and collections do not use it; a
            /// null cfg throws.
            /// </summary>
            public bool Equals(Configuration cfg)
            {
                return
                    Protocol==cfg.Protocol &&
                    Protocol_Address == cfg.Protocol_Address &&
                    Protocol_ResponseTimeout == cfg.Protocol_ResponseTimeout &&
                    Protocol_ResponseDelay == cfg.Protocol_ResponseDelay &&
                    Port_Baudrate == cfg.Port_Baudrate &&
                    Port_DataBits == cfg.Port_DataBits &&
                    Port_Parity == cfg.Port_Parity &&
                    Wiegand_Bits == cfg.Wiegand_Bits &&
                    Wiegand_DataSwap == cfg.Wiegand_DataSwap &&
                    Wiegand_DataSize == cfg.Wiegand_DataSize &&
                    Fatek_RegIndicatorEL == cfg.Fatek_RegIndicatorEL &&
                    Fatek_RegIndicatorIndex == cfg.Fatek_RegIndicatorIndex &&
                    Fatek_RegDataEL == cfg.Fatek_RegDataEL &&
                    Fatek_RegDataIndex == cfg.Fatek_RegDataIndex &&
                    Fatek_RegDiagnosticEL == cfg.Fatek_RegDiagnosticEL &&
                    Fatek_RegDiagnosticIndex == cfg.Fatek_RegDiagnosticIndex &&
                    Modbus_IndicatorClass == cfg.Modbus_IndicatorClass &&
                    Modbus_IndicatorIndex == cfg.Modbus_IndicatorIndex &&
                    Modbus_DataClass == cfg.Modbus_DataClass &&
                    Modbus_DataIndex == cfg.Modbus_DataIndex &&
                    Modbus_DiagnosticClass == cfg.Modbus_DiagnosticClass &&
                    Modbus_DiagnosticIndex == cfg.Modbus_DiagnosticIndex;
            }

            /// <summary>
            /// Encodes a register letter pair into exactly two bytes. The first character is
            /// upper-cased, the second is kept only if it is a letter, and zero fills the rest. "m"
            /// gives 'M',0; "R1" gives 'R',0 because '1' is not a letter; an empty string gives
            /// 0,0.
            /// </summary>
            private byte[] elToBytes(string elString)
            {
                byte[] el = new byte[2];
                if (elString.Length>=1)
                {
                    el[0] = (byte)char.ToUpper(elString[0]);
                    if (elString.Length >= 2 && char.IsLetter(elString[1]))
                        el[1] = (byte)char.ToUpper(elString[1]);
                }
                return el;
            }

            /// <summary>
            /// Reverses elToBytes by reading two bytes from buffer. A zero first byte yields an
            /// empty string even if the second byte is set; 'M',0 yields "M".
            /// </summary>
            public static string readEL(ByteBuffer buffer)
            {
                byte byte0=buffer.Read_Byte();
                byte byte1=buffer.Read_Byte();
                string ret = string.Empty;
                if(byte0!=0)
                {
                    ret = string.Format("{0}", (char)byte0);
                    if(byte1!=0)
                        ret += string.Format("{0}", (char)byte1);
                }
                return ret;
            }

            /// <summary>
            /// Accepts a reply of at least 44 bytes whose byte 3, masked with 0x7F, equals
            /// CMD_CFGREAD, so 0x28 and 0xA8 there both pass. Reading starts at index 4 and skips
            /// one byte. It then reads the fields in the order Command writes them, from Version
            /// on. A reply that fails the checks gives null, and so does any exception while
            /// reading, which is logged.
            /// </summary>
            public static Configuration FromCmd(byte[] data)
            {
                Configuration ret = null;
                if (data != null && data.Length >= 44 && (data[3] & 0x7F) == CMD_CFGREAD)
                {
                    try
                    {
                        var buffer = new ByteBuffer(data, true);
                        buffer.ReadIndex = 4;

                        ret = new Configuration();

                        // This skipped byte sits at index 4, so Version comes from index 5.
                        buffer.Read_Byte();
                        ret.Version = buffer.Read_Byte();
                        ret.Length = buffer.Read_Byte();
                        ret.Protocol = (ProtocolType)buffer.Read_Byte();
                        ret.Protocol_Address = buffer.Read_Byte();
                        ret.Protocol_ResponseTimeout = buffer.Read_UInt16_BE();
                        ret.Protocol_ResponseDelay = buffer.Read_UInt16_BE();
                        ret.Port_Baudrate = buffer.Read_UInt32_BE();
                        ret.Port_Parity = (Parity)buffer.Read_Byte();
                        ret.Port_DataBits = buffer.Read_Byte();
                        ret.Wiegand_Bits = buffer.Read_Byte();
                        ret.Wiegand_DataSwap = buffer.Read_Byte();
                        ret.Wiegand_DataSize = buffer.Read_Byte();
                        ret.Fatek_RegIndicatorEL = readEL(buffer);
                        ret.Fatek_RegIndicatorIndex = buffer.Read_UInt16_BE();
                        ret.Fatek_RegDataEL = readEL(buffer);
                        ret.Fatek_RegDataIndex = buffer.Read_UInt16_BE();
                        ret.Fatek_RegDiagnosticEL = readEL(buffer);
                        ret.Fatek_RegDiagnosticIndex = buffer.Read_UInt16_BE();
                        ret.Modbus_IndicatorClass = (ModbusRegisterClass)buffer.Read_Byte();
                        ret.Modbus_IndicatorIndex = buffer.Read_UInt16_BE();
                        ret.Modbus_DataClass = (ModbusRegisterClass)buffer.Read_Byte();
                        ret.Modbus_DataIndex = buffer.Read_UInt16_BE();
                        ret.Modbus_DiagnosticClass = (ModbusRegisterClass)buffer.Read_Byte();
                        ret.Modbus_DiagnosticIndex = buffer.Read_UInt16_BE();
                    }
                    catch(Exception ex)
                    {
                        Log.Write(ex);
                        ret = null;
                    }
                }
                return ret;
            }

            /// <summary>
            /// Builds the write command: CMD_CFGWRITE, a zero byte, then every field from Version
            /// on in the order FromCmd reads them. Values are cast down with no range check. A
            /// Protocol_ResponseTimeout of 70000 is sent as 4464 (70000 minus 65536), and a
            /// Protocol_Address of 300 as 44.
            /// </summary>
            public byte[] Command
            {
                get
                {
                    ByteBuffer buffer = new ByteBuffer(256);
                    buffer.Write((byte)CMD_CFGWRITE);
                    buffer.Write((byte)0x00);
                    buffer.Write((byte)Version);
                    buffer.Write((byte)Length);
                    buffer.Write((byte)Protocol);
                    buffer.Write((byte)Protocol_Address);
                    buffer.Write_BE((ushort)Protocol_ResponseTimeout);
                    buffer.Write_BE((ushort)Protocol_ResponseDelay);
                    buffer.Write_BE(Port_Baudrate);
                    buffer.Write((byte)Port_Parity);
                    buffer.Write((byte)Port_DataBits);
                    buffer.Write((byte)Wiegand_Bits);
                    buffer.Write((byte)Wiegand_DataSwap);
                    buffer.Write((byte)Wiegand_DataSize);
                    buffer.Write(elToBytes(Fatek_RegIndicatorEL));
                    buffer.Write_BE((ushort)Fatek_RegIndicatorIndex);
                    buffer.Write(elToBytes(Fatek_RegDataEL));
                    buffer.Write_BE((ushort)Fatek_RegDataIndex);
                    buffer.Write(elToBytes(Fatek_RegDiagnosticEL));
                    buffer.Write_BE((ushort)Fatek_RegDiagnosticIndex);
                    buffer.Write((byte)Modbus_IndicatorClass);
                    buffer.Write_BE((ushort)Modbus_IndicatorIndex);
                    buffer.Write((byte)Modbus_DataClass);
                    buffer.Write_BE((ushort)Modbus_DataIndex);
                    buffer.Write((byte)Modbus_DiagnosticClass);
                    buffer.Write_BE((ushort)Modbus_DiagnosticIndex);
                    return buffer.ToArray();
                }
            }
        }

        /// <summary>
        /// Parsed reply to the state query: four flag bits, the last identifier read, its bit
        /// count, a time value and an uptime value.
        /// </summary>
        public class CmdStateData
        {
            public const int CMD_STATE = 0x10;
            private const int CMD_STATE_PROTOCOL_ERROR = 0x80;
            private const int CMD_STATE_WIEGAND_ERROR = 0x40;
            private const int CMD_STATE_WIEGAND_INVALID_ID = 0x20;
            private const int CMD_STATE_WIEGAND_VALID = 0x01;

            public UInt64 LastId;
            public bool LastId_Valid;
            public UInt32 LastId_Bits;
            public UInt32 LastId_Time;
            public UInt32 UpTime;
            public bool WiegandError;
            public bool ProtocolError;
            public bool WiegandInvalidId;

            /// <summary>
            /// Accepts a reply of at least 24 bytes whose byte 3, masked with 0x7F, equals
            /// CMD_STATE. Index 4 holds the flag byte. It is followed by an 8-byte big-endian
            /// LastId, one byte of bit count and two 4-byte big-endian values. A flag byte of 0x81
            /// sets ProtocolError and LastId_Valid and clears the other two. Unlike
            /// Configuration.FromCmd, this method has no catch.
            /// </summary>
            public static CmdStateData FromCmd(byte[] data)
            {
                CmdStateData state = null;
                if (data != null && data.Length >= 24 && (data[3] & 0x7F) == CMD_STATE)
                {
                    ByteBuffer buffer = new ByteBuffer(data, true);
                    buffer.ReadIndex = 4;
                    state = new CmdStateData();
                    var flags = buffer.Read_Byte();
                    state.ProtocolError = (flags & CMD_STATE_PROTOCOL_ERROR) == CMD_STATE_PROTOCOL_ERROR;
                    state.WiegandError = (flags & CMD_STATE_WIEGAND_ERROR) == CMD_STATE_WIEGAND_ERROR;
                    state.WiegandInvalidId = (flags & CMD_STATE_WIEGAND_INVALID_ID) == CMD_STATE_WIEGAND_INVALID_ID;
                    state.LastId_Valid = (flags & CMD_STATE_WIEGAND_VALID) == CMD_STATE_WIEGAND_VALID;
                    state.LastId = buffer.Read_UInt64_BE();
                    state.LastId_Bits = buffer.Read_Byte();
                    state.LastId_Time = buffer.Read_UInt32_BE();
                    state.UpTime = buffer.Read_UInt32_BE();
                }

                return state;
            }

            /// <summary>
            /// Upper-case hex of LastId without leading zeros: 0x1A2B gives "1A2B" and 0 gives "0".
            /// </summary>
            public string LastId_String
            {
                get
                {
                    return LastId.ToString("X");
                }
            }
        }
    }
}
