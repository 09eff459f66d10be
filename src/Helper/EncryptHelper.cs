/*
 * Encrypts and decrypts text with AES under one fixed key, and decodes plain Base64. EncryptString
 * puts a fresh random IV in front of the ciphertext and Base64-encodes both together.
 * DecryptString reads that layout back, so the two methods must agree on the IV length and the
 * key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObvoVo.Helper
{
    public static class EncryptHelper
    {
        /// <summary>
        /// Its UTF-8 bytes are the AES key, so their count must be 16, 24 or 32 or creating the
        /// encryptor/decryptor throws.
        /// </summary>
        private const string keyString = "YOUR-32-CHARACTER-ENCRYPTION-KEY";

        public static string EncryptString(string text)
        {
            var result = string.Empty;

            var keyBytes = Encoding.UTF8.GetBytes(keyString);
            // Aes.Create generates a random IV, so the same text encrypts differently each call.
            using (var aes = Aes.Create())
            {
                using (var encryptor = aes.CreateEncryptor(keyBytes, aes.IV))
                using (var msEncrypt = new MemoryStream())
                {
                    // The writer and crypto stream must be disposed before ToArray below: disposal
                    // flushes the writer and writes the final padded block, without which the
                    // output is truncated.
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (var swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(text);
                    }

                    var iv = aes.IV;

                    var encryptedContent = msEncrypt.ToArray();

                    // Layout is IV then ciphertext; e.g. "abc" gives 3 UTF-8 bytes padded to one
                    // 16-byte block, so 16 + 16 = 32 bytes, or 44 Base64 characters.
                    var ivAndCipher = new byte[iv.Length + encryptedContent.Length];

                    Buffer.BlockCopy(iv, 0, ivAndCipher, 0, iv.Length);
                    Buffer.BlockCopy(encryptedContent, 0, ivAndCipher, iv.Length, encryptedContent.Length);

                    result = Convert.ToBase64String(ivAndCipher);

                }
            }

            return result;

        }

        public static string DecryptString(string cipherText)
        {
            var fullCipher = Convert.FromBase64String(cipherText);

            // The first 16 bytes are taken as the IV, matching the AES block size that
            // EncryptString writes first; input under 16 bytes makes the cipher length negative
            // and the allocation throws.
            var iv = new byte[16];
            var cipher = new byte[fullCipher.Length - iv.Length];

            Buffer.BlockCopy(fullCipher, 0, iv, 0, iv.Length);
            Buffer.BlockCopy(fullCipher, iv.Length, cipher, 0, fullCipher.Length - iv.Length);

            var result = string.Empty;

            var keyBytes = Encoding.UTF8.GetBytes(keyString);
            using (var aesAlg = Aes.Create())
            {
                // A wrong key, wrong IV or altered data surfaces as a CryptographicException from
                // padding removal, or as garbled text.
                using (var decryptor = aesAlg.CreateDecryptor(keyBytes, iv))
                using (var msDecrypt = new MemoryStream(cipher))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    using (var srDecrypt = new StreamReader(csDecrypt))
                    {
                        result = srDecrypt.ReadToEnd();
                    }
                }
            }

            return result;
        }

        public static string Base64Decode(string base64EncodedData)
        {
            // Only Base64 decoding, with no decryption; the bytes must be valid UTF-8 or the
            // result contains replacement characters.
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }


    }

}
