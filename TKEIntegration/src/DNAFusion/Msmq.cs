using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Messaging;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SmartInspectLogging;

namespace PrilaRio.DNAFusion
{
    /// <summary>What Msmq reads from the program's appSettings.</summary>
    public static class AppSettings
    {
        /// <summary>Commands from DNA Fusion to the driver.</summary>
        public static string DriverQueue { get; private set; } = @".\private$\tke.driver";
        /// <summary>Status messages from the driver to DNA Fusion.</summary>
        public static string StatusQueue { get; private set; } = @".\private$\tke.status";
        /// <summary>Events from the driver to DNA Fusion.</summary>
        public static string EventQueue { get; private set; } = @".\private$\tke.events";
        /// <summary>DNA Fusion's replies to events.</summary>
        public static string ReplyQueue { get; private set; } = @".\private$\tke.replies";
        /// <summary>How long SendEvent waits for DNA Fusion's reply.</summary>
        public static int EventReplyWaitMs { get; private set; } = 5000;

        public static void LoadSettings()
        {
            var s = ConfigurationManager.AppSettings;
            DriverQueue = s["DriverQueue"] ?? DriverQueue;
            StatusQueue = s["StatusQueue"] ?? StatusQueue;
            EventQueue = s["EventQueue"] ?? EventQueue;
            ReplyQueue = s["ReplyQueue"] ?? ReplyQueue;
            if (int.TryParse(s["EventReplyWaitMs"], out var wait))
                EventReplyWaitMs = wait;
            SiLogger.LogMessage("Queues: driver {0}, status {1}, events {2}, replies {3}; reply wait {4} ms",
                DriverQueue, StatusQueue, EventQueue, ReplyQueue, EventReplyWaitMs);
        }
    }

    /// <summary>Hands each command that arrives on the driver's queue to the handler registered for its name.</summary>
    public static class CommandDispatcher
    {
        private static readonly ConcurrentDictionary<string, Action<string>> Handlers = new ConcurrentDictionary<string, Action<string>>();

        public static void RegisterType<T>(string name, Action<T> handler)
        {
            Handlers[name] = json => handler(JsonConvert.DeserializeObject<T>(json));
        }

        /// <summary>Runs the handler of the command; false when no handler is registered for it.</summary>
        public static bool Dispatch(string name, string json)
        {
            if (!Handlers.TryGetValue(name ?? "", out var handler))
            {
                SiLogger.LogWarning("Unknown command {0}: {1}", name, json);
                return false;
            }
            try
            {
                handler(json);
            }
            catch (Exception ex)
            {
                SiLogger.LogException($"Command {name} failed", ex);
            }
            return true;
        }
    }

    /// <summary>
    /// The driver's side of the queues it shares with DNA Fusion. Each message is a JSON body under
    /// a label: the command's name, "Status", or the event type.
    /// </summary>
    public static class Msmq
    {
        private static readonly object EventLock = new object();
        private static CancellationTokenSource _cancel;
        private static Task _receiveTask;

        public static void StartQueues()
        {
            foreach (var q in new[] { AppSettings.DriverQueue, AppSettings.StatusQueue, AppSettings.EventQueue, AppSettings.ReplyQueue })
                if (!MessageQueue.Exists(q))
                    MessageQueue.Create(q);

            _cancel = new CancellationTokenSource();
            var token = _cancel.Token;
            _receiveTask = Task.Run(() =>
            {
                using (var queue = new MessageQueue(AppSettings.DriverQueue))
                {
                    while (!token.IsCancellationRequested)
                    {
                        var msg = Receive(queue, 250);
                        if (msg != null)
                            CommandDispatcher.Dispatch(msg.Label, Body(msg));
                    }
                }
            });
            SiLogger.LogMessage("Listening for commands on {0}", AppSettings.DriverQueue);
        }

        public static void Shutdown()
        {
            _cancel?.Cancel();
            _receiveTask?.Wait(2000);
        }

        public static void SendStatus(DnaStatusMsg msg)
        {
            Send(AppSettings.StatusQueue, "Status", msg);
        }

        /// <summary>Sends the event and waits for DNA Fusion's reply; none in time means not allowed.</summary>
        public static DnaEventReply SendEvent(DnaEvent evt)
        {
            lock (EventLock)
            {
                Send(AppSettings.EventQueue, evt.EventType.ToString(), evt);
                var until = DateTime.Now.AddMilliseconds(AppSettings.EventReplyWaitMs);
                using (var replies = new MessageQueue(AppSettings.ReplyQueue))
                {
                    while (DateTime.Now < until)
                    {
                        var msg = Receive(replies, (int)Math.Max(1, (until - DateTime.Now).TotalMilliseconds));
                        var reply = msg == null ? null : JsonConvert.DeserializeObject<DnaEventReply>(Body(msg));
                        if (reply != null && reply.EventId == evt.EventId)
                            return reply;
                    }
                }
                SiLogger.LogWarning("No reply to {0} event {1}", evt.EventType, evt.EventId);
                return new DnaEventReply { EventId = evt.EventId };
            }
        }

        internal static void Send(string queueName, string label, object body)
        {
            using (var queue = new MessageQueue(queueName))
            {
                var json = JsonConvert.SerializeObject(body);
                queue.Send(new Message { Label = label, BodyStream = new MemoryStream(Encoding.UTF8.GetBytes(json)) });
            }
        }

        internal static Message Receive(MessageQueue queue, int waitMs)
        {
            try
            {
                return queue.Receive(TimeSpan.FromMilliseconds(waitMs));
            }
            catch (MessageQueueException)
            {
                return null; // nothing in time
            }
        }

        internal static string Body(Message msg)
        {
            msg.BodyStream.Position = 0;
            using (var reader = new StreamReader(msg.BodyStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
