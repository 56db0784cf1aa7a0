/*
 * Parity kinds; each value equals the set-bit count's low bit that decoding expects.
 */
namespace PrilaRio.Utility
{
    internal enum Parity
    {
        Even = 0,
        Odd = 1
    };
}
