/*
 * Puts a simulated elevator group on the UDP side of a running Driver and checks both directions.
 * Heartbeats make group 1 known, outbound packets are retried until ACKed, and inbound packets are
 * ACKed and turned into cached states, status messages, events or kiosk configurations. The
 * packets share one layout: a four-byte little-endian packet id, a two-byte type, then the body.
 * Object ids in the body are written most significant byte first, so KioskHex is the Kiosk
 * constant. Each test calls group.Join before anything else, so the driver has an address for
 * group 1.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Messaging;
using System.Threading;
using Newtonsoft.Json;
using PrilaRio.DNAFusion;
using TKE.Api;
using TKE.Api.Outbound;
using TKEIntegration;
using Xunit;

namespace Tests
{
    public class DriverUdpTests
    {
        private const uint Kiosk = 0x01010201;           // group 1, landing 1, kiosk 2, location 1
        private const string KioskHex = "01-01-02-01";

        /// <summary>Group 1 (one car) with floor 1 open by zone 5, an inbound kiosk (DED 0x01010201), an outbound one, card 12345.</summary>
        private static void Seed()
        {
            // Only floor 1 belongs to group 1; floor 2 exists to host the outbound kiosk. The DED
            // numbers 16843265 and 16909057 are 0x01010201 and 0x01020301: kiosk 2 on landing 1
            // and kiosk 3 on landing 2.
            TestDb.Exec(@"INSERT INTO [TKE.Groups] (GroupNo, Elevators) VALUES (1, 1);
                INSERT INTO [TKE.Floors] (FloorNo, HasRear, FrontUnlockTZ, RearUnlockTZ) VALUES (1, 0, 5, 0), (2, 0, 5, 0);
                INSERT INTO [TKE.GroupFloors] (GroupNo, FloorNo) VALUES (1, 1);
                INSERT INTO [TKE.Kiosk] (GroupNo, FloorNo, KioskNo, Location, IsInbound, DedObjectNumber) VALUES (1, 1, 2, 1, 1, 16843265), (1, 2, 3, 1, 0, 16909057);
                INSERT INTO Keycard (ID, Num1) VALUES (100, 12345);");
            TimeZoneTests.AddZone(0, 5, 0, 1439);
        }

        private static byte[] Hex(string s) => TkeApiTests.Hex(s);

        /// <summary>
        /// Returns one event from the event queue, or null if none arrives within ms.
        /// </summary>
        private static DnaEvent NextEvent(int ms = 5000)
        {
            using (var q = new MessageQueue(AppSettings.EventQueue))
            {
                var msg = Msmq.Receive(q, ms);
                return msg == null ? null : JsonConvert.DeserializeObject<DnaEvent>(Msmq.Body(msg));
            }
        }

        [DbFact]
        public void HeartbeatMakesTheGroupKnownOnlineAndSilenceDropsIt()
        {
            using (var d = new Driver(Seed))
            using (var group = new ElevatorGroup())
            {
                group.Join(d.Tke.CommManager, 1);

                // Once joined, the driver holds the group's loopback address and its receive loop
                // is running.
                Assert.Equal("127.0.0.1", d.Tke.CommManager.GroupAddress(1).ToString());
                Assert.True(d.Tke.CommManager.ReceiveLoopRunning);
                // Coming online gives two messages: the group's status, then the status of its
                // only floor.
                var statuses = d.Statuses();
                var online = statuses[0].Params.Single();
                Assert.Equal(("Group", 0x01000000u, true), (online.Type, online.ObjectId, online.Online));
                Assert.Equal(new[] { "Floor" }, statuses[1].Params.Select(p => p.Type));   // its floors' status

                // Backdating the last heartbeat by 15 s makes the driver treat the group as
                // silent. Within 3 s it reports the group offline and forgets its address.
                d.Tke.CommManager.ActiveGroups().Single().LastHeartBeat = DateTime.Now.AddSeconds(-15);
                var offline = Assert.Single(Assert.Single(d.Statuses(firstMs: 3000)).Params);
                Assert.Equal(("Group", false), (offline.Type, offline.Online));
                Assert.Null(d.Tke.CommManager.GroupAddress(1));
            }
        }

        [DbFact]
        public void SendLoopSendsToTheGroupResendsUnackedPacketsThreeTimesAndDropsUnknownGroups()
        {
            using (var d = new Driver(Seed))
            using (var group = new ElevatorGroup())
            {
                var messages = new ConcurrentQueue<string>();
                d.Tke.CommManager.OnLogCommMessage += (s, m) => messages.Enqueue(m);
                group.Join(d.Tke.CommManager, 1);

                // Group 7 is unknown, so its packet is dumped rather than sent. Group 1's call
                // gets no ACK, so it is sent three times within the 4.5 s window.
                var call = new TkeRegisterCall(Kiosk) { UserId = 5 };
                var lost = new TkeRegisterCall(0x07010201);                  // group 7 is unknown
                d.Tke.CommManager.QueueUpSendPacket(call);
                d.Tke.CommManager.QueueUpSendPacket(lost);
                var tries = group.All(TkePacketType.RegisterCall, 4500);

                Assert.Equal(3, tries.Count);
                Assert.All(tries, t => Assert.Equal(call.BuildPacket(), t));
                // The retry limit is logged by packet id; the drop reaches OnLogCommMessage with
                // the group and the id.
                Assert.NotEmpty(SiLoggerTests.Entries(SiLoggerTests.LogFilePath, $"Packet ID {call.PacketId} exceeded retry send limit"));
                Assert.Contains($"Dumping outboundPkt due to no group: 7 ({lost.PacketId})", messages);
            }
        }

        [DbFact]
        public void AnAckClearsItsPacketAndInboundPacketsButAcksAreAcked()
        {
            using (var d = new Driver(Seed))
            using (var group = new ElevatorGroup())
            {
                group.Join(d.Tke.CommManager, 1);
                var call = new TkeRegisterCall(Kiosk);
                d.Tke.CommManager.QueueUpSendPacket(call);
                Assert.NotNull(group.Next(TkePacketType.RegisterCall));
                Thread.Sleep(100);   // the driver tracks a packet just after sending it
                // The ACK carries the call's packet id, which is what clears it from the retry
                // list.
                group.Send(new TkeAckNakPacket(call.PacketId, 0, 1).BuildPacket());

                // After the ACK the call is not resent, and the ACK itself gets no reply.
                Assert.Empty(group.All(TkePacketType.RegisterCall, 2500));          // not resent
                Assert.Empty(group.All(TkePacketType.AckNak, 500));                  // an ACK is not ACKed

                // A type 2 packet with id 0x21 for the kiosk. The reply is its ACK: the same id,
                // type 1 and a zero byte.
                group.Send(Hex("21-00-00-00-02-00-" + KioskHex + "-00"));
                var ack = group.Next(TkePacketType.AckNak);
                Assert.Equal(Hex("21-00-00-00-01-00-00"), ack);
            }
        }

        [DbFact]
        public void DedOnlineStatusSendsTheDefaultMatrixCachesTheStateAndReportsIt()
        {
            using (var d = new Driver(Seed))
            using (var group = new ElevatorGroup())
            {
                group.Join(d.Tke.CommManager, 1);
                // Drains the statuses the join produced, so later reads see only this test's.
                d.Statuses(firstMs: 1000);
                // Type 2 with state 01 reports the kiosk online. The driver answers with the
                // kiosk's default configuration and caches state 1.
                group.Send(Hex("22-00-00-00-02-00-" + KioskHex + "-01"));

                var cfg = new PelriTix.LormetroOutboundPacket(group.Next(TkePacketType.Configuration));
                Assert.False(cfg.LandingMatrixFront[0]);                             // landing 1 open
                Assert.True(cfg.LandingMatrixFront[1]);
                Assert.Equal(1, d.Tke.CommManager.GetObjectStatus(Kiosk));
                var kiosk = Assert.Single(Assert.Single(d.Statuses()).Params);
                Assert.Equal(("Kiosk", Kiosk, true), (kiosk.Type, kiosk.ObjectId, kiosk.Online));

                // The same type for elevator 01-FF-01-01 with state 00 reports that car offline
                // and caches 0.
                group.Send(Hex("23-00-00-00-02-00-01-FF-01-01-00"));
                var car = Assert.Single(Assert.Single(d.Statuses()).Params);
                Assert.Equal(("Elevator", false), (car.Type, car.Online));
                Assert.Equal(0, d.Tke.CommManager.GetObjectStatus(0x01FF0101));
            }
        }

        [DbFact]
        public void UserLocationSendsAnEventWithTheCardOfTheLastSwipe()
        {
            using (var d = new Driver(Seed))
            using (var group = new ElevatorGroup())
            {
                group.Join(d.Tke.CommManager, 1);
                // The swipe makes the driver remember card 12345 for user 7. The location packet
                // carries only user 7 (07-00-00-00), landing 5 and side 1, so the event's card
                // number comes from that memory.
                d.Command("CardSwipe", new { ObjectId = Kiosk, UserId = 7, CardId = 100, CardNumber = 12345 });
                Assert.NotNull(group.Next(TkePacketType.CardSwipe));
                group.Send(Hex("24-00-00-00-06-00-" + KioskHex + "-07-00-00-00-05-01-02"));

                var evt = NextEvent();
                Assert.Equal((DnaMessageEventType.UserLocation, 7, 12345UL, (byte)5, (byte)1), (evt.EventType, evt.UserId, evt.CardNumber, evt.DestinationLanding, evt.DestinationSide));
            }
        }

        [DbFact]
        public void DedCardSwipeAsksDnaFusionAtAnInboundKioskAndRegistersCallsAtAnOutboundOne()
        {
            using (var d = new Driver(Seed))
            using (var group = new ElevatorGroup())
            {
                group.Join(d.Tke.CommManager, 1);
                // A type 0x0B swipe at the inbound kiosk; bytes 39-30 are 12345 little-endian,
                // matching Keycard 100. The driver doesn't configure the kiosk itself but raises a
                // PassThru event and waits for a reply.
                group.Send(Hex("25-00-00-00-0B-00-" + KioskHex + "-1A-39-30-00-00-00-00-00-00"));
                var evt = NextEvent();
                Assert.Equal((DnaMessageEventType.PassThru, (byte)1, (byte)1, (byte)2, 12345UL), (evt.EventType, evt.GroupNo, evt.FloorNo, evt.KioskNo, evt.CardNumber));
                // The reply, matched by EventId, allows two buttons. The configuration then ends,
                // after its first 43 bytes, with count 2 and the button bytes 01-01 and 02-02.
                Msmq.Send(AppSettings.ReplyQueue, "Reply", new DnaEventReply { EventId = evt.EventId, CorrectLevel = true, Buttons = new ushort[] { 0x0101, 0x0202 } });
                var cfg = group.Next(TkePacketType.Configuration);
                Assert.Equal(Hex("02-01-01-02-02"), cfg.Skip(43));
                Thread.Sleep(100);
                // ACKing the configuration stops its resends, so the next Next reads the outbound
                // kiosk's packet instead.
                group.Send(new TkeAckNakPacket(BitConverter.ToUInt32(cfg, 0), 0, 1).BuildPacket());

                // At the outbound kiosk 01-02-03-01 the same swipe is answered directly, with a
                // longer configuration and no event.
                group.Send(Hex("26-00-00-00-0B-00-01-02-03-01-1A-39-30-00-00-00-00-00-00"));
                var outbound = group.Next(TkePacketType.Configuration);
                Assert.Equal(43 + 1 + 144 + 4 + 1 + 44 + 1 + 16, outbound.Length);   // buttons, landing, calls, user ids

                // 01-09-09-01 is 17369345, which names no kiosk; the next packet's card 1 is at a
                // known kiosk but matches no Keycard. Both cases are only logged, and the
                // one-second sleep lets that happen.
                group.Send(Hex("27-00-00-00-0B-00-01-09-09-01-1A-39-30-00-00-00-00-00-00"));   // unknown kiosk
                group.Send(Hex("28-00-00-00-0B-00-" + KioskHex + "-1A-01-00-00-00-00-00-00-00")); // unknown card
                Thread.Sleep(1000);
                Assert.NotEmpty(SiLoggerTests.Entries(SiLoggerTests.LogFilePath, "Error finding TKE Kiosk (17369345). Card Swipe 12345 not recognized."));
                Assert.NotEmpty(SiLoggerTests.Entries(SiLoggerTests.LogFilePath, "Error finding Key Card for Kiosk (16843265). Card Swipe 1 not recognized."));
            }
        }

        [DbFact]
        public void CommunicationsLogGetsInboundPacketsAndWithLogOutBoundOutboundOnes()
        {
            using (var d = new Driver(Seed))
            using (var group = new ElevatorGroup())
            {
                var seen = new ConcurrentQueue<TkeCommunicationsArgs>();
                d.Tke.CommManager.OnLogCommunications += (s, a) => seen.Enqueue(a);
                // Inbound packets reach OnLogCommunications, and LogOutBound adds outbound ones;
                // here the outbound one is the ACK of the status packet.
                d.Tke.CommManager.LogOutBound = true;
                group.Join(d.Tke.CommManager, 1);
                var status = Hex("29-00-00-00-02-00-" + KioskHex + "-00");
                group.Send(status);
                Assert.NotNull(group.Next(TkePacketType.AckNak));
                // The pause lets the log event for the sent ACK arrive before the collected
                // entries are checked.
                Thread.Sleep(300);

                Assert.Contains(seen, a => a.Direction == TkeCommDir.Inbound && a.Buffer.SequenceEqual(status) && a.RemoteHost.Address.ToString() == "127.0.0.1");
                Assert.Contains(seen, a => a.Direction == TkeCommDir.OutBound && a.Buffer.SequenceEqual(Hex("29-00-00-00-01-00-00")));
            }
        }
    }
}
