/*
 * Encrypts and decrypts strings with Rijndael (RijndaelManaged), using a 32-byte key built from
 * the characters of the static keyFile string and a fixed 16-byte IV, with ciphertext carried as
 * Base64. Each call rebuilds the key from keyFile. keyFile is shared by every instance, so the
 * most recent one-argument constructor decides the key for all of them.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace LogTracerPack
{
    public class Crypt
    {
        /// <summary>
        /// 16 bytes to match Rijndael's default 128-bit block size, which CreateEncryptor and
        /// CreateDecryptor require for the IV.
        /// </summary>
        private static byte[] ivb = new byte[16]
            {
                10, 61, 25, 12, 122, 120, 80,
                248, 13, 182, 196, 212, 176, 46,
                23, 85
            };

        private static byte[] keyb;
        public static string keyFile = "";


        public Crypt()
        {
        }

        public Crypt(string _keyFile)
        {
            keyFile = _keyFile;
        }

        /// <summary>
        /// Copies up to 32 characters, each cast to its low 8 bits, into a zero-filled 32-byte key.
        /// For example, "abc" gives 97, 98, 99 followed by 29 zero bytes, and characters after the
        /// 32nd are ignored.
        /// </summary>
        private byte[] LoadKey()
        {
            byte[] key = new byte[32];
            int n = Math.Min(keyFile.Length, key.Length);
            for (int i = 0; i < n; i++)
                key[i] = (byte)keyFile[i];
            return key;
        }

         public string EncryptString(string src)
        {

            keyb = LoadKey();

            byte[] byts = System.Text.Encoding.UTF8.GetBytes(src);

            byte[] Result = new byte[0];

            MemoryStream memstrm = new MemoryStream();

            RijndaelManaged encryption = new RijndaelManaged();

            CryptoStream cstrm = new CryptoStream(memstrm, encryption.CreateEncryptor(keyb, ivb), CryptoStreamMode.Write);
            try
            {
                cstrm.Write(byts, 0, byts.Length);
                // Writes the final padded block; calling ToArray before this would lose it.
                cstrm.FlushFinalBlock();
                Result = memstrm.ToArray();
            }
            finally
            {
                memstrm.Close();
                cstrm.Close();
            }
            return System.Convert.ToBase64String(Result);
        }
        public string DecryptString(string src)
        {
            // Empty input returns unchanged without touching the key.
            if (src != string.Empty)
            {
                keyb = LoadKey();
                byte[] byts = System.Convert.FromBase64String(src);
                // Decrypted output is never longer than the ciphertext, so this buffer always fits
                // it; len counts only the bytes actually produced once padding is removed.
                byte[] data = new byte[byts.Length];
                RijndaelManaged encryption = new RijndaelManaged();
                MemoryStream memstrm = new MemoryStream(byts);
                CryptoStream cstrm = new CryptoStream(memstrm, encryption.CreateDecryptor(keyb, ivb), CryptoStreamMode.Read);
                int len = 0, read;
                try
                {
                    while ((read = cstrm.Read(data, len, data.Length - len)) > 0) len += read;

                }
                catch (Exception)
                {
                    // A read failure, such as bad padding from a different key, hands back the
                    // input text; the finally block still closes both streams.
                    return src;
                }
                finally
                {
                    memstrm.Close();
                    cstrm.Close();
                }
                return System.Text.Encoding.UTF8.GetString(data, 0, len);
            }
            else
                return src;

        }
    }
}
