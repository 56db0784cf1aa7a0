/*
 * Entity Framework entity for a [TKE.LevelFloorGroups] row of integer keys plus a nullable DoorId
 * and a nullable Guid DoorKey.
 */
namespace PrilaRio.Data.Model
{
    using System;
    using System.Data.Entity;
    using System.Data.Entity.Spatial;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("[TKE.LevelFloorGroups]")]
    public class TKE_LevelFloorGroups
    {
        /// <summary>
        /// Without DatabaseGeneratedOption.None, Entity Framework treats this int key as an
        /// identity column, so the database assigns it on insert.
        /// </summary>
        [Key]
        public int UniqueId { get; set; }

        public int LevelKey { get; set; }

        public int DoorSrc { get; set; }

        public int? DoorId { get; set; }

        public Guid? DoorKey { get; set; }

        public int FloorGroupId { get; set; }

        public int KioskId { get; set; }
    }
}
