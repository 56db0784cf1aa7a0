/*
 * Decodes a raw byte packet into its header fields and, for configuration and card-swipe commands,
 * two 128-landing front and rear bit masks. The constructor reads the packet id and command in
 * machine byte order and the object id in big-endian order. It then picks the mask offset from the
 * command. CommandName and ObjectIdToString turn the decoded values into readable text.
 */
using System;
using System.Collections;

namespace PelriTix
{

    public class LormetroOutboundPacket
    {
        public uint PacketId { get; set; }
        public UInt16 Command { get; set; }
        public uint ObjectId { get; set; }

        /// <summary>
        /// Both masks stay null unless the packet is longer than seven bytes.
        /// </summary>
        public BitArray LandingMatrixFront;
        public BitArray LandingMatrixRear;
        public byte Misc { get; set; }

        /// <summary>
        /// The top byte of ObjectId, so 0x02FF0301 gives 2.
        /// </summary>
        public byte GroupNo { get { return (byte)((ObjectId & 0xFF000000) >> 24); } }

        public UInt32 ExtractObjectId(byte[] buffer, int index)
        {
            // Big-endian, so bytes 02 FF 03 01 give 0x02FF0301.
            return ((UInt32)buffer[index + 0]) << 24 |
                  ((UInt32)buffer[index + 1]) << 16 |
                  ((UInt32)buffer[index + 2]) << 8 |
                  ((UInt32)buffer[index + 3]);
        }

        public LormetroOutboundPacket(byte[] packet)
        {
            PacketId = BitConverter.ToUInt32(packet, 0);
            Command = BitConverter.ToUInt16(packet, 4);

            if (packet.Length > 7)
            {
                ObjectId = ExtractObjectId(packet, 6);
                LandingMatrixFront = new BitArray(128);
                LandingMatrixRear = new BitArray(128);
            }

            // This stays zero for other commands, so the masks below are never filled for them.
            int floorOffset = 0;
            switch (Command)
            {
                case (int)(LormetroPacketType.EsConfiguration):
                    floorOffset = 11;
                    break;
                case (int)(LormetroPacketType.SsCardSwipe):
                    floorOffset = 15;
                    break;
            }

            // The two masks need 32 bytes from the offset, so a configuration packet must be at
            // least 11 + 32 = 43 bytes long.
            if (floorOffset > 0 && packet.Length >= floorOffset + 32)
            {
                //Floor Mask - 16 * 8 = 128 floors
                for (int k = 0; k < 16; k++)
                {
                    byte tempByte = packet[k + floorOffset];
                    for (int j = 0; j < 8; j++)
                    {
                        // Least significant bit first, so a byte of 0x05 at k = 0 sets landings 0
                        // and 2.
                        LandingMatrixFront.Set(k * 8 + j, (tempByte & (1 << j)) > 0);
                    }
                }

                // The rear mask follows directly after the 16 front bytes.
                floorOffset += 16;
                for (int k = 0; k < 16; k++)
                {
                    byte tempByte = packet[k + floorOffset];
                    for (int j = 0; j < 8; j++)
                    {
                        LandingMatrixRear.Set(k * 8 + j, (tempByte & (1 << j)) > 0);
                    }
                }
            }
        }

        public string CommandName
        {
            get
            {
                // Any command other than the two matched below keeps this default.
                string commandName = "Unknown";

                switch (Command)
                {
                    case (int)(LormetroPacketType.EsConfiguration):
                        commandName = "ESConfig";
                        break;
                    case (int)(LormetroPacketType.SsCardSwipe):
                        commandName = "Card Swipe";
                        break;
                }

                return commandName;
            }
        }

        public string ObjectIdToString()
        {
            uint groupNo = (ObjectId & 0xFF000000) >> 24;
            uint landing = (ObjectId & 0xFF0000) >> 16;
            uint itemId = (ObjectId & 0x0000FF00) >> 8;
            // Bit 0 set means front, and clear means rear.
            char side = (ObjectId & 0x00000001) == 0x00000001 ? 'F' : 'R';

            // A landing of 0xFF (an elevator) selects the short form, e.g. 0x02FF0301 gives "E-2.3:F".
            if (landing == 0xFF)
            {
                return String.Format("E-{0}.{1}:{2}", groupNo, itemId, side);
            }

            // For example, 0x01050200 gives "K-1.5.2:R".
            return String.Format("K-{0}.{1}.{2}:{3}", groupNo, landing, itemId, side);
        }

    }
}
