/*
 * Converts Modbus requests to Modbus ASCII frames and reads the replies back. It also holds the
 * address ranges that map flat addresses onto the four Modbus tables. The base class builds each
 * binary request. MakePacket turns it into ':' followed by two uppercase hex characters per byte,
 * an LRC and CR LF, and Transmit sends that frame. Receive reads characters one at a time back
 * into bytes. ModbusAddressConfig is a value type kept by the base class, and its DecodeTable
 * picks the table and the table-relative address.
 */
using System.IO.Ports;

using UtilsLib;
using WpfLib;
using AppLib.Lib;
using AppLib.Lib.Comm;

namespace AppLib.Lib.Protocol.Modbus {
	/// <summary>
	/// Each Offset/Max pair is an inclusive range of flat addresses, and DecodeTable subtracts the
	/// Offset to get the 0-based address sent on the wire.
	/// </summary>
	public struct ModbusAddressConfig {

		public int CoilStatusOffset;				// Coil Status開始アドレス オフセット
		public int CoilStatusMax;					// Coil Status最終アドレス

		public int InputStatusOffset;				// Input Status開始アドレス オフセット
		public int InputStatusMax;					// Input Status最終アドレス

		public int InputRegisterOffset;				// Input Register開始アドレス オフセット
		public int InputRegisterMax;                // Input Register最終アドレス

		public int HoldingRegisterOffset;			// Holding Register開始アドレス オフセット
		public int HoldingRegisterMax;				// Holding Register最終アドレス

		/// <summary>
		/// Fills this value and returns a copy of it. With first_register 1, 0x270E (9998) is added
		/// to each start, giving coils 1..9999, input status 10001..19999, input registers
		/// 30001..39999 and holding registers 40001..49999.
		/// </summary>
		public ModbusAddressConfig FiveDigitsAddreses(int first_register=1) {
			CoilStatusOffset = first_register;
			CoilStatusMax = first_register + 0x270E;

			InputStatusOffset = first_register + 0x2710;
			InputStatusMax = InputStatusOffset + 0x270E;

			InputRegisterOffset = first_register + 0x7530;
			InputRegisterMax = InputRegisterOffset + 0x270E;

			HoldingRegisterOffset = first_register + 0x9c40;
			HoldingRegisterMax = HoldingRegisterOffset + 0x270E;
			return this;
		}

		public static ModbusAddressConfig Create_FiveDigitsAddress(int first_register=1) {
			ModbusAddressConfig mac = new ModbusAddressConfig();
			return mac.FiveDigitsAddreses(first_register);
		}

		/// <summary>
		/// With first_register 1 the ranges are coils 1..65536, input status 100001..165536, input
		/// registers 300001..365536 and holding registers 400001..465536.
		/// </summary>
		public ModbusAddressConfig SixDigitsAddreses(int first_register = 1) {
			CoilStatusOffset = first_register;
			CoilStatusMax = first_register + 0xffff;

			InputStatusOffset = first_register + 0x186A0;
			InputStatusMax = InputStatusOffset + 0xffff;

			InputRegisterOffset = first_register + 0x493e0;
			InputRegisterMax = InputRegisterOffset + 0xffff;

			HoldingRegisterOffset = first_register + 0x61a80;
			HoldingRegisterMax = HoldingRegisterOffset + 0xffff;
			return this;
		}

		public static ModbusAddressConfig Create_SixDigitsAddress(int first_register = 1) {
			ModbusAddressConfig mac = new ModbusAddressConfig();
			return mac.SixDigitsAddreses(first_register);
		}

		//! 指定されたアドレスがどのテーブルかを判定する
		//! \param	address	テーブル内のアドレス
		//! \param	table_address	テーブルごとのアドレス
		//! \return	テーブル番号
		public ModbusMasterProtocol.TableType DecodeTable(int address, out int table_address) {
			// Ranges are tested in the order coils, holding registers, input status, input
			// registers, and the first match wins. With no match the result is InvalidTable and
			// table_address keeps the raw address. Example with the five-digit layout: 40005 falls
			// in 40001..49999, so the result is AnalogOutputHoldingRegisters with table_address 4.
			var ret = ModbusMasterProtocol.TableType.InvalidTable;
			table_address = address;
			if (CoilStatusOffset <= address && address <= CoilStatusMax) {
				ret = ModbusMasterProtocol.TableType.DiscreteOutputCoils;
				table_address = address - CoilStatusOffset;
			}
			else if (HoldingRegisterOffset <= address && address <= HoldingRegisterMax) {
				ret = ModbusMasterProtocol.TableType.AnalogOutputHoldingRegisters;
				table_address = address - HoldingRegisterOffset;
			}
			else if (InputStatusOffset <= address && address <= InputStatusMax) {
				ret = ModbusMasterProtocol.TableType.DiscreteInputContacts;
				table_address = address - InputStatusOffset;
			}
			else if (InputRegisterOffset <= address && address <= InputRegisterMax) {
				ret = ModbusMasterProtocol.TableType.AnalogInputRegisters;
				table_address = address - InputRegisterOffset;
			}
			return ret;
		}
	}

	//! Modbus ASCII をマスターとして通信を行うクラス
	public class ModbusASCIIMasterProtocol : ModbusMasterProtocol {
		/// <summary>
		/// Inserts provider=SERIAL_PORT as the first entry when none was given, changing and
		/// returning the same param object.
		/// </summary>
		protected static StringUtils.ConfigParams DefaultConfig(StringUtils.ConfigParams param) {
			if (!param.ContainsKey("provider"))
				param.Insert(0,"provider", "SERIAL_PORT");
			return param;
		}
		/// <summary>
		/// Modbus ASCII マスタークラスをインスタンスします。
		/// </summary>
		public ModbusASCIIMasterProtocol(StringUtils.ConfigParams param , bool create_provider=true) : base(DefaultConfig(param), create_provider) { }

		//! Modbus ASCII マスタークラスをインスタンスします。
		//! \param	cfg_str	通信パラメータ
		public ModbusASCIIMasterProtocol(string cfg_str , bool create_provider=true) : this(StringUtils.ConfigParams.Create(cfg_str) , create_provider) { }

		/// <summary>
		/// Both buffers belong to the instance and are cleared at the start of each MakePacket or
		/// Receive, so one instance handles one exchange at a time.
		/// </summary>
		ByteBuffer ReceiveBuffer = new ByteBuffer();					// 受信用バッファ
		ByteBuffer MakeBuffer = new ByteBuffer();						// パケット構築用バッファ

		private void WriteHalf(byte b) {
			// Only the low nibble counts. For example, 0xC becomes 'C'.
			b &= 0xf;
			MakeBuffer.Write(b > 9 ? (byte)(b + (byte)'A' - 10) : (byte)(b + (byte)'0'));	// 10-15は'A'-'F'
		}

		private void WriteByte(byte b) {
			WriteHalf((byte)(b>>4));
			WriteHalf(b );
		}

		//! ASCII形式でパケットを構築する
		//! \param	body	構築するパケットボディ
		//! \return	構築した結果のパケット
		public override byte[] MakePacket(byte[] data) {

			// Each byte is subtracted from 0 in 8-bit arithmetic, giving the two's complement of
			// the byte sum. For data {0x01,0x03} the total is 0xFC and the frame is ':0103FC' CR
			// LF.
			byte total = 0;									// トータルは2の補数
			MakeBuffer.Clear();
			MakeBuffer.Write((byte)':');
			foreach (byte b in data) {
				total -= b;
				WriteByte(b);
			}
			WriteByte(total);
			MakeBuffer.Write((byte)'\r');
			MakeBuffer.Write((byte)'\n');
			return MakeBuffer.ToArray();
		}

		//! 16進文字1文字を変換して結果に追加する
		//! \param	data	受信したデータ
		//! \param	res	変換結果
		//! \return	変換できていたら true
		private bool ReceiveHalf(int data,ref byte res) {
			// The previous value is shifted left 4 and the nibble added, and the byte cast drops
			// older bits. After two calls res therefore holds exactly the two-digit value, even
			// though the caller never resets it.
			if (((byte)'0') <= data && data <= ((byte)'9')) {
				res = (byte)((res << 4) | (data - (byte)'0'));
				return true;
			}
			else if (((byte)'A') <= data && data <= ((byte)'F')) {
				res = (byte)((res << 4) | (data - (byte)'A' + 10));
				return true;
			}
			else if (((byte)'a') <= data && data <= ((byte)'f')) {
				res = (byte)((res << 4) | (data - (byte)'a' + 10));
				return true;
			}
			else return false;
		}

		//! 受信
		//! \param	data_size	受信したデータ数
		//! \return	受信データのバイト配列
		public override byte[] Receive(int data_size) {

			// data_size is not used here, because the end of the frame is found from CR LF.
			int step = 0;
			byte half = 0;
			ReceiveBuffer.Clear();
			while(true) {
				// A negative result from ReceiveByte ends the exchange with null.
				int dat = Communication.ReceiveByte(1);
				if (dat < 0) return null;
				switch (step) {
				case 0:	// ':' を待つ
					if (dat == ':') step = 1; break;
				// ==================================
				// 変換できるまで、チェックサムも一緒に変換
				// ==================================
				// ':' 読み込み完了
				case 1:	// 上位4bitを得る
					// CR is accepted only between whole bytes; any other non-hex character aborts
					// with null.
					if (dat == '\r') step = 3;
					else if (ReceiveHalf(dat ,ref half)) step = 2;
					else return null;
					break;
				// ==================================
				// 上位4bit読み込み後
				case 2:
					if (ReceiveHalf(dat , ref half)) {
						ReceiveBuffer.Write(half);
						step = 1;
					}
					else return null;
					break;
				// ==================================
				// '\r' 読み込み中
				case 3:
					if (dat == '\n') {					// 完了
						// The returned bytes still end with the received LRC byte, decoded like
						// the data.
						return ReceiveBuffer.ToArray();
					}
					return null;
				}
			}
		}

		//! 送信
		//! \param	command	送信データ
		//! \return	送信成功なら true
		public override bool Transmit(byte[] command) {
			byte[] packet;
			packet = MakePacket(command);
			// Returns true without looking at the outcome of Communication.Transmit.
			Communication.Transmit(packet, packet.Length, ReceiveTimeout);			// 送信
			return true;
		}

	} // ModbusASCIIMasterProtocol
}
