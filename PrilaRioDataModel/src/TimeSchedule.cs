namespace PrilaRio.Data.Model
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class TimeSchedule
    {
        [Key, Column(Order = 0)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int TimeScheduleSet { get; set; }

        [Key, Column("TimeSchedule", Order = 1)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int TimeSchedule1 { get; set; }
    }
}
