/*
 * Builds one mask string per layout, with one character for each bit position. The masks are
 * either taken as given or built from start and count positions: card number bits become 'C',
 * facility code bits 'F', parity ranges 'P' with one bit marked 'E' or 'O', and all other
 * positions 'X'.
 */
using System.Text;

namespace PrilaRio.Utility
{
    public class CardFormat
    {
        private int _bitcount;

        public CardFormat(string cardMask, string parity1Mask, string parity2Mask, string parity3Mask)
        {
            CardMask = cardMask;
            Parity1Mask = parity1Mask;
            Parity2Mask = parity2Mask;
            Parity3Mask = parity3Mask;
        }

        public CardFormat(int bitCount, int fcStart, int fcQty, int cardStart, int cardQty,
                          int evenStart, int evenQty, int oddStart, int oddQty)
        {
            _bitcount = bitCount;
            StringBuilder sb = new StringBuilder(bitCount);
            // Fills the buffer with bitCount 'X' characters so each loop below can set positions
            // by index; a start plus count beyond bitCount throws.
            sb.Insert(0, "X", bitCount);
            for (int bit_no = cardStart; bit_no < (cardStart + cardQty); bit_no++)
            {
                sb[bit_no] = 'C';
            }

            // Facility bits are written after card bits, so any overlapping position ends up as
            // 'F'.
            for (int bit_no = fcStart; bit_no < (fcStart + fcQty); bit_no++)
            {
                sb[bit_no] = 'F';
            }
            
            CardMask = sb.ToString();

            StringBuilder sbEven = new StringBuilder(bitCount);
            sbEven.Insert(0, "X", bitCount);
            for (int bit_no = evenStart; bit_no < (evenStart + evenQty); bit_no++)
            {
                sbEven[bit_no] = 'P';
            }

            // A range starting at index 0, 1 or 2 marks its first bit; otherwise the last bit of
            // the range is marked, e.g. odd start 13 with count 13 puts 'O' at index 25.
            if (evenStart < 3)
            {
                sbEven[evenStart] = 'E';
            }
            else
            {
                sbEven[evenStart + evenQty - 1] = 'E';
            }

            Parity1Mask = sbEven.ToString();

            StringBuilder sbOdd = new StringBuilder(bitCount);
            sbOdd.Insert(0, "X", bitCount);
            for (int bit_no = oddStart; bit_no < (oddStart + oddQty); bit_no++)
            {
                sbOdd[bit_no] = 'P';
            }

            if (oddStart < 3)
            {
                sbOdd[oddStart] = 'O';
            }
            else
            {
                sbOdd[oddStart + oddQty - 1] = 'O';
            }

            Parity2Mask = sbOdd.ToString();
            Parity3Mask = "";
        }

        public string CardMask { get; set; }

        public string Parity1Mask { get; set; }

        public string Parity2Mask { get; set; }

        public string Parity3Mask { get; set; }
    }
}
