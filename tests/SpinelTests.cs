/*
 * Tests SpinelProtocol over a Responder: the binary exchange with its retries and checks,
 * asynchronous delivery of packets nobody asked for, the ASCII form, and the Papago, Quido and Tht
 * device classes decoding canned replies. Each Responder lambda builds its reply with MakePacket
 * from the request's own address and signature bytes, so a reply matches its request unless a test
 * alters it. The device-class test records the data of every request by instruction, so the bytes
 * each class sends can be checked too.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AppLib.Lib.Comm;
using AppLib.Lib.Device;
using AppLib.Lib.Protocol.Spinel;
using UtilsLib;
using Xunit;

namespace Tests
{
    public class SpinelTests
    {
        /// <summary>
        /// Short timeouts used for every connection in these tests; they bound the waits of
        /// exchanges that get no usable reply.
        /// </summary>
        internal static CommTimeout Fast()
        {
            return new CommTimeout { ConnectTimeout = 2, InitTimeout = 0.3, TotalTimeout = 0.4, MaxSpace = 0.1 };
        }

        /// <summary>
        /// Builds a protocol on the Responder's TCP provider string, applies Fast before connecting
        /// and asserts that the connection opens.
        /// </summary>
        static SpinelProtocol Connect(Responder device)
        {
            var spinel = new SpinelProtocol(device.Config);
            spinel.Communication.Timeouts = Fast();
            Assert.True(spinel.Communication.Connect());
            return spinel;
        }

        /// <summary>
        /// Cuts a request down to its data: the bytes after the seven-byte header, without the last
        /// two.
        /// </summary>
        static byte[] Data(byte[] request) { return request.Skip(7).Take(request.Length - 9).ToArray(); }

        /// <summary>The reply to a binary request: its address and sig, the ack and data.</summary>
        static byte[] Reply(byte[] request, int ack, params byte[] data)
        {
            // Bytes 4 and 5 of the request supply the address and signature, so the reply answers
            // that exact request.
            return SpinelProtocol.MakePacket(request[4], request[5], ack, data);
        }

        [Fact]
        public void BinaryExchangeChecksSumSignatureTerminatorAndRetries()
        {
            // The lambda reads mode on every request: checksum and silent reset it to ok after one
            // bad answer, while sig and terminator stay in effect.
            string mode = "ok";
            using (var device = new Responder(r =>
            {
                byte[] good = Reply(r, 0, Encoding.ASCII.GetBytes("V1.0"));
                switch (mode)
                {
                    // Flips one bit in the second-to-last byte, which spoils the checksum of an
                    // otherwise correct reply.
                    case "checksum": mode = "ok"; good[good.Length - 2] ^= 1; return good;
                    case "sig":
                        // A packet with the previous signature comes first, as a late answer to an
                        // earlier request would.
                        byte[] late = SpinelProtocol.MakePacket(r[4], r[5] - 1, 0, new byte[] { 9 });
                        return late.Concat(good).ToArray();
                    // SetChecksum recomputes the sum after the change, so only the terminator is
                    // wrong.
                    case "terminator": good[good.Length - 1] = 0; SpinelProtocol.SetChecksum(good); return good;
                    case "silent": mode = "ok"; return null;
                    default: return good;
                }
            }))
            using (var spinel = Connect(device))
            {
                byte[] response;
                string version;
                Assert.Equal(0, DeviceSpinel.GetVersionInfo(spinel, 0x31, out version));
                Assert.Equal("V1.0", version);
                // GetVersionInfo took one request, and its reply data came back as the version
                // text.
                Assert.Equal(1, device.Requests);

                mode = "checksum";
                // The corrupted reply is refused and the retry gets a good one, so the count rises
                // by two to 3.
                Assert.Equal(0, spinel.MasterSendAndReceive(0x31, 0xF3, null, out response));
                Assert.Equal(3, device.Requests);

                mode = "sig";
                // The stale packet is passed over and the good one behind it is taken within the
                // same request, so the count only reaches 4.
                Assert.Equal(0, spinel.MasterSendAndReceive(0x31, 0xF3, null, out response));
                Assert.Equal("V1.0", Encoding.ASCII.GetString(SpinelProtocol.GetPacketData(response).ToArray()));
                Assert.Equal(4, device.Requests);

                mode = "terminator";
                // With the last argument 1 only one request goes out, since the count is 5
                // afterwards and the silent case adds two to reach 7. No response is handed back.
                Assert.Equal(SpinelProtocol.ACK_NO_RESPONSE, spinel.MasterSendAndReceive(0x31, 0xF3, null, out response, 1));
                Assert.Null(response);

                mode = "silent";
                // The unanswered first request is retried once, and the retry succeeds.
                Assert.Equal(0, spinel.MasterSendAndReceive(0x31, 0xF3, null, out response));
                Assert.Equal(7, device.Requests);

                // A broadcast is sent without waiting for a reply.
                mode = "ok";
                // The Responder still answers the broadcast, and the following exchange succeeds
                // regardless.
                Assert.Equal(-1, spinel.MasterSendAndReceive(SpinelProtocol.Address_Broadcast, 0xE3, null, out response));
                Assert.Equal(0, spinel.MasterSendAndReceive(0x31, 0xF3, null, out response));
            }
        }

        [Fact]
        public void AsyncModeHandsOnUnaskedPacketsAndQueuesReplies()
        {
            using (var device = new Responder(r => Reply(r, 0, 7)))
            using (var spinel = Connect(device))
            {
                var packets = new BlockingCollection<ByteBuffer>();
                // The handler gets packets no request is waiting for; BlockingCollection carries
                // them back to the test thread.
                spinel.SetAsynchronousHandler((buffer, state) => packets.Add(buffer), null);
                spinel.AsyncReceive = true;
                // Sent with signature 0 and ACK_AUTO_TX_INPUT_CHNG as its ack, this packet answers
                // no request, so it must reach the handler; the ack is then found at InstPosition.
                device.Send(SpinelProtocol.MakePacket(0x31, 0, SpinelProtocol.ACK_AUTO_TX_INPUT_CHNG, new byte[] { 1, 2 }));
                ByteBuffer packet;
                Assert.True(packets.TryTake(out packet, 5000));
                Assert.Equal(SpinelProtocol.ACK_AUTO_TX_INPUT_CHNG, packet[SpinelProtocol.InstPosition]);
                Assert.Equal(new byte[] { 1, 2 }, SpinelProtocol.GetPacketData(packet.ToArray()).ToArray());

                int status;
                // With async receive on, the reply to a real request still goes to the caller and
                // not to the handler.
                Assert.Equal(0, DeviceSpinel.GetStatus(spinel, 0x31, out status));
                Assert.Equal(7, status);
            }

            // Without a packet handler the end of the stream still disconnects.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // A bare listener acts as a device that accepts the connection and closes it at once.
            listener.Start();
            var alone = new SpinelProtocol("provider=TCP_CLIENT;host=127.0.0.1;port=" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port);
            Assert.True(alone.Communication.Connect());
            alone.AsyncReceive = true;
            listener.AcceptTcpClient().Close();
            listener.Stop();
            // Polls for up to about five seconds until the reader notices the closed stream.
            for (int i = 0; i < 100 && alone.Communication.IsConnected; i++) System.Threading.Thread.Sleep(50);
            Assert.False(alone.Communication.IsConnected);
        }

        [Fact]
        public void AsciiFormSendsTextAndReadsTheAck()
        {
            var requests = new List<string>();
            using (var device = new Responder(r =>
            {
                string text = Encoding.ASCII.GetString(r);
                requests.Add(text);
                // The reply echoes the address character, found at index 2 of the request.
                return Encoding.ASCII.GetBytes("*B" + text[2] + "0OK\r");
            }))
            using (var spinel = Connect(device))
            {
                string response;
                Assert.Equal(0, spinel.MasterSendAndReceive('1', "?T", out response));
                // The ASCII request is "*B", then the address, the command and a carriage return.
                Assert.Equal("*B1?T\r", requests[0]);
                // The returned response leaves out the leading "*B" of the reply.
                Assert.Equal("10OK\r", response);
                // In async mode an ASCII reply, whose seventh byte is text, still goes to the sender.
                spinel.AsyncReceive = true;
                Assert.Equal(0, spinel.MasterSendAndReceive('1', "?T", out response));
                Assert.Equal("10OK\r", response);
                // An ASCII broadcast also returns -1 without waiting.
                Assert.Equal(-1, spinel.MasterSendAndReceive(SpinelProtocol.Address_Broadcast, "X", out response));
            }
        }

        [Fact]
        public void DeviceClassesDecodeTheirReplies()
        {
            // Keeps the last data sent for each instruction, keyed by the instruction byte at
            // index 6, so later asserts can see what each class encoded.
            var sent = new Dictionary<int, byte[]>();
            using (var device = new Responder(r =>
            {
                sent[r[6]] = Data(r);
                // The when guards pick replies by address (0x31 Papago, 0x32 Quido, 0x33 Tht); the
                // unguarded 0x58 case only gets what the guarded 0x58 cases above it let through.
                switch (r[6])
                {
                    case 0xF4: return Reply(r, 0, 5);
                    case 0xF2: return Reply(r, 0, 1, 2, 3);
                    case DeviceSpinel.INST_GET_DIGITAL_INPUTS: return Reply(r, 0, 0x01, 0x80);
                    // Only address 0x31 gets an output state; other addresses fall to the default,
                    // an empty reply.
                    case PapagoSpinel.INST_GET_OUTPUT when r[4] == 0x31: return Reply(r, 0, 1);
                    case PapagoSpinel.INST_GET_COUNTER:
                        return Reply(r, 0, new byte[] { 0x00, 2, 0x01, 1, 0x03, 0, 0, 1, 0, 0x06 }.Concat(Encoding.ASCII.GetBytes("kWh       ")).ToArray());
                    case 0x58 when r[4] == 0x31:
                        // Papago sensor: number, then value number, type, status, unit, unit text,
                        // int, float (1.5) and value text.
                        return Reply(r, 0, new byte[] { 3, 1, 2, 0x80, 4 }.Concat(Encoding.UTF8.GetBytes("hPa".PadRight(10, '\0')))
                            .Concat(new byte[] { 0xFF, 0xFE, 0x3F, 0xC0, 0, 0 }).Concat(Encoding.UTF8.GetBytes("1.5".PadRight(10, '\0'))).ToArray());
                    case QuidoSpinel.INST_GET_OUTPUT_TIME: return Reply(r, 0, 0x81, 10, 0x02, 20, 0x03);
                    case 0x58 when r[4] == 0x32:
                        // Quido probe record: a flag at index 1, a skipped int, a float (-2.5).
                        return Reply(r, 0, new byte[] { 0, 0x80, 0, 0, 0xC0, 0x20, 0, 0 }.Concat(new byte[10]).ToArray());
                    case ThtSpinel.INST_MEASURE: return Reply(r, 0, 1, 0x80, 0, 235, 2, 0x00, 0xFF, 0xF6);
                    case 0x58: return Reply(r, 0, new byte[] { 1, 0x80, 0, 235, 0x41, 0xBC, 0, 0 }.Concat(Encoding.ASCII.GetBytes("23.5 C    ")).ToArray());
                    case ThtSpinel.INST_SERIAL_NUMBER: return Reply(r, 0, 0x01, 0x02, 0x00, 0x10, 0x20, 0x24, 0x03, 0x15);
                    case ThtSpinel.INST_TIME_READ: return Reply(r, 0, 10, 20, 30, 5, 15, 3, 24);
                    // The default is an ack of 0 with no data, which the set commands here accept.
                    default: return Reply(r, 0);
                }
            }))
            using (var spinel = Connect(device))
            {
                // All three devices share one protocol and connection and are told apart only by
                // address.
                var papago = new PapagoSpinel(spinel, 0x31);
                var quido = new QuidoSpinel(spinel, 0x32);
                var tht = new ThtSpinel { Protocol = spinel, Address = 0x33 };

                int errors;
                Assert.Equal(0, papago.GetCommErrors(out errors));
                Assert.Equal(5, errors);
                byte[] user;
                Assert.Equal(0, papago.GetUserData(out user));
                Assert.Equal(new byte[] { 1, 2, 3 }, user);
                bool[] inputs;
                Assert.Equal(0, papago.GetDigitalInputs(out inputs));
                Assert.Equal(17, inputs.Length);
                Assert.True(inputs[8] && inputs[9]);
                Assert.Equal(2, inputs.Count(i => i));
                // Each sent byte is the output number with 0x80 added when the state is true, as
                // SetOutput(3, true) giving 0x83 and SetOutput(2, false) giving 0x02 show.
                Assert.Equal(0, papago.SetOutputs(3, true, 4u, false, "5", true, 0, true));
                Assert.Equal(new byte[] { 0x83, 0x04, 0x85 }, sent[DeviceSpinel.INST_SET_OUTPUT]);
                Assert.Equal(0, papago.SetOutput(3, true));
                Assert.Equal(new byte[] { 0x83 }, sent[DeviceSpinel.INST_SET_OUTPUT]);
                Assert.Equal(0, papago.SetOutput(2, false));
                Assert.Equal(new byte[] { 0x02 }, sent[DeviceSpinel.INST_SET_OUTPUT]);
                Assert.Equal(0, papago.SetUserData(4, new byte[] { 9 }));
                Assert.Equal(new byte[] { 4, 9 }, sent[DeviceSpinel.INST_SET_USER_DATA]);

                bool state;
                // Address 0x31 gets a state byte from its guarded case; the next call, to 0x34,
                // misses that case, gets an empty reply and returns 3.
                Assert.Equal(0, papago.GetOutput(1, out state));
                Assert.True(state);
                // A reply without the state byte is an error.
                Assert.Equal(3, PapagoSpinel.GetOutput(spinel, 0x34, 1, out state));
                PapagoSpinel.Counter[] counters;
                Assert.Equal(0, papago.GetCounter(2, out counters));
                Assert.Equal(2, counters[0].Channel);
                Assert.True(counters[0].InputState);
                Assert.Equal(256u, counters[0].Count);
                Assert.Equal("kWh", counters[0].Unit);
                // A counter packet that carries only two data bytes decodes to null.
                Assert.Null(PapagoSpinel.DecodeCounterMessage(SpinelProtocol.MakePacket(0x31, 1, 0, new byte[] { 0x01, 1 })));
                PapagoSpinel.SensorValue[] values;
                Assert.Equal(0, papago.GetSensorValue(3, out values));
                Assert.Equal(3, values[0].SensorNumber);
                Assert.Equal("hPa", values[0].UnitText);
                Assert.Equal(-2, values[0].ValueInt);
                Assert.Equal(1.5, values[0].Value);
                Assert.Equal("1.5", values[0].ValueText);

                Assert.Equal(0, quido.SetOutputs(new[] { false, true, false }));
                Assert.Equal(new byte[] { 0x81, 0x02 }, sent[QuidoSpinel.INST_SET_OUTPUT]);
                Assert.Equal(0, quido.PulseOutputs(300, 2, true));
                Assert.Equal(new byte[] { 44, 0x82 }, sent[QuidoSpinel.INST_PULSE_OUTPUT]);
                QuidoSpinel.OutputTimeout[] times;
                Assert.Equal(0, quido.GetOutputsTime(0, out times));
                Assert.Equal(2, times.Length);
                Assert.True(times[0].State);
                Assert.Equal(1, times[0].Input);
                Assert.Equal(20, times[1].Time);
                bool[] states;
                double[] temperatures;
                // Address 0x32 selects the Quido probe record reply, whose flag and float give the
                // state and temperature.
                Assert.Equal(0, quido.GetTemperature(new byte[] { 1 }, out states, out temperatures));
                Assert.Equal(new[] { true }, states);
                Assert.Equal(new[] { -2.5 }, temperatures);

                ThtSpinel.MeasureResult[] measured;
                Assert.Equal(0, tht.Measure(out measured));
                Assert.Equal(2, measured.Length);
                Assert.Equal(23.5, measured[0].RealValue, 6);
                Assert.Equal(-1.0, measured[1].RealValue, 6);
                ThtSpinel.MeasureResultExt[] ext;
                // MeasureExt's answer comes from the unguarded 0x58 case, the only reply that
                // carries the "23.5 C" text.
                Assert.Equal(0, tht.MeasureExt(out ext));
                Assert.Equal(23.5, ext[0].RealValue);
                Assert.Equal("23.5 C", ext[0].StringResult.Trim());
                ThtSpinel.SnInfo info;
                Assert.Equal(0, tht.GetSnInfo(out info));
                Assert.Equal(0x102, info.ProductNumber);
                Assert.Equal(0x10, info.SerialNumber);
                Assert.Equal(new DateTime(2024, 3, 15), info.RealDate);
                DateTime time;
                Assert.Equal(0, tht.GetTime(out time));
                Assert.Equal(new DateTime(2024, 3, 15, 10, 20, 30), time);
            }
        }
    }
}
