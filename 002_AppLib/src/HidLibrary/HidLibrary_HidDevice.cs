/*
 * Declares the HID device contract: I/O modes and sharing flags for opening a device, callback
 * delegates for asynchronous reads, writes and insert/remove events, the device interface itself,
 * and an enumerator that lists devices by path or by vendor and product ids. The device interface
 * exposes the handle, open and connection state, capabilities and attributes. It also offers raw
 * data and report transfers, feature reports, and string descriptor reads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;

namespace HidLibrary
{
	public enum DeviceMode
	{
		NonOverlapped = 0,
		Overlapped = 1
	}
		
	/// <summary>
	/// These are bit flags: Exclusive (0) shares nothing, while ShareRead | ShareWrite allows both,
	/// which is how HidExtendedInfo opens devices when probing them.
	/// </summary>
	[Flags()]
	public enum ShareMode
	{
		Exclusive = 0x0,
		ShareRead = 0x1,
		ShareWrite = 0x2
	}
	
	public delegate void WriteCallback(bool success);

	public delegate void ReadCallback(HidDeviceData data);

	public delegate void InsertedEventHandler();

	public delegate void RemovedEventHandler();

	public delegate void ReadReportCallback(HidReport report);

	public interface IHidDevice : IDisposable
	{
		event InsertedEventHandler Inserted;
		event RemovedEventHandler Removed;

		IntPtr Handle { get; }
		bool IsOpen { get; }
		bool IsConnected { get; }
		String Description { get; }
		HidDeviceCapabilities Capabilities { get; }
		HidDeviceAttributes Attributes { get; }
		String DevicePath { get; }
		bool MonitorDeviceEvents { get; set; }

		void OpenDevice();
		/// <summary>
		/// The read mode, write mode and sharing mode are all chosen separately.
		/// </summary>
		void OpenDevice(DeviceMode readMode, DeviceMode writeMode, ShareMode shareMode);
		void CloseDevice();
		/// <summary>
		/// Read, ReadReport, Write and WriteReport each come as a blocking form that returns the
		/// result and a callback form, each with a timeout variant.
		/// </summary>
		HidDeviceData Read();
		void Read(ReadCallback callback);
		void Read(ReadCallback callback, int timeout);
		HidDeviceData Read(int timeout);
		void ReadReport(ReadReportCallback callback);
		void ReadReport(ReadReportCallback callback, int timeout);
		HidReport ReadReport(int timeout);
		HidReport ReadReport();
		bool ReadFeatureData(out byte[] data, byte reportId = 0);
		/// <summary>
		/// These return a bool and fill a byte array; HidExtendedInfo decodes that array as UTF-16
		/// text.
		/// </summary>
		bool ReadProduct(out byte[] data);
		bool ReadManufacturer(out byte[] data);
		bool ReadSerialNumber(out byte[] data);
		void Write(byte[] data, WriteCallback callback);
		bool Write(byte[] data);
		bool Write(byte[] data, int timeout);
		void Write(byte[] data, WriteCallback callback, int timeout);
		void WriteReport(HidReport report, WriteCallback callback);
		bool WriteReport(HidReport report);
		bool WriteReport(HidReport report, int timeout);
		void WriteReport(HidReport report, WriteCallback callback, int timeout);

		HidReport CreateReport();
		bool WriteFeatureData(byte[] data);
	}

	public interface IHidEnumerator
	{
		bool IsConnected(String devicePath);
		IHidDevice GetDevice(String devicePath);
		IEnumerable<IHidDevice> Enumerate();
		IEnumerable<IHidDevice> Enumerate(String devicePath);
		IEnumerable<IHidDevice> Enumerate(int vendorId, params int[] productIds);
		IEnumerable<IHidDevice> Enumerate(int vendorId);
	}

}
