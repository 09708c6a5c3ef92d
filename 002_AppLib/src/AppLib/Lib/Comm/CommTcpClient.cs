/*
 * Provides a TCP link in three layers. CommTcpClient connects to a server by name, or takes over a
 * socket that has already been accepted. It sends data either blocking or by BeginSend. It
 * receives either by blocking calls or by a chain of BeginReceive callbacks that pass each chunk
 * to a registered handler. CommTcpServer listens on a port, wraps each accepted socket in a
 * CommTcpClient and passes it to an accept delegate on the thread pool. CommTimeout holds times in
 * seconds. Communication builds a provider from configuration, serializes calls on the provider
 * object and serves single bytes from the last chunk received. When the provider cannot receive
 * asynchronously, Communication polls it on its own long-running task. Background receive starts
 * on connect only if AsyncReceive was set to true first.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UtilsLib;

namespace AppLib.Lib.Comm {
    /// <summary>
	/// CommTcpClien communication client
	/// </summary>
	internal class CommTcpClient:ICommProvider, IConnectable, IDisposable {
		/// <summary>
		/// Error code of the SocketException thrown when the connect wait runs out and the callback
		/// recorded no exception.
		/// </summary>
		public const int WSAETIMEDOUT=(int)SocketError.TimedOut  /* Protokolová silá překročena */;
		public const string PROVIDER_NAME = "TCP_CLIENT";
		/// <summary>
		/// Read once by the static constructor. It is reported as AsyncReceiveSupport, so
		/// Communication hands asynchronous receive to this class instead of polling. When it is
		/// false, AsyncReceive cannot be set to true.
		/// </summary>
		public static bool AsyncDriver = true;
		static CommTcpClient() {
			// The field already holds true from its initializer and is passed by reference under
			// this key.
			Config.Setting("CommTcpClient.AsyncDriver", ref AsyncDriver);
		}

		private Socket CommSocket = null;
		public string Server = null;
		public int Port = 0;
		protected bool CommLog = false;
		/// <summary>
		/// Used only by the synchronous Receive; each result is copied out of it, so the buffer is
		/// reused on every call. SetParameters may resize it, but the asynchronous path always uses
		/// fresh 2048-byte buffers.
		/// </summary>
		private byte[] ReceiveBuffer = new byte[2048];
		private CommTimeout Timeouts_;
		public CommTimeout Timeouts { get { return Timeouts_; } set { Timeouts_ = value; } }

		private bool IsConnected_ = false;
		/// <summary>
		/// Disconnect clears only the flag and keeps the socket, so both the flag and the socket
		/// state must agree.
		/// </summary>
		public bool IsConnected {get { return IsConnected_ && CommSocket != null && CommSocket.Connected; }}

		public ICommProvider Interface { get { return this; } }
		/// <summary>
		/// Bytes already waiting in the socket; 0 when not connected.
		/// </summary>
		public int Ready { get { return IsConnected ? CommSocket.Available : 0; } }
		//------------------------------------------
		//      Inicializace časových intervalů
		//------------------------------------------
		public void LanTimeouts() {
			// CommTimeout is a class, so these values are written into the shared object that
			// Timeouts returns, not into a copy.
			CommTimeout t = Timeouts_;
			t.CharcterTime = 10e-6;
			t.ConnectTimeout = 5.0;
			t.InitTimeout = 4.0;
			t.MaxSpace = 0.1;
			t.TotalTimeout = 5.0;
		}
		//-------------------------------------------
		//  parametrizace providera
		//-------------------------------------------
		public CommTcpClient() {
			// Must come before LanTimeouts, which dereferences Timeouts_.
			Timeouts_ = new CommTimeout();
			LanTimeouts();	// inicializace na sitove adaptery
		}

		//-------------------------------------------
		//      Uzavření komunikace
		//-------------------------------------------
		public bool Close() {
			// Returns false if Shutdown or Close throws, and true when there was no socket to
			// close.
			bool rslt = true;
			// The lock keeps CommSocket from going null inside the receive callback's locked use.
			lock (this) {
				Socket s = CommSocket;
				if (s != null) {
					CommSocket = null;
					IsConnected_ = false;
					try { s.Shutdown(SocketShutdown.Both); } catch { rslt = false;	}
					try { s.Close(); }	catch { rslt = false;   }
					try { s.Dispose(); }catch{}
				}
			}
			return rslt;
		}
		/// <summary>
		/// Created on first use and reused for each connect. The callback thread writes the result
		/// and the exception, and connect_with_timeout reads them after the wait.
		/// </summary>
		private ManualResetEvent ConnectEvent = null;
		private bool ConnectResult;
        private Exception ConnectException;
        /// <summary>
        /// Starts an asynchronous connect to the address list and waits up to ConnectTimeout; with
        /// the LAN value of 5.0 s that is 5000 ms. On timeout or failure it closes the socket and
        /// throws the callback's exception, or a timed-out SocketException if there is none.
        /// </summary>
        private void connect_with_timeout(IPAddress[] ipaddress) {
            if (ConnectEvent == null) {
                ConnectEvent = new ManualResetEvent(false);
            }

            // Without Reset, an event still set from the previous connect would let WaitOne return
            // at once.
            ConnectEvent.Reset();
            ConnectResult = false;
            ConnectException = null;
            CommSocket.BeginConnect(ipaddress, Port, ConnectCallback, CommSocket);
            bool rslt = ConnectEvent.WaitOne(CommTimeout.TimeoutToMs(Timeouts_.ConnectTimeout));
            // The wait can succeed while the callback failed, so the result flag and the socket
            // state are checked as well.
            if (!rslt || !ConnectResult || !CommSocket.Connected) {
                CommSocket.Close();
                if (ConnectException != null) {
                    throw ConnectException;
                }
                else {
                    throw new SocketException(WSAETIMEDOUT);
                }
            }
        }

		/// <summary>
		/// Runs on an I/O thread. The finally block sets the event even when EndConnect throws, so
		/// the waiter learns of the failure without waiting out the full timeout.
		/// </summary>
		private void ConnectCallback(IAsyncResult ar) {
			try {
				ConnectResult = false;
				// If the state is not a Socket, ConnectResult stays false and the caller throws
				// the timed-out error.
				Socket soc = ar.AsyncState as Socket;
				if (soc != null) {
					soc.EndConnect(ar);
					ConnectResult = true;
				}
			}
			catch (Exception exc) {
				ConnectResult = false;
                ConnectException = exc;
			}
			finally
			{
				ConnectEvent.Set();
			}
		}

		//-------------------------------------------
		//      Spojení se serverem
		//-------------------------------------------
		public bool Connect() {
            bool rslt = false;
            // A live link is disconnected first; Disconnect(true) keeps the socket, which is then
            // reused below.
            if (IsConnected)
				Disconnect();
			// If no address is found, no attempt is made, false is returned and CommSocket is
			// cleared.
			IPAddress[] ipaddrs = NetUtils.GetServerIP(Server);
			if (ipaddrs != null) {
                // A socket kept by Disconnect(true) is connected again; otherwise a new one is made.
                if (CommSocket == null)
                    CommSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                try {
                    connect_with_timeout(ipaddrs);
                }
                catch(Exception exc) {
                    // Clearing the socket makes the next Connect create a new one.
                    CommSocket = null;
                    throw exc;
                }
                // Logging is decided on each connect by matching LogNames against
                // Communication.CommunicationLog.
                if (Communication.CanLog(this))
                    CommLog = true;
                IsConnected_ = true;
                rslt = true;
            }
            // Background receive starts only after a successful connection, and only if
            // AsyncReceive was switched on beforehand.
            if (rslt)
				StartAsyncReceive();
			else CommSocket = null;
			return rslt;
		}
		/// <summary>
		/// Takes over a socket that is already connected. A new client has AsyncReceive_ false, so
		/// no receive starts here. Whoever gets the client from the accept delegate must set
		/// AsyncReceive to start receiving.
		/// </summary>
		public bool Accept(Socket socket) {
			CommSocket = socket;
			IsConnected_ = true;
			StartAsyncReceive();
			return true;
		}

		public string[] LogNames {
			get {
				// Server is null for clients made by Accept, so the first entry can be null.
				return new string[] { Server, GetType().Name };
			}
		}

		//----------------------------------------
		//      Konec spojení se serverem
		//----------------------------------------
		public bool Disconnect() {
			bool rslt = false;
			// Errors are swallowed. The method then returns false and IsConnected_ stays true.
			if(IsConnected_) {
				try {
                    // Passing true keeps the socket usable, so Connect can connect it again.
                    CommSocket.Disconnect(true);
                    IsConnected_ = false;
                    rslt = true;
				}
				catch {}
			}
            return rslt;
		}
		//---------------------------------------
		//          Dekonstruktor
		//---------------------------------------
		public void Dispose() { Close(); }

		// Smazat bufery provideru
		public void Purge(PurgMode mode) { }
	
		//---------------------------------------
		//      Přijmout znak z provideru
		//---------------------------------------
		public byte[] Receive(double timeout) {
			// Returns a new array with the bytes read. It returns null when not connected or when
			// nothing was read. The overload with an out SocketError reports timeouts in error
			// rather than throwing, giving count 0 and a null result.
			byte[] rcv = null;
			if (IsConnected) {
				// For example, 0.5 s gives 500 ms. Zero or negative gives 0, which Socket treats
				// as no timeout.
				int rto = CommTimeout.TimeoutToMs(timeout);
				if (CommSocket.ReceiveTimeout != rto)
					CommSocket.ReceiveTimeout = rto;

                SocketError error;
                int count = CommSocket.Receive(ReceiveBuffer, 0, ReceiveBuffer.Length, SocketFlags.None, out error);

				if (count > 0) {
					rcv = new byte[count];
					Array.Copy(ReceiveBuffer, rcv, count);

					if (CommLog) {
                        Log.Write(LogType.CommunicationReceive, "{0} {1}",
							Server ?? this.GetType().Name,
							StringUtils.ToHexadecimalString(rcv, ' ', count));
					}
				}
			}
			return rcv;
		}

		//---------------------------------------------
		//      Nastavení parametrů komunikace
		//---------------------------------------------
		public bool SetParameters(StringUtils.ConfigParams cfg_par) {
			// Only keys that are present change anything. A non-numeric port or buffer size makes
			// int.Parse throw; otherwise the method returns true.
			if (cfg_par.ContainsKey(NetUtils.cfgHost))
				Server = cfg_par[NetUtils.cfgHost];
			if (cfg_par.ContainsKey(NetUtils.cfgPort))
				Port = int.Parse(cfg_par[NetUtils.cfgPort]);
			if (cfg_par.ContainsKey(NetUtils.cfgReceiveBuffer))
				ReceiveBuffer = new byte[int.Parse(cfg_par[NetUtils.cfgReceiveBuffer])];
			return true;
		}

		//---------------------------------------------
		//       Odeslat nekolik znaků
		//---------------------------------------------
		public void Transmit(byte[] buffer, int size, double timeout) {
			// Does nothing when not connected.
			if (IsConnected) {
                // In asynchronous mode the timeout is ignored. The bytes are logged as soon as the
                // send is queued, and SendCallback logs any failure later.
                if (AsyncReceive_) {
                    CommSocket.BeginSend(buffer.SubArray(0, size), 0, size, 0, SendCallback, CommSocket);
                    if (CommLog) {
                        Log.Write(LogType.CommunicationSend, "{0} {1}",
                            Server ?? this.GetType().Name,
                            StringUtils.ToHexadecimalString(buffer, ' ', size));
                    }
                } else {
                    // In blocking mode SendTimeout is applied, and Send throws if it fails.
                    int rto = CommTimeout.TimeoutToMs(timeout);
                    if (CommSocket.SendTimeout != rto)
                        CommSocket.SendTimeout = rto;
                    CommSocket.Send(buffer, size, SocketFlags.None);
                    if (CommLog) {
                        Log.Write(LogType.CommunicationSend, "{0} {1}", Server ?? this.GetType().Name, StringUtils.ToHexadecimalString(buffer, ' ', size));
                    }
                }
			}
		}

        private static void SendCallback(IAsyncResult ar) {
            try {
                var soc = (Socket)ar.AsyncState;
                soc.EndSend(ar);
            }
            catch (Exception exc) {
                Log.Write(exc);
            }
        }

        private ICommProvider_Delegates.AsyncReceiveDelegate ReceiveHandler;
        private Object ReceiveState;

        /// <summary>
        /// The receive callback reads the handler for every chunk, so it can be replaced at any
        /// time.
        /// </summary>
        public void SetAsyncReceiveHandler(ICommProvider_Delegates.AsyncReceiveDelegate handler, Object state) {
            ReceiveHandler = handler;
			ReceiveState = state;
        }

        public bool AsyncReceiveSupport { 
            get { return AsyncDriver; }
        }

        private bool AsyncReceive_ = false;
        public bool AsyncReceive { 
            get { return AsyncReceive_; }
            // Setting true is refused unless AsyncDriver is on; it starts receiving at once if
            // already connected. Setting false is refused while connected.
            set {
                if (value) {
                    if (!AsyncDriver) throw new NotSupportedException("Asynchronní driver zakázán!");
                    AsyncReceive_ = value;
                    StartAsyncReceive();
                }
                else {
                    if (IsConnected) throw new InvalidOperationException("Vlastnost AsyncReceive nemůže být nastavena na false v době kdy je aktivní asynchronní příjem");
                    AsyncReceive_ = value;
                }
            }
        }

        /// <summary>
        /// Receive timeout and blocking mode are cleared before the first BeginReceive. Each
        /// receive gets its own 2048-byte array, passed as state so the callback can find it.
        /// </summary>
        private void StartAsyncReceive() {
            if (AsyncReceive_ && CommSocket != null) {
                lock (this) {
                    if (CommSocket.ReceiveTimeout > 0) CommSocket.ReceiveTimeout = 0;
                    if (CommSocket.Blocking) CommSocket.Blocking = false;
                    if (IsConnected) {
                        byte[] buf = new byte[2048];
                        CommSocket.BeginReceive(buf, 0, buf.Length, 0, AsyncReceiveCallback, buf);
                    }
                }
            }
        }

        /// <summary>
        /// If 10 bytes arrive, they are logged, the handler gets (buf, 10, state) and a new receive
        /// is posted. A length of 0 (peer closed) or an exception ends the chain: the handler gets
        /// (null, 0, state) and the link is disconnected.
        /// </summary>
        private void AsyncReceiveCallback(IAsyncResult ar) {
            bool cont = false;
            try {
                int length = 0;
                byte[] buf = null;
                lock (this) {
                    // If Close has already cleared the socket, buf stays null and the
                    // end-of-stream path runs.
                    if (CommSocket != null) {
                        length = CommSocket.EndReceive(ar);
                        buf = (byte[])ar.AsyncState;
                    }
                }

                if (buf != null && length > 0) {
                    cont = true;
                    if (CommLog) {
                        Log.Write(LogType.CommunicationReceive, "{0} {1}",
                            Server ?? this.GetType().Name, StringUtils.ToHexadecimalString(buf, ' ', length));
                    }
                    // Handler exceptions are caught on their own so they cannot end the receive
                    // chain.
                    try {
                        if (ReceiveHandler != null)
                            ReceiveHandler(buf, length, ReceiveState);
                    }
                    catch (Exception exc) { Log.Write(exc);  }
                }

                lock (this) {
                    if (cont) {
                        // A fresh array is needed because the previous one now belongs to the
                        // handler.
                        buf = new byte[2048];
                        CommSocket.BeginReceive(buf, 0, buf.Length, 0, AsyncReceiveCallback, buf);
                    }
                }
            }
            catch (Exception) {
                // Once the first call has cleared the flag, the later Disconnect returns false and
                // does nothing.
                Disconnect();
                cont = false;
            }
            if (!cont) {
                try {
                    if (ReceiveHandler != null)
                        ReceiveHandler(null, 0, ReceiveState);
                    Disconnect();
                }
                catch (Exception exc) { Log.Write(exc); }
            }

        }

    }
}
    
namespace AppLib.Lib.Comm {

	public class CommTcpServer : IDisposable {
		public int TcpPort {get; set;}
		public IPAddress ServerAddress { get; set; } = IPAddress.Any;
		TcpListener Listener;

		public ICommProvider_Delegates.ServerAcceptDelegate  AcceptEvent {get;set;} = null;

		public CommTcpServer() {}

		public CommTcpServer(int port) { TcpPort = port; }

		/// <summary>
		/// Runs only once; while a listener exists it returns false. If starting throws, the
		/// finally block stops the half-started listener and the exception propagates.
		/// </summary>
		public bool Start() {
			bool rslt = false;
			TcpListener listener = null;
			try {
				if (Listener== null) {
					listener = new TcpListener(ServerAddress, TcpPort);
					listener.Start();
					listener.BeginAcceptSocket(AcceptCallback, listener);
					Listener = listener;
					rslt = true;
				}
			}
			finally {
				if (!rslt) {
					if (listener != null) {
						try { listener.Stop(); }
						catch {}
					}
				}
			}
			return rslt;
		}

		/// <summary>
		/// Each accepted socket is wrapped in a new client. If AcceptEvent is set, the delegate
		/// runs on the thread pool, and a false result disposes the client. Without a delegate, the
		/// client and socket are disposed. Accepting is then re-armed. If EndAcceptSocket throws,
		/// for example after Dispose stops the listener, the error is logged and the accept loop
		/// ends.
		/// </summary>
		private void AcceptCallback(IAsyncResult ar) {
			var accept = (TcpListener) ar.AsyncState;
            try {
                var socket = accept.EndAcceptSocket(ar);
                var client = new CommTcpClient();
                if (AcceptEvent != null && client.Accept(socket)) {
                    ThreadPool.QueueUserWorkItem((state) => {
                        var client0 = (CommTcpClient) state;
                        if (!AcceptEvent(client0)) {
                            try { client0.Dispose(); }catch{}
                        }
                    }, client);
                }
                else {
                    try { client.Dispose(); }catch{}
                    try { socket.Dispose(); }catch {} 
                }
                accept.BeginAcceptSocket(AcceptCallback, accept);
            }
			catch (Exception exc) {
				Log.Write(exc);
			}
		}


		/// <summary>
		/// Stopping the listener makes the pending accept fail, which ends the accept loop inside
		/// AcceptCallback.
		/// </summary>
		public void Dispose() {
			if (Listener != null) {
				Listener.Stop();
				Listener = null;
			}
		}
	}
}
namespace AppLib.Lib.Comm { 

	/// <summary>
	/// All times are in seconds, as doubles. The Get methods add CharcterTime per character.
	/// </summary>
	public class CommTimeout {
		public double ConnectTimeout=0,		// Timeout of connection (seconds)
					  TransmitTimeout=1,	// Timeout of short data transmit
					  InitTimeout=1,		// Initial timeout (after char send)
					  TotalTimeout=1,		// Total timeout (max.timeout)
					  CharcterTime=0.0001,	// Timeout of one character
					  MaxSpace=0.5;			// Maximal space between chars

		public double GetTransmitTimeout(int send_charcters = 0) {
			// For example, 1 + 100 × 0.0001 = 1.01 s for 100 characters.
			return TransmitTimeout + send_charcters*CharcterTime;
		}

		public double GetStartTimeout(int send_charcters = 0) {
			return InitTimeout + send_charcters*CharcterTime;
		}
		public double GetTotalTimeout(int send_charcters = 0) {
			return TotalTimeout + send_charcters*CharcterTime;
		}

		/// <summary>
		/// Negative values become 0 and fractions of a millisecond are truncated, so 1.2345 s gives
		/// 1234 ms.
		/// </summary>
		public static int TimeoutToMs(double time) { return (int)(1000*Math.Max(time,0)); }
	}

}

namespace AppLib.Lib.Comm {

	public class Communication : ICommProvider, IConnectable, IDisposable {
		public const string DETAIL_LOG = "Detail";
		public static SortedSet<string> CommunicationLog = new SortedSet<string>();
		public static int CommunicationLog_Address = -1;
		public static readonly string[] DETAIL_LOG_ARRAY = new string[] { DETAIL_LOG };

		/// <summary>
		/// True when any of the provider's log names is in the static CommunicationLog set.
		/// </summary>
		public static bool CanLog(ICommProvider provider) {
			string[] names = provider.LogNames;
			foreach(string name in names)
			{
				if (CommunicationLog.Contains(name))
					return true;
			}
			return false;
		}

		public static bool CanLog(string[] names) {
			foreach (string name in names) {
				if (CommunicationLog.Contains(name))
					return true;
			}
			return false;
		}

		public ICommProvider Provider;

		/// <summary>
		/// Leftover of the last chunk the provider returned, with the read position used by
		/// ReceiveByte.
		/// </summary>
		private byte[] ReceiveBuffer = null;
		private int ReceiveBuffer_index = 0;
		public int LastTrasnmitBytes = 0;

		/// <summary>
		/// Used only when the provider cannot receive asynchronously.
		/// </summary>
		private bool ReceiveTask_Abort = false;
		private System.Threading.Tasks.Task<int> ReceiveTask = null;
		private ICommProvider_Delegates.AsyncReceiveDelegate ReceiveHandler = null;
		private Object ReceiveState = null;

		public Communication(ICommProvider provider) { Provider = provider; }
		public Communication(StringUtils.ConfigParams cfg) { init(cfg); }
		public Communication(string config) { init(StringUtils.DecodeConfigString(config)); }

		/// <summary>
		/// Finds the provider type from the configuration, creates it through its parameterless
		/// constructor and applies the parameters. If any step fails, Provider stays null, and most
		/// members then return null or false or do nothing.
		/// </summary>
		private void init(StringUtils.ConfigParams cfg) {
			Type etype = NetUtils.GetCommInterface(cfg);
			if (etype != null) {
				ICommProvider provider = System.Activator.CreateInstance(etype) as ICommProvider;
				if (provider != null) {
					string s = provider.ToString();	//just to force initialization
					if (provider.SetParameters(cfg))
						Provider = provider;
					else provider.Dispose();
				}
				else
					Log.Write(LogType.Error, "Communication.init() Neznámý provider {0}", etype.Name);
			}
			else Log.Write(LogType.Error, "Communication.init() Nenalezen provider, konf.řetězec:'{0}'", cfg);
		}

		public CommTimeout Timeouts { 
			get { 
				// Every provider call is serialized on the provider object. CommTcpClient locks on
				// itself, so both classes share the same monitor.
				if (Provider != null) { lock(Provider) { return Provider.Timeouts; } }
				else return null;
			} 
			set { 
				if (Provider != null) { lock(Provider) { Provider.Timeouts = value; } }
			} 
		}

		public ICommProvider Interface { get { return Provider; } }

		public bool IsConnected { 
			get { 
				if (Provider != null) { lock(Provider) { return Provider.IsConnected; } }
				else return false; 
			}
		}

		public bool Close() { 
			// The buffered bytes are dropped first. Stopping the polling task can then wait up to
			// 2 s.
			ReceiveBuffer_index = 0;
			ReceiveBuffer = null;
			if (Provider != null) Provider.Close();
			ReceiveTask_Stop();
			return true; 
		}

		public bool Connect() { 
			bool rslt = false; 
			if (Provider != null)  {
				lock(Provider) {
					ReceiveBuffer_index = 0;
					ReceiveBuffer = null;
					rslt = Provider.Connect();
					if (ReceiveTask != null) {
						lock (ReceiveTask) {
							// Wakes a polling task that is waiting for a connection, so it does
							// not sleep out the rest of its one-second wait.
							System.Threading.Monitor.Pulse(ReceiveTask);
						}
					} 
				}
			}
			return rslt;
		}

		public string[] LogNames {
			get { 
				if ( Provider != null )
					return Provider.LogNames.Join(GetType().Name);
				else return new string[] { GetType().Name }; 
			}
		}
		public bool Disconnect() { 
			if (Provider != null) {
				lock(Provider) {
					return Provider.Disconnect();
				}
			}
			else return false; 
		}

		/// <summary>
		/// After this, Provider is null, so later calls fall back to their null results.
		/// </summary>
		public void Dispose() { 
			ReceiveBuffer_index = 0;
			ReceiveBuffer = null;
			if (Provider != null) {
				Provider.Dispose();
				Provider = null;
			}
			ReceiveTask_Stop();
		}

		public void Purge(PurgMode mode)
		{
			if (Provider != null) {
				lock(Provider) {
					Provider.Purge(mode);
					if ((mode & PurgMode.Transmit) != 0)
						LastTrasnmitBytes = 0;
					// A Transmit flag resets LastTrasnmitBytes; either receive flag drops the
					// buffered leftover.
					if ((mode & (PurgMode.Receive | PurgMode.ReceiveBuffer)) != 0) {
						ReceiveBuffer_index = 0;
						ReceiveBuffer = null;
					}
				}
			}
		}

		private const string ReadInAsyncReceiveStr = "Pokus volat funkci Read ve chvíli kdy je povolen asynchronni příjem";

		public byte[] Receive(double timeout) { 
			// Refused while the polling task exists, because the task would take the same data.
			if (ReceiveTask != null)
				throw new System.InvalidOperationException(ReadInAsyncReceiveStr);
			// Leftover bytes come first. If ReceiveByte has used 2 of a 5-byte chunk, the
			// remaining 3 are returned and the buffer is cleared.
			if (ReceiveBuffer != null && ReceiveBuffer_index < ReceiveBuffer.Length) {
				var rslt = ReceiveBuffer.SubArray(ReceiveBuffer_index);
				ReceiveBuffer = null;
				return rslt;
			}

			if (Provider != null) { lock(Provider) { return Provider.Receive(timeout); } }
			else return null; 
		}

		/// <summary>
		/// Returns the next byte (0–255), or -1 when nothing arrived or there is no provider. For a
		/// chunk {0x10, 0x20}, the first call returns 0x10 and leaves index 1. The next call
		/// returns 0x20. The third finds the chunk used up and fetches a new one.
		/// </summary>
		public int ReceiveByte (double timeout) {
			if (ReceiveTask != null)
				throw new System.InvalidOperationException(ReadInAsyncReceiveStr);
			
			if (ReceiveBuffer != null) {
				if (ReceiveBuffer_index < ReceiveBuffer.Length) {
					return ReceiveBuffer[ReceiveBuffer_index++];
				}
				else {
					ReceiveBuffer = null;
					ReceiveBuffer_index = 0;
				}
			}

			if (Provider != null) {
				lock(Provider) { 
					try {
						ReceiveBuffer = Provider.Receive(timeout); 
						if (ReceiveBuffer != null && ReceiveBuffer.Length > 0) {
							ReceiveBuffer_index = 1;
							return ReceiveBuffer[0];
						}
					}
					catch (TimeoutException e) { Log.Write(e); }
				}
			}

			return -1;
		}

		/// <summary>
		/// Counts only buffered leftover bytes, not bytes still waiting in the provider. For a
		/// 5-byte chunk at index 2 it gives 3.
		/// </summary>
		public int Ready { get { return !IsConnected || ReceiveBuffer == null || ReceiveBuffer.Length <= ReceiveBuffer_index ? 0 : ReceiveBuffer.Length - ReceiveBuffer_index; } }

		public bool SetParameters(StringUtils.ConfigParams cfg_par) { if (Provider != null) { lock(Provider) { return Provider.SetParameters(cfg_par); } } 
			else return false; }

		public void Transmit(byte[] buffer, int size, double timeout) {
			if (Provider != null) { 
				lock(Provider) {
					Provider.Transmit(buffer,size, timeout); 
					LastTrasnmitBytes = size; 
				} 
			} 
		}

		public void Transmit(byte[] buffer) {
			CommTimeout tmo = Timeouts;
			if (tmo != null)
				Transmit(buffer, buffer.Length, tmo.TransmitTimeout + tmo.CharcterTime * buffer.Length);
		}

		/// <summary>
		/// Always true, because the class can fall back on its own polling task.
		/// </summary>
		public bool AsyncReceiveSupport { get { return true; }}

		public bool AsyncReceive {
			get { return Provider != null && Provider.AsyncReceiveSupport ? Provider.AsyncReceive : ReceiveTask != null; }
			set {
				if (Provider != null && Provider.AsyncReceiveSupport) {
					Provider.AsyncReceive = value;
				}
				else {
					// Cleared so that a task started after an earlier stop does not exit
					// immediately.
					ReceiveTask_Abort = false;
					if (value) {
						if (ReceiveTask == null) {
							ReceiveTask = new System.Threading.Tasks.Task<int>(ReceiveTask_Run, System.Threading.Tasks.TaskCreationOptions.LongRunning);
							ReceiveTask.Start();
						}
					}
					else {
						ReceiveTask_Stop();
					}
				}
			}
		}

		/// <summary>
		/// The handler goes to whichever side does the receiving, based on provider support when
		/// this is called.
		/// </summary>
		public void SetAsyncReceiveHandler(ICommProvider_Delegates.AsyncReceiveDelegate handler, Object state) {
			if (Provider != null && Provider.AsyncReceiveSupport)
				Provider.SetAsyncReceiveHandler(handler, state);
			else {
				ReceiveHandler = handler;
				ReceiveState = state;
			}
		}

		/// <summary>
		/// Waits for a connection, then polls the provider with TotalTimeout (2 s if there are no
		/// timeouts) and passes each non-empty chunk to the handler until aborted.
		/// </summary>
		private int ReceiveTask_Run() {
			while (!ReceiveTask_Abort) {
				// Waits in one-second slices on the task's monitor; Connect and ReceiveTask_Stop
				// wake it early.
				while (!IsConnected && !ReceiveTask_Abort) {
					lock (ReceiveTask) { System.Threading.Monitor.Wait(ReceiveTask, 1000); }
				}

				try
				{
					while (IsConnected && !ReceiveTask_Abort) {
						var pprovider = Provider;
						if (pprovider != null) {
							// With no timeouts configured, each poll waits 2 s; a receive
							// exception ends the inner loop, and the task waits a second before
							// polling again.
							var rto = 2.0;
							var tmo = pprovider.Timeouts;
							if (tmo != null)
								rto = tmo.TotalTimeout;
							byte[] response = pprovider.Receive(rto);
							if (response != null && response.Length > 0) {
								if (ReceiveHandler != null)
									ReceiveHandler(response, response.Length, ReceiveState);
							}
						}
					}
				}
				catch (Exception exc) {
					// A failing provider is logged and polled again only after a pause.
					Log.Write(exc);
					lock (ReceiveTask) { System.Threading.Monitor.Wait(ReceiveTask, 1000); }
				}

			}
			return 0;
		}
		/// <summary>
		/// Sets the abort flag and wakes the task, then waits up to 2 s. A poll in progress sees
		/// the flag only after its Receive returns. The reference is cleared even if the task has
		/// not finished, and a warning is logged.
		/// </summary>
		private void ReceiveTask_Stop() {
			if (ReceiveTask != null) {
				ReceiveTask_Abort = true;
				lock (ReceiveTask) {
					System.Threading.Monitor.Pulse(ReceiveTask);
				}
				if (!ReceiveTask.Wait(2000)) {
					Log.Write(LogType.Warning, "Communication.ReceiveTask_Stop() Chyba při ukončocání úlohy");
				}
				ReceiveTask = null;
			}
		}
	}
}
