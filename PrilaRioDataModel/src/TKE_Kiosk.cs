namespace PrilaRio.Data.Model
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("[TKE.Kiosk]")]
    public class TKE_Kiosk
    {
        [Key, Column(Order = 0)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int GroupNo { get; set; }

        [Key, Column(Order = 1)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int FloorNo { get; set; }

        [Key, Column(Order = 2)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int KioskNo { get; set; }

        [Key, Column(Order = 3)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Location { get; set; }

        public int Orientation { get; set; }

        public bool IsInbound { get; set; }

        public long DedObjectNumber { get; set; }

        [ForeignKey("FloorNo")]
        public virtual TKE_Floors TKE_Floor { get; set; }

        /// <summary>
        /// The kiosk's key: group in byte 3, landing in byte 2, kiosk in byte 1, location in byte 0.
        /// </summary>
        [NotMapped]
        public uint ObjectId => (uint)GroupNo << 24 | (uint)FloorNo << 16 | (uint)KioskNo << 8 | (uint)Location;
    }
}
