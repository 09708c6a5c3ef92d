// Stand-in for the Wiegand converter device (hardware, not here). It speaks the device side of the
// A3A4 frame over TCP on 127.0.0.1: 0xA3 0xA4 N cmd data... crcLo crcHi, N counting cmd and data,
// the CRC being CRC-16/MODBUS of all bytes before it. It answers info (0x03), configuration read
// (0x28) and write (0x29; version 255 restores the defaults) and state (0x10), counts its uptime
// from its start, and takes cards through Card() or "card <hex id> <bits>" lines on standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WiegandDevice
{
    public class Device : IDisposable
    {
        public const uint ProductNumber = 0xC58832;
        public const uint FirmwareVersion = 0x00010000;
        public const int ConfigLength = 39;
        const byte ERR_UNKNOWN_CMD = 0, ERR_PACKET_TOO_SHORT = 1, ERR_INVALID_CRC = 3;

        private readonly TcpListener listener;
        private readonly DateTime start = DateTime.UtcNow;
        private readonly object sync = new object();
        private byte[] config = Defaults();
        private ulong lastId;
        private byte lastBits;
        private uint lastTime;
        private bool cardSeen;

        public int Port { get; private set; }

        /// <summary>Listens on 127.0.0.1:port (0 takes a free port).</summary>
        public Device(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The stored block, as a configuration read returns it: 0, version 2, length 39, Modbus
        /// RTU slave at address 1, 500 ms reply timeout, 10 ms delay, 115200 baud 8N1, Wiegand 6
        /// data bytes, Fatek M1803 / R3042 / R3032, Modbus coil 0, holding 0 and holding 100.
        /// </summary>
        public static byte[] Defaults()
        {
            var b = new List<byte> { 0, 2, ConfigLength, 0x28, 1 };
            BigEndian(b, 500, 2);
            BigEndian(b, 10, 2);
            BigEndian(b, 115200, 4);
            b.AddRange(new byte[] { 0, 8, 0, 0, 6 });
            b.AddRange(new byte[] { (byte)'M', 0 }); BigEndian(b, 1803, 2);
            b.AddRange(new byte[] { (byte)'R', 0 }); BigEndian(b, 3042, 2);
            b.AddRange(new byte[] { (byte)'R', 0 }); BigEndian(b, 3032, 2);
            b.Add(1); BigEndian(b, 0, 2);
            b.Add(4); BigEndian(b, 0, 2);
            b.Add(4); BigEndian(b, 100, 2);
            return b.ToArray();
        }

        static void BigEndian(List<byte> list, ulong value, int size)
        {
            for (int i = size - 1; i >= 0; i--) list.Add((byte)(value >> (8 * i)));
        }

        public uint Uptime { get { return (uint)(DateTime.UtcNow - start).TotalSeconds; } }

        /// <summary>A card read by the Wiegand input.</summary>
        public void Card(ulong id, byte bits)
        {
            lock (sync)
            {
                lastId = id;
                lastBits = bits;
                lastTime = Uptime;
                cardSeen = true;
            }
        }

        public static ushort Crc16(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary>A whole frame around cmd and payload.</summary>
        public static byte[] Frame(byte cmd, params byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 6];
            frame[0] = 0xA3;
            frame[1] = 0xA4;
            frame[2] = (byte)(payload.Length + 1);
            frame[3] = cmd;
            payload.CopyTo(frame, 4);
            ushort crc = Crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        static byte[] Error(byte code) { return Frame(0xF0, code); }

        /// <summary>The reply to one whole request frame.</summary>
        public byte[] Answer(byte[] frame)
        {
            ushort crc = Crc16(frame, frame.Length - 2);
            if (frame[frame.Length - 2] != (byte)crc || frame[frame.Length - 1] != (byte)(crc >> 8)) return Error(ERR_INVALID_CRC);
            int length = frame[2] - 1;
            lock (sync)
            {
                switch (frame[3])
                {
                    case 0x03:
                        var info = new List<byte> { 1 };
                        BigEndian(info, ProductNumber, 4);
                        BigEndian(info, FirmwareVersion, 4);
                        info.Add(0);
                        return Frame(0x83, info.ToArray());
                    case 0x28:
                        return Frame(0xA8, config);
                    case 0x29:
                        if (length < ConfigLength) return Error(ERR_PACKET_TOO_SHORT);
                        byte[] block = new byte[ConfigLength];
                        Array.Copy(frame, 4, block, 0, ConfigLength);
                        config = block[1] == 255 ? Defaults() : block;
                        return Frame(0xA9);
                    case 0x10:
                        var state = new List<byte> { (byte)(cardSeen ? 0x01 : 0x00) };
                        BigEndian(state, lastId, 8);
                        state.Add(lastBits);
                        BigEndian(state, lastTime, 4);
                        BigEndian(state, Uptime, 4);
                        return Frame(0x90, state.ToArray());
                    default:
                        return Error(ERR_UNKNOWN_CMD);
                }
            }
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Talk(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>Skips bytes until A3 A4, then answers each whole frame.</summary>
        private void Talk(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    var frame = new List<byte>();
                    int b;
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        frame.Add((byte)b);
                        if ((frame.Count == 1 && b != 0xA3) || (frame.Count == 2 && b != 0xA4)) frame.Clear();
                        else if (frame.Count > 3 && frame.Count == frame[2] + 5)
                        {
                            byte[] reply = Answer(frame.ToArray());
                            frame.Clear();
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                }
                catch (IOException) { }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }

        /// <summary>
        /// WiegandDevice PORT: serves until the process ends; "card &lt;hex id&gt; &lt;bits&gt;" on
        /// standard input reads a card.
        /// </summary>
        public static void Main(string[] args)
        {
            var device = new Device(args.Length > 0 ? int.Parse(args[0]) : 0);
            Console.WriteLine("Wiegand device stand-in on 127.0.0.1:" + device.Port);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                ulong id;
                byte bits;
                if (words.Length == 3 && words[0] == "card"
                    && ulong.TryParse(words[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out id)
                    && byte.TryParse(words[2], out bits))
                {
                    device.Card(id, bits);
                    Console.WriteLine("card " + id.ToString("X") + " " + bits);
                }
                else if (words.Length > 0) Console.WriteLine("usage: card <hex id> <bits>");
            }
            // Without standard input it serves on.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
