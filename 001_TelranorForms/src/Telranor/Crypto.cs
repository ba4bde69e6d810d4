/*
 * Encrypts and decrypts strings with RC2 under a fixed key and IV held as base64 constants,
 * turning text into base64 ciphertext and back. Text is converted as UTF-16 (Encoding.Unicode) in
 * both directions, so output from EncryptText decodes back to the same string through DecryptText.
 * The decrypt overloads report failure instead of throwing, either as a bool or by falling back to
 * a caller's default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Telranor
{
    internal class Crypto
    {
        private const string _encryptionKey = "REPLACE_WITH_BASE64_KEY";
        private const string _encryptionVector = "REPLACE_WITH_BASE64_IV";

        public static string EncryptText(string decryptedText)
        {
            // The key and IV strings are base64-decoded into bytes on every call.
            ICryptoTransform encryptor = new RC2CryptoServiceProvider().CreateEncryptor(Convert.FromBase64String(_encryptionKey), Convert.FromBase64String(_encryptionVector));
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    byte[] bytes = Encoding.Unicode.GetBytes(decryptedText);
                    cryptoStream.Write(bytes, 0, bytes.Length);
                    // Writes the padded final block before ToArray reads the buffer; without this
                    // step the last block would be missing from the output.
                    cryptoStream.FlushFinalBlock();
                    return Convert.ToBase64String(memoryStream.ToArray());
                }
            }
        }

        /// <summary>
        /// Returns defaultValue for null, empty or undecryptable input.
        /// </summary>
        public static string DecryptText(string encryptedText, string defaultValue)
        {
            string decryptedText;
            if (!DecryptText(encryptedText, out decryptedText))
            {
                decryptedText = defaultValue;
            }
            return decryptedText;
        }

        public static bool DecryptText(string encryptedText, out string decryptedText)
        {
            // Set first so that the out value is the empty string on every false return.
            decryptedText = "";
            if (string.IsNullOrEmpty(encryptedText))
            {
                return false;
            }
            // Any exception, such as malformed base64 or bad padding, becomes a false return.
            try
            {
                ICryptoTransform decryptor = new RC2CryptoServiceProvider().CreateDecryptor(Convert.FromBase64String(_encryptionKey), Convert.FromBase64String(_encryptionVector));
                using (MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(encryptedText)))
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        List<byte> bytes = new List<byte>();
                        int value;
                        // Reads one byte at a time until ReadByte returns -1 at the end of the
                        // stream.
                        do
                        {
                            value = cryptoStream.ReadByte();
                            if (value != -1)
                            {
                                bytes.Add(Convert.ToByte(value));
                            }
                        } while (value != -1);
                        decryptedText = Encoding.Unicode.GetString(bytes.ToArray());
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
