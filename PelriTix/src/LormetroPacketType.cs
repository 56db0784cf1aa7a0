/*
 * Numeric command codes carried in bytes 4 and 5 of a packet, which the decoded Command value is
 * compared against.
 */
namespace PelriTix
{
    public enum LormetroPacketType : ushort
    {
        AckNak = 0x0001,
        EsStatus = 0x0002,
        EsConfiguration = 0x0003,
        SsCardSwipe = 0x0004,
        SsPinEntry = 0x0005,
        DispatchEvent = 0x0006,
        RegisterCall = 0x0007,
        RegisterCallBufferStatus = 0x0008,
        EsEvent = 0x0008,
        DedCardSwipe = 0x000b
    }
}
