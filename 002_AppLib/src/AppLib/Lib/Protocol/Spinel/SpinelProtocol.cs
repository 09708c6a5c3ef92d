using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

using UtilsLib;

using AppLib.Lib.Comm;

namespace AppLib.Lib.Protocol.Spinel {

	//!
	//! SPINELプロトコルクラス
	//!
	public class SpinelProtocol : IDisposable {
		private const byte PrefixByte = (byte)'*';					//!< パケットの先頭バイト
		private const byte FormatByte = (byte)'a';					//!< フォーマットバイト: バイナリ形式
		private const byte FormatAsciiByte = (byte)'B';				//!< フォーマットバイト: ASCII形式
		private const byte TerminatorByte = 0x0D;					//!< terminator byte (CR)
																	// -------- アドレス定数
		public const byte Address_Broadcast = 0xFF;                 //!< ブロードキャストアドレス
		public const byte Address_Universal = 0xFE;					//!< ユニバーサルアドレス
		//!< パケット内の位置定数
		public const int PrefixPosition = 0;                        //!< パケットプレフィックス位置
		public const int FormatPosition = 1;                        //!< パケットのフォーマットフィールド位置
		public const int SizePosition = 2;                          //!< パケットのサイズフィールド位置
		public const int AddressPosition = 4;                       //!< パケットのアドレス位置
		public const int SigPosition = 5;                           //!< パケットのシグニチャフィールド位置
		public const int InstPosition = 6;                          //!< パケットのインストラクションフィールド位置
		public const int AckPosition = 6;                           //!< パケットのアクノレッジフィールド位置
		public const int DataPosition = 7;                          //!< パケットのデータフィールド位置
		public const int TailSize = 2;                              //!< パケットの最後に付加するフィールドの長さ

		//!< パケットの応答コードの定義 (ACK_NO_RESPONSE は独自の値)
		public const int ACK_NO_RESPONSE = -1;                      //!< 応答無し
		public const int ACK_OK = 0;                                //!< 正常応答
		public const int ACK_ERROR = 1;                             //!< エラー応答
		public const int ACK_INVALID_INST = 2;                      //!< 無効なインストラクション
		public const int ACK_INVALID_DATA = 3;                      //!< 無効なデータ
		public const int ACK_ACCESS_DENIED = 4;                     //!< アクセス拒否
		public const int ACK_DEVICE_FAILURE = 5;                    //!< デバイス障害
		public const int ACK_NO_DATA = 6;                           //!< データ無し
		public const int ACK_RESPONSE_LIMIT = 8;                    //!< レスポンス数オーバー
		public const int ACK_AUTO_TX_DATA = 12;                     //!< 自動送信応答 (送信間隔指定経過)
		public const int ACK_AUTO_TX_INPUT_CHNG = 13;               //!< 自動送信応答 (入力変化)
		public const int ACK_AUTO_TX_MEASURE = 14;                  //!< 自動送信応答 (計測完了通知)
		public const int ACK_AUTO_TX_OTHER = 15;                    //!< 自動送信応答 (タイマ関係以外)

		private readonly string[] logNames = new string[] { "SpinelProtocol" };		// ログ名称配列

		public Communication Communication { get; set; }					//!< 通信クラス

		public ICommProvider CommProvider => Communication;					//!< 通信クラス
		
		private ByteBuffer RecBuffer = new ByteBuffer();					// 受信バッファ
		private int RecLength = 0;											// 受信するパケットの長さ
		private bool commLog = false;										// 通信ログ記録可否
		private bool commDetailLog = false;									// 通信ログ記録可否
		private int logAddress = -1;										// 記録するアドレス(-1で全アドレスを記録)
		private int repeatCount = 2;										// 応答が得られない時の送信回数

		public int RepeatCount {											//!< 応答が得られない時の送信回数
			get { return repeatCount; }
			set { repeatCount = value; }
		}

		private static int Sig = 1;											//!< パケットのシグニチャフィールドに書き込む値

		private Stopwatch AsyncStopwatch = null;							// 非同期受信アクセス停滞判定用

		//!< コールバック形式: 非同期受信の時に受信データを送るためのハンドラー
		public delegate void AsynchronousPacketHandler(ByteBuffer buffer, object state);
		private AsynchronousPacketHandler AsynchronousPacketEvent;			// 非同期受信のハンドラー
		private object AsynchronousPacketState;								// 非同期受信を設定した時に与えられた状態情報
		private Queue<byte[]> ResponseQueue = null;							// 受信データのキュー

		//! SpinelProtocol のコンストラクタ
		//! \param	cfg	通信パラメータ
		public SpinelProtocol(StringUtils.ConfigParams cfg) {
			if (cfg.ContainsKey(NetUtils.cfgProvider)) {
				Communication = new Communication(cfg);
			}
			init();
		}

		//! SpinelProtocol のコンストラクタ
		//! \param	cfg_str	通信パラメータ
		public SpinelProtocol(string cfg_str) : this(StringUtils.ConfigParams.Create(cfg_str)) { }

		//! SpinelProtocol のコンストラクタ
		//! \param	provider	通信クラス
		public SpinelProtocol(ICommProvider provider) {
			Communication = new Communication(provider);
			init();
		}

		// 初期化
		private void init() {
			commLog = Communication.CanLog(logNames);							// 通信ログ採取可否の確認
			commDetailLog = commLog &&
				Communication.CanLog(Communication.DETAIL_LOG_ARRAY);          // 通信ログ採取可否の確認
			logAddress = Communication.CommunicationLog_Address;                // 記録するデバイスアドレス
		}

		// Spinelメッセージの応答コードを文字列にして返す
		//! Spinelメッセージの応答コードを文字列にして返す
		//! \param	code	Spinelメッセージの応答コード
		//! \return	応答コードの文字列
		public static string ResponseCodeToText(int code) {
			switch (code) {
			case ACK_OK: return WpfLib.Lib.LStr("ACK_OK");
			case ACK_NO_RESPONSE: return WpfLib.Lib.LStr("ACK_NO_RESPONSE");
			case ACK_ERROR: return WpfLib.Lib.LStr("ACK_ERROR");
			case ACK_INVALID_DATA: return WpfLib.Lib.LStr("ACK_INVALID_DATA");
			case ACK_INVALID_INST: return WpfLib.Lib.LStr("ACK_INVALID_INST");
			case ACK_ACCESS_DENIED: return WpfLib.Lib.LStr("ACK_ACCESS_DENIED");
			case ACK_DEVICE_FAILURE: return WpfLib.Lib.LStr("ACK_DEVICE_FAILURE");
			case ACK_NO_DATA: return WpfLib.Lib.LStr("ACK_NO_DATA");
			case ACK_AUTO_TX_DATA: return WpfLib.Lib.LStr("ACK_AUTO_TX_DATA");
			case ACK_AUTO_TX_INPUT_CHNG: return WpfLib.Lib.LStr("ACK_AUTO_TX_INPUT_CHNG");
			case ACK_AUTO_TX_MEASURE: return WpfLib.Lib.LStr("ACK_AUTO_TX_MEASURE");
			case ACK_AUTO_TX_OTHER: return WpfLib.Lib.LStr("ACK_AUTO_TX_OTHER");
			default: return WpfLib.Lib.LStr("ACK_") + code.ToString();
			}
		}

		//! パケット内のデータ部分を ByteBuffer で取得する
		//! \param packet パケット
		//! \return データ部のByteBuffer
		public static ByteBuffer GetPacketData(byte[] packet) {
			// Strips the 7 header bytes and the 2 tail bytes. A null packet yields an empty
			// buffer.
			if (packet != null) return new ByteBuffer(packet, DataPosition, packet.Length - DataPosition - TailSize);
			else return new ByteBuffer();
		}

		//! パケットのチェックサム計算
		//! \param	packet 計算を行うパケット
		//! \return	計算結果
		public static byte GetChecksum(byte[] packet) {             // パケットのチェックサム計算
			// The checksum starts at 0xFF and subtracts every byte before the two tail bytes,
			// wrapping modulo 256. For example, a prefix of 0x2A then 0x61 gives 0xFF - 0x8B =
			// 0x74. The checksum slot itself is excluded, so a stale value there does not change
			// the result.
			byte ck = 0xFF;
			for (int i = packet.Length - TailSize, j = 0; j < i; j++)
				ck -= packet[j];
			return ck;
		}

		//! パケットのチェックサム計算 (受信パケット専用)
		//! \param	packet 計算を行うパケット
		//! \return	計算結果
		public static byte GetChecksum(ByteBuffer packet) {
			byte ck = 0xFF;
			for (int i = packet.Count - TailSize, j = 0; j < i; j++)
				ck -= packet[j];
			return ck;
		}

		//! パケットのチェックサムを設定する
		//! \param	packet チェクサムを設定するパケット
		public static void SetChecksum(byte[] packet) {             // パケットにチェックサムを設定する
			// The checksum goes in the second-to-last byte. The last byte is the terminator.
			packet[packet.Length - TailSize] = GetChecksum(packet);
		}

		//! パケットのチェックサムを判定する
		//! \param	packet チェックサムを判定するパケット
		//! \return	判定結果 (0以外は不良)
		public static byte TestChecksum(byte[] packet) {            // パケットのチェックサム不一致をテスト
			// A packet shorter than 4 bytes always reports a mismatch (0xFF). Zero means the
			// stored and computed checksums agree.
			if (packet.Length < 4)
				return 0xFF;
			else
				return (byte)(packet[packet.Length - TailSize] ^ GetChecksum(packet));
		}

		//! パケットのチェックサムを判定する (受信パケット専用)
		//! \param	packet チェックサムを判定するパケット
		//! \return	判定結果 (0以外は不良)
		public static byte TestChecksum(ByteBuffer packet) {
			if (packet.Count < 4)
				return 0xFF;
			else
				return (byte)(packet[packet.Count - TailSize] ^ GetChecksum(packet));
		}

		//! SPINELプロトコル形式のパケットを作る
		//! \param	addr	相手先アドレス
		//! \param	sig		シグニチャ
		//! \param	inst	インストラクション
		//! \param	data	データ部のデータ
		//! \return	作成したパケットのバイト配列
		public static byte[] MakePacket(int adr, int sig, int inst, byte[] data = null) {
			int length = data == null ? 0 : data.Length;
			// The 9 fixed bytes are prefix, format, two size bytes, address, sig, inst, checksum
			// and terminator.
			byte[] packet = new byte[9 + length];

			packet[0] = PrefixByte;
			packet[1] = FormatByte;
			// The size field is big-endian and counts everything after itself: address, sig, inst,
			// data, checksum and terminator. For example, 3 data bytes give size 8 (0x00 0x08) and
			// a 12-byte packet.
			packet[2] = (byte)((5 + length) >> 8);
			packet[3] = (byte)(5 + length);
			packet[4] = (byte)adr;
			packet[5] = (byte)sig;
			packet[6] = (byte)inst;
			if (length > 0) Array.Copy(data, 0, packet, 7, data.Length);
			// The terminator is the same 0x0D byte that ends an ASCII packet.
			// ReceiveAndCheckPacket rejects replies whose last byte differs.
			packet[packet.Length - 1] = TerminatorByte;
			SetChecksum(packet);
			return packet;
		}

		//! リソース解放処理
		public void Dispose() {
			if (Communication != null) {
				Communication.Dispose();
				Communication = null;
			}
		}

		//! プロトコルの送信ログ記録
		//! \param	data	送信データ
		void log(byte[] data) {
			if (commLog || (data.Length >= 5 && logAddress == data[4])) {
				Log.Write(LogType.CommunicationSend, StringUtils.ToHexadecimalString(data, ' ', 256));
			}
		}

		//! コミュニケーションに指定して、パケットを送信する
		//! \param	comm	コミュニケーション
		//! \param	packet	送信パケット
		public void SendPacket(Communication comm, byte[] packet) {
			log(packet);
			comm.Transmit(packet);
		}

		//! パケットを送信する
		//! \param	packet	送信パケット
		public void SendPacket(byte[] packet) {                     // パケットを送る
			log(packet);
			Communication.Transmit(packet);
		}

		//
		//! スレーブとしてのレスポンス送信
		//! \param	addr	送信パケットのアドレス
		//! \param	msg_sig	送信パケットに設定するシグニチャ
		//! \param	inst	送信パケットに設定するインストラクション
		//! \param	data	送信パケットのデータ部分
		public void SendResponse(int addr, int msg_sig, int inst, byte[] data) {    // 自分からのレポート送信
			byte[] final_packet = MakePacket(addr, msg_sig, inst, data);
			log(final_packet);
			Communication.Transmit(final_packet);
		}

		//! 受信イベント処理
		//! \param	input	受信データ
		//! \return	受信パケットのByteBuffer。受信完了で無い時は null。
		public ByteBuffer ReceiveEvent(byte input) {
			ByteBuffer final_packet = null;
			if (commDetailLog) Log.Write(LogType.Detail, "ReceiveEvent: " + input.ToString("X2") + " " + RecBuffer.Count);
			// ASCII形式の場合は \r (0x0D) が来るまで受け取り
			if (RecBuffer.Count >= 2 && (RecBuffer[1] == FormatAsciiByte)) {
				RecBuffer.Write(input);
				if (input == TerminatorByte)
					final_packet = RecBuffer;
			}
			// Binary形式の場合は先頭＋パケットに記録された長さまで受信
			else {
				switch (RecBuffer.Count) {
				case 0:
					if (input == PrefixByte) RecBuffer.Write(input);
					break;
				case 1:
					if (input == FormatByte || input == FormatAsciiByte) RecBuffer.Write(input);
					else RecBuffer.Clear();
					break;
				case 2:
					RecBuffer.Write(input);
					break;
				case 3:
					RecBuffer.Write(input);
					// The total length is the 4 bytes up to and including the size field, plus the
					// size value. For example, size 8 gives 12 bytes.
					RecLength = 4 + ((RecBuffer[2] << 8) + RecBuffer[3]);
					break;
				default:
					RecBuffer.Write(input);
					if (RecBuffer.Count >= RecLength)
						final_packet = RecBuffer;
					break;
				}
			}
			if (commDetailLog && final_packet!=null)
				Log.Write(LogType.Detail, "ReceiveEvent: result=" + final_packet);
			return final_packet;
		}

		//! プロトコルの受信処理(同期)
		//! \param	comm	コムポートクラス
		//! \return	受信パケットのByteBuffer if error occur then return null
		private ByteBuffer ReceivePacket(Communication comm) {
			ByteBuffer packet = null;

			// In async mode the bytes are parsed by AsyncReceiveHandler, which queues replies and
			// pulses this monitor. The queue is checked under the lock first, so a reply that
			// arrived before the wait is not missed.
			if (AsyncReceive) {
				lock (ResponseQueue) {
					if (ResponseQueue.Count > 0) {
						packet = new ByteBuffer(ResponseQueue.Dequeue(), true);
					}
					else {
						var tc = comm.Timeouts;
						// Waits only once. A pulse for an unrelated reply ends the wait early and
						// may return that reply.
						Monitor.Wait(ResponseQueue, CommTimeout.TimeoutToMs(tc.TotalTimeout));
						if (ResponseQueue.Count > 0) {
							packet = new ByteBuffer(ResponseQueue.Dequeue(), true);
						}
					}
				}
			}
			else {
				var tc = comm.Timeouts;
				RecBuffer.Clear();
				int TotalTimeout = CommTimeout.TimeoutToMs(tc.TotalTimeout);
				Stopwatch stopwatch = new Stopwatch();
				stopwatch.Start();
				// Keeps reading past the total timeout while bytes are still pending, so a packet
				// already arriving is completed.
				while (packet == null && (comm.Ready > 0 || stopwatch.ElapsedMilliseconds < TotalTimeout)) {
					// The first byte gets the start timeout. Later bytes only get the inter-byte
					// gap, so a stalled packet gives up quickly.
					double timeoutms = (RecBuffer.Count == 0) ? tc.GetStartTimeout(0) : tc.MaxSpace;
					if (!comm.IsConnected) {
						break;
					}
					int n = comm.ReceiveByte(timeoutms);
					if (n >= 0) packet = ReceiveEvent((byte)n);
				}
			}
			if (commDetailLog && packet!=null)
				Log.Write(LogType.Detail, "ReceivePacket: result=" + packet);
			return packet;
		}

		//! プロトコルの受信処理(同期)
		//! \return	受信パケットのByteBuffer if error occur then return null
		ByteBuffer ReceivePacket() { return ReceivePacket(Communication); }

		//! スレーブ向け受信処理。自分への要求でなければ null を返す
		//! \param addr 自分のアドレス。0 以下の時はアドレスをチェックしない。
		//! \return	受信パケットのByteBuffer。受信完了でない時は null 。
		public ByteBuffer ReceivePacketSlave(int addr) {
			ByteBuffer final_packet = null;
			var ret = ReceivePacket(Communication);
			if (ret != null && ret.Count >= DataPosition) {
				if (ret[FormatPosition] == FormatByte && TestChecksum(ret) == 0) {
					// A packet is accepted when addr is 0 or below, when the address matches, or
					// when the packet is sent to the universal or broadcast address.
					if (!((addr > 0 && addr != ret[AddressPosition] && ret[AddressPosition] != Address_Universal)) ||
						ret[AddressPosition] == Address_Broadcast) { // アドレスチェック
						final_packet = ret;
					}
				}
			}
			return final_packet;
		}

		//! 応答を受信した時、アドレスやSigのチェックを行う
		//! \param	addr	送信相手のアドレス。負の値または 0xFE 以上の時はアドレスチェックを行わない
		//! \param	sig		送信パケットに設定したSig 。負の値の時はSigチェックを行わない
		private ByteBuffer ReceiveAndCheckPacket(int addr, int sig) {
			bool need_restart;
			int sig_err_cnt = 0;

			ByteBuffer final_packet = null;					// 最終受信パケットへの参照
			do {
				need_restart = false;
				ByteBuffer packet = ReceivePacket(Communication);           // パケット読み込み
				if (packet != null && packet.Count >= DataPosition) {

					if (packet[FormatPosition] == FormatByte && TestChecksum(packet) == 0) {
						bool packet_ok = true;
						// Only addresses 0 to 0xFD are compared. The universal and broadcast
						// addresses accept a reply from any device.
						if (addr >= 0 && addr < 0xfe && addr != packet[AddressPosition])
							packet_ok = false;

						if (sig >= 0 && sig != packet[SigPosition]) {			// シグニチャチェック
							packet_ok = false;
							// A wrong sig is usually a late reply to an earlier attempt. Reading
							// again without resending allows at most 5 reads in total.
							if (++sig_err_cnt < 5) need_restart = true;         // リトライ5回まで
						}

						if (packet[packet.Count - 1] != TerminatorByte)     // 終端チェック
							packet_ok = false;
 
						if (packet_ok) {                                        // OK のパケットを入力
							final_packet = packet;
							if (commLog || packet[AddressPosition]==logAddress)
								Log.Write(LogType.Detail, packet.ToString());
						}
						else final_packet = null;
					}
				}
			} while (need_restart);
			return final_packet;
		}

		//! 非同期受信処理設定
		//! \param	handler	受信ハンドラー
		//! \param	state	受信ハンドラーに受け渡すオブジェクト
		public void SetAsynchronousHandler(AsynchronousPacketHandler handler, object state) {
			AsynchronousPacketEvent = handler;
			AsynchronousPacketState = state;
		}

		//! プロトコルの受信処理（非同期受信モード）
		//! \note	受信した SPINELパケットをハンドラーに送る場合は、内容を参照するためには buffer の参照を維持する
		public bool AsyncReceive {
			get {
				return CommProvider != null && CommProvider.AsyncReceive;
			}
			set {
				if (CommProvider != null) {
					if (value) {                            // 非同期受信開始
						if (ResponseQueue == null)
							ResponseQueue = new Queue<byte[]>(8);
						else
							ResponseQueue.Clear();
						// A packet left by a blocking exchange must not prefix the first async one.
						RecBuffer.Clear();
						if (AsyncStopwatch == null) {
							AsyncStopwatch = new Stopwatch();
						}
						// The handler is registered before async mode is enabled, so the first
						// incoming bytes already have somewhere to go.
						CommProvider.SetAsyncReceiveHandler(AsyncReceiveHandler, this);
						CommProvider.AsyncReceive = value;
					}
					else {                                  // 非同期受信終了
						// Async mode is turned off before the queue is cleared, so no new reply is
						// enqueued after the clear.
						if (CommProvider.AsyncReceive) CommProvider.AsyncReceive = false;
						if (ResponseQueue != null) ResponseQueue.Clear();
						if (AsyncStopwatch != null) AsyncStopwatch.Stop();
						CommProvider.SetAsyncReceiveHandler(null, null);
					}
				}
			}
		}

		//! 受信イベントの非同期受信モード処理
		//! \param	buffer	受信バッファ
		//! \param	count	受信データ数
		//! \param	state	受信ハンドラーに受け渡すオブジェクト
		void AsyncReceiveHandler(byte[] buffer, int count, object state) {
			if (commDetailLog) Log.Write(LogType.Detail, "AsyncReceiveHandler: " + StringUtils.ToHexadecimalString(buffer, ' ', count));
			if (buffer == null || count == 0) {
				AsynchronousPacketEvent?.Invoke(null, state);
			}
			else {
				// 残データの確認
				if (RecBuffer.Count > 0) {
					double ms = 1;
					CommTimeout timeout = CommProvider?.Timeouts;
					if (timeout != null) ms = timeout.TotalTimeout;
					if (AsyncStopwatch.ElapsedMilliseconds > CommTimeout.TimeoutToMs(ms)) {
						RecBuffer.Clear();
						AsyncStopwatch.Reset();
					}
				}
				// バッファ受信
				for (int pos = 0; pos < count; pos++) {
					ByteBuffer packet = ReceiveEvent(buffer[pos]);
					if (packet != null) {                               // 受信パケット
						// 送信命令に対する応答
						byte[] final_packet = packet.ToArray();
						// Instruction codes up to 8 are replies to our own commands and go to the
						// waiting sender. Higher codes, such as the 12 to 15 auto-transmit codes,
						// go to the asynchronous handler. ASCII packets, which carry no
						// instruction byte, are always queued.
						if (final_packet.Length <= InstPosition || final_packet[FormatPosition] == FormatAsciiByte || final_packet[InstPosition] <= ACK_RESPONSE_LIMIT) {
							lock (ResponseQueue) {
								ResponseQueue.Enqueue(final_packet);
								Monitor.Pulse(ResponseQueue);
							}
						}
						// 自動応答（スレーブからの送信）に対する応答
						else {
							if (AsynchronousPacketEvent != null) {
								if (packet != null && packet.Count >= DataPosition) {       // (Prefix + Fmt + size[2] + Adr) + (Sig + Inst)
									if (packet[FormatPosition] == FormatByte && TestChecksum(packet) == 0) {
										if (commLog || packet[AddressPosition] == logAddress)
											Log.Write(LogType.Detail, "Async Message: " + packet.ToString());
										// The handler gets a clone because RecBuffer is cleared
										// right after this call.
										AsynchronousPacketEvent((ByteBuffer)packet.Clone(), state); // ハンドラー呼び出し
									}
								}
							}
						}
						RecBuffer.Clear();
						AsyncStopwatch.Reset();
					}
					else {
						if (RecBuffer.Count == 1)
							if (!AsyncStopwatch.IsRunning)
								AsyncStopwatch.Start();
					}
				}
			}
		}

		//! SPINEL プロトコルのマスター送受信
		//! \param	addr	アクセス先アドレス
		//! \param	inst	送信命令
		//! \param	data	送信データ
		//! \param	response	応答メッセージ
		//! \return	応答コードまたはエラーコード
		public int MasterSendAndReceive(int addr, byte inst, byte[] data, out byte[] response, int repeat_count = -1) {
			int ack = -1;
			// Serialises each send-and-reply exchange on this instance so replies cannot be taken
			// by another caller.
			lock (this) {
				if (repeat_count < 0) repeat_count = repeatCount;            // 反復回数指定
				do {
					response = null;
					// Sig is static, so consecutive values are shared by all instances. The value
					// is masked to 0 to 255 to fit the sig byte and wraps around.
					int sig = (0xFF & System.Threading.Interlocked.Increment(ref Sig)); // シグネチャの計算
					byte[] packet = MakePacket(addr, sig, inst, data);      // 送信メッセージ作成

					// 送信
					SendPacket(packet);

					// アドレスが BROADCAST の時はノーアクノレッジメント
					if (addr == Address_Broadcast) break;

					// 応答を受信
					ByteBuffer final_packet = ReceiveAndCheckPacket(addr, sig); // 受信開始
					if (final_packet != null) {
						response = final_packet.ToArray();
						ack = final_packet[InstPosition];
						break;
					}
				} while (repeat_count-- > 1);						// 反復回数の処理
			}
			return ack;
		}

		public int MasterSendAndReceive(int addr,string command,out string response,int repeat_count=-1) {
			int ack = -1;
			lock (this) {
				if (repeat_count < 0) repeat_count = repeatCount;		// 反復回数指定
				do {
					response = null;

					// The ASCII form uses 37 and 36 in place of 0xFF and 0xFE. After mapping, a
					// caller passing 37 directly is also treated as broadcast.
					if (addr == Address_Broadcast) addr = 37;			// ブロードキャスト
					else if (addr == Address_Universal) addr = 36;		// ユニバーサル
					// The frame is "*B", the address as one character, the command, then a
					// carriage return.
					SendPacket(Encoding.ASCII.GetBytes(string.Format("*B{0}{1}\r", (char)addr, command)));

					// アドレスが BROADCAST の時はノーアクノレッジメント
					if (addr == 37) break;

					// 応答を受信
					ByteBuffer final_packet = ReceivePacket();
					if (final_packet != null && final_packet.Count >= 4 && final_packet[1] == FormatAsciiByte) {
						char cc = (char)final_packet[3];
						// The fourth byte, after "*", "B" and the address, must be a digit and
						// becomes the ack code. Any other reply is retried.
						if (Char.IsDigit(cc)) {							// 応答の先頭は数値
							ack = cc - '0';						// ACK
							// The response text starts at index 2, the address character.
							response = final_packet.Get_String(2, final_packet.Count, Encoding.ASCII);
							break;
						}
					}

				} while (repeat_count-- > 1);							// 反復回数の処理
			}
			return ack;
		}
    }
}
