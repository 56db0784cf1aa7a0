/*
 * Declares the handler signature for time-zone change notifications carrying
 * DnaTimeZoneChangeArgs.
 */
namespace PrilaRio.Utility {
    public delegate void DnaTimeZoneChange(object sender, DnaTimeZoneChangeArgs args);
}
