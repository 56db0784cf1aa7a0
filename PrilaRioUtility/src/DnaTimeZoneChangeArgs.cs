/*
 * Event data for a time zone change: the set, the time zone and whether it is now active.
 */
using System;

namespace PrilaRio.Utility
{
    public class DnaTimeZoneChangeArgs : EventArgs
    {
        public DnaTimeZoneChangeArgs()
        {
            TimeSet = 0;        
        }
        public int TimeSet { get; set; }
        public int TimeZone { get; set; }
        public bool IsActive { get; set; }
    }
}
