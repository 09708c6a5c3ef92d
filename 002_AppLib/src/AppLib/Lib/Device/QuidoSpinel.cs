/*
 * Builds request payloads for the device's Spinel commands and decodes its replies: setting
 * outputs, pulsing outputs, reading per-output times and reading temperatures. Each operation has
 * a static form that takes the protocol and address. Each also has an instance form that passes
 * this device's Protocol and Address. Every request goes through MasterSendAndReceive, and its int
 * result is returned unchanged. Reply bytes are parsed only when that result is 0 and data came
 * back.
 */
using System.Collections.Generic;
using System.Linq;
using AppLib.Lib.Protocol.Spinel;
using UtilsLib;

namespace AppLib.Lib.Device
{
    public class QuidoSpinel : DeviceSpinel
    {
        public const int INST_PULSE_OUTPUT     = 0x23;
        public const int INST_GET_OUTPUT_TIME  = 0x33;
        public const int INST_GET_TEMPERATURE  = 0x58;

        public QuidoSpinel()                                      { }
        public QuidoSpinel(SpinelProtocol protocol)               : base (protocol) { }
        public QuidoSpinel(SpinelProtocol protocol, byte addr)    : base (protocol, addr) { }

        /// <summary>
        /// Appends one byte per output to param and returns the same buffer for chaining. The byte
        /// is the output's index, with bit 0x80 set when it is on. For example, {x, true, false}
        /// writes 0x81, 0x02. Index 0 is never sent, whatever it holds.
        /// </summary>
        private static ByteBuffer out_list(ByteBuffer param, bool[] outputs)
        {
            for (int x = 1; x < outputs.Length; x++) param.Write ((byte) (outputs[x] ? 0x80 | x : x));
            return param;
        }

        public static int SetOutputs(SpinelProtocol spinel, int addr, bool[] outputs)
        {
            byte[] data;
            return spinel.MasterSendAndReceive(addr, INST_SET_OUTPUT, out_list(new ByteBuffer(), outputs).ToArray(), out data);
        }
        public int SetOutputs(bool[] outputs)
        {
            return SetOutputs(Protocol, Address, outputs);
        }

        public static int PulseOutputs(SpinelProtocol spinel, int addr, int time, params object[] outputs)
        {
            byte[] data;
            ByteBuffer param = new ByteBuffer();

            // The pulse time is the first payload byte and is cast to byte, so only its low 8 bits
            // are kept. For example, 300 is sent as 44.
            param.Write((byte) time);

            DeviceSpinel.out_list(param, outputs);

            return spinel.MasterSendAndReceive(addr, INST_PULSE_OUTPUT, param.ToArray(), out data);
        }

        public int PulseOutputs(int time, params object[] outputs)
        {
            return PulseOutputs(Protocol, Address, time, outputs);
        }

        /// <summary>
        /// One output entry as it travels in pulse and time-query payloads. Input and State share
        /// one byte, with State in bit 0x80. Time is filled only when a reply is decoded.
        /// </summary>
        public struct OutputTimeout
        {
            public int  Input;
            public bool State;
            public int  Time;
        }

        public static int PulseOutputs(SpinelProtocol spinel, int addr, int time, OutputTimeout[] outputs)
        {
            byte[] data;
            ByteBuffer param = new ByteBuffer();

            param.Write((byte) time);
            // Writes one byte per entry, the input number with 0x80 added when State is true. Time
            // is not written here; the single leading time byte applies to the whole request.
            foreach (var output in outputs)
            {
                byte input = (byte) output.Input;
                if(output.State) input |= 0x80;
                param.Write(input);
            }
            
            return spinel.MasterSendAndReceive(addr, INST_PULSE_OUTPUT, param.ToArray(), out data);
        }

        public int PulseOutputs(int time, OutputTimeout[] outputs)
        {
            return PulseOutputs(Protocol, Address, time, outputs);
        }

        public static int PulseOutputs(SpinelProtocol spinel, int addr, int time, IList<OutputTimeout> outputs)
        {
            // Copies the list to an array so that the array overload builds the request.
            var arr = outputs.ToArray();
            return PulseOutputs(spinel, addr, time, arr);
        }

        public int PulseOutputs(int time, IList<OutputTimeout> outputs)
        {
            return PulseOutputs(Protocol, Address, time, outputs);
        }

        public static int GetOutputsTime(SpinelProtocol spinel, int addr, int output, out List<OutputTimeout> outputs)
        {
            // Stays null when the call fails or returns no data, so callers must test both rslt
            // and outputs.
            outputs = null;
            byte[] data;
            int rslt = spinel.MasterSendAndReceive(addr, INST_GET_OUTPUT_TIME, new byte[] { (byte) output }, out data);
            if (rslt == 0 && data != null)
            {
                outputs = new List<OutputTimeout>();

                ByteBuffer buff = SpinelProtocol.GetPacketData(data);
                // Reads the packet data as byte pairs. For example, 0x85, 0x0A gives Input 5,
                // State true, Time 10. An odd trailing byte is ignored.
                for (int x = 0; x + 1 < buff.Count; x += 2)
                {
                    OutputTimeout input = new OutputTimeout {Input = buff[x] & 0x7F, State = (buff[x] & 0x80) == 0x80, Time = buff[x+1]};
                    outputs.Add(input);
                }
            }
            return rslt;
        }

        public int GetOutputsTime(int output, out List<OutputTimeout> outputs)
        {
            return GetOutputsTime(Protocol, Address, output, out outputs);
        }

        /// <summary>
        /// Wraps the List overload and converts its result to an array. Any failure leaves outputs
        /// null.
        /// </summary>
        public static int GetOutputsTime(SpinelProtocol spinel, int addr, int output, out OutputTimeout[] outputs)
        {
            List<OutputTimeout> list;
            int rslt = GetOutputsTime(spinel, addr, output, out list);
            if(rslt == 0 && list != null)
            {
                outputs = list.ToArray();
            }
            else
            {
                outputs = null;
            }
            return rslt;
        }

        public int GetOutputsTime(int output, out OutputTimeout[] outputs)
        {
            return GetOutputsTime(Protocol, Address, output, out outputs);
        }

        public static int GetTemperature(SpinelProtocol spinel, int addr, byte[] inputs, out bool[] states, out double[] temperatures)
        {
            // Empty arrays, not null, are what callers get when the request fails.
            states = new bool[0];
            temperatures = new double[0];
            byte[] bytes;
            int rslt = spinel.MasterSendAndReceive(addr, INST_GET_TEMPERATURE, inputs, out bytes);
            if (rslt == 0 && bytes != null)
            {
                ByteBuffer param = SpinelProtocol.GetPacketData(bytes);
                // The reply is read as 18-byte records, one per input. For example, 40 available
                // bytes give 2 records, and the leftover 4 bytes are ignored.
                int count = param.Available / 18;
                states       = new bool[count];
                temperatures = new double[count];

                for (int x = 0; x < count; x++)
                {
                    // Each record is addressed from its own start plus one, so the first byte of
                    // every record is skipped. Next comes a state byte with the flag in bit 0x80,
                    // then two bytes that are read and discarded, then a float read with
                    // Read_Single_BE.
                    param.ReadIndex = 1 + x*18;
                    states[x] = (param.Read_Byte() & 0x80) == 0x80;
                    param.Read_Int16();
                    temperatures[x] = param.Read_Single_BE();
                }
            }
            return rslt;
        }

        public int GetTemperature(byte[] inputs, out bool[] states, out double[] temperatures)
        {
            return GetTemperature(Protocol, Address, inputs, out states, out temperatures);
        }
    }
}
