using System;
using System.Linq;

using AppLib.Lib.Protocol.Sea;
using UtilsLib;


namespace AppLib.Lib.Device
{
	public class DeviceA3A4 : IDisposable
	{
	public DeviceA3A4()
	{
	}

	public DeviceA3A4(A3A4Protocol protocol)
	{
		Protocol = protocol;
	}

	public A3A4Protocol Protocol = null;

	private enum ERR_CODE : int {
		ERR_UNKNOWN_CMD = 0,		// Neznamy prikaz
		ERR_PACKET_TOO_SHORT = 1,	// Prilis kratky paket
		ERR_INVALID_VALUE = 2,		// Nepripustna hodnota parametru
		ERR_INVALID_CRC = 3,		// Chybny CRC paket
		ERR_PACKET_TOO_LONG = 4,	// Prilis dlouhy paket
		ERR_BUSY = 5,				// Modul je zaneprazdnen
		ERR_PAGE_INDEX_INVALID = 0x10, // Neplatne cislo stranky
		ERR_DIR_INVALID = 0x11,		// Neplatne cislo adresare
		ERR_LOCKED = 25,			// Pokus o DirBlank pro zamceny adresar
		ERR_NOT_IMPLEMENTED = 0x80, // Funkce neni implementovana
		ERR_AFTER_START = 0xE0,		// V bootloaderu po startu

		ERR_RESPONSE_MASK = 0x100		// STandardni priznak chybove zpravy
    };

	public const int DEVICE_RESULT_OK = 0;

	public const int CMD_ERROR = 0x70;
	public const int CMD_RESPONSE_MASK = 0x80;



	/// <summary>
	/// Returns 0 on success, 0x100 if the reply command differs from responseCmd, 0x100 | code for
	/// a module error reply, or else the protocol's own result.
	/// </summary>
	protected static int MasterSendAndReceive(A3A4Protocol protocol, byte[] cmd, out byte[] resp, int responseCmd = -1)
	{
		int res = protocol.MasterSendAndReceive(cmd, out resp, -1);

		//Zkontrolujeme, budliže cosi nepřišlo
		if (res == 0)
		{
			// resp[3] holds the reply command byte; responseCmd -1 accepts any command, and an error
			// reply is always let through to report its code.
			if (!((responseCmd == -1) || (responseCmd == resp[3]) || ((resp[3] & ~CMD_RESPONSE_MASK) == CMD_ERROR)))
			{
				res = (int)ERR_CODE.ERR_RESPONSE_MASK;
			}
			else if ((resp[3] & ~CMD_RESPONSE_MASK) == CMD_ERROR)
			{
				if (!(resp.Length < 5))
				{
					// For example, error code 5 (busy) gives 0x105; an error reply shorter than 5
					// bytes keeps 0.
					res = (int)ERR_CODE.ERR_RESPONSE_MASK | resp[4];
				}
			}
		} 

		return res;
	}

	
	/// <summary>
	/// Info exchange: the master sends its own identification and the module answers with the same
	/// layout.
	/// </summary>
	public class CmdInfoData
	{
		public const byte CMD_INFO = 0x03;
		public const byte CMD_INFO_RESP = 0x83;

		/// <summary>
		/// Informace o zařízení
		/// </summary>
		/// <param name="protocolVersion"></param>
		/// <param name="productNumber"></param>
		/// <param name="version"></param>
		/// <param name="hwVariant"></param>
		public CmdInfoData(uint protocolVersion, uint productNumber, uint version, uint hwVariant)
		{
			ProtocolVersion = protocolVersion;
			ProductNumber = productNumber;
			Version = version;
			HwVariant = hwVariant;
		}

		private CmdInfoData()
		{
		}


		public uint ProtocolVersion;
		public uint ProductNumber;
		public uint Version;
		public uint HwVariant;

		/// <summary>
		/// Přetvoření obsahu na data pro příkaz
		/// </summary>
		public byte[] Command
		{
			get
			{
				ByteBuffer bb = new ByteBuffer(32);

				bb.Write(CMD_INFO);
				// Protocol version and hardware variant are one byte each, as FromCmd reads them.
				bb.Write((byte)ProtocolVersion);
				bb.Write_BE(ProductNumber);
				bb.Write_BE(Version);
				bb.Write((byte)HwVariant);
				
				return bb.ToArray();
			}
		}

		public static CmdInfoData FromCmd(byte[] data)
		{
			CmdInfoData ret = null;
			// A reply needs at least 16 bytes; fields are read from offset 4, after the packet
			// header.
			if (!((data == null) || (data.Length < 16) || ((data[3] & ~CMD_RESPONSE_MASK) != CMD_INFO)))
			{
				ByteBuffer bb = new ByteBuffer(data,true);
				bb.ReadIndex = 4;
				ret = new CmdInfoData();
				ret.ProtocolVersion = bb.Read_Byte();
				ret.ProductNumber = bb.Read_UInt32_BE();
				ret.Version = bb.Read_UInt32_BE();
				ret.HwVariant = bb.Read_Byte();
			}
			return ret;
		}
	}


	public static int CmdInfo(A3A4Protocol protocol, CmdInfoData masterInfo, out CmdInfoData slaveInfo)
	{
		slaveInfo = null;
		byte[] resp;
		int result = MasterSendAndReceive(protocol, masterInfo.Command, out resp, CmdInfoData.CMD_INFO_RESP);
		if (result == 0)
		{
			slaveInfo = CmdInfoData.FromCmd(resp);
			if (slaveInfo == null)
				result = 2;
		}
		return result;
	}

	public int CmdInfo(CmdInfoData masterInfo, out CmdInfoData slaveInfo)
	{
		return CmdInfo(Protocol, masterInfo, out slaveInfo);
	}

	/// <summary>
	/// Disposes the shared protocol as well, so an instance must not be disposed while others still
	/// use that protocol.
	/// </summary>
	public void Dispose()
	{
		if (Protocol != null)
		{
			Protocol.Dispose();
			Protocol = null;
		}
	}


	}
}
