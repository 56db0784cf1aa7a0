/*
 * Reads the intervals of one time schedule set and schedule number from the database once, at
 * construction, and answers whether a given time falls inside any of them. Each interval keeps its
 * begin and end with a mask of the days it applies to, and Key packs the set into the upper 16
 * bits and the schedule into the lower ones. Because intervals are read only in the constructor, a
 * new instance is needed to see database changes.
 */
using PrilaRio.Data.Model;
using PrilaRio.DNAFusion;
using SmartInspectLogging;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace PrilaRio.Utility
{
    public class DnaTimeZone
    {
        /// <summary>
        /// Filled only in the constructor.
        /// </summary>
        private readonly List<TimeZonePair> _intervals = new List<TimeZonePair>();

        public int SetNo { get; set; }
        public int TimeZone { get; set; }
        public bool VerboseLogging { get; set; }

        public uint Key
        {
            get { return MakeKey(SetNo, TimeZone); }
        }

        /// <summary>
        /// Skips intervals whose begin and end are both 0 and intervals marked for no weekday and
        /// no holiday.
        /// </summary>
        public DnaTimeZone(int setNo, int tzno)
        {
            SetNo = setNo;
            TimeZone = tzno;

            using (dnaModel spm = Dna.DNAFusionDB())
            {
                foreach (TimeScheduleInterval interval in spm.TimeScheduleIntervals.Where(i => i.TimeScheduleSet == setNo &&
                i.TimeSchedule == tzno &&
                (i.BeginMPM > 0 || i.EndMPM > 0) &&
                (i.Monday || i.Tuesday || i.Wednesday || i.Thursday || i.Friday || i.Saturday || i.Sunday || i.Holiday > 0)))
                {
                    // Bit 0x80 is holiday and 0x40 down to 0x01 are Sunday through Saturday; an
                    // interval for Monday and Friday gives 0x22.
                    uint dayMask = 0;
                    if (interval.Holiday > 0)
                        dayMask |= 0x80;
                    if (interval.Sunday)
                        dayMask |= 0x40;
                    if (interval.Monday)
                        dayMask |= 0x20;
                    if (interval.Tuesday)
                        dayMask |= 0x10;
                    if (interval.Wednesday)
                        dayMask |= 0x08;
                    if (interval.Thursday)
                        dayMask |= 0x04;
                    if (interval.Friday)
                        dayMask |= 0x02;
                    if (interval.Saturday)
                        dayMask |= 0x01;

                    // A null begin or end becomes 0.
                    _intervals.Add(new TimeZonePair(interval.BeginMPM.GetValueOrDefault(), interval.EndMPM.GetValueOrDefault(), dayMask));
                }
            }
        }

        /// <summary>
        /// Set 3 with schedule 12 gives 0x0003000C. A tzNo that is negative or above 0xFFFF spills
        /// into the set bits.
        /// </summary>
        public static uint MakeKey(int setNo, int tzNo)
        {
            return (uint)((setNo << 16) | tzNo);
        }

        /// <summary>
        /// On a holiday only the 0x80 bit is checked and the weekday is ignored; otherwise only the
        /// bit for the weekday counts. A match needs time between the date plus TsStart and the
        /// date plus TsEnd, with both ends included, and the loop stops at the first match. An
        /// empty list, or an interval whose end is before its start, gives false.
        /// </summary>
        public bool IsTimeZoneActive(DateTime time, bool isHoliday = false)
        {
            bool isActive = false;

            foreach (TimeZonePair i in _intervals)
            {
                bool isIntervalDay = (isHoliday && (i.DayOfWeekMask & 0x80) != 0);
                if (!isHoliday)
                {
                    switch (time.DayOfWeek)
                    {
                        case DayOfWeek.Sunday:
                            isIntervalDay = (i.DayOfWeekMask & 0x40) != 0;
                            break;
                        case DayOfWeek.Monday:
                            isIntervalDay = (i.DayOfWeekMask & 0x20) != 0;
                            break;
                        case DayOfWeek.Tuesday:
                            isIntervalDay = (i.DayOfWeekMask & 0x10) != 0;
                            break;
                        case DayOfWeek.Wednesday:
                            isIntervalDay = (i.DayOfWeekMask & 0x08) != 0;
                            break;
                        case DayOfWeek.Thursday:
                            isIntervalDay = (i.DayOfWeekMask & 0x04) != 0;
                            break;
                        case DayOfWeek.Friday:
                            isIntervalDay = (i.DayOfWeekMask & 0x02) != 0;
                            break;
                        case DayOfWeek.Saturday:
                            isIntervalDay = (i.DayOfWeekMask & 0x01) != 0;
                            break;
                    }
                }
                
                if (isIntervalDay)
                {
                    if (VerboseLogging)
                    {
                        SiLogger.LogMessage(string.Format("TZ: Int:{0} , Low={1}, High={2}", time + i.TsStart, time.Date, time.Date + i.TsEnd));
                    }
                    if (DateTime.Compare(time.Date + i.TsStart, time) <= 0 && DateTime.Compare(time.Date + i.TsEnd, time) >= 0)
                    {
                        isActive = true;
                    }
                }

                if (isActive)
                    break;
            }

            return isActive;
        }
    }
}
