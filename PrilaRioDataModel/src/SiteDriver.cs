/*
 * Entity Framework entity for a site row, keyed by a caller-assigned site number, with required
 * name and location strings, integer counts and nullable optional fields.
 */
namespace PrilaRio.Data.Model
{
    using System.Data.Entity;
    using System.Data.Entity.Spatial;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class SiteDriver
    {
        /// <summary>
        /// DatabaseGeneratedOption.None means the database does not assign this key, so each new
        /// row must carry a unique Site value before saving.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Site { get; set; }

        [Required]
        [StringLength(100)]
        public string SiteName { get; set; }

        [StringLength(255)]
        public string SiteDescription { get; set; }

        public int LocalPort { get; set; }

        [Required]
        [StringLength(255)]
        public string SiteLocation { get; set; }

        public bool SiteEnabled { get; set; }

        public int Controllers { get; set; }

        public int Subcontrollers { get; set; }

        public int SiteSpare1 { get; set; }

        public int SiteSpare2 { get; set; }

        public int? HostMacro { get; set; }

        /// <summary>
        /// Nullable value stored in a numeric SQL column rather than the default decimal type.
        /// </summary>
        [Column(TypeName = "numeric")]
        public decimal? PackedAddress { get; set; }

        public int? DNAUSN { get; set; }
    }
}
