/*
 * Encrypts text with an RSA public key given as a hex modulus and returns the ciphertext as
 * lowercase hex, using FromHex and binl2hex to convert between hex strings and bytes.
 */
using System.Security.Cryptography;
using System.Text;
using System;
using System.Collections.Generic;
namespace HouseCommon
{
    public class RSAHelper
    {
        /// <summary>
        /// The text is encoded as UTF-16 little-endian and encrypted with PKCS#1 v1.5 padding (the
        /// false argument) under the fixed exponent 010001 in hex. size is the key size the
        /// provider is constructed with before the modulus is imported.
        /// </summary>
        public static string Encrypt(string modulus, string data, int size)
        {
            var exponent = "010001";
            var codec = new UnicodeEncoding();

            var key = new RSAParameters()
            {
                Exponent = FromHex(exponent),
                Modulus = FromHex(modulus)
            };

            using (var rsa = new RSACryptoServiceProvider(size))
            {
                rsa.ImportParameters(key);

                var buffer = rsa.Encrypt(codec.GetBytes(data), false);
                return binl2hex(buffer);
            }
        }

        /// <summary>
        /// Parses two hex digits per byte, so "0a1F" gives 0x0A, 0x1F. Null, empty or odd-length
        /// input throws ArgumentException, and a pair that is not hex throws from Convert.ToByte.
        /// </summary>
        public static byte[] FromHex(string hex)
        {
            if (string.IsNullOrEmpty(hex) || (hex.Length % 2 != 0))
                throw new ArgumentException("not a hexidecimal string");

            List<byte> list = new List<byte>();
            for (int i = 0; i < hex.Length; i += 2)
                list.Add(Convert.ToByte(hex.Substring(i, 2), 16));

            return list.ToArray();
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits, so 0x0A, 0xFF gives "0aff".
        /// </summary>
        public static string binl2hex(byte[] buffer)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < buffer.Length; i++)
                builder.Append(buffer[i].ToString("x2"));
            return builder.ToString();
        }
    }
}
