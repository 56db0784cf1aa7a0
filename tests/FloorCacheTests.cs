/*
 * Tests of the floor assignment cache against a database that Seed refills at the start of each
 * test. The cache is built straight from those tables, so each assertion traces back to the seeded
 * rows: zone fallbacks to the floor's defaults, floor overrides written through to the GroupFloors
 * row, and the per-card landing matrix at one kiosk. The matrix test also needs a time zone
 * manager, because which zones are active decides which landings open.
 */
using System;
using System.Linq;
using PrilaRio.Utility;
using Xunit;

namespace Tests
{
    public class FloorCacheTests
    {
        /// <summary>
        /// The kiosk id every test asks about; the LevelFloorGroups row stores the same value in
        /// decimal, 16843009.
        /// </summary>
        internal const uint Kiosk = 0x01010101;

        /// <summary>
        /// Group 1 with floor 1 (front zone 5 by the floor's default, no rear) and floor 2 (front 8,
        /// rear 7 by the floor's default), a kiosk floor row, and card 100 allowed floors 1 and 2 at
        /// the kiosk. Zones 5 and 7 are active now, 8 is not.
        /// </summary>
        internal static void Seed()
        {
            TestDb.Create();
            TestDb.Exec(@"INSERT INTO [TKE.Groups] (GroupNo, Elevators) VALUES (1, 1);
                INSERT INTO [TKE.Floors] (FloorNo, HasRear, FrontUnlockTZ, RearUnlockTZ) VALUES (1, 0, 5, 0), (2, 1, 6, 7);
                INSERT INTO [TKE.GroupFloors] (GroupNo, FloorNo, FrontUnlockTZ, RearUnlockTZ) VALUES (1, 1, 0, 3), (1, 2, 8, 0);
                INSERT INTO [TKE.KioskFloors] (GroupNo, FloorNo, KioskNo, Location, Landing, FrontUnlockTZ, RearUnlockTZ, OverRide) VALUES (1, 1, 1, 1, 3, 9, 0, 0);
                INSERT INTO [TKE.AccessLevel] (ID, Description, ValidFrom, ValidTo) VALUES (1, 'lvl', '2020-01-01 00:00:00', '1900-01-01 00:00:00');
                INSERT INTO [TKE.FloorGroups] (Id, Name) VALUES (1, 'fg');
                INSERT INTO [TKE.FloorGroupFloors] (ID, FloorNo, FrontTZ, RearTZ) VALUES (1, 1, 0, 0), (1, 2, 8, 0);
                INSERT INTO [TKE.LevelFloorGroups] (LevelKey, FloorGroupId, KioskId) VALUES (1, 1, 16843009);
                INSERT INTO AccessLevelGroup (GroupID, SSPAccessLevel, SrcSystem) VALUES (10, 1, 10);
                INSERT INTO PersonnelGroupAccessLevel (KeyCardID, GroupID) VALUES (100, 10);");
            // Zones 5 and 7 cover minutes 0 to 1439, the whole day, so they are active whenever a
            // test runs; zone 8 sits at FarFromNow, so it is not active.
            TimeZoneTests.AddZone(0, 5, 0, 1439);
            TimeZoneTests.AddZone(0, 7, 0, 1439);
            TimeZoneTests.AddZone(0, 8, TimeZoneTests.FarFromNow, TimeZoneTests.FarFromNow);
        }

        [DbFact]
        public void QueriesFillTheListsWithFallbackZones()
        {
            Seed();
            // Built without a time zone manager; the queries below need none.
            var cache = new DnaFloorAssignmentCache(null);

            // Floor 1: zone 0 falls back to the floor's 5, and no rear gives 0; floor 2: 8 and the
            // floor's rear 7; the kiosk row: 9.
            Assert.Equal(new uint[] { 0, 5, 7, 8, 9 }, cache.UsedTimeZones(1).OrderBy(z => z));
            Assert.Equal(new[] { 1 }, cache.FloorsWithZone(1, 5));
            Assert.Equal(new[] { 2 }, cache.FloorsWithZone(1, 7, useRear: true));
            // Zone 9 belongs only to the kiosk row, which FloorsWithZone does not count.
            Assert.Empty(cache.FloorsWithZone(1, 9));
            Assert.Equal(new[] { 1, 2 }, cache.GroupFloors(1).Select(f => f.FloorNo).OrderBy(f => f));
            Assert.Equal(new[] { 1 }, cache.GroupsWithFloor(2));
            Assert.Equal((int)Kiosk, cache.KioskFloorAssignments.Single().KioskId);
        }

        [DbFact]
        public void OverridesChangeCacheAndStoredRowAndSurviveReload()
        {
            Seed();
            var cache = new DnaFloorAssignmentCache(null);
            var expires = new DateTime(2030, 1, 2, 3, 4, 5);
            // Reads the override straight from the table, to prove the cache wrote it to the row
            // and not only into memory.
            Func<int> stored = () => Convert.ToInt32(TestDb.Scalar("SELECT OverRide FROM [TKE.GroupFloors] WHERE GroupNo = 1 AND FloorNo = 2"));
            Func<PrilaRio.Data.Model.FloorAssignments> floor2 = () => cache.GroupFloors(1).Single(f => f.FloorNo == 2);

            cache.UnlockFloor(1, 2, expires);
            // Reloading before each check makes the assertions read what was stored, not what the
            // call left in memory.
            cache.ReloadAssignments();
            Assert.Equal((1, (DateTime?)expires), (floor2().Override, floor2().OverrideExpires));
            Assert.Equal(1, stored());

            cache.LockFloor(1, 2, null);
            cache.ReloadAssignments();
            // A lock reads -1, and with null as the expiry no expiry is kept.
            Assert.Equal((-1, (DateTime?)null), (floor2().Override, floor2().OverrideExpires));

            cache.ResumeNormalState(1, 2);
            cache.ReloadAssignments();
            // Resume brings both the cached value and the stored row back to 0.
            Assert.Equal(0, floor2().Override);
            Assert.Equal(0, stored());
        }

        [DbFact]
        public void CardLandingMatrixOpensTheCardsFloorsAtTheKioskWhoseZoneIsActive()
        {
            Seed();
            // Passed to the cache so it can tell which zones are active; the watcher is cancelled
            // in finally so it does not outlive the test.
            var mgr = new DnaTimeZoneManager(0);
            try
            {
                var cache = new DnaFloorAssignmentCache(mgr);
                // Card 100 gets both floors at this kiosk, another kiosk gives an empty list, and
                // an unknown card gives null, so callers must tell the two apart.
                Assert.Equal(2, cache.AssignedFloors(100, Kiosk).Count);
                Assert.Empty(cache.AssignedFloors(100, Kiosk + 1));
                Assert.Null(cache.AssignedFloors(200, Kiosk));

                cache.GetCardLandingMatrix(100, Kiosk, out var front, out var rear);
                // An open landing reads false. Floor 1's front zone in the floor group is 0, which
                // falls back to the floor's 5, active. Floor 2's front zone 8 is inactive, but its
                // rear 0 falls back to 7, active, so only rear landing 2 opens.
                Assert.Equal(new[] { 1 }, Enumerable.Range(0, 129).Where(i => !front[i]));
                Assert.Equal(new[] { 2 }, Enumerable.Range(0, 129).Where(i => !rear[i]));

                cache.GetCardLandingMatrix(200, Kiosk, out front, out rear);
                // A card without access leaves every landing true, closed, on both sides.
                Assert.DoesNotContain(Enumerable.Range(0, 129), i => !front[i] || !rear[i]);
            }
            finally { mgr.CancelTimeZoneWatcher(); }
        }
    }
}
