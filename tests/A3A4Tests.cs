using System.Linq;
using AppLib.Lib.Device;
using AppLib.Lib.Protocol.Sea;
using WiegandDevice;
using Xunit;

namespace Tests
{
    public class A3A4Tests
    {
        static A3A4Protocol Connect(string config)
        {
            var protocol = new A3A4Protocol(config);
            protocol.Communication.Timeouts = SpinelTests.Fast();
            Assert.True(protocol.Communication.Connect());
            return protocol;
        }

        [Fact]
        public void InfoExchangeWithTheDevice()
        {
            using (var device = new Device(0))
            using (var protocol = Connect("provider=TCP_CLIENT;host=127.0.0.1;port=" + device.Port))
            {
                DeviceA3A4.CmdInfoData info;
                Assert.Equal(DeviceA3A4.DEVICE_RESULT_OK, DeviceA3A4.CmdInfo(protocol, new DeviceA3A4.CmdInfoData(0, 1, 2, 0), out info));
                Assert.Equal(Device.ProductNumber, info.ProductNumber);
                Assert.Equal(Device.FirmwareVersion, info.Version);
                Assert.Equal(1u, info.ProtocolVersion);
                // The request has the reply's layout: version and variant one byte each.
                Assert.Equal(new byte[] { 3, 1, 0, 0xC5, 0x88, 0x32, 0, 0, 0, 2, 3 }, new DeviceA3A4.CmdInfoData(1, 0xC58832, 2, 3).Command);

                // An unknown command gets the error reply.
                byte[] response;
                // The call itself reports 0 although the device answered with an error frame; the
                // error comes back in response.
                Assert.Equal(0, protocol.MasterSendAndReceive(new byte[] { 0x55 }, out response));
                Assert.Equal(new byte[] { 0xA3, 0xA4, 2, 0xF0, 0 }, response.Take(5));
            }
        }

        [Fact]
        public void BadCrcErrorReplyAndSilence()
        {
            // Flipping a payload bit after Frame has run leaves a CRC that no longer matches.
            using (var device = new Responder(r => { byte[] reply = Device.Frame(0x83, 1, 0, 0xC5, 0x88, 0x32, 0, 0, 0, 1, 0); reply[4] ^= 1; return reply; }))
            using (var protocol = Connect(device.Config))
            {
                byte[] response;
                Assert.Equal(A3A4Protocol.RESULT_NO_RESPONSE, protocol.MasterSendAndReceive(new byte[] { 3 }, out response));
                Assert.Null(response);
                // A reply with a bad CRC counts as no reply, and the request is sent once more, so
                // the responder sees two requests.
                Assert.Equal(2, device.Requests);
            }
            // An error reply where info was asked for gives the module's error code.
            using (var device = new Responder(r => Device.Frame(0xF0, 5)))
            using (var protocol = Connect(device.Config))
            {
                DeviceA3A4.CmdInfoData info;
                // Error code 5 from the F0 frame comes back as 0x100 + 5 = 0x105, apart from the
                // transport results.
                Assert.Equal(0x105, DeviceA3A4.CmdInfo(protocol, new DeviceA3A4.CmdInfoData(0, 1, 2, 0), out info));
            }
            using (var device = new Responder(r => null))
            using (var protocol = Connect(device.Config))
            {
                DeviceA3A4.CmdInfoData info;
                // A responder that sends nothing leaves info null as well as giving the
                // no-response result.
                Assert.Equal(A3A4Protocol.RESULT_NO_RESPONSE, DeviceA3A4.CmdInfo(protocol, new DeviceA3A4.CmdInfoData(0, 1, 2, 0), out info));
                Assert.Null(info);
            }
        }
    }
}
