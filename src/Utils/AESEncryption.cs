/*
 * Turns byte arrays into ciphertext and back in a single call each. Encrypt and Decrypt both build
 * their cipher through Create from the same six parameters, so data decrypts only when every
 * parameter matches the values used to encrypt it.
 */
using System.Security.Cryptography;
using System.Text;

namespace EldeTor.Licensing.Utils
{
    /// <summary>
    /// Rijndael in CBC mode with PKCS7 padding. The key is derived from the pass phrase and salt by
    /// PasswordDeriveBytes; the IV is the ASCII bytes of initVector.
    /// </summary>
    public static class AESEncryption
    {
        public static byte[] Encrypt(byte[] data, string passPhrase, string saltValue, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
        {
            using (RijndaelManaged rijndael = Create(passPhrase, saltValue, hashAlgorithm, passwordIterations, initVector, keySize))
            using (ICryptoTransform encryptor = rijndael.CreateEncryptor())
            {
                // TransformFinalBlock handles the whole input and adds the padding; with the
                // default 16-byte block, 20 input bytes become 32.
                return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        public static byte[] Decrypt(byte[] data, string passPhrase, string saltValue, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
        {
            using (RijndaelManaged rijndael = Create(passPhrase, saltValue, hashAlgorithm, passwordIterations, initVector, keySize))
            using (ICryptoTransform decryptor = rijndael.CreateDecryptor())
            {
                // A wrong key or altered data usually fails the padding check here and throws a
                // CryptographicException.
                return decryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        static RijndaelManaged Create(string passPhrase, string saltValue, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
        {
            PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, Encoding.ASCII.GetBytes(saltValue), hashAlgorithm, passwordIterations);
            RijndaelManaged rijndael = new RijndaelManaged();
            rijndael.Mode = CipherMode.CBC;
            rijndael.Padding = PaddingMode.PKCS7;
            // keySize is in bits, so 256 asks the derivation for 32 key bytes.
            rijndael.Key = password.GetBytes(keySize / 8);
            // The IV must be one block long, so initVector needs 16 ASCII characters with the
            // default block size, or this assignment throws.
            rijndael.IV = Encoding.ASCII.GetBytes(initVector);
            return rijndael;
        }
    }
}
