using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using HouseCommon;
using Xunit;

namespace House.Tests
{
    public class HashTests
    {
        [Fact]
        public void StreamDigestEqualsFileDigest()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", MD5Helper.EncodeFile(path));
            Assert.Equal(MD5Helper.EncodeFile(path), MD5Helper.Encode(new FileStream(path, FileMode.Open, FileAccess.Read)));
            File.Delete(path);
        }

        [Fact]
        public void DigestsTextAndFiles()
        {
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", MD5Helper.Encode("abc"));
            Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", CryptoHelper.MakeMD5("abc"));
            Assert.Equal(CryptoHelper.MakeMD5("abc"), CryptoHelper.MakeMD5("a", "bc"));
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", CryptoHelper.MD5File(path));
            File.Delete(path);
            Assert.Equal(string.Empty, CryptoHelper.MD5File(path));
        }

        [Fact]
        public void TripleDesRoundTripsAndRefusesAWrongKey()
        {
            string encrypted = CryptoHelper.Encrypt("房源 pwd123", "testkey1");
            Assert.Equal("房源 pwd123", CryptoHelper.Decrypt(encrypted, "testkey1"));
            Assert.Null(CryptoHelper.Decrypt(encrypted, "otherkey"));
            Assert.Null(CryptoHelper.Decrypt("not base64!", "testkey1"));
        }

        private static System.Numerics.BigInteger FromBigEndian(byte[] bytes)
        {
            byte[] little = new byte[bytes.Length + 1];
            for (int i = 0; i < bytes.Length; i++)
            {
                little[i] = bytes[bytes.Length - 1 - i];
            }
            return new System.Numerics.BigInteger(little);
        }

        [Fact]
        public void RsaEncryptionsDecryptWithThePrivateKey()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            {
                RSAParameters key = rsa.ExportParameters(true);
                string modulus = RSAHelper.binl2hex(key.Modulus);

                string hex = RSAHelper.Encrypt(modulus, "密码abc", 1024);
                Assert.Equal("密码abc", Encoding.Unicode.GetString(rsa.Decrypt(RSAHelper.FromHex(hex), false)));

                // PKCS#1 v1.5 padding built by hand.
                string padded = RsaUtils.EncryptStringSoufun("secret123", "10001", modulus, 130);
                Assert.Equal("secret123", Encoding.ASCII.GetString(rsa.Decrypt(RSAHelper.FromHex(padded.PadLeft(256, '0')), false)));

                // No padding: the text's bytes, little-endian, raised to e.
                string raw = RsaUtils.EncryptString("secret123", "10001", modulus, 130);
                System.Numerics.BigInteger cipher = System.Numerics.BigInteger.Parse("0" + raw, NumberStyles.HexNumber);
                byte[] plain = System.Numerics.BigInteger.ModPow(cipher, FromBigEndian(key.D), FromBigEndian(key.Modulus)).ToByteArray();
                Assert.Equal("secret123", Encoding.ASCII.GetString(plain).TrimEnd('\0'));
            }
        }
    }
}
