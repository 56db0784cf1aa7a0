/*
 * Entity Framework entity for a station row, keyed by a caller-supplied number, with a required
 * name, flag columns and nullable optional fields.
 */
namespace PrilaRio.Data.Model
{
    using System.Data.Entity;
    using System.Data.Entity.Spatial;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class Station
    {
        [Key]
        [Column("Station")]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Station1 { get; set; }

        [Required]
        [StringLength(100)]
        public string StationName { get; set; }

        [StringLength(255)]
        public string StationDescription { get; set; }

        public int LocalPort { get; set; }

        public int StationMask { get; set; }

        public bool BadgeStation { get; set; }

        public bool DBServerStation { get; set; }

        public int StationType { get; set; }

        public int StationSpare1 { get; set; }

        public int StationSpare2 { get; set; }

        public int? HostMacro { get; set; }

        /// <summary>
        /// Nullable value kept in a numeric SQL column.
        /// </summary>
        [Column(TypeName = "numeric")]
        public decimal? PackedAddress { get; set; }

        public int? DNAUSN { get; set; }
    }
}
