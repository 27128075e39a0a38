/*
 * Computes MD5 digests of strings, byte arrays, files and streams and renders them as uppercase
 * hexadecimal text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace HouseCommon
{
    public static class MD5Helper
    {
        public static string Encode(string sourcein)
        {
            // The text is hashed as UTF-8 bytes, so the same string always gives the same digest
            // whatever the system code page.
            Byte[] md5Source = Encoding.UTF8.GetBytes(sourcein);  //字符编码一定要统一
            return Encode(md5Source);
        }

        public static string EncodeFile(string file)
        {
            Byte[] md5Source = File.ReadAllBytes(file);
            return Encode(md5Source);
        }

        public static string Encode(byte[] md5Source)
        {
            using (MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider())
            {
                byte[] data = md5Hasher.ComputeHash(md5Source);
                // A 16-byte digest gives 32 characters, within the initial capacity of 50.
                StringBuilder sb = new StringBuilder(50);
                for (int i = 0; i < data.Length; i++)
                {
                    // Two uppercase hex digits per byte, so byte value 10 becomes "0A".
                    sb.Append(data[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }


        /// <summary>
        /// The stream is disposed when this returns, including the caller's FileStream.
        /// </summary>
        public static string Encode(FileStream fileStream)
        {
            using (MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider())
            {
                using (fileStream)
                {
                    byte[] data = md5Hasher.ComputeHash(fileStream);
                    return BitConverter.ToString(data).Replace("-", "");
                }
            }
        }
    }
}
