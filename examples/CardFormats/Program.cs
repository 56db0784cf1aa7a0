using System;
using System.Linq;
using PrilaRio.DNAFusion;
using PrilaRio.Utility;

namespace CardFormatsExample
{
    /// <summary>
    /// Loads the card formats of dna.db (in the working folder), encodes a card number and facility
    /// code with one of them, decodes both forms back, and prints the masks of a CardFormat built
    /// from bit positions. Arguments: [format type] [facility code] [card number].
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            uint type = args.Length > 0 ? uint.Parse(args[0]) : 1010;
            ulong fac = args.Length > 1 ? ulong.Parse(args[1]) : 12;
            ulong card = args.Length > 2 ? ulong.Parse(args[2]) : 3456;

            CustomCardFormats.LoadFormats();
            if (!CustomCardFormats.EncodeCard(type, fac, card, out var encoded) ||
                !CustomCardFormats.EncodeCardHex(type, fac, card, out var hex))
            {
                Console.WriteLine($"Card format {type} is not loaded.");
                return;
            }
            int bits;
            using (var db = Dna.DNAFusionDB())
                bits = db.ExtCardFormats.First(f => f.CredentialType == (int)type).CardMask.Length;
            Console.WriteLine($"Format {type} ({bits} bits): facility {fac}, card {card} -> {encoded} (hex {hex})");

            CustomCardFormats.DecodeCard(bits, encoded, out var cardBack, out var facBack);
            Console.WriteLine($"Decoded from the number: facility {facBack}, card {cardBack}");
            var bytes = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            CustomCardFormats.DecodeCard(bits, bytes, out cardBack, out facBack);
            Console.WriteLine($"Decoded from the hex bytes: facility {facBack}, card {cardBack}");

            var fmt = new CardFormat(26, 1, 8, 9, 16, 0, 13, 13, 13);
            Console.WriteLine("CardFormat(26 bits, facility 1+8, card 9+16, even 0+13, odd 13+13):");
            Console.WriteLine($"  card mask   {fmt.CardMask}\n  parity 1    {fmt.Parity1Mask}\n  parity 2    {fmt.Parity2Mask}");
        }
    }
}
