/*
 * Checks how DnaTimeZone and DnaTimeZoneManager decide whether a schedule is active: day masks,
 * minute-of-day intervals, holiday-only intervals, which time set a manager loads, and a watcher
 * that reports a zone turning on. Each test writes its rows to a fresh database before it builds
 * the object under test. Every manager's watcher is cancelled in a finally block, so it stops
 * along with its test.
 */
using System;
using System.Threading;
using PrilaRio.Utility;
using Xunit;

namespace Tests
{
    public class TimeZoneTests
    {
        internal static void AddZone(int set, int tz, int begin, int end, string days = "1,1,1,1,1,1,1", int holiday = 0)
        {
            // INSERT OR IGNORE lets several intervals share one zone row, so a second call for the
            // same set and zone adds only an interval.
            TestDb.Exec("INSERT OR IGNORE INTO TimeSchedule (TimeScheduleSet, TimeSchedule) VALUES (@p0, @p1)", set, tz);
            // days is pasted into the SQL as seven comma-separated flags, Monday first, so it must
            // have exactly that shape.
            TestDb.Exec("INSERT INTO TimeScheduleInterval (TimeScheduleSet, TimeSchedule, BeginMPM, EndMPM, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday, Holiday) " +
                        "VALUES (@p0, @p1, @p2, @p3, " + days + ", @p4)", set, tz, begin, end, holiday);
        }

        /// <summary>A one-minute interval half a day away from now: never active while a test runs.</summary>
        internal static int FarFromNow => ((int)DateTime.Now.TimeOfDay.TotalMinutes + 720) % 1440;

        [DbFact]
        public void ZoneIsActiveByDayMaskAndIntervalAndHolidayIntervalsOnlyOnAHoliday()
        {
            TestDb.Create();
            AddZone(1, 5, 480, 1020, "1,0,0,0,0,0,0");           // Monday 08:00-17:00
            AddZone(1, 5, 600, 660, "0,0,0,0,0,0,0", holiday: 1); // holidays 10:00-11:00
            AddZone(1, 5, 0, 0);                                  // never matches: skipped
            var tz = new DnaTimeZone(1, 5);
            var monday = new DateTime(2026, 12, 14);

            // The set goes in the high 16 bits and the zone in the low 16 bits, so set 1 and zone
            // 5 give 0x00010005.
            Assert.Equal(0x00010005u, tz.Key);
            Assert.True(tz.IsTimeZoneActive(monday.AddHours(9)));
            // EndMPM 1020 is 17:00, yet 17:00:59 still counts, so the end minute is expected to be
            // included up to its last second.
            Assert.True(tz.IsTimeZoneActive(monday.AddHours(17).AddSeconds(59)));
            Assert.False(tz.IsTimeZoneActive(monday.AddHours(18)));
            Assert.False(tz.IsTimeZoneActive(monday.AddDays(1).AddHours(9)));
            // On a holiday the Monday interval no longer applies, so 09:00 is inactive, while
            // 10:30 falls in the holiday-only interval.
            Assert.False(tz.IsTimeZoneActive(monday.AddHours(9), isHoliday: true));
            Assert.True(tz.IsTimeZoneActive(monday.AddHours(10.5), isHoliday: true));
        }

        [DbFact]
        public void ManagerLoadsTheSetsZonesAndHolidays()
        {
            TestDb.Create();
            AddZone(0, 1, 0, 1439);
            AddZone(2, 1, 0, 1439);
            TestDb.Exec("INSERT INTO Holiday (HolidayID, Enabled, StartDate, Duration) VALUES (1, 1, @p0, 1)", DateTime.Today.AddDays(1));
            TestDb.Exec("INSERT INTO Holiday (HolidayID, Enabled, StartDate, Duration) VALUES (2, 1, @p0, 30)", DateTime.Today.AddDays(-20));
            TestDb.Exec("INSERT INTO HolidaySetHoliday (HolidaySet, HolidayID) VALUES (0, 1), (0, 2)");
            var mgr = new DnaTimeZoneManager(0);
            try
            {
                var noon = DateTime.Today.AddHours(12);
                Assert.False(mgr.IsTimeZoneActive(2, 1, noon));                 // another set: not loaded
                // The holiday that started 20 days ago is skipped, though it lasts to today.
                Assert.True(mgr.IsTimeZoneActive(0, 1, noon));
                // On a holiday (its start and Duration days after) only holiday intervals count.
                Assert.False(mgr.IsTimeZoneActive(0, 1, noon.AddDays(1)));
                Assert.False(mgr.IsTimeZoneActive(0, 1, noon.AddDays(2)));
                // Asked with another holiday set, the same date counts as an ordinary day and the
                // all-day interval matches.
                Assert.True(mgr.IsTimeZoneActive(0, 1, noon.AddDays(2), holidaySet: 5));
                Assert.True(mgr.IsTimeZoneActive(0, 1, noon.AddDays(3)));
            }
            finally { mgr.CancelTimeZoneWatcher(); }
        }

        [DbFact]
        public void LoadTimeZoneOfAChangedZoneWakesTheWatcherWhichRaisesOnTimeZoneChange()
        {
            TestDb.Create();
            // Starting at FarFromNow keeps the zone inactive at first, so the change the test
            // makes is from off to on.
            AddZone(0, 1, FarFromNow, FarFromNow);
            var mgr = new DnaTimeZoneManager(0);
            var changed = new ManualResetEventSlim();
            DnaTimeZoneChangeArgs args = null;
            mgr.OnTimeZoneChange += (s, a) => { args = a; changed.Set(); };
            try
            {
                Thread.Sleep(300); // the watcher takes its baseline
                TestDb.Exec("UPDATE TimeScheduleInterval SET BeginMPM = 0, EndMPM = 1439");
                // Reloading the changed zone is what wakes the watcher, and the test expects the
                // event within five seconds with set 0, zone 1 and IsActive true.
                mgr.LoadTimeZone(0, 1);

                Assert.True(changed.Wait(5000));
                Assert.True(args.IsActive);
                Assert.Equal((0, 1), (args.TimeSet, args.TimeZone));
                Assert.True(mgr.IsTimeZoneActive(0, 1, DateTime.Now));
            }
            finally { mgr.CancelTimeZoneWatcher(); }
        }
    }
}
