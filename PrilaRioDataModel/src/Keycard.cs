namespace PrilaRio.Data.Model
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class Keycard
    {
        [Key]
        public int ID { get; set; }

        /// <summary>The card number; decimal so that it holds any ulong card number.</summary>
        public decimal Num1 { get; set; }
    }
}
