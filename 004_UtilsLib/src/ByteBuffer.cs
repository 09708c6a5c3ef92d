using System;
using System.Text;

namespace UtilsLib
{
  /// <summary>
  /// Growing byte buffer with a read and a write position. Multi-byte values are big-endian
  /// (network order) in every member, the plain and the _BE ones alike, as the Spinel and Modbus
  /// frames carry them.
  /// </summary>
  public class ByteBuffer : ICloneable
  {
    private byte[] buffer;
    private int count;

    /// <summary>Where the next Read_ starts.</summary>
    public int ReadIndex { get; set; }
    /// <summary>Where the next Write goes; writing past Count extends the buffer.</summary>
    public int WriteIndex { get; set; }

    public ByteBuffer() : this(16) { }

    public ByteBuffer(int capacity)
    {
      buffer = new byte[Math.Max(capacity, 1)];
    }

    /// <summary>
    /// Buffer holding data. With copy false the array itself is used until the buffer grows.
    /// </summary>
    public ByteBuffer(byte[] data, bool copy)
    {
      buffer = copy ? (byte[])data.Clone() : data;
      count = data.Length;
      WriteIndex = count;
    }

    public ByteBuffer(byte[] data, int offset, int count) : this(count)
    {
      Array.Copy(data, offset, buffer, 0, count);
      this.count = count;
      WriteIndex = count;
    }

    public int Count { get { return count; } }

    /// <summary>Bytes left to read.</summary>
    public int Available { get { return count - ReadIndex; } }

    public byte this[int index]
    {
      get
      {
        if (index < 0 || index >= count) throw new IndexOutOfRangeException();
        return buffer[index];
      }
      set
      {
        if (index < 0 || index >= count) throw new IndexOutOfRangeException();
        buffer[index] = value;
      }
    }

    public void Clear()
    {
      count = 0;
      ReadIndex = 0;
      WriteIndex = 0;
    }

    /// <summary>The array behind the buffer; it may be longer than Count.</summary>
    public byte[] GetInternalBuffer()
    {
      return buffer;
    }

    public byte[] ToArray()
    {
      return ToArray(0, count);
    }

    public byte[] ToArray(int index, int count)
    {
      if (index < 0 || count < 0 || index + count > this.count) throw new ArgumentOutOfRangeException("count");
      byte[] result = new byte[count];
      Array.Copy(buffer, index, result, 0, count);
      return result;
    }

    public object Clone()
    {
      ByteBuffer result = new ByteBuffer(ToArray(), false);
      result.ReadIndex = ReadIndex;
      result.WriteIndex = WriteIndex;
      return result;
    }

    /// <summary>
    /// Cuts count bytes out at index; the positions behind it move back with the data.
    /// </summary>
    public void Remove(int index, int count)
    {
      if (index < 0 || count < 0 || index + count > this.count) throw new ArgumentOutOfRangeException("count");
      Array.Copy(buffer, index + count, buffer, index, this.count - index - count);
      this.count -= count;
      ReadIndex = Shift(ReadIndex, index, count);
      WriteIndex = Shift(WriteIndex, index, count);
    }

    private static int Shift(int position, int index, int count)
    {
      if (position <= index) return position;
      return Math.Max(index, position - count);
    }

    /// <summary>Drops n bytes from the end.</summary>
    public void DecreaseSize(int n)
    {
      count = Math.Max(0, count - n);
      if (ReadIndex > count) ReadIndex = count;
      if (WriteIndex > count) WriteIndex = count;
    }

    //----------------------------------------------------------------
    // Writing
    //----------------------------------------------------------------

    public void Write(byte value)
    {
      Reserve(WriteIndex + 1);
      buffer[WriteIndex++] = value;
      if (WriteIndex > count) count = WriteIndex;
    }

    public void Write(byte[] data)
    {
      Reserve(WriteIndex + data.Length);
      Array.Copy(data, 0, buffer, WriteIndex, data.Length);
      WriteIndex += data.Length;
      if (WriteIndex > count) count = WriteIndex;
    }

    public void Write_BE(short value)
    {
      Write_BE((ulong)(ushort)value, 2);
    }

    public void Write_BE(ushort value)
    {
      Write_BE(value, 2);
    }

    public void Write_BE(uint value)
    {
      Write_BE(value, 4);
    }

    private void Write_BE(ulong value, int size)
    {
      for (int i = size - 1; i >= 0; i--) Write((byte)(value >> (8 * i)));
    }

    private void Reserve(int size)
    {
      if (size <= buffer.Length) return;
      byte[] grown = new byte[Math.Max(size, buffer.Length * 2)];
      Array.Copy(buffer, grown, count);
      buffer = grown;
    }

    //----------------------------------------------------------------
    // Reading at ReadIndex
    //----------------------------------------------------------------

    private ulong Read_BE(int size)
    {
      ulong value = Get_BE(ReadIndex, size);
      ReadIndex += size;
      return value;
    }

    public byte Read_Byte()
    {
      return (byte)Read_BE(1);
    }

    public short Read_Int16() { return (short)Read_BE(2); }
    public short Read_Int16_BE() { return Read_Int16(); }
    public ushort Read_UInt16() { return (ushort)Read_BE(2); }
    public ushort Read_UInt16_BE() { return Read_UInt16(); }
    public uint Read_UInt32() { return (uint)Read_BE(4); }
    public uint Read_UInt32_BE() { return Read_UInt32(); }
    public ulong Read_UInt64_BE() { return Read_BE(8); }

    public float Read_Single()
    {
      byte[] bytes = BitConverter.GetBytes(Read_UInt32());
      return BitConverter.ToSingle(bytes, 0);
    }

    public float Read_Single_BE() { return Read_Single(); }

    /// <summary>
    /// Reads length bytes as text (ASCII when encoding is null), cut at the first zero byte.
    /// </summary>
    public string Read_String(int length, Encoding encoding = null)
    {
      string result = Get_String(ReadIndex, length, encoding);
      ReadIndex += length;
      return result;
    }

    //----------------------------------------------------------------
    // Reading at a position
    //----------------------------------------------------------------

    private ulong Get_BE(int pos, int size)
    {
      if (pos < 0 || pos + size > count) throw new IndexOutOfRangeException();
      ulong value = 0;
      for (int i = 0; i < size; i++) value = (value << 8) | buffer[pos + i];
      return value;
    }

    public short Get_Int16(int pos) { return (short)Get_BE(pos, 2); }
    public ushort Get_UInt16(int pos) { return (ushort)Get_BE(pos, 2); }

    /// <summary>
    /// Text of count bytes from start, or of those up to Count where fewer remain.
    /// </summary>
    public string Get_String(int start, int count, Encoding encoding)
    {
      count = Math.Min(count, this.count - start);
      if (start < 0 || count < 0) throw new IndexOutOfRangeException();
      int end = Array.IndexOf(buffer, (byte)0, start, count);
      if (end >= 0) count = end - start;
      return (encoding ?? Encoding.ASCII).GetString(buffer, start, count);
    }

    /// <summary>Hex dump of the content, e.g. "[3] 2A 61 0D".</summary>
    public override string ToString()
    {
      return "[" + count + "] " + StringUtils.ToHexString(ToArray(), ' ');
    }
  }
}
