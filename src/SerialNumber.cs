/*
 * Packs licence fields into a binary record, encrypts it with a key derived from Password and
 * renders it as a grouped Base32 string; DecodeSerial reverses each step and refills the same
 * properties. The record is a 10-byte header (2-byte length, 2-byte checksum, 4-byte UserID,
 * 2-byte flags), then Duration, Expiration and MachineID in that fixed order, each only when its
 * flag is set, then any UserData. A serial only decodes with the same password and field order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EldeTor.Licensing.Utils;
namespace EldeTor.Licensing
{
    #region SerialNumber class
    public class SerialNumber
    {
        public SerialNumber(string password) { Password = password; IsValid = false; }
        public bool IsValid { get; private set; }
        public string Password { get; private set; }

        public uint UserID { get; set; }
        public SerialNumberFeature Features { get; set; }
        public byte[] UserData { get; set; }
        public ushort Duration { get; set; }
        public DateTime Expiration { get; set; }
        public string MachineID { get; set; }

        public string EncodeSerial(char separator = '-', int sepratorSpacing = 5)
        {
            List<byte> bytes = new List<byte>();
            // Both header placeholders are still zero when the checksum is computed; DecodeSerial
            // mirrors this by zeroing bytes 2 and 3 before recomputing.
            bytes.AddRange(BitConverter.GetBytes((UInt16)0)); // Length - Will Update Later
            bytes.AddRange(BitConverter.GetBytes((UInt16)0)); // Checksum - Will Update Later
            bytes.AddRange(BitConverter.GetBytes(UserID));
            bytes.AddRange(BitConverter.GetBytes((UInt16)Features));

            if ((Features & SerialNumberFeature.Duration) != 0)
                bytes.AddRange(BitConverter.GetBytes(Duration));

            if ((Features & SerialNumberFeature.Expiration) != 0)
                bytes.AddRange(BitConverter.GetBytes(Expiration.ToBinary()));

            if ((Features & SerialNumberFeature.MachineID) != 0)
                bytes.AddRange(EldeTor.Licensing.Utils.Base32Url.FromBase32String(MachineID));

            if (UserData != null && UserData.Length > 0)
                bytes.AddRange(UserData);

            // Update Length
            byte[] l_bytes = BitConverter.GetBytes((UInt16)bytes.Count);
            // Length counts every plain byte, e.g. the Duration flag alone with no UserData gives
            // 10 + 2 = 12.
            bytes[0] = l_bytes[0]; bytes[1] = l_bytes[1];

            // Update CRC
            Crc32 crc = new Crc32();
            byte[] toCRC = bytes.ToArray();
            // Only the low 16 bits of the CRC are kept so it fits the two-byte field.
            UInt16 checksum = (UInt16)crc.ComputeChecksum(toCRC);
            byte[] c_bytes = BitConverter.GetBytes(checksum);
            toCRC[2] = c_bytes[0]; toCRC[3] = c_bytes[1];

            // DecodeSerial passes the same derivation parameters; both sides must match to recover
            // the record.
            byte[] encrypted = AESEncryption.Encrypt(toCRC, Password, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256);
            // A separator is then inserted every sepratorSpacing characters, stepping by spacing +
            // 1 to skip the one just added, so 12 characters with spacing 5 become ABCDE-FGHIJ-KL.
            string ret = Base32Url.ToBase32String(encrypted);

            // Seprators
            if (sepratorSpacing > 0)
                for (int i = sepratorSpacing; i < ret.Length; i += sepratorSpacing + 1)
                    ret = ret.Insert(i, separator.ToString());

            return ret;
        }
        public bool DecodeSerial(string serial, char separator = '-')
        {
            // IsValid stays false on every early return; only a complete parse sets it true.
            IsValid = false;

            UserID = 0;
            Features = SerialNumberFeature.None;
            UserData = null;
            Duration = 0;
            MachineID = null;

            if (string.IsNullOrEmpty(serial)) return false;
            // Upper-casing lets lower-case input decode the same as upper-case.
            serial = serial.ToUpper();

            serial = serial.Replace(separator.ToString(), "");

            // Malformed Base32, failed decryption or a record too short for its fields throw and
            // are reported as false by the catch below.
            try
            {
                byte[] decrypted = EldeTor.Licensing.Utils.Base32Url.FromBase32String(serial);
                byte[] decoded = AESEncryption.Decrypt(decrypted, Password, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256);

                UInt16 length = BitConverter.ToUInt16(decoded, 0);
                // The stored length trims extra decrypted bytes; a length beyond the buffer is
                // rejected.
                if (length > decoded.Length) return false;
                byte[] toCRC = new byte[length];
                Array.Copy(decoded, toCRC, length);

                Crc32 crc = new Crc32();
                // Zeroing these bytes restores the state in which EncodeSerial computed the
                // checksum.
                UInt16 checksum_provided = BitConverter.ToUInt16(toCRC, 2); toCRC[2] = 0; toCRC[3] = 0;
                UInt16 checksum_calculated = (UInt16)crc.ComputeChecksum(toCRC);

                if (checksum_provided != checksum_calculated) return false;

                UserID = BitConverter.ToUInt32(toCRC, 4);
                Features = (SerialNumberFeature)BitConverter.ToUInt16(toCRC, 8);

                // Optional fields start right after the 10-byte header.
                int toCRC_Index = 10;
                if ((Features & SerialNumberFeature.Duration) != 0)
                {
                    Duration = BitConverter.ToUInt16(toCRC, toCRC_Index);
                    toCRC_Index += 2;
                }

                if ((Features & SerialNumberFeature.Expiration) != 0)
                {
                    Expiration = DateTime.FromBinary(BitConverter.ToInt64(toCRC, toCRC_Index));
                    toCRC_Index += 8;
                }

                // Machine ID only is 4 bytes so I'm not doing the full base32 conversion.
                if ((Features & SerialNumberFeature.MachineID) != 0)
                {
                    // Exactly four bytes are read here and re-encoded to Base32.
                    byte[] tmp = new byte[4];
                    tmp[0] = toCRC[toCRC_Index++];
                    tmp[1] = toCRC[toCRC_Index++];
                    tmp[2] = toCRC[toCRC_Index++];
                    tmp[3] = toCRC[toCRC_Index++];
                    MachineID = EldeTor.Licensing.Utils.Base32Url.ToBase32String(tmp);
                }

                // Whatever remains after the known fields becomes UserData.
                if (toCRC_Index < toCRC.Length)
                {
                    UserData = new byte[toCRC.Length - toCRC_Index];
                    Array.Copy(toCRC, toCRC_Index, UserData, 0, UserData.Length);
                }
            }
            catch { return false; }

            IsValid = true;
            return true;
        }
    }
    #endregion
}
