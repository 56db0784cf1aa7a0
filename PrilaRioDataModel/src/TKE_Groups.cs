/*
 * Entity Framework entity for one group row in [TKE.Groups], holding a name and integer Elevators
 * and Floors values.
 */
namespace PrilaRio.Data.Model
{
    using System.Data.Entity;
    using System.Data.Entity.Spatial;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("[TKE.Groups]")]
    public class TKE_Groups
    {
        /// <summary>
        /// GroupNo is supplied by the caller, not generated by the database.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int GroupNo { get; set; }

        [StringLength(100)]
        public string GroupName { get; set; }

        public int Elevators { get; set; }

        public int Floors { get; set; }
    }
}
