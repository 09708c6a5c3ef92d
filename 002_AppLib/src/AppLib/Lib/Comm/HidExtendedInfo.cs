/*
 * Finds connected HID devices that match any of a list of search patterns. Each device is checked
 * against each pattern on vendor and product id. When compareStrings is set, the device is opened
 * briefly to read its manufacturer, product and serial strings for comparison. Every match adds a
 * new entry carrying the device's ids, the strings read and the HidDevice, so a device matching
 * several patterns appears once per matching pattern.
 */
using System.Collections.Generic;
using System.Text;
using HidLibrary;

namespace AppLib.Lib.Comm
{
	public class HidExtendedInfo
	{
		public int VendorId = 0;
		public int ProductId = 0;
		public string Manufacturer = null;
		public string Product = null;
		public string SerialNumber = null;
		public HidDevice Device = null;

		/// <summary>
		/// A HID string descriptor's UTF-16 bytes as text, without the trailing zeros.
		/// </summary>
		private static string HidString(byte[] data)
		{
			return Encoding.Unicode.GetString(data).TrimEnd('\0');
		}

		public static IEnumerable<HidExtendedInfo> Enumerate(IEnumerable<HidExtendedInfo> search, bool compareStrings)
		{
			List<HidExtendedInfo> ret = new List<HidExtendedInfo>();
			IEnumerable<IHidDevice> devs = HidDevices.Enumerate();

			foreach (IHidDevice dev in devs)
			{
				foreach (HidExtendedInfo si in search)
				{
					// A zero VendorId or ProductId in a pattern matches any value, just as a null
					// string does below.
					if ((si.VendorId == 0 || si.VendorId == dev.Attributes.VendorId)
						&& (si.ProductId == 0 || si.ProductId == dev.Attributes.ProductId))
					{
						bool match = false;
						// Devices that are not HidDevice instances never match, even when
						// compareStrings is false.
						HidDevice hid = dev as HidDevice;
						string manufacturer = null;
						string product = null;
						string serial_number = null;

						if (hid != null)
						{
							if (compareStrings)
							{
								// Any exception while opening or reading leaves match false, so
								// the device is skipped for this pattern.
								try
								{
									hid.OpenDevice(DeviceMode.NonOverlapped, DeviceMode.NonOverlapped, ShareMode.ShareRead | ShareMode.ShareWrite);
									byte[] text;
									hid.ReadManufacturer(out text);
									manufacturer = HidString(text);
									hid.ReadProduct(out text);
									product = HidString(text);
									hid.ReadSerialNumber(out text);
									serial_number = HidString(text);
									if ((si.Manufacturer == null || si.Manufacturer == manufacturer)
									&& (si.Product == null || si.Product == product)
									&& (si.SerialNumber == null || si.SerialNumber == serial_number))
										match = true;
								}
								catch
								{
								}
								finally
								{
									// Closes the device only if it is open, and ignores any errors
									// from closing.
									try
									{
										if (hid.IsOpen)
											hid.CloseDevice();
									}
									catch
									{
									}
								}
							}
							else
							{
								// Without string comparison, the manufacturer, product and serial
								// strings stay null in the result.
								match = true;
							}
						}

						if (match)
						{
							HidExtendedInfo si_found = new HidExtendedInfo()
							{
								VendorId = dev.Attributes.VendorId,
								ProductId = dev.Attributes.ProductId,
								Manufacturer = manufacturer,
								Product = product,
								SerialNumber = serial_number,
								Device = hid
							};

							ret.Add(si_found);
						}
					}
				}
			}

			return ret;
		}
	}
}
