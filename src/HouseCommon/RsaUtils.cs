using System;
using System.Text;

namespace HouseCommon {
    public class RsaUtils {

        public class RSAKeyPair {
            public BigInteger e;

            public BigInteger d;

            public BigInteger m;

            public int chunkSize;

            public RsaUtils.Barrett barrett = null;

            public int radix = 16;

            public int digitSize = 0;

            public RSAKeyPair(string e, string m, int maxDigits) {
                this.e = RsaUtils.Create(e, maxDigits);
                this.m = RsaUtils.Create(m, maxDigits);
                this.chunkSize = 2 * RsaUtils.biHighIndex(this.m);
                this.barrett = new RsaUtils.Barrett(this.m, maxDigits);
            }
            public RSAKeyPair(string e, string m, int maxDigits, int chunkSize) {
                this.e = RsaUtils.Create(e, maxDigits);
                this.m = RsaUtils.Create(m, maxDigits);
                this.digitSize = 2 * RsaUtils.biHighIndex(this.m) + 2;
                this.chunkSize = this.digitSize - 11;
                this.barrett = new RsaUtils.Barrett(this.m, maxDigits);
            }
        }
        public class Barrett {
            public int k = 0;

            public BigInteger modulus = null;

            public BigInteger mu = null;

            public BigInteger bkplus1 = null;

            public Barrett(BigInteger m, int maxDigits) {
                this.modulus = RsaUtils.biCopy(m);
                this.k = RsaUtils.biHighIndex(this.modulus) + 1;
                BigInteger bigInteger = RsaUtils.Create(maxDigits, 2 * this.k, 1);
                this.mu = RsaUtils.biDivide(bigInteger, this.modulus, maxDigits);
                this.bkplus1 = RsaUtils.Create(maxDigits, this.k + 1, 1);
            }
        }

        private const int bitsPerDigit = 16;

        private const int biHalfRadix = 8;

        private const int biRadixBase = 2;

        private const int biRadixBits = 16;

        private const int biRadix = 65536;

        private static long biRadixSquared = 0L;

        private const int maxDigitVal = 65535;

        private const long maxInteger = 9999999999999998L;

        private static char[] hexToChar = new char[]{'0', '1', 
			'2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f'};

        private static int[] highBitMasks = new int[]{0, 32768, 49152, 57344, 
			61440, 63488, 64512, 65024, 65280, 65408, 65472, 65504, 65520, 65528, 
			65532, 65534, 65535};

        private static int[] lowBitMasks = new int[]{0, 1, 3, 7, 15, 31, 63, 127, 
			255, 511, 1023, 2047, 4095, 8191, 16383, 32767, 65535};

        public static string EncryptString(string s, string e, string m, int maxDigits) {
            if (biRadixSquared == 0L) {
                biRadixSquared = 4294967296L;
            }
            RsaUtils.RSAKeyPair rSAKeyPair = new RsaUtils.RSAKeyPair(e, m, maxDigits);
            char[] array = new char[((s.Length - 1) / rSAKeyPair.chunkSize + 1) * rSAKeyPair.chunkSize];
            int num = s.Length;
            int i = 0;
            while (i < num) {
                array[i] = s[i];
                i++;
            }
            while (array.Length % rSAKeyPair.chunkSize != 0) {
                array[i++] = '\0';
            }
            int num2 = array.Length;
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            int j = 0;
            int num3 = 0;
            i = 0;
            while (i < num2) {
                BigInteger bigInteger = RsaUtils.Create(maxDigits);
                long[] data = bigInteger.GetData();
                j = 0;
                num3 = i;
                while (num3 < i + rSAKeyPair.chunkSize) {
                    data[j] = (long)((int)array[num3++]);
                    data[j] += (long)((int)array[num3++] << 8);
                    j++;
                }
                BigInteger bi = RsaUtils.modPow(bigInteger, rSAKeyPair.e, maxDigits, rSAKeyPair);
                string value = RsaUtils.biToHex(bi);
                stringBuilder.Append(value + " ");
                i += rSAKeyPair.chunkSize;
            }
            return stringBuilder.ToString().Substring(0, stringBuilder.Length - 1);
        }

        public static string EncryptStringSoufun(string s, string e, string m, int maxDigits) {
            if (biRadixSquared == 0L) {
                biRadixSquared = 4294967296L;
            }
            RsaUtils.RSAKeyPair rSAKeyPair = new RsaUtils.RSAKeyPair(e, m, maxDigits, 1);
            char[] array = new char[s.Length];
            int num = s.Length;
            int i = 0;
            while (i < num) {
                array[i] = s[i];
                i++;
            }
            int num2 = array.Length;
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            int j = 0;
            int num3 = 0;
            i = 0;
            while (i < num2 || i == 0) {
                BigInteger bigInteger = RsaUtils.Create(maxDigits);
                long[] data = bigInteger.GetData();
                j = 0;
                int num4 = (i + rSAKeyPair.chunkSize > num2) ? num2 % rSAKeyPair.chunkSize : rSAKeyPair.chunkSize;
                long[] array2 = new long[rSAKeyPair.digitSize];
                for (int k = 0; k < num4; k++) {
                    array2[k] = (long)((int)array[i + num4 - 1 - k]);
                }
                array2[num4] = 0L;
                int num5 = System.Math.Max(8, rSAKeyPair.digitSize - 3 - num4);
                System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create();
                byte[] randomByte = new byte[1];
                for (int k = 0; k < num5; k++) {
                    do {
                        random.GetBytes(randomByte);
                    } while (randomByte[0] == 0 || randomByte[0] == 255);
                    array2[num4 + 1 + k] = (long)randomByte[0];
                }
                array2[rSAKeyPair.digitSize - 2] = 2L;
                array2[rSAKeyPair.digitSize - 1] = 0L;
                num3 = 0;
                while (num3 < rSAKeyPair.digitSize) {
                    bigInteger.GetData()[j] = array2[num3++];
                    bigInteger.GetData()[j] += array2[num3++] << 8;
                    j++;
                }
                BigInteger bi = RsaUtils.modPow(bigInteger, rSAKeyPair.e, maxDigits, rSAKeyPair);
                string value = RsaUtils.biToHex(bi);
                stringBuilder.Append(value + " ");
                i += rSAKeyPair.chunkSize;
            }
            return stringBuilder.ToString().Substring(0, stringBuilder.Length - 1);
        }

        public static BigInteger biMultiply(BigInteger x, BigInteger y, int maxDigits) {
            BigInteger bigInteger = RsaUtils.Create(maxDigits);
            int num = RsaUtils.biHighIndex(x);
            int num2 = RsaUtils.biHighIndex(y);
            long[] data = bigInteger.GetData();
            for (int i = 0; i <= num2; i++) {
                long num3 = 0L;
                int num4 = i;
                for (int j = 0; j <= num; j++) {
                    long num5 = data[num4] + x.GetData()[j] * y.GetData()[i] + num3;
                    data[num4] = (num5 & 65535L);
                    num3 = (num5 >> 16);
                    num4++;
                }
                if (i + num + 1 < data.Length) {
                    data[i + num + 1] = num3;
                }
            }
            bigInteger.isNeg = (x.isNeg != y.isNeg);
            return bigInteger;
        }

        public static BigInteger multiplyMod(BigInteger x, BigInteger y, int maxDigits, RsaUtils.RSAKeyPair key) {
            BigInteger bigInteger = RsaUtils.biMultiply(x, y, maxDigits);
            return RsaUtils.modulo(bigInteger, maxDigits, key);
        }

        public static BigInteger biDivideByRadixPower(BigInteger x, int n, int maxDigits) {
            BigInteger bigInteger = RsaUtils.Create(maxDigits);
            RsaUtils.arrayCopy(x.GetData(), n, bigInteger.GetData(), 0, bigInteger.GetData().Length - n);
            return bigInteger;
        }

        public static BigInteger biAdd(BigInteger x, BigInteger y, int maxDigits) {
            BigInteger result;
            if (x.isNeg != y.isNeg) {
                y.isNeg = !y.isNeg;
                result = RsaUtils.biSubtract(x, y, maxDigits);
                y.isNeg = !y.isNeg;
            } else {
                BigInteger bigInteger = RsaUtils.Create(maxDigits);
                int num = 0;
                for (int i = 0; i < x.GetData().Length; i++) {
                    long num2 = x.GetData()[i] + y.GetData()[i] + num;
                    bigInteger.GetData()[i] = num2 % 65536L;
                    num = RsaUtils.Number(num2 >= 65536L);
                }
                bigInteger.isNeg = x.isNeg;
                result = bigInteger;
            }
            return result;
        }

        public static BigInteger biModuloByRadixPower(BigInteger x, int n, int maxDigits) {
            BigInteger bigInteger = RsaUtils.Create(maxDigits);
            RsaUtils.arrayCopy(x.GetData(), 0, bigInteger.GetData(), 0, n);
            return bigInteger;
        }

        public static BigInteger modulo(BigInteger x, int maxDigits, RsaUtils.RSAKeyPair key) {
            BigInteger bi = RsaUtils.biDivideByRadixPower(x, key.barrett.k - 1, maxDigits);
            BigInteger bi2 = RsaUtils.biMultiply(bi, key.barrett.mu, maxDigits);
            BigInteger bi3 = RsaUtils.biDivideByRadixPower(bi2, key.barrett.k + 1, maxDigits);
            BigInteger bi4 = RsaUtils.biModuloByRadixPower(x, key.barrett.k + 1, maxDigits);
            BigInteger bi5 = RsaUtils.biMultiply(bi3, key.barrett.modulus, maxDigits);
            BigInteger bi6 = RsaUtils.biModuloByRadixPower(bi5, key.barrett.k + 1, maxDigits);
            BigInteger bigInteger = RsaUtils.biSubtract(bi4, bi6, maxDigits);
            if (bigInteger.isNeg) {
                bigInteger = RsaUtils.biAdd(bigInteger, key.barrett.bkplus1, maxDigits);
            }
            bool flag = RsaUtils.biCompare(bigInteger, key.barrett.modulus) >= 0;
            while (flag) {
                bigInteger = RsaUtils.biSubtract(bigInteger, key.barrett.modulus, maxDigits);
                flag = (RsaUtils.biCompare(bigInteger, key.barrett.modulus) >= 0);
            }
            return bigInteger;
        }

        public static BigInteger modPow(BigInteger x, BigInteger y, int maxDigits, RsaUtils.RSAKeyPair key) {
            BigInteger bigInteger = RsaUtils.Create(maxDigits);
            bigInteger.GetData()[0] = 1L;
            BigInteger x2 = x;
            BigInteger y2 = y;
            while (true) {
                if ((y2.GetData()[0] & 1L) != 0L) {
                    bigInteger = RsaUtils.multiplyMod(bigInteger, x2, maxDigits, key);
                }
                y2 = RsaUtils.biShiftRight(y2, 1, maxDigits);
                if (y2.GetData()[0] == 0L) {
                    if (RsaUtils.biHighIndex(y2) == 0) {
                        break;
                    }
                }
                x2 = RsaUtils.multiplyMod(x2, x2, maxDigits, key);
            }
            return bigInteger;
        }

        public static BigInteger Create(int maxDigits, int index, byte value) {
            long[] array = new long[maxDigits];
            BigInteger result = new BigInteger(array);
            array[index] = (long)value;
            return result;
        }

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

        public static string digitToHex(long n) {
            int num = 15;
            string text = "";
            for (int i = 0; i < 4; i++) {
                text += RsaUtils.hexToChar[(int)(n & (long)num)];
                n >>= 4;
            }
            return RsaUtils.reverseStr(text);
        }

        public static BigInteger Create(int maxDigits) {
            return RsaUtils.Create(maxDigits, 0, 0);
        }

        public static int biHighIndex(BigInteger x) {
            long[] data = x.GetData();
            int num;
            for (num = data.Length - 1; num > 0; num--) {
                if (data[num] != 0L) {
                    break;
                }
            }
            return num;
        }

        public static BigInteger biCopy(BigInteger bi) {
            long[] array = new long[bi.GetData().Length];
            for (int i = 0; i < array.Length; i++) {
                array[i] = bi.GetData()[i];
            }
            return new BigInteger(array) {
                isNeg = bi.isNeg
            };
        }

        public static int biNumBits(BigInteger x) {
            int num = RsaUtils.biHighIndex(x);
            long num2 = x.GetData()[num];
            int num3 = (num + 1) * 16;
            int i = num3;
            while (i > num3 - 16) {
                if ((num2 & 32768L) != 0L) {
                    break;
                }
                num2 <<= 1;
                i--;
            }
            return i;
        }

        public static void arrayCopy(long[] src, int srcStart, long[] dest, int destStart, int n) {
            int num = System.Math.Min(srcStart + n, src.Length);
            int i = srcStart;
            int num2 = destStart;
            while (i < num) {
                dest[num2++] = src[i++];
            }
        }

        public static BigInteger biShiftLeft(BigInteger x, int n, int maxDigits) {
            int num = (int)System.Math.Floor((double)((float)n / 16f));
            BigInteger bigInteger = RsaUtils.Create(maxDigits);
            RsaUtils.arrayCopy(x.GetData(), 0, bigInteger.GetData(), num, bigInteger.GetData().Length - num);
            int num2 = n % 16;
            int num3 = 16 - num2;
            int i = 0;
            int num4 = 0;
            i = bigInteger.GetData().Length - 1;
            num4 = i - 1;
            while (i > 0) {
                bigInteger.GetData()[i] = ((bigInteger.GetData()[i] << num2 & 65535L) | (bigInteger.GetData()[num4] & (long)RsaUtils.highBitMasks[num2]) >> num3);
                i--;
                num4--;
            }
            bigInteger.GetData()[0] = (bigInteger.GetData()[i] << num2 & 65535L);
            bigInteger.isNeg = x.isNeg;
            return bigInteger;
        }

        public static BigInteger biMultiplyByRadixPower(BigInteger x, int n, int maxDigits) {
            BigInteger bigInteger = RsaUtils.Create(maxDigits);
            RsaUtils.arrayCopy(x.GetData(), 0, bigInteger.GetData(), n, bigInteger.GetData().Length - n);
            return bigInteger;
        }

        public static int Number(bool b) {
            int result;
            if (b) {
                result = 1;
            } else {
                result = 0;
            }
            return result;
        }

        public static int biCompare(BigInteger x, BigInteger y) {
            for (int i = x.GetData().Length - 1; i >= 0; i--) {
                if (x.GetData()[i] != y.GetData()[i]) {
                    return 1 - 2 * RsaUtils.Number(x.GetData()[i] < y.GetData()[i]);
                }
            }
            return 0;
        }

        public static BigInteger biSubtract(BigInteger x, BigInteger y, int maxDigits) {
            BigInteger bigInteger = null;
            if (x.isNeg != y.isNeg) {
                y.isNeg = !y.isNeg;
                bigInteger = RsaUtils.biAdd(x, y, maxDigits);
                y.isNeg = !y.isNeg;
            } else {
                bigInteger = RsaUtils.Create(maxDigits);
                int num = 0;
                for (int i = 0; i < x.GetData().Length; i++) {
                    int num2 = (int)x.GetData()[i] - (int)y.GetData()[i] + num;
                    bigInteger.GetData()[i] = (long)(num2 % 65536);
                    if (bigInteger.GetData()[i] < 0L)
                        bigInteger.GetData()[i] += 65536L;
                    num = -RsaUtils.Number(num2 < 0);
                }
                bigInteger.isNeg = (num == -1) ? !x.isNeg : x.isNeg;
                if (num == -1) {
                    num = 0;
                    for (int i = 0; i < x.GetData().Length; i++) {
                        int num2 = -(int)bigInteger.GetData()[i] + num;
                        bigInteger.GetData()[i] = (long)(num2 % 65536);
                        if (bigInteger.GetData()[i] < 0L)
                            bigInteger.GetData()[i] += 65536L;
                        num = -RsaUtils.Number(num2 < 0);
                    }
                }
            }
            return bigInteger;
        }

        public static BigInteger biDivide(BigInteger x, BigInteger y, int maxDigits) {
            return RsaUtils.biDivideModulo(x, y, maxDigits)[0];
        }

        public static BigInteger biModulo(BigInteger x, BigInteger y, int maxDigits) {
            return RsaUtils.biDivideModulo(x, y, maxDigits)[1];
        }

        private static BigInteger _big = null;
        public static BigInteger bigOne(int maxDigits) {
            if (_big == null) {
                _big = RsaUtils.Create(maxDigits, 0, 1);
            }
            return _big;
        }

        public static BigInteger[] biDivideModulo(BigInteger x, BigInteger y, int maxDigits) {
            int num = RsaUtils.biNumBits(x);
            int num2 = RsaUtils.biNumBits(y);
            bool isNeg = y.isNeg;
            BigInteger bigInteger;
            BigInteger bigInteger2;
            if (num < num2) {
                if (x.isNeg) {
                    bigInteger = RsaUtils.biCopy(RsaUtils.bigOne(maxDigits));
                    bigInteger.isNeg = !y.isNeg;
                    x.isNeg = false;
                    y.isNeg = false;
                    bigInteger2 = RsaUtils.biSubtract(y, x, maxDigits);
                    x.isNeg = true;
                    y.isNeg = isNeg;
                } else {
                    bigInteger = RsaUtils.Create(maxDigits);
                    bigInteger2 = RsaUtils.biCopy(x);
                }
                return new BigInteger[]{
					bigInteger, 
					bigInteger2
				};
            }
            bigInteger = RsaUtils.Create(maxDigits);
            bigInteger2 = x;
            int num3 = (int)System.Math.Ceiling((double)num2 / 16) - 1;
            int num4 = 0;
            while (y.GetData()[num3] < 32768L) {
                y = RsaUtils.biShiftLeft(y, 1, maxDigits);
                num4++;
                num2++;
                num3 = (int)System.Math.Ceiling((double)num2 / 16) - 1;
            }
            bigInteger2 = RsaUtils.biShiftLeft(bigInteger2, num4, maxDigits);
            num += num4;
            int num5 = (int)System.Math.Ceiling((double)num / 16) - 1;
            BigInteger bigInteger3 = RsaUtils.biMultiplyByRadixPower(y, num5 - num3, maxDigits);
            while (RsaUtils.biCompare(bigInteger2, bigInteger3) != -1) {
                bigInteger.GetData()[num5 - num3]++;
                bigInteger2 = RsaUtils.biSubtract(bigInteger2, bigInteger3, maxDigits);
            }
            for (int i = num5; i > num3; i--) {
                long num6 = (i >= bigInteger2.GetData().Length) ? 0L : bigInteger2.GetData()[i];
                long num7 = (i - 1 >= bigInteger2.GetData().Length) ? 0L : bigInteger2.GetData()[i - 1];
                long num8 = (i - 2 >= bigInteger2.GetData().Length) ? 0L : bigInteger2.GetData()[i - 2];
                long num9 = (num3 >= y.GetData().Length) ? 0L : y.GetData()[num3];
                long num10 = (num3 - 1 >= y.GetData().Length) ? 0L : y.GetData()[num3 - 1];
                if (num6 == num9) {
                    bigInteger.GetData()[i - num3 - 1] = 65535L;
                } else {
                    bigInteger.GetData()[i - num3 - 1] = (long)System.Math.Floor((double)(num6 * 65536L + num7) / (double)num9);
                }
                long num11 = bigInteger.GetData()[i - num3 - 1] * (num9 * 65536L + num10);
                long num12 = num6 * RsaUtils.biRadixSquared + (num7 * 65536L + num8);
                while (num11 > num12) {
                    bigInteger.GetData()[i - num3 - 1] -= 1L;
                    num11 = bigInteger.GetData()[i - num3 - 1] * (num9 * 65536L + num10);
                    num12 = num6 * 65536L * 65536L + (num7 * 65536L + num8);
                }
                bigInteger3 = RsaUtils.biMultiplyByRadixPower(y, i - num3 - 1, maxDigits);
                bigInteger2 = RsaUtils.biSubtract(bigInteger2, RsaUtils.biMultiplyDigit(bigInteger3, bigInteger.GetData()[i - num3 - 1], maxDigits), maxDigits);
                if (bigInteger2.isNeg) {
                    bigInteger2 = RsaUtils.biAdd(bigInteger2, bigInteger3, maxDigits);
                    bigInteger.GetData()[i - num3 - 1] -= 1L;
                }
            }
            bigInteger2 = RsaUtils.biShiftRight(bigInteger2, num4, maxDigits);
            bigInteger.isNeg = (x.isNeg != isNeg);
            if (x.isNeg) {
                if (isNeg) {
                    bigInteger = RsaUtils.biAdd(bigInteger, RsaUtils.bigOne(maxDigits), maxDigits);
                } else {
                    bigInteger = RsaUtils.biSubtract(bigInteger, RsaUtils.bigOne(maxDigits), maxDigits);
                }
                y = RsaUtils.biShiftRight(y, num4, maxDigits);
                bigInteger2 = RsaUtils.biSubtract(y, bigInteger2, maxDigits);
            }
            if (bigInteger2.GetData()[0] == 0L && biHighIndex(bigInteger2) == 0)
                bigInteger2.isNeg = false;
            return new BigInteger[]{
				bigInteger, 
				bigInteger2
			};
        }

        public static BigInteger biShiftRight(BigInteger x, int n, int maxDigits) {
            int num = (int)System.Math.Floor((double)((float)n / 16f));
            BigInteger bigInteger = RsaUtils.Create(maxDigits);
            RsaUtils.arrayCopy(x.GetData(), num, bigInteger.GetData(), 0, x.GetData().Length - num);
            int num2 = n % 16;
            int num3 = 16 - num2;
            int i = 0;
            int num4 = i + 1;
            while (i < bigInteger.GetData().Length - 1) {
                bigInteger.GetData()[i] = (bigInteger.GetData()[i] >> num2 | (bigInteger.GetData()[num4] & (long)RsaUtils.lowBitMasks[num2]) << num3);
                i++;
                num4++;
            }
            bigInteger.GetData()[bigInteger.GetData().Length - 1] >>= num2;
            bigInteger.isNeg = x.isNeg;
            return bigInteger;
        }

        public static BigInteger biMultiplyDigit(BigInteger x, long y, int maxDigits) {
            BigInteger bigInteger = RsaUtils.Create(maxDigits);
            int num = RsaUtils.biHighIndex(x);
            long num2 = 0L;
            for (int i = 0; i <= num; i++) {
                long num3 = bigInteger.GetData()[i] + x.GetData()[i] * y + num2;
                bigInteger.GetData()[i] = (num3 & 65535L);
                num2 = num3 >> 16;
            }
            bigInteger.GetData()[1 + num] = num2;
            return bigInteger;
        }

        public static BigInteger Create(string s, int maxDigits) {
            long[] array = new long[maxDigits];
            int num = s.Length;
            int i = num;
            int num2 = 0;
            while (i > 0) {
                array[num2] = (long)RsaUtils.hexToDigit(s.Substring(System.Math.Max(i - 4, 0), System.Math.Min(i, 4)));
                i -= 4;
                num2++;
            }
            return new BigInteger(array);
        }

        public static int hexToDigit(string s) {
            int num = 0;
            int num2 = System.Math.Min(s.Length, 4);
            for (int i = 0; i < num2; i++) {
                num <<= 4;
                num |= RsaUtils.charToHex(s[i]);
            }
            return num;
        }

        public static int charToHex(char c) {
            int num = 48;
            int num2 = num + 9;
            int num3 = 97;
            int num4 = num3 + 25;
            int num5 = 65;
            int num6 = 90;
            return 
				(c >= num && c <= num2) ? (c - num) : (
					(c >= num5 && c <= num6) ? (10 + c - num5) : (
						(c >= num3 && c <= num4) ? (10 + c - num3) : 0
					)
				);
        }
    }

}
