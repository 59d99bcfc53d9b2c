/*
 * Encrypts and decrypts strings with AES-256 in CBC mode, using one key and IV kept in a
 * crypto.key file beside the application. The static constructor loads that file on first use of
 * the class, or creates it when it is missing or unreadable, so Encrypt and Decrypt always find a
 * key loaded. On Windows the 48-byte key file is wrapped with machine-scope DPAPI; elsewhere it is
 * stored as Base64 text. Ciphertext is returned as Base64.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CommonClasses.Security
{
    public static class PasswordCipher
    {
        private static readonly string KeyFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crypto.key");
        private static byte[] Key;
        private static byte[] IV;

        static PasswordCipher()
        {
            LoadOrCreateKey();
        }

        /// <summary>
        /// The file holds the 32 key bytes followed by the 16 IV bytes. Any failure while reading,
        /// unprotecting or decoding replaces the file with a fresh key. After that, strings
        /// encrypted under the old key no longer decrypt, and Decrypt returns empty strings for
        /// them.
        /// </summary>
        private static void LoadOrCreateKey()
        {
            if (File.Exists(KeyFilePath))
            {
                try
                {
                    byte[] data = File.ReadAllBytes(KeyFilePath);
                    if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                    {
                        // Machine-scope DPAPI ties the file to this computer: a copy moved to
                        // another machine fails to unprotect and ends up in the catch below.
                        data = ProtectedData.Unprotect(
                            data,
                            optionalEntropy: null,
                            scope: DataProtectionScope.LocalMachine
                        );
                    }
                    else
                    {
                        string base64 = Encoding.UTF8.GetString(data);
                        data = Convert.FromBase64String(base64);
                    }

                    using var ms = new MemoryStream(data);
                    using var br = new BinaryReader(ms);
                    Key = br.ReadBytes(32);   // 256 bit
                    IV = br.ReadBytes(16);    // 128 bit
                }
                catch
                {
                    // Если ключ поврежден, создаём новый
                    CreateNewKey();
                }
            }
            else
            {
                CreateNewKey();
            }
        }

        /// <summary>
        /// Replaces Key and IV in memory before saving them. The saved layout, key first and then
        /// IV, is exactly what LoadOrCreateKey reads back.
        /// </summary>
        private static void CreateNewKey()
        {
            using var aes = Aes.Create();
            aes.KeySize = 256;      // можно явно указать
            aes.GenerateKey();
            aes.GenerateIV();

            Key = aes.Key;
            IV = aes.IV;

            // Сохраняем ключ и IV
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            bw.Write(Key);
            bw.Write(IV);
            bw.Flush();

            byte[] dataToSave = ms.ToArray();

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // Windows - защищаем DPAPI
                byte[] protectedData = ProtectedData.Protect(
                    dataToSave,
                    optionalEntropy: null,
                    scope: DataProtectionScope.LocalMachine
                );
                File.WriteAllBytes(KeyFilePath, protectedData);
            }
            else
            {
                // Linux/MacOS - сохраняем ключ в Base64
                string base64 = Convert.ToBase64String(dataToSave);
                File.WriteAllText(KeyFilePath, base64);
            }
        }

        /// <summary>
        /// Null or empty input returns an empty string without encrypting, so an empty result
        /// cannot be told apart from encrypting empty text.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;

            using var aes = Aes.Create();
            aes.Key = Key;
            aes.IV = IV;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var encryptor = aes.CreateEncryptor();
            byte[] inputBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] encryptedBytes = encryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length);

            return Convert.ToBase64String(encryptedBytes);
        }

        /// <summary>
        /// Every failure, such as invalid Base64, a key mismatch or bad padding, is swallowed and
        /// gives an empty string, the same result as for empty input.
        /// </summary>
        public static string Decrypt(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
                return string.Empty;

            try
            {
                using var aes = Aes.Create();
                aes.Key = Key;
                aes.IV = IV;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using var decryptor = aes.CreateDecryptor();
                byte[] encryptedBytes = Convert.FromBase64String(encryptedText);
                byte[] decryptedBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);

                return Encoding.UTF8.GetString(decryptedBytes);
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Генерирует новый ключ и IV
        /// </summary>
        public static void RegenerateKeys()
        {
            // Deleting the file forces LoadOrCreateKey to generate a new key and IV, so everything
            // encrypted earlier can no longer be decrypted.
            if (File.Exists(KeyFilePath))
                File.Delete(KeyFilePath);

            LoadOrCreateKey();
        }
    }
}
