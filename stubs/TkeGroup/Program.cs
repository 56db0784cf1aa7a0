// Stand-in for a TKE elevator group controller (a device); not the product itself. On loopback
// only: it sends a heartbeat carrying its group number (byte 2) to UDP 8039 every second, sends
// each hex line typed on its input ("0A-00-00-00-02-00-01-01-02-01-01") as a packet to 8040, and
// prints every packet that arrives on its 8041, ACKing all but ACK/NAKs. Ctrl+C ends it.
//   TkeGroup.exe <group number>
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TkeGroupStandIn
{
    static class Program
    {
        private static readonly IPEndPoint Heartbeats = new IPEndPoint(IPAddress.Loopback, 8039);
        private static readonly IPEndPoint Data = new IPEndPoint(IPAddress.Loopback, 8040);

        static int Main(string[] args)
        {
            if (args.Length < 1 || !byte.TryParse(args[0], out var groupNo))
            {
                Console.WriteLine("usage: TkeGroup.exe <group number>");
                return 2;
            }
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };

            using (var send = new UdpClient())
            using (var receive = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8041)))
            {
                new Thread(() =>
                {
                    while (!stop.Wait(0))
                    {
                        send.Send(new byte[] { 0, 0, groupNo }, 3, Heartbeats);
                        stop.Wait(1000);
                    }
                }) { IsBackground = true }.Start();

                new Thread(() =>
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        var pkt = receive.Receive(ref from);
                        Console.WriteLine("received {0}", BitConverter.ToString(pkt));
                        if (pkt.Length >= 6 && BitConverter.ToUInt16(pkt, 4) != 1)
                            Send(send, pkt.Take(4).Concat(new byte[] { 1, 0, 0 }).ToArray());
                    }
                }) { IsBackground = true }.Start();

                Console.WriteLine("group {0}: heartbeats to {1}, packets to {2}; type hex lines to send", groupNo, Heartbeats, Data);
                string line;
                while (!stop.Wait(0) && (line = Console.ReadLine()) != null)
                {
                    var hex = line.Split(new[] { '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (hex.Length > 0)
                        Send(send, hex.Select(h => Convert.ToByte(h, 16)).ToArray());
                }
                stop.Wait();
            }
            return 0;
        }

        private static void Send(UdpClient client, byte[] pkt)
        {
            client.Send(pkt, pkt.Length, Data);
            Console.WriteLine("sent {0}", BitConverter.ToString(pkt));
        }
    }
}
