namespace PrilaRio.Data.Model
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class TimeScheduleInterval
    {
        [Key]
        public int ID { get; set; }

        public int TimeScheduleSet { get; set; }

        public int TimeSchedule { get; set; }

        /// <summary>Begin and end, in minutes past midnight.</summary>
        public int? BeginMPM { get; set; }

        public int? EndMPM { get; set; }

        public bool Monday { get; set; }
        public bool Tuesday { get; set; }
        public bool Wednesday { get; set; }
        public bool Thursday { get; set; }
        public bool Friday { get; set; }
        public bool Saturday { get; set; }
        public bool Sunday { get; set; }

        public int Holiday { get; set; }
    }
}
