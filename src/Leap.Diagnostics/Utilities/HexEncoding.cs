using System;
using System.Linq;

namespace Leap.Diagnostics.Utilities
{
    /// <summary>
    /// Translates between a byte array and a hexadecimal string.
    /// </summary>
    public static class HexEncoding
    {
        /// <summary>
        /// Convert a hexadecimal string to a byte array.
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[] ToByteArray(string hex)
        {
            // Create a new array to contain the data
            byte[] data = new byte[hex.Length / 2];

            // i indexes characters and j indexes bytes, so j is always i / 2.
            int i = 0;
            int j = 0;

            // hex must have an even length. With an odd length the last Substring(i, 2) throws
            // ArgumentOutOfRangeException, and a non-hex pair makes Convert.ToByte throw
            // FormatException. Example: "0AFF" gives { 0x0A, 0xFF }.
            while (i < hex.Length)
            {
                // Convert each character pair to a byte and store it in the data array
                data[j] = Convert.ToByte(hex.Substring(i, 2), 16);
                i += 2;
                j++;
            }

            return data;
        }

        /// <summary>
        /// Convert a byte array to hexadecimal characters.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string ToString(byte[] bytes)
        {
            // Create a character buffer to contain the result
            char[] digits = new char[bytes.Length * 2];

            // Two uppercase characters per byte, e.g. 0x3C gives "3C". A 16-byte MD5 hash gives 32
            // characters, and an empty array gives an empty string.
            for (int i = 0; i < bytes.Length; i++)
            {
                // Store the character encoding of the first nibble of each byte in the character buffer
                // (the bit shift handles this)
                digits[i * 2] = m_hexDigits[bytes[i] >> 4];

                // Store the character encoding of the second nibble of each byte in the character buffer
                // (the bitwise AND handles this)
                digits[(i * 2) + 1] = m_hexDigits[bytes[i] & 0xF];
            }

            // Return a string from the buffer
            return new string(digits);
        }

        #region Private members
        // The array of characters used for encoding
        private static char[] m_hexDigits =
        {
            '0', '1', '2', '3', '4', '5', '6', '7',
            '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'
        };
        #endregion
    }
}
