using System;
using System.Text;

namespace EldeTor.Licensing.Utils
{
    public static class MachineInfo
    {
        /// <summary>
        /// This machine's ID: the CRC32 of its name and processor count, as 4 bytes in Base32Url
        /// (7 characters). It is not read through WMI, which Mono does not implement.
        /// </summary>
        public static string GetMachineID()
        {
            Crc32 crc32 = new Crc32();
            UInt32 crc32Value = crc32.ComputeChecksum(Encoding.UTF8.GetBytes(Environment.MachineName + Environment.ProcessorCount));
            return Base32Url.ToBase32String(BitConverter.GetBytes(crc32Value));
        }
    }
}
