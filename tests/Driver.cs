using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Messaging;
using System.Threading;
using Newtonsoft.Json;
using PrilaRio.DNAFusion;
using TKE.Api.Outbound;
using TKEIntegration;

namespace Tests
{
    /// <summary>A status message as DNA Fusion reads it (GroupParamClass holds every field).</summary>
    internal class StatusView
    {
        public List<GroupParamClass> Params { get; set; }
    }

    /// <summary>
    /// The driver on a fresh database, built and started as the service builds it, with the test on
    /// DNA Fusion's side of the queues. Heartbeats go to this machine (127.0.0.1).
    /// </summary>
    internal sealed class Driver : IDisposable
    {
        public readonly TkeIntegration Tke;

        public Driver(Action seed = null)
        {
            TestDb.Create();
            seed?.Invoke();
            AppSettings.LoadSettings();
            Msmq.StartQueues();    // makes the queues if missing
            Msmq.Shutdown();
            foreach (var q in new[] { AppSettings.DriverQueue, AppSettings.StatusQueue, AppSettings.EventQueue, AppSettings.ReplyQueue })
                Drain(q);
            Tke = new TkeIntegration();
            Tke.CommManager.SetOverrideIpAddress("127.0.0.1");
            Tke.Start();
        }

        public ConcurrentQueue<TkeOutboundPacket> SendQueue => Ui.Get<ConcurrentQueue<TkeOutboundPacket>>(Tke.CommManager, "_sendQueue");

        public void Command(string name, object body) => Msmq.Send(AppSettings.DriverQueue, name, body);

        /// <summary>Every status message that arrives until none has come for quietMs.</summary>
        public List<StatusView> Statuses(int firstMs = 5000, int quietMs = 700)
        {
            var list = new List<StatusView>();
            using (var q = new MessageQueue(AppSettings.StatusQueue))
            {
                for (var msg = Msmq.Receive(q, firstMs); msg != null; msg = Msmq.Receive(q, quietMs))
                    list.Add(JsonConvert.DeserializeObject<StatusView>(Msmq.Body(msg)));
            }
            return list;
        }

        /// <summary>Waits until the send queue holds count packets of type T (the driver's send loop holds them while no group is known).</summary>
        public List<T> Queued<T>(int count = 1, int ms = 5000) where T : TkeOutboundPacket
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (SendQueue.OfType<T>().Count() < count && DateTime.Now < until)
                Thread.Sleep(50);
            return SendQueue.OfType<T>().ToList();
        }

        private static void Drain(string queue)
        {
            using (var q = new MessageQueue(queue))
                while (Msmq.Receive(q, 100) != null) { }
        }

        public void Dispose()
        {
            Tke.Stop();
            Tke.Tzmgr.CancelTimeZoneWatcher();
            Thread.Sleep(300); // the UDP loops let their ports go
        }
    }
}
