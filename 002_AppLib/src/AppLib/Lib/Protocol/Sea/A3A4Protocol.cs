using System;
using System.Diagnostics;

using UtilsLib;

using AppLib.Lib.Comm;

namespace AppLib.Lib.Protocol.Sea {

	/// <summary>
	/// Master side of the A3A4 frame: 0xA3 0xA4 N cmd data... crcLo crcHi, where N counts the bytes
	/// from cmd to the end of data and the CRC is CRC-16/MODBUS of every byte before it. Requests
	/// and replies have the same form.
	/// </summary>
	public class A3A4Protocol : IDisposable {
		private const byte Header1 = 0xA3;
		private const byte Header2 = 0xA4;
		private const int HeaderSize = 3;										// A3 A4 N
		private const int TailSize = 2;											// CRC
		public const int RESULT_OK = 0;
		public const int RESULT_NO_RESPONSE = -1;								// silence, or no reply with a valid CRC

		private static readonly CRC Crc = CRC.CreateMODBUS();
		private readonly string[] logNames = new string[] { "A3A4Protocol" };

		public Communication Communication { get; set; }

		private ByteBuffer RecBuffer = new ByteBuffer();
		private bool commLog = false;
		private int repeatCount = 2;											// sends of one request when no valid reply comes

		public A3A4Protocol(StringUtils.ConfigParams cfg) {
			if (cfg.ContainsKey(NetUtils.cfgProvider)) {
				Communication = new Communication(cfg);
			}
			commLog = Communication.CanLog(logNames);
		}

		public A3A4Protocol(string cfg_str) : this(StringUtils.ConfigParams.Create(cfg_str)) { }

		/// <summary>
		/// The frame around data (data[0] is the command).
		/// </summary>
		private static byte[] MakePacket(byte[] data) {
			byte[] packet = new byte[HeaderSize + data.Length + TailSize];
			packet[0] = Header1;
			packet[1] = Header2;
			packet[2] = (byte)data.Length;
			Array.Copy(data, 0, packet, HeaderSize, data.Length);
			uint crc = Crc.BufferChecksum(packet, 0, packet.Length - TailSize);
			packet[packet.Length - 2] = (byte)crc;
			packet[packet.Length - 1] = (byte)(crc >> 8);
			return packet;
		}

		/// <summary>
		/// Whether the CRC at the end of a whole frame fits.
		/// </summary>
		private static bool TestChecksum(byte[] packet) {
			if (packet.Length < HeaderSize + TailSize) return false;
			uint crc = Crc.BufferChecksum(packet, 0, packet.Length - TailSize);
			return packet[packet.Length - 2] == (byte)crc && packet[packet.Length - 1] == (byte)(crc >> 8);
		}

		/// <summary>
		/// Reads one frame within the Communication's timeouts: the start timeout for the first
		/// byte, MaxSpace between bytes, TotalTimeout in all. Bytes before A3 A4 are skipped.
		/// Returns null when no whole frame came.
		/// </summary>
		private byte[] ReceivePacket() {
			var tc = Communication.Timeouts;
			RecBuffer.Clear();
			int total = CommTimeout.TimeoutToMs(tc.TotalTimeout);
			Stopwatch stopwatch = Stopwatch.StartNew();
			while (Communication.IsConnected && (Communication.Ready > 0 || stopwatch.ElapsedMilliseconds < total)) {
				int n = Communication.ReceiveByte(RecBuffer.Count == 0 ? tc.GetStartTimeout(0) : tc.MaxSpace);
				if (n < 0) continue;
				byte b = (byte)n;
				if (RecBuffer.Count == 0 && b != Header1) continue;
				if (RecBuffer.Count == 1 && b != Header2) {
					RecBuffer.Clear();
					if (b == Header1) RecBuffer.Write(b);
					continue;
				}
				RecBuffer.Write(b);
				if (RecBuffer.Count > HeaderSize && RecBuffer.Count == HeaderSize + RecBuffer[2] + TailSize)
					return RecBuffer.ToArray();
			}
			return null;
		}

		/// <summary>
		/// Sends data (data[0] is the command) and waits for one reply with a valid CRC, sending
		/// again when none comes, repeat_count times in all (-1: the default of 2). Returns 0 with
		/// the whole reply frame in response (response[3] is the reply command), or
		/// RESULT_NO_RESPONSE with response null.
		/// </summary>
		public int MasterSendAndReceive(byte[] data, out byte[] response, int repeat_count = -1) {
			int result = RESULT_NO_RESPONSE;
			response = null;
			lock (this) {
				if (repeat_count < 0) repeat_count = repeatCount;
				do {
					byte[] packet = MakePacket(data);
					if (commLog) Log.Write(LogType.CommunicationSend, StringUtils.ToHexadecimalString(packet, ' ', 256));
					Communication.Transmit(packet);

					byte[] reply = ReceivePacket();
					if (reply != null) {
						if (commLog) Log.Write(LogType.CommunicationReceive, StringUtils.ToHexadecimalString(reply, ' ', 256));
						if (TestChecksum(reply)) {
							response = reply;
							result = RESULT_OK;
							break;
						}
					}
				} while (repeat_count-- > 1);
			}
			return result;
		}

		public void Dispose() {
			if (Communication != null) {
				Communication.Dispose();
				Communication = null;
			}
		}
	}
}
