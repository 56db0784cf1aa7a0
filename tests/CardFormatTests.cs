/*
 * Checks the card-format code in two ways. The database tests insert rows into ExtCardFormats and
 * TKE rows into DNASettings, call CustomCardFormats.LoadFormats, then probe which credential types
 * encode or decode. The other tests build CardEncoder and CardFormat straight from mask strings.
 * Each database test starts with TestDb.Create, so rows don't carry from one test to the next. The
 * three constants spell out the 26-bit layout used throughout, counted from the leftmost bit:
 * facility in bits 1–8, card in bits 9–24, and a parity bit at each end.
 */
using PrilaRio.Utility;
using Xunit;

namespace Tests
{
    public class CardFormatTests
    {
        private const string H26Card = "XFFFFFFFFCCCCCCCCCCCCCCCCX";
        private const string H26Even = "EPPPPPPPPPPPPXXXXXXXXXXXXX";
        private const string H26Odd = "XXXXXXXXXXXXXPPPPPPPPPPPPO";

        /// <summary>
        /// Every format gets the 26-bit parity masks unless empty strings are passed, as the 35-bit
        /// all-card format does to carry no parity.
        /// </summary>
        private static void AddFormat(int type, string mask, string p1 = H26Even, string p2 = H26Odd)
        {
            TestDb.Exec("INSERT INTO ExtCardFormats (CredentialType, Description, CardMask, ParityMask1, ParityMask2) VALUES (@p0, 'fmt', @p1, @p2, @p3)", type, mask, p1, p2);
        }

        /// <summary>
        /// Settings go under the TKE key; the name's suffix after DEDSwipe_FMT_ is the bit length
        /// that the format type in ValueSetting1 is assigned to.
        /// </summary>
        private static void AddSetting(string name, int value)
        {
            TestDb.Exec("INSERT INTO DNASettings (KeyName, SettingName, ValueSetting1) VALUES ('TKE', @p0, @p1)", name, value);
        }

        [DbFact]
        public void ExplicitFormatsComeFromDedSwipeSettingsFirstPerBitLengthWins()
        {
            TestDb.Create();
            AddFormat(1010, H26Card);
            AddFormat(1011, H26Card);
            AddFormat(1020, new string('C', 35), "", "");
            AddSetting("DEDSwipe_FMT_26", 1010);
            AddSetting("DEDSwipe_FMT_26", 1011);   // a second format for 26 bits: skipped
            AddSetting("DEDSwipe_FMT_", 1020);     // no bit length: skipped
            AddSetting("DEDSwipe_FMT_40", 4242);   // a format type that doesn't exist: skipped
            CustomCardFormats.LoadFormats();

            // Facility 12 and card 3456 encode as (12 << 17) | (3456 << 1) | 1 = 1572864 + 6912 +
            // 1 = 1579777. Only 1010, the first 26-bit assignment, loads.
            Assert.True(CustomCardFormats.EncodeCard(1010, 12, 3456, out var encoded));
            Assert.Equal(1579777UL, encoded);
            Assert.False(CustomCardFormats.EncodeCard(1011, 12, 3456, out _));
            Assert.False(CustomCardFormats.EncodeCard(1020, 12, 3456, out _));
            // Explicit assignments turn the implicit ones off.
            Assert.False(CustomCardFormats.DecodeCard(35, 1UL, out _, out _));
        }

        [DbFact]
        public void ImplicitFormatsKeepLowestTypePerMaskLengthWithoutSentinels()
        {
            TestDb.Create();
            AddFormat(1000, H26Card);
            AddFormat(1012, H26Card);
            AddFormat(1011, H26Card);
            AddFormat(1020, new string('C', 35), "", "");
            CustomCardFormats.LoadFormats();

            // With no DEDSwipe settings every format is considered. Type 1000 does not load, and
            // of 1011 and 1012, which share the 26-bit mask, only the lower 1011 encodes.
            Assert.False(CustomCardFormats.EncodeCard(1000, 1, 1, out _));
            Assert.True(CustomCardFormats.EncodeCard(1011, 1, 1, out _));
            Assert.False(CustomCardFormats.EncodeCard(1012, 1, 1, out _));
            // With no parity and all 35 bits given to the card, card 77 encodes as plain 77.
            Assert.True(CustomCardFormats.EncodeCard(1020, 0, 77, out var card35));
            Assert.Equal(77UL, card35);
        }

        [DbFact]
        public void EncodeAndDecodeRoundTripAsNumberAndHex()
        {
            TestDb.Create();
            AddFormat(1010, H26Card);
            CustomCardFormats.LoadFormats();

            Assert.True(CustomCardFormats.EncodeCard(1010, 12, 3456, out var encoded));
            // The format is chosen by bit length, 26 here, and the decode returns the card and
            // facility that went in.
            Assert.True(CustomCardFormats.DecodeCard(26, encoded, out var card, out var fac));
            Assert.Equal((3456UL, 12UL), (card, fac));

            // The hex form is the value 0x181B01 (1579777) left-padded to six bytes, twelve
            // digits.
            Assert.True(CustomCardFormats.EncodeCardHex(1010, 12, 3456, out var hex));
            Assert.Equal("000000181b01", hex);
            var bytes = new byte[] { 0x00, 0x00, 0x00, 0x18, 0x1b, 0x01 };
            // The same six bytes as an array, most significant first, decode like the number.
            Assert.True(CustomCardFormats.DecodeCard(26, bytes, out card, out fac));
            Assert.Equal((3456UL, 12UL), (card, fac));

            // Both fail: type 999 has no row, and no format is loaded for 30 bits.
            Assert.False(CustomCardFormats.EncodeCardHex(999, 1, 1, out _));
            Assert.False(CustomCardFormats.DecodeCard(30, encoded, out _, out _));
        }

        [Fact]
        public void EncoderSetsParityFixedBitsAndChecksParityOnDecode()
        {
            var enc = new CardEncoder(H26Card, H26Even, H26Odd, "");
            Assert.Equal(1579777UL, enc.Encode(3456, 12));   // even bit clear, odd bit set
            ulong card = 0, fac = 0;
            // Clearing the low bit, the odd parity bit, gives 1579776, which fails the parity
            // check; so does the hex form ending in 00.
            Assert.True(enc.Decode(1579777UL, ref card, ref fac));
            Assert.False(enc.Decode(1579776UL, ref card, ref fac));
            Assert.False(enc.Decode("181b00", ref card, ref fac));
            // A 65-bit mask's hex carries a leading "01"; the 16 digits after it all count.
            var wide = new CardEncoder("X" + new string('F', 8) + new string('C', 56), "", "", "");
            Assert.True(wide.Decode(wide.EncodeHex(123456, 0xAB), ref card, ref fac));
            Assert.Equal((123456UL, 0xABUL), (card, fac));

            var fixedBits = new CardEncoder("1CCCC0", "", "", "");
            // The leading 1 and trailing 0 are fixed bits: card 0 gives 0b100000 = 32, and card
            // 0xF fills bits 1–4 to give 0b111110 = 62.
            Assert.Equal(32UL, fixedBits.Encode(0, 0));
            Assert.Equal(62UL, fixedBits.Encode(0xF, 0));
        }

        [Fact]
        public void EncoderReversesBytesOrBitsInHex()
        {
            // With reverseBytes, the 32-bit card 0x12345678 comes out as 78 56 34 12, left-padded
            // to six bytes. With reverseBits, 0x01 in an 8-bit mask becomes 0x80.
            Assert.Equal("000078563412", new CardEncoder(new string('C', 32), "", "", "", reverseBytes: true).EncodeHex(0x12345678, 0));
            Assert.Equal("000000000080", new CardEncoder("CCCCCCCC", "", "", "", reverseBits: true).EncodeHex(0x01, 0));
        }

        [Fact]
        public void CardFormatBuildsMasksFromBitPositions()
        {
            // The arguments line up with the masks the other tests write by hand: facility from
            // bit 1 for 8 bits, card from bit 9 for 16, and two 13-bit parity ranges starting at 0
            // and 13. No third parity range gives an empty mask.
            var fmt = new CardFormat(26, 1, 8, 9, 16, 0, 13, 13, 13);
            Assert.Equal(H26Card, fmt.CardMask);
            Assert.Equal(H26Even, fmt.Parity1Mask);
            Assert.Equal(H26Odd, fmt.Parity2Mask);
            Assert.Equal("", fmt.Parity3Mask);
        }
    }
}
