/*
 * Sends DNA Fusion commands over the driver queue to a Driver built on seeded data, then checks
 * what comes back: status messages on the status queue, packets in the driver's send queue,
 * database rows and log entries. No elevator group sends heartbeats here, so outbound packets stay
 * queued where Queued can count them, and the group reads offline. Object ids pack the group into
 * the top byte, the floor into the next, and kiosk and location into the lowest two. For example,
 * 0x01020000 is floor 2 of group 1.
 */
using System;
using System.Linq;
using System.Threading;
using PrilaRio.DNAFusion;
using TKE.Api;
using TKE.Api.Outbound;
using Xunit;

namespace Tests
{
    public class DriverCommandTests
    {
        private const uint Kiosk = 0x01010201;           // group 1, landing 1, kiosk 2, location 1

        /// <summary>Group 1 (2 cars) with floor 1 (zone 5, active) and floor 2 (zone 6, inactive), one kiosk.</summary>
        private static void Seed()
        {
            TestDb.Exec(@"INSERT INTO [TKE.Groups] (GroupNo, Elevators) VALUES (1, 2);
                INSERT INTO [TKE.Floors] (FloorNo, HasRear, FrontUnlockTZ, RearUnlockTZ) VALUES (1, 0, 5, 0), (2, 0, 6, 0);
                INSERT INTO [TKE.GroupFloors] (GroupNo, FloorNo) VALUES (1, 1), (1, 2);
                INSERT INTO [TKE.Kiosk] (GroupNo, FloorNo, KioskNo, Location, IsInbound, DedObjectNumber) VALUES (1, 1, 2, 1, 1, 77);");
            // Zone 5 spans minutes 0 to 1439, the whole day, so it is active whenever the test
            // runs. Zone 6 is put at FarFromNow, so it isn't.
            TimeZoneTests.AddZone(0, 5, 0, 1439);
            TimeZoneTests.AddZone(0, 6, TimeZoneTests.FarFromNow, TimeZoneTests.FarFromNow);
        }

        private static string[] Types(StatusView s) => s.Params.Select(p => p.Type).ToArray();

        [DbFact]
        public void StartRunsTheBatchLoadsZonesAndStartsTheLoopsAndStopEndsThem()
        {
            using (var d = new Driver(Seed))
            using (var heartbeats = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 8038)))
            {
                Assert.True(d.Tke.Tzmgr.IsTimeZoneActive(0, 5, DateTime.Now));
                System.Net.IPEndPoint from = null;
                Assert.Equal(new byte[3], heartbeats.Receive(ref from));   // the send loop's heartbeat
                Assert.True(Ui.Get<System.Threading.Tasks.Task>(d.Tke, "_mutexTask").Status == System.Threading.Tasks.TaskStatus.Running);
                d.Command("SendStatus", new { ObjectId = 0 });
                Assert.NotEmpty(d.Statuses());         // the queues run
                // Stop must complete the mutex task and cancel the broadcast token. Starting again
                // leaves the driver running for Dispose, which stops it.
                d.Tke.Stop();
                Assert.True(Ui.Get<System.Threading.Tasks.Task>(d.Tke, "_mutexTask").IsCompleted);
                Assert.True(Ui.Get<CancellationTokenSource>(d.Tke.CommManager, "_cancelBroadcast").IsCancellationRequested);
                d.Tke.Start();
            }
        }

        [DbFact]
        public void SendStatusOfEverythingComesInOneMessage()
        {
            using (var d = new Driver(Seed))
            {
                d.Command("SendStatus", new { ObjectId = 0 });
                var status = Assert.Single(d.Statuses());

                // Object 0 means everything, in one message and in this order: the group, its
                // kiosk, four elevator entries for the two cars, then both floors.
                Assert.Equal(new[] { "Group", "Kiosk", "Elevator", "Elevator", "Elevator", "Elevator", "Floor", "Floor" }, Types(status));
                var group = status.Params[0];
                // The group number sits in the top byte. With no heartbeat the group is offline
                // and has address 0.
                Assert.Equal((0x01000000u, false, 0u), (group.ObjectId, group.Online, group.IPAddress));   // no connection
                Assert.Equal(Kiosk, status.Params[1].ObjectId);
                Assert.Equal(new[] { 0x01FF0101u, 0x01FF0102u, 0x01FF0201u, 0x01FF0202u }, status.Params.Skip(2).Take(4).Select(p => p.ObjectId));
                // Floor 1 is online because zone 5 is active; floor 2's zone 6 is not.
                Assert.Equal(new[] { true, false }, status.Params.Skip(6).Select(p => p.Online));
            }
        }

        [DbFact]
        public void SendStatusRoutesByKeyType()
        {
            using (var d = new Driver(Seed))
            {
                // A group id gives two messages: the kiosks first, then the group with its cars
                // and floors.
                d.Command("SendStatus", new { ObjectId = 0x01000000u });
                var group = d.Statuses();
                Assert.Equal(2, group.Count);
                Assert.Equal(new[] { "Kiosk" }, Types(group[0]));
                Assert.Equal(new[] { "Group", "Elevator", "Elevator", "Elevator", "Elevator", "Floor", "Floor" }, Types(group[1]));

                d.Command("SendStatus", new { ObjectId = Kiosk });
                Assert.Equal(Kiosk, Assert.Single(Assert.Single(d.Statuses()).Params).ObjectId);

                // 0x01010000 is group 1, floor 1; it reads online because zone 5 is active.
                d.Command("SendStatus", new { ObjectId = 0x01010000u });
                var floor = Assert.Single(Assert.Single(d.Statuses()).Params);
                Assert.Equal(("Floor", 1, true), (floor.Type, floor.Id, floor.Online));

                d.Command("SendStatus", new { ObjectId = 0x01FF0101u });
                // An elevator id may give more than one message, but each holds exactly one
                // elevator entry.
                Assert.All(d.Statuses(), s => Assert.Equal("Elevator", Assert.Single(s.Params).Type));
            }
        }

        [DbFact]
        public void UnlockLockAndResumeChangeTheFloorQueueKioskMatricesAndSendItsStatus()
        {
            using (var d = new Driver(Seed))
            {
                var expires = new DateTime(2099, 1, 2, 3, 4, 5);
                // Unlocking floor 2 overrides its inactive zone. The floor turns online with
                // Overriden 1 and the given expiry, its GroupFloors row is marked, and a
                // configuration for the kiosk is queued.
                d.Command("UnlockFloor", new { ObjectId = 0x01020000u, Expires = expires });
                var floor = Assert.Single(Assert.Single(d.Statuses()).Params);
                Assert.Equal((2, true, 1, expires), (floor.Id, floor.Online, floor.Overriden, floor.OverrideExpires));
                Assert.Equal(Kiosk, Assert.Single(d.Queued<TkeConfiguration>()).ObjectId);
                Assert.Equal("1", TestDb.Scalar("SELECT OverRide FROM [TKE.GroupFloors] WHERE FloorNo = 2").ToString());

                // Locking floor 1 overrides the other way: offline with Overriden -1 despite its
                // active zone. A second kiosk configuration joins the queue.
                d.Command("LockFloor", new { ObjectId = 0x01010000u });
                floor = Assert.Single(Assert.Single(d.Statuses()).Params);
                Assert.Equal((1, false, -1), (floor.Id, floor.Online, floor.Overriden));
                Assert.Equal(2, d.Queued<TkeConfiguration>(2).Count);

                // Resuming drops the override, so floor 1 follows zone 5 again and its OverRide
                // column returns to 0.
                d.Command("ResumeNormalState", new { ObjectId = 0x01010000u });
                floor = Assert.Single(Assert.Single(d.Statuses()).Params);
                Assert.Equal((1, true, 0), (floor.Id, floor.Online, floor.Overriden));
                Assert.Equal("0", TestDb.Scalar("SELECT OverRide FROM [TKE.GroupFloors] WHERE FloorNo = 1").ToString());
            }
        }

        [DbFact]
        public void CardSwipeAndRegisterCallQueueTheirPacketsAndRememberTheCard()
        {
            // FloorCacheTests.Seed adds the data behind its own kiosk id, which the swipe targets.
            using (var d = new Driver(() => { Seed(); FloorCacheTests.Seed(); }))
            {
                // The swipe queues a card-swipe packet for group 1 carrying a front landing
                // matrix. It also records card 12345 under user 7 in the comm manager's _userCards
                // map.
                d.Command("CardSwipe", new { ObjectId = FloorCacheTests.Kiosk, UserId = 7, Validity = 1, Features = 0, CardId = 100, CardNumber = 12345 });
                var swipe = Assert.Single(d.Queued<TkeCardSwipe>());
                Assert.Equal((1, 7), (swipe.GroupNo, swipe.UserId));
                Assert.False(swipe.LandingMatrixFront[1]);
                Assert.True(swipe.LandingMatrixFront[2]);
                Assert.Equal(12345L, Ui.Get<System.Collections.Concurrent.ConcurrentDictionary<int, long>>(d.Tke.CommManager, "_userCards")[7]);

                // RegisterCall queues a packet carrying the kiosk id, the user and the destination
                // landing as given.
                d.Command("RegisterCall", new { ObjectId = Kiosk, UserId = 8, Destination = 2, DestinationSide = 1, CardNumber = 999 });
                var call = Assert.Single(d.Queued<TkeRegisterCall>());
                Assert.Equal((Kiosk, 8, (byte)2), (call.ObjectId, call.UserId, call.DestinationLanding));
            }
        }

        [DbFact]
        public void UpdatesReloadAndRefreshFloorsAndKiosks()
        {
            using (var d = new Driver(Seed))
            {
                // Widening zone 6 to the whole day in the table has no effect until UpdateTimeZone
                // makes the driver reload it.
                TestDb.Exec("UPDATE TimeScheduleInterval SET BeginMPM = 0, EndMPM = 1439 WHERE TimeSchedule = 6");
                d.Command("UpdateTimeZone", new { SetNo = 0, TimeZone = 6 });
                // The zone turning active: its floor gets a zone status, the group's kiosks a new matrix.
                var zone = Assert.Single(Assert.Single(d.Statuses()).Params);
                Assert.Equal(("Zone", 0x01020000u, true), (zone.Type, zone.ObjectId, zone.Online));
                Assert.Single(d.Queued<TkeConfiguration>());

                TestDb.Exec("INSERT INTO [TKE.Floors] (FloorNo, FrontUnlockTZ) VALUES (3, 5); INSERT INTO [TKE.GroupFloors] (GroupNo, FloorNo) VALUES (1, 3)");
                // Reloading group 1's floors reports all three, including the new floor 3, in one
                // message and queues a second kiosk configuration.
                d.Command("UpdateGroupFloors", new { GroupNo = 1 });
                Assert.Equal(new[] { 1, 2, 3 }, Assert.Single(d.Statuses()).Params.Select(p => p.Id));
                Assert.Equal(2, d.Queued<TkeConfiguration>(2).Count);

                TestDb.Exec("INSERT INTO [TKE.Floors] (FloorNo, FrontUnlockTZ) VALUES (4, 5); INSERT INTO [TKE.GroupFloors] (GroupNo, FloorNo) VALUES (1, 4)");
                // Between them these two commands produce one status message, holding floor 4
                // alone, and bring the configuration count to 3.
                d.Command("UpdateFloorGroup", new { ObjectId = 1 });
                d.Command("ChangeFloor", new { ObjectId = 4 });
                Assert.Equal(4, Assert.Single(Assert.Single(d.Statuses()).Params).Id);
                Assert.Equal(3, d.Queued<TkeConfiguration>(3).Count);

                TestDb.Exec("DELETE FROM [TKE.GroupFloors] WHERE FloorNo = 4");
                // With the row already deleted, RemoveFloor queues a fourth configuration and
                // drops floor 4 from the floor cache.
                d.Command("RemoveFloor", new { ObjectId = 0x01040000u });
                Assert.Equal(4, d.Queued<TkeConfiguration>(4).Count);
                Assert.DoesNotContain(d.Tke.FlrCache.GroupFloors(1), f => f.FloorNo == 4);

                // Last: the watcher sees the holiday only at the next minute, and then sends zone statuses.
                TestDb.Exec("INSERT INTO Holiday (HolidayID, Enabled, StartDate, Duration) VALUES (1, 1, @p0, 0); INSERT INTO HolidaySetHoliday VALUES (0, 1)", DateTime.Today);
                d.Command("UpdateHolidays", new { });
                // The pause gives UpdateHolidays time to be handled before zone 6 is checked under
                // today's holiday.
                Thread.Sleep(1000);
                Assert.False(d.Tke.Tzmgr.IsTimeZoneActive(0, 6, DateTime.Now));
            }
        }

        [DbFact]
        public void RemoveAndAddCommandsAreLogged()
        {
            using (var d = new Driver(Seed))
            {
                // None of these objects are seeded, yet each command is logged with its id in
                // decimal. 0x05000000 is 83886080. Kiosk 0x05010701 is 83953409, with kiosk number
                // 7 in front. Floor 0x05090000 is 84475904, with floor 9 after it.
                d.Command("RemoveGroup", new { ObjectId = 0x05000000u });
                d.Command("RemoveFloorGroup", new { FloorGroupNo = 6 });
                d.Command("RemoveKiosk", new { ObjectId = 0x05010701u });
                d.Command("AddFloor", new { ObjectId = 0x05090000u });
                // The pause lets the driver handle all four commands and write the log before the
                // file is read.
                Thread.Sleep(1500);
                foreach (var title in new[] { "Handled Remove Group: 83886080", "Handled Remove Floor Group: 6", "Handled Remove Kiosk: 7-83953409", "Handled Add Floor: 84475904 - 9" })
                    Assert.NotEmpty(SiLoggerTests.Entries(SiLoggerTests.LogFilePath, title));
            }
        }
    }
}
