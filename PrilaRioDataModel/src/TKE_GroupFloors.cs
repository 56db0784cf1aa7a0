namespace PrilaRio.Data.Model
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("[TKE.GroupFloors]")]
    public class TKE_GroupFloors
    {
        [Key, Column(Order = 0)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int GroupNo { get; set; }

        [Key, Column(Order = 1)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int FloorNo { get; set; }

        public int FrontUnlockTZ { get; set; }

        public int RearUnlockTZ { get; set; }

        /// <summary>1 unlocked, -1 locked, 0 normal (time zone) state.</summary>
        public int Override { get; set; }

        public DateTime? OverrideExpires { get; set; }
    }
}
