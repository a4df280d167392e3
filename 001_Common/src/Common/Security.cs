/*
 * Protects strings for the current Windows user with DPAPI (ProtectedData) in two formats, and
 * creates random strings from a fixed character set. The byte-array format pads the ASCII bytes to
 * a 16-byte multiple before protecting them without entropy; decryptSimpleString(byte[]) reverses
 * this and strips the padding. The persistence format protects unpadded bytes with 16 random
 * entropy bytes and returns "entropy$ciphertext" in Base64, which decryptSimpleString(string)
 * splits and reverses. The two formats cannot be decoded by each other's method.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable()]
    public class Security
    {
        static readonly char[] RandomCharCandidates = { 'a', 'b', 'c', 'd', 'e', 'f', 'g', 'h', 'i', 'j', 'k', 'l', 'm', 'n', 'o', 'p', 'q', 'r', 's', 't', 'u', 'v', 'w', 'x', 'y', 'z',
                                                        '0', '1', '2', '3', '4', '5', '6', '7', '8', '9',
                                                        'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z',
                                                        '#', '-', '_', '+', '=', '$'
                                                      };
        /// <summary>
        /// Characters outside ASCII become '?' during encoding, so non-ASCII text does not decode
        /// back to the original. With CurrentUser scope, only the same Windows user account can
        /// unprotect the result.
        /// </summary>
        public static byte[] encryptSimpleStringInMemory(string clearText)
        {
            if (String.IsNullOrEmpty(clearText)) return null;

            return ProtectedData.Protect(appendPadding(Encoding.ASCII.GetBytes(clearText)), null, DataProtectionScope.CurrentUser);
        }

        public static string decryptSimpleString(byte[] encryptedByteArray)
        {
            if (encryptedByteArray == null || encryptedByteArray.Length == 0) return null;

            // Unprotect receives a copy of the caller's array, not the array itself.
            var encryptedArray = encryptedByteArray.ToArray();
            var outByteArray = removePadding(ProtectedData.Unprotect(encryptedArray, null, DataProtectionScope.CurrentUser));
            return Encoding.ASCII.GetString(outByteArray);
        }

        public static string encryptSimpleStringForPersistence(string clearText)
        {
            if (String.IsNullOrEmpty(clearText)) return null;


            byte[] clearBytes = Encoding.ASCII.GetBytes(clearText);
            byte[] entropyBytes = _createRandomEntropy();
            byte[] encryptedBytes = ProtectedData.Protect(clearBytes, entropyBytes, DataProtectionScope.CurrentUser);

            // Base64 never produces '$', so the first '$' in the result always marks the boundary
            // between entropy and ciphertext.
            return String.Format("{0}${1}", Convert.ToBase64String(entropyBytes, Base64FormattingOptions.None), Convert.ToBase64String(encryptedBytes, Base64FormattingOptions.None));
        }

        public static string decryptSimpleString(string encryptedTextCombination)
        {
            if (String.IsNullOrEmpty(encryptedTextCombination)) return null;

            String[] parsedTextArray = encryptedTextCombination.Split(new char[] { '$' }, 2);
            // The split keeps at most two parts, so text without a '$' is rejected here before any
            // Base64 decoding.
            if (parsedTextArray.Length < 2) throw new ArgumentException();

            byte[] entropyBytes = Convert.FromBase64String(parsedTextArray[0]);
            byte[] encryptedBytes = Convert.FromBase64String(parsedTextArray[1]);

            byte[] clearBytes = ProtectedData.Unprotect(encryptedBytes, entropyBytes, DataProtectionScope.CurrentUser);

            return Encoding.ASCII.GetString(clearBytes);
        }

        private static byte[] _createRandomEntropy(int size = 16)
        {
            // Requests below 8 bytes are refused. Callers use the default of 16.
            if (size < 8) throw new ArgumentException();

            byte[] entropy = new byte[size];

            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(entropy);
            }

            return entropy;
        }

        public static string CreateRandomString(int min = 8, int max = 20)
        {
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                // maxValue is exclusive, so the default (8, 20) yields lengths from 8 to 19.
                int passwordSize = _nextSecureInt(rng, min, max);
                StringBuilder sb = new StringBuilder(passwordSize);

                for (int i = 0; i < passwordSize; i++)
                {
                    sb.Append(RandomCharCandidates[_nextSecureInt(rng, 0, RandomCharCandidates.Length - 1)]);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Returns an integer in [minValue, maxValue). Draws are rejected and retried when they
        /// would make the modulo uneven. For example, with range 12, 2^32 % 12 = 4, so limit =
        /// 4294967292, and only values below it are kept. This leaves each residue 0–11 equally
        /// likely, giving minValue + 0..11.
        /// </summary>
        private static int _nextSecureInt(RandomNumberGenerator rng, int minValue, int maxValue)
        {
            if (minValue > maxValue) throw new ArgumentOutOfRangeException(nameof(minValue));

            long range = (long)maxValue - minValue;
            // A range of 0 or 1 has only one possible result, so no random bytes are drawn.
            if (range <= 1) return minValue;

            ulong space = (ulong)uint.MaxValue + 1;
            ulong limit = space - (space % (ulong)range);
            byte[] buffer = new byte[4];
            ulong value;
            do
            {
                rng.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);

            return (int)(minValue + (long)(value % (ulong)range));
        }

        private static byte[] appendPadding(byte[] inBuffer, byte blockSize = 16)
        {
            // Always adds between 1 and 16 bytes, each holding the pad length. For example, 5
            // bytes become 16 bytes with eleven 11s, and exactly 16 bytes gain a full block of
            // sixteen 16s.
            int outBytesLen = (inBuffer.Length / blockSize + 1) * blockSize;
            byte paddingBytes = (byte)(blockSize - inBuffer.Length % blockSize);

            byte[] outPut = new byte[outBytesLen];
            Array.Copy(inBuffer, outPut, inBuffer.Length);
            for (int i = inBuffer.Length; i < outPut.Length; i++) { outPut[i] = paddingBytes; }

            return outPut;
        }

        private static byte[] removePadding(byte[] inBuffer, byte blockSize = 16)
        {
            /****** REMOVE PADDING *******/
            byte paddingBytes = inBuffer[inBuffer.Length - 1];
            // Rejects buffers that are not a whole number of blocks, or whose last byte claims
            // more padding than a block or the buffer holds.
            if (inBuffer.Length % blockSize != 0 || paddingBytes > blockSize || paddingBytes > inBuffer.Length)
            {
                throw new ArgumentException();
            }

            for (int i = inBuffer.Length - paddingBytes; i < inBuffer.Length; i++)
            {
                // Every padding byte must equal the pad length, otherwise the data is rejected.
                if (inBuffer[i] != paddingBytes)
                {
                    throw new ArgumentException();
                }
            }

            byte[] outPut = new byte[inBuffer.Length - paddingBytes];
            Array.Copy(inBuffer, outPut, outPut.Length);

            return outPut;
        }
    }
}
