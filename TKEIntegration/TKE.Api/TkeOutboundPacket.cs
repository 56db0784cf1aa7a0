using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TKE.Api.Outbound
{
    /// <summary>
    /// A packet from the driver to an elevator group: bytes 0-3 PacketId and 4-5 Command
    /// (little-endian), then the object key (bytes 6-9, most significant first) and the command's
    /// fields.
    /// </summary>
    public abstract class TkeOutboundPacket
    {
        private static int _lastPacketId;

        protected TkeOutboundPacket(TkePacketType command, uint objectId)
        {
            PacketId = (uint)Interlocked.Increment(ref _lastPacketId);
            Command = (ushort)command;
            ObjectId = objectId;
            GroupNo = (int)(objectId >> 24);
        }

        public uint PacketId { get; protected set; }
        public ushort Command { get; }
        public uint ObjectId { get; }
        public int GroupNo { get; protected set; }
        public virtual bool IsAckNak => false;
        /// <summary>How many times the packet has been sent.</summary>
        public int Retries { get; private set; }
        public bool QueuedForRetry { get; set; }
        public DateTime LastSentTime { get; private set; }

        public byte[] BuildPacket()
        {
            var bytes = new List<byte>(BitConverter.GetBytes(PacketId));
            bytes.AddRange(BitConverter.GetBytes(Command));
            AddBody(bytes);
            return bytes.ToArray();
        }

        /// <summary>Sends the packet, counting the try.</summary>
        public int SendPacket(UdpClient client, IPEndPoint remote)
        {
            var buffer = BuildPacket();
            Retries++;
            LastSentTime = DateTime.Now;
            QueuedForRetry = false;
            return client.Send(buffer, buffer.Length, remote);
        }

        protected virtual void AddBody(List<byte> bytes)
        {
            AddKey(bytes, ObjectId);
        }

        protected static void AddKey(List<byte> bytes, uint key)
        {
            bytes.AddRange(new[] { (byte)(key >> 24), (byte)(key >> 16), (byte)(key >> 8), (byte)key });
        }

        /// <summary>16 bytes: landing n (1-128) is bit (n-1)%8 of byte (n-1)/8; a set bit is closed.</summary>
        protected static void AddLandingMatrix(List<byte> bytes, BitArray matrix)
        {
            var m = new byte[16];
            for (int landing = 1; landing <= 128; landing++)
                if (landing >= matrix.Count || matrix[landing])
                    m[(landing - 1) / 8] |= (byte)(1 << ((landing - 1) % 8));
            bytes.AddRange(m);
        }
    }

    /// <summary>Answers the packet whose PacketId it carries: byte 6 is 0 for ACK, else the NAK code.</summary>
    public class TkeAckNakPacket : TkeOutboundPacket
    {
        private readonly byte _code;

        public TkeAckNakPacket(uint packetId, byte code, int groupNo) : base(TkePacketType.AckNak, 0)
        {
            PacketId = packetId;
            GroupNo = groupNo;
            _code = code;
        }

        public override bool IsAckNak => true;

        protected override void AddBody(List<byte> bytes)
        {
            bytes.Add(_code);
        }
    }
}
