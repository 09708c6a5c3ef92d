/*
 * Drives an FTDI USB-serial adapter through direct calls into the FTD2XX native library and
 * exposes it as a comm provider and a serial port. Serial settings, timeouts and latency are kept
 * in fields and sent to the driver only while FtdiHandle is non-zero. Connect tries the configured
 * identifiers in turn and then replays the stored settings into the new handle. Data can be read
 * with the blocking Receive, or through a background task that waits on a driver-signalled event
 * and passes received bytes and modem-line changes to registered handlers. AsyncEventMask chooses
 * which of these the driver reports, and Dispose closes the handle and stops the task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;

using FTD2XX_NET;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Management;

using UtilsLib;

namespace AppLib.Lib.Comm
{
    public class CommFtdi : ICommProvider, IConnectable, IDisposable, ISerialPort
    {
        /// <summary>
        /// Written as the provider value by ToString, next to the same keys that SetParameters
        /// reads.
        /// </summary>
        public const string PROVIDER_NAME = "FTDI_SERIAL";

        #region Import
        public const string DllName = "FTD2XX.DLL";

        /// <summary>
        /// Mode flags for FT_OpenEx that tell the driver how to read its first argument: as a
        /// serial-number string, a description string or a numeric location id.
        /// </summary>
        private const uint FT_OPEN_BY_SERIAL_NUMBER = 1;
        private const uint FT_OPEN_BY_DESCRIPTION = 2;
        private const uint FT_OPEN_BY_LOCATION = 4;

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_CreateDeviceInfoList(ref UInt32 numdevs);
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_GetDeviceInfoDetail(UInt32 index, ref UInt32 flags, ref FTDI.FT_DEVICE chiptype, ref UInt32 id, ref UInt32 locid,
            byte[] serialnumber, byte[] description, ref IntPtr ftHandle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_Open(UInt32 index, ref IntPtr ftHandle);
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_OpenEx(string devstring, UInt32 dwFlags, ref IntPtr ftHandle);
        /// <summary>
        /// Binds the same native FT_OpenEx entry point with a uint first parameter, so a location
        /// id can be passed by value together with FT_OPEN_BY_LOCATION.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, EntryPoint = "FT_OpenEx")]
        private static extern FTDI.FT_STATUS FT_OpenExLoc(UInt32 devloc, UInt32 dwFlags, ref IntPtr ftHandle);
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_Close(IntPtr ftHandle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_Read(IntPtr ftHandle, byte[] lpBuffer, uint dwBytesToRead, ref uint lpdwBytesReturned);
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_Write(IntPtr ftHandle, byte[] lpBuffer, uint dwBytesToWrite, ref uint lpdwBytesWritten);
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_SetTimeouts(IntPtr ftHandle, uint dwReadTimeout, uint dwWriteTimeout);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_GetComPortNumber(IntPtr ftHandle, ref int dwComPortNumber);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_SetBaudRate(IntPtr ftHandle, UInt32 dwBaudRate);
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_SetDataCharacteristics(IntPtr ftHandle, byte uWordLength, byte uStopBits, byte uParity);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_SetBreakOn(IntPtr ftHandle);
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_SetBreakOff(IntPtr ftHandle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_GetModemStatus(IntPtr ftHandle, ref UInt32 lpdwModemStatus);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_GetQueueStatus(IntPtr ftHandle, ref UInt32 lpdwAmountInRxQueue);
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_GetStatus(IntPtr ftHandle, ref UInt32 lpdwAmountInRxQueue, ref UInt32 lpdwAmountInTxQueue, ref UInt32 lpdwEventStatus);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_SetDtr(IntPtr ftHandle);
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_ClrDtr(IntPtr ftHandle);
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_SetRts(IntPtr ftHandle);
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_ClrRts(IntPtr ftHandle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_SetLatencyTimer(IntPtr ftHandle, byte ucLatency);
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_GetLatencyTimer(IntPtr ftHandle, ref byte ucLatency);

        /// <summary>
        /// The driver signals this handle whenever an event in dwEventMask occurs; the background
        /// receive task waits on it.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_SetEventNotification(IntPtr ftHandle, UInt32 dwEventMask, System.Runtime.InteropServices.SafeHandle hEvent);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern FTDI.FT_STATUS FT_Purge(IntPtr ftHandle, UInt32 dwMask);
        #endregion Import

        /// <summary>
        /// Connect tries each identifier only when it is set: a null string or a zero Location
        /// means that open method is skipped.
        /// </summary>
        public string SerialNumber { get; set; } = null;
        public string Description { get; set; } = null;
        public UInt32 Location { get; set; } = 0;
        public string CommPort = null;

        /// <summary>
        /// The native handle is zero while disconnected; every setter tests it to decide between
        /// only storing a value and also sending it to the driver.
        /// </summary>
        IntPtr FtdiHandle = IntPtr.Zero;

        /// <summary>
        /// CommLog is switched on by a successful Connect when Communication.CanLog allows it, and
        /// LogName then becomes whichever identifier opened the device.
        /// </summary>
        protected bool CommLog = false;
        protected string LogName = "FTDI";

        #region Timeouts
        private int _ReadTimeout = 1000;
        /// <summary>
        /// Changing the timeout pushes both read and write values to the driver at once; only a
        /// changed value triggers the call. While no device is open it is stored for Connect.
        /// </summary>
        public int ReadTimeout
        {
            get { return _ReadTimeout; }
            set
            {
                if (_ReadTimeout != value)
                {
                    _ReadTimeout = value;
                    if (FtdiHandle != IntPtr.Zero) FtdiException.StateTest(FT_SetTimeouts(FtdiHandle, (uint)_ReadTimeout, (uint)_WriteTimeout));
                }
            }
        }

        /// <summary>
        /// Behaves like ReadTimeout: both values are sent together, so changing one also resends
        /// the other's current value.
        /// </summary>
        private int _WriteTimeout = 1000;
        public int WriteTimeout
        {
            get { return _WriteTimeout; }
            set
            {
                if (_WriteTimeout != value)
                {
                    _WriteTimeout = value;
                    if (FtdiHandle != IntPtr.Zero) FtdiException.StateTest(FT_SetTimeouts(FtdiHandle, (uint)_ReadTimeout, (uint)_WriteTimeout));
                }
            }
        }

        /// <summary>
        /// Set by the constructor and held for callers; Receive and Transmit here take their
        /// timeouts from their own arguments.
        /// </summary>
        CommTimeout Timeouts_;
        public CommTimeout Timeouts { get => Timeouts_; set => Timeouts_ = value; }
        #endregion Timeouts

        public ICommProvider Interface { get { return this; } }

        public bool IsConnected { get { return FtdiHandle != IntPtr.Zero; } }

        /// <summary>
        /// Returns the number of bytes in the driver's receive queue, or 0 while disconnected; the
        /// status of the query is not checked.
        /// </summary>
        public int Ready
        {
            get 
            {
                uint rx = 0;
                if (FtdiHandle != IntPtr.Zero) FT_GetQueueStatus(FtdiHandle, ref rx);
                return (int)rx;
            }
        }

        /// <summary>
        /// Only keys present in cfg_par overwrite fields. BaudRate, Rts, Dtr and Latency go through
        /// setters that also reach an open device, but DataBits, Parity and StopBits are only
        /// stored until the next Connect. It always returns true.
        /// </summary>
        public bool SetParameters(StringUtils.ConfigParams cfg_par)
        {
            string str;
            if (cfg_par.GetString(NetUtils.cfgComPort, out str)) CommPort = str;
            if (cfg_par.GetString(NetUtils.cfgSerialNumber, out str)) SerialNumber = str;
            if (cfg_par.GetString(NetUtils.cfgDescription, out str)) Description = str;

            int intV;
            if (cfg_par.GetInt(NetUtils.cfgUsbLocation, out intV)) Location = (uint)intV;

            if (cfg_par.GetInt(NetUtils.cfgBaudrate, out intV)) BaudRate = intV;
            if (cfg_par.GetInt(NetUtils.cfgDataBits, out intV)) DataBits = intV;
            if (cfg_par.GetLowerTrimString(NetUtils.cfgParity, out str))
            {
                Parity = CommSerial.StringToParity(str);
            }
            // A value of 2 gives StopBits.Two; any other number, such as 1 or 0, gives
            // StopBits.One.
            if (cfg_par.GetInt(NetUtils.cfgStopBits, out intV)) StopBits = (intV == 2) ? StopBits.Two : StopBits.One;
            bool BoolV;
            if (cfg_par.GetBool(NetUtils.cfgRts, out BoolV)) Rts = BoolV;
            if (cfg_par.GetBool(NetUtils.cfgDtr, out BoolV)) Dtr = BoolV;
            // The cap stops the byte cast from wrapping: a configured 1000 becomes 255.
            if (cfg_par.GetInt(NetUtils.cfgUsbLatency, out intV)) Latency = (byte)Math.Min(255, intV);

            return true;
        }

        /// <summary>
        /// Tries to open by serial number, then description, then location, then COM port, and
        /// stops at the first that succeeds. Returns false and leaves the object disconnected when
        /// none succeeds.
        /// </summary>
        public bool Connect()
        {
            // Starting from a non-OK status lets the first configured method run and each later
            // method act as a fallback.
            FTDI.FT_STATUS st = FTDI.FT_STATUS.FT_OTHER_ERROR;

            // Reconnecting closes the old handle first, so the field is not overwritten while a
            // device is still open.
            if (IsConnected) Disconnect();
  
            if (SerialNumber != null)
            {
                st = FT_OpenEx(SerialNumber, FT_OPEN_BY_SERIAL_NUMBER, ref FtdiHandle);
                if (st == FTDI.FT_STATUS.FT_OK)
                    LogName = SerialNumber;
            }

            if (st != FTDI.FT_STATUS.FT_OK && Description != null)
            {
                st = FT_OpenEx(Description, FT_OPEN_BY_DESCRIPTION, ref FtdiHandle);
                if (st == FTDI.FT_STATUS.FT_OK) 
                    LogName = Description;
            }

            if (st != FTDI.FT_STATUS.FT_OK && Location != 0)
            {
                st = FT_OpenExLoc(Location, FT_OPEN_BY_LOCATION, ref FtdiHandle);
                if (st == FTDI.FT_STATUS.FT_OK) 
                    LogName = Location.ToString();
            }

            // For each enumerated device this asks for its COM number, opening the device briefly
            // unless it already has a handle, and compares "COM"+n exactly. For example, CommPort
            // "COM5" matches a device reporting 5, but "com5" does not.
            if (st != FTDI.FT_STATUS.FT_OK && CommPort != null)
            {
                FTDI.FT_DEVICE_INFO_NODE[] Info;
                if (GetDeviceList(out Info) == FTDI.FT_STATUS.FT_OK)
                {
                    foreach (FTDI.FT_DEVICE_INFO_NODE item in Info)
                    {
                        int com = GetPortNumber(item);
                        if (com > 0)
                        {
                            if ("COM" + com.ToString() == CommPort)
                            {
                                st = FT_OpenExLoc(item.LocId, FT_OPEN_BY_LOCATION, ref FtdiHandle);
                                if (st == FTDI.FT_STATUS.FT_OK) 
                                {
                                    LogName = CommPort;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
           
            // Assigning each property its own stored value sends it to the driver, now that the
            // handle is non-zero. The order is timeouts, baud rate, data format, RTS, DTR, then
            // latency.
            if (st == FTDI.FT_STATUS.FT_OK)
            {
                FtdiException.StateTest(FT_SetTimeouts(FtdiHandle, (uint)_ReadTimeout, (uint)_WriteTimeout));
                BaudRate = BaudRate_;
                update_data_format();
                Rts = Rts_;
                Dtr = Dtr_;
                Latency = Latency_;

                // Takes the current modem status as the baseline for pin-change detection, then
                // registers event notification on the new handle with the current mask.
                FT_GetModemStatus(FtdiHandle, ref ComparePinState);
                AsyncUpdateEvents();
            }
            else
            {
                // A failed open clears any value a failed call may have written, so IsConnected
                // stays false.
                FtdiHandle = IntPtr.Zero;
            }

            if (st == FTDI.FT_STATUS.FT_OK)
            {
                if (Communication.CanLog(this)) CommLog = true;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Lists every configured identifier and then the type name. For example, CommPort "COM3"
        /// with Location 33 gives "COM3", "USB_LOC33", "CommFtdi".
        /// </summary>
        public string[] LogNames
        {
            get
            {
                List<string> names = new List<string>(4);
                if (CommPort != null) names.Add(CommPort);
                if (SerialNumber != null) names.Add(SerialNumber);
                if (Description != null) names.Add(Description);
                if (Location != 0) names.Add(String.Format("USB_LOC{0}", Location));
                names.Add(GetType().Name);
                return names.ToArray();
            }
        }

        public bool Disconnect()
        {
            return Close();
        }

        /// <summary>
        /// Can be called repeatedly; only the native handle is released here, and the background
        /// task keeps running until Dispose.
        /// </summary>
        public bool Close()
        {
            if (FtdiHandle != IntPtr.Zero)
            {
                FT_Close(FtdiHandle);
                FtdiHandle = IntPtr.Zero;
            }
            return true;
        }

        /// <summary>
        /// FirstChar takes the single blocking byte. ReceiveBuffer is shared by Receive and the
        /// background task and limits each driver read to 1024 bytes.
        /// </summary>
        byte[] FirstChar = new byte[1];
        byte[] ReceiveBuffer = new byte[1024];
        object ReceiveState = null;

        /// <summary>
        /// One shared zero-length array is returned whenever nothing was received.
        /// </summary>
        byte[] FreeBuff = new byte[0];

        /// <summary>
        /// Assigning ReadTimeout reaches the driver only when the millisecond value changes. If
        /// bytes are already queued they are read at once; otherwise one byte is awaited for up to
        /// the timeout and whatever has queued behind it is added. For example, with 3 bytes queued
        /// the call returns those 3 without waiting.
        /// </summary>
        public byte[] Receive(double timeout)
        {
            byte[] Rec = FreeBuff;
            uint rxCnt = 0;

            ReadTimeout = CommTimeout.TimeoutToMs(timeout);

            if (Ready > 0)
            {
                // Ready is read again for the count, so the read never asks for more than is
                // queued; with 1500 bytes queued, 1024 are read and the rest wait for the next
                // call.
                FtdiException.StateTest(FT_Read(FtdiHandle, ReceiveBuffer, (uint)Math.Min(ReceiveBuffer.Length, Ready), ref rxCnt));
                if (rxCnt != 0)
                {
                    // The result is copied out because ReceiveBuffer is overwritten by the next
                    // read.
                    Rec = UtilsLib.Lib.SubArray(ReceiveBuffer, 0, (int)rxCnt);
                }
            }
            // nejprve zkusí cist znak, je-li nejaky prijat, pak zkusíme se podívat, zdali by v bufferu již něco nebylo
            else
            {
                FtdiException.StateTest(FT_Read(FtdiHandle, FirstChar, 1, ref rxCnt));
                // The queue is read on only when the blocking read got a byte.
                if (rxCnt != 0 && Ready > 0)
                {
                    FtdiException.StateTest(FT_Read(FtdiHandle, ReceiveBuffer, (uint)Math.Min(ReceiveBuffer.Length, Ready), ref rxCnt));
                    if (rxCnt != 0)
                    {
                        // Joins the blocking byte and the rest: a first byte plus 4 queued bytes
                        // gives a 5-byte array.
                        Rec = new byte[1 + (int)rxCnt];
                        Rec[0] = FirstChar[0];
                        Array.Copy(ReceiveBuffer, 0, Rec, 1, rxCnt);
                    }
                    else
                    {
                        // The follow-up read returned nothing, so only the first byte is returned.
                        Rec = new byte[] { FirstChar[0] };
                    }
                }
                else
                {
                    // A timed read that returned nothing gives the empty array.
                    if (rxCnt != 0) Rec = new byte[] { FirstChar[0] };
                }
            }
            // Logs only non-empty results, as hexadecimal, with LogName as the prefix.
            if (CommLog) { if (Rec != null && Rec.Length > 0) Log.Write(LogType.CommunicationReceive, "{0} {1}", LogName, Rec.ToHexadecimalString(), 32); }

            return Rec;
        }

        /// <summary>
        /// Sends the first size bytes of buffer. While async receive is on, the timeout change and
        /// the write are made under the same lock the background task holds for its status query
        /// and read, so they do not interleave.
        /// </summary>
        public void Transmit(byte[] buffer, int size, double timeout)
        {
            uint txCnt = 0;
            if (AsyncReceive)
            {
                lock (this)
                {
                    WriteTimeout = CommTimeout.TimeoutToMs(timeout);
                    FtdiException.StateTest(FT_Write(FtdiHandle, buffer, (uint)size, ref txCnt));
                }
            }
            else
            {
                WriteTimeout = CommTimeout.TimeoutToMs(timeout);
                FtdiException.StateTest(FT_Write(FtdiHandle, buffer, (uint)size, ref txCnt));
            }
            if (CommLog)
            {
                Log.Write(LogType.CommunicationSend, "{0} {1}", LogName, buffer.ToHexadecimalString(), 32);
            }
        }

        #region Purge

        /// <summary>
        /// Maps PurgMode flags onto the driver mask, with Receive as 1 and Transmit as 2, so both
        /// together give 3. Nothing is done while disconnected.
        /// </summary>
        public void Purge(PurgMode mode)
        {
            UInt32 Mask = 0;
            if ((mode & PurgMode.Receive) != 0) Mask |= 1;
            if ((mode & PurgMode.Transmit) != 0) Mask |= 2;
            if (FtdiHandle != IntPtr.Zero)
                FT_Purge(FtdiHandle, Mask);
        }

        #endregion Purge

        #region AsyncReceive

        /// <summary>
        /// This auto-reset event is created signalled, so the task's first WaitOne returns at once
        /// and drains anything already pending.
        /// </summary>
        EventWaitHandle AsyncEventHandle = null;
        Task AsyncTask = null;

        /// <summary>
        /// Dispose sets the abort flag before signalling the event, so the woken loop returns
        /// instead of polling the device.
        /// </summary>
        bool AsyncTask_Abort = false;
        /// <summary>
        /// Bit 0x1 asks the driver for receive notifications (AsyncReceive) and bit 0x2 for
        /// modem-status notifications (SetModemEventHandler).
        /// </summary>
        uint AsyncEventMask = 0;

        public bool AsyncReceiveSupport { get { return true; } }

        /// <summary>
        /// Does nothing until both a handle and the event exist, which is why Connect and each mask
        /// change call it again. A mask of zero is also sent, which turns notifications off.
        /// </summary>
        private void AsyncUpdateEvents()
        {
            if (FtdiHandle != IntPtr.Zero && AsyncEventHandle != null)
            {
                FT_SetEventNotification(FtdiHandle, AsyncEventMask, AsyncEventHandle.SafeWaitHandle);
            }
        }

        /// <summary>
        /// Creates the event and the task only once; later calls reuse them until Dispose clears
        /// both.
        /// </summary>
        private void AsyncStartTask()
        {
            if (AsyncEventHandle == null)
                AsyncEventHandle = new EventWaitHandle(true, EventResetMode.AutoReset);

            if (AsyncTask == null)
            {
                // LongRunning is used because the loop spends its life blocked in WaitOne.
                AsyncTask = new Task(AsyncTask_Run, TaskCreationOptions.LongRunning);
                AsyncTask.Start();
            }
        }

        /// <summary>
        /// Turning this off only clears bit 0x1. The task keeps running and still serves modem
        /// events, and while the bit is clear it does not read queued data.
        /// </summary>
        public bool AsyncReceive
        {
            get
            {
                return (AsyncEventMask & 1) != 0;
            }
            set
            {
                if (value)
                {
                    AsyncEventMask |= 1;
                    AsyncStartTask();
                }
                else
                {
                    AsyncEventMask &= ~1u;
                }
                AsyncUpdateEvents();
            }
        }

        ICommProvider_Delegates.AsyncReceiveDelegate ReceiveHandler;

        /// <summary>
        /// The state object is passed back unchanged on each callback. Setting a handler does not
        /// enable delivery; AsyncReceive must also be set true.
        /// </summary>
        public void SetAsyncReceiveHandler(ICommProvider_Delegates.AsyncReceiveDelegate handler, object state)
        {
            ReceiveHandler = handler;
            ReceiveState = state;
        }

        /// <summary>
        /// After each signal the task drains the device repeatedly until a pass finds neither data
        /// nor modem events, then waits again. The handle is copied once per wake-up.
        /// </summary>
        private void AsyncTask_Run()
        {
            for (; ; )
            {
                AsyncEventHandle.WaitOne();
                if (AsyncTask_Abort) return;
                IntPtr handle = FtdiHandle;
                if (handle != IntPtr.Zero)
                {
                    do
                    {
                        bool MoreEvents = false;
                        uint rxCnt = 0;
                        uint txCnt = 0;
                        uint evStat = 0;
                        // The lock is released around each user callback so that other threads
                        // calling Transmit are not held up by handler code. It is re-entered in
                        // finally so the enclosing lock statement exits balanced.
                        lock (this)
                        {
                            if (FT_GetStatus(handle, ref rxCnt, ref txCnt, ref evStat) == FTDI.FT_STATUS.FT_OK)
                            {
                                if (rxCnt > 0 && AsyncReceive)
                                {
                                    if (FT_Read(handle, ReceiveBuffer, (uint)Math.Min(ReceiveBuffer.Length, rxCnt), ref rxCnt) == FTDI.FT_STATUS.FT_OK)
                                    {
                                        if (rxCnt != 0)
                                        {
                                            if (ReceiveHandler != null)
                                            {
                                                Monitor.Exit(this);
                                                try
                                                {
                                                    // The handler receives ReceiveBuffer itself together
                                                    // with the byte count; its contents are only valid
                                                    // during the call, because the next read overwrites
                                                    // them.
                                                    ReceiveHandler(ReceiveBuffer, (int)rxCnt, ReceiveState);
                                                    if (CommLog) { Log.Write(LogType.CommunicationReceive, "{0} {1}", LogName, ReceiveBuffer, Math.Min(rxCnt, 32)); }
                                                }
                                                finally { Monitor.Enter(this); }
                                            }

                                            // A successful read triggers another pass in case more
                                            // data arrived meanwhile.
                                            MoreEvents = true;
                                        }
                                    }
                                }
                                // Combining with 0x6 and the enabled mask keeps only modem-status
                                // notifications whose handler has been registered.
                                evStat = evStat & 0x6 & AsyncEventMask;
                                if (evStat != 0)
                                {
                                    MoreEvents = true;
                                    uint ModemStat = 0;
                                    if (FT_GetModemStatus(handle, ref ModemStat) == FTDI.FT_STATUS.FT_OK)
                                    {
                                        if (CurrentPinHandler != null)
                                        {
                                            SerialPinChange pinChange = 0;
                                            SerialError error = 0;
                                            // XOR with the previous status gives the lines that
                                            // changed. For example, a previous 0x30 (CTS and DSR
                                            // high) and a current 0x10 give 0x20, so only
                                            // DsrChanged is reported.
                                            uint changed = ModemStat ^ ComparePinState;
                                            ComparePinState = ModemStat;
                                            if ((ModemStat & 0x1000) != 0) pinChange |= SerialPinChange.Break;

                                            // Break and the error flags come from the line-status
                                            // byte (bits 8-15) of the current status, not from the
                                            // changed bits, so a condition is reported on every
                                            // notification while it persists.
                                            if ((ModemStat & 0x0800) != 0) error |= SerialError.Frame;
                                            if ((ModemStat & 0x0200) != 0) error |= SerialError.RXOver;
                                            if ((ModemStat & 0x0400) != 0) error |= SerialError.RXParity;

                                            // Modem-status bits: 0x10 is CTS, 0x20 DSR, 0x40 ring
                                            // indicator and 0x80 carrier detect. Ring is reported
                                            // on a change in either direction.
                                            if ((changed & 0x10) != 0) pinChange |= SerialPinChange.CtsChanged;
                                            if ((changed & 0x80) != 0) pinChange |= SerialPinChange.CDChanged;
                                            if ((changed & 0x20) != 0) pinChange |= SerialPinChange.DsrChanged;
                                            if ((changed & 0x40) != 0) pinChange |= SerialPinChange.Ring;

                                            if (CurrentPinHandler != null)
                                            {
                                                Monitor.Exit(this);
                                                try { CurrentPinHandler(this, pinChange, error); }
                                                finally { Monitor.Enter(this); }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // A pass that handled nothing ends the drain loop and returns to WaitOne.
                        if (!MoreEvents) break;
                    }
                    while (true);
                }

            }
        }

        #endregion AsyncReceive

        /// <summary>
        /// Closes the handle first, then sets the abort flag and signals the event so WaitOne
        /// returns. It waits up to 2 seconds for the task, logging an error if it has not ended,
        /// and then disposes the event.
        /// </summary>
        public void Dispose()
        {
            Close();
            if (AsyncTask !=null)
            {
                AsyncTask_Abort = true;
                AsyncEventHandle.Set();
                if(!AsyncTask.Wait(2000)) Log.Write(LogType.Error, "CommFtdi.Dispose() chyba pži ukončování asynchronní úlohy");
                AsyncTask = null;
                AsyncEventHandle.Dispose();
                AsyncEventHandle = null;
            }
        }

        /// <summary>
        /// These CommTimeout values are what the Timeouts property returns until a caller replaces
        /// them.
        /// </summary>
        public CommFtdi()
        {
            CommTimeout timeouts = new CommTimeout();
            timeouts.CharcterTime = 1e-05;
            timeouts.ConnectTimeout = 0.5;
            timeouts.InitTimeout = 0.5;
            timeouts.MaxSpace = 0.1;
            timeouts.TotalTimeout = 1.0;
            Timeouts_ = timeouts;
        }

        /// <summary>
        /// The finalizer acts only if a handle is still open: it logs an error and then runs
        /// Dispose.
        /// </summary>
        ~CommFtdi()
        {
            if (FtdiHandle != IntPtr.Zero)
            {
                Log.Write(LogType.Error, "Destruktor CommFtdi(" + ToString() + "): Handle neni uzavřeno! Před vyvolaním destruktoru je potřeba volat Close, nebo Dispose");
                Dispose();
            }
        }

        /// <summary>
        /// Writes the identifiers that are set plus all serial settings, using the same keys
        /// SetParameters reads. Reading Latency here queries the driver when connected.
        /// </summary>
        public override string ToString()
        {
            StringUtils.ConfigParams s = new StringUtils.ConfigParams(); 
            s.Add(NetUtils.cfgProvider, PROVIDER_NAME);

            if (!string.IsNullOrEmpty(CommPort)) s.Add(NetUtils.cfgComPort, CommPort);

            if (!string.IsNullOrEmpty(SerialNumber)) s.Add(NetUtils.cfgSerialNumber, SerialNumber);
            if (!string.IsNullOrEmpty(Description)) s.Add(NetUtils.cfgDescription, Description);
            if (Location != 0) s.Add(NetUtils.cfgUsbLocation, Location.ToString());

            s.Add(NetUtils.cfgBaudrate, BaudRate.ToString());
            s.Add(NetUtils.cfgDataBits, DataBits.ToString());
            s.Add(NetUtils.cfgParity, CommSerial.Parity_ToString(Parity));
            s.Add(NetUtils.cfgStopBits, CommSerial.StopBits_ToInt(StopBits).ToString());
            s.Add(NetUtils.cfgRts, Rts.ToString());
            s.Add(NetUtils.cfgDtr, Dtr.ToString());
            s.Add(NetUtils.cfgUsbLatency, Latency.ToString());
            return s.ToString();
        }

        #region DeviceList
        /// <summary>
        /// Serialises device enumeration across all instances, so one caller's create-list call and
        /// detail calls are not interleaved with another's.
        /// </summary>
        static object FtdiLock = new object();
        /// <summary>
        /// Returns the driver status. devices stays null if the list cannot be created; if a detail
        /// call fails, the array is returned with the remaining entries null.
        /// </summary>
        public static FTDI.FT_STATUS GetDeviceList(out FTDI.FT_DEVICE_INFO_NODE[] devices)
        {
            uint numdevs = 0;
            devices = null;

            FTDI.FT_STATUS st = FTDI.FT_STATUS.FT_OTHER_ERROR;
            lock (FtdiLock)
            {
                st = FT_CreateDeviceInfoList(ref numdevs);

                if (st != FTDI.FT_STATUS.FT_OK) return st;

                devices = new FTDI.FT_DEVICE_INFO_NODE[numdevs];
                byte[] serial_buff = new byte[16];
                byte[] descr_buff = new byte[64];
                for (uint i = 0; i < numdevs; ++i)
                {
                    devices[i] = new FTDI.FT_DEVICE_INFO_NODE();
                    // The same two buffers are reused for every device; cutting each string at its
                    // first NUL drops any leftover bytes from a previous, longer value.
                    st = FT_GetDeviceInfoDetail(i, ref devices[i].Flags, ref devices[i].Type, ref devices[i].ID, ref devices[i].LocId, serial_buff, descr_buff, ref devices[i].ftHandle);
                    if (st != FTDI.FT_STATUS.FT_OK) return st;
                    devices[i].SerialNumber = Encoding.ASCII.GetString(serial_buff);
                    devices[i].Description = Encoding.ASCII.GetString(descr_buff);
                    int posn = devices[i].SerialNumber.IndexOf("\0");
                    if (posn != -1) devices[i].SerialNumber = devices[i].SerialNumber.Substring(0, posn);
                    posn = devices[i].Description.IndexOf("\0");
                    if (posn != -1) devices[i].Description = devices[i].Description.Substring(0, posn);
                }
            }

            return st;
        }

        /// <summary>
        /// Returns the COM port number or -1 on any failure. It uses the enumerated handle when one
        /// is present; otherwise it opens the device by location and closes it in finally.
        /// </summary>
        public static int GetPortNumber(FTDI.FT_DEVICE_INFO_NODE info)
        {
            int com = -1;
            IntPtr handle = IntPtr.Zero;
            try
            {
                if (info.ftHandle != IntPtr.Zero)
                {
                    if (FT_GetComPortNumber(info.ftHandle, ref com) != FTDI.FT_STATUS.FT_OK) com = -1;
                }
                else
                {
                    if (FT_OpenExLoc(info.LocId, FT_OPEN_BY_LOCATION, ref handle) == FTDI.FT_STATUS.FT_OK)
                    {
                        if (FT_GetComPortNumber(handle, ref com) != FTDI.FT_STATUS.FT_OK) com = -1;
                    }
                }
            }
            finally { if (handle != IntPtr.Zero) { FT_Close(handle); } }

            return com;
        }
        #endregion DeviceList

        #region Changed
        /// <summary>
        /// Defaults to 5. The getter refreshes the stored value from the driver when connected, so
        /// it reports the device's real setting.
        /// </summary>
        byte Latency_ = 5;
        public byte Latency
        {
            get 
            {
                byte lat = 0;
                if (FtdiHandle != IntPtr.Zero) if (FT_GetLatencyTimer(FtdiHandle, ref lat) == FTDI.FT_STATUS.FT_OK)
                    {
                        Latency_ = lat;
                    }

                return Latency_; 
            }
            set 
            {
                Latency_ = value;
                if (FtdiHandle != IntPtr.Zero) FtdiException.StateTest(FT_SetLatencyTimer(FtdiHandle, value));
            }
        }

        /// <summary>
        /// Stored serial settings default to 9600 baud, 8 data bits, no parity, one stop bit, with
        /// DTR and RTS high; Connect sends them to each newly opened handle.
        /// </summary>
        int BaudRate_ = 9600;
        int DataBits_ = 8;
        Parity Parity_ = Parity.None;
        StopBits StopBits_ = System.IO.Ports.StopBits.One;
        bool Dtr_ = true;
        bool Rts_ = true;

        /// <summary>
        /// Converts the stored format to the driver's codes. Data bits other than 7 become 8; Two
        /// and OnePointFive stop bits become 2, anything else 0; parity is None 0, Odd 1, Even 2,
        /// Mark 3, Space 4. For example, 7 bits, even parity and one stop bit give (7, 0, 2).
        /// </summary>
        private void update_data_format()
        {
            if (FtdiHandle != IntPtr.Zero)
            {
                byte db = (DataBits_ == 7) ? (byte)7 : (byte)8;
                byte sb;
                switch (StopBits_)
                {
                    case StopBits.Two:
                    case StopBits.OnePointFive:
                        sb = 2; break;
                    default: sb = 0; break;
                }
                byte p;
                switch (Parity_)
                {
                    case Parity.Even: p = 2; break;
                    case Parity.Odd: p = 1; break;
                    case Parity.Mark: p = 3; break;
                    case Parity.Space: p = 4; break;
                    default: p = 0; break;
                }
                FtdiException.StateTest(FT_SetDataCharacteristics(FtdiHandle, db, sb, p));
            }
        }

        /// <summary>
        /// Returns 0 while disconnected. If the query fails it returns the fixed value 0x0E, which
        /// has none of the 0x10, 0x20 or 0x80 bits set, so CD, Cts and Dsr read false.
        /// </summary>
        private uint get_modem_status()
        {
            UInt32 Stat = 0;
            if (FtdiHandle != IntPtr.Zero)
            {
                if (FT_GetModemStatus(FtdiHandle, ref Stat) != FTDI.FT_STATUS.FT_OK) Stat = 0x0E;
            }
            return Stat;
        }

        #region ISerialPort
        public int BaudRate
        {
            get { return BaudRate_; }
            set
            {
                BaudRate_ = value;
                if (FtdiHandle != IntPtr.Zero) FtdiException.StateTest(FT_SetBaudRate(FtdiHandle, (uint)value));
            }
        }

        /// <summary>
        /// Only stored; the device receives it through update_data_format on the next Connect. The
        /// same holds for Parity and StopBits.
        /// </summary>
        public int DataBits
        {
            get { return DataBits_; }
            set
            {
                DataBits_ = value;
            }
        }

        public Parity Parity
        {
            get { return Parity_; }
            set
            {
                Parity_ = value;
            }
        }

        /// <summary>
        /// ParityReplace, DiscardNull and Encoding return fixed values, and their setters ignore
        /// what is assigned.
        /// </summary>
        public byte ParityReplace
        {
            get { return 0; }
            set {  }
        }

        public StopBits StopBits
        {
            get { return StopBits_; }
            set
            {
                StopBits_ = value;
            }
        }

        public bool DiscardNull
        {
            get { return false; }
            set {  }
        }

        public Encoding Encoding
        {
            get { return Encoding.ASCII; }
            set {  }
        }

        /// <summary>
        /// Stored and sent at once when connected; Connect does not resend it.
        /// </summary>
        bool Break_;
        public bool Break
        {
            get { return Break_; }
            set
            {
                Break_ = value;
                if (FtdiHandle != IntPtr.Zero)
                {
                    if (value) FtdiException.StateTest(FT_SetBreakOn(FtdiHandle)); else FtdiException.StateTest(FT_SetBreakOff(FtdiHandle));
                }
            }
        }

        /// <summary>
        /// CD, Cts and Dsr each query the driver on every read.
        /// </summary>
        public bool CD { get { return (get_modem_status() & 0x80) != 0; } }

        public bool Cts { get { return (get_modem_status() & 0x10) != 0; } }

        public bool Dsr { get { return (get_modem_status() & 0x20) != 0; } }

        /// <summary>
        /// The getter returns the stored value, not a reading from the device.
        /// </summary>
        public bool Dtr
        {
            get { return Dtr_; }
            set
            {
                Dtr_ = value;
                if (FtdiHandle != IntPtr.Zero)
                {
                    if (value)FtdiException.StateTest(FT_SetDtr(FtdiHandle)); else FtdiException.StateTest(FT_ClrDtr(FtdiHandle));
                }
            }
        }

        public bool Rts
        {
            get { return Rts_; }
            set
            {
                Rts_ = value;
                if (FtdiHandle != IntPtr.Zero)
                {
                    if (value) FtdiException.StateTest(FT_SetRts(FtdiHandle)); else FtdiException.StateTest(FT_ClrRts(FtdiHandle));
                }
            }
        }

        ISerialPort_Delegates.SerialModemEventDelegate CurrentPinHandler = null;
        /// <summary>
        /// The last modem status seen. Connect, SetModemEventHandler and each modem event refresh
        /// it, so changes are always measured against the previous report.
        /// </summary>
        uint ComparePinState = 0;

        /// <summary>
        /// Does nothing when the same handler is passed again. The old handler is cleared before
        /// the baseline is re-read, so a new handler sees only changes made after registration. Bit
        /// 0x02 is then set or cleared, and the task is started if needed.
        /// </summary>
        public void SetModemEventHandler(ISerialPort_Delegates.SerialModemEventDelegate handler)
        {
            if (CurrentPinHandler != handler)
            {
                CurrentPinHandler = null;
                IntPtr handle = FtdiHandle;
                FT_GetModemStatus(handle, ref ComparePinState);
                CurrentPinHandler = handler; 
                if (handler != null)
                {
                    AsyncEventMask |= 0x02;
                    AsyncStartTask();
                }
                else
                {
                    AsyncEventMask &= ~0x02u;
                }
                AsyncUpdateEvents();
            }
        }

        #endregion
        #endregion Changed

    }

}
