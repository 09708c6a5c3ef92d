/*
 * Drives the RTU, TCP and ASCII Modbus masters against a simulated slave reached through a local
 * Responder. Each transport helper strips its framing from the master's request, lets Slave answer
 * the bare PDU and frames the reply again, so one Slave serves every transport. Exercise reads and
 * writes through the master's table addressing, then checks the slave's tables and the order of
 * the function codes it saw. The last test feeds bad replies to confirm the masters reject them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AppLib.Lib.Comm;
using AppLib.Lib.Protocol.Modbus;
using Xunit;

namespace Tests
{
    public class ModbusTests
    {
        /// <summary>A slave with 100 coils and 100 registers; inputs read the same tables.</summary>
        class Slave
        {
            /// <summary>
            /// Coil and input reads both use Coils, and register and input-register reads both use
            /// Registers, so one entry answers two address ranges.
            /// </summary>
            public bool[] Coils = new bool[100];
            public ushort[] Registers = new ushort[100];
            /// <summary>
            /// Records function codes in the order they arrive; Exercise checks this list.
            /// </summary>
            public List<int> Functions = new List<int>();

            /// <summary>
            /// Reads a big-endian 16-bit field, the byte order Modbus uses.
            /// </summary>
            static int Word(byte[] p, int i) { return (p[i] << 8) | p[i + 1]; }

            /// <summary>Answers a request PDU with its slave address in front.</summary>
            public byte[] Answer(byte[] req)
            {
                // A request is address, function, then two 16-bit fields; for single writes the
                // second field holds the value, not a count.
                int fc = req[1], address = Word(req, 2), count = Word(req, 4);
                Functions.Add(fc);
                var reply = new List<byte> { req[0], (byte)fc };
                switch (fc)
                {
                    case 1:
                    case 2:
                        // Bits are packed eight to a byte with the lowest address in bit 0, so 10
                        // coils need (10 + 7) / 8 = 2 bytes.
                        reply.Add((byte)((count + 7) / 8));
                        for (int i = 0; i < count; i += 8)
                            reply.Add((byte)Enumerable.Range(0, Math.Min(8, count - i)).Sum(b => Coils[address + i + b] ? 1 << b : 0));
                        break;
                    case 3:
                    case 4:
                        reply.Add((byte)(2 * count));
                        for (int i = 0; i < count; i++) { reply.Add((byte)(Registers[address + i] >> 8)); reply.Add((byte)Registers[address + i]); }
                        break;
                    // 0xFF00 switches a coil on and any other value clears it; single and multiple
                    // writes reply by echoing address, function and both fields.
                    case 5: Coils[address] = count == 0xFF00; return req.Take(6).ToArray();
                    case 6: Registers[address] = (ushort)count; return req.Take(6).ToArray();
                    case 15:
                        // Byte 6 is the data byte count, so the packed coil bits start at byte 7.
                        for (int i = 0; i < count; i++) Coils[address + i] = (req[7 + i / 8] & (1 << (i % 8))) != 0;
                        return req.Take(6).ToArray();
                    case 16:
                        for (int i = 0; i < count; i++) Registers[address + i] = (ushort)Word(req, 7 + 2 * i);
                        return req.Take(6).ToArray();
                    default:
                        // An unknown function gets an exception reply: the function with its top
                        // bit set, then exception code 1.
                        return new byte[] { req[0], (byte)(fc | 0x80), 1 };
                }
                return reply.ToArray();
            }
        }

        static byte[] WithCrc(byte[] pdu)
        {
            // The CRC is appended low byte first, as RTU frames carry it.
            uint crc = CRC.CreateMODBUS().BufferChecksum(pdu);
            return pdu.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        }

        static byte[] Rtu(Slave slave, byte[] frame)
        {
            // Drops the two CRC bytes from the request without checking them.
            byte[] pdu = frame.Take(frame.Length - 2).ToArray();
            return WithCrc(slave.Answer(pdu));
        }

        static byte[] Tcp(Slave slave, byte[] frame)
        {
            // Skips the 6-byte TCP header. The reply header repeats the transaction id, uses
            // protocol 0 and gives the PDU length, which includes the slave address.
            byte[] pdu = slave.Answer(frame.Skip(6).ToArray());
            return new byte[] { frame[0], frame[1], 0, 0, (byte)(pdu.Length >> 8), (byte)pdu.Length }.Concat(pdu).ToArray();
        }

        static byte[] Ascii(Slave slave, byte[] frame)
        {
            string text = Encoding.ASCII.GetString(frame).Trim();
            // After the leading colon each pair of hex digits is one byte; the last byte is the
            // LRC and is dropped.
            byte[] bytes = Enumerable.Range(0, (text.Length - 1) / 2).Select(i => Convert.ToByte(text.Substring(1 + 2 * i, 2), 16)).ToArray();
            byte[] pdu = slave.Answer(bytes.Take(bytes.Length - 1).ToArray());
            // The LRC is the two's complement of the byte sum: bytes 1 and 3 sum to 4, which gives
            // 0xFC, as in the ASCII test below.
            byte lrc = (byte)-pdu.Sum(b => b);
            return Encoding.ASCII.GetBytes(":" + string.Concat(pdu.Concat(new[] { lrc }).Select(b => b.ToString("X2"))) + "\r\n");
        }

        /// <summary>Reads and writes coils and registers; the numbers are the addresses of index 0 in each table.</summary>
        static void Exercise(ModbusMasterProtocol master, Slave slave, int coil, int input, int inputRegister, int holding)
        {
            Assert.True(master.Connect());
            // The reads below must find register 1 and coil 2 at the offsets that match each
            // table's base address.
            slave.Registers[1] = 0x1234;
            slave.Coils[2] = true;
            ushort[] registers;
            Assert.True(master.GetRegister(7, holding + 1, 2, out registers));
            Assert.Equal(new ushort[] { 0x1234, 0 }, registers);
            // Input registers read the same table, so starting from index 0 the pair is 0 then
            // 0x1234.
            Assert.True(master.GetRegister(7, inputRegister, 2, out registers));
            Assert.Equal(new ushort[] { 0, 0x1234 }, registers);
            Assert.True(master.GetRegister(7, inputRegister + 1, 2, out registers));
            Assert.Equal(new ushort[] { 0x1234, 0 }, registers);
            bool[] bits;
            // Reads ten coils from index 1; only coil 2, which is bit 1 of the reply, is set.
            Assert.True(master.GetStatus(7, coil + 1, 10, out bits));
            Assert.Equal(new[] { false, true }, bits.Take(2));
            Assert.Equal(1, bits.Count(b => b));
            Assert.True(master.GetStatus(7, input + 2, 1, out bits));
            Assert.Equal(new[] { true }, bits);

            // One register goes out as function 6 and three as function 16; one coil goes as 5 and
            // three as 15, as the expected function list shows.
            Assert.True(master.SetRegister(7, holding + 10, new ushort[] { 77 }));
            Assert.True(master.SetRegister(7, holding + 20, new ushort[] { 1, 2, 3 }));
            Assert.True(master.SetStatus(7, coil + 30, new[] { true }));
            Assert.True(master.SetStatus(7, coil + 40, new[] { true, false, true }));
            Assert.Equal(77, slave.Registers[10]);
            Assert.Equal(new ushort[] { 1, 2, 3 }, slave.Registers.Skip(20).Take(3));
            Assert.True(slave.Coils[30]);
            Assert.Equal(new[] { true, false, true }, slave.Coils.Skip(40).Take(3));
            Assert.Equal(new[] { 3, 4, 4, 1, 2, 6, 16, 5, 15 }, slave.Functions);
            // An address in no table is refused without a request.
            Assert.False(master.GetRegister(7, 99999, 1, out registers));
            Assert.Equal(9, slave.Functions.Count);
            master.Dispose();
        }

        [Fact]
        public void RtuMasterWithFiveDigitTable()
        {
            var slave = new Slave();
            // Five-digit addresses: coils from 1, inputs from 10001, input registers from 30001,
            // holding registers from 40001.
            using (var device = new Responder(f => Rtu(slave, f)))
                Exercise(new ModbusRTUMasterProtocol(device.Config), slave, 1, 10001, 30001, 40001);
        }

        [Fact]
        public void TcpMasterWithSixDigitTable()
        {
            var slave = new Slave();
            using (var device = new Responder(f => Tcp(slave, f)))
            {
                var master = new ModbusTCPMasterProtocol("host=127.0.0.1;port=" + device.Port);
                // Six-digit tables need this address config set before the master is used.
                master.AddressConfig = ModbusAddressConfig.Create_SixDigitsAddress();
                Exercise(master, slave, 1, 100001, 300001, 400001);
            }
        }

        [Fact]
        public void AsciiMaster()
        {
            var slave = new Slave();
            using (var device = new Responder(f => Ascii(slave, f)))
                Exercise(new ModbusASCIIMasterProtocol(device.Config), slave, 1, 10001, 30001, 40001);
            // A master with provider NONE builds the frame for bytes 1 and 3 without any device:
            // colon, hex digits, LRC and CRLF.
            Assert.Equal(":0103FC\r\n", Encoding.ASCII.GetString(new ModbusASCIIMasterProtocol("provider=NONE", false).MakePacket(new byte[] { 1, 3 })));
        }

        [Fact]
        public void ExceptionRepliesBadCrcAndForeignTransactionsFail()
        {
            var slave = new Slave();
            bool corrupt = false;
            using (var device = new Responder(f =>
            {
                byte[] reply = Rtu(slave, f);
                // Flipping the last byte spoils the CRC of an otherwise correct reply.
                if (corrupt) reply[reply.Length - 1] ^= 0xFF;
                return reply;
            }))
            {
                var master = new ModbusRTUMasterProtocol(device.Config);
                Assert.True(master.Connect());
                // Slave does not know function 99, so the exception reply makes this read return
                // null.
                Assert.Null(master.ReadBitStatus(99, 7, 0, 1));
                Assert.NotNull(master.ReadHoldingRegister(7, 0, 1));
                corrupt = true;
                // The corrupted CRC makes the same read fail.
                Assert.Null(master.ReadHoldingRegister(7, 0, 1));
                master.Dispose();
            }
            bool late = false;
            using (var device = new Responder(f =>
            {
                byte[] r = Tcp(slave, f);
                // Raising the transaction id makes the reply match no request the master sent, so
                // the read returns null.
                if (!late) { r[1]++; return r; }
                // A late reply to an earlier request comes before the reply to this one.
                byte[] stale = (byte[])r.Clone();
                stale[1]--;
                return stale.Concat(r).ToArray();
            }))
            {
                var master = new ModbusTCPMasterProtocol("host=127.0.0.1;port=" + device.Port);
                Assert.True(master.Connect());
                Assert.Null(master.ReadHoldingRegister(7, 0, 1));
                late = true;
                // The stale reply, with an older id, is passed over, and the matching reply behind
                // it is accepted.
                Assert.NotNull(master.ReadHoldingRegister(7, 0, 1));
                master.Dispose();
            }
        }
    }
}
