/*
 * Defines fixed byte layouts for firmware, Whazzup and ActuateValve command and reply packets, so
 * that a message can be built and turned into the exact bytes sent over a stream. Each struct uses
 * sequential layout with Pack = 1, so fields sit back to back with no padding. ToBytes copies a
 * struct's raw memory into a new array, and FromBytes reads an array back into a new struct;
 * multibyte fields use the running machine's native byte order. The three command structs fill
 * their constant fields in a constructor, while the reply structs are filled only through
 * FromBytes.
 */
using System;
using System.Runtime.InteropServices;

namespace DalroNor
{
	/// <summary>
	/// Has no fields or methods of its own, only nested structs; TcpReceiver derives from it, so
	/// those nested types can be named there without qualification.
	/// </summary>
	public class StreamTransceiver
	{
		//=========================================================================================
		//	This is just a way to explicitly show the structure of each of the command messages.
		//	We don't actually populate these structs, but simply serialize our data into a byte[].
		//=========================================================================================

		#region RECEIVER STRUCTS (for byte[] serialization)

		//---------------------------------------------
		// Firmware Command
		//---------------------------------------------
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CommandFirmware
		{
			/// <summary>
			/// The four preamble bytes come first; a reader skips them and the two dataLength
			/// bytes, so the command byte lands at offset 6, where TcpReceiver looks for the
			/// message type.
			/// </summary>
			public byte soh; 
			public byte ee;
			public byte ff;
			public byte cc;

			/// <summary>
			/// Counts the bytes that follow this field: the 18 remaining struct bytes plus the
			/// firmware words.
			/// </summary>
			public ushort dataLength;
			public byte command;
			public byte controlPort;

			public byte signature1;
			public byte signature2;
			public byte signature3;
			public byte signature4;
			public byte signature5;
			public byte signature6;
			public byte signature7;
			public byte signature8;

			/// <summary>
			/// Offsets with Pack = 1 are information at 16–19, sequence at 20–21 and
			/// firmwareDataWords at 22–23, so the struct spans 24 bytes; the firmware words that
			/// dataLength also counts are not held here, and ToBytes yields only these 24 bytes.
			/// </summary>
			public uint information;
			public short sequence;
			public ushort firmwareDataWords;

			// Constructor to populate the content of this CommandFirmware struct
			public CommandFirmware(short sequenceCode, ushort firmware4ByteWordCount, uint otherInformation)
			{
				soh = 0x01;
				ee = 0xEE;
				ff = 0xFF;
				cc = 0xCC;

				// 18 is command (1) + controlPort (1) + eight signature bytes + information (4) +
				// sequence (2) + firmwareDataWords (2); for 16 words this gives 18 + 64 = 82. The
				// cast keeps only the low 16 bits, so 16380 words gives 65538, which becomes 2.
				dataLength = (ushort)(18 + (4 * firmware4ByteWordCount)); // NOTE: Update Command length HERE! (***)

				command = 0x46;

				controlPort = 1;

				signature1 = 0x66; // f
				signature2 = 0x69; // i
				signature3 = 0x72; // r
				signature4 = 0x6D; // m
				signature5 = 0x77; // w
				signature6 = 0x61; // a
				signature7 = 0x72; // r
				signature8 = 0x65; // e

				information = otherInformation;
				sequence = sequenceCode;
				firmwareDataWords = firmware4ByteWordCount;
			}

			public byte[] ToBytes()
			{
				// With Pack = 1 this is the plain sum of the field sizes, 24 bytes, with no
				// alignment padding.
				int size = Marshal.SizeOf(typeof(CommandFirmware));
				byte[] bytes = new byte[size];

				// Passing this boxes a copy of the struct, and the pin keeps that copy from moving
				// while its memory is read; the finally block releases the pin even if the copy
				// throws.
				GCHandle pinnedHandle = GCHandle.Alloc(this, GCHandleType.Pinned);
				try
				{
					// Copies the bytes as they sit in memory, so ushort, short and uint fields
					// come out in the host's byte order.
					Marshal.Copy(pinnedHandle.AddrOfPinnedObject(), bytes, 0, bytes.Length);
					return bytes;
				}
				finally
				{
					pinnedHandle.Free();
				}
			}

			/// <summary>
			/// Does not read the instance it is called on; the result comes only from bytes, which
			/// must hold at least 24 bytes from index 0. Any bytes after that are ignored.
			/// </summary>
			public CommandFirmware FromBytes(byte[] bytes)
			{
				CommandFirmware theCommand;

				GCHandle pinnedHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
				try
				{
					// Reads exactly Marshal.SizeOf(CommandFirmware) bytes from the start of the
					// pinned array.
					theCommand = (CommandFirmware)Marshal.PtrToStructure(pinnedHandle.AddrOfPinnedObject(), typeof(CommandFirmware));

				}
				finally
				{
					// Releasing the pin here keeps the caller's array from staying pinned when
					// PtrToStructure throws.
					pinnedHandle.Free();
				}

				return theCommand;
			}

		}

		//---------------------------------------------
		// Firmware Reply
		//---------------------------------------------
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ReplyFirmware
		{
			public byte soh;
			public byte ee;
			public byte ff;
			public byte cc;
			/// <summary>
			/// Declared short, unlike the ushort in CommandFirmware, so values above 32767 read
			/// back negative. The whole reply is 12 bytes.
			/// </summary>
			public short dataLength;
			public byte reply;
			public byte controlPort_echo;
			public ushort result;
			public ushort firmwareBytesReceived;

			//
			// These two methods are to serialize and de-serialize this packet.
			//
			public byte[] ToBytes()
			{
				int size = Marshal.SizeOf(typeof(ReplyFirmware));		// Gets the unmanaged size (especially pertinent if
				//		from unmanaged to managed)
				byte[] bytes = new byte[size];	// We create this marshalled value regardless.

				GCHandle pinnedHandle = GCHandle.Alloc(this, GCHandleType.Pinned);
				try
				{
					Marshal.Copy(pinnedHandle.AddrOfPinnedObject(), bytes, 0, bytes.Length);
					return bytes;
				}
				finally
				{
					pinnedHandle.Free();
				}


			}

			/// <summary>
			/// Needs at least 12 bytes from index 0, matching the 12 that TcpReceiver reads for
			/// most reply types above 0x80.
			/// </summary>
			public ReplyFirmware FromBytes(byte[] bytes)
			{
				ReplyFirmware theReply;

				GCHandle pinnedHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
				try
				{
					theReply = (ReplyFirmware)Marshal.PtrToStructure(pinnedHandle.AddrOfPinnedObject(), typeof(ReplyFirmware));
				}
				finally
				{
					pinnedHandle.Free();
				}

				return theReply;
			}

		}

		//---------------------------------------------
		// Whazzup Command
		//---------------------------------------------
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CommandWhazzup
		{
			/// <summary>
			/// The packet is 12 bytes: preamble 0–3, dataLength 4–5, command 6, controlPort 7, etx
			/// 8, crc 9–10, eot 11.
			/// </summary>
			public byte soh;
			public byte ee;
			public byte ff;
			public byte cc;
			public short dataLength;
			public byte command;
			public byte controlPort;
			public byte etx;
			public ushort crc;
			public byte eot;

			public CommandWhazzup(byte controlPortNumber)
			{
				// Populate the fields of this CommandWhazzup struct instance with our Whazzup command data.
				soh = 0x01;
				ee = 0xEE;
				ff = 0xFF;
				cc = 0xCC;
				// 6 is command + controlPort + etx + crc (2) + eot, the bytes after dataLength;
				// the packet total of 12 is 6 + dataLength, the same rule TcpReceiver applies to
				// Whazzup replies.
				dataLength = 6;
				// 0x20 is the Whazzup command byte; its reply is 0x20 | 0x80 = 0xA0, and the
				// receiver sizes type 0x20 as that reply.
				command = 0x20;
				controlPort = controlPortNumber;
				etx = 0x03;
				crc = 0;
				eot = 0x04;
			}

			/// <summary>
			/// Gives 12 bytes, with the two crc bytes at offsets 9 and 10 in host byte order.
			/// </summary>
			public byte[] ToBytes()
			{
				int size = Marshal.SizeOf(typeof(CommandWhazzup));
				byte[] bytes = new byte[size];

				GCHandle pinnedHandle = GCHandle.Alloc(this, GCHandleType.Pinned);
				try
				{
					Marshal.Copy(pinnedHandle.AddrOfPinnedObject(), bytes, 0, bytes.Length);
					return bytes;
				}
				finally
				{
					pinnedHandle.Free();
				}
			}

			/// <summary>
			/// Needs at least 12 bytes from index 0; the instance it is called on is not read.
			/// </summary>
			public CommandWhazzup FromBytes(byte[] bytes)
			{
				CommandWhazzup theCommand;

				GCHandle pinnedHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
				try
				{
					theCommand = (CommandWhazzup)Marshal.PtrToStructure(pinnedHandle.AddrOfPinnedObject(), typeof(CommandWhazzup));

				}
				finally
				{
					pinnedHandle.Free();
				}

				return theCommand;
			}

		}

		//---------------------------------------------
		// Whazzup Reply
		//---------------------------------------------
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ReplyWhazzup
		{
			/// <summary>
			/// Starts with stx where the command structs use soh. With Pack = 1 the whole layout
			/// adds up to 127 bytes.
			/// </summary>
			public byte stx;
			public byte ee;
			public byte ff;
			public byte cc;
			/// <summary>
			/// TcpReceiver reads this field from bytes 4 and 5 as low byte plus 256 × high byte and
			/// expects 6 + dataLength bytes in total, so a value of 121 yields exactly the 127
			/// bytes this struct occupies.
			/// </summary>
			public short dataLength;
			public byte reply;
			public byte controlPort_echo;
			public byte obsolete_dispenseState;		// dispenseController.dispenseState;
			/// <summary>
			/// These two bytes fill offsets 8 and 9 and are kept for layout; removing them would
			/// shift every later field.
			/// </summary>
			public byte obsolete_g_cDUBuild;		// g_cDUBuild (hand-coded decimal for two-digit space-padded)

			public byte controlPort;                                  // dispenseController.controlPort;
			public byte dispensePortIndex;                            // dispenseController.dispensePortIndex;
			public byte EFC_SIGNATURE1;                               // g_timestamp[0]
			public byte EFC_SIGNATURE2;                               // g_timestamp[1]
			public byte EFC_SIGNATURE3;                               // g_timestamp[2]
			public byte EFC_FIRMWARE_VERSION1;                        // g_firmwareVersionMajor (hand-coded decimal for two-digit space-padded)
			public byte EFC_FIRMWARE_VERSION2;                        // g_firmwareVersionMinor (hand-coded decimal for two-digit space-padded)
			public byte EFC_FIRMWARE_VERSION3;                        // g_firmwareVersionRevision (hand-coded decimal for hero-numbering)
			public byte EFC_SITE_NUMBER;                              // g_siteNumber
			public byte EFC_CONTROLLER_NUMBER;                        // g_controllerNumber
			public byte EFC_IP_ADDRESS_BASE1;                         // g_ipAddressBase.ipAddressOctet1
			public byte EFC_IP_ADDRESS_BASE2;                         // g_ipAddressBase.ipAddressOctet2
			public byte EFC_IP_ADDRESS_BASE3;                         // g_ipAddressBase.ipAddressOctet3
			public byte EFC_IP_ADDRESS_BASE4;                         // g_ipAddressBase.ipAddressOctet4
			public byte EFC_DEFAULT_GATEWAY1;                         // g_DefaultGateway.ipAddressOctet1
			public byte EFC_DEFAULT_GATEWAY2;                         // g_DefaultGateway.ipAddressOctet2
			public byte EFC_DEFAULT_GATEWAY3;                         // g_DefaultGateway.ipAddressOctet3
			public byte EFC_DEFAULT_GATEWAY4;						  // g_DefaultGateway.ipAddressOctet4
			public byte EFC_SUBNET_MASK1;                             // g_ipAddressActual.ipAddressOctet1
			public byte EFC_SUBNET_MASK2;                             // g_ipAddressActual.ipAddressOctet2
			public byte EFC_SUBNET_MASK3;                             // g_ipAddressActual.ipAddressOctet3
			public byte EFC_SUBNET_MASK4;							  // g_ipAddressActual.ipAddressOctet4
			public byte MACAddress1;								  // g_ethernetMACAddress[0]
			public byte MACAddress2;								  // g_ethernetMACAddress[1]
			public byte MACAddress3;								  // g_ethernetMACAddress[2]
			public byte MACAddress4;								  // g_ethernetMACAddress[3]
			public byte MACAddress5;								  // g_ethernetMACAddress[4]
			public byte MACAddress6;								  // g_ethernetMACAddress[5]
			public byte bootLoaderVersion1;							  // g_firmwareBootloaderVersion[2]
			public byte bootLoaderVersion2;							  // g_firmwareBootloaderVersion[1]
			public byte bootLoaderVersion3;							  // g_firmwareBootloaderVersion[0]
			public byte dispenseState;								  // dispenseController.dispenseState;
			/// <summary>
			/// The requested count spans this ushort at offsets 42–43 plus the separate byte that
			/// follows at 44; Pack = 1 keeps them adjacent with no padding.
			/// </summary>
			public ushort dispenseRequestedPulses;					  // dispenseController.pulseTransaction.pulseMeter.pulsesRequested;
			public byte dispenseRequestedPulses_higherByte;           // dispenseController.pulseTransaction.pulseMeter.pulsesRequested (Fourth byte)

			/// <summary>
			/// Same split as the requested count: a ushort at 45–46 and one more byte at 47.
			/// </summary>
			public ushort dispenseDeliveredPulses;					  // dispenseController.pulsesExternallyDelivered;
			public byte dispenseDeliveredPulses_higherByte;			  // dispenseController.pulsesExternallyDelivered (Fourth Byte)
			public ushort dispensePredeliveryTimeout;				  // dispenseController.predeliveryTimeout;
			public ushort dispenseMiddeliveryTimeout;				  // dispenseController.middeliveryTimeout;

			public byte dispenseMinimumPredeliveryPulses;             // dispenseController.minimumPredeliveryPulses;
			public byte dispensePulseGapTimerCascadeSize;             // dispenseController.pulseGapTimerCascadeSize
			public ushort pulseGapTimerRepresentativeValue;           // dispenseController.pulseGapTimerCascadeRepresentativeTime
			public byte dispenseMeterControlPort;					  // dispenseController.pulseTransactionCyclePhysical.pulseMeter.controlPort;
			public byte dispenseValveControlPort;					  // dispenseController.cycleDispensingPhysical.valvePairsControl.valve[0].controlPort;
			public byte dispenseValveControlMode;					  // dispenseController.cycleDispensingPhysical.valvePairsControl.valve[0].mode;
			public byte dispenseType;								  // dispenseController.dispenseType;   (TransactionType / DispenseMode)
			public byte dispenseDenouement;							  // dispenseController.denoumentCode;  (ErrorType / DispenseResult)
			/// <summary>
			/// Ends at offset 64; the cumulative counters start at 65 and take the remaining 62
			/// bytes.
			/// </summary>
			public uint dispenseTransactionNumber;					  // this.pulseTransaction.transactionNumber

			public uint Cumulative_QuantitySinceUnitRestart;          // dispenseController.dispenseInstanceCumulative.totalQuantitySinceUnitRestart
			public uint Cumulative_QuantitySinceClearCommand;         // dispenseController.dispenseInstanceCumulative.totalQuantitySinceClearCommand
			public uint Cumulative_QuantitySinceOverrideMode;         // dispenseController.dispenseInstanceCumulative.totalQuantitySinceOverrideMode
			public uint Cumulative_QuantitySinceReportedDispense;     // dispenseController.dispenseInstanceCumulative.totalQuantitySinceReportedDispense
			public uint Cumulative_TimeSinceUnitRestart;              // dispenseController.dispenseInstanceCumulative.totalTimeSinceUnitRestart
			public uint Cumulative_TimeSinceClearCommand;             // dispenseController.dispenseInstanceCumulative.totalTimeSinceClearCommand
			public uint Cumulative_TimeSinceOverrideMode;             // dispenseController.dispenseInstanceCumulative.totalTimeSinceOverrideMode
			public uint Cumulative_TimeSinceReportedDispense;         // dispenseController.dispenseInstanceCumulative.totalTimeSinceReportedDispense
			public ushort Cumulative_FlowEventsSinceUnitRestart;      // dispenseController.dispenseInstanceCumulative.totalFlowEventsSinceUnitRestart
			public ushort Cumulative_FlowEventsSinceClearCommand;     // dispenseController.dispenseInstanceCumulative.totalFlowEventsSinceClearCommand
			/// <summary>
			/// Among the flow-event counters only this one is a uint; changing the width of any
			/// field shifts the offsets of every field after it and the 127-byte total.
			/// </summary>
			public uint Cumulative_FlowEventsSinceOverrideMode;       // dispenseController.dispenseInstanceCumulative.totalFlowEventsSinceOverrideMode
			public ushort Cumulative_FlowEventsSinceReportedDispense; // dispenseController.dispenseInstanceCumulative.totalFlowEventsSinceReportedDispense

			public ushort Cumulative_ReportedDispensesSinceUnitRestart; // dispenseController.dispenseInstanceCumulative.totalReportedDispensesSinceUnitRestart
			public ushort Cumulative_ReportedDispensesSinceClearCommand;// dispenseController.dispenseInstanceCumulative.totalReportedDispensesSinceClearCommand
			public ushort Cumulative_ReportedDispensesSinceOverrideMode; // dispenseController.dispenseInstanceCumulative.totalReportedDispensesSinceOverrideMode
			public ushort Cumulative_OverrideModesSinceUnitRestart;    // dispenseController.dispenseInstanceCumulative.totalOverrideModesSinceUnitRestart
			public ushort Cumulative_OverrideModesSinceClearCommand;   // dispenseController.dispenseInstanceCumulative.totalOverrideModesSinceClearCommand
			public ushort Cumulative_OverrideModesSinceReportedDispense; // dispenseController.dispenseInstanceCumulative.totalOverrideModesSinceReportedDispense
			public ushort Cumulative_ClearCommandsSinceUnitRestart;    // dispenseController.dispenseInstanceCumulative.totalClearCommandsSinceUnitRestart
			public ushort Cumulative_ClearCommandsSinceOverrideMode;   // dispenseController.dispenseInstanceCumulative.totalClearCommandsSinceOverrideMode
			public ushort Cumulative_ClearCommandsSinceReportedDispense; // dispenseController.dispenseInstanceCumulative.totalClearCommandsSinceReportedDispense
			/// <summary>
			/// The last field, at offsets 125–126.
			/// </summary>
			public ushort LifetimeNumberOfRestarts;                   // g_numberRestarts; 

			
			//
			// These two methods are to serialize and de-serialize this packet.
			//
			public byte[] ToBytes()
			{
				// Gives 127 with Pack = 1; without that setting, alignment padding would change
				// both the size and the offsets.
				int size = Marshal.SizeOf(typeof(ReplyWhazzup));		// Gets the unmanaged size (especially pertinent if
				//		from unmanaged to managed)
				byte[] bytes = new byte[size];	// We create this marshalled value regardless.

				GCHandle pinnedHandle = GCHandle.Alloc(this, GCHandleType.Pinned);
				try
				{
					Marshal.Copy(pinnedHandle.AddrOfPinnedObject(), bytes, 0, bytes.Length);
					return bytes;
				}
				finally
				{
					pinnedHandle.Free();
				}


			}

			/// <summary>
			/// Needs at least 127 bytes from index 0, so it fits a TcpReceiver result only when the
			/// full 6 + dataLength message arrived.
			/// </summary>
			public ReplyWhazzup FromBytes(byte[] bytes)
			{
				ReplyWhazzup theReply;

				GCHandle pinnedHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
				try
				{
					theReply = (ReplyWhazzup)Marshal.PtrToStructure(pinnedHandle.AddrOfPinnedObject(), typeof(ReplyWhazzup));
				}
				finally
				{
					pinnedHandle.Free();
				}

				return theReply;
			}

		}

		//---------------------------------------------
		// ActuateValve Command
		//---------------------------------------------
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CommandActuateValve
		{
			/// <summary>
			/// Six shorts give 12 bytes with no preamble: sequence 0–1, dest 2–3, src 4–5, command
			/// 6–7, mask 8–9, field 10–11. TcpReceiver therefore reads offset 6, the first byte of
			/// command, as the message type.
			/// </summary>
			public short sequence;			// usCommandSequence = WC( p[0], p[1] );
			public short dest;				// usDestinationHostID = WC( p[2], p[3] );
			public short src;				// usSourceHostID = WC( p[4], p[5] );
			public short command;			// usCommandRequested = WC( p[6], p[7] );

			public short mask;				// usCommand1 = WC( p[8], p[9] );
			public short field;				// usCommand2 = WC( p[10], p[11] );

			public CommandActuateValve(short seq, short d, short s, short m, short f)
			{
				sequence = seq;
				dest = d;
				src = s;
				// On a little-endian host ToBytes puts 0x01, 0x00 at offsets 6 and 7, so
				// TcpReceiver sees type 0x01 and reads 12 bytes, the size of this struct.
				command = 1;

				mask = m;
				field = f;
			}

			/// <summary>
			/// Gives the 12 bytes in field order, each short in host byte order.
			/// </summary>
			public byte[] ToBytes()
			{
				int size = Marshal.SizeOf(typeof(CommandActuateValve));
				byte[] bytes = new byte[size];

				GCHandle pinnedHandle = GCHandle.Alloc(this, GCHandleType.Pinned);
				try
				{
					Marshal.Copy(pinnedHandle.AddrOfPinnedObject(), bytes, 0, bytes.Length);
					return bytes;
				}
				finally
				{
					pinnedHandle.Free();
				}
			}

			/// <summary>
			/// Needs at least 12 bytes from index 0 and ignores the instance it is called on.
			/// </summary>
			public CommandActuateValve FromBytes(byte[] bytes)
			{
				CommandActuateValve theCommand;

				GCHandle pinnedHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
				try
				{
					theCommand = (CommandActuateValve)Marshal.PtrToStructure(pinnedHandle.AddrOfPinnedObject(), typeof(CommandActuateValve));

				}
				finally
				{
					pinnedHandle.Free();
				}

				return theCommand;
			}

		}

		//---------------------------------------------
		// ActuateValve Reply
		//---------------------------------------------
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ReplyActuateValve
		{
			/// <summary>
			/// Same 12-byte, six-short layout as the command, with reply occupying offsets 6–7
			/// where TcpReceiver takes the type byte.
			/// </summary>
			public short sequence;
			public short dest;
			public short src;
			/// <summary>
			/// TcpReceiver's 0x81 case reads 12 bytes, equal to this struct's size.
			/// </summary>
			public short reply;
			public short result;
			public short details;

			//
			// These two methods are to serialize and de-serialize this packet.
			//
			public byte[] ToBytes()
			{
				int size = Marshal.SizeOf(typeof(ReplyActuateValve));		// Gets the unmanaged size (especially pertinent if
				//		from unmanaged to managed)
				byte[] bytes = new byte[size];	// We create this marshalled value regardless.

				GCHandle pinnedHandle = GCHandle.Alloc(this, GCHandleType.Pinned);
				try
				{
					Marshal.Copy(pinnedHandle.AddrOfPinnedObject(), bytes, 0, bytes.Length);
					return bytes;
				}
				finally
				{
					pinnedHandle.Free();
				}


			}

			/// <summary>
			/// Needs at least 12 bytes from index 0; each short is read in host byte order.
			/// </summary>
			public ReplyActuateValve FromBytes(byte[] bytes)
			{
				ReplyActuateValve theReply;

				GCHandle pinnedHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
				try
				{
					theReply = (ReplyActuateValve)Marshal.PtrToStructure(pinnedHandle.AddrOfPinnedObject(), typeof(ReplyActuateValve));
				}
				finally
				{
					pinnedHandle.Free();
				}

				return theReply;
			}

		}

		#endregion
	}

}
