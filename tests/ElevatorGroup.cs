using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TKE.Api;
using TKEIntegration;

namespace Tests
{
    /// <summary>The test as an elevator group on loopback: heartbeats to 8039, data to 8040, the driver's packets on 8041.</summary>
    internal sealed class ElevatorGroup : IDisposable
    {
        private readonly UdpClient _rx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8041));
        private readonly UdpClient _tx = new UdpClient();

        public void HeartBeat(byte groupNo) => _tx.Send(new byte[] { 0, 0, groupNo }, 3, new IPEndPoint(IPAddress.Loopback, 8039));

        public void Send(byte[] packet) => _tx.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 8040));

        /// <summary>Heartbeats until the driver knows the group and its receive loop listens.</summary>
        public void Join(TkeComm comm, byte groupNo)
        {
            var until = DateTime.Now.AddSeconds(5);
            while ((comm.GroupAddress(groupNo) == null || !comm.ReceiveLoopRunning) && DateTime.Now < until)
            {
                HeartBeat(groupNo);
                Thread.Sleep(100);
            }
            Thread.Sleep(300);
        }

        /// <summary>The next packet the driver sends of the given command (others are passed over), or null.</summary>
        public byte[] Next(TkePacketType command, int ms = 5000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            for (var left = ms; left > 0; left = (int)(until - DateTime.Now).TotalMilliseconds)
            {
                _rx.Client.ReceiveTimeout = left;
                try
                {
                    IPEndPoint from = null;
                    var pkt = _rx.Receive(ref from);
                    if (BitConverter.ToUInt16(pkt, 4) == (ushort)command)
                        return pkt;
                }
                catch (SocketException)
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>Every packet of the command that arrives within ms.</summary>
        public List<byte[]> All(TkePacketType command, int ms)
        {
            var list = new List<byte[]>();
            var until = DateTime.Now.AddMilliseconds(ms);
            for (var pkt = Next(command, ms); pkt != null; pkt = Next(command, Math.Max(1, (int)(until - DateTime.Now).TotalMilliseconds)))
                list.Add(pkt);
            return list;
        }

        public void Dispose()
        {
            _rx.Close();
            _tx.Close();
        }
    }
}
