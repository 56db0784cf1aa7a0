namespace PrilaRio.Data.Model
{
    using System.Data.Entity;
    using System.Data.Entity.ModelConfiguration.Conventions;

    /// <summary>
    /// The DNA database, reached through the "dnaModel" connection string. The schema is made
    /// outside EF (schema.sql), so the context never creates or migrates it.
    /// </summary>
    public class dnaModel : DbContext
    {
        static dnaModel()
        {
            Database.SetInitializer<dnaModel>(null);
        }

        public dnaModel() : base("name=dnaModel")
        {
        }

        public virtual DbSet<DNASetting> DNASettings { get; set; }
        public virtual DbSet<ExtCardFormat> ExtCardFormats { get; set; }
        public virtual DbSet<Holiday> Holidays { get; set; }
        public virtual DbSet<HolidaySetHoliday> HolidaySetHolidays { get; set; }
        public virtual DbSet<Keycard> Keycards { get; set; }
        public virtual DbSet<PersonnelGroupAccessLevel> PersonnelGroupAccessLevels { get; set; }
        public virtual DbSet<SiteDriver> SiteDrivers { get; set; }
        public virtual DbSet<Station> Stations { get; set; }
        public virtual DbSet<TimeSchedule> TimeSchedules { get; set; }
        public virtual DbSet<TimeScheduleInterval> TimeScheduleIntervals { get; set; }
        public virtual DbSet<TimeScheduleSet> TimeScheduleSets { get; set; }
        public virtual DbSet<TKE_Floors> TKE_Floors { get; set; }
        public virtual DbSet<TKE_GroupFloors> TKE_GroupFloors { get; set; }
        public virtual DbSet<TKE_Groups> TKE_Groups { get; set; }
        public virtual DbSet<TKE_Kiosk> TKE_Kiosk { get; set; }
        public virtual DbSet<TKE_LevelFloorGroups> TKE_LevelFloorGroups { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Table names are the class names as they stand (or their Table attribute).
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // SQL Server's "numeric" is "decimal" to the SQLite provider.
            modelBuilder.Entity<Station>().Property(s => s.PackedAddress).HasColumnType("decimal");
            modelBuilder.Entity<SiteDriver>().Property(s => s.PackedAddress).HasColumnType("decimal");
        }
    }
}

namespace PrilaRio.DNAFusion
{
    using PrilaRio.Data.Model;

    public static class Dna
    {
        /// <summary>A new context on the DNA database; the caller disposes it.</summary>
        public static dnaModel DNAFusionDB()
        {
            return new dnaModel();
        }
    }
}
