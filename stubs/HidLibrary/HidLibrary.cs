// Stand-in for the HidLibrary package (not served by any registry here): the classes that CommHid
// and HidExtendedInfo use, compiled into AppLib beside src/HidLibrary/HidLibrary_HidDevice.cs.
// There is no USB here: a test adds an in-memory device with HidDevices.Add, and each report
// written to it comes back as an input report.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace HidLibrary
{
	public class HidDeviceAttributes
	{
		public int VendorId;
		public int ProductId;
		public int Version;
	}

	public class HidDeviceCapabilities
	{
		public short InputReportByteLength;
		public short OutputReportByteLength;
		public short FeatureReportByteLength;
	}

	public class HidDeviceData
	{
		public enum ReadStatus { Success, WaitTimedOut, WaitFail, NoDataRead, ReadError, NotConnected }

		public HidDeviceData(ReadStatus status) : this(new byte[0], status) { }

		public HidDeviceData(byte[] data, ReadStatus status)
		{
			Data = data;
			Status = status;
		}

		public byte[] Data { get; private set; }
		public ReadStatus Status { get; private set; }
	}

	/// <summary>A report: its id and the bytes after it.</summary>
	public class HidReport
	{
		public HidReport(int reportSize)
		{
			Data = new byte[Math.Max(0, reportSize - 1)];
		}

		public HidReport(HidDeviceData data)
		{
			ReadStatus = data.Status;
			ReportId = data.Data.Length > 0 ? data.Data[0] : (byte)0;
			Data = data.Data.Length > 0 ? new byte[data.Data.Length - 1] : new byte[0];
			if (Data.Length > 0) Array.Copy(data.Data, 1, Data, 0, Data.Length);
		}

		public byte ReportId;
		public byte[] Data;
		public HidDeviceData.ReadStatus ReadStatus;

		public byte[] GetBytes()
		{
			byte[] bytes = new byte[Data.Length + 1];
			bytes[0] = ReportId;
			Data.CopyTo(bytes, 1);
			return bytes;
		}
	}

	/// <summary>The attached devices.</summary>
	public static class HidDevices
	{
		private static readonly List<HidDevice> devices = new List<HidDevice>();

		public static void Add(HidDevice device)
		{
			lock (devices) devices.Add(device);
		}

		public static void Remove(HidDevice device)
		{
			lock (devices) devices.Remove(device);
			device.CloseDevice();
		}

		public static IEnumerable<HidDevice> Enumerate()
		{
			lock (devices) return devices.ToArray();
		}
	}

	/// <summary>
	/// An in-memory device. Strings are read as UTF-16 bytes, like the HID string descriptors.
	/// </summary>
	public class HidDevice : IHidDevice
	{
		private readonly Queue<byte[]> input = new Queue<byte[]>();
		private readonly string manufacturer, product, serialNumber;

		public HidDevice(int vendorId, int productId, string manufacturer, string product, string serialNumber, short reportLength = 64)
		{
			Attributes = new HidDeviceAttributes { VendorId = vendorId, ProductId = productId };
			Capabilities = new HidDeviceCapabilities { InputReportByteLength = reportLength, OutputReportByteLength = reportLength };
			this.manufacturer = manufacturer;
			this.product = product;
			this.serialNumber = serialNumber;
			DevicePath = string.Format("hid#vid_{0:x4}&pid_{1:x4}#{2}", vendorId, productId, serialNumber);
		}

		/// <summary>
		/// Handlers added here are dropped and never called, unlike HidLibrary, which raises
		/// Inserted and Removed when MonitorDeviceEvents is on.
		/// </summary>
		public event InsertedEventHandler Inserted { add { } remove { } }
		public event RemovedEventHandler Removed { add { } remove { } }

		public IntPtr Handle { get { return IsOpen ? new IntPtr(1) : IntPtr.Zero; } }
		public bool IsOpen { get; private set; }
		public bool IsConnected { get { return IsOpen; } }
		public string Description { get { return product; } }
		public HidDeviceCapabilities Capabilities { get; private set; }
		public HidDeviceAttributes Attributes { get; private set; }
		public string DevicePath { get; private set; }
		public bool MonitorDeviceEvents { get; set; }

		public void OpenDevice()
		{
			OpenDevice(DeviceMode.NonOverlapped, DeviceMode.NonOverlapped, ShareMode.ShareRead | ShareMode.ShareWrite);
		}

		/// <summary>
		/// The modes are ignored and the device only marks itself open, unlike HidLibrary, which
		/// opens the device path with them.
		/// </summary>
		public void OpenDevice(DeviceMode readMode, DeviceMode writeMode, ShareMode shareMode)
		{
			IsOpen = true;
		}

		public void CloseDevice()
		{
			lock (input)
			{
				IsOpen = false;
				input.Clear();
				Monitor.PulseAll(input);
			}
		}

		public void Dispose()
		{
			CloseDevice();
		}

		public HidDeviceData Read()
		{
			return Read(Timeout.Infinite);
		}

		public HidDeviceData Read(int timeout)
		{
			lock (input)
			{
				if (!IsOpen) return new HidDeviceData(HidDeviceData.ReadStatus.NotConnected);
				if (input.Count == 0) Monitor.Wait(input, timeout);
				if (input.Count > 0) return new HidDeviceData(input.Dequeue(), HidDeviceData.ReadStatus.Success);
				return new HidDeviceData(IsOpen ? HidDeviceData.ReadStatus.WaitTimedOut : HidDeviceData.ReadStatus.NotConnected);
			}
		}

		public void Read(ReadCallback callback)
		{
			Read(callback, Timeout.Infinite);
		}

		/// <summary>
		/// Reads on a pool thread. A read that ends because the device was closed calls nobody.
		/// </summary>
		public void Read(ReadCallback callback, int timeout)
		{
			ThreadPool.QueueUserWorkItem(state =>
			{
				HidDeviceData data = Read(timeout);
				if (data.Status != HidDeviceData.ReadStatus.NotConnected) callback(data);
			});
		}

		public void ReadReport(ReadReportCallback callback)
		{
			ReadReport(callback, Timeout.Infinite);
		}

		public void ReadReport(ReadReportCallback callback, int timeout)
		{
			Read(data => callback(new HidReport(data)), timeout);
		}

		public HidReport ReadReport(int timeout)
		{
			return new HidReport(Read(timeout));
		}

		public HidReport ReadReport()
		{
			return ReadReport(Timeout.Infinite);
		}

		private static bool ReadString(string text, out byte[] data)
		{
			data = text == null ? new byte[0] : Encoding.Unicode.GetBytes(text);
			return text != null;
		}

		/// <summary>
		/// Always false, with a zero-filled array that is empty because FeatureReportByteLength
		/// stays 0 here, unlike HidLibrary, which reads the feature report from the device.
		/// </summary>
		public bool ReadFeatureData(out byte[] data, byte reportId = 0)
		{
			data = new byte[Capabilities.FeatureReportByteLength];
			return false;
		}

		public bool ReadProduct(out byte[] data) { return ReadString(product, out data); }
		public bool ReadManufacturer(out byte[] data) { return ReadString(manufacturer, out data); }
		public bool ReadSerialNumber(out byte[] data) { return ReadString(serialNumber, out data); }

		/// <summary>
		/// A written report, cut or padded to the report length as the driver does, is queued as
		/// the next input report.
		/// </summary>
		public bool Write(byte[] data)
		{
			lock (input)
			{
				if (!IsOpen) return false;
				byte[] report = new byte[Capabilities.OutputReportByteLength];
				Array.Copy(data, report, Math.Min(data.Length, report.Length));
				input.Enqueue(report);
				Monitor.PulseAll(input);
				return true;
			}
		}

		/// <summary>
		/// The timeout is ignored and the write never blocks, unlike HidLibrary, which waits at
		/// most timeout for the write.
		/// </summary>
		public bool Write(byte[] data, int timeout) { return Write(data); }
		public void Write(byte[] data, WriteCallback callback) { callback(Write(data)); }
		public void Write(byte[] data, WriteCallback callback, int timeout) { callback(Write(data)); }
		public bool WriteReport(HidReport report) { return Write(report.GetBytes()); }
		public bool WriteReport(HidReport report, int timeout) { return WriteReport(report); }
		public void WriteReport(HidReport report, WriteCallback callback) { callback(WriteReport(report)); }
		public void WriteReport(HidReport report, WriteCallback callback, int timeout) { callback(WriteReport(report)); }
		public HidReport CreateReport() { return new HidReport(Capabilities.OutputReportByteLength); }
		/// <summary>
		/// Always false and nothing is sent, unlike HidLibrary, which sets the feature report on
		/// the device.
		/// </summary>
		public bool WriteFeatureData(byte[] data) { return false; }
	}
}
