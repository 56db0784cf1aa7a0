/*
 * Keeps a process-wide table of card encoders keyed by credential type, filled from the database
 * on first use of the class and again whenever LoadFormats is called. Formats explicitly assigned
 * to bit lengths through settings take precedence, and stored formats are picked up implicitly,
 * one per mask length, only when none of those loads. Encoding looks an encoder up by credential
 * type, decoding takes the first encoder whose bit length matches, and each method returns false
 * with zeroed or empty outputs when nothing fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrilaRio.Data.Model;
using PrilaRio.DNAFusion;
using SmartInspectLogging;

namespace PrilaRio.Utility
{
    public static class CustomCardFormats
    {
        /// <summary>
        /// Maps credential type to encoder; decoding searches the values by bit length instead of
        /// the key.
        /// </summary>
        private static readonly Dictionary<uint, CardEncoder> encoders;

        static CustomCardFormats()
        {
            encoders = new Dictionary<uint, CardEncoder>();
            LoadFormats();
        }

        public static void LoadFormats()
        {
            // Clearing first makes a reload replace the table rather than add to it.
            if (encoders.Count > 0)
            {
                encoders.Clear();
            }

            using (var db = Dna.DNAFusionDB())
            {
                var takenBitLengths = new Dictionary<int, int>();

                // Check for explicitly assigned card formats.
                var refinedFmts = db.DNASettings.Where(s => s.SettingName.StartsWith("DEDSwipe_Fmt") && s.KeyName == "TKE").ToList();

                foreach (var fmt in refinedFmts)
                {
                    int bitlength = 0;
                    // The bit length is the text after the last underscore of the setting name,
                    // e.g. a name ending in _26 gives 26; a name ending in an underscore leaves
                    // bitlength at 0.
                    int bl_index = fmt.SettingName.LastIndexOf('_') + 1;
                    if (bl_index < fmt.SettingName.Length && int.TryParse(fmt.SettingName.Substring(bl_index), out bitlength))
                    {
                        SiLogger.LogMessage($"Loading Card Formats: {bitlength} bits = {fmt.ValueSetting1}.");
                        if (takenBitLengths.ContainsKey(bitlength))
                        {
                            SiLogger.LogWarning($"Loading Card Formats: A card format for bit length {bitlength} was already loaded.");
                            continue;
                        }
                    }
                    
                    // A suffix that does not parse leaves bitlength at 0, so this rejects
                    // unparseable names as well as lengths of 8 bits or fewer.
                    if (bitlength <= 8)
                    {
                        SiLogger.LogWarning($"Loading Card Formats: Error reading explicit TKE card format assignment: {fmt.SettingName} ({fmt.ValueSetting1}).");
                        continue;
                    }


                    SiLogger.LogMessage($"Loading Card Formats: Successfully read explicit TKE card format assignment: {fmt.SettingName} is {fmt.ValueSetting1}.");
                    var customFmt = db.ExtCardFormats.FirstOrDefault(r => r.CredentialType == fmt.ValueSetting1);
                    if (customFmt == null)
                    {
                        SiLogger.LogWarning($"Loading Card Formats: Format type {fmt.ValueSetting1} taken from {fmt.SettingName} does not exist");
                        continue;
                    }

                    var bitsType = (uint)customFmt.CredentialType;
                    var bitsMask = customFmt.CardMask;
                    var parity1Mask = customFmt.ParityMask1 ?? "";
                    var parity2Mask = customFmt.ParityMask2 ?? "";
                    var parity3Mask = customFmt.ParityMask3 ?? "";
                    var bReverseBytes = customFmt.ReverseBytes == 1;
                    var bReverseBits = customFmt.ReverseBits == 1;

                    // Recording the bit length here makes a later setting for the same length be
                    // skipped above.
                    takenBitLengths.Add(bitlength, fmt.ValueSetting1);
                    encoders.Add(bitsType, new CardEncoder(bitsMask, parity1Mask, parity2Mask, parity3Mask, bReverseBytes, bReverseBits));
                }

                // Any successful explicit assignment disables the implicit pass entirely.
                if (takenBitLengths.Any())
                {
                    return;
                }

                // Load implicitly assigned formats.
                List<int> sentinelBased = new List<int>() { 1000, 1040, 1070 };
                // Credential types 1000, 1040 and 1070 are left out, and ascending order decides
                // which format wins when several share a mask length.
                var fmts =
                    from f in db.ExtCardFormats
                    where !sentinelBased.Contains(f.CredentialType)
                    orderby f.CredentialType
                    select f;

                

                try
                {
                    foreach (var f in fmts)
                    {
                        var bitsType = (uint)f.CredentialType;
                        var bitsMask = f.CardMask;

                        // A format is skipped when a loaded encoder already reports a BitLength
                        // equal to this mask's length, so the lowest credential type per length is
                        // kept.
                        if (!encoders.Values.Any(e => e.BitLength == bitsMask.Length))
                        {
                            var parity1Mask = f.ParityMask1 ?? "";
                            var parity2Mask = f.ParityMask2 ?? "";
                            var parity3Mask = f.ParityMask3 ?? "";
                            var bReverseBytes = f.ReverseBytes == 1;
                            var bReverseBits = f.ReverseBits == 1;

                            encoders.Add(bitsType, new CardEncoder(bitsMask, parity1Mask, parity2Mask, parity3Mask, bReverseBytes, bReverseBits));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Encoders added before the failure stay loaded.
                    SiLogger.LogException("Retrieving custom card formats", ex);
                }
            }
        }

        /// <summary>
        /// Returns false with encodedCard 0 when no encoder is registered for the credential type;
        /// otherwise returns the encoder's result with true.
        /// </summary>
        public static bool EncodeCard(uint dsrCredentialFormat, ulong facCode, ulong cardNo, out ulong encodedCard)
        {
            bool retVal = false;
            encodedCard = 0;

            CardEncoder cardEncoder;
            if (encoders.TryGetValue(dsrCredentialFormat, out cardEncoder))
            {
                encodedCard = cardEncoder.Encode(cardNo, facCode);
                retVal = true;
            }

            return retVal;
        }

        public static bool EncodeCardHex(uint dsrCredentialFormat, ulong facCode, ulong cardNo, out string encodedCard)
        {
            bool retVal = false;
            encodedCard = "";

            CardEncoder cardEncoder;
            if (encoders.TryGetValue(dsrCredentialFormat, out cardEncoder))
            {
                encodedCard = cardEncoder.EncodeHex(cardNo, facCode);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Selection is by bit length only, taking the first match in dictionary enumeration order;
        /// true means an encoder was found, not that the data was valid.
        /// </summary>
        public static bool DecodeCard(int bitLength, byte[] bitStream, out ulong cardNo, out ulong facCode)
        {
            bool retVal = false;
            cardNo = 0;
            facCode = 0;

            var cardEncoder = encoders.Values.FirstOrDefault(e => e.BitLength == bitLength);
            if (cardEncoder != null)
            {
                // Turns the bytes into uppercase hex without separators, e.g. { 0x1A, 0x2B }
                // becomes "1A2B".
                string hexStream = BitConverter.ToString(bitStream).Replace("-", "");
                cardEncoder.Decode(hexStream, ref cardNo, ref facCode);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Same selection as the byte-array overload, but passes the bits to the encoder as a
        /// number.
        /// </summary>
        public static bool DecodeCard(int bitLength, ulong bitStream, out ulong cardNo, out ulong facCode)
        {
            bool retVal = false;
            cardNo = 0;
            facCode = 0;

            var cardEncoder = encoders.Values.FirstOrDefault(e => e.BitLength == bitLength);
            if (cardEncoder == null) return retVal;

            cardEncoder.Decode(bitStream, ref cardNo, ref facCode);
            retVal = true;

            return retVal;
        }
    }
}
