using System;
using System.Collections.Generic;
using System.Linq;

using ZenriVel.DotNetShared;

namespace ZenriVel.OS.Windows.WinActivation
{
    /// <summary>
    /// Maintains a particular piece of data about a computers hardware for
    /// the purpose of matching it against an ID that was sent to the server.
    /// For example, this class might hold a hash of the computer's boot drive
    /// serial number, which can then be compared against a different hash that
    /// was previously sent to the server.
    /// These items are essentially an encoded version of the raw hardware
    /// details, such that we can be careful about what is ultimatley sent to
    /// the server.
    /// </summary>
    public class ComputerIdItem
    {
        private readonly int byteLength;
        private readonly double matchWeight;

        /// <summary>
        /// Initializes a ComputerIdItem to hold hardware details of the
        /// specified complexity. Note that while the the specified bit length
        /// is followed, the internal storage might use more bytes.
        /// </summary>
        /// <param name="bitLength">The number of bits in the object</param>
        /// <param name="matchWeight">Points to be assigned when matching this item</param>
        /// <param name="missingIsMatch">If true, device reported as missing is considered a match</param>
        public ComputerIdItem(int bitLength, double matchWeight, bool missingIsMatch)
        {
            this.BitLength = bitLength;
            this.matchWeight = matchWeight;
            this.MissingIsMatch = missingIsMatch;

            // Rounds up to whole bytes. For example, 10 bits need 2 bytes and 3 bits need 1 byte.
            int bytelen = bitLength / 8;
            if ((bitLength % 8) > 0)
            {
                ++bytelen;
            }
            this.byteLength = bytelen;
            // Unused high bits of the last byte always stay zero, because Store fills bits from
            // the lowest bit upward and FromRawBits writes only those positions.
            this.Value = new byte[this.byteLength];
            this.Available = false;
        }

        /// <summary>
        /// Gets the bit length of the data in this item.
        /// </summary>
        public int BitLength { get; }
        /// <summary>
        /// Gets flag indicating whether a device that is missing (not found
        /// on this computer) is considered a match for another device of the
        /// same type on a computer.
        /// </summary>
        public bool MissingIsMatch { get; }

        /// <summary>
        /// True if this item has data available
        /// </summary>
        public bool Available { get; private set; }

        /// <summary>
        /// The data stored in this item.
        /// </summary>
        public byte[] Value { get; }

        /// <summary>
        /// Compares this item to another matching one to see if they are
        /// indicative of the same computer.
        /// </summary>
        /// <param name="other">The other item to compare to</param>
        /// <param name="matchPoints">Accumulated points earned for matches</param>
        /// <param name="possiblePoints">
        /// Accumulated points that could have potentially been earned
        /// </param>
        public void CalculateMatch(ComputerIdItem other, ref double matchPoints,
            ref double possiblePoints)
        {
            if (other is null)
            {
                throw new ArgumentNullException(nameof(other));
            }
            // Items of different bit lengths cannot be compared, so this throws. MatchesId turns
            // that into false.
            if (BitLength != other.BitLength)
            {
                throw new InvalidOperationException(
                    "Computer IDs have mismatched bit lengths");
            }

            // Scoring summary. Available on both sides: full weight is possible and is earned only
            // when the values are equal. Available only here: full weight is possible and is
            // earned only with MissingIsMatch on both sides. Missing here but present there: full
            // weight is possible and nothing is earned. Missing on both sides: half the weight is
            // both possible and earned, unless MissingIsMatch gives the full weight.
            if (Available)
            {
                possiblePoints += matchWeight;

                if (other.Available)
                {
                    if (Value.SequenceEqual(other.Value))
                    {
                        matchPoints += matchWeight;
                    }
                }
                else if (MissingIsMatch && other.MissingIsMatch)
                {
                    matchPoints += matchWeight;
                }
            }
            else
            {
                if (MissingIsMatch && other.MissingIsMatch)
                {
                    possiblePoints += matchWeight;
                    matchPoints += matchWeight;
                }
                else if (other.Available)
                {
                    possiblePoints += matchWeight;
                }
                else
                {
                    // Half weight on both sides lets a device missing from both ids push the ratio
                    // toward a match without adding the full weight.
                    double weight = matchWeight / 2;
                    matchPoints += weight;
                    possiblePoints += weight;
                }
            }
        }

        /// <summary>
        /// Clears the item to the reset/unavailable state.
        /// </summary>
        public void Clear()
        {
            Available = false;
            Array.Clear(Value, 0, Value.Length);
        }

        /// <summary>
        /// Decodes the string output of a previous call to <see cref="ToString"/>
        /// into this ComputerIdItem.
        /// </summary>
        /// <param name="idString">The encoded string</param>
        public void FromString(string idString)
        {
            Clear();
            byte[] data = TextUtils.HexStringToByteArray(idString);
            // The decoded bytes are laid out as [bit length][availability 0 or 1][byteLength value
            // bytes]. For example, a 10-bit item is 4 bytes, or 8 hex characters.
            if (data.Length != byteLength + 2)
            {
                throw new ArgumentException("Unexpected length for computer ID item string", nameof(idString));
            }
            int storedBitLength = data[0];
            byte available = data[1];
            if (storedBitLength != BitLength)
            {
                throw new ArgumentException("Unexpected bit length for computer ID item string", nameof(idString));
            }
            if (available == 1)
            {
                Available = true;
                // When the item is marked unavailable, the value bytes are ignored and Value stays
                // zeroed from Clear.
                Array.Copy(data, 2, Value, 0, byteLength);
            }
            else if (available != 0)
            {
                throw new ArgumentException("Unexpected availability token for computer ID item string", nameof(idString));
            }

        }

        /// <summary>
        /// Decodes the contents of a previous call to <see cref="ToRawBits(List{byte}, ref int)"/>
        /// into this ComputerIdItem.
        /// </summary>
        /// <param name="buffer">The byte array to decode</param>
        /// <param name="bitOffset">
        /// The bit index in the byte array where the item begins.
        /// This will be advanced to the bit immediately following the data
        /// decoded in this item.
        /// </param>
        public void FromRawBits(byte[] buffer, ref int bitOffset)
        {
            Clear();

            // There must be at least enough bytes in the buffer to encode the bits we need
            int minLength = (bitOffset + 1 + BitLength) / 8 + 1;
            if (buffer.Length < minLength)
            {
                throw new InvalidOperationException(
                    "Too few bytes in raw bit buffer");
            }

            int index = bitOffset / 8;
            int pos = bitOffset % 8;
            byte value = buffer[index];
            // Bits are numbered from the most significant bit of each byte, matching ToRawBits.
            int bit = 1 << (7 - pos);
            if ((value & bit) != 0)
            {
                Available = true;
            }
            ++bitOffset;

            index = bitOffset / 8;
            pos = bitOffset % 8;
            if (Available)
            {
                // We could technically skip overwriting our bytes that would
                // not otherwise be written below, but since we start by
                // clearing, there should be no reason to worry.

                int offsetToStart = 8 * byteLength - BitLength;
                for (int i = 0; i < BitLength; ++i)
                {
                    int j = i;
                    int baseIndex = j / 8;
                    if (baseIndex == (byteLength - 1))
                    {
                        // On the last byte of our item, we need to start at
                        // our calculated offset to get the right bit alignment.
                        j += offsetToStart;
                    }
                    int basePos = j % 8;

                    bit = 1 << (7 - pos);
                    if ((buffer[index] & bit) != 0)
                    {
                        int baseBit = 1 << (7 - basePos);
                        Value[baseIndex] |= (byte)baseBit;
                    }

                    ++bitOffset;
                    index = bitOffset / 8;
                    pos = bitOffset % 8;
                }
            }
            else
            {
                // The user already knows the size of the item when they
                // extract it, so our data was not stored based on length
                // com the bit count. Therefore, if the item is missing,
                // we also have to skip these unknown bits.
                bitOffset += BitLength;
            }
        }

        /// <summary>
        /// Stores data into this ComputerIdItem from a raw array
        /// </summary>
        /// <param name="data">The data to store</param>
        public void Store(byte[] data)
        {
            // A zero-bit item would have nothing to store, so it is rejected before any hashing.
            if (BitLength < 1)
            {
                throw new InvalidOperationException("Invalid bit length");
            }
            if (data is null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            // Empty input throws rather than storing the hash of nothing. Callers rely on this to
            // leave blank values unavailable.
            if (data.Length == 0)
            {
                throw new ArgumentException("No data to store", nameof(data));
            }
            Clear();

            // To store data here, we take the SHA256 hash of the incoming data
            // and then store N bits selected from that hash.
            byte[] hash;
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                hash = sha256.ComputeHash(data);
            }

            if (hash is null || hash.Length == 0)
            {
                throw new InvalidOperationException("Unexpected empty hash");
            }

            // Handling only a few cases here...
            // Use a prime for our skip value so that we get a good selection
            // of bits and can cover every bit of our byte once we wrap. This
            // should also keep us from using an interval of 8 in which case
            // we would only ever use the high bit of each byte.
            // We set our max bit once here, because it is useless to reset
            // that to the same value repeatedly...just use the same value
            // each time.
            // Primes: 7 41 37
            int hashHighBitLoc = 8 * hash.Length;
            // SHA-256 gives 32 bytes, or 256 bits, so the step is 37. Because 37 and 256 share no
            // factor, the sampled bit positions (0, 37, 74, …, wrapping modulo 256) do not repeat
            // within 256 steps.
            int hashSkipCount = (hashHighBitLoc == 37) ? 7 : 37;

            // This is a bit indexed across the entire hash. When we have used
            // this bit, we store it into our byte array below. This extra
            // indirection should also help produce better coverage of the hash
            // bits
            int hashBitIndex = 0;
            int valueByteIndex = 0;
            int valueBitMask = 1;
            for (int i = 0; i < BitLength; ++i)
            {

                int baseIndex = hashBitIndex / 8;
                int basePos = hashBitIndex % 8;
                int baseMask = 1 << (7 - basePos);
                if ((hash[baseIndex] & baseMask) != 0)
                {
                    // Output bit i goes to byte i / 8 at mask 1 << (i % 8), filling from the
                    // lowest bit. Each bit is set at most once, so += acts like |=.
                    Value[valueByteIndex] += (byte)valueBitMask;
                }

                hashBitIndex += hashSkipCount;
                while (hashBitIndex >= hashHighBitLoc)
                {
                    hashBitIndex -= hashHighBitLoc;
                }

                valueBitMask *= 2;
                if (valueBitMask == 256)
                {
                    ++valueByteIndex;
                    valueBitMask = 1;
                }
            }

            Available = true;
        }

        /// <summary>
        /// Stores data into this ComputerIdItem from a string
        /// </summary>
        /// <param name="data">The data to store</param>
        public void Store(string data)
        {
            // The string is hashed as UTF-16 bytes, so the same text must always go through this
            // overload to give the same item.
            Store(System.Text.Encoding.Unicode.GetBytes(data));
        }

        /// <summary>
        /// Encodes this item into a list of bits. This item's data will be
        /// stored starting at the bitOffset and it will be advanced to the
        /// bit following what is written during this call.
        /// </summary>
        /// <param name="buffer">The list of bits to encode</param>
        /// <param name="bitOffset">The index to store the item</param>
        public void ToRawBits(List<byte> buffer, ref int bitOffset)
        {
            // It normally won't take much to enlarge the list each time we
            // call this
            int minLength = (bitOffset + 1 + BitLength) / 8 + 1;
            if (minLength > buffer.Count)
            {
                int need = minLength - buffer.Count;
                buffer.AddRange(Enumerable.Repeat((byte)0, need));
            }

            // Store the existance flag first
            int index = bitOffset / 8;
            int pos = bitOffset % 8;
            int bit = 1 << (7 - pos);
            // Both the flag and the value bits are written explicitly as 1 or 0, so any bits
            // already in the list are overwritten.
            if (Available)
            {
                buffer[index] |= (byte)bit;
            }
            else
            {
                bit = ~bit;
                buffer[index] &= (byte)bit;
            }
            ++bitOffset;

            // Compute the bit index to start writing at so that we always write
            // exactly LenInBits every time...no cropping of whatever we have in
            // the Value array.
            index = bitOffset / 8;
            pos = bitOffset % 8;

            // Walk through the bits of the item
            int offsetToStart = 8 * byteLength - BitLength;
            for (int i = 0; i < BitLength; ++i)
            {
                int j = i;
                int baseIndex = j / 8;
                if (baseIndex == (byteLength - 1))
                {
                    // On the last byte of our item, we need to start at
                    // our calculated offset to get the right bit alignment.
                    j += offsetToStart;
                }
                int basePos = j % 8;

                // First grab the correct bit from our array and decide
                // whether it's a 1 or a 0.
                int baseBit = 1 << (7 - basePos);
                if ((Value[baseIndex] & baseBit) != 0)
                {
                    // Now we update the bit array that will be returned.
                    bit = 1 << (7 - pos);
                    buffer[index] |= (byte)bit;
                }
                else
                {
                    bit = 1 << (7 - pos);
                    bit = ~bit;
                    buffer[index] &= (byte)bit;
                }
                ++bitOffset;

                // Update both indexes...one for our internal storage, the
                // other for bit array that will be returned.
                index = bitOffset / 8;
                pos = bitOffset % 8;
            }
        }

        public override string ToString()
        {
            // This produces the item text that FromString expects: the bit length as two hex
            // digits, then "01" or "00", then the value bytes in hex. For example, an available
            // 10-bit item reads "0A01" followed by 4 hex digits.
            string s = BitLength.ToString("X2");
            string avail = Available ? "01" : "00";
            return s + avail + TextUtils.ByteArrayToHexString(Value, "", 0, 99999);
        }
    }
}
