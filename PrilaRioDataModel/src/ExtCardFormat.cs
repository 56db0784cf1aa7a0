namespace PrilaRio.Data.Model
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("ExtCardFormats")]
    public class ExtCardFormat
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int CredentialType { get; set; }

        [StringLength(100)]
        public string Description { get; set; }

        [StringLength(128)]
        public string CardMask { get; set; }

        [StringLength(128)]
        public string ParityMask1 { get; set; }

        [StringLength(128)]
        public string ParityMask2 { get; set; }

        [StringLength(128)]
        public string ParityMask3 { get; set; }

        public int ReverseBytes { get; set; }

        public int ReverseBits { get; set; }
    }
}
