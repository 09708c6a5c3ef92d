/*
 * Computes table-driven CRCs of 8, 16 or 32 bits from a start value, polynomial, final XOR and
 * mode flags, with the static Create methods building preset configurations. The constructor picks
 * the width from the mode, and InitTab then builds a 256-entry MSB-first table and a byte lookup
 * that either reflects input bytes or passes them through. BufferChecksum computes a one-shot
 * value from the start value without touching the running state. Update folds bytes into CrcState,
 * Reset restores it and Value reads it. Every result passes through Result, which applies optional
 * output reflection, the final XOR and the width mask.
 */
using System;


namespace AppLib.Lib.Comm
{
	class CRC : ICloneable
	{
		#region Public Constants

		public const uint CCITT_START = 0x0000;
		public const uint CCITT_POLYNOM = 0x1021;
		public const CrcMode CCITT_MODE = CrcMode.Normal;
		public const uint CCITT_FINAL_XOR = 0x0000;

		public const uint CCITT_FFFF_START = 0xFFFF;

		public const uint KERMIT_START = 0x0000;
		public const uint KERMIT_POLYNOM = 0x1021;
		public const CrcMode KERMIT_MODE = CrcMode.Reverse;
		public const uint KERMIT_FINAL_XOR = 0x0000;

		public const uint MODBUS_START = 0xFFFF;
		public const uint MODBUS_POLYNOM = 0x8005;
		public const CrcMode MODBUS_MODE = CrcMode.Reverse;
		public const uint MODBUS_FINAL_XOR = 0x0000;

		public const uint CRC16_START = 0x0000;
		public const uint CRC16_POLYNOM = 0x8005;
		public const CrcMode CRC16_MODE = CrcMode.Reverse;
		public const uint CRC16_FINAL_XOR = 0x0000;

		public const uint CRC8_START = 0x0000;
		public const uint CRC8_POLYNOM = 0x07;
		public const CrcMode CRC8_MODE = CrcMode.CRC8;
		public const uint CRC8_FINAL_XOR = 0x0000;

		public const uint CRC8_ITU_START = 0x0000;
		public const uint CRC8_ITU_POLYNOM = 0x07;
		public const CrcMode CRC8_ITU_MODE = CrcMode.CRC8;
		public const uint CRC8_ITU_FINAL_XOR = 0x0055;

		public const uint CRC8_MAXIM_START = 0x0000;
		public const uint CRC8_MAXIM_POLYNOM = 0x31;
		/// <summary>
		/// CRC8 | Reverse is 0x23, meaning width 8 with both input and output reflection.
		/// </summary>
		public const CrcMode CRC8_MAXIM_MODE = CrcMode.CRC8 | CrcMode.Reverse;
		public const uint CRC8_MAXIM_FINAL_XOR = 0x0000;

		public const uint CRC32_START = 0xffffffff;
		public const uint CRC32_POLYNOM = 0x04c11db7;
		public const CrcMode CRC32_MODE = CrcMode.CRC32 | CrcMode.InputRev | CrcMode.OutputRev;
		public const uint CRC32_FINAL_XOR = 0xffffffff;

		#endregion

		#region Public Types

		/// <summary>
		/// The low two bits are reflection flags (Reverse sets both), and bits 0x10 and 0x20 pick
		/// the width. CRC16 is 0, the same as Normal, so width 16 is simply what you get when
		/// neither width bit is set.
		/// </summary>
		public enum CrcMode
		{
			Normal = 0,
			InputRev = 1,
			OutputRev = 2,
			Reverse = 3,
			CRC16 = 0x00,
			CRC32 = 0x10,
			CRC8 = 0x20
		};
		#endregion

		#region Private Variables

		private uint[] CrcTab = new uint[256];
		private byte[] CrcBitrev = new byte[256];
		private uint CrcStart;
		private uint CrcPolynom;
		private uint CrcOutputXor;
		private bool CrcInRev;
		private bool CrcOutRev;
		private uint CrcMask;
		private int CrcWidth;
		private uint CrcState;

		#endregion

		#region Public Methods

		public CRC(uint start, uint polynom, uint output_xor, CrcMode mode)
		{
			int width = 16;

			CrcStart = start;
			CrcPolynom = polynom;
			CrcState = start;
			// CRC8 is tested first, so a mode with both width bits set gives width 8.
			if ((mode & CrcMode.CRC8) == CrcMode.CRC8)
				width = 8;
			else if ((mode & CrcMode.CRC32) == CrcMode.CRC32)
				width = 32;
			CrcOutputXor = output_xor;
			CrcInRev = ((mode & CrcMode.InputRev) != 0);
			CrcOutRev = ((mode & CrcMode.OutputRev) != 0);

			// This call must come after CrcInRev is set, because InitTab reads it to fill
			// CrcBitrev; InitTab also sets CrcMask and CrcWidth.
			InitTab(width);
		}

		private CRC() { }

		public object Clone()
		{
			CRC clone = new CRC();
			clone.CrcStart = this.CrcStart;
			// The table arrays are shared with the original, not copied; InitTab is the only
			// method that writes them.
			clone.CrcBitrev = this.CrcBitrev;
			clone.CrcOutputXor = this.CrcOutputXor;
			clone.CrcPolynom = this.CrcPolynom;
			// The clone starts from CrcStart, not from this instance's running CrcState.
			clone.CrcState = this.CrcStart;
			clone.CrcInRev = this.CrcInRev;
			clone.CrcOutRev = this.CrcOutRev;
			clone.CrcTab = this.CrcTab;
			clone.CrcMask = this.CrcMask;
			clone.CrcWidth = this.CrcWidth;

			return clone;
		}

		private void InitTab(int width)
		{
			uint mask;
			int divident;
			uint msb_mask = ((uint)1) << (width - 1);

			switch (width)
			{
				case 8: mask = 0xff; break;
				case 32: mask = 0xffffffff; break;
				default: width = 16; mask = 0xffff; break;
			}

			CrcMask = mask;
			CrcWidth = width;

			for (divident = 0; divident < 256; divident++)
			{
				int bit;
				uint crc = 0;
				// The dividend byte goes into the top byte of the register; for example, width 16
				// and dividend 0x01 give 0x0100.
				uint crcdata = (uint)(divident << (width - 8)) & mask;

				for (bit = 0; bit < 8; bit++)
				{
					// The eight bits are shifted out MSB first, XORing the polynomial whenever the
					// top bit is set. For CRC8 (polynomial 0x07), dividend 0x01 leaves crc at 0
					// until the eighth step, giving table entry 0x07.
					if (((crc ^ crcdata) & msb_mask) != 0)
						crc = (crc << 1) ^ CrcPolynom;
					else
						crc = crc << 1;

					crcdata <<= 1;
				}

				// A uint holds 32 bits, so for widths 8 and 16 the mask drops the bits shifted
				// above the width.
				CrcTab[divident] = crc & mask;
			}

			// With input reflection each byte maps to its bit-reversed value, otherwise to itself,
			// so the update loops can always index CrcBitrev.
			if (this.CrcInRev)
			{
				for (divident = 0; divident < 256; divident++)
					CrcBitrev[divident] = Swap((byte)divident);
			}
			else
			{
				for (divident = 0; divident < 256; divident++)
					CrcBitrev[divident] = (byte)divident;
			}
		}

		private uint Result(uint res)
		{
			uint ret = res;

			if (CrcOutRev)
			{
				// Reflection covers exactly the CRC width and happens before the final XOR.
				switch (CrcWidth)
				{
					case 8: ret = Swap((byte)ret); break;
					case 32: ret = Swap(ret); break;
					default: ret = Swap((ushort)ret); break;
				}
			}
			else
			{
				ret = res;
			}

			return (CrcOutputXor ^ ret) & CrcMask;
		}

		public uint BufferChecksum(byte[] data, int offset, int length)
		{
			// Starts from CrcStart and leaves CrcState untouched; a zero or negative length
			// returns Result of the start value.
			uint crc = this.CrcStart;

			while (length > 0)
			{
				// XORs the (possibly reflected) byte into the top byte of the register, and that
				// top byte then becomes the table index.
				crc = (crc ^ (uint)(CrcBitrev[data[offset++]] << (CrcWidth - 8))) & CrcMask;
				byte index = (byte)(crc >> (CrcWidth-8));
				crc = ((crc << 8) ^ CrcTab[index]) & CrcMask;
				length--;
			}
			return Result(crc);
		}

		public uint BufferChecksum(byte[] data)
		{
			return BufferChecksum(data, 0, data.Length);
		}

		public void Reset()
		{
			CrcState = CrcStart;
		}

		public uint Update(byte data)
		{
			// This is the same step as BufferChecksum, but the index is formed by XORing the
			// register's top byte with the input byte; the 0xff mask keeps the index inside the
			// table.
			CrcState = ((CrcState << 8) ^ CrcTab[((int)(CrcState >> (CrcWidth - 8)) ^ CrcBitrev[data]) & 0xff]) & CrcMask;
			return Result(CrcState);
		}

		public uint Update(byte[] data, int offset, int length)
		{
			uint crc = CrcState;
			while (length > 0)
			{
				crc = ((crc << 8) ^ CrcTab[(int)((crc >> (CrcWidth - 8)) ^ CrcBitrev[data[offset++]]) & 0xff]) & CrcMask;
				length--;
			}
			// CrcState keeps the raw register and Result is applied only to the returned value, so
			// later Update calls continue from the state before reflection and XOR.
			CrcState = crc;
			return Result(crc);
		}

		public uint Update(byte[] data)
		{
			return Update(data, 0, data.Length);
		}

		public uint Value
		{
			get
			{
				// Reading Value does not change the state.
				return Result(CrcState);
			}
		}

		public static CRC CreateCCITT()
		{
			return new CRC(CCITT_START, CCITT_POLYNOM, CCITT_FINAL_XOR, CRC.CrcMode.Normal);
		}

		public static CRC CreateCCITT_FFFF()
		{
			return new CRC(CCITT_FFFF_START, CCITT_POLYNOM, CCITT_FINAL_XOR, CRC.CrcMode.Normal);
		}

		public static CRC CreateKERMIT()
		{
			return new CRC(KERMIT_START, KERMIT_POLYNOM, KERMIT_FINAL_XOR, CRC.CrcMode.Reverse);
		}

		public static CRC CreateMODBUS()
		{
			return new CRC(MODBUS_START, MODBUS_POLYNOM, MODBUS_FINAL_XOR, CrcMode.Reverse);
		}

		public static CRC CreateCRC16()
		{
			return new CRC(CRC16_START, CRC16_POLYNOM, CRC16_FINAL_XOR, CrcMode.Reverse);
		}

		public static CRC CreateCRC8()
		{
			return new CRC(CRC8_START, CRC8_POLYNOM, CRC8_FINAL_XOR, CrcMode.CRC8);
		}

		public static CRC CreateCRC8_ITU()
		{
			return new CRC(CRC8_ITU_START, CRC8_ITU_POLYNOM, CRC8_ITU_FINAL_XOR, CrcMode.CRC8);
		}

		public static CRC CreateCRC8_MAXIM()
		{
			return new CRC(CRC8_MAXIM_START, CRC8_MAXIM_POLYNOM, CRC8_MAXIM_FINAL_XOR, CRC8_MAXIM_MODE);
		}

		public static CRC CreateCRC8_DALLAS()
		{
			// Uses exactly the MAXIM parameters, so this factory and CreateCRC8_MAXIM give
			// identical calculators.
			return new CRC(CRC8_MAXIM_START, CRC8_MAXIM_POLYNOM, CRC8_MAXIM_FINAL_XOR, CRC8_MAXIM_MODE);
		}

		public static CRC CreateCRC32()
		{
			return new CRC(CRC32_START, CRC32_POLYNOM, CRC32_FINAL_XOR, CRC32_MODE);
		}

		// Swap (reflect) 32 bit data
		public static uint Swap(uint data)
		{
			uint tmp = data;
			// Reverses bit order by swapping the 16-bit halves, then bytes, nibbles, bit pairs and
			// single bits.
			tmp = ((tmp & 0xFFFF0000) >> 16) | ((tmp & 0x0000FFFF) << 16);
			tmp = ((tmp & 0xFF00FF00) >> 8) | ((tmp & 0x00FF00FF) << 8);
			tmp = ((tmp & 0xF0F0F0F0) >> 4) | ((tmp & 0x0F0F0F0F) << 4);
			tmp = ((tmp & 0xCCCCCCCC) >> 2) | ((tmp & 0x33333333) << 2);
			tmp = ((tmp & 0xAAAAAAAA) >> 1) | ((tmp & 0x55555555) << 1);
			return tmp;
		}

		// Swap (reflect) 16 bit data
		public static ushort Swap(ushort data)
		{
			uint tmp = data;
			tmp = ((tmp & 0xFF00) >> 8) | ((tmp & 0x00FF) << 8);
			tmp = ((tmp & 0xF0F0) >> 4) | ((tmp & 0x0F0F) << 4);
			tmp = ((tmp & 0xCCCC) >> 2) | ((tmp & 0x3333) << 2);
			tmp = ((tmp & 0xAAAA) >> 1) | ((tmp & 0x5555) << 1);
			return (ushort)tmp;
		}

		// Swap (reflect) 8 bit data
		public static byte Swap(byte data)
		{
			uint tmp = data;
			// For example, 0x01 becomes 0x10, then 0x40, then 0x80.
			tmp = ((tmp & 0xF0) >> 4) | ((tmp & 0x0F) << 4);
			tmp = ((tmp & 0xCC) >> 2) | ((tmp & 0x33) << 2);
			tmp = ((tmp & 0xAA) >> 1) | ((tmp & 0x55) << 1);
			return (byte)tmp;
		}
		#endregion
	}
}
