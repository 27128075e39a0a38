/*
 * Checks the MD5 helpers against known digests and checks that encrypted text decrypts back to the
 * input. The RSA test decrypts RSAHelper and RsaUtils output with keys from
 * RSACryptoServiceProvider or with the fixed key, so only correct padding and arithmetic pass. The
 * private Decrypt helper does textbook RSA with BigInteger for RsaUtils.EncryptString, which
 * RSACryptoServiceProvider can't decrypt directly.
 */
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
        public void DigestsTextAndFiles()
        {
            // MakeMD5 is expected to return Base64 text.
            Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", CryptoHelper.MakeMD5("abc"));
            // Passing the text in parts gives the same digest as the joined text.
            Assert.Equal(CryptoHelper.MakeMD5("abc"), CryptoHelper.MakeMD5("a", "bc"));
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            // EncodeFile returns the digest as upper-case hex.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", MD5Helper.EncodeFile(path));
            Assert.Equal(MD5Helper.EncodeFile(path), MD5Helper.Encode(new FileStream(path, FileMode.Open, FileAccess.Read)));
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", CryptoHelper.MD5File(path));
            File.Delete(path);
            // A missing file gives an empty string instead of throwing.
            Assert.Equal(string.Empty, CryptoHelper.MD5File(path));
        }

        [Fact]
        public void TripleDesRoundTripsAndRefusesAWrongKey()
        {
            string encrypted = CryptoHelper.Encrypt("房源 pwd123", "testkey1");
            Assert.Equal("房源 pwd123", CryptoHelper.Decrypt(encrypted, "testkey1"));
            // A wrong key gives null rather than garbled text.
            Assert.Null(CryptoHelper.Decrypt(encrypted, "otherkey"));
            // Input that is not Base64 also gives null.
            Assert.Null(CryptoHelper.Decrypt("not base64!", "testkey1"));
        }

        private static System.Numerics.BigInteger FromHex(string hex)
        {
            // The leading "0" stops BigInteger.Parse from reading a first hex digit of 8 to F as a
            // negative sign; without it "9d…" would parse as negative.
            return System.Numerics.BigInteger.Parse("0" + hex, NumberStyles.HexNumber);
        }

        /// <summary>
        /// Decrypts EncryptString's chunks with the private exponent: each holds the text's bytes,
        /// little-endian, raised to e.
        /// </summary>
        private static string Decrypt(string cipher, string modulus, string d)
        {
            StringBuilder text = new StringBuilder();
            // EncryptString separates its chunks with single spaces.
            foreach (string chunk in cipher.Split(' '))
            {
                // Computes cipher^d mod modulus; ToByteArray is little-endian, so the text's first
                // byte comes first.
                byte[] plain = System.Numerics.BigInteger.ModPow(FromHex(chunk), FromHex(d), FromHex(modulus)).ToByteArray();
                // Trailing zero bytes, such as the sign byte ToByteArray adds when the top bit is
                // set, are dropped before the chunks are joined.
                text.Append(Encoding.ASCII.GetString(plain).TrimEnd('\0'));
            }
            return text.ToString();
        }

        private const string FixedModulus = "9d0a3473544ec2133205e3c8865c014479382f1a464d2a608e3911465f1721ee39a351f2b938b3912943fbb5234d6fc2ca02152b2deeaa6a1b17ef0d0d0b6d45acc430e46984e1c93d1b492e3b0c1ef55fa68e48731071bc07ba1dc58b950d29fac477ec4e18f312c9c382aec8240f467bb0de3b086d047d8b79cf139b00eb9d";
        private const string FixedD = "6fb9aceb4855e819840350b57f71c1ad1798f359fc1e36420fad662eecc4266db8300bc36627830989944665eec1cefb8480cad2b7910f4902119b0f6bf26f407e7a2c86c94ba91df62ab3ebf2ee30d51359b196f878c16602143f6b7528d41569ae15748a886e83da761fa650eada168c69aa64ee8abad26c283eebf80cd139";

        [Fact]
        public void RsaEncryptionsDecryptWithThePrivateKey()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            {
                RSAParameters key = rsa.ExportParameters(true);
                // binl2hex turns the key's byte array into the hex text the helpers take as a
                // modulus.
                string modulus = RSAHelper.binl2hex(key.Modulus);

                string hex = RSAHelper.Encrypt(modulus, "密码abc", 1024);
                // Passing false means PKCS#1 v1.5 decryption; the plain bytes are read as UTF-16,
                // so that is how Encrypt encodes the text.
                Assert.Equal("密码abc", Encoding.Unicode.GetString(rsa.Decrypt(RSAHelper.FromHex(hex), false)));

                // PKCS#1 v1.5 padding built by hand.
                string padded = RsaUtils.EncryptStringSoufun("secret123", "10001", modulus, 130);
                // A 1024-bit modulus is 128 bytes, or 256 hex digits; the hex can lose its leading
                // zeros, so it is padded back before decrypting.
                Assert.Equal("secret123", Encoding.ASCII.GetString(rsa.Decrypt(RSAHelper.FromHex(padded.PadLeft(256, '0')), false)));

                // A text of several chunks.
                string text = new string('x', 150) + "secret123" + new string('y', 41);
                Assert.Equal(text, Decrypt(RsaUtils.EncryptString(text, "10001", modulus, 130), modulus, RSAHelper.binl2hex(key.D)));
            }
            // A modulus whose bit length is not a multiple of 16.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(520))
            {
                RSAParameters key = rsa.ExportParameters(true);
                string modulus = RSAHelper.binl2hex(key.Modulus);
                Assert.Equal("secret123", Decrypt(RsaUtils.EncryptString("secret123", "10001", modulus, 130), modulus, RSAHelper.binl2hex(key.D)));
            }
            // A subtraction that borrows past the top digit during the reduction.
            Assert.Equal("Kp*r7s}mgQZ7x;cPW@8b", Decrypt(RsaUtils.EncryptString("Kp*r7s}mgQZ7x;cPW@8b", "10001", FixedModulus, 130), FixedModulus, FixedD));
        }
    }
}
