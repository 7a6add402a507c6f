using System;
using System.Collections.Generic;
using System.Text;

namespace EldeTor.Licensing.Utils
{
    /// <summary>
    /// Base32 with the upper-case alphabet A-Z then 2-7, without padding, so the text is safe in
    /// URLs and file names and can carry '-' separators.
    /// </summary>
    public static class Base32Url
    {
        const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string ToBase32String(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (byte b in bytes)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    sb.Append(Alphabet[(buffer >> bits) & 31]);
                }
            }
            // The last bits are padded with zeros to a whole character.
            if (bits > 0)
                sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }

        /// <summary>
        /// Returns whole bytes only; left-over bits of the last character are dropped.
        /// </summary>
        public static byte[] FromBase32String(string text)
        {
            List<byte> bytes = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (char c in text)
            {
                int value = Alphabet.IndexOf(c);
                if (value < 0)
                    throw new FormatException("Invalid Base32 character '" + c + "'.");
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    bytes.Add((byte)(buffer >> bits));
                }
            }
            return bytes.ToArray();
        }
    }
}
