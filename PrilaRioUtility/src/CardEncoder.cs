using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PrilaRio.Utility
{
    /// <summary>
    /// Packs a card number and facility code into a bit word laid out by a card mask read right to
    /// left (bit 0 is the last character), then sets up to three parity bits. Masks longer than 64
    /// characters shift past the ulong width.
    /// </summary>
    internal class CardEncoder
    {
        /// <summary>
        /// Fixed bits turned on; this is ORed to the encoded value
        /// </summary>
        private ulong _fixedOnBits;
        /// <summary>
        /// Fixed bits turned off; this is ANDed to the encoded value
        /// </summary>
        private ulong _fixedOffBits = ulong.MaxValue;

        /// <summary>
        /// A shift to left-shift the card number bits
        /// </summary>
        private int _cardShift;

        /// <summary>
        /// A shift to left-shift the facility bits
        /// </summary>
        private int _facCodeShift;

        /// <summary>
        /// Mask of the card number bits
        /// </summary>
        private ulong _cardMask;
        /// <summary>
        /// Mask of the facility code bits
        /// </summary>
        private ulong _facCodeMask;

        /// <summary>
        /// Parity rules to apply
        /// </summary>
        private readonly List<ParityInfo> _parityRules = new List<ParityInfo>();

        /// <summary>
        /// Reverse the byte order of the encoded value
        /// </summary>
        private bool _reverseBytes;

        /// <summary>
        /// Reverse the bit order of the encoded value
        /// </summary>
        private bool _revBits;

        /// <summary>
        /// Number of bits to encode
        /// </summary>
        private uint _totalBits;

        public CardEncoder(string cardMask, string parityMask1, string parityMask2, string parityMask3, bool reverseBytes = false, bool reverseBits = false)
        {
            ReverseBytes = reverseBytes;
            RevBits = reverseBits;
            SetupEncoder(cardMask, parityMask1, parityMask2, parityMask3);
        }

        public bool ReverseBytes
        {
            get => _reverseBytes;
            set => _reverseBytes = value;
        }

        public bool RevBits
        {
            get => _revBits;
            set => _revBits = value;
        }

        public uint BitLength => _totalBits;

        /// <summary>
        /// Counts set bits in the low numBits bits of bitsToCount. For example, CountBits(4,
        /// 0b10110) is 2, because bit 4 is outside the range.
        /// </summary>
        internal static uint CountBits(ulong numBits, ulong bitsToCount)
        {
            var numBitsSet = (uint)0;

            if (bitsToCount > 0)
            {
                while (numBits-- > 0)
                {
                    if ((bitsToCount & 1) == 1)
                        numBitsSet++;
                    bitsToCount >>= 1;
                }
            }

            return numBitsSet;
        }

        /// <summary>
        /// Empty mask strings are skipped, so an encoder with no card mask has a zero card mask and
        /// zero total bits. Null strings throw.
        /// </summary>
        internal void SetupEncoder(string cardMask, string parityMask1, string parityMask2, string parityMask3)
        {
            if (cardMask.Length > 0)
                ParseCardMask(cardMask);

            if (parityMask1.Length > 0)
                ParseParityMask(parityMask1);

            if (parityMask2.Length > 0)
                ParseParityMask(parityMask2);

            if (parityMask3.Length > 0)
                ParseParityMask(parityMask3);
        }

        /// <summary>
        /// Each character is one bit position. Characters other than C, F, 1 and 0 still use up a
        /// position, so '-' or 'E' can mark parity slots. The shift is the position of the lowest C
        /// or F.
        /// </summary>
        private void ParseCardMask(string cardMaskStr)
        {
            //  parse mask from right-to-left
            var bitPos = 0;

            foreach (var maskChr in cardMaskStr.Reverse())
            {
                switch (maskChr)
                {
                    case 'C':
                        //  card number bit
                        if (_cardMask == 0)
                            _cardShift = bitPos;
                        
                        _cardMask |= ((ulong)0x1 << bitPos);

                        break;

                    case 'F':
                        //  facility code bit
                        if (_facCodeMask == 0)
                            _facCodeShift = bitPos;

                        _facCodeMask |= ((ulong)0x1 << bitPos);

                        break;

                    case '1':
                        //  fixed bit ON
                        _fixedOnBits |= ((ulong)0x1 << bitPos);
                        break;

                    case '0':
                        //  fixed bit OFF
                        _fixedOffBits &= ~((ulong)0x1 << bitPos);
                        break;
                }

                bitPos++;
            }

            _totalBits = (uint)bitPos;
        }

        /// <summary>
        /// The first E or O from the right is the parity bit. If a mask has several, a later one
        /// only changes the type. A mask with no E or O leaves ParityBit at 0, so that rule never
        /// sets a bit.
        /// </summary>
        private void ParseParityMask(string parityMaskStr)
        {
            ulong parityMask = 0;
            ulong parityBit = 0;
            var parityType = Parity.Even;

            var bitPos = 0;

            foreach (var maskChr in parityMaskStr.Reverse())
            {
                switch (maskChr)
                {
                    case 'E':
                    case 'O':
                        //  record parity type and bit position
                        if (parityBit == 0)
                        {
                            if (bitPos > 0)
                                parityBit = (ulong) 0x1 << bitPos;
                            else
                                parityBit = 0x1;
                        }

                        parityType = maskChr == 'E' ? Parity.Even : Parity.Odd;

                        break;

                    case 'P':
                        //  bit covered by the parity
                        parityMask |= ((ulong)0x1 << bitPos);
                        break;
                }

                bitPos++;
            }

            //  add parity rule
            _parityRules.Add(new ParityInfo(parityBit, parityMask, parityType));
        }

        /// <summary>
        /// Given a card number and facility code produce an encoded value having all the facets as set by the card-mask and parity-mask rules given to the class during initialization.
        /// </summary>
        /// <param name="cardNumber">Card number to encode</param>
        /// <param name="facilityCode">Facility code to encode</param>
        public ulong Encode(ulong cardNumber, ulong facilityCode)
        {
            // Values are shifted but not masked, so a number wider than its field spills into
            // neighbouring bits. The fixed off bits below clear only positions marked '0'.
            ulong bits = 0;

            if (_cardMask > 0)
            {
                if (_cardShift > 0)
                    bits |= (cardNumber << _cardShift);
                else
                    bits |= cardNumber;
            }

            if (_facCodeMask > 0)
            {
                if (_facCodeShift > 0)
                    bits |= (facilityCode << _facCodeShift);
                else
                    bits |= facilityCode;
            }

            //  apply fixed on/off bits
            bits |= _fixedOnBits;
            bits &= _fixedOffBits;

            // Rules run in the order they were added, and each one counts bits already set,
            // including parity bits set by earlier rules. A mask covering another rule's parity
            // bit therefore depends on that order.
            foreach (var rule in _parityRules)
            {
                var numBits = CountBits(64, bits & rule.ParityMask);

                switch (rule.ParityType)
                {
                    case Parity.Even:

                        if ((numBits & 1) == 1)
                            bits |= rule.ParityBit;

                        break;

                    case Parity.Odd:

                        if ((numBits & 1) == 0)
                            bits |= rule.ParityBit;

                        break;
                }
            }

            return bits;
        }

        public string EncodeHex(ulong cardNumber, ulong facilityCode)
        {
            var bits = Encode(cardNumber, facilityCode);

            //  this is for legacy support, some controllers require an old-style high bit for 65bit cards, putting a byte of 1 to mark the 65th bit in a 9 byte stream
            if (_totalBits == 65)
                return "01" + bits.ToString("x16");

            //  reverse the byte order
            if (ReverseBytes)
            {
                // BitConverter gives little-endian bytes on the usual platforms, so after reversal
                // the value's low bytes sit at the end. The copy keeps only the last _totalBits /
                // 8 of them. For example, with 32 bits, bytes 4 to 7 go to tmp[0..3], which
                // reverses the lower 4 bytes of the value. A remainder of bits below a whole byte
                // is dropped.
                var bytes = BitConverter.GetBytes(bits).Reverse().ToArray();

                var tmp = new byte[8];
                var noOfBytes = _totalBits / 8;

                Array.Copy(bytes, 8 - noOfBytes, tmp, 0, noOfBytes);

                bits = (ulong)BitConverter.ToInt64(tmp, 0);
            }
            else if (RevBits)
                bits = ReverseBits(bits, _totalBits);

            // At least 12 hex digits are printed, and more if the value needs them.
            return bits.ToString("x12");
        }

        /// <summary>
        /// Mirrors the low noOfBits bits: bit noOfBits-1 moves to bit 0, and so on. Higher bits are
        /// dropped. With noOfBits 0, x starts at -1 after the uint wrap and cast, so the result is
        /// 0.
        /// </summary>
        public ulong ReverseBits(ulong cardNum, uint noOfBits)
        {
            var x = (int)(noOfBits - 1);
            var y = 0;

            ulong final = 0;

            while (x >= 0)
            {
                var checkBit = (ulong)0x01 << x;
                final |= (((cardNum & checkBit) >> x) << y);

                x--;
                y++;
            }

            return final;
        }

        public bool Decode(string hexString, ref ulong cardNumber, ref ulong facilityCode)
        {
            var rc = true;

            // Input longer than 16 digits keeps only its last 16 characters, which drops a leading
            // high-bit marker such as the "01" prefix from EncodeHex. ulong.Parse throws on
            // non-hex input.
            if (hexString.Length > 16)
                hexString = hexString.Substring(hexString.Length - 16);

            var bits = ulong.Parse(hexString, NumberStyles.HexNumber);

            cardNumber = bits & _cardMask;
            
            if (_cardShift > 0)
                cardNumber >>= _cardShift;

            facilityCode = bits & _facCodeMask;
            
            if (_facCodeShift > 0)
                facilityCode >>= _facCodeShift;

            foreach (var rule in _parityRules)
            {
                // The parity bit is counted along with its covered bits. An even rule passes when
                // the total is even, an odd rule when it is odd, because the enum values are 0 and
                // 1.
                var numBits = CountBits(64, bits & rule.ParityMask | bits & rule.ParityBit);

                if ((numBits & 1) != (int)rule.ParityType)
                {
                    rc = false;

                    break;
                }
            }

            return rc;
        }

        /// <summary>
        /// Given a control word, extract the card number, facility code and validate the parity of the control word
        /// </summary>
        /// <param name="bits">64-bit control word</param>
        /// <param name="cardNumber">Extracted card number</param>
        /// <param name="facilityCode">Extracted facility code</param>
        public bool Decode(ulong bits, ref ulong cardNumber, ref ulong facilityCode)
        {
            var rc = true;

            cardNumber = bits & _cardMask;

            if (_cardShift > 0)
                cardNumber >>= _cardShift;

            facilityCode = bits & _facCodeMask;

            if (_facCodeShift > 0)
                facilityCode >>= _facCodeShift;

            foreach (var rule in _parityRules)
            {
                var numBits = CountBits(64, bits & rule.ParityMask | bits & rule.ParityBit);

                if ((numBits & 1) != (int)rule.ParityType)
                {
                    rc = false;

                    break;
                }
            }

            return rc;
        }

        private struct ParityInfo
        {
            #region :: Public Fields ::

            /// <summary>
            /// Parity bit location
            /// </summary>
            public readonly ulong ParityBit;

            /// <summary>
            /// Mask of bits to use to calculate the parity
            /// </summary>
            public readonly ulong ParityMask;

            public readonly Parity ParityType;

            #endregion

            #region :: Construction ::

            public ParityInfo(ulong parityBit, ulong parityMask, Parity parityType)
            {
                ParityBit = parityBit;
                ParityMask = parityMask;
                ParityType = parityType;
            }

            #endregion
        }
    }
}
