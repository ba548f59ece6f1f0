// STAND-IN: this is not the controller. The fluid dispense system controller is a device and is
// not rebuilt here; this small program plays only its flash loader (boot loader) server on TCP
// port 60001, so that FlashLoaderControllerClient.UpdateFirmware6000 can be tried and tested on
// this machine. It keeps the received image and writes it to a file when the load completes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DalroNor.Stubs
{
    /// <summary>
    /// A stand-in for the controller's flash loader server. Like the controller's, it serves one
    /// client at a time: a later connection waits until the one before it is closed.
    /// </summary>
    public class FlashLoaderStandIn
    {
        public const int FlashLoaderTcpPort = 60001;
        const ushort BootLoaderSignature = 0xCEBC;
        const ushort ApplicationSignature = 0xDAFC;
        const ushort Refused = 1;

        readonly TcpListener Listener;
        readonly string OutputFile;
        readonly int Capacity;
        bool ApplicationMode;
        readonly List<TcpClient> Connections = new List<TcpClient>();

        /// <summary>
        /// In application mode the first request to update is answered with the application's
        /// signature, and the stand-in acts as the boot loader from then on. Capacity is the most
        /// firmware bytes that it holds.
        /// </summary>
        public FlashLoaderStandIn(IPAddress address, string outputFile, bool applicationMode, int capacity)
        {
            Listener = new TcpListener(address, FlashLoaderTcpPort);
            OutputFile = outputFile;
            ApplicationMode = applicationMode;
            Capacity = capacity;
        }

        /// <summary>
        /// Usage: FlashLoaderStandIn &lt;listen address&gt; &lt;output file&gt; [--application] [--capacity &lt;bytes&gt;]
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: FlashLoaderStandIn <listen address> <output file> [--application] [--capacity <bytes>]");
                return 2;
            }
            bool applicationMode = Array.IndexOf(args, "--application") >= 0;
            int capacityIndex = Array.IndexOf(args, "--capacity");
            int capacity = capacityIndex >= 0 ? int.Parse(args[capacityIndex + 1]) : 1024 * 1024;

            new FlashLoaderStandIn(IPAddress.Parse(args[0]), args[1], applicationMode, capacity).Start();
            Console.WriteLine("Flash loader stand-in listening on " + args[0] + ":" + FlashLoaderTcpPort + (applicationMode ? ", in application mode" : "") + ", capacity " + capacity + " bytes.");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            Listener.Start();
            new Thread(AcceptConnections) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            Listener.Stop();
            lock (Connections)
            {
                foreach (TcpClient connection in Connections)
                {
                    connection.Close();
                }
            }
        }

        void AcceptConnections()
        {
            try
            {
                while (true)
                {
                    TcpClient connection = Listener.AcceptTcpClient();
                    lock (Connections)
                    {
                        Connections.Add(connection);
                    }
                    Serve(connection);
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (InvalidOperationException)
            {
                // The listener was stopped while a connection was served.
            }
        }

        /// <summary>
        /// Reads each command as a CommandFirmware header and its firmware data, and answers each
        /// with a ReplyFirmware, until the client closes the connection.
        /// </summary>
        void Serve(TcpClient connection)
        {
            MemoryStream image = new MemoryStream();
            int packets = 0;
            try
            {
                NetworkStream stream = connection.GetStream();
                byte[] header = new StreamTransceiver.CommandFirmware().ToBytes();
                while (ReadFully(stream, header))
                {
                    StreamTransceiver.CommandFirmware command = new StreamTransceiver.CommandFirmware().FromBytes(header);
                    byte[] data = new byte[command.dataLength + 6 - header.Length];
                    if (!ReadFully(stream, data))
                    {
                        break;
                    }

                    ushort result = 0;
                    if (command.sequence == 0)
                    {
                        bool wasApplication = ApplicationMode;
                        ApplicationMode = false;
                        if (wasApplication)
                        {
                            result = ApplicationSignature;
                        }
                        else
                        {
                            result = BootLoaderSignature;
                            image.SetLength(0);
                            packets = 0;
                        }
                    }
                    else if (command.sequence == -1)
                    {
                        File.WriteAllBytes(OutputFile, image.ToArray());
                        Console.WriteLine("Flash loader stand-in: load complete, " + image.Length + " bytes in " + packets + " packets, written to " + OutputFile + ".");
                    }
                    else if (command.sequence != packets + 1 || image.Length + data.Length > Capacity)
                    {
                        result = Refused;
                    }
                    else
                    {
                        image.Write(data, 0, data.Length);
                        packets++;
                    }

                    StreamTransceiver.ReplyFirmware reply = new StreamTransceiver.ReplyFirmware
                    {
                        soh = 0x01,
                        ee = 0xEE,
                        ff = 0xFF,
                        cc = 0xCC,
                        dataLength = 6,
                        reply = (byte)(command.command | 0x80),
                        controlPort_echo = command.controlPort,
                        result = result,
                        // A refusal tells the most firmware bytes allowed, any other reply
                        // the bytes held so far.
                        firmwareBytesReceived = (ushort)(result == Refused ? Capacity : image.Length)
                    };
                    byte[] replyBytes = reply.ToBytes();
                    stream.Write(replyBytes, 0, replyBytes.Length);
                }
            }
            catch (IOException)
            {
                // The connection was closed.
            }
            catch (ObjectDisposedException)
            {
                // The stand-in was stopped.
            }
            finally
            {
                connection.Close();
            }
        }

        static bool ReadFully(NetworkStream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int bytesRead = stream.Read(buffer, offset, buffer.Length - offset);
                if (bytesRead == 0)
                {
                    return false;
                }
                offset += bytesRead;
            }
            return true;
        }
    }
}
