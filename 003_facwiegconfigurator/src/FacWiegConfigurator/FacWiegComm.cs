/*
 * Drives a single serial connection to a FacWieg device for a caller that wants results delivered
 * as callbacks. The public calls Connect, StartStatePolling, Disconnect and WriteReadConfig hand a
 * private worker method to handler, and the caller's callback rides along as the message object.
 * Each worker reports back through responseHandler with a result code and an optional object.
 * State and commDevice are the shared state: connectSync fills them on success and disconnectSync
 * clears them. Polling, disconnecting and write/read only act while State is Connected, so Connect
 * must succeed first. DetectPort and FindComPorts work apart from that state and probe candidate
 * ports with short-lived connections.
 */
using AppLib.Lib.Device;
using AppLib.Lib.Protocol.Sea;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UtilsLib;
using UtilsLib.ThreadTools;

namespace FacWiegConfigurator
{
    class FacWiegComm
    {
        #region Constants

        /// <summary>
        /// Result codes passed as the first integer of every responseHandler reply sent by the
        /// worker methods below.
        /// </summary>
        public const int RESULT_OK = 0;
        public const int RESULT_ERROR = 1;
        public const int RESULT_EXCEPTION = 2;
        public const int RESULT_INVALID_STATE = 2;
        public const int RESULT_NO_CONNECT = 3;
        public const int RESULT_NO_RESPONSE = 4;
        public const int RESULT_BAD_DEVICE = 5;

        /// <summary>
        /// Message id given to every polling send, so each delayed statePoll repost carries the
        /// same id as the first one.
        /// </summary>
        private const int TIMER_EVENT_ID = 100;

        /// <summary>
        /// Exceptions caught while opening the connection are logged only when Log.LogMode has this
        /// flag set.
        /// </summary>
        private const LogType LOG_MODE_VERBOSE = LogType.Detail;

        #endregion

        /// <summary>
        /// Port opened by connectSync; Connect overwrites it when it is given a port name.
        /// </summary>
        public string ComPort { get; set; } = "COM38";

        public enum CommState
        {
            Idle, Connected
        }


        /// <summary>
        /// Stays Idle until connectSync finishes all three startup commands, and is set back to
        /// Idle only by disconnectSync.
        /// </summary>
        public CommState State { get; protected set; }

        private ThreadPoolHandler handler;
        private Handler responseHandler;

        /// <summary>
        /// Device kept open between calls after a successful connect; statePoll and writeReadSync
        /// use it and disconnectSync disposes it.
        /// </summary>
        private FacWiegDevice commDevice = null;

        public FacWiegComm(Handler response)
        {
            responseHandler = response;

            handler = new ThreadPoolHandler();
            State = CommState.Idle;
        }


        /// <summary>
        /// Builds the A3A4Protocol connection string: the given port at 9600 baud, 8 data bits, one
        /// stop bit, no parity and no handshake. For "COM5" it starts
        /// "provider=SERIAL_PORT;comport=COM5;".
        /// </summary>
        private static string connectionString(string comPort)
        {
            return "provider=SERIAL_PORT;comport=" + comPort + ";baudrate=9600;databits=8;" +
               "stopbits=1;parity=none;handshake=none";
        }

        /// <summary>
        /// Stores commPort, if one is given, before queuing, so connectSync reads the new value.
        /// The callback is later invoked with the result code and, on success, a ConnectResultInfo.
        /// </summary>
        public void Connect(Func<Message, object> result, string commPort=null)
        {
            if (commPort != null)
                ComPort=commPort;

            handler.Send(connectSync, result);
        }

        /// <summary>
        /// Walks every device class under the registry Enum key. For each instance whose name
        /// matches VID and PID, it gathers the PortName value from each child's Device Parameters
        /// key. The match ignores case and "." accepts any separator, so "10C4" and "EA60" match
        /// "VID_10C4&amp;PID_EA60". Only names also reported by SerialPort.GetPortNames are
        /// returned, which drops ports not present now, and Intersect also removes duplicates.
        /// </summary>
        public static string[] FindComPorts(string VID, string PID)
        {
            var reVidPid = string.Format(@"^VID_{0}.PID_{1}", VID, PID);

            var rx = new Regex(reVidPid, RegexOptions.IgnoreCase);
            var portNames = new List<string>();

            var localMachine = Microsoft.Win32.Registry.LocalMachine;
            var usbEnum = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
            foreach (var dev in usbEnum.GetSubKeyNames())
            {
                var devType = usbEnum.OpenSubKey(dev);
                foreach (var inst in devType.GetSubKeyNames())
                {
                    if (rx.Match(inst).Success)
                    {
                        var usbDevice = devType.OpenSubKey(inst);
                        foreach (var device in usbDevice.GetSubKeyNames())
                        {
                            var info = usbDevice.OpenSubKey(device);
                            var deviceParams = info.OpenSubKey("Device Parameters");
                            // An instance without a "Device Parameters" key names no port and is
                            // passed over.
                            if (deviceParams != null)
                            {
                                portNames.Add((string)deviceParams.GetValue("PortName"));
                                deviceParams.Dispose();
                            }
                            info.Dispose();
                        }
                        usbDevice.Dispose();
                    }
                }
                devType.Dispose();
            }
            usbEnum.Dispose();

            var comPorts = new List<string>(SerialPort.GetPortNames());

            string[] ports = portNames.Intersect(comPorts).ToArray();
            return ports;
        }

        /// <summary>
        /// Probes every matching port at once, each on its own task running tryPort. It returns the
        /// first port whose probe yields a name, or null when no port matches or every probe fails.
        /// A finished probe that returned null is removed before waiting again. Once a winner is
        /// found, the remaining probes are no longer awaited.
        /// </summary>
        public async Task<string> DetectPort()
        {
            string result = null;

            string[] ports = FindComPorts("10C4", "EA60");
            if(ports.Length>0)
            {
                var tasks = new List<Task<string>>();

                foreach (var port in ports)
                {
                    var task = new Task<string>(() => {
                        return tryPort(port);
                    });
                    tasks.Add(task);
                    task.Start();
                }

                while (tasks.Any())
                {
                    var nextTsk = await Task.WhenAny(tasks);
                    if (nextTsk.Result!=null)
                    {
                        result = nextTsk.Result;
                        break;
                    }
                    else
                        tasks.Remove(nextTsk);
                }
            }

            return result;
        }

        /// <summary>
        /// Opens a temporary connection on port and asks the device for its info. The port is
        /// returned only when the reply succeeds and carries DEVICE_PRODUCT_NUMBER; a mismatch or
        /// any exception yields null.
        /// </summary>
        private string tryPort(string port)
        {
            string selectedResult = null;

            try
            {
                using (var commProt = new A3A4Protocol(connectionString(port)))
                {
                    if (commProt.Communication.Connect())
                    {
                        using (var dev = new FacWiegDevice(commProt))
                        {
                            DeviceA3A4.CmdInfoData info;
                            var result = dev.CmdInfo(out info);
                            if (result == DeviceA3A4.DEVICE_RESULT_OK)
                            {
                                if (info.ProductNumber == FacWiegDevice.DEVICE_PRODUCT_NUMBER)
                                {
                                    selectedResult = port;
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            return selectedResult;
        }

        /// <summary>
        /// Payload handed to the Connect callback on success: the device info, its stored
        /// configuration and its current state, read in that order.
        /// </summary>
        public class ConnectResultInfo
        {
            public DeviceA3A4.CmdInfoData Info;
            public FacWiegDevice.Configuration Config;
            public FacWiegDevice.CmdStateData State;
        }

        /// <summary>
        /// Runs the connect sequence: open the port, check the info reply and product number, read
        /// the configuration, then read the state. The first failed step sets the code
        /// (RESULT_NO_RESPONSE for a failed command, RESULT_BAD_DEVICE for a wrong product number)
        /// and skips the rest. An exception in the sequence gives RESULT_NO_CONNECT with the
        /// exception as the object. The outer catch only sees exceptions thrown inside the inner
        /// catch block. If already Connected, the result is RESULT_EXCEPTION with no object, and a
        /// reply is sent in every case.
        /// </summary>
        private object connectSync(Message arg)
        {
            Func<Message, object> result = (Func<Message, object>)arg.Obj;

            int operationResult = RESULT_ERROR;
            object resultObj = null;

            if (State == CommState.Idle)
            {
                A3A4Protocol protocol = null;
                FacWiegDevice device = null;
                try
                {
                    try
                    {
                        protocol = new A3A4Protocol(connectionString(ComPort));
                        // If Connect returns false no step runs, and the code stays RESULT_ERROR.
                        if (protocol.Communication.Connect())
                        {
                            device = new FacWiegDevice(protocol);
                            DeviceA3A4.CmdInfoData info;
                            int opRes=device.CmdInfo(out info);
                            if (opRes != DeviceA3A4.DEVICE_RESULT_OK)
                            {
                                operationResult = RESULT_NO_RESPONSE;
                            }
                            else if (info.ProductNumber != FacWiegDevice.DEVICE_PRODUCT_NUMBER)
                            {
                                operationResult = RESULT_BAD_DEVICE;
                            }
                            else
                            {
                                FacWiegDevice.Configuration config;
                                opRes=device.CmdReadConfiguration(out config);
                                if(opRes!=DeviceA3A4.DEVICE_RESULT_OK)
                                {
                                    operationResult = RESULT_NO_RESPONSE;
                                }
                                else
                                {
                                    FacWiegDevice.CmdStateData state;
                                    opRes = device.CmdState(out state);
                                    if (opRes != DeviceA3A4.DEVICE_RESULT_OK)
                                    {
                                        operationResult = RESULT_NO_RESPONSE;
                                    }
                                    else
                                    {
                                        operationResult = RESULT_OK;
                                        resultObj = new ConnectResultInfo { Info = info, Config = config, State=state };
                                        // Only on this path does the device outlive the call;
                                        // commDevice and State are set together.
                                        commDevice = device;
                                        State = CommState.Connected;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if ((Log.LogMode & LOG_MODE_VERBOSE) != 0)
                            Log.Write(ex);
                        operationResult = RESULT_NO_CONNECT;
                        resultObj = ex;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    operationResult = RESULT_EXCEPTION;
                    resultObj = ex;
                }
                finally
                {
                    // Any result other than success disposes whatever was created. Each Dispose
                    // sits in its own try, so a failure in one does not skip the other.
                    if(operationResult!=RESULT_OK)
                    {
                        if (device!=null)
                        {
                            try
                            {
                                device.Dispose();
                            }
                            catch { }
                        }
                        if (protocol != null)
                        {
                            try
                            {
                                protocol.Dispose();
                            }
                            catch { }
                        }
                    }
                }
            }
            else
            {
                operationResult = RESULT_EXCEPTION;
            }

            responseHandler.Send(result, operationResult, 0, resultObj);

            return null;
        }



        /// <summary>
        /// Queues the first poll only when connected; statePoll then keeps reposting itself.
        /// </summary>
        public void StartStatePolling(Func<Message, object> result)
        {
            if(State==CommState.Connected)
            {
                handler.Send(TIMER_EVENT_ID, statePoll, result);
            }
        }

        /// <summary>
        /// Reads the device state once, reports it, then reposts itself with a 500 ms delay under
        /// TIMER_EVENT_ID. The chain ends on the first run that finds State no longer Connected,
        /// for example after disconnectSync, and that run sends nothing. A failed read reports
        /// RESULT_ERROR while the link still says it is connected, and RESULT_NO_CONNECT otherwise.
        /// An exception leaves RESULT_NO_CONNECT with a null state.
        /// </summary>
        private object statePoll(Message arg)
        {
            if(State==CommState.Connected)
            {
                int operationResult = RESULT_NO_CONNECT;
                Func<Message, object> result = (Func<Message, object>)arg.Obj;

                FacWiegDevice.CmdStateData state = null;
                try
                {
                    int opResult = commDevice.CmdState(out state);
                    
                    if (opResult == DeviceA3A4.DEVICE_RESULT_OK)
                    {
                        operationResult = RESULT_OK;
                    }
                    else
                    {
                        if (commDevice.Protocol.Communication.IsConnected)
                            operationResult = RESULT_ERROR;
                        else
                            operationResult = RESULT_NO_CONNECT;
                    }
                }
                catch(Exception ex)
                {
                    Log.Write(ex);
                }

                responseHandler.Send(result, operationResult, 0, state);

                // Rescheduling follows every report whatever its result, so polling continues
                // through read errors.
                handler.SendDelayed(500, TIMER_EVENT_ID, statePoll, result);
            }

            return null;
        }


        /// <summary>
        /// Does nothing when not connected, in which case the callback is never called.
        /// </summary>
        public void Disconnect(Func<Message, object> result)
        {
            if (State==CommState.Connected)
            {
                handler.Send(disconnectSync, result);
            }
        }

        /// <summary>
        /// Disposes commDevice, and resets State and commDevice even when Dispose throws. The reply
        /// sent from finally always carries RESULT_NO_CONNECT, whatever happened.
        /// </summary>
        private object disconnectSync(Message arg)
        {
            int operationResult = RESULT_NO_CONNECT;
            Func<Message, object> result = (Func<Message, object>)arg.Obj;

            try
            {
                if (commDevice!=null)
                    commDevice.Dispose();
            }
            catch(Exception ex)
            {
                Log.Write(ex);
            }
            finally
            {
                State = CommState.Idle;
                commDevice = null;
                responseHandler.Send(result, operationResult);
            }

            return null;
        }

        public void WriteReadConfig(Func<Message, object> result, FacWiegDevice.Configuration config)
        {
            // The callback and configuration travel together as a Tuple in the message object;
            // writeReadSync unpacks them in the same order.
            handler.Send(0, writeReadSync, 0, 0, new Tuple<Func<Message,object>, FacWiegDevice.Configuration>(result, config));
        }

        /// <summary>
        /// Writes config when one is given, then reads the configuration back and returns it, so
        /// the caller sees what the device holds afterwards; a null config skips the write. Codes
        /// are RESULT_OK with the read configuration, RESULT_NO_RESPONSE when the read fails,
        /// RESULT_EXCEPTION when the write fails or something throws (the exception is then the
        /// object), and RESULT_ERROR with no object when not connected.
        /// </summary>
        private object writeReadSync(Message arg)
        {
            var param = (Tuple<Func<Message, object>, FacWiegDevice.Configuration>)arg.Obj;

            int operationResult = RESULT_ERROR;
            object returnValue = null;

            try
            {
                if (State == CommState.Connected)
                {
                    int opResult = (param.Item2 == null ? DeviceA3A4.DEVICE_RESULT_OK : commDevice.CmdWriteConfiguration(param.Item2));
                    if (opResult == DeviceA3A4.DEVICE_RESULT_OK)
                    {
                        // Waits 300 ms between the write and the read-back.
                        Thread.Sleep(300);
                        FacWiegDevice.Configuration config;
                        opResult = commDevice.CmdReadConfiguration(out config);
                        if (opResult == DeviceA3A4.DEVICE_RESULT_OK)
                        {
                            returnValue = config;
                            operationResult = RESULT_OK;
                        }
                        else
                        {
                            operationResult = RESULT_NO_RESPONSE;
                        }
                    }
                    else
                    {
                        operationResult = RESULT_EXCEPTION;
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Write(ex);
                operationResult = RESULT_EXCEPTION;
                returnValue = ex;
            }

            responseHandler.Send(param.Item1, operationResult, 0, returnValue);

            return null;
        }

    }
}
