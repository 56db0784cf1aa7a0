/*
 * Entity Framework entity for one floor row in the table named [TKE.Floors], keyed by a
 * caller-assigned floor number.
 */
namespace PrilaRio.Data.Model
{
    using System.Data.Entity;
    using System.Data.Entity.Spatial;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("[TKE.Floors]")]
    public class TKE_Floors
    {
        /// <summary>
        /// The database does not generate this key, so FloorNo must be set and unique before
        /// insert.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int FloorNo { get; set; }

        [StringLength(100)]
        public string FloorName { get; set; }

        public int HasRear { get; set; }

        public int FrontUnlockTZ { get; set; }

        public int RearUnlockTZ { get; set; }
    }
}
