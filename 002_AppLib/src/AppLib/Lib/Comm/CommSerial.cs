/*
 * Wraps a System.IO.Ports.SerialPort as a communication provider. SetParameters copies the port
 * name and line settings from a ConfigParams into the port. Connect opens it and turns on logging
 * when Communication.CanLog allows it. Transmit writes straight to the base stream, and Receive
 * waits for one byte and then takes whatever else is already buffered. In async mode, DataReceived
 * instead passes each chunk to the handler given to SetAsyncReceiveHandler, while pin and error
 * events go to a separate modem handler. Call SetParameters before Connect, because the port name
 * is only taken while the port is closed.
 */
using System;
using System.IO.Ports;
using System.Xml.Serialization;

using UtilsLib;
using static UtilsLib.StringUtils;

namespace AppLib.Lib.Comm
{
	/// <summary>Obsluha komunikačních operací stavícíh na COM portech jako emulátorech seriové linky</summary>
	public class CommSerial : ICommProvider, IConnectable, IDisposable, ISerialPort
	{
		/// <summary>Jméno providera pro komunikační systém PAA: SERIAL_PORT</summary>
		public const string PROVIDER_NAME = "SERIAL_PORT";
		/// <summary>Zdali parametr v systemovyem INI souboru je set pokud nevolano setparameters z aplikace, PAA pak vola 
		/// CommSerial.setParameters, default je ano</summary>
		public static bool AsyncDriver = true;

		/// <summary>
		/// Runs once before the type is first used, so AsyncReceive and AsyncReceiveSupport already
		/// see the configured value of AsyncDriver.
		/// </summary>
		static CommSerial()
		{
			UtilsLib.Config.Setting("CommSerial.AsyncDriver", ref AsyncDriver);
		}

		public CommSerial()
		{
			Timeouts_ = new CommTimeout() { CharcterTime = 10E-6, ConnectTimeout = 0.5, InitTimeout = 0.5, MaxSpace = 0.1, TotalTimeout = 1 };
		}

		#region ICommProvider Members

		private CommTimeout Timeouts_;
		public CommTimeout Timeouts
		{
			get { return Timeouts_; }
			set { Timeouts_= value; }
		}

		private object ReceiveState = null;
		private bool _AsyncReceive = false;

		public bool IsConnected {
			get { return CommPort != null ? CommPort.IsOpen : false; }
		}

		public ICommProvider Interface
		{
			get { return this; }
		}

		public int Ready
		{
			// Returns 0 on a closed port instead of reading BytesToRead, which SerialPort does not
			// allow when the port is not open.
			get { return IsConnected ? CommPort.BytesToRead : 0; }
		}

		protected bool CommLog = false;

		/// <summary>
		/// Created with the instance so settings can be applied before Connect; Dispose disposes it
		/// and sets it to null.
		/// </summary>
		private SerialPort CommPort = new SerialPort();

		private ICommProvider_Delegates.AsyncReceiveDelegate ReceiveHandler = null;

		/// <summary>
		/// Acts only if the port is still open: it logs a warning and then runs the normal Dispose
		/// path on the finalizer thread.
		/// </summary>
		~CommSerial()
		{
			if (CommPort != null && CommPort.IsOpen) {
				Log.Write(UtilsLib.LogType.Warning, "Destruktor CommSerial(" + this.ToString() + "): Handle neni uzavřeno! Před vyvolaním destruktoru je potřeba volat Close, nebo Dispose");
				Dispose();
			}
		}

		/// <summary>
		/// Produces the same keys that SetParameters reads, and adds the port name only when one is
		/// set. Stop bits go through StopBits_ToInt, so OnePointFive is reported as 2.
		/// </summary>
		public override string ToString()
		{
			ConfigParams cp = new ConfigParams();
			cp.Add(NetUtils.cfgProvider, CommSerial.PROVIDER_NAME);
			if (!String.IsNullOrEmpty(CommPort.PortName)) cp.Add(NetUtils.cfgComPort, CommPort.PortName);
			cp.Add(NetUtils.cfgBaudrate, BaudRate.ToString());
			cp.Add(NetUtils.cfgDataBits, DataBits.ToString());
			cp.Add(NetUtils.cfgParity, CommSerial.Parity_ToString(Parity));
			cp.Add(NetUtils.cfgStopBits, StopBits_ToInt(StopBits).ToString());
			cp.Add(NetUtils.cfgRts, Rts.ToString());
			cp.Add(NetUtils.cfgDtr, Dtr.ToString());
			return cp.ToString();
		}

		#region IConnectable Members

		/// <summary>
		/// Returns true when there is no port or it is already closed; it returns false only when
		/// SerialPort.Close throws.
		/// </summary>
		public bool Close()
		{
			bool ret = true;
			if (CommPort != null) {
				try { if (CommPort.IsOpen) CommPort.Close(); } catch { ret = false; }
			}
			return ret;
		}

		/// <summary>
		/// SerialPort.Open throws when the port cannot be opened. A threshold of 1 makes
		/// DataReceived fire as soon as any byte arrives.
		/// </summary>
		public bool Connect()
		{
			CommPort.Open();
			if (CommPort.IsOpen) {
				CommPort.ReceivedBytesThreshold = 1;
				if (Communication.CanLog(this)) CommLog = true;
				return true;
			}
			else return false;
		}
		public string[] LogNames
		{
			get { return new string[] { CommPort.PortName, this.GetType().Name }; }
		}

		public bool Disconnect()
		{
			return Close();
		}
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Closes first, then releases the port and clears the field, so a later finalizer finds no
		/// open port and does nothing.
		/// </summary>
		public void Dispose()
		{
			Disconnect();
			if (CommPort != null) {
				CommPort.Dispose();
				CommPort = null;
			}
		}

		#endregion

		public void Purge(PurgMode mode)
		{
		}
		/// <summary>
		/// Expects lowercase input, which SetParameters supplies through GetLowerTrimString. For
		/// example, "1" gives Mark, "0" gives Space, and any unknown text gives None.
		/// </summary>
		public static Parity StringToParity(string text)
		{
			switch (text) {
			case "o":
			case "odd": return Parity.Odd;
			case "e":
			case "even": return Parity.Even;
			case "m":
			case "mark":
			case "1": return Parity.Mark;
			case "s":
			case "space":
			case "0": return Parity.Space;
			default: return Parity.None;
			}
		}
		public static string Parity_ToString(Parity parity)
		{
			switch (parity) {
			case Parity.Odd: return "odd";
			case Parity.Even: return "even";
			case Parity.Mark: return "mark";
			case Parity.Space: return "space";
			default: return "none";
			}
		}

		/// <summary>
		/// OnePointFive maps to 2 and None to 1. SetParameters turns any value except 2 back into
		/// One, so only 2 survives a round trip through ToString and SetParameters.
		/// </summary>
		public static int StopBits_ToInt(StopBits stop)
		{
			switch (stop) {
			case StopBits.One: return 1;
			case StopBits.Two:
			case StopBits.OnePointFive: return 2;
			default: return 1;
			}
		}

		/// <summary>
		/// Allocated once at 1024 bytes on the first Receive and reused after that. Receive hands
		/// back a copy, so callers never hold this array.
		/// </summary>
		private byte[] _ReadBuffer = null;
		/// <summary>Cteni dat s timeoutem</summary>
		/// <param name="timeout">Maximalni cas cekani za prijem dat</param>
		/// <returns>Vraci prijata data</returns>
		public byte[] Receive(double timeout)
		{
			byte[] ret = null;
			if (IsConnected) {
				if (_ReadBuffer == null) _ReadBuffer = new byte[1024];

				int softTimeout = CommTimeout.TimeoutToMs(timeout);
				// Writes ReadTimeout only when the value changes, so repeated calls with the same
				// timeout leave the port untouched.
				if (CommPort.ReadTimeout != softTimeout) CommPort.ReadTimeout = softTimeout;
				int pos = 0;

				int read;
				// No byte within the timeout reads as nothing received.
				try { read = CommPort.BaseStream.ReadByte(); } catch (TimeoutException) { read = -1; }
				// Only the first byte waits for the timeout. The rest is read from what is already
				// buffered, capped at 1023 so the total fits the buffer. For example, with 2000
				// bytes pending the call returns 1024 and leaves 976 for the next call.
				// CommPort.Read may return fewer bytes than asked, so pos adds the actual count.
				if (read >= 0) {
					pos = 1;
					_ReadBuffer[0] = (byte)read;
					int ready = CommPort.BytesToRead;
					if (ready > 0) {
						if (ready > _ReadBuffer.Length - 1) ready = _ReadBuffer.Length - 1;
						pos += CommPort.Read(_ReadBuffer, 1, ready);
					}
				}
				// When the port is closed or nothing arrives, the result stays null rather than an
				// empty array.
				if (pos > 0) {
					ret = new byte[pos];
					Array.Copy(_ReadBuffer, ret, pos);
					if (CommLog) {
						Log.Write(UtilsLib.LogType.CommunicationReceive, "{0} {1}", CommPort.PortName, ret.ToHexadecimalString(' '));
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// The port name is required and changes only while the port is closed, but the other
		/// settings are applied even to an open port. A missing key leaves that setting unchanged,
		/// except RTS and DTR, which default to true.
		/// </summary>
		public bool SetParameters(ConfigParams cfg_par)
		{
			if (!IsConnected) {
				if (!cfg_par.ContainsKey(NetUtils.cfgComPort)) throw new ArgumentException(WpfLib.Lib.LStr("Komunikační port musí být zadán"));
				CommPort.PortName = cfg_par[NetUtils.cfgComPort];
			}

			int value;
			if (cfg_par.GetInt(NetUtils.cfgBaudrate, out value)) CommPort.BaudRate = value;

			// handshake
			string str = null;
			// Several spellings map to each handshake mode; any other text selects Handshake.None.
			if (cfg_par.GetLowerTrimString(NetUtils.cfgHandshake, out str)) {
				switch (str) {
				case "xon":
				case "xoff":
				case "xon xoff":
				case "xon/xoff":
					CommPort.Handshake = Handshake.XOnXOff;
					break;
				case "rts":
					CommPort.Handshake = Handshake.RequestToSend;
					break;
				case "all":
				case "rts/xon/xoff":
				case "xon/xoff/rts":
					CommPort.Handshake = Handshake.RequestToSendXOnXOff;
					break;
				default:
					CommPort.Handshake = Handshake.None;
					break;
				}
			}

			if (cfg_par.GetInt(NetUtils.cfgDataBits, out value)) CommPort.DataBits = value;
			// parita
			if (cfg_par.GetLowerTrimString(NetUtils.cfgParity, out str)) {
				CommPort.Parity = CommSerial.StringToParity(str);
			}
			// stopbity
			if (cfg_par.GetInt(NetUtils.cfgStopBits, out value)) CommPort.StopBits = value == 2 ? StopBits.Two : StopBits.One;
			// RTS, DTR
			bool value_bool;
			// With hardware RTS handshake, alone or with XOn/XOff, the driver controls the RTS line,
			// and SerialPort rejects setting RtsEnable in those modes.
			if (CommPort.Handshake != Handshake.RequestToSend && CommPort.Handshake != Handshake.RequestToSendXOnXOff) {
				// When the config has no RTS key, RTS is switched on.
				if (cfg_par.GetBool(NetUtils.cfgRts, out value_bool)) CommPort.RtsEnable = value_bool; else CommPort.RtsEnable = true; 
			}
			if (cfg_par.GetBool(NetUtils.cfgDtr, out value_bool)) CommPort.DtrEnable = value_bool; else CommPort.DtrEnable = true; 
			return true;
		}


		/// <summary>Vysila dana data</summary>
		/// <param name="buffer">Bufffer, obsahujici data k vyslani</param>
		/// <param name="size">Počet bytů ke vyslání</param>
		/// <param name="timeout">Maximální čas vysílání</param>
		public void Transmit(byte[] buffer, int size, double timeout)
		{
			// Does nothing for a null or empty buffer or a closed port. It writes the first size
			// bytes, and Stream.Write throws if size is larger than the buffer.
			if ((buffer != null) && (buffer.Length != 0) && (IsConnected)) {
				if (CommLog) {
					Log.Write(LogType.CommunicationSend, "{0} {1}", CommPort.PortName, buffer.ToHexadecimalString(' '));
				}
				CommPort.BaseStream.Write(buffer, 0, size);
			}
		}

		public void SetAsyncReceiveHandler(ICommProvider_Delegates.AsyncReceiveDelegate handler, object state)
		{
			ReceiveHandler = handler; ReceiveState = state;
		}
		public bool AsyncReceiveSupport
		{
			get { return AsyncDriver; }
		}
		/// <summary>
		/// Subscribes only on a change from off to on and unsubscribes only on a change from on to
		/// off, so repeated sets never add the event handler twice. Turning it on throws when
		/// AsyncDriver is disabled.
		/// </summary>
		public bool AsyncReceive {
			get { return _AsyncReceive; }
			set { 
				if (value) {
					if (!AsyncDriver) throw new NotSupportedException("Asynchronní driver zakázán!");
					if (!_AsyncReceive) CommPort.DataReceived += CommPort_DataReceived;
				}
				else {
					if (_AsyncReceive) CommPort.DataReceived -= CommPort_DataReceived;
				}
				_AsyncReceive = value;
			}
		}
		/// <summary>
		/// Keeps reading until BytesToRead is zero, with a new array for each batch so the handler
		/// may keep it. SerialPort raises this event on a secondary thread. When no handler is set,
		/// data is only logged and then dropped.
		/// </summary>
		void CommPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			while (true) {
				int count = CommPort.BytesToRead;
				if (count < 1) return;
				byte[] buffer = new byte[count];
				CommPort.Read(buffer, 0, count);
				if (CommLog) {
					Log.Write(LogType.CommunicationReceive, "{0} {1}", CommPort.PortName, buffer.ToHexadecimalString(' '));
				}

				if (ReceiveHandler != null) ReceiveHandler(buffer, count, ReceiveState);
			}
		}
		#endregion

		#region ISerialPort Members

		public int BaudRate
		{
			get
			{
				return CommPort.BaudRate;
			}
			set
			{
				CommPort.BaudRate = value;
			}
		}

		public int DataBits
		{
			get
			{
				return CommPort.DataBits;
			}
			set
			{
				CommPort.DataBits = value;
			}
		}

		public Parity Parity
		{
			get
			{
				return CommPort.Parity;
			}
			set
			{
				CommPort.Parity = value;
			}
		}

		public byte ParityReplace
		{
			get
			{
				return CommPort.ParityReplace;
			}
			set
			{
				CommPort.ParityReplace = value;
			}
		}

		public StopBits StopBits
		{
			get
			{
				return CommPort.StopBits;
			}
			set
			{
				CommPort.StopBits = value;
			}
		}

		public bool DiscardNull
		{
			get
			{
				return CommPort.DiscardNull;
			}
			set
			{
				CommPort.DiscardNull = value;
			}
		}

		public System.Text.Encoding Encoding
		{
			get
			{
				return CommPort.Encoding;
			}
			set
			{
				CommPort.Encoding = value;
			}
		}

		public bool Break
		{
			get
			{
				return CommPort.BreakState;
			}
			set
			{
				CommPort.BreakState = value;
			}
		}
		public bool CD
		{
			get
			{
				return CommPort.CDHolding;
			}
		}
		public bool Cts
		{
			get
			{
				return CommPort.CtsHolding;
			}
		}
		public bool Dsr
		{
			get
			{
				return CommPort.DsrHolding;
			}
		}
		public bool Dtr
		{
			get
			{
				return CommPort.DtrEnable;
			}
			set
			{
				CommPort.DtrEnable = value;
			}
		}
		public bool Rts
		{
			get
			{
				return CommPort.RtsEnable;
			}
			set
			{
				CommPort.RtsEnable = value;
			}
		}

		private ISerialPort_Delegates.SerialModemEventDelegate CurrentPinHandler = null;

		/// <summary>
		/// A null handler unsubscribes both events, and setting the same handler again changes
		/// nothing.
		/// </summary>
		public void SetModemEventHandler(ISerialPort_Delegates.SerialModemEventDelegate handler)
		{
			if (CurrentPinHandler != handler) {
				CurrentPinHandler = handler;
				if (CurrentPinHandler == null) {
					CommPort.PinChanged -= CommPort_PinChanged;
					CommPort.ErrorReceived -= CommPort_ErrorReceived;
				}
				else {
					// Removed first, so a change from one handler to another subscribes once.
					CommPort.PinChanged -= CommPort_PinChanged;
					CommPort.ErrorReceived -= CommPort_ErrorReceived;
					CommPort.PinChanged += CommPort_PinChanged;
					CommPort.ErrorReceived += CommPort_ErrorReceived;
				}
			}
		}


		/// <summary>
		/// Reports serial errors through the modem handler with 0 as the pin argument; pin changes
		/// below pass 0 as the error argument.
		/// </summary>
		private void CommPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
		{
			if (CurrentPinHandler != null) CurrentPinHandler(this, 0, e.EventType);
		}

		private void CommPort_PinChanged(object sender, SerialPinChangedEventArgs e)
		{
			if (CurrentPinHandler != null) CurrentPinHandler(this, e.EventType, 0);
		}

		#endregion
	}
}
