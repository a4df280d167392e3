using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Evritra.Server.Honolulu.Common.Utility
{
    public static class MiscUtil
    {
        public static readonly DateTime EpochUTC = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Transform a name (typically a file path) to a valid mutex name: mutex names must not contain path separators.
        /// </summary>
        public static string TransformMutexName(string name)
        {
            return name.ToLowerInvariant().Replace('\\', '_').Replace('/', '_').Replace(':', '_');
        }

        /// <summary>
        /// Remove the trailing end-of-line characters of a command output
        /// </summary>
        public static string trimEOL(this string s)
        {
            return s?.TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Compare two dotted versions part by part, numerically where both parts are numbers.
        /// </summary>
        /// <returns>less than 0 when v1 is older than v2, 0 when equal, greater than 0 when v1 is newer</returns>
        public static int compareVersion(string v1, string v2)
        {
            if (v1 == null || v2 == null)
            {
                return v1 == null ? (v2 == null ? 0 : -1) : 1;
            }

            var p1 = v1.Trim().Split('.');
            var p2 = v2.Trim().Split('.');
            for (int i = 0; i < Math.Max(p1.Length, p2.Length); i++)
            {
                string s1 = i < p1.Length ? p1[i] : "0";
                string s2 = i < p2.Length ? p2[i] : "0";
                int r = (long.TryParse(s1, out long n1) && long.TryParse(s2, out long n2)) ? n1.CompareTo(n2)
                    : string.Compare(s1, s2, StringComparison.OrdinalIgnoreCase);
                if (r != 0)
                {
                    return r;
                }
            }
            return 0;
        }

        public static bool AreFirstThreeVersionDigitsEqual(string v1, string v2)
        {
            if (v1 == null || v2 == null)
            {
                return v1 == v2;
            }
            return compareVersion(string.Join(".", v1.Split('.').Take(3)), string.Join(".", v2.Split('.').Take(3))) == 0;
        }

        public static long GetUtcSecondsSinceEpoch()
        {
            return (long)(DateTime.UtcNow - EpochUTC).TotalSeconds;
        }

        private static string _hashFile(HashAlgorithm algorithm, string path)
        {
            using (algorithm)
            using (var stream = File.OpenRead(path))
            {
                return Convert.ToHexString(algorithm.ComputeHash(stream)).ToLowerInvariant();
            }
        }

        public static string md5file(string path) { return _hashFile(MD5.Create(), path); }

        public static string sha1file(string path) { return _hashFile(SHA1.Create(), path); }

        public static string sha256file(string path) { return _hashFile(SHA256.Create(), path); }

        /// <summary>
        /// CRC-32 of a file, as 8 hex digits of the checksum value
        /// </summary>
        public static string crc32file(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var crc = new System.IO.Hashing.Crc32();
                crc.Append(stream);
                return crc.GetCurrentHashAsUInt32().ToString("x8");
            }
        }

        /// <summary>
        /// Reverse the byte order of a CRC-32 hex string, e.g. "12345678" to "78563412"
        /// </summary>
        public static string crc32Reverse(string crc)
        {
            if (crc == null)
            {
                return null;
            }
            crc = crc.PadLeft(8, '0');
            return string.Concat(Enumerable.Range(0, crc.Length / 2).Reverse().Select(i => crc.Substring(i * 2, 2)));
        }
    }
}
