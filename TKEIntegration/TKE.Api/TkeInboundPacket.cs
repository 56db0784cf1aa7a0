using System;

namespace TKE.Api.Inbound
{
    /// <summary>
    /// A packet from an elevator group: bytes 0-3 PacketId and 4-5 Command (little-endian), then
    /// for all but an ACK/NAK the object key (bytes 6-9, most significant first) and the command's
    /// fields.
    /// </summary>
    public class TkeInboundPacket
    {
        private readonly int _length;

        public TkeInboundPacket(byte[] packet)
        {
            _length = packet.Length;
            PacketId = BitConverter.ToUInt32(packet, 0);
            Command = BitConverter.ToUInt16(packet, 4);

            if ((TkePacketType)Command == TkePacketType.AckNak)
            {
                AckNak = packet[6];
                return;
            }

            ObjectId = (uint)packet[6] << 24 | (uint)packet[7] << 16 | (uint)packet[8] << 8 | packet[9];
            switch ((TkePacketType)Command)
            {
                case TkePacketType.OnlineDedStatus:
                    OnlineStatus = (DedStatus)packet[10];
                    break;
                case TkePacketType.UserLocation:
                    UserID = BitConverter.ToInt32(packet, 10);
                    DestinationLanding = packet[14];
                    DestinationSide = packet[15];
                    Allocation = packet[16];
                    break;
                case TkePacketType.DedCardSwipe:
                    SwipeFormat = packet[10];
                    SwipeData = new byte[8];
                    Array.Copy(packet, 11, SwipeData, 0, Math.Min(8, packet.Length - 11));
                    break;
            }
        }

        public uint PacketId { get; }
        public ushort Command { get; }
        public uint ObjectId { get; }
        public byte GroupNo => (byte)(ObjectId >> 24);
        public byte AckNak { get; }
        public DedStatus OnlineStatus { get; }
        public int UserID { get; }
        public byte DestinationLanding { get; }
        public byte DestinationSide { get; }
        public byte Allocation { get; }
        /// <summary>Not in the packet: the card of the user, filled in by the driver.</summary>
        public long CardNumber { get; set; }
        /// <summary>The swipe format, as its bit count.</summary>
        public int SwipeFormat { get; }
        public byte[] SwipeData { get; }

        public bool IsAckNak()
        {
            return _length == 7 && (TkePacketType)Command == TkePacketType.AckNak;
        }

        public bool IsElevator()
        {
            return (ObjectId >> 16 & 0xFF) == 0xFF;
        }
    }
}
