/*
 * Decodes one raw packet byte array into typed fields, builds readable text for it, and keeps
 * arrival and acknowledgement times for timing. LormetroInboundPacket reads a 4-byte packet id and
 * a 2-byte command, then fills only the fields that command carries, so the fields of other
 * commands stay zero. CommandName, ObjectIdToString and ToString build the text shown next to each
 * log line. InBoundPacket is filled by the caller with timestamps, and its ElapsedMs measures how
 * long an acknowledgement took.
 */
using System;

namespace PelriTix
{
    /// <summary>
    /// Timing record for one packet, keyed by its PacketId; the caller sets Arrived when the packet
    /// is seen and Acknowledged when its matching ACK appears.
    /// </summary>
    public class InBoundPacket
    {
        public UInt32 PacketId;
        public DateTime Arrived;
        public DateTime Acknowledged;

        public InBoundPacket()
        {
            // 1 January 1900 marks a packet that has not been acknowledged yet.
            Acknowledged = DateTime.Parse("1900-01-01 00:00:00");
        }

        /// <summary>
        /// Whole milliseconds from arrival to acknowledgement; the cast drops the fraction, so 12.7
        /// ms gives 12.
        /// </summary>
        public uint ElapsedMs 
        { 
            get 
            {
                return (uint)(Acknowledged - Arrived).TotalMilliseconds;
            }
        }
    }

    /// <summary>
    /// Holds the fields decoded from one packet; the constructor does all the decoding, and the
    /// other members only format or classify what it stored.
    /// </summary>
    public class LormetroInboundPacket
    {
        /// <summary>
        /// Byte count of the decoded array, kept for the exact-length check in IsAckNak.
        /// </summary>
        UInt32 PacketLength {get; set;}
        public UInt32 PacketId { get; set; }
        public UInt16 Command { get; set; }
        public UInt32 ObjectId { get; set; }
        public byte Status { get; set; }
        public byte AckNak { get; set; }
        public byte DedMode { get; set; }

        public Int32 PinCode { get; set; }
        public Int32 UserID { get; set; }
        public byte DestLanding { get; set; }
        public byte DestSide { get; set; }
        public byte Allocation { get; set; }
        public byte SwipeValidity { get; set; }
        public Int64 CardNumber { get; set; }

        /// <summary>
        /// Top byte of ObjectId; for 0x03FF0501 this is 3.
        /// </summary>
        public byte GroupNo
        {
            get
            {
                return (byte)((this.ObjectId & 0xFF000000) >> 24);
            }
        }

        /// <summary>
        /// Reinterprets the raw Status byte as DedStatus; it only has meaning for commands that set
        /// Status.
        /// </summary>
        public DedStatus OnlineStatus
        {
            get
            {
                return (DedStatus)this.Status;
            }
        }
 
        /// <summary>
        /// Reads four bytes most significant first, unlike the BitConverter reads in the
        /// constructor, which use the machine's byte order; bytes 03 FF 05 01 give 0x03FF0501.
        /// </summary>
        UInt32 ExtractObjectID(byte[] buffer, int index)
        {
            return (UInt32)buffer[index] << 24
                 | (UInt32)buffer[index + 1] << 16
                 | (UInt32)buffer[index + 2] << 8
                 | (UInt32)buffer[index + 3];
        }

        /// <summary>
        /// Known NAK codes get a name; any other code is shown in hex, so 0x07 becomes "0x07".
        /// </summary>
        string NakName(byte code)
        {
            string text = String.Format("0x{0:x2}", code);
            switch(code)
            {
                case 0x02:
                    text = "Unrecognized Command";
                    break;
                case 0x04:
                    text = "Invalid Group Number";
                    break;
                case 0x05:
                    text = "Invalid Kiosk Number";
                    break;
            }

            return text;
        }

        // Decode the byte packet
        public LormetroInboundPacket(byte[] packet)
        {
            // Every layout starts with the packet id in bytes 0 to 3 and the command in bytes 4
            // and 5, and the fields after that depend on the command. A null array gets length 0
            // here, but the BitConverter call below then throws, and arrays too short for these
            // reads throw as well.
            this.PacketLength = (UInt32)(packet == null ? 0 : packet.Length);
            this.PacketId = BitConverter.ToUInt32(packet, 0);
            // Read in machine byte order, so bytes 03 00 give 3 on a little-endian machine.
            this.Command  = BitConverter.ToUInt16(packet, 4);

            // Each case reads at fixed offsets, so a packet shorter than its command's layout
            // throws. Commands not listed leave everything after the command at zero.
            switch ((LormetroPacketType)this.Command)
            {
                case LormetroPacketType.AckNak:
                    this.Status = packet[6];
                    break;

                case LormetroPacketType.EsStatus:
                    this.ObjectId = ExtractObjectID(packet, 6);
                    this.Status = packet[10];
                    break;

                case LormetroPacketType.EsConfiguration:
                    this.ObjectId = ExtractObjectID(packet, 6);
                    this.DedMode = packet[10];
                    break;

                // Card swipe packets carry only the object id; this constructor does not set
                // CardNumber.
                case LormetroPacketType.SsCardSwipe:
                    this.ObjectId = ExtractObjectID(packet, 6);
                    break;

                case LormetroPacketType.SsPinEntry:
                    this.ObjectId = ExtractObjectID(packet, 6);
                    // The PIN and user id are read in machine byte order, while the object id
                    // before them is read most significant byte first.
                    this.PinCode = BitConverter.ToInt32(packet, 10);
                    this.SwipeValidity = packet[14];
                    this.UserID = BitConverter.ToInt32(packet, 15);
                    break;

                case LormetroPacketType.DispatchEvent:
                    this.ObjectId = ExtractObjectID(packet, 6);
                    this.UserID = BitConverter.ToInt32(packet, 10);
                    this.DestLanding = packet[14];
                    this.DestSide = packet[15];
                    this.Allocation = packet[16];
                    break;

              default:
                    break;
            }
        }

        /// <summary>
        /// An ACK/NAK is exactly 7 bytes: 4 for the id, 2 for the command and 1 for the status.
        /// </summary>
        public bool IsAckNak()
        {
            return (this.PacketLength == 7) && (this.Command == (UInt16)LormetroPacketType.AckNak);
        }

        /// <summary>
        /// Fixed label per command. RegisterCall and DedCardSwipe get names here although the
        /// constructor decodes no fields for them, and unlisted commands give "Unknown".
        /// </summary>
        public string CommandName
        {
            get
            {
                string text = "Unknown";
                switch ((LormetroPacketType)this.Command)
                {
                    case LormetroPacketType.AckNak:
                        // Status 0 means Ack and any other value is a NAK, so status 4 gives
                        // "Nak(Invalid Group Number)".
                        text = (this.Status == 0) ? "Ack" : String.Format("Nak({0})", NakName(this.Status));
                        break;

                    case LormetroPacketType.EsStatus:
                        text = "ES Status";
                        break;

                    case LormetroPacketType.EsConfiguration:
                        text = "ES ESConfiguration";
                        break;

                    case LormetroPacketType.SsCardSwipe:
                        text = "Card Swipe";
                        break;

                    case LormetroPacketType.SsPinEntry:
                        text = "SS Pin Entry";
                        break;

                    case LormetroPacketType.DispatchEvent:
                        text = "Dispatch Event";
                        break;

                    case LormetroPacketType.RegisterCall:
                        text = "Register Call";
                        break;

                    case LormetroPacketType.DedCardSwipe:
                        text = "DED Card Swipe";
                        break;
                    default:
                        break;
                }

                return text;
            }
        }

        public bool IsElevator()
        {
            // Landing byte 0xFF marks an elevator object, matching the "E-" form in
            // ObjectIdToString.
            UInt32 landing = (this.ObjectId & 0x00ff0000) >> 16;
            return (landing == 0xff);
        }

        string ObjectIdToString()
        {
            // Layout: group in byte 3, landing in byte 2, kiosk or car in byte 1, and the lowest
            // bit picks the side (1 for F, else R). 0x03FF0501 gives "E-3.5:F"; 0x03020500 gives
            // "K-3.2.5:R".
            UInt32 group = (this.ObjectId & 0xFF000000) >> 24;
            UInt32 landing = (this.ObjectId &   0x00FF0000) >> 16;
            UInt32 itemId = (this.ObjectId & 0x0000FF00) >> 8;
            char side = ((this.ObjectId & 0x01 ) == 1) ? 'F' : 'R';
           
            if(landing == 0xff)
            { 
                return String.Format("E-{0}.{1}:{2}", group, itemId, side);
            }
            else
            {
                return String.Format("K-{0}.{1}.{2}:{3}", group, landing, itemId, side);
            }
        }

        /// <summary>
        /// Joins the label, the object id for non-ACK packets and the packet id in hex, as in "ES
        /// Status(K-3.2.5:R)  Online (0x1A)" or "Ack (0x1A)".
        /// </summary>
        public override string ToString()
        {
            string text = this.CommandName;

            if (this.Command != (UInt16)LormetroPacketType.AckNak)
            {
                text += String.Format("({0}) ", this.ObjectIdToString());
                if (this.Command == (UInt16)LormetroPacketType.EsStatus)
                {
                    // Any status other than DedStatus.Online is shown as Offline.
                    text += String.Format(" {0}", (this.OnlineStatus == DedStatus.Online) ? "Online" : "Offline");
                }
            }

            text += String.Format(" (0x{0:X})", this.PacketId);
            return text;
        }
    }
}
