/*
 * Encrypts a password string to Base64 text with AES and decrypts it back. Both methods derive the
 * key from the same string by the same fit-to-32-characters rule and use the same fixed IV, so
 * DecryptPassword with the same key string recovers what EncryptPassword produced.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace HealthMonitor.LocalStorage.Util
{
    public static class CryptUtil
    {
        public static string EncryptPassword(string password, string encryptionKey)
        {
            using (Aes aesAlg = Aes.Create())
            {
                // Ensure the encryption key is exactly 32 characters long
                if (encryptionKey.Length < 32)
                {
                    // For example, the key "abc" becomes "abc" followed by 29 '0' characters.
                    encryptionKey = encryptionKey.PadRight(32, '0');
                }
                else if (encryptionKey.Length > 32)
                {
                    // Characters beyond the 32nd are dropped, so two keys that share their first
                    // 32 characters encrypt alike.
                    encryptionKey = encryptionKey.Substring(0, 32);
                }

                // AES needs a 16, 24 or 32 byte key. ASCII text gives 32 bytes (AES-256), but
                // non-ASCII characters take more UTF-8 bytes, and the Key setter then throws.
                aesAlg.Key = Encoding.UTF8.GetBytes(encryptionKey);
                // BlockSize is 128 bits, so this is a 16-byte array. With the key and IV fixed,
                // equal inputs give equal output.
                aesAlg.IV = new byte[aesAlg.BlockSize / 8]; // Initialization vector (IV) is all zeros

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(password);
                    }

                    // ToArray runs only after the writer and CryptoStream are disposed, which
                    // flushes the final padded block. Reading earlier would return truncated data.
                    return Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
        }

        public static string DecryptPassword(string encryptedPassword, string encryptionKey)
        {
            using (Aes aesAlg = Aes.Create())
            {
                // Ensure the encryption key is exactly 32 characters long
                if (encryptionKey.Length < 32)
                {
                    // This must mirror the key fitting in EncryptPassword, or decryption uses a
                    // different key.
                    encryptionKey = encryptionKey.PadRight(32, '0');
                }
                else if (encryptionKey.Length > 32)
                {
                    encryptionKey = encryptionKey.Substring(0, 32);
                }

                aesAlg.Key = Encoding.UTF8.GetBytes(encryptionKey);
                aesAlg.IV = new byte[aesAlg.BlockSize / 8]; // Initialization vector (IV) is all zeros

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // The input must be Base64 text from EncryptPassword; otherwise FromBase64String
                // throws a FormatException.
                using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(encryptedPassword)))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                {
                    // ReadToEnd decrypts the data and removes the padding. A key that differs from
                    // the one used to encrypt usually fails the padding check with a
                    // CryptographicException.
                    return srDecrypt.ReadToEnd();
                }
            }
        }
    }
}
