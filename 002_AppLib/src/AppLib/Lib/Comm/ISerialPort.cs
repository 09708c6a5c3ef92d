/*
 * Describes a serial port's line settings (baud rate, framing, parity handling, encoding) and its
 * modem lines, with one handler for modem pin changes and errors.
 */
using System.Text;
using System.IO.Ports;

namespace AppLib.Lib.Comm
{
	public class ISerialPort_Delegates
	{
		public delegate void SerialModemEventDelegate(ISerialPort sender, SerialPinChange ev, SerialError err);
	}

	public interface ISerialPort
	{
		int BaudRate { get; set; }
		int DataBits { get; set; }
		Parity Parity { get; set; }
		byte ParityReplace { get; set; }
		StopBits StopBits { get; set; }
		bool DiscardNull { get; set; }
		System.Text.Encoding Encoding { get; set; }
		bool Break { get; set; }
		/// <summary>
		/// CD, Cts and Dsr are read-only inputs, while Dtr, Rts and Break can be set.
		/// </summary>
		bool CD { get; }
		bool Cts { get; }
		bool Dsr { get; }
		bool Dtr { get; set; }
		bool Rts { get; set; }
		void SetModemEventHandler(ISerialPort_Delegates.SerialModemEventDelegate handler);
	}
}
