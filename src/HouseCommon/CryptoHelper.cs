/*
 * Provides hashing and symmetric encryption. Strings are hashed with MD5 and returned as Base64,
 * while files are hashed to uppercase hex. Encrypt and Decrypt use Triple DES in ECB mode with a
 * 16-byte key, which is the MD5 of the UTF-8 key string.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace HouseCommon {
    public class CryptoHelper {
        public static string MakeMD5(string key) {
            return Convert.ToBase64String(makeMD5(Encoding.UTF8.GetBytes(key)));
        }
        /// <summary>
        /// The parts are joined with no separator before hashing, so ("ab","c") and ("a","bc") give
        /// the same hash.
        /// </summary>
        public static string MakeMD5(params string[] strArray) {
            StringBuilder sb = new StringBuilder();
            foreach (string str in strArray) sb.Append(str);
            return MakeMD5(sb.ToString());
        }
        /// <summary>
        /// Decrypt must be given the same key string to recover the text; the output is the Base64
        /// of the ciphertext.
        /// </summary>
        public static string Encrypt(string original, string key) {
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            byte[] data = Encoding.UTF8.GetBytes(original);
            byte[] bKey = Encoding.UTF8.GetBytes(key);
            tdes.Key = makeMD5(bKey);
            tdes.Mode = CipherMode.ECB;
            byte[] encData = tdes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
            tdes.Clear();
            return Convert.ToBase64String(encData);
        }
        /// <summary>
        /// Returns null instead of throwing when the input is not valid Base64 or does not decrypt
        /// under this key.
        /// </summary>
        public static string Decrypt(string encrypted, string key) {
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            try {
                byte[] encData = Convert.FromBase64String(encrypted);
                byte[] bKey = Encoding.UTF8.GetBytes(key);
                tdes.Key = makeMD5(bKey);
                tdes.Mode = CipherMode.ECB;
                byte[] data = tdes.CreateDecryptor().TransformFinalBlock(encData, 0, encData.Length);
                tdes.Clear();
                return Encoding.UTF8.GetString(data);
            } catch {
                return null;
            } finally {
                tdes.Clear();
            }
        }
        /// <summary>
        /// Shared by the string hash and both ciphers; the 16 bytes it returns serve as the Triple
        /// DES key.
        /// </summary>
        private static byte[] makeMD5(byte[] key) {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] result = md5.ComputeHash(key);
            md5.Clear();
            return result;
        }
        /// <summary>
        /// Returns an empty string for a missing file; otherwise the 32 uppercase hex digits of its
        /// MD5, with BitConverter's dashes removed.
        /// </summary>
        public static string MD5File(string fileName) {
            if (!File.Exists(fileName)) return string.Empty;
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                byte[] hash = md5.ComputeHash(fs);
                md5.Clear();
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }
    }
}
