using PrilaRio.Data.Model;
using PrilaRio.DNAFusion;
using SmartInspectLogging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PrilaRio.Utility
{
    // Manages Time Schedule Sets.
    public class DnaTimeZoneManager
    {
        /// <summary>
        /// Keyed by DnaTimeZone.MakeKey(set, zone); both load methods and the watcher read and
        /// replace entries here.
        /// </summary>
        private readonly ConcurrentDictionary<UInt32, DnaTimeZone> _timeZones = new ConcurrentDictionary<UInt32, DnaTimeZone>();              // The time zone cache.
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();                                                      // Used to cancel time zone watcher.
        private readonly AutoResetEvent _signalUpdateSchedules = new AutoResetEvent(false);                                                 // Signals schedules were changed.
        /// <summary>
        /// Holiday set number maps to every covered date, one entry per day, so a lookup only needs
        /// to match the date.
        /// </summary>
        private readonly ConcurrentDictionary<int, List<DateTime>> _holidays = new ConcurrentDictionary<int, List<DateTime>>();             // Holidays collection by holiday set and date.

        private volatile bool _watchIsRunning;

        public event DnaTimeZoneChange OnTimeZoneChange;                              // Invoked when a time zone changes state.

        public DnaTimeZoneManager(int set = -1)
        {
            LoadTimeZones(set);          
            LoadHolidays();
        }

        ~DnaTimeZoneManager()
        {
            if (!_cts.IsCancellationRequested)
            {
                _cts.Cancel();
            }
        }

        /// <summary>
        /// The token is never recreated, so once cancelled the watcher stops within about 500 ms
        /// and later loads do not run it again.
        /// </summary>
        public void CancelTimeZoneWatcher()
        {
            _cts.Cancel();
        }


        /// <summary>
        /// Loads the Holidays.
        /// </summary>
        public void LoadHolidays()
        {
            int loadCount = 0;
            using (var db = Dna.DNAFusionDB())
            {                
                // Holidays starting more than 14 days ago are skipped entirely, even when their
                // duration reaches today.
                var startDate = DateTime.Today.AddDays(-14);

                var holidays = from hs in db.HolidaySetHolidays
                               join h in db.Holidays on hs.HolidayID equals h.HolidayID
                               where h.StartDate >= startDate && h.Enabled == 1
                               select new { hs.HolidaySet, h.HolidayID, h.Enabled, h.StartDate, h.Duration };

                // The lists are built apart and then swapped in, so the watcher never reads a
                // list that is being filled.
                var loaded = new Dictionary<int, List<DateTime>>();

                foreach (var h in holidays)
                {
                    if (!loaded.ContainsKey(h.HolidaySet))
                    {
                        loaded[h.HolidaySet] = new List<DateTime>();
                    }

                    var dt = h.StartDate ?? DateTime.MinValue;
                    // Counts holiday rows, not days, so a three-day holiday adds one.
                    loadCount++;
                    loaded[h.HolidaySet].Add(dt);

                    // Duration counts the extra days after the start: a start on day D with
                    // Duration 2 stores D, D+1 and D+2.
                    for (var i = 0; i < h.Duration; i++)
                        loaded[h.HolidaySet].Add(dt.AddDays(i + 1));
                }               

                foreach (var set in _holidays.Keys.Except(loaded.Keys))
                    _holidays.TryRemove(set, out _);
                foreach (var kvp in loaded)
                    _holidays[kvp.Key] = kvp.Value;
            }

            SiLogger.LogMessage($"Holidays loaded. Total of {loadCount} holidays being monitored.");
        }



        /// <summary>
        /// Loads the requested time zone entry.
        /// </summary>
        /// <param name="setNo"></param>
        /// <param name="tzNo"></param>
        public void LoadTimeZone(int setNo, int tzNo)
        {
            using (var db = Dna.DNAFusionDB())
            {
                // If the set and zone have no rows, the cached entry is left unchanged and no
                // signal is sent.
                var spans = db.TimeSchedules.Where(s => s.TimeScheduleSet == setNo && s.TimeSchedule1 == tzNo);

                foreach (var s in spans)
                {
                    var key = DnaTimeZone.MakeKey(setNo, tzNo);
                    // For a key not yet cached, IsTimeZoneActive returns false, so wasActive
                    // becomes true and the signal fires only if the new zone is inactive.
                    var wasActive = _timeZones.TryGetValue(key, out var cached) ? cached.IsTimeZoneActive(DateTime.Now, false) : !IsTimeZoneActive(key, DateTime.Now);

                    // Loads the time zone into existing cache. Replaces if already present.
                    _timeZones[key] = new DnaTimeZone(setNo, tzNo);
                    var isActive = IsTimeZoneActive(key, DateTime.Now);

                    if (wasActive != isActive)
                    {
                        // Wakes the watcher so it rechecks now instead of at the next minute
                        // boundary.
                        _signalUpdateSchedules.Set();
                    }
                }
            }
        }


        /// <summary>
        /// Loads all time zone entries for the set (negative = All sets).
        /// </summary>
        /// <param name="set"></param>
        public void LoadTimeZones(int set = -1)
        {
            SiLogger.LogMessage("Loading Timeschedule Sets...");

            try
            {
                using (var db = Dna.DNAFusionDB())
                {
                    // A negative set matches every row, so all sets are loaded.
                    var spans = db.TimeSchedules.Where(s => s.TimeScheduleSet == set || set < 0);

                    _timeZones.Clear();

                    foreach (var s in spans)
                    {
                        var key = DnaTimeZone.MakeKey(s.TimeScheduleSet, s.TimeSchedule1);
                        _timeZones[key] = new DnaTimeZone(s.TimeScheduleSet, s.TimeSchedule1);
                    }
                }

                // Start Watching Schedules.
                if (!_watchIsRunning && _timeZones.Count > 0)
                {
                    _watchIsRunning = true;
                    WatchTimeZones(_cts.Token);
                }

                SiLogger.LogMessage($"Timeschedule sets loaded. Total of {_timeZones.Count} zones being monitored.");
            }
            catch (Exception ex)
            {
                SiLogger.LogException("Error Loading Time Schedules", ex);
            }
        }

        /// <summary>
        /// Returns false for a key that is not cached. Holidays match on the date only; an unknown
        /// holiday set means no holiday.
        /// </summary>
        public bool IsTimeZoneActive(UInt32 tzKey, DateTime time, int holidaySet = 0)
        {
            var isActive = false;

            if (_timeZones.TryGetValue(tzKey, out var zone))
            {
                var isHoliday = false;

                if (_holidays.TryGetValue(holidaySet, out var days))
                {
                    isHoliday = days.Any(h => h.Date == time.Date);
                }

                isActive = zone.IsTimeZoneActive(time, isHoliday);
            }

            return isActive;
        }

        public bool IsTimeZoneActive(int setNo, int tzNo, DateTime time, int holidaySet = 0)
        {
            return IsTimeZoneActive(DnaTimeZone.MakeKey(setNo, tzNo), time, holidaySet);
        }

        /// <summary>
        /// Runs on a thread-pool task and compares each zone against the state it had at the
        /// previous check, raising OnTimeZoneChange only on a transition.
        /// </summary>
        private void WatchTimeZones(CancellationToken cToken)
        {
            Task.Run(() =>
            {
                // Create a local copy of the tz statuses.
                var tzisActive = new Dictionary<UInt32, bool>();

                foreach (var kvp in _timeZones)
                {
                    tzisActive[kvp.Key] = IsTimeZoneActive(kvp.Key, DateTime.Now);
                }


                while (!cToken.IsCancellationRequested)
                {
                    var now = DateTime.Now;
                    // Milliseconds are ignored, so at 10 s past the minute it waits 50,000 ms in
                    // 500 ms slices, landing at or just after the boundary and noticing
                    // cancellation within half a second.
                    var tilMinute = (60 - now.Second) * 1000;               // Time until the next minute starts

                    // Wait until the next minute to see if any time zones have changed state.                        
                    while (!cToken.IsCancellationRequested && tilMinute > 0)
                    {
                        // AutoResetEvent clears itself on wake, so one Set causes exactly one
                        // early check.
                        if (_signalUpdateSchedules.WaitOne(500))
                        {
                            break;
                        }

                        tilMinute -= 500;
                    }

                    // After a minute has elapsed, check the status of time zones.
                    if (!cToken.IsCancellationRequested)
                    {
                        now = DateTime.Now;     // Use a single now for all tz status checks.

                        foreach (var kvp in _timeZones)
                        {
                            var tzKey = kvp.Key;

                            // Check if the tz status has changed from the prior state.
                            if (tzisActive.ContainsKey(tzKey))
                            {
                                SiLogger.LogMessage($"Checking TZ Status: {tzKey} - {tzisActive[tzKey]}");
                                // The watcher always checks against holiday set 0.
                                var isActive = IsTimeZoneActive(tzKey, now);

                                if (tzisActive[tzKey] != isActive)
                                {
                                    // State changed - invoke the on timezone change event.
                                    tzisActive[tzKey] = isActive;

                                    // Signal the time zone has changed state.
                                    OnTimeZoneChange?.Invoke(this, new DnaTimeZoneChangeArgs() { IsActive = isActive, TimeSet = kvp.Value.SetNo, TimeZone = kvp.Value.TimeZone });
                                }
                            }
                            else
                            {
                                // A zone added after the watcher started gets its baseline here
                                // without raising an event.
                                tzisActive[tzKey] = IsTimeZoneActive(tzKey, now);
                            }
                        }
                    }
                }

                _watchIsRunning = false;
            });
        }

        internal void LogVerbose(string msg)
        {
            if (VerboseLogging)
            {
                SiLogger.LogMessage(msg);
            }
        }

        public bool VerboseLogging { get; set; } = false;
    }


}
