namespace PrilaRio.Data.Model
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class Holiday
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int HolidayID { get; set; }

        public int Enabled { get; set; }

        public DateTime? StartDate { get; set; }

        /// <summary>Days after the start that the holiday also covers.</summary>
        public int Duration { get; set; }
    }
}
