using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

using HidLibrary;

using UtilsLib;
using static UtilsLib.StringUtils;

namespace AppLib.Lib.Comm
{
	/// <summary>Komunikační kanál - HID (Human Interface Device), jedná se o vysokoúrovňovový přístup z .NET k zjednodušenému standardu</summary>
	/// <remarks>Pro někoho nejasně viz http://en.wikipedia.org/wiki/Human_interface_device
	///Více zde http://www.usb.org/developers/devclass_docs/HID1_11.pdf, nebo v českém překladu zde http://www.firmwarerepository.com/Datasheets/USB_HID_v1.12_cesky_940623.pdf</remarks>
	public class CommHid : ICommProvider, IConnectable, IDisposable
	{
		/// <summary>Jméno providera pro komunikační systém PAA: HID_DEVICE</summary>
		public const string PROVIDER_NAME = "HID_DEVICE";

		/// <summary>
		/// Creates the channel with short default timeouts; the device is chosen later in Connect
		/// from the values given to SetParameters.
		/// </summary>
		public CommHid ()
		{
			Timeouts = new CommTimeout() {
				CharcterTime = 10E-6,
				ConnectTimeout = 1,
				InitTimeout	= 1,
				MaxSpace = 1,
				TotalTimeout = 1
			};
			// Fronta pro asynchronní příjem se vytváří jen pokud je asynchronní přístup povolen
			if (asyncEnabled) { asyncResultQueue = new Queue<HidDeviceData>(); }
		}

		#region Staticke metody
		private static Dictionary<int, IHidReportEncoder> registeredEncoders = new Dictionary<int, IHidReportEncoder>();
		private static IHidReportEncoder defaultEncoder;

		/// <summary>
		/// Registers the MSP430 encoder under its combined VID/PID and also uses it as the fallback
		/// for any other device. Reads Hid.AsyncEnabled once per process, with true as the default.
		/// </summary>
		static CommHid()
		{
			CommHid.defaultEncoder = new MSP430ReportEncoder();
			CommHid.registeredEncoders.Add(MSP430ReportEncoder.VID_PID, CommHid.defaultEncoder);
			CommHid.asyncEnabled = UtilsLib.Config.Setting<bool>("Hid.AsyncEnabled", true);
		}
		#endregion

		private HidDevice hidDevice = null; // Instance zariadenia
		private ConfigParams configParams = null;
		private IHidReportEncoder encoder = null;
		private Queue<HidDeviceData> asyncResultQueue = null; // Fronta čekajících reportů čtený pres callback
		private bool commLog = false;

		#region ICommProvider Members

		public CommTimeout Timeouts { get; set; }

		public ICommProvider Interface
		{
			get { return this; }
		}

		public int Ready
		{
			get { return 0; }
		}

		public bool AsyncReceiveSupport
		{
			get { return asyncEnabled; }
		}
		public bool AsyncReceive { get; set; }


		public string[] LogNames
		{
			get { return new string[] { "HID" }; }
		}

		/// <summary>
		/// A channel that has never connected reports false, not an exception.
		/// </summary>
		public bool IsConnected { get { return hidDevice?.IsConnected ?? false; } }

		public bool Close()
		{
			bool ret = false;
			try {
				if (hidDevice?.IsConnected ?? false) {
					hidDevice.CloseDevice();
					ret = true;
				}
			}
			catch (Exception ex) { Log.Write(ex); }
			return ret;
		}

		/// <summary>Obsluha otevření spojení podle aktuálních hodnot</summary>
		private void connectInternal()
		{
			// Je potřeba zjistit a prý nastavit logování
			if (Communication.CanLog(this)) commLog = true;
			// Overlapped mode is required before the first callback read is started. The callback
			// re-arms itself, so one Read here keeps reception going for as long as the device is
			// open.
			if (asyncResultQueue != null) {
				// Pokud se má používat Async pak je potřeba otevřít v Overlapped režimu
				hidDevice.OpenDevice(DeviceMode.Overlapped, DeviceMode.Overlapped, ShareMode.ShareRead | ShareMode.ShareWrite);
				hidDevice.Read(this.readCallback);
			}
			else { hidDevice.OpenDevice(DeviceMode.NonOverlapped, DeviceMode.NonOverlapped, ShareMode.ShareRead | ShareMode.ShareWrite); }
		}

		/// <summary>
		/// Reuses an already found device and only reopens it if needed. Otherwise it enumerates
		/// devices matching VID/PID and takes the first match. Returns false when no device
		/// matches. Any exception is logged and then rethrown.
		/// </summary>
		public bool Connect()
		{
			bool ret = false;
			try {
				if (hidDevice != null) {
					if (!hidDevice.IsConnected) { connectInternal(); }
					ret = true;
				}
				else {
					if (configParams != null) {
						List<HidExtendedInfo> cfg = new List<HidExtendedInfo>();
						HidExtendedInfo cfg1 = new HidExtendedInfo();
						configParams.Get("VID", ref cfg1.VendorId);
						configParams.Get("PID", ref cfg1.ProductId);
						configParams.Get("Manufacturer", ref cfg1.Manufacturer);
						configParams.Get("Product", ref cfg1.Product);
						configParams.Get("SerialNumber", ref cfg1.SerialNumber);
						cfg.Add(cfg1);
						// String filtering is requested only when at least one of Manufacturer,
						// Product or SerialNumber was configured; otherwise only VID/PID are
						// compared.
						HidExtendedInfo[] devs = HidExtendedInfo.Enumerate(cfg, (cfg1.Manufacturer != null) || (cfg1.Product != null) || (cfg1.SerialNumber != null)).ToArray();
						if (devs.Length > 0) {
							hidDevice = devs[0].Device;
							connectInternal();
							ret = true;
						}
					}
				}
			}
			catch (Exception ex) {
				Log.Write(ex);
				throw;
			}
			return ret;
		}

		public bool Disconnect()
		{
			return Close();
		}

		public void Purge(PurgMode mode)
		{
			if (hidDevice != null) {
			}
		}

		/// <summary>
		/// Never returns null. An empty array means not connected, timed out, or a failed read.
		/// </summary>
		public byte[] Receive(double timeout)
		{
			if (hidDevice?.IsConnected ?? false) {
				if (asyncResultQueue != null) { // asynchronní přístup
					lock (asyncResultQueue) {
						HidDeviceData packet = asyncResultQueue.Count > 0 ? asyncResultQueue.Dequeue() : null;
						if (packet == null) {
							// Monitor.Wait releases the lock while waiting, so readCallback can
							// enqueue and pulse. After the timeout the queue is checked once more,
							// which covers a packet that arrived just before the wait ended.
							Monitor.Wait(this.asyncResultQueue, CommTimeout.TimeoutToMs(timeout));
							packet = asyncResultQueue.Count > 0 ? asyncResultQueue.Dequeue() : null;
						}
						if ((packet != null) && (packet.Status == HidDeviceData.ReadStatus.Success)) {
							byte[] buf = ReportEncoder.Decode(hidDevice, packet.Data);
							ByteBuffer received = new ByteBuffer(buf, true);
							if (commLog) { Log.Write(LogType.CommunicationReceive, received.ToString()); }
							return buf;
						}
						else { return new byte[0]; }
					}
				}
				else {
					HidDeviceData resp = hidDevice.Read(CommTimeout.TimeoutToMs(timeout));
					if (resp.Status == HidDeviceData.ReadStatus.Success) return ReportEncoder.Decode(hidDevice, resp.Data);
					else return new byte[0];
				}
			}
			else return new byte[0];
		}

		/// <summary>Povolení asynchronního příjmu (nastavení Hid.AsyncEnabled)</summary>
		private static bool asyncEnabled;

		/// <summary>Callback handler pro obsluhu asynchronních čtecích operací, tato funkce dává data do fronty, jelikož čekáme
		/// další data je potřeba ukládat do fronty.</summary>
		/// <param name="data">Přijatá data</param>
		private void readCallback(HidDeviceData data)
		{
			if (hidDevice != null) {
				// The callback and Receive share this lock. A pulse is sent only when the queue
				// goes from empty to non-empty, because a waiting Receive can exist only while the
				// queue is empty.
				lock (asyncResultQueue) { // enque položky vodělitelně užívány i v metodě Read
					int c = asyncResultQueue.Count();
					asyncResultQueue.Enqueue(data);
					// Pokud počet položek ve frontě je 0, pak je volána uvolňovací funkce
					if (c == 0) { Monitor.Pulse(this.asyncResultQueue); }
					hidDevice.Read(readCallback); // Další asynchronní čtení
				}
			}
		}

		public void SetAsyncReceiveHandler(ICommProvider_Delegates.AsyncReceiveDelegate handler, object state)
		{
			throw new NotSupportedException();
		}

		public bool SetParameters(ConfigParams cfg_par)
		{
			configParams = cfg_par;
			return true;
		}

		/// <summary>
		/// Splits the buffer into reports. The encoder advances pos and decreases size, and an
		/// encoder that returns an empty report must set size to 0, otherwise this loop never ends.
		/// Example: size 100 with a 64-byte output report gives a 62-byte chunk, then a 38-byte
		/// chunk.
		/// </summary>
		public void Transmit(byte[] buffer, int size, double timeout)
		{
			if (hidDevice?.IsConnected ?? false) {
				int pos = 0;
				while (size > 0) {
					byte[] buf = ReportEncoder.Encode(hidDevice, buffer, ref pos, ref size);
					if (buf.Length > 0) {
						hidDevice.Write(buf, CommTimeout.TimeoutToMs(timeout));
						if (commLog) Log.Write(LogType.CommunicationSend, StringUtils.ToHexadecimalString(buf, ' ', 256));
					}
				}
			}
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Close();
			hidDevice = null;
		}

		#endregion

		/// <summary>Enkodér/Dekodér pro konverzi mezi HID reporty a případně jiným nízkoúrovňovým formátem</summary>
		private IHidReportEncoder ReportEncoder
		{
			get {
				IHidReportEncoder enc = null;
				if (encoder != null) { enc = encoder; }
				else {
					// Pokud je hidDevice k dispozici, pak se zjišťuje jestli se nenachází v seznamu
					// registrovaných reportů
					if (hidDevice != null) {
						// VID in the upper 16 bits, PID in the lower. For VID 0x2047 and PID
						// 0x0301 the key is 0x20470301, the same value as
						// MSP430ReportEncoder.VID_PID.
						int vidpid = hidDevice.Attributes.VendorId << 16 | hidDevice.Attributes.ProductId;
						if (registeredEncoders.ContainsKey(vidpid)) enc = registeredEncoders[vidpid];
					}
					if (enc == null) enc = CommHid.defaultEncoder;
				}
				return enc;
			}
		}
	}

	/// <summary>Páková class pro konverzi mezi rozhraním Mezi aplikací a konkrétním HID zařízením</summary>
	public interface IHidReportEncoder
	{
		/// <summary>
		/// Decode turns one incoming report into payload bytes. Encode consumes part of data from
		/// offset, advancing offset and reducing length, and returns one report.
		/// </summary>
		byte[] Decode(HidDevice device, byte[] data);
		byte[] Encode(HidDevice device, byte[] data, ref int offset, ref int length);
	}

	/// <summary>Funkce pro konverzi z/do USB HID reportů pro USB HID SpyBi driver</summary>
	public class MSP430ReportEncoder : IHidReportEncoder
	{
		public byte[] Decode(HidDevice device, byte[] data)
		{
			// Report layout: [0] report ID, [1] payload length, then the payload. The length must
			// fit inside the report, otherwise nothing is returned. Example: a 64-byte report with
			// [1] = 5 yields bytes 2 through 6; [1] may be at most 62.
			if ((data.Length >= 3) && (data[1] <= data.Length - 2)) { return UtilsLib.Lib.SubArray<byte>(data, 2, data[1]); } // HID SpyBi
			return new byte[0];
		}

		public byte[] Encode(HidDevice device, byte[] data, ref int offset, ref int length)
		{
			byte[] rep;
			// Plus 2 jsou report ID a zaslana delka
			int sendSize = Math.Min(length, device.Capabilities.OutputReportByteLength - 2);
			// A non-positive size ends the caller's loop by setting length to 0.
			if (sendSize <= 0) {
				rep = new byte[0];
				length = 0;
			}
			else {
				rep = new byte[2 + sendSize];
				rep[0] = MSP430ReportEncoder.DATA_REPORT; // Report ID
				rep[1] = (byte)sendSize; // Pocet bytu
				Array.Copy(data, offset, rep, 2, sendSize); // Pocet bytu
				offset += sendSize;
				length -= sendSize;
			}
			return rep;
		}

		/// <summary>Report pro USB HID Spybi</summary>
		public const int DATA_REPORT = 63;
		/// <summary>Product ID zařízení. Prý to nemusí být potřeba. Ale radši to nechám.</summary>
		public const int PID = 0x0301;
		/// <summary>Vendor ID zařízení.</summary>
		public const int VID = 0x2047;
		/// <summary>Vendor ID shifted up by 2 bytes, combined with Product ID.</summary>
		public const int VID_PID = VID << 16 | PID;
	}
}
