/*
 * Sends prepared bytes over a loopback TCP connection and counts what
 * TcpReceiver.ReceiveTcpStreamData returns. The cases are a length fixed by the message type, a
 * length taken from a count or data-length field, a cap at the maximum asked for, an empty result
 * on timeout, and the partial bytes when the peer closes early.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace DalroNor.Tests
{
    public class TcpReceiverTests
    {
        /// <summary>
        /// Sends the bytes from a peer on 127.0.0.1 and receives them with ReceiveTcpStreamData.
        /// </summary>
        static byte[] SendAndReceive(byte[] sent, int maximumBytesToRead, int timeoutMilliseconds, bool closeAfterSending = false)
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint, so
            // these tests need no fixed port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    using (var peer = listener.AcceptTcpClient())
                    {
                        // The peer writes before the receive starts and the bytes wait in the
                        // socket buffers, so one thread can drive both sides.
                        peer.GetStream().Write(sent, 0, sent.Length);
                        if (closeAfterSending)
                        {
                            // Shutting down the send side gives the receiver end of stream, so it
                            // does not wait out the timeout.
                            peer.Client.Shutdown(SocketShutdown.Send);
                        }
                        return new TcpReceiver().ReceiveTcpStreamData(client, 7, maximumBytesToRead, timeoutMilliseconds);
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Sets the four framing bytes and the type at offset 6 and leaves every other byte zero.
        /// </summary>
        static byte[] Message(byte type, int length)
        {
            byte[] message = new byte[length];
            message[0] = 0x01; message[1] = 0xEE; message[2] = 0xFF; message[3] = 0xCC;
            message[6] = type;
            return message;
        }

        [Fact]
        public void AFixedLengthTypeStopsAtItsLength()
        {
            // Of the 20 bytes sent, 12 come back: type 0x81 is read at a fixed length.
            Assert.Equal(12, SendAndReceive(Message(0x81, 20), 128, 2000).Length);
        }

        [Fact]
        public void ACountedTypeAddsTheCountAtItsOffset()
        {
            byte[] message = Message(0x06, 40);
            // The count 5 at offset 8 makes type 0x06 read 15 of the 40 bytes sent.
            message[8] = 5;
            Assert.Equal(15, SendAndReceive(message, 128, 2000).Length);
        }

        [Fact]
        public void AWhazzupReplyIsSizedByItsDataLength()
        {
            byte[] reply = new StreamTransceiver.ReplyWhazzup { stx = 1, ee = 0xEE, ff = 0xFF, cc = 0xCC, dataLength = 100, reply = 0xA0 }.ToBytes();
            // 6 header bytes plus dataLength 100 give 106, and a maximum of 64 cuts the read to
            // 64.
            Assert.Equal(106, SendAndReceive(reply, 256, 2000).Length);
            Assert.Equal(64, SendAndReceive(reply, 64, 2000).Length);
        }

        [Fact]
        public void APeerThatSendsNothingGivesAnEmptyArrayAfterTheTimeout()
        {
            var watch = Stopwatch.StartNew();
            Assert.Empty(SendAndReceive(new byte[0], 128, 500));
            // Checking 400 rather than 500 leaves slack for the timer while still showing that the
            // receive waited.
            Assert.True(watch.ElapsedMilliseconds >= 400);
        }

        [Fact]
        public void APeerThatClosesMidMessageGivesTheBytesThatArrived()
        {
            // The peer sends 9 of the 12 bytes that type 0x81 takes and then closes; the
            // five-second wait turns a hang into a failure.
            Task<byte[]> receive = Task.Run(() => SendAndReceive(Message(0x81, 9), 128, 2000, true));

            Assert.True(receive.Wait(5000));
            Assert.Equal(9, receive.Result.Length);
        }

        [Fact]
        public void AWhazzupCommandIsReceivedWhole()
        {
            byte[] received = SendAndReceive(new StreamTransceiver.CommandWhazzup(3).ToBytes(), 128, 2000);

            Assert.Equal(12, received.Length);
            Assert.Equal(0x20, new StreamTransceiver.CommandWhazzup().FromBytes(received).command);
        }
    }
}
