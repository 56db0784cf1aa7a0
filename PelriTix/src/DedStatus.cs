/*
 * A two-state status value, with Offline as the default zero value.
 */
namespace PelriTix
{
    public enum DedStatus
    {
        Offline,
        Online,
    }
}
