/*
 * Computes CRC-32 over a byte array. The constructor fills a 256-entry lookup table once per
 * instance, and ComputeChecksum then folds in one byte per table lookup.
 */
using System;

namespace EldeTor.Licensing.Utils
{
    /// <summary>
    /// The standard CRC-32: reflected polynomial 0xEDB88320, initial and final value 0xFFFFFFFF.
    /// </summary>
    public class Crc32
    {
        const UInt32 Polynomial = 0xEDB88320;
        /// <summary>
        /// Each entry i holds the remainder of byte i after eight shift-and-xor steps.
        /// </summary>
        readonly UInt32[] table = new UInt32[256];

        public Crc32()
        {
            for (UInt32 i = 0; i < table.Length; i++)
            {
                UInt32 value = i;
                for (int bit = 0; bit < 8; bit++)
                    value = (value & 1) != 0 ? (value >> 1) ^ Polynomial : value >> 1;
                table[i] = value;
            }
        }

        public UInt32 ComputeChecksum(byte[] bytes)
        {
            UInt32 crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
                crc = (crc >> 8) ^ table[(crc ^ b) & 0xFF];
            // The final inversion makes an empty input give 0, since ~0xFFFFFFFF is 0.
            return ~crc;
        }
    }
}
