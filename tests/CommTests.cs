using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AppLib.Lib.Comm;
using HidLibrary;
using UtilsLib;
using Xunit;

namespace Tests
{
    public class CommTests
    {
        [Fact]
        public void CrcVariantsGiveTheirCheckValues()
        {
            // "123456789" is the usual CRC check string, so each variant is tested against its
            // known check value.
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0x31C3u, CRC.CreateCCITT().BufferChecksum(data));
            Assert.Equal(0x29B1u, CRC.CreateCCITT_FFFF().BufferChecksum(data));
            Assert.Equal(0x2189u, CRC.CreateKERMIT().BufferChecksum(data));
            Assert.Equal(0x4B37u, CRC.CreateMODBUS().BufferChecksum(data));
            Assert.Equal(0xBB3Du, CRC.CreateCRC16().BufferChecksum(data));
            Assert.Equal(0xF4u, CRC.CreateCRC8().BufferChecksum(data));
            Assert.Equal(0xA1u, CRC.CreateCRC8_ITU().BufferChecksum(data));
            Assert.Equal(0xA1u, CRC.CreateCRC8_MAXIM().BufferChecksum(data));
            Assert.Equal(0xA1u, CRC.CreateCRC8_DALLAS().BufferChecksum(data));
            Assert.Equal(0xCBF43926u, CRC.CreateCRC32().BufferChecksum(data));
            // The running form, byte-wise and buffer-wise, gives the one-shot checksum.
            foreach (CRC crc in new[] { CRC.CreateMODBUS(), CRC.CreateCRC8(), CRC.CreateCRC8_MAXIM(), CRC.CreateCRC32() })
            {
                // Reset comes first so the running value starts from the initial register, not
                // from an earlier run.
                crc.Reset();
                foreach (byte b in data) crc.Update(b);
                Assert.Equal(crc.BufferChecksum(data), crc.Value);
                crc.Reset();
                Assert.Equal(crc.BufferChecksum(data), crc.Update(data));
            }
        }
    
        /// <summary>
        /// The listener is stopped before returning, so nothing listens on the port until a test
        /// binds it.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static byte[] Bytes(string text) { return Encoding.ASCII.GetBytes(text); }

        [Fact]
        public void CommunicationTakesItsProviderFromTheConfigString()
        {
            Assert.Null(new Communication("provider=NO_SUCH;host=x").Provider);
            // With no provider entry at all there is no provider, just as with an unknown name.
            Assert.Null(new Communication("host=127.0.0.1;port=1").Provider);
            // A later provider entry replaces an earlier one.
            var comm = new Communication("provider=TCP_CLIENT;host=127.0.0.1;port=1;provider=SERIAL_PORT;comport=COM9;baudrate=1200");
            var serial = Assert.IsType<CommSerial>(comm.Provider);
            Assert.Equal(1200, serial.BaudRate);
            // The names run from the most specific (the port) to the outermost object.
            Assert.Equal(new[] { "COM9", "CommSerial", "Communication" }, comm.LogNames);
        }

        [Fact]
        public void TcpClientAndServerExchangeBlockingAndAsync()
        {
            int port = FreePort();
            var accepted = new BlockingCollection<ICommProvider>();
            var server = new CommTcpServer(port) { ServerAddress = IPAddress.Loopback };
            server.AcceptEvent = client => { accepted.Add(client); return true; };
            Assert.True(server.Start());
            try
            {
                var comm = new Communication("provider=TCP_CLIENT;host=127.0.0.1;port=" + port);
                Assert.True(comm.Connect());
                ICommProvider peer;
                // The server hands over the accepted client on its own thread; this waits up to 5
                // s for it.
                Assert.True(accepted.TryTake(out peer, 5000));

                // Only size bytes of a longer array are sent and recorded.
                comm.Transmit(Bytes("abcdef"), 3, 1.0);
                Assert.Equal(3, comm.LastTrasnmitBytes);
                Assert.Equal(Bytes("abc"), peer.Receive(2.0));
                peer.Transmit(Bytes("xyz"), 3, 1.0);
                // This gives all three bytes time to arrive so that one read takes them, which the
                // Ready count of 2 relies on.
                Thread.Sleep(100);
                // One read of three bytes is handed out a byte at a time.
                Assert.Equal('x', comm.ReceiveByte(1.0));
                Assert.Equal(2, comm.Ready);
                Assert.Equal('y', comm.ReceiveByte(1.0));
                Assert.Equal('z', comm.ReceiveByte(1.0));
                // With nothing arriving within 0.1 s, the result is -1, not a byte.
                Assert.Equal(-1, comm.ReceiveByte(0.1));

                // Disconnect keeps the socket, and Connect connects it again.
                Assert.True(comm.Disconnect());
                Assert.True(comm.Connect());
                // The reconnect is a second accept, so the first peer is no longer needed.
                peer.Dispose();
                Assert.True(accepted.TryTake(out peer, 5000));
                comm.Transmit(Bytes("again"));
                Assert.Equal(Bytes("again"), peer.Receive(2.0));

                var got = new BlockingCollection<byte[]>();
                // A null buffer is kept as null so that the end of the stream can be seen below.
                comm.SetAsyncReceiveHandler((buffer, count, state) => got.Add(buffer == null ? null : buffer.Take(count).ToArray()), null);
                // The handler is set before AsyncReceive is switched on, so no data arrives
                // without a handler.
                comm.AsyncReceive = true;
                peer.Transmit(Bytes("async"), 5, 1.0);
                byte[] data;
                Assert.True(got.TryTake(out data, 5000));
                Assert.Equal(Bytes("async"), data);
                // The peer closing ends the stream with a null buffer.
                peer.Dispose();
                Assert.True(got.TryTake(out data, 5000));
                Assert.Null(data);
                comm.Dispose();
            }
            finally
            {
                server.Dispose();
            }
        }

        [Fact]
        public void TcpClientConnectToAClosedPortThrows()
        {
            var comm = new Communication("provider=TCP_CLIENT;host=127.0.0.1;port=" + FreePort());
            // A refused connect throws instead of returning false, and IsConnected stays false.
            Assert.ThrowsAny<SocketException>(() => comm.Connect());
            Assert.False(comm.IsConnected);
        }

        [Fact]
        public void SerialSettingsAndConversions()
        {
            var serial = new CommSerial();
            // A baud rate without comport is rejected with an exception, not with false.
            Assert.Throws<ArgumentException>(() => serial.SetParameters(StringUtils.ConfigParams.Create("baudrate=2400")));
            Assert.True(serial.SetParameters(StringUtils.ConfigParams.Create("comport=COM3;baudrate=19200;databits=7;parity= E ;stopbits=2;rts=0;handshake=xon/xoff")));
            // " E " is trimmed to even, rts=0 becomes False, dtr keeps its default True, and the
            // handshake is not written out.
            Assert.Equal("provider=SERIAL_PORT;comport=COM3;baudrate=19200;databits=7;parity=even;stopbits=2;rts=False;dtr=True", serial.ToString());
            Assert.Equal(Parity.Odd, CommSerial.StringToParity("o"));
            Assert.Equal(Parity.Mark, CommSerial.StringToParity("1"));
            Assert.Equal(Parity.Space, CommSerial.StringToParity("space"));
            // "E" maps to even but "Even" falls back to None, so only the listed spellings are
            // recognised.
            Assert.Equal(Parity.None, CommSerial.StringToParity("Even"));
            Assert.Equal("none", CommSerial.Parity_ToString(Parity.None));
            // One and a half stop bits are rounded up to 2.
            Assert.Equal(2, CommSerial.StopBits_ToInt(StopBits.OnePointFive));
            Assert.Equal(1, CommSerial.StopBits_ToInt(StopBits.One));
            Assert.False(serial.IsConnected);
        }

        [Fact]
        public void FtdiOpensBySerialDescriptionLocationAndComName()
        {
            foreach (string select in new[] { "serial number=FT000001", "description=USB Serial Converter", "usb location=4660", "comport=COM5" })
            {
                var comm = new Communication("provider=FTDI_SERIAL;baudrate=115200;parity=even;" + select);
                Assert.True(comm.Connect(), select);
                comm.Transmit(Bytes("loop"), 4, 1.0);
                Assert.Equal(Bytes("loop"), comm.Receive(1.0));
                // Each write comes back once; a second read finds nothing.
                Assert.Empty(comm.Receive(0.05));
                comm.Dispose();
            }
            Assert.False(new Communication("provider=FTDI_SERIAL;serial number=OTHER").Connect());
            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] list;
            Assert.Equal(FTD2XX_NET.FTDI.FT_STATUS.FT_OK, CommFtdi.GetDeviceList(out list));
            Assert.Equal("FT000001", list[0].SerialNumber);
            Assert.Equal(5, CommFtdi.GetPortNumber(list[0]));
        }

        [Fact]
        public void HidFindsTheDeviceSplitsReportsAndDecodesThem()
        {
            // The config strings below give these ids in decimal (VID=8263, PID=769), so they must
            // equal these constants.
            var device = new HidDevice(MSP430ReportEncoder.VID, MSP430ReportEncoder.PID, "Maker", "Probe", "SN1");
            var other = new HidDevice(MSP430ReportEncoder.VID, MSP430ReportEncoder.PID, "Maker", "Probe", "SN2");
            // other is added first; only the SerialNumber entry makes the later device the one
            // opened.
            HidDevices.Add(other);
            HidDevices.Add(device);
            try
            {
                Assert.False(new Communication("provider=HID_DEVICE;VID=1;PID=2").Connect());
                var comm = new Communication("provider=HID_DEVICE;VID=8263;PID=769;SerialNumber=SN1");
                Assert.True(comm.Connect());
                Assert.True(device.IsOpen);
                Assert.False(other.IsOpen);
                byte[] data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
                comm.Transmit(data, 100, 1.0);
                byte[] first = comm.Receive(1.0);
                byte[] second = comm.Receive(1.0);
                // 100 bytes do not fit one report: 62 come in the first and 38 in the second.
                Assert.Equal(62, first.Length);
                Assert.Equal(data, first.Concat(second).ToArray());
                Assert.Empty(comm.Receive(0.05));
                comm.Dispose();

                var byIds = new Communication("provider=HID_DEVICE;VID=8263;PID=769");
                Assert.True(byIds.Connect());
                // Without a serial number, the first matching device in enumeration order is
                // opened.
                Assert.True(other.IsOpen);
                byIds.Dispose();
            }
            finally
            {
                // Removing also closes each device, which ends any read still waiting on it.
                HidDevices.Remove(device);
                HidDevices.Remove(other);
            }
        }
    }
}
