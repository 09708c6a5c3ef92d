using System;
using System.Text;
using UtilsLib;
using Xunit;

namespace Tests
{
    public class ByteBufferTests
    {
        [Fact]
        public void WritesAndReadsBigEndianAndKeepsPositionsOnRemove()
        {
            var bb = new ByteBuffer(2);
            bb.Write_BE((ushort)0x1234);
            bb.Write_BE((short)-2);
            bb.Write_BE(0xC58832u);
            bb.Write(Encoding.ASCII.GetBytes("ab\0c"));
            // Twelve bytes fit although the initial size is 2, so the buffer grows; "[12]" is the
            // count.
            Assert.Equal("[12] 12 34 FF FE 00 C5 88 32 61 62 00 63 ", bb.ToString());
            Assert.Equal(0x1234, bb.Get_UInt16(0));
            Assert.Equal(-2, bb.Get_Int16(2));
            bb.ReadIndex = 2;
            Assert.Equal(-2, bb.Read_Int16());
            Assert.Equal(0xC58832u, bb.Read_UInt32_BE());
            // This reads all 4 bytes but stops the text at the NUL, which is why Available is 0
            // after "ab".
            Assert.Equal("ab", bb.Read_String(4));
            Assert.Equal(0, bb.Available);
            Assert.Equal("ab", bb.Get_String(8, 100, Encoding.ASCII));

            // Removing the first 4 bytes also pulls WriteIndex back from 12 to 8.
            bb.Remove(0, 4);
            Assert.Equal(8, bb.Count);
            Assert.Equal(8, bb.WriteIndex);
            bb.DecreaseSize(4);
            Assert.Equal(new byte[] { 0, 0xC5, 0x88, 0x32 }, bb.ToArray());
            var copy = (ByteBuffer)bb.Clone();
            copy[0] = 9;
            Assert.Equal(0, bb[0]);
            Assert.Throws<IndexOutOfRangeException>(() => bb.Read_Byte());

            var f = new ByteBuffer(new byte[] { 0x3F, 0xC0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 2 }, true);
            // 3F C0 00 00 is 1.5 as a big-endian IEEE single.
            Assert.Equal(1.5f, f.Read_Single_BE());
            Assert.Equal(0x102ul, f.Read_UInt64_BE());
            Assert.Equal(new byte[] { 0xC0, 0 }, new ByteBuffer(f.ToArray(), 1, 2).ToArray());
        }
    }
}
