/*
 * Does RSA public-key encryption on its own big-integer type. Each number is a long array of fixed
 * length maxDigits holding 16-bit digits, lowest first, plus a sign flag. EncryptString and
 * EncryptStringSoufun pack text into blocks and raise each block to the exponent through modPow,
 * which reduces every product by Barrett reduction in modulo. They then join the hex results with
 * spaces. Every helper allocates arrays of maxDigits, so all numbers in one call share it, and it
 * must exceed twice the modulus's digit count because Barrett builds radix^(2k).
 */
using System;
using System.Text;

namespace HouseCommon {
    public class RsaUtils {

        /// <summary>
        /// Holds the parsed exponent e, modulus m, the block size and the Barrett values for m.
        /// </summary>
        public class RSAKeyPair {
            public BigInteger e;

            public BigInteger d;

            public BigInteger m;

            public int chunkSize;

            public RsaUtils.Barrett barrett = null;

            public int radix = 16;

            public int digitSize = 0;

            /// <summary>
            /// chunkSize is two characters for each digit below the modulus's top digit, so a block
            /// packed two characters per digit stays below m; a modulus whose highest digit index
            /// is 63 gives chunkSize 126.
            /// </summary>
            public RSAKeyPair(string e, string m, int maxDigits) {
                this.e = RsaUtils.Create(e, maxDigits);
                this.m = RsaUtils.Create(m, maxDigits);
                this.chunkSize = 2 * RsaUtils.biHighIndex(this.m);
                this.barrett = new RsaUtils.Barrett(this.m, maxDigits);
            }
            /// <summary>
            /// digitSize is the modulus length in bytes, rounded up to whole digits
            /// (2*highIndex+2), and chunkSize leaves 11 of those bytes for padding; highest index
            /// 63 gives 128 and 117.
            /// </summary>
            public RSAKeyPair(string e, string m, int maxDigits, int chunkSize) {
                this.e = RsaUtils.Create(e, maxDigits);
                this.m = RsaUtils.Create(m, maxDigits);
                this.digitSize = 2 * RsaUtils.biHighIndex(this.m) + 2;
                this.chunkSize = this.digitSize - 11;
                this.barrett = new RsaUtils.Barrett(this.m, maxDigits);
            }
        }
        /// <summary>
        /// k is the number of digits in m, mu is floor(radix^(2k)/m), and bkplus1 is radix^(k+1),
        /// which modulo adds back when its cut-down difference goes negative.
        /// </summary>
        public class Barrett {
            public int k = 0;

            public BigInteger modulus = null;

            public BigInteger mu = null;

            public BigInteger bkplus1 = null;

            public Barrett(BigInteger m, int maxDigits) {
                this.modulus = RsaUtils.biCopy(m);
                this.k = RsaUtils.biHighIndex(this.modulus) + 1;
                BigInteger b2k = RsaUtils.Create(maxDigits, 2 * this.k, 1);
                this.mu = RsaUtils.biDivide(b2k, this.modulus, maxDigits);
                this.bkplus1 = RsaUtils.Create(maxDigits, this.k + 1, 1);
            }
        }

        /// <summary>
        /// A digit holds 16 bits, so biRadix is 2^16 and maxDigitVal masks one digit.
        /// </summary>
        private const int bitsPerDigit = 16;

        private const int biHalfRadix = 8;

        private const int biRadixBase = 2;

        private const int biRadixBits = 16;

        private const int biRadix = 65536;

        /// <summary>
        /// Starts at zero and is set to 2^32 by both encrypt methods before any key is built;
        /// biDivideModulo reads it, so a direct call to it needs one of them to have run first.
        /// </summary>
        private static long biRadixSquared = 0L;

        private const int maxDigitVal = 65535;

        private const long maxInteger = 9999999999999998L;

        private static char[] hexToChar = new char[]{'0', '1', 
			'2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f'};

        /// <summary>
        /// Indexed by the shift count in bits, from 0 to 16; biShiftLeft uses an entry to pick the
        /// bits of the lower digit that move up.
        /// </summary>
        private static int[] highBitMasks = new int[]{0, 32768, 49152, 57344, 
			61440, 63488, 64512, 65024, 65280, 65408, 65472, 65504, 65520, 65528, 
			65532, 65534, 65535};

        /// <summary>
        /// Indexed by the shift count in bits; biShiftRight uses an entry to pick the bits of the
        /// higher digit that move down.
        /// </summary>
        private static int[] lowBitMasks = new int[]{0, 1, 3, 7, 15, 31, 63, 127, 
			255, 511, 1023, 2047, 4095, 8191, 16383, 32767, 65535};

        /// <summary>
        /// Fills s out with NUL characters to a multiple of chunkSize, so an empty s still gives
        /// one block. Each block packs two characters per digit, the first in the low byte, which
        /// assumes characters below 256. With no random padding, equal input always gives equal
        /// output.
        /// </summary>
        public static string EncryptString(string s, string e, string m, int maxDigits) {
            if (biRadixSquared == 0L) {
                biRadixSquared = 4294967296L;
            }
            RsaUtils.RSAKeyPair key = new RsaUtils.RSAKeyPair(e, m, maxDigits);
            char[] chars = new char[((s.Length - 1) / key.chunkSize + 1) * key.chunkSize];
            int i = 0;
            while (i < s.Length) {
                chars[i] = s[i];
                i++;
            }
            while (chars.Length % key.chunkSize != 0) {
                chars[i++] = '\0';
            }
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            int j = 0;
            int k = 0;
            i = 0;
            while (i < chars.Length) {
                BigInteger block = RsaUtils.Create(maxDigits);
                long[] data = block.GetData();
                j = 0;
                k = i;
                // chunkSize from this constructor is always even, so each pair of reads stays
                // inside the block.
                while (k < i + key.chunkSize) {
                    data[j] = chars[k++];
                    data[j] += chars[k++] << 8;
                    j++;
                }
                BigInteger crypt = RsaUtils.modPow(block, key.e, maxDigits, key);
                stringBuilder.Append(RsaUtils.biToHex(crypt) + " ");
                i += key.chunkSize;
            }
            // Drops the space after the last block.
            return stringBuilder.ToString().Substring(0, stringBuilder.Length - 1);
        }

        /// <summary>
        /// Each chunk of up to chunkSize characters gets a PKCS#1 v1.5 type 2 block. padded is
        /// built lowest byte first: the text reversed, a zero, random non-zero bytes, then 2 and 0
        /// at the top. Read from the top this is 00 02, random bytes, 00, then the text in order.
        /// </summary>
        public static string EncryptStringSoufun(string s, string e, string m, int maxDigits) {
            if (biRadixSquared == 0L) {
                biRadixSquared = 4294967296L;
            }
            RsaUtils.RSAKeyPair key = new RsaUtils.RSAKeyPair(e, m, maxDigits, 1);
            char[] chars = new char[s.Length];
            int i = 0;
            while (i < s.Length) {
                chars[i] = s[i];
                i++;
            }
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            int j = 0;
            int pos = 0;
            i = 0;
            // The i == 0 test lets an empty string still produce one block of padding only.
            while (i < chars.Length || i == 0) {
                BigInteger block = RsaUtils.Create(maxDigits);
                long[] data = block.GetData();
                j = 0;
                // The last chunk takes what is left; 300 characters with chunkSize 117 give blocks
                // of 117, 117 and 66.
                int textLength = (i + key.chunkSize > chars.Length) ? chars.Length % key.chunkSize : key.chunkSize;
                long[] padded = new long[key.digitSize];
                for (int k = 0; k < textLength; k++) {
                    padded[k] = chars[i + textLength - 1 - k];
                }
                padded[textLength] = 0L;
                // Because textLength is at most digitSize-11, the second term is never below 8,
                // and the random run ends at digitSize-3, just below the 2 and 0.
                int paddingLength = System.Math.Max(8, key.digitSize - 3 - textLength);
                System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create();
                byte[] randomByte = new byte[1];
                for (int k = 0; k < paddingLength; k++) {
                    // Draws again until the byte is neither 0 nor 255, so the zero after the
                    // random run is the only zero ahead of the text.
                    do {
                        random.GetBytes(randomByte);
                    } while (randomByte[0] == 0 || randomByte[0] == 255);
                    padded[textLength + 1 + k] = randomByte[0];
                }
                padded[key.digitSize - 2] = 2L;
                padded[key.digitSize - 1] = 0L;
                pos = 0;
                // Packs bytes two per digit, low byte first; digitSize is even, so the pairs line
                // up.
                while (pos < key.digitSize) {
                    data[j] = padded[pos++];
                    data[j] += padded[pos++] << 8;
                    j++;
                }
                BigInteger crypt = RsaUtils.modPow(block, key.e, maxDigits, key);
                stringBuilder.Append(RsaUtils.biToHex(crypt) + " ");
                i += key.chunkSize;
            }
            return stringBuilder.ToString().Substring(0, stringBuilder.Length - 1);
        }

        /// <summary>
        /// Long multiplication over 16-bit digits; each partial product plus carry fits in a long.
        /// Each row's last carry goes one digit past that row and is dropped if the array has no
        /// room, so an exact product needs maxDigits above the two operands' digit counts together.
        /// The sign is set when the signs differ.
        /// </summary>
        public static BigInteger biMultiply(BigInteger x, BigInteger y, int maxDigits) {
            BigInteger result = RsaUtils.Create(maxDigits);
            int xHigh = RsaUtils.biHighIndex(x);
            int yHigh = RsaUtils.biHighIndex(y);
            long[] data = result.GetData();
            for (int i = 0; i <= yHigh; i++) {
                long carry = 0L;
                int k = i;
                for (int j = 0; j <= xHigh; j++) {
                    long sum = data[k] + x.GetData()[j] * y.GetData()[i] + carry;
                    data[k] = sum & maxDigitVal;
                    carry = sum >> biRadixBits;
                    k++;
                }
                if (i + xHigh + 1 < data.Length) {
                    data[i + xHigh + 1] = carry;
                }
            }
            result.isNeg = (x.isNeg != y.isNeg);
            return result;
        }

        /// <summary>
        /// Gives the product reduced by Barrett with the key's modulus; both inputs must be below
        /// the modulus for modulo's bounds to hold.
        /// </summary>
        public static BigInteger multiplyMod(BigInteger x, BigInteger y, int maxDigits, RsaUtils.RSAKeyPair key) {
            BigInteger product = RsaUtils.biMultiply(x, y, maxDigits);
            return RsaUtils.modulo(product, maxDigits, key);
        }

        /// <summary>
        /// Moves the digits down n places, giving floor(x / radix^n); the result is always marked
        /// non-negative.
        /// </summary>
        public static BigInteger biDivideByRadixPower(BigInteger x, int n, int maxDigits) {
            BigInteger result = RsaUtils.Create(maxDigits);
            RsaUtils.arrayCopy(x.GetData(), n, result.GetData(), 0, result.GetData().Length - n);
            return result;
        }

        /// <summary>
        /// With mixed signs it becomes a subtraction, and y's sign is flipped only for that call
        /// and then restored. With the same signs it adds digit by digit with a carry and keeps x's
        /// sign. A carry out of the top digit is lost.
        /// </summary>
        public static BigInteger biAdd(BigInteger x, BigInteger y, int maxDigits) {
            BigInteger result;
            if (x.isNeg != y.isNeg) {
                y.isNeg = !y.isNeg;
                result = RsaUtils.biSubtract(x, y, maxDigits);
                y.isNeg = !y.isNeg;
            } else {
                result = RsaUtils.Create(maxDigits);
                int carry = 0;
                for (int i = 0; i < x.GetData().Length; i++) {
                    long sum = x.GetData()[i] + y.GetData()[i] + carry;
                    result.GetData()[i] = sum % biRadix;
                    carry = RsaUtils.Number(sum >= biRadix);
                }
                result.isNeg = x.isNeg;
            }
            return result;
        }

        /// <summary>
        /// Keeps the low n digits, which is x mod radix^n for non-negative x.
        /// </summary>
        public static BigInteger biModuloByRadixPower(BigInteger x, int n, int maxDigits) {
            BigInteger result = RsaUtils.Create(maxDigits);
            RsaUtils.arrayCopy(x.GetData(), 0, result.GetData(), 0, n);
            return result;
        }

        /// <summary>
        /// Barrett reduction for x below radix^(2k). q3 estimates floor(x/m) from x's top digits
        /// and mu. r is x - q3*m worked out on the low k+1 digits only, with radix^(k+1) added back
        /// if that goes negative. Then m is subtracted until r is below m.
        /// </summary>
        public static BigInteger modulo(BigInteger x, int maxDigits, RsaUtils.RSAKeyPair key) {
            BigInteger q1 = RsaUtils.biDivideByRadixPower(x, key.barrett.k - 1, maxDigits);
            BigInteger q2 = RsaUtils.biMultiply(q1, key.barrett.mu, maxDigits);
            BigInteger q3 = RsaUtils.biDivideByRadixPower(q2, key.barrett.k + 1, maxDigits);
            BigInteger r1 = RsaUtils.biModuloByRadixPower(x, key.barrett.k + 1, maxDigits);
            BigInteger r2term = RsaUtils.biMultiply(q3, key.barrett.modulus, maxDigits);
            BigInteger r2 = RsaUtils.biModuloByRadixPower(r2term, key.barrett.k + 1, maxDigits);
            BigInteger r = RsaUtils.biSubtract(r1, r2, maxDigits);
            if (r.isNeg) {
                r = RsaUtils.biAdd(r, key.barrett.bkplus1, maxDigits);
            }
            while (RsaUtils.biCompare(r, key.barrett.modulus) >= 0) {
                r = RsaUtils.biSubtract(r, key.barrett.modulus, maxDigits);
            }
            return r;
        }

        /// <summary>
        /// Square-and-multiply from the lowest exponent bit up. For e = 3 (binary 11), result
        /// becomes x, the exponent becomes 1, square becomes x^2, then result becomes x^3 and the
        /// exponent reaches zero. An exponent of 0 returns 1.
        /// </summary>
        public static BigInteger modPow(BigInteger x, BigInteger y, int maxDigits, RsaUtils.RSAKeyPair key) {
            BigInteger result = RsaUtils.Create(maxDigits);
            result.GetData()[0] = 1L;
            BigInteger square = x;
            BigInteger exponent = y;
            while (true) {
                if ((exponent.GetData()[0] & 1L) != 0L) {
                    result = RsaUtils.multiplyMod(result, square, maxDigits, key);
                }
                exponent = RsaUtils.biShiftRight(exponent, 1, maxDigits);
                if (exponent.GetData()[0] == 0L) {
                    if (RsaUtils.biHighIndex(exponent) == 0) {
                        break;
                    }
                }
                square = RsaUtils.multiplyMod(square, square, maxDigits, key);
            }
            return result;
        }

        /// <summary>
        /// A zero number with one digit set, so Create(maxDigits, 2k, 1) is radix^(2k); index must
        /// be below maxDigits.
        /// </summary>
        public static BigInteger Create(int maxDigits, int index, byte value) {
            long[] data = new long[maxDigits];
            BigInteger result = new BigInteger(data);
            data[index] = value;
            return result;
        }

        /// <summary>
        /// Writes four lowercase hex characters per digit, from the top non-zero digit down, so the
        /// length is a multiple of 4 and may begin with zeros; zero gives "0000".
        /// </summary>
        public static string biToHex(BigInteger x) {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            long[] data = x.GetData();
            for (int i = RsaUtils.biHighIndex(x); i > -1; i--) {
                stringBuilder.Append(RsaUtils.digitToHex(data[i]));
            }
            return stringBuilder.ToString();
        }

        public static string reverseStr(string s) {
            string text = "";
            for (int i = s.Length - 1; i > -1; i--) {
                text += s[i];
            }
            return text;
        }

        /// <summary>
        /// Turns the low 16 bits into four hex characters, built lowest nibble first and then
        /// reversed; 0x1a gives "001a".
        /// </summary>
        public static string digitToHex(long n) {
            string text = "";
            for (int i = 0; i < 4; i++) {
                text += RsaUtils.hexToChar[(int)(n & 15)];
                n >>= 4;
            }
            return RsaUtils.reverseStr(text);
        }

        public static BigInteger Create(int maxDigits) {
            return RsaUtils.Create(maxDigits, 0, 0);
        }

        /// <summary>
        /// Index of the highest non-zero digit, or 0 when all are zero, so zero and one-digit
        /// numbers both give 0.
        /// </summary>
        public static int biHighIndex(BigInteger x) {
            long[] data = x.GetData();
            int index;
            for (index = data.Length - 1; index > 0; index--) {
                if (data[index] != 0L) {
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Copies the digits and the sign into new storage, so later changes to one leave the other
        /// as it was.
        /// </summary>
        public static BigInteger biCopy(BigInteger bi) {
            long[] data = new long[bi.GetData().Length];
            for (int i = 0; i < data.Length; i++) {
                data[i] = bi.GetData()[i];
            }
            return new BigInteger(data) {
                isNeg = bi.isNeg
            };
        }

        /// <summary>
        /// Bit length: the top digit is shifted left until bit 15 is set, taking one off the count
        /// for each shift. A top digit of 256 at index 1 (2^24) gives 32 - 7 = 25, and zero gives
        /// 0.
        /// </summary>
        public static int biNumBits(BigInteger x) {
            int high = RsaUtils.biHighIndex(x);
            long digit = x.GetData()[high];
            int maxBits = (high + 1) * bitsPerDigit;
            int i = maxBits;
            while (i > maxBits - bitsPerDigit) {
                if ((digit & 32768L) != 0L) {
                    break;
                }
                digit <<= 1;
                i--;
            }
            return i;
        }

        /// <summary>
        /// Copies up to n elements, stopping early at the end of src; dest must have room for them.
        /// </summary>
        public static void arrayCopy(long[] src, int srcStart, long[] dest, int destStart, int n) {
            int srcEnd = System.Math.Min(srcStart + n, src.Length);
            int i = srcStart;
            int j = destStart;
            while (i < srcEnd) {
                dest[j++] = src[i++];
            }
        }

        /// <summary>
        /// Shifts left by n bits: first whole digits through arrayCopy, then the remaining bits
        /// from the top digit down. Each digit takes in the high bits of the one below it, and bits
        /// pushed past the top digit are lost.
        /// </summary>
        public static BigInteger biShiftLeft(BigInteger x, int n, int maxDigits) {
            int digitCount = (int)System.Math.Floor((double)n / bitsPerDigit);
            BigInteger result = RsaUtils.Create(maxDigits);
            RsaUtils.arrayCopy(x.GetData(), 0, result.GetData(), digitCount, result.GetData().Length - digitCount);
            int bits = n % bitsPerDigit;
            int rightBits = bitsPerDigit - bits;
            int i = result.GetData().Length - 1;
            int j = i - 1;
            while (i > 0) {
                result.GetData()[i] = ((result.GetData()[i] << bits & maxDigitVal) | (result.GetData()[j] & RsaUtils.highBitMasks[bits]) >> rightBits);
                i--;
                j--;
            }
            result.GetData()[0] = (result.GetData()[i] << bits & maxDigitVal);
            result.isNeg = x.isNeg;
            return result;
        }

        /// <summary>
        /// Multiplies by radix^n by moving digits up n places; digits moved past maxDigits are
        /// dropped.
        /// </summary>
        public static BigInteger biMultiplyByRadixPower(BigInteger x, int n, int maxDigits) {
            BigInteger result = RsaUtils.Create(maxDigits);
            RsaUtils.arrayCopy(x.GetData(), 0, result.GetData(), n, result.GetData().Length - n);
            return result;
        }

        public static int Number(bool b) {
            return b ? 1 : 0;
        }

        /// <summary>
        /// Compares the digit arrays from the top, ignoring signs, and returns 1, -1 or 0; both
        /// arrays must be the same length.
        /// </summary>
        public static int biCompare(BigInteger x, BigInteger y) {
            for (int i = x.GetData().Length - 1; i >= 0; i--) {
                if (x.GetData()[i] != y.GetData()[i]) {
                    return 1 - 2 * RsaUtils.Number(x.GetData()[i] < y.GetData()[i]);
                }
            }
            return 0;
        }

        /// <summary>
        /// With mixed signs it becomes an addition, with y's sign flipped for that call. Otherwise
        /// it subtracts digit by digit with a borrow. A final borrow means |y| &gt; |x|: the sign
        /// flips from x's, and the digits, which hold the complement, are negated again to give the
        /// size. 1 - 3 first gives 65534 then 65535 in every higher digit, and negation turns this
        /// into 2 with the sign set.
        /// </summary>
        public static BigInteger biSubtract(BigInteger x, BigInteger y, int maxDigits) {
            BigInteger result = null;
            if (x.isNeg != y.isNeg) {
                y.isNeg = !y.isNeg;
                result = RsaUtils.biAdd(x, y, maxDigits);
                y.isNeg = !y.isNeg;
            } else {
                result = RsaUtils.Create(maxDigits);
                int borrow = 0;
                for (int i = 0; i < x.GetData().Length; i++) {
                    int diff = (int)x.GetData()[i] - (int)y.GetData()[i] + borrow;
                    result.GetData()[i] = diff % biRadix;
                    if (result.GetData()[i] < 0L)
                        result.GetData()[i] += biRadix;
                    borrow = -RsaUtils.Number(diff < 0);
                }
                result.isNeg = (borrow == -1) ? !x.isNeg : x.isNeg;
                if (borrow == -1) {
                    borrow = 0;
                    for (int i = 0; i < x.GetData().Length; i++) {
                        int diff = -(int)result.GetData()[i] + borrow;
                        result.GetData()[i] = diff % biRadix;
                        if (result.GetData()[i] < 0L)
                            result.GetData()[i] += biRadix;
                        borrow = -RsaUtils.Number(diff < 0);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Both wrappers do a full division and keep one half of the result.
        /// </summary>
        public static BigInteger biDivide(BigInteger x, BigInteger y, int maxDigits) {
            return RsaUtils.biDivideModulo(x, y, maxDigits)[0];
        }

        public static BigInteger biModulo(BigInteger x, BigInteger y, int maxDigits) {
            return RsaUtils.biDivideModulo(x, y, maxDigits)[1];
        }

        /// <summary>
        /// One, built with the maxDigits of the first call and handed out as the same instance on
        /// every later call.
        /// </summary>
        private static BigInteger _big = null;
        public static BigInteger bigOne(int maxDigits) {
            if (_big == null) {
                _big = RsaUtils.Create(maxDigits, 0, 1);
            }
            return _big;
        }

        /// <summary>
        /// Long division on 16-bit digits. When x has fewer bits than y, it returns quotient 0 and
        /// a copy of x for non-negative x. For negative x it returns a quotient of magnitude 1 and
        /// a remainder of |y| - |x|; x's and y's signs are changed during that step and put back.
        /// </summary>
        public static BigInteger[] biDivideModulo(BigInteger x, BigInteger y, int maxDigits) {
            int xBits = RsaUtils.biNumBits(x);
            int yBits = RsaUtils.biNumBits(y);
            bool isNeg = y.isNeg;
            BigInteger quotient;
            BigInteger remainder;
            if (xBits < yBits) {
                if (x.isNeg) {
                    quotient = RsaUtils.biCopy(RsaUtils.bigOne(maxDigits));
                    quotient.isNeg = !y.isNeg;
                    x.isNeg = false;
                    y.isNeg = false;
                    remainder = RsaUtils.biSubtract(y, x, maxDigits);
                    x.isNeg = true;
                    y.isNeg = isNeg;
                } else {
                    quotient = RsaUtils.Create(maxDigits);
                    remainder = RsaUtils.biCopy(x);
                }
                return new BigInteger[]{
					quotient, 
					remainder
				};
            }
            quotient = RsaUtils.Create(maxDigits);
            remainder = x;
            int yTop = (int)System.Math.Ceiling((double)yBits / bitsPerDigit) - 1;
            int shift = 0;
            // Shifts y left until its top digit has bit 15 set, and x by the same count, which
            // keeps the digit estimates below close to the true values; the remainder is shifted
            // back after the loop.
            while (y.GetData()[yTop] < 32768L) {
                y = RsaUtils.biShiftLeft(y, 1, maxDigits);
                shift++;
                yBits++;
                yTop = (int)System.Math.Ceiling((double)yBits / bitsPerDigit) - 1;
            }
            remainder = RsaUtils.biShiftLeft(remainder, shift, maxDigits);
            xBits += shift;
            int xTop = (int)System.Math.Ceiling((double)xBits / bitsPerDigit) - 1;
            BigInteger shiftedY = RsaUtils.biMultiplyByRadixPower(y, xTop - yTop, maxDigits);
            // Finds the top quotient digit by subtracting y·radix^(xTop-yTop) until the remainder
            // is smaller.
            while (RsaUtils.biCompare(remainder, shiftedY) != -1) {
                quotient.GetData()[xTop - yTop]++;
                remainder = RsaUtils.biSubtract(remainder, shiftedY, maxDigits);
            }
            // For each lower digit, estimate q from the top two remainder digits over y's top
            // digit, using maxDigitVal when they are equal. Lower q while q times y's top two
            // digits is more than the top three remainder digits. Then subtract
            // q·y·radix^(i-yTop-1); a negative result means q was one too large, which is undone.
            for (int i = xTop; i > yTop; i--) {
                long ri = (i >= remainder.GetData().Length) ? 0L : remainder.GetData()[i];
                long ri1 = (i - 1 >= remainder.GetData().Length) ? 0L : remainder.GetData()[i - 1];
                long ri2 = (i - 2 >= remainder.GetData().Length) ? 0L : remainder.GetData()[i - 2];
                long yt = (yTop >= y.GetData().Length) ? 0L : y.GetData()[yTop];
                long yt1 = (yTop - 1 >= y.GetData().Length) ? 0L : y.GetData()[yTop - 1];
                if (ri == yt) {
                    quotient.GetData()[i - yTop - 1] = maxDigitVal;
                } else {
                    quotient.GetData()[i - yTop - 1] = (long)System.Math.Floor((double)(ri * biRadix + ri1) / yt);
                }
                long estimate = quotient.GetData()[i - yTop - 1] * (yt * biRadix + yt1);
                long top = ri * RsaUtils.biRadixSquared + (ri1 * biRadix + ri2);
                while (estimate > top) {
                    quotient.GetData()[i - yTop - 1] -= 1L;
                    estimate = quotient.GetData()[i - yTop - 1] * (yt * biRadix + yt1);
                    top = ri * biRadix * biRadix + (ri1 * biRadix + ri2);
                }
                shiftedY = RsaUtils.biMultiplyByRadixPower(y, i - yTop - 1, maxDigits);
                remainder = RsaUtils.biSubtract(remainder, RsaUtils.biMultiplyDigit(shiftedY, quotient.GetData()[i - yTop - 1], maxDigits), maxDigits);
                if (remainder.isNeg) {
                    remainder = RsaUtils.biAdd(remainder, shiftedY, maxDigits);
                    quotient.GetData()[i - yTop - 1] -= 1L;
                }
            }
            remainder = RsaUtils.biShiftRight(remainder, shift, maxDigits);
            quotient.isNeg = (x.isNeg != isNeg);
            // For negative x the quotient moves by one and the remainder becomes y minus it, with
            // y first shifted back to its original size.
            if (x.isNeg) {
                if (isNeg) {
                    quotient = RsaUtils.biAdd(quotient, RsaUtils.bigOne(maxDigits), maxDigits);
                } else {
                    quotient = RsaUtils.biSubtract(quotient, RsaUtils.bigOne(maxDigits), maxDigits);
                }
                y = RsaUtils.biShiftRight(y, shift, maxDigits);
                remainder = RsaUtils.biSubtract(y, remainder, maxDigits);
            }
            // A zero remainder is always marked non-negative.
            if (remainder.GetData()[0] == 0L && biHighIndex(remainder) == 0)
                remainder.isNeg = false;
            return new BigInteger[]{
				quotient, 
				remainder
			};
        }

        /// <summary>
        /// Shifts right by n bits: whole digits first, then the remaining bits. Each digit takes in
        /// the low bits of the one above it, and the top digit is shifted alone.
        /// </summary>
        public static BigInteger biShiftRight(BigInteger x, int n, int maxDigits) {
            int digitCount = (int)System.Math.Floor((double)n / bitsPerDigit);
            BigInteger result = RsaUtils.Create(maxDigits);
            RsaUtils.arrayCopy(x.GetData(), digitCount, result.GetData(), 0, x.GetData().Length - digitCount);
            int bits = n % bitsPerDigit;
            int leftBits = bitsPerDigit - bits;
            int i = 0;
            int j = i + 1;
            while (i < result.GetData().Length - 1) {
                result.GetData()[i] = (result.GetData()[i] >> bits | (result.GetData()[j] & RsaUtils.lowBitMasks[bits]) << leftBits);
                i++;
                j++;
            }
            result.GetData()[result.GetData().Length - 1] >>= bits;
            result.isNeg = x.isNeg;
            return result;
        }

        /// <summary>
        /// Multiplies by one digit y below 2^16; the last carry goes into digit high+1, which must
        /// be inside the array.
        /// </summary>
        public static BigInteger biMultiplyDigit(BigInteger x, long y, int maxDigits) {
            BigInteger result = RsaUtils.Create(maxDigits);
            int high = RsaUtils.biHighIndex(x);
            long carry = 0L;
            for (int i = 0; i <= high; i++) {
                long sum = result.GetData()[i] + x.GetData()[i] * y + carry;
                result.GetData()[i] = sum & maxDigitVal;
                carry = sum >> biRadixBits;
            }
            result.GetData()[1 + high] = carry;
            return result;
        }

        /// <summary>
        /// Reads hex four characters per digit from the right end, so a leftover group at the left
        /// becomes the top digit; "10001" gives digit 0 = 1 and digit 1 = 1. The result is
        /// non-negative, and a string longer than 4*maxDigits characters overruns the array.
        /// </summary>
        public static BigInteger Create(string s, int maxDigits) {
            long[] data = new long[maxDigits];
            int i = s.Length;
            int j = 0;
            while (i > 0) {
                data[j] = RsaUtils.hexToDigit(s.Substring(System.Math.Max(i - 4, 0), System.Math.Min(i, 4)));
                i -= 4;
                j++;
            }
            return new BigInteger(data);
        }

        /// <summary>
        /// Reads at most the first four characters, the most significant first.
        /// </summary>
        public static int hexToDigit(string s) {
            int result = 0;
            int length = System.Math.Min(s.Length, 4);
            for (int i = 0; i < length; i++) {
                result <<= 4;
                result |= RsaUtils.charToHex(s[i]);
            }
            return result;
        }

        /// <summary>
        /// Accepts hex letters in either case; a character that is neither a digit nor a letter
        /// gives 0 rather than throwing.
        /// </summary>
        public static int charToHex(char c) {
            return 
				(c >= '0' && c <= '9') ? (c - '0') : (
					(c >= 'A' && c <= 'Z') ? (10 + c - 'A') : (
						(c >= 'a' && c <= 'z') ? (10 + c - 'a') : 0
					)
				);
        }
    }

}
