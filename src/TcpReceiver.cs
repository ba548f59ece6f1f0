using System;
using System.Diagnostics;
using System.Net.Sockets;

namespace DalroNor
{
	/// <summary>
	/// The message layouts are inherited so the receiver shares the same assembly and namespace as
	/// the structs.
	/// </summary>
	public class TcpReceiver : StreamTransceiver
	{

		//*************************************************************************************
		//
		// Reads the TcpClient's stream one byte at a time.  The first Read() blocks for at most
		// timeoutMilliseconds; every later Read() blocks for at most 10 ms.  The message type
		// byte at offset 6 determines how many bytes make up the complete message.
		//
		//*************************************************************************************
		public byte[] ReceiveTcpStreamData(TcpClient tcpClient, int minimumBytesToRead, int maximumBytesToRead, int timeoutMilliseconds)
		{
			byte[] receivedData;
			int bytesRead = 0;

			bool dowork = true;

			bool firstChunk = true;
			byte type = 0x00;

			// Default length for types that declare none. It is only applied for types above 0x80,
			// through the default case.
			int minSize = 10;
			// Zero means the type has a fixed length. Otherwise it is the offset of a 2-byte
			// little-endian count that extends minSize.
			int minOffset = 0;
			short rawData = 0;

			// Zero and negative values both become zero, which the socket treats as no time limit.
			if (timeoutMilliseconds < 1)
			{
				timeoutMilliseconds = 0;
				Debug.WriteLine("Set the ReceiveTimeout of this TcpClient's socket to zero, indicating no time limit.");
			}
			else
			{
				Debug.WriteLine("Set the (initial) ReceiveTimeout of this TcpClient's socket to " + timeoutMilliseconds.ToString() + " milliseconds.  (After the first attempt, the timeout is set to 10 ms.)");
			}

			Debug.WriteLine("Try to receive a minimum of " + minimumBytesToRead.ToString() + " bytes and a maximum of " + maximumBytesToRead.ToString() + " bytes.");

			// The largest message that can be returned. Every computed length is clamped to this
			// size.
			byte[] buffer = new byte[maximumBytesToRead];

			NetworkStream tcpClientStream = null;
			try
			{
				tcpClientStream = tcpClient.GetStream();
			}
			catch (Exception ex)
			{
				Debug.WriteLine("An error occurred trying to tcpClient.GetStream();: '" + ex.Message);
			}
			if (tcpClientStream == null)
			{
				Debug.WriteLine("We can't get the 'stream' from this TcpClient;  null <= tcpClient.GetStream().");
				return new byte[0];
			}

			//
			// Now assign our stream its own timeout.  (It can give us a null stream object, so we don't want to wait
			// until we call Read());
			//
			Debug.WriteLine("Set the ReceiveTimeout of this TcpClient's socket to " + timeoutMilliseconds.ToString() + " milliseconds.");
			try
			{
				// Applies only to the first Read. Later reads switch the stream's ReadTimeout to
				// 10 ms, so a gap between bytes ends the message early.
				tcpClient.Client.ReceiveTimeout = timeoutMilliseconds;
				Debug.WriteLine("tcpClient.Connected is " + tcpClient.Connected.ToString() + " and IsBound is " + tcpClient.Client.IsBound.ToString() + ".");
				Debug.WriteLine("tcpClient.Client.LocalEndpoint " + tcpClient.Client.LocalEndPoint.ToString() + ", ...RemoteEndpoint " + tcpClient.Client.RemoteEndPoint.ToString() + ".");
			}
			catch (Exception ex)
			{
				Debug.WriteLine("An exception occurred trying to assign a ReceiveTimeout to the TCP client's socket: '" + ex.Message);
				return new byte[0];
			}



			//
			// Now wait a while for a message
			//
			Debug.WriteLine("Now wait a while for a message ...");
			try
			{
				// minimumBytesToRead grows once the type, and possibly the count field, has been
				// read. The loop then keeps reading until the whole message is in.
				while ( bytesRead < minimumBytesToRead )
				{
					// Read the next byte, iteratively - blocking on the Read()
					// to timeout after timeoutMilliseconds time exceeded
					//
					try
					{
						// Reads one byte at a time so no bytes past the computed message end are
						// taken from the stream. Read returns 0 once the peer has closed the
						// connection, and the bytes gathered so far are returned.
						int count = tcpClientStream.Read(buffer, bytesRead, 1);
						if (count == 0)
						{
							break;
						}
						bytesRead = bytesRead + count;
					}
					catch (System.Net.Sockets.SocketException sktEx)
					{
						// 10060 is the Winsock timed-out code. It is logged differently, but in
						// every failure case the bytes gathered so far are returned.
						if (sktEx.ErrorCode == 10060)
						{
							Debug.WriteLine("Nothing was received within the (current) time limit. Sockets (ErrorCode 10060) exception: '" + sktEx.Message);
						}
						else
						{
							Debug.WriteLine("A Sockets exception ErrorCode " + sktEx.ErrorCode.ToString() + " occurred trying to tcpClientStream.Read(buffer, bytesRead, 1) the last " + (minimumBytesToRead - bytesRead).ToString() + " remaining bytes: '" + sktEx.Message);
						}

						receivedData = new byte[bytesRead];
						Array.Copy(buffer, receivedData, bytesRead);
						return receivedData;
					}
					catch (System.IO.IOException ioEx)
					{
						Debug.WriteLine("[TcpReceiver.ReceiveTcpStreamData] A System.IO.IOException exception HResult (unknown) occurred trying to tcpClientStream.Read(buffer, bytesRead, 1) the last " + (minimumBytesToRead - bytesRead).ToString() + " remaining bytes: '" + ioEx.Message + "'.");
						receivedData = new byte[bytesRead];
						Array.Copy(buffer, receivedData, bytesRead);
						return receivedData;
					}
					catch (Exception ex)
					{
						Debug.WriteLine("A general exception occurred trying to tcpClientStream.Read(buffer, bytesRead, 1) the last " + (minimumBytesToRead - bytesRead).ToString() + " remaining bytes: '" + ex.Message);
						receivedData = new byte[bytesRead];
						Array.Copy(buffer, receivedData, bytesRead);
						return receivedData;
					}

					if (bytesRead < minimumBytesToRead)
					{
						// Only shortened when a limit was set, so a zero timeout stays unlimited.
						if (timeoutMilliseconds > 0)
						{
							tcpClientStream.ReadTimeout = 10;
						}
					}


					if (dowork)
					{

						//
						// decide what we know from the type
						//
						if (firstChunk)
						{
							// read type => record length
							if (bytesRead >= 7)
							{
								firstChunk = false;
								type = buffer[6]; // stx, ee, ff, CC, !!!type!!, data[0]

								// A type of 0x20 is a Whazzup reply that was coded as a Whazzup command.
								if (type == 0x20)
								{
									Debug.WriteLine("This is a undoubtedly a Whazzup reply that was mistakenly coded as a Whazzup command, so we've corrected this.");
									type = 0xA0;
								}

								//
								// IMPORTANT!!! This is where we set the MINIMUM NUMBER of Bytes to read in.
								//
								switch (type)
								{
									case 0x01:      //ACTUATE_VALVE_STRUCTURE_MESSAGE_TYPE:       //   (1)
										minSize = 12; dowork = false;
										break;

									case 0x02:      // CONFIGURE_FROM_PMAC_STRUCTURE_MESSAGE_TYPE:  //  (2)
										minSize = 20; dowork = false;
										break;

									case 0x03:      // SET_IP_ADDRESS_STRUCTURE_MESSAGE_TYPE:       // (3) 
										minSize = 12; dowork = false;
										break;

									case 0x04:      // SET_MAC_ADDRESS_STRUCTURE_MESSAGE_TYPE:      // (4)
										minSize = 20; dowork = false;
										break;

									case 0x05:      // FIRMWARE_UPDATE_STRUCTURE_MESSAGE_TYPE:      // (5)
										minSize = 12; dowork = false;
										break;

									case 0x06:      // WATCHDOG_RX_REACTION_STRUCTURE_MESSAGE_TYPE: // (6)

										// The Watchdog Timer Reset Command (WDTR) is a single byte and requires no reply.
										minSize = 10;     minOffset = 8;

										break;

									case 0x07:      // WHAZZUP_REPLY_STRUCTURE_MESSAGE_TYPE:        // (7)
										minSize = 22;
										dowork = false;
										break;

									case 0x08:
										minSize = 38; dowork = false;
										break;

									case 0x14:      // DELIVERY_COMMAND_STRUCTURE_MESSAGE_TYPE:     // (20)

										// The command Delivery message is a single byte and requires no reply.
										minSize = 10;     minOffset = 8;

										break;

									case 0x15:      // INCREMENTAL_ACQUIRE_COMMAND_STRUCTURE_MESSAGE_TYPE: // (21)

										// The command IncrementalAcquire message is a single byte and requires no reply.
										minSize = 11;     minOffset = 9;

										break;

									case 0x16:      // VALVE_SNIFF_COMMAND_STRUCTURE_MESSAGE_TYPE:  // (22)
										minSize = 15; minOffset = 13;   // together with one byte. Sniff packet has no CRC.
										break;

									case 0x17:      // REQUEST_PROGRAM_TYPE_COMMAND_STRUCTURE_MESSAGE_TYPE: // (23)
										minSize = 10; minOffset = 8;
										break;

									case 0x18:      // DELIVERY_COMMAND_STRUCTURE_MESSAGE_TYPE:     // (24)
										minSize = 10; minOffset = 8;
										break;

									case 0x19: // CHANGE_MODE_COMMAND_STRUCTURE_MESSAGE_TYPE: // (25)
										minSize = 47; dowork = false;
										break;

									case 0x1A: //QUERY_CRINKLE_TIMER_COMMAND_STRUCTURE_MESSAGE_TYPE:// (26)

										// The command Query Crinkle Timer message is a single byte and requires no reply.
										minSize = 10; minOffset = 8;
										break;

									case 0x1B: // SEND_VEM_FILE_COMMAND_STRUCTURE_MESSAGE_TYPE:// (27)
										minSize = 10; minOffset = 8;
										break;

									case 0x81:      // ACTUATE_VALVE_STRUCTURE_MESSAGE_TYPE:       // (129)
										minSize = 12; dowork = false;
										System.Diagnostics.Debug.WriteLine("This is an ActuateValve reply.  It is 12 bytes long.");

										break;

									case 0x82:      // DISPENSE_STRUCTURE_MESSAGE_TYPE:  //  (130)
										minSize = 12; dowork = false;
										System.Diagnostics.Debug.WriteLine("This is an Dispense reply.  It is 12 bytes long.");
										break;

									case 0x83:      // DISPENSE_APPROVE_MESSAGE_TYPE:       // (131) 
										minSize = 12; dowork = false;
										System.Diagnostics.Debug.WriteLine("This is an DispenseApprove reply.  It is 12 bytes long.");

										break;

									case 0x84:      // DISPENSE_CANCEL_MESSAGE_TYPE:      // (132)
										minSize = 12; dowork = false;
										System.Diagnostics.Debug.WriteLine("This is an DispenseCancel reply.  It is 12 bytes long.");

										break;

									case 0xA0:      // WHAZZUP_REPLY_STRUCTURE_MESSAGE_TYPE:        // (160)

										// 6 extra bytes for its reply type header, plus its own dataLength field (bytes[4] + (bytes[5] * 256)).
										minSize = 6 + (buffer[4] | ((buffer[5] << 8) & 0x0000ff00));
										dowork = false;
										System.Diagnostics.Debug.WriteLine("This is a Whazzup reply.  We're adding 6 to its dataLength field value of " + buffer[4].ToString() + " + (" + buffer[5].ToString() + " x 256) = " + minSize.ToString() + " bytes total message length.");

										break;

									case 0x85:      // DISPENSE_STARTED_MESSAGE_TYPE:      // (133)
										minSize = 12; dowork = false;
										break;

									case 0x86:      // DISPENSE_FINISHED_MESSAGE_TYPE:			(134)
										minSize = 12; dowork = false;
										break;

									case 0x87:      // DISPENSE_FAILED_MESSAGE_TYPE:       (135) 
										minSize = 12; dowork = false;
										break;

									case 0x88:      // Whazzup_v2_STRUCTURE_MESSAGE_TYPE:			(136)
										minSize = 16; dowork = false;
										break;

									case 0x94:      // DELIVERY_SUCCESS_STRUCTURE_MESSAGE_TYPE:       // (148)
										minSize = 12; dowork = false;

										break;

									case 0x95:      // DELIVERY_FAILURE_STRUCTURE_MESSAGE_TYPE:       // (149)
										minSize = 12; dowork = false;

										break;

									case 0x96:      // INCREMENTAL_ACQUIRE_SUCCESS_STRUCTURE_MESSAGE_TYPE:       // (150)
										minSize = 12; dowork = false;

										break;

									case 0x97:      // INCREMENTAL_ACQUIRE_FAILURE_STRUCTURE_MESSAGE_TYPE:       // (151)
										minSize = 12; dowork = false;

										break;

									case 0x98:      // CRINKLE_FAILURE_STRUCTURE_MESSAGE_TYPE:       // (152)
										minSize = 12; dowork = false;

										break;

									case 0x99:      // CHANGE_MODE_SUCCESS_STRUCTURE_MESSAGE_TYPE:       // (153)
										minSize = 12; dowork = false;

										break;

									case 0x9A:      // CRINKLE_STATUS_REPLY_STRUCTURE_MESSAGE_TYPE:       // (154)
										minSize = 12; dowork = false;

										break;

									case 0x9B:      // VEM_STATUS_REPLY_STRUCTURE_MESSAGE_TYPE:       // (155)
										minSize = 12; dowork = false;

										break;

									default:
										// most command and response record lengths are 12.  The TX commands account for these.
										if (type > 0x80)
										{
											minSize = 12; dowork = false;
										}
										break;
								} // Close/end of switch

								// we KNOW the size now
								if (dowork)
								{
									// Only raises the target. A caller asking for more than
									// minOffset + 2 keeps its own minimum.
									if (minOffset + 2 >= minimumBytesToRead)
									{
										// must include CRC and whatever data is immediately known
										minimumBytesToRead = minOffset + 2;
									}
								}
								else
								{
									// Likewise only raises the target to the fixed length. A
									// larger caller minimum is kept.
									if (minSize >= minimumBytesToRead)
									{
										minimumBytesToRead = minSize;
									}
								}

								// Prevents Read from writing past the buffer when the declared
								// length is too large.
								if (minimumBytesToRead > buffer.Length)
								{
									Debug.WriteLine("The message length of " + minimumBytesToRead.ToString() + " bytes exceeds the maximum of " + buffer.Length.ToString() + " bytes; reading no more than the maximum.");
									minimumBytesToRead = buffer.Length;
								}

							}  // Close/end of type is known if statement.

						}   // Close/end of firstChunk if statement.
						else
						{
							// else not firstchunk:

							//
							// Once the two-byte little-endian count at minOffset has been read,
							// add it to the known size to get the full command length.
							//
							if (minOffset > 0 && bytesRead >= minOffset + 2)
							{
								rawData = (short)(buffer[minOffset] + (buffer[minOffset + 1] * 256));
								// The ushort cast restores the 0 to 65535 count even when the
								// short reads as negative.
								minSize += (ushort)rawData;
								minimumBytesToRead = minSize;
								if (minimumBytesToRead > buffer.Length)
								{
									Debug.WriteLine("The message length of " + minimumBytesToRead.ToString() + " bytes exceeds the maximum of " + buffer.Length.ToString() + " bytes; reading no more than the maximum.");
									minimumBytesToRead = buffer.Length;
								}
								// Stops further size handling, so the count is applied only once.
								dowork = false;
								System.Diagnostics.Debug.WriteLine("We've now read " + bytesRead.ToString() + " bytes, including the integer byte count at offset " + minOffset.ToString() + ", giving us the additional byte count = " + rawData.ToString() + " giving a command length of " + minSize.ToString() + " = minimumBytesToRead for this type " + type.ToString() + " command.");

							}

						}
					}

				} // close of while
				
			}
			catch (Exception ex)
			{
				Debug.WriteLine("An exception occurred trying to Receive a message: '" + ex.Message);
				receivedData = new byte[bytesRead];
				Array.Copy(buffer, receivedData, bytesRead);
				return receivedData;
			}

			// The result may be shorter than a full message if reading stopped early. Callers must
			// check the length before passing it to FromBytes.
			Debug.WriteLine("We received " + bytesRead.ToString() + " of the minimum " + minimumBytesToRead.ToString() + " bytes.");
			receivedData = new byte[bytesRead];
			Array.Copy(buffer, receivedData, bytesRead);
			return receivedData;

		}


	}
}
