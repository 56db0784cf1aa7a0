namespace PrilaRio.Data.Model
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// One setting row; several rows may share a SettingName, so the key is a row id.
    /// </summary>
    [Table("DNASettings")]
    public class DNASetting
    {
        [Key]
        public int ID { get; set; }

        [StringLength(50)]
        public string KeyName { get; set; }

        [StringLength(100)]
        public string SettingName { get; set; }

        public int ValueSetting1 { get; set; }

        [StringLength(255)]
        public string StringSetting1 { get; set; }

        [StringLength(100)]
        public string StationName { get; set; }

        [StringLength(100)]
        public string OperatorName { get; set; }
    }
}
