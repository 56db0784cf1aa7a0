/*
 * Entity Framework entity for a schedule set: a caller-assigned key and an optional description of
 * up to 255 characters.
 */
namespace PrilaRio.Data.Model
{
    using System.Data.Entity;
    using System.Data.Entity.Spatial;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("TimeScheduleSet")]
    public class TimeScheduleSet
    {
        [Key]
        [Column("TimeScheduleSet")]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int TimeScheduleSet1 { get; set; }

        [StringLength(255)]
        public string SetDescription { get; set; }
    }
}
