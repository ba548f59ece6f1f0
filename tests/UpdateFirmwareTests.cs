using System;
using System.IO;
using System.Linq;
using System.Net;
using DalroNor.Stubs;
using Xunit;

namespace DalroNor.Tests
{
    /// <summary>
    /// UpdateFirmware6000 against the flash loader stand-in on 127.0.0.1. The flash loader's port,
    /// 60001, is fixed in the client, so these tests never run at the same time.
    /// </summary>
    [Collection("Flash loader port 60001")]
    public class UpdateFirmwareTests : IDisposable
    {
        static readonly byte[] Loopback = IPAddress.Loopback.GetAddressBytes();
        /// <summary>
        /// Each test instance gets its own folder name, and Dispose deletes the folder with its
        /// contents.
        /// </summary>
        readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string FirmwareFile;
        readonly string ImageFile;
        readonly byte[] Firmware = new byte[1001];

        public UpdateFirmwareTests()
        {
            Directory.CreateDirectory(Folder);
            new Random(6000).NextBytes(Firmware);
            FirmwareFile = Path.Combine(Folder, "firmware.bin");
            ImageFile = Path.Combine(Folder, "image.bin");
            File.WriteAllBytes(FirmwareFile, Firmware);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        int UpdateWithStandIn(bool applicationMode, int capacity)
        {
            FlashLoaderStandIn standIn = new FlashLoaderStandIn(IPAddress.Loopback, ImageFile, applicationMode, capacity);
            standIn.Start();
            try
            {
                return new FlashLoaderControllerClient().UpdateFirmware6000(Loopback, Loopback, FirmwareFile);
            }
            finally
            {
                // Stop runs in finally and closes the listener and its connections, so port 60001
                // is free for the next test even if the update throws.
                standIn.Stop();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheFirmwareArrivesWholeWithZeroFillerToAWholeWord(bool applicationMode)
        {
            Assert.Equal(0, UpdateWithStandIn(applicationMode, 1 << 20));
            // 1001 bytes pad to 1004, a whole number of four-byte words, so three zero bytes
            // follow the firmware.
            Assert.Equal(Firmware.Concat(new byte[3]), File.ReadAllBytes(ImageFile));
        }

        [Fact]
        public void AnImageLargerThanTheCapacityIsRefused()
        {
            int result = UpdateWithStandIn(false, 500);

            Assert.InRange(result, -1005, -1000);
            // FlashLoaderStandIn writes the image file only on sequence -1, so no file means the
            // load never finished.
            Assert.False(File.Exists(ImageFile));
        }

        [Fact]
        public void AFirmwareFileThatDoesNotExistReturnsMinusOne()
        {
            // ImageFile has not been written yet, so it is a path with no file.
            Assert.Equal(-1, new FlashLoaderControllerClient().UpdateFirmware6000(Loopback, Loopback, ImageFile));
        }

        [Fact]
        public void NothingListeningReturnsMinusTwo()
        {
            FlashLoaderControllerClient client = new FlashLoaderControllerClient();
            // Zero sleep keeps the bind and connect retries from slowing the test.
            client.SleepTimeBetweenAttemptsToBindAndConnect = 0;

            Assert.Equal(-2, client.UpdateFirmware6000(Loopback, Loopback, FirmwareFile));
        }
    }
}
