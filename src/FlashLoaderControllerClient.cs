using System;
using System.IO;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Threading;

namespace DalroNor
{
    /// <summary>
    /// The FlashLoaderControllerClient Class class provides a supports a logical TCP connection to
    /// the controller's built-in 'Fluid System Controller 6000' 'Flash Loader' server.
    /// Also known as an SI-Type server, this facilitates the transfer of commands and
    /// data that support reading and writing specific locations in memory in the coonected
    /// controller.  By regimenting the controlling application's requests, the capabilities
    /// of the controller can be exploited to enable flow rate, pressure and other forms of
    /// control.
    /// </summary>
    //
    // Note:   public class name FlashLoaderControllerClient
    //
    public class FlashLoaderControllerClient : TcpReceiver
    {
        IPAddress LocalIpAddress;
        IPAddress ControllerIpAddress;
        IPEndPoint LocalEndpoint;
        IPEndPoint FlashLoaderEndpoint;
        int FlashLoaderTcpPort;
        TcpClient FlashLoaderClient;
        public int SleepTimeBetweenAttemptsToConnect;
        public int SleepTimeBetweenAttemptsToBindAndConnect;
        public int SleepTimeBetweenAttemptsToBind;



        //
        // A constructor of class member function FlashLoaderControllerClient()
        //
        /// <summary>
        /// The FlashLoaderControllerClient() constructor member function of the
        /// FlashLoaderControllerClient class of objects initializes the FlashLoaderControllerClient object
        /// </summary>
        public FlashLoaderControllerClient()
        {
            LocalIpAddress = null;
            ControllerIpAddress = null;
            LocalEndpoint = null;
            FlashLoaderEndpoint = null;
            FlashLoaderClient = null;
            FlashLoaderTcpPort = 0;
            SleepTimeBetweenAttemptsToConnect = 1000;
            SleepTimeBetweenAttemptsToBindAndConnect = 3000;
            SleepTimeBetweenAttemptsToBind = 1000;
        }   // End of the constructor for FlashLoaderControllerClient() class.




        //
        // Information about the public member function UpdateFirmware6000().
        //
        /// <summary>
        /// UpdateFirmware6000() updates the firmware on the connected fluid controller with the
        /// 6000 firmware server, transmitting the specified firmware file to the boot loader.
        /// </summary>
        /// <returns>
        /// The member function UpdateFirmware6000() returns an integer result code:
        /// <para>Zero implies success.
        /// Negative values imply failure.</para>
        /// </returns>
        public int UpdateFirmware6000(byte[] localIpAddressBytes, byte[] controllerIpAddressBytes, string fileName)
        {
            // The flash loader is always reached on TCP port 60001.
            int flashLoaderTcpPort = 60001;
            int initializeResult = 0;

            // Declare and initialize local variables.
            uint byteLengthOfFirmwareFile = 0;
            bool connectedToBootLoader = false;
            bool error = false;
            int opCount = 0;
            int p = 0;

            StreamTransceiver.ReplyFirmware flReplyFirmware = new StreamTransceiver.ReplyFirmware();
            byte[] expectedReply = flReplyFirmware.ToBytes();
            byte[] reply;


            // Examine the contents of the file in question to see how long it is.
            // The expectation is that we'll see a full image of updated firmware.
            // We'll need to transmit these packets of data to the boot loader.

            System.Diagnostics.Debug.WriteLine("Begin the process of doing a firmware update on the fluid controller at IP address xx.xx.xx.xx.");
            System.Diagnostics.Debug.WriteLine("Examine the contents of firmware file '" + fileName + "'.");
            ushort numberOfFirmwarePackets = 0;
            try
            {
                int bytesRead;
                
                // Open the file stream for serial reading of the firmware file.
                using (BinaryReader firmwareFileStream = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    int bufferLength = 228;
                    byte[] buffer = new byte[bufferLength];
                    int bufferOffset = 0;

                    // This counts 228-byte reads. For a 1000-byte file it reads 228, 228, 228, 228
                    // and 88 bytes, so numberOfFirmwarePackets is 5. The count is a ushort, so it
                    // wraps past 65535 packets.
                    while ((bytesRead = firmwareFileStream.Read(buffer, bufferOffset, bufferLength)) > 0)
                    {
                        byteLengthOfFirmwareFile += (uint)bytesRead;

                        numberOfFirmwarePackets++;
                    }
                }

                // This gives the number of zero bytes needed to round the file up to whole 4-byte
                // words. For 1001 bytes, 1001 % 4 = 1, so filling is 3. For 1000 bytes, filling is
                // 4 - 0 = 4, which the next line turns into 0.
                uint filling = 4 - byteLengthOfFirmwareFile % 4;
                if (filling == 4)
                    filling = 0;
                
                System.Diagnostics.Debug.WriteLine("The firmware file contains " + byteLengthOfFirmwareFile + " bytes, or " + (byteLengthOfFirmwareFile / 4.0) + " 4-byte words of firmware data.");
                System.Diagnostics.Debug.WriteLine("This will be transmitted as " + numberOfFirmwarePackets + " " + 228 + "-byte packets of firmware data, the last packet having " + filling + " filler bytes of zeros.");
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("An exception occurred trying to open and examine the contents of the firmware file: " + e.Message);
                System.Diagnostics.Debug.WriteLine("Consequently this operation cannot be carried out - no firmware will be transmitted.  Aborting.");
                return -1;
            }
                        

            //
            // Initialize an object for the controller firmware server connection
            // and connect to the firmware controller server on the controller.
            //
            int maximumConnectAttempts = 3;
            int maximumOperationAttempts = 6;

            try
            {
                int r;

                System.Diagnostics.Debug.WriteLine("Initialize a ControllerClient object for a client connection to the controller's command server or the boot loader server.");

                // The return value is always zero, so initializeResult carries no failure
                // information.
                initializeResult = PrepareFlashLoaderControllerClient(localIpAddressBytes, controllerIpAddressBytes, flashLoaderTcpPort);
                System.Diagnostics.Debug.WriteLine("PrepareFlashLoaderControllerClient returned a result code of " + initializeResult + ".");

                System.Diagnostics.Debug.WriteLine("Try up to " + maximumConnectAttempts.ToString() + " times to connect to the controller's command server or the boot loader server.");
                // There are at most 6 passes. Each pass opens a connection and sends the initiate
                // request, so a controller still running its application gets up to 6 chances to
                // hand over to the boot loader. opCount is incremented in the condition, so after
                // a full failure it ends one past the limit.
                while ( (!connectedToBootLoader) && (opCount++ < maximumOperationAttempts) )
                {
                    // Only the first pass connects here. Later passes use the connection that the
                    // previous pass opened after closing its own.
                    if (FlashLoaderClient == null)
                        FlashLoaderClient = ConnectToAControllerServer(LocalEndpoint, FlashLoaderEndpoint, maximumConnectAttempts);
                    if (FlashLoaderClient == null || !FlashLoaderClient.Connected)
                    {
                        if (FlashLoaderClient == null)
                        {
                            System.Diagnostics.Debug.WriteLine("ConnectToAControllerServer failed, and returned null for the initial stage of processing.");
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine("ConnectToAControllerServer failed, and returned an unconnected TCP client for the initial stage of processing.");
                            FlashLoaderClient.Close();
                        }
                        return -2;
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine("ConnectToAControllerServer seems to have returned a connected TcpClient.");

                        //
                        // Transmit the Request To Update Firmware.
                        //
                        System.Diagnostics.Debug.WriteLine("Transmit a Request To Update Firmware.");

                        short cmd = 0;
                        ushort len = 0;
                        uint noFW = byteLengthOfFirmwareFile;

                        StreamTransceiver.CommandFirmware flCmdFirmware = new StreamTransceiver.CommandFirmware(cmd, len, noFW);
                        byte[] commandBytes = flCmdFirmware.ToBytes();
                        System.Diagnostics.Debug.WriteLine("Firmware Initiate command #" + cmd + " is " + commandBytes.Length + " bytes.");
                        r = SendDataToAFlashLoader(commandBytes, FlashLoaderClient);
                        System.Diagnostics.Debug.WriteLine("result " + r + " was returned by SendDataToAFlashLoader().  Now try to receive a reply.");


                        // 
                        // Receive the reply.
                        //
                        {
                            int minimumReplyLength = expectedReply.Length;
                            int maximumReplyLength = 128;
                            int maximumWaitTime = 20000;
                            System.Diagnostics.Debug.WriteLine("Try to receive a " + minimumReplyLength.ToString() + " to " + maximumReplyLength.ToString() + " byte response, with a " + maximumWaitTime.ToString() + " millisecond time limit.");
                            reply = ReceiveDataFromAFlashLoader(FlashLoaderClient, minimumReplyLength, maximumReplyLength, maximumWaitTime);
                            System.Diagnostics.Debug.WriteLine("This " + reply.Length.ToString() + " byte response was received:");
                            for (int j = 0; j < reply.Length; j++)
                            {
                                System.Diagnostics.Debug.WriteLine(j.ToString() + ") " + reply[j].ToString());
                            }



                            // Obtain an object of the firmware reply class from the byte array received.
                            flReplyFirmware = flReplyFirmware.FromBytes(reply);

                            // Check the received message.
                            System.Diagnostics.Debug.WriteLine("The " + reply.Length + "-byte reply (" + minimumReplyLength + " bytes expected) indicates reply code: " + flReplyFirmware.reply + ", reply length: " + flReplyFirmware.dataLength + " + 6, result code: " + flReplyFirmware.result + ", firmware bytesReceived (details): " + flReplyFirmware.firmwareBytesReceived + ".");

                            // Only this signature in the result field counts as reaching the boot
                            // loader. Any other value closes the connection and reconnects, and
                            // the next pass of the loop sends the request again on the new
                            // connection.
                            if (flReplyFirmware.result == 0xCEBC)
                            {
                                connectedToBootLoader = true;
                                System.Diagnostics.Debug.WriteLine("Connection #" + opCount + " reached the boot loader ('result' = boot loader signature code, " + string.Format("{0:X}", flReplyFirmware.result) + " H, so stay connected and proceed with the next phase.");
                            }
                            else if (flReplyFirmware.result == 0xDAFC)
                            {
                                connectedToBootLoader = false;
                                System.Diagnostics.Debug.WriteLine("Connection #" + opCount + " reached the application ('result' = application signature code, " + string.Format("{0:X}", flReplyFirmware.result) + " H, so close this connection, wait a while and then reconnect, this time hopefully to the boot loader.");
                            }
                            else
                            {
                                connectedToBootLoader = false;
                                System.Diagnostics.Debug.WriteLine("Connection #" + opCount + "'s reply contained unrecognized 'result' code, " + string.Format("{0:X}", flReplyFirmware.result) + " H.  Since we don't know if this came from the application or the bootloader, close this connection, wait a while and then reconnect, this time hopefully to the boot loader.");
                            }

                            if (!connectedToBootLoader)
                            {
                                System.Diagnostics.Debug.WriteLine("The firmware reply result, " + string.Format("{0:X}", flReplyFirmware.result) + " H, indicates that we are connected to the application firmware");

                                System.Diagnostics.Debug.WriteLine("Close the connection.");
                                FlashLoaderClient.Close();

                                System.Diagnostics.Debug.WriteLine("Wait 3 seconds after closing the connection.");
                                Thread.Sleep(3000);
                                System.Diagnostics.Debug.WriteLine("Continue after having returning from a 3 second Sleep().");

                                // This raises the attempt count for the reconnect here, which
                                // opens the connection that the next pass of the loop uses.
                                maximumConnectAttempts = 6;
                                System.Diagnostics.Debug.WriteLine("Try up to " + maximumConnectAttempts.ToString() + " times to connect to the controller's flash loader server again.");
                                FlashLoaderClient = ConnectToAControllerServer(LocalEndpoint, FlashLoaderEndpoint, maximumConnectAttempts);
                                if (FlashLoaderClient == null || !FlashLoaderClient.Connected)
                                {
                                    if (FlashLoaderClient == null)
                                    {
                                        System.Diagnostics.Debug.WriteLine("ConnectToAControllerServer failed, and returned null for the final stage of processing.");
                                    }
                                    else
                                    {
                                        System.Diagnostics.Debug.WriteLine("ConnectToAControllerServer failed, and returned an unconnected TCP client for the final stage of processing.");
                                        FlashLoaderClient.Close();
                                    }
                                    return -3;
                                }
                                else
                                {
                                    System.Diagnostics.Debug.WriteLine("ConnectToAControllerServer seems to have returned a connected TcpClient for the final phase.");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("An exception occurred trying to do a firmware update: " + e.Message + ".");
                if (FlashLoaderClient != null)
                    FlashLoaderClient.Close();
                return -4;
            }

            if (!connectedToBootLoader)
            {
                System.Diagnostics.Debug.WriteLine("Sorry, we were unable to contact the boot loader after " + opCount + " tries.  No firmware was loaded.");
                FlashLoaderClient.Close();
                return -5;
            }



            //
            // Read the firmware file in question and transmit it a packet at a time.
            //

            // Open the file in question once again.
            try
            {
                double proportionOfFirmwareBytesTransferred = 0.0;
                int r;
                int padding = 0;
                uint numberOfFirmwareBytesTransferred = 0;

                System.Diagnostics.Debug.WriteLine("Continue on to the final phase.");


                // Open the file stream for serial reading of the firmware file.
                using (BinaryReader firmwareFileStream = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    int bytesRead;
                    int bufferLength = 228;
                    byte[] originalBuffer = new byte[bufferLength];
                    int bufferOffset = 0;
                    // The packet number becomes the command code of each data packet: 1 for the
                    // first packet, then 2, 3 and so on. Zero is the initiate request and -1 is
                    // the completion command. As a short, it overflows after 32767 packets, which
                    // is 7,470,876 bytes at 228 bytes per packet.
                    short numberOfFirmwarePacketsTransferred = 0;
                    short cmd = 0;
                    ushort len = 0;
                    uint noFW;

                    int i = -1;
                    // Transmit the firmware data a packet at a time.
                    error = false;
                    // The file is read again from the start, so it must not change between the
                    // size pass and this pass. Otherwise the total announced in the initiate
                    // request will not match the bytes sent. The loop stops at end of file or
                    // after the first nonzero reply result.
                    while ((bytesRead = firmwareFileStream.Read(originalBuffer, bufferOffset, bufferLength)) > 0 && !error) 
                    {
                        // Compute the percentage of data that has been transferred.
                        if (byteLengthOfFirmwareFile != 0)
                        {
                            numberOfFirmwareBytesTransferred += (uint)bytesRead;
                            proportionOfFirmwareBytesTransferred = (double)numberOfFirmwareBytesTransferred / (double)byteLengthOfFirmwareFile;
                        }
                        else
                            proportionOfFirmwareBytesTransferred = 0.1;

                        numberOfFirmwarePacketsTransferred++;


                        if (padding != 0)
                        {
                            System.Diagnostics.Debug.WriteLine("ERROR! The previous packet of firmware data was sent with filler bytes, but we have more firmware data to transmit!  The firmware will be corrupt, so abort the process!");
                        }

                        // Because 228 is a multiple of 4, a full read never needs padding. Only a
                        // short read, normally the last one, gets filler. For example, 87 bytes
                        // give padding 1.
                        padding = 4 - (bytesRead % 4);

                        if (padding == 4)
                            padding = 0;

                        // The number of 32-bit words of firmware data in this packet.
                        // If the number of bytes read from the file is not a multiple of 4,
                        // add one more word.
                        len = (ushort)((bytesRead / 4) + ((padding == 0) ? 0 : 1));

                        if ( ((len * 4) != bytesRead) &&
                             (bytesRead > 0) )
                        {
                            // Normally the number of bytes read should be a multiple of four.
                            // Append zeros to the end of the data read from the file.
                            for (int j = 0; j < padding; j++)
                            {
                                // This stays inside the 228-byte buffer. A read that needs padding
                                // is at most 227 bytes, and rounding it up reaches at most 228.
                                originalBuffer[bytesRead + j] = 0;
                            }
                            System.Diagnostics.Debug.WriteLine("The number of bytes read this time (" + bytesRead + ") is not a multiple of 4 so " + padding + " bytes of zeros will be appended.");
                            System.Diagnostics.Debug.WriteLine("This had better be the last packet of firmware data, or else the filler bytes will corrupt the firmware!");

                            // After this, bytesRead is the padded length, so the data copied into
                            // the packet is a whole number of words matching len.
                            bytesRead += padding;
                        }

                        // This turns progress into one of six buckets of about 16.7 percent each.
                        // At 50 percent, 50 / 16.7 = 2.99, which truncates to 2 and is logged as
                        // 33 percent. 100 percent gives bucket 5, which is logged as 83 percent.
                        p = (int)Math.Round(proportionOfFirmwareBytesTransferred * 100, MidpointRounding.AwayFromZero);
                        p = (int)(p / 16.7);

                        // A line is logged only when the bucket changes. i starts at -1 so the
                        // first packet is always logged.
                        if (p != i)
                        {
                            i = p;
                            System.Diagnostics.Debug.WriteLine("(" + (int)(p  * 16.7) + "%) Firmware packet #" + numberOfFirmwarePacketsTransferred + " of " + numberOfFirmwarePackets + ".");
                        }

                        // Transmit the firmware command packet.
                        {
                            cmd = numberOfFirmwarePacketsTransferred;
                            // In data packets the total-bytes field is zero. Only the initiate
                            // request carries the file length.
                            noFW = 0;

                            StreamTransceiver.CommandFirmware flCmdFirmware = new StreamTransceiver.CommandFirmware(cmd, len, noFW);
                            byte[] commandBytes = flCmdFirmware.ToBytes();
                            // The packet is the command header followed directly by the (padded)
                            // firmware data, and it is sent in a single write.
                            byte[] extendedCommandBytes = new byte[bytesRead + commandBytes.Length];

                            System.Array.Copy(commandBytes, 0, extendedCommandBytes, 0, commandBytes.Length);
                            System.Array.Copy(originalBuffer, 0, extendedCommandBytes, commandBytes.Length, bytesRead);

                            r = SendDataToAFlashLoader(extendedCommandBytes, FlashLoaderClient);
                        }

                        // 
                        // Receive the reply.
                        //
                        {
                            int minimumReplyLength = expectedReply.Length;
                            int maximumReplyLength = 128;
                            int maximumWaitTime = 5000;
                            reply = ReceiveDataFromAFlashLoader(FlashLoaderClient, minimumReplyLength, maximumReplyLength, maximumWaitTime);
                        }



                        // Obtain an object of the firmware reply class from the byte array received.
                        flReplyFirmware = flReplyFirmware.FromBytes(reply);

                        // Check the received message.
                        if (flReplyFirmware.result != 0)
                        {
                            error = true;
                            System.Diagnostics.Debug.WriteLine("ERROR! The " + reply.Length + "-byte reply (" + expectedReply.Length + " bytes expected) indicates reply code: " + flReplyFirmware.reply + ", reply length: " + flReplyFirmware.dataLength + " + 6, result code: " + flReplyFirmware.result + ", 'firmware bytesReceived' (actually the maximum firmware bytes allowed to be sent): " + flReplyFirmware.firmwareBytesReceived + ".");
                        }
                    }   // End of the while ((bytesRead = firmwareFileStream.Read(originalBuffer, bufferOffset, bufferLength)) > 0); statement.

                    if (error)
                    {
                        System.Diagnostics.Debug.WriteLine("An error occurred, so this operation will be aborted and the boot loader will remain in a state of waiting for another request to load firmware.");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine("Presumably we've now read and transmitted the entire firmware file.");
                    }

                }   // End of the 'using' statement for the 'firmwareFileStream' pointer.


                if (error)
                {
                    System.Diagnostics.Debug.WriteLine("An error occurred after transmitting " + numberOfFirmwareBytesTransferred + " out of the " + byteLengthOfFirmwareFile + " bytes (" + proportionOfFirmwareBytesTransferred + " percent) of firmware data, so abort the process!");
                }
                else
                {
                    //
                    // Transmit the Firmware Load Complete command.
                    //
                    System.Diagnostics.Debug.WriteLine("Transmit a Firmware Load Complete command.");
                    {
                        // Command -1 marks the end of the image. It is sent only if every data
                        // packet got a zero result. Its reply is logged but never checked.
                        short cmd = -1;
                        ushort len = 0;
                        uint noFW = 0;

                        StreamTransceiver.CommandFirmware flCmdFirmware = new StreamTransceiver.CommandFirmware(cmd, len, noFW);
                        byte[] commandBytes = flCmdFirmware.ToBytes();
                        System.Diagnostics.Debug.WriteLine("Firmware Complete command #" + cmd + " is " + commandBytes.Length + " bytes.");

                        r = SendDataToAFlashLoader(commandBytes, FlashLoaderClient);
                        System.Diagnostics.Debug.WriteLine("result " + r + " was returned by SendDataToAFlashLoader().  Now try to receive a reply.");


                        // 
                        // Receive the reply.
                        //
                        {
                            int minimumReplyLength = expectedReply.Length;
                            int maximumReplyLength = 128;
                            int maximumWaitTime = 5000;
                            System.Diagnostics.Debug.WriteLine("Try to receive a " + minimumReplyLength.ToString() + " to " + maximumReplyLength.ToString() + " byte response, with a " + maximumWaitTime.ToString() + " millisecond time limit.");
                            reply = ReceiveDataFromAFlashLoader(FlashLoaderClient, minimumReplyLength, maximumReplyLength, maximumWaitTime);
                            System.Diagnostics.Debug.WriteLine("This " + reply.Length.ToString() + " byte response was received:");
                            for (int j = 0; j < reply.Length; j++)
                            {
                                System.Diagnostics.Debug.WriteLine(j.ToString() + ") " + reply[j].ToString());
                            }
                        }



                        // 
                        // Check the received message.
                        //

                        // Obtain an object of the firmware reply class from the byte array received.
                        flReplyFirmware = flReplyFirmware.FromBytes(reply);

                        // Check the received message.
                        System.Diagnostics.Debug.WriteLine("The " + reply.Length + "-byte reply (" + expectedReply.Length + " bytes expected) indicates reply code: " + flReplyFirmware.reply + ", reply length: " + flReplyFirmware.dataLength + " + 6, result code: " + flReplyFirmware.result + ", firmware bytesReceived (details): " + flReplyFirmware.firmwareBytesReceived + ".");
                    }
                }

                System.Diagnostics.Debug.WriteLine("Close the connection.");
                // The connection is closed on both the success path and the error path. The early
                // returns close it themselves.
                FlashLoaderClient.Close();
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("An exception occurred trying to read and transmit the firmware file: " + e.Message);
                FlashLoaderClient.Close();
                return -9;
            }


            if (error)
            {
                System.Diagnostics.Debug.WriteLine("The firmware update was aborted when the operation was " + p + " percent complete.");

                // p here is the bucket index from 0 to 5, not a percentage, so error results run
                // from -1000 to -1005. They do not overlap the small negative codes -1 to -9.
                return -(1000 + p);
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("The firmware update appears to have been successful.");
            }

            return 0;
        }




        //
        // A method of class member function PrepareFlashLoaderControllerClient()
        //
        /// <summary>
        /// The PrepareFlashLoaderControllerClient() method prepares a FlashLoaderControllerClient class object to connect
        /// to a connected controller's hardcoded single-client server for conveying commands and accessing
        /// memory in the controlller.
        /// 
        /// The localIpAddressBytes[] argument is expected to be a four byte string coding the IPv4 address
        /// of the local computer's logical address.  This needs to match the local computer's designated
        /// IP address with which it has been designated to talk to the controller.
        ///
        /// The controllerIpAddressBytes[] argument is expected to be a four byte string coding the IPv4 address
        /// of the destination controller.
        /// </summary>
        /// <param name="localIpAddressBytes">
        /// An array of four 8-bit bytes containing the IPv4 Address of the local computer used for TCP 
        /// communications with the fluid system controller.
        /// </param>
        /// <param name="controllerIpAddressBytes">
        /// An array of four 8-bit bytes containing the IPv4 Address of the fluid system
        /// controller with which this computer configuration is designed to communicate
        /// via TCP.
        /// </param>
        /// <param name="tcpPort">
        /// The integer value of a TCP port over which the TCP client is commanded to
        /// communicate with the fluid dispense System Controller.
        /// </param>
        /// <returns>
        /// Zero.
        /// </returns>
        //
        // It is expected that PrepareFlashLoaderControllerClient() be called only once
        // after this FlashLoaderControllerClient object is created or re-initialized.
        //
        public int PrepareFlashLoaderControllerClient(byte[] localIpAddressBytes, byte[] controllerIpAddressBytes, int tcpPort)
        {
            // The client is cleared so that no connection from an earlier update is reused. The
            // TcpClient itself is not closed here.
            FlashLoaderClient = null;

            // Create the local and controller IPEndpoints.
            System.Diagnostics.Debug.WriteLine("Create local and controller IPEndpoints.");
            try
            {
                LocalIpAddress = new IPAddress(localIpAddressBytes);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("An exception occurred trying to create an IPAddress from the local IP address bytes: " + e.Message);
            }
            // If the address bytes were rejected, LocalIpAddress keeps its previous value, which
            // is null on a new object.
            System.Diagnostics.Debug.WriteLine("Local IP address: " + LocalIpAddress.ToString() + ".");
            try
            {
                ControllerIpAddress = new IPAddress(controllerIpAddressBytes);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("An exception occurred trying to create an IPAddress from the controller's IP address bytes: " + e.Message);
            }
            System.Diagnostics.Debug.WriteLine("Controller IP address:" + ControllerIpAddress.ToString());

            try
            {
                int localTcpPort = 0;
                // Port zero lets the operating system choose the local port, so only the local
                // address is fixed by the caller.
                LocalEndpoint = new IPEndPoint(LocalIpAddress, localTcpPort);
                System.Diagnostics.Debug.WriteLine("localTcpPort: " + localTcpPort.ToString() + ".");
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("An exception occurred trying to create the local IPEndpoint: " + e.Message);
            }
            try
            {
                FlashLoaderTcpPort = tcpPort;
                FlashLoaderEndpoint = new IPEndPoint(ControllerIpAddress, FlashLoaderTcpPort);
                System.Diagnostics.Debug.WriteLine("FlashLoaderTcpPort: " + FlashLoaderTcpPort.ToString() + ".");
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("An exception occurred trying to create the controller IPEndpoint: " + e.Message);
            }

            // This always returns zero, even when one of the steps above threw.
            return 0;
        }   // End of PrepareFlashLoaderControllerClient() class member function




        //
        // Information about the public member function ConnectToAControllerServer().
        //
        /// <summary>
        /// ConnectToAControllerServer() attempts to open a TCP client connection to the controller's server.
        /// The maximumConnectAttempts argument is an expectation of the number of ties to iterate to 
        /// repeat the attempt in case it fails.  If the client connection is established
        /// successfully, the method will return and the client will have connected
        /// to the server so that they may communicate via TCP.
        /// </summary>
        #region public TcpClient ConnectToAControllerServer(IPEndPoint localEndpoint, IPEndPoint remoteServerEndpoint, int maximumConnectAttempts)
        /// <param name="localEndpoint">
        /// The local IPEndpoint to which the TCP client is bound.
        /// </param>
        /// <param name="remoteServerEndpoint">
        /// The IPEndpoint of the controller's server.
        /// </param>
        /// <param name="maximumConnectAttempts">
        /// The integer number of times the method will repeat the attempt to bind and connect if the attempt fails.
        /// </param>
        /// <returns>
        /// The method returns the TcpClient, which is connected if the attempt succeeded.
        /// It may be null or unconnected if the attempt failed.
        /// </returns>
        public TcpClient ConnectToAControllerServer(IPEndPoint localEndpoint, IPEndPoint remoteServerEndpoint, int maximumConnectAttempts)
        {
            TcpClient tcpClient = null;
            bool createdTcpClient = false;

            try
            {
                int bindAndConnectAttempts = 0;

                do
                {
                    // A new socket is built on every attempt, because a socket whose bind or
                    // connect has failed cannot be bound again.
                    System.Diagnostics.Debug.WriteLine("Construct a new TcpClient() each time we try to connect, and before binding it to the local IPEndpoint, set .NoDelay to true and make sure .ExclusiveAddressUse is false (the default).");
                    tcpClient = new TcpClient();

                    if (tcpClient != null)
                    {
                        if (tcpClient.Client != null)
                        {
                            try
                            {
                                System.Diagnostics.Debug.WriteLine("Prior to binding, NoDelay is " + tcpClient.NoDelay.ToString() + " (and .Client.NoDelay is " + tcpClient.Client.NoDelay.ToString() + "), ExclusiveAddressUse is " + tcpClient.ExclusiveAddressUse.ToString() + ", (and .Client.ExclusiveAddressUse is " + tcpClient.Client.ExclusiveAddressUse.ToString() + "), Connected is " + tcpClient.Connected.ToString() + ".");
                                tcpClient.NoDelay = true;
                                tcpClient.ExclusiveAddressUse = false;

                                object isReuseAddress = tcpClient.Client.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress);
                                System.Diagnostics.Debug.WriteLine("Prior to binding, SocketOptionName.ReuseAddress is '" + isReuseAddress.ToString() + "'.");
                                // ReuseAddress has to be set before Bind to have any effect. It
                                // lets the same local address be bound again right after an
                                // earlier connection closed.
                                tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                                isReuseAddress = tcpClient.Client.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress);
                                System.Diagnostics.Debug.WriteLine("Prior to binding, we have SetSocketOption() to enable ReuseAddress.  So now SocketOptionName.ReuseAddress is '" + isReuseAddress.ToString() + "'.");
                            }
                            catch (SocketException se)
                            {
                                System.Diagnostics.Debug.WriteLine("TcpClient.NoDelay and .ExclusiveAddressUse Socket exception '" + se.ToString() + "' (" + se.NativeErrorCode.ToString() + ") occurred trying to bind the newly constructed TCP client - TcpClient.Client.Bind(localEndpoint);: " + se.Message + "\nInnerException: " + se.InnerException + ".");
                            }
                            catch (Exception e)
                            {
                                System.Diagnostics.Debug.WriteLine("TcpClient.NoDelay and .ExclusiveAddressUse exception: '" + e.Message + "'.");
                            }



                            try
                            {
                                // Bind the socket to the local endpoint.
                                System.Diagnostics.Debug.WriteLine("Bind the socket to the local IPEndpoint.");
                                // Binding to the chosen local endpoint makes the connection leave
                                // from that address. This matters when the computer has more than
                                // one network interface.
                                tcpClient.Client.Bind(localEndpoint);
                                System.Diagnostics.Debug.WriteLine("After binding, IsBound is " + tcpClient.Client.IsBound.ToString() + ", NoDelay is " + tcpClient.NoDelay.ToString() + " (and .Client.NoDelay is " + tcpClient.Client.NoDelay.ToString() + "), ExclusiveAddressUse is " + tcpClient.ExclusiveAddressUse.ToString() + ", (and .Client.ExclusiveAddressUse is " + tcpClient.Client.ExclusiveAddressUse.ToString() + "), Connected is " + tcpClient.Connected.ToString() + ".");
                            }
                            catch (SocketException se)
                            {
                                System.Diagnostics.Debug.WriteLine("A Socket exception '" + se.SocketErrorCode.ToString() + "' (" + se.NativeErrorCode.ToString() + ") occurred trying to bind the newly constructed TCP client - TcpClient.Client.Bind(localEndpoint);: " + se.Message + "\nInnerException: " + se.InnerException + ".");
                                if (tcpClient.Connected && tcpClient.GetStream() != null)
                                {
                                    tcpClient.GetStream().Dispose();
                                }
                                tcpClient.Close();
                                // Setting tcpClient to null is what sends control to the
                                // failed-bind branch below. It also makes the method return null
                                // if this was the final attempt.
                                tcpClient = null;
                            }
                            catch (Exception e)
                            {
                                System.Diagnostics.Debug.WriteLine("An exception occurred trying to bind the newly constructed TCP client - TcpClient.Client.Bind(localEndpoint);: '" + e.Message + "'.");
                                if (tcpClient.Connected && tcpClient.GetStream() != null)
                                {
                                    tcpClient.GetStream().Dispose();
                                }
                                tcpClient.Close();
                                tcpClient = null;
                            }


                            if (tcpClient != null && tcpClient.Client.IsBound)
                            {
                                //
                                // Attempt to connect to the controller's server.
                                //
                                const int connectAttemptsPerBind = 1;
                                int connectAttempt = 0;

                                do
                                {
                                    // Try to connect.
                                    try
                                    {
                                        // This next line appears to block until the connection is established.
                                        System.Diagnostics.Debug.WriteLine("Now try to connect to the controller's server.  If there's no error, this will block till we connect.");
                                        // This blocks until connected or until the operating
                                        // system gives up. The exception is swallowed, and success
                                        // is judged only by Connected afterwards.
                                        tcpClient.Connect(remoteServerEndpoint);

                                        System.Diagnostics.Debug.WriteLine("Evidentally we have connected to the controller's server.");
                                    }
                                    catch (SocketException se)
                                    {
                                        System.Diagnostics.Debug.WriteLine("TcpClient.Connect() Socket exception '" + se.ToString() + "' (" + se.NativeErrorCode.ToString() + "): " + se.Message + "\nInnerException: " + se.InnerException + ".");
                                    }
                                    catch (Exception e)
                                    {
                                        System.Diagnostics.Debug.WriteLine("TcpClient.Connect() exception: '" + e.Message + "'.");
                                    }

                                    // Before returning, print part of the status for the developer's information.
                                    if (tcpClient.Connected)
                                    {
                                        createdTcpClient = true;

                                        // Include the number of tries, if any, actually attempted in the debug screen output.
                                        if (connectAttempt > 0)
                                        {
                                            System.Diagnostics.Debug.WriteLine("Hurray! Attempt #" + connectAttempt.ToString() + " succeeded in connecting.");
                                        }
                                        System.Diagnostics.Debug.WriteLine("Connected: " + tcpClient.Connected.ToString() + ", ExclusiveAddressUse: " + tcpClient.ExclusiveAddressUse.ToString() + ", NoDelay is " + tcpClient.NoDelay.ToString() + " (and .Client.NoDelay is " + tcpClient.Client.NoDelay.ToString() + ").");
                                        if (bindAndConnectAttempts > 0)
                                        {
                                            System.Diagnostics.Debug.WriteLine("Hurray! Attempt #" + connectAttempt.ToString() + " succeeded in binding and connecting.");
                                        }
                                    }
                                    else
                                    {
                                        connectAttempt++;
                                        System.Diagnostics.Debug.WriteLine("Attempt #" + connectAttempt.ToString() + " of " + connectAttemptsPerBind + " to CONNECT failed to connect. After sleeping 1 second, we can try up to " + connectAttemptsPerBind.ToString() + " times. (ExclusiveAddressUse: " + tcpClient.ExclusiveAddressUse.ToString() + ", NoDelay is " + tcpClient.NoDelay.ToString() + ", Linger is " + tcpClient.LingerState.Enabled.ToString() + " with time = " + tcpClient.LingerState.LingerTime.ToString() + ").");

                                        if (connectAttempt < connectAttemptsPerBind)
                                        {
                                            // Wait a little while to give the server-side a chance to get its act together if need be.
                                            Thread.Sleep(SleepTimeBetweenAttemptsToConnect);
                                        }
                                        else
                                        {
                                            // We've tried to connect, and even sleep a while, several times.
                                            bindAndConnectAttempts++;
                                            System.Diagnostics.Debug.WriteLine("Attempt #" + bindAndConnectAttempts.ToString() + " of " + maximumConnectAttempts.ToString() + " to bind and then CONNECT failed.");

                                            if (bindAndConnectAttempts < maximumConnectAttempts)
                                            {
                                                // Wait a little while to give the server-side a chance to get its act together if need be.
                                                Thread.Sleep(SleepTimeBetweenAttemptsToBindAndConnect);
                                            }
                                        }
                                    }

                                } while ((!createdTcpClient) && (connectAttempt > 0) && (connectAttempt < connectAttemptsPerBind));
                            }
                            else
                            {
                                bindAndConnectAttempts++;
                                System.Diagnostics.Debug.WriteLine("Attempt #" + bindAndConnectAttempts.ToString() + " of " + maximumConnectAttempts.ToString() + " to BIND and then connect failed.");

                                if (bindAndConnectAttempts < maximumConnectAttempts)
                                {
                                    // Wait a little while to give the server-side a chance to get its act together if need be.
                                    Thread.Sleep(SleepTimeBetweenAttemptsToBind);
                                }
                            }
                            // End of "if ConnectedClient.IsBound"
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine("Sorry, we couldn't get access to the TCP client's socket.  It is null after instantiation of the TcpClient.");
                        }
                        // End of "if ConnectedClient.Client"
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine("Sorry, we couldn't construct a new TcpClient().  The result is null.");
                    }

                    // End of "if ConnectedClient"

                    if ((!createdTcpClient) && (bindAndConnectAttempts > 0) && (bindAndConnectAttempts < maximumConnectAttempts))
                    {
                        if (tcpClient != null)
                            tcpClient.Close();
                        tcpClient = null;

                        System.Diagnostics.Debug.WriteLine("Having (disposed?) and closed and nullified everything, try again with a new TcpClient.");
                    }
                } while ((!createdTcpClient) && (bindAndConnectAttempts > 0) && (bindAndConnectAttempts < maximumConnectAttempts));
                // End of "while ((!createdTcpClient) && (bindAndConnectAttempts > 0) && (bindAndConnectAttempts < maximumConnectAttempts))"
            }
            catch (SocketException se)
            {
                System.Diagnostics.Debug.WriteLine("A Socket exception '" + se.ToString() + "' (" + se.NativeErrorCode.ToString() + ") occurred trying to construct and prepare a new TcpClient();: " + se.Message + "\nInnerException: " + se.InnerException + ".");
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("An exception occurred trying to construct and prepare a new TcpClient();: '" + e.Message + "'.");
            }
            
            return tcpClient;
        }
        #endregion   // End of ConnectToAControllerServer() method



        //
        // Information about the public member function SendDataToAFlashLoader().
        //
        /// <summary>
        /// The public member function SendDataToAFlashLoader() transmits a stream of command message bytes
        /// in the <paramref name="dataToSend"/> argument to the connected remote controller
        /// via the NetworkStream of the connected TcpClient in the
        /// <paramref name="flashLoaderClient"/> argument.
        /// The method normally returns zero.  A negative
        /// value indicates an error condition that prevented transmission of the
        /// command.
        /// </summary>
        /// <param name="dataToSend">
        /// A small stream of data conveyed in an array of 8-bit bytes that
        /// together encode the command to be transmitted to the connected remote controller.
        /// </param>
        /// <param name="flashLoaderClient">
        /// A local pointer to a presumed-to-exist and connected TcpClient.  
        /// </param>
        /// <returns>
        /// The method returns an integer result code:
        /// <para>
        /// Zero indicates that the data was written.
        /// </para>
        /// <para>
        /// Negative values normally indicate an error condition as 
        /// described in the source code.
        /// </para>
        /// </returns>
        public int SendDataToAFlashLoader(byte[] dataToSend, TcpClient flashLoaderClient)
        {
            try
            {
                // The negative codes from -1 to -6 tell apart a null client, a client that is not
                // connected, a null socket, a failed GetStream, a null stream and a failed Write.
                if (flashLoaderClient != null)
                {
                    if (flashLoaderClient.Connected)
                    {
                        if (flashLoaderClient.Client != null)
                        {
                            NetworkStream clientStream = null;

                            try
                            {
                                clientStream = flashLoaderClient.GetStream();
                            }
                            catch (Exception e)
                            {
                                System.Diagnostics.Debug.WriteLine("An error occurred trying to tcpClient.GetStream();: '" + e.Message + "'.");
                                return -4;
                            }

                            if (clientStream != null)
                            {
                                try
                                {
                                    clientStream.Write(dataToSend, 0, dataToSend.Length);
                                }
                                catch (Exception e)
                                {
                                    System.Diagnostics.Debug.WriteLine("An exception occurred trying to clientStream.Write(dataToSend, 0, dataToSend.Length): '" + e.Message + "'.");
                                    return -6;
                                }
                            }
                            else
                            {
                                System.Diagnostics.Debug.WriteLine("null <= dispenseRequestClient.GetStream().");
                                return -5;
                            }
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine("Sorry, we couldn't get access to the TCP client's socket.  It is null after instantiation of the TcpClient.");
                            return -3;
                        }
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine("Sorry, the TcpClient() is not connected.");
                        return -2;
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("Sorry, the TcpClient() is null.");
                    return -1;
                }
            }
            catch (SocketException se)
            {
                System.Diagnostics.Debug.WriteLine("A Socket exception '" + se.ToString() + "' (" + se.NativeErrorCode.ToString() + ") occurred trying to construct and prepare a new TcpClient();: " + se.Message + "\nInnerException: " + se.InnerException);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("An exception occurred trying to send data to a controller's TCP server: " + e.Message);
            }

            // Exceptions caught by the outer handlers also reach this line, so zero does not by
            // itself prove that the write happened.
            return 0;
        }

        /// <summary>
        /// ReceiveDataFromAFlashLoader() method receives a message of at least "minimumBytesToRead" bytes 
        /// as a byte array, returned as the reply.  The minimumBytesToRead is an expectation.
        /// The method may return even if fewer bytes than requested are received.
        /// </summary>
        /// <returns>
        /// The bytes received, or an empty array if nothing could be received.
        /// </returns>
        public byte[] ReceiveDataFromAFlashLoader(TcpClient tcpClient, int minimumBytesToRead, int maximumBytesToRead, int timeoutMilliseconds)
        {
            try
            {
                if (tcpClient != null)
                {
                    if (tcpClient.Connected)
                    {
                        if (tcpClient.Client != null)
                        {
                            NetworkStream clientStream = null;

                            try
                            {
                                clientStream = tcpClient.GetStream();
                            }
                            catch (Exception e)
                            {
                                System.Diagnostics.Debug.WriteLine("An error occurred trying to tcpClient.GetStream();: '" + e.Message);
                            }

                            if (clientStream != null)
                            {
                                try
                                {
                                    // On the socket, this sets how long the first byte may take. A
                                    // timeout shows up from the stream as an IOException and goes
                                    // to the handler that returns the partial data.
                                    tcpClient.Client.ReceiveTimeout = timeoutMilliseconds;
                                }
                                catch (Exception e)
                                {
                                    System.Diagnostics.Debug.WriteLine("An error occurred trying to assign the tcpClient.ReceiveTimeout to " + timeoutMilliseconds.ToString() + ": '" + e.Message);
                                }

                                int totalBytesRead = 0;

                                // Declare and initialize the receive buffer.
                                byte[] result = new byte[maximumBytesToRead];

                                while (totalBytesRead < minimumBytesToRead)
                                {
                                    try
                                    {
                                        // Reading one byte at a time never takes more than
                                        // minimumBytesToRead bytes from the stream.
                                        int bytesRead = clientStream.Read(result, totalBytesRead, 1);
                                        totalBytesRead += bytesRead;

                                        // The connection has been closed by the controller.
                                        if (bytesRead == 0)
                                            break;
                                    }
                                    catch (SocketException se)
                                    {
                                        if (se.ErrorCode == 10060)
                                        {
                                            // ErrorCode 10060 indicates that data wasn't received in the expected time limit.
                                            System.Diagnostics.Debug.WriteLine("Nothing was received within the (current) time limit. Sockets (ErrorCode 10060) exception: '" + se.Message);
                                        }
                                        else
                                        {
                                            System.Diagnostics.Debug.WriteLine("A Sockets exception ErrorCode " + se.ErrorCode.ToString() + " occurred trying to tcpClientStream.Read(buffer, bytesRead, 1) the last " + (minimumBytesToRead - totalBytesRead).ToString() + " remaining bytes: '" + se.Message);
                                        }

                                        // Every error path returns the bytes gathered so far,
                                        // trimmed to length, and an empty array if nothing
                                        // arrived. It never returns null.
                                        byte[] newReturn = new byte[totalBytesRead];
                                        Array.Copy(result, newReturn, totalBytesRead);

                                        return newReturn;
                                    }
                                    catch (System.IO.IOException ioe)
                                    {
                                        System.Diagnostics.Debug.WriteLine("A System.IO.IOException exception HResult (unknown) occurred trying to tcpClientStream.Read(buffer, bytesRead, 1) the last " + (minimumBytesToRead - totalBytesRead).ToString() + " remaining bytes: '" + ioe.Message);

                                        byte[] newReturn = new byte[totalBytesRead];
                                        Array.Copy(result, newReturn, totalBytesRead);

                                        return newReturn;
                                    }
                                    catch (Exception e)
                                    {
                                        System.Diagnostics.Debug.WriteLine("A general exception occurred trying to tcpClientStream.Read(buffer, bytesRead, 1) the last " + (minimumBytesToRead - totalBytesRead).ToString() + " remaining bytes: '" + e.Message);

                                        byte[] newReturn = new byte[totalBytesRead];
                                        Array.Copy(result, newReturn, totalBytesRead);

                                        return newReturn;
                                    }


                                    if (totalBytesRead < minimumBytesToRead)
                                    {
                                        if (timeoutMilliseconds > 0)
                                        {
                                            // After the first byte, the rest of the reply must
                                            // arrive with no more than 10 ms between bytes. The
                                            // long timeout applies only to the wait for the reply
                                            // to begin.
                                            clientStream.ReadTimeout = 10;
                                        }
                                    }
                                }
                            
                                if (totalBytesRead < minimumBytesToRead)
                                {
                                    // A short reply is returned anyway, and the caller decodes it
                                    // without checking its length.
                                    System.Diagnostics.Debug.WriteLine("Unfortunately we read " + (minimumBytesToRead - totalBytesRead).ToString() + " fewer bytes than we think we need.  But I guess we'll proceed anyway.");
                                }

                                byte[] rtn = new byte[totalBytesRead];
                                Array.Copy(result, rtn, totalBytesRead);

                                return rtn;
                            }
                            else
                            {
                                System.Diagnostics.Debug.WriteLine("We can't get the 'stream' from this TcpClient;  null <= tcpClient.GetStream().");
                                return new byte[0];
                            }
                            //
                            // End of "if (clientStream != null)"
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine("Sorry, we couldn't get access to the TCP client's socket.  It is null.");
                            return new byte[0];
                        }
                        //
                        // End of "if (tcpClient.Client != null)"
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine("Sorry, the TcpClient() is not connected.");
                        return new byte[0];
                    }
                    //
                    // End of "if (tcpClient.Connected)"
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("Sorry, the TcpClient is null.");
                    return new byte[0];
                }
                //
                // End of "if (tcpClient != null)"
            }
            catch (SocketException se)
            {
                System.Diagnostics.Debug.WriteLine("A Socket exception '" + se.ToString() + "' (" + se.NativeErrorCode.ToString() + ") occurred trying to receive data with a TcpClient: " + se.Message + "\nInnerException: " + se.InnerException);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("An exception occurred trying to construct and prepare a new TcpClient();: '" + e.Message + "'.");
            }
            //
            // End of error trap for main body of function.

            System.Diagnostics.Debug.WriteLine("The end. We're done with the communications.  We're returning the an empty reply message.");
            return new byte[0];
        }



        //
        // Information about the VerifyLocalIPConfigurationSettings() class method.
        //
        /// <summary>
        /// VerifyLocalIPConfigurationSettings() compares the specified info about the computer's IP
        /// configuration settings with information obtained by querying the system.
        /// </summary>
        //
        /// <returns>
        /// Result is Boolean true if the specified local IP address matches the address of
        /// one of the IP adapters.
        /// </returns>
        //
        // A runtime method:  public bool VerifyLocalIPConfigurationSettings(...)
        //
        #region public bool VerifyLocalIPConfigurationSettings(...)
        public bool VerifyLocalIPConfigurationSettings(IPAddress localIpAddress, IPAddress controllerSubnetMask, IPAddress controllerDefaultGateway, out bool foundLocalIpAddress, out bool foundSubnetMask, out bool foundDefaultGateway)
        {
            // result becomes true only on an exact match between the given local address and an
            // IPv4 address on some adapter. The mask and gateway are reported only through the out
            // flags.
            bool result = false;
            bool foundOtherLocalIpAddress = false;
            foundLocalIpAddress = false;
            foundSubnetMask = false;
            foundDefaultGateway = false;
            byte[] foundLocalIPBytes = new byte[] { 0, 0, 0, 0 };
            // This array is only overwritten with the matched address bytes and is never read
            // afterwards.
            byte[] specifiedLocalIPBytes = new byte[] { 10, 10, 10, 100 };
            byte[] specifiedSubnetmaskBytes = new byte[] { 0, 0, 0, 0 };
            int i = 0;

            try
            {
                // Convert the IP Endpoint info into local strings for debugging & comparison with the acquired IP configuration data.
                string localIpAddressString = localIpAddress.ToString();
                string controllerDefaultGatewayString = controllerDefaultGateway.ToString();
                string controllerSubnetMaskString = controllerSubnetMask.ToString();

                System.Diagnostics.Debug.WriteLine("The specified local IP address is " + localIpAddressString + ", default gateway is " + controllerDefaultGatewayString + ", subnetMask is " + controllerSubnetMaskString + ".");

                // Go get the network interface information.
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();


                //
                // List the IP addresses and gateway info.
                //

                System.Diagnostics.Debug.WriteLine("Here is some information about this computer's IP addresses.");
                // For each NIC found, list the statistics about the IP configuration.
                foreach (NetworkInterface adapter in interfaces)
                {
                    i++;
                    int j = 0;

                    // For each IP address in the NIC driver, report its information.
                    foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                    {
                        j++;
                        // Only IPv4 addresses are compared. Addresses and masks are compared as
                        // dotted strings, so the formats must match exactly.
                        if (unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            // What is the IP address?
                            string ipAddressFound = unicast.Address.ToString();


                            // What is the subnetmask?

                            string subnetmask = unicast.IPv4Mask.ToString();
                            
                            System.Diagnostics.Debug.WriteLine("Interface " + i + " InterNetwork IP address " + j.ToString() + " is " + unicast.Address.ToString() + " (type " + unicast.GetType().ToString() + ").");

                            //
                            // Compare the IP address under review and the information acquired about the specified IP address.
                            //
                            if (localIpAddressString.Equals(ipAddressFound))
                            {
                                foundLocalIpAddress = true;

                                // The IP address found matches the specified local IP address.
                                result = true;

                                foundLocalIPBytes = unicast.Address.GetAddressBytes();

                                System.Diagnostics.Debug.WriteLine("IP address " + ipAddressFound + " matches the assigned local IP address.");

                                System.Array.Copy(foundLocalIPBytes, specifiedLocalIPBytes, 4);

                                // If its default subnetmask doesn't match the intended value, it's not ready to use properly,
                                // or has even been left in DHCP mode?!
                                if (controllerSubnetMaskString.Equals(subnetmask))
                                {
                                    foundSubnetMask = true;
                                    System.Diagnostics.Debug.WriteLine("Subnet mask " + subnetmask + " matches the assigned subnet mask.");
                                }
                                else
                                {
                                    System.Diagnostics.Debug.WriteLine("Subnet mask " + subnetmask + " DOESN'T match the assigned subnet mask.");
                                }
                            }
                            else
                            {
                                // Any other local address that carries the expected mask is
                                // remembered. It is used after the loop as a fallback for
                                // foundSubnetMask.
                                if (controllerSubnetMaskString.Equals(subnetmask))
                                {
                                    foundOtherLocalIpAddress = true;
                                    System.Diagnostics.Debug.WriteLine("Subnet mask " + subnetmask + " matches the assigned subnet mask (for an IP address that doesn't match).");
                                }
                                else
                                {
                                    System.Diagnostics.Debug.WriteLine("The IPv4Mask is " + subnetmask + " (for an IP address that doesn't match).");
                                }
                            }
                        }
                    }

                    // Do the same thing for the gateway IP address.

                    // For each gateway address in the NIC driver, report its information.
                    int k = 0;
                    IPInterfaceProperties p = adapter.GetIPProperties();
                    // The gateway is matched on any adapter, not only on the one holding the local
                    // address, so foundDefaultGateway can be true even when the address was not
                    // found.
                    foreach (GatewayIPAddressInformation g in p.GatewayAddresses)
                    {
                        k++;
                        if ((g.Address.AddressFamily).Equals(System.Net.Sockets.AddressFamily.InterNetwork))
                        {
                            string gatewayAddress = g.Address.ToString();

                            System.Diagnostics.Debug.WriteLine("Interface " + i + " InterNetwork Gateway address " + k.ToString() + " is " + g.Address.ToString() + " (type " + g.GetType().ToString() + ").");
                            
                            // If it's the same as intended, fine.
                            if (controllerDefaultGatewayString.Equals(gatewayAddress))
                            {
                                foundDefaultGateway = true;
                                System.Diagnostics.Debug.WriteLine("Default Gatetway " + gatewayAddress + " matches the assigned default gateway.");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception leaves the flags as they were at that moment. Interfaces not yet
                // examined are not checked.
                System.Diagnostics.Debug.WriteLine("An exception occurred trying to validate the assigned system IP address: " + e.Message);
            }

            // If we didn't find an exact match for the local IP address, but we found another address
            // that matches the subnetmask, this indicates that we're probably not completely messed up,
            // and may in fact be able use that particular IP connection.
            if ((!foundLocalIpAddress) && foundOtherLocalIpAddress)
            {
                foundSubnetMask = true;
            }

            // Return the flag indicating that it's probably got the settings necessary for it to communicate with a particular pump/controller.
            return (result);
        }
        #endregion   // End of VerifyLocalIPConfigurationSettings() runtime class method definition
    }
}
