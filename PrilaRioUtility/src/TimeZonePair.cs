/*
 * Holds one time window, built from minute offsets, plus a day-of-week bit mask.
 */
using System;

namespace PrilaRio.Utility {
    class TimeZonePair {
        public TimeSpan TsStart { get; set; }

        public TimeSpan TsEnd { get; set; }

        public uint DayOfWeekMask = 0;

        public TimeZonePair(int minStart, int minStop, uint dowMask) {
            TsStart = TimeSpan.FromMinutes(minStart);
            // Adding 59 seconds makes the stop minute inclusive: 1020 gives 17:00:59.
            TsEnd = TimeSpan.FromMinutes(minStop) + TimeSpan.FromSeconds(59);

            DayOfWeekMask = dowMask;
        }
    }
}
