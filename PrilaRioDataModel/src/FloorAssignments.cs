namespace PrilaRio.Data.Model
{
    using System;

    /// <summary>
    /// One row of the floor assignment cache's queries. FrontTZ and RearTZ are time zone keys
    /// (uint), which EF's SqlQuery does not fill; the private setters below, whose names match the
    /// [FrontTZ]/[RearTZ] columns but for case, take their values instead.
    /// </summary>
    public class FloorAssignments
    {
        public int GroupID { get; set; }
        public int? DoorId { get; set; }
        public int KioskId { get; set; }
        public int FloorNo { get; set; }
        public uint FrontTZ { get; set; }
        public uint RearTZ { get; set; }
        public int Override { get; set; }
        public DateTime? OverrideExpires { get; set; }

        private int FrontTz { get => (int)FrontTZ; set => FrontTZ = (uint)value; }
        private int RearTz { get => (int)RearTZ; set => RearTZ = (uint)value; }
    }
}
