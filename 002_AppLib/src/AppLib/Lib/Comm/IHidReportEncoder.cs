using UtilsLib;

namespace AppLib.Lib.Comm
{
	interface IHidReportEncoder
	{
		/// <summary>
		/// offset and length are passed by ref, so an encoder can report how much of data it
		/// consumed.
		/// </summary>
		byte[] Encode(HidLibrary.HidDevice device, byte[] data, ref int offset, ref int length);
		byte[] Decode(HidLibrary.HidDevice device, byte[] data);
	}
}
