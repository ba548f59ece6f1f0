/*
 * Checks the byte layouts of the StreamTransceiver messages. One test pins a firmware command to
 * exact bytes. The other writes three kinds of reply to bytes, reads each back and expects an
 * equal value.
 */
using System.Text;
using Xunit;

namespace DalroNor.Tests
{
    public class StreamTransceiverTests
    {
        [Fact]
        public void CommandFirmwareHasTheControllersLayout()
        {
            byte[] bytes = new StreamTransceiver.CommandFirmware(-1, 10, 0x01020304).ToBytes();

            Assert.Equal(24, bytes.Length);
            Assert.Equal(new byte[] { 0x01, 0xEE, 0xFF, 0xCC }, new[] { bytes[0], bytes[1], bytes[2], bytes[3] });
            // The length 18 + 4 * 10 = 58 counts the 18 header bytes after the length field plus
            // 40 data bytes, so the second argument counts four-byte words; FlashLoaderStandIn
            // reads 58 + 6 - 24 = 40 data bytes after such a header.
            Assert.Equal(18 + 4 * 10, bytes[4] | bytes[5] << 8);
            Assert.Equal(0x46, bytes[6]);
            Assert.Equal(1, bytes[7]);
            Assert.Equal("firmware", Encoding.ASCII.GetString(bytes, 8, 8));
            // Multi-byte fields are little-endian: 0x01020304 goes low byte first, and the
            // sequence -1 in bytes 20 and 21 is 0xFFFF.
            Assert.Equal(new byte[] { 0x04, 0x03, 0x02, 0x01 }, new[] { bytes[16], bytes[17], bytes[18], bytes[19] });
            Assert.Equal(new byte[] { 0xFF, 0xFF }, new[] { bytes[20], bytes[21] });
            Assert.Equal(new byte[] { 10, 0 }, new[] { bytes[22], bytes[23] });
        }

        [Fact]
        public void RepliesComeBackFromTheirBytes()
        {
            var firmware = new StreamTransceiver.ReplyFirmware { soh = 1, dataLength = 6, reply = 0xC6, controlPort_echo = 1, result = 0xCEBC, firmwareBytesReceived = 4321 };
            byte[] firmwareBytes = firmware.ToBytes();
            // The 12 bytes carry dataLength 6, the bytes after the length field, and reply 0xC6 is
            // command 0x46 with its top bit set.
            Assert.Equal(12, firmwareBytes.Length);
            Assert.Equal(firmware, new StreamTransceiver.ReplyFirmware().FromBytes(firmwareBytes));

            var whazzup = new StreamTransceiver.ReplyWhazzup { stx = 1, reply = 0xA0, EFC_FIRMWARE_VERSION1 = 7, dispenseDeliveredPulses = 0xBEEF, Cumulative_FlowEventsSinceOverrideMode = 0x12345678, LifetimeNumberOfRestarts = 99 };
            Assert.Equal(whazzup, new StreamTransceiver.ReplyWhazzup().FromBytes(whazzup.ToBytes()));

            var valve = new StreamTransceiver.ReplyActuateValve { sequence = 5, dest = 2, src = 3, reply = 0x81, result = -1, details = 300 };
            Assert.Equal(valve, new StreamTransceiver.ReplyActuateValve().FromBytes(valve.ToBytes()));
        }
    }
}
