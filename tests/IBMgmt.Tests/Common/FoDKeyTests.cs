/*
 * Builds licence key files byte by byte in the layout FoDKey parses, writes four refused variants
 * to disk, and checks both what FoDKey reads from a key and how import and the folder scan refuse
 * each one. _key assembles one big-endian record: a size prefix, the licence type, the user
 * string, a system description and identifier, a feature descriptor, one expiry constraint, and a
 * signature block of random bytes. _refusedKeys derives the four variants from that record. The
 * first test parses the expired key field by field and then imports all four keys. The second test
 * places the keys in the app data FoDKey folder, scans it, and captures the error output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Evritra.Server.Honolulu.Common;
using Xunit;

namespace IBMgmt.Tests.Common
{
    /// <summary>
    /// Licence keys in the key file layout FoDKey reads. Every key written here must be refused: all of them carry an
    /// expiry date in the past, and the signed (RSA-3072) ones a signature that no key of the vendor made.
    /// </summary>
    public class FoDKeyTests
    {
        /// <summary>
        /// The constraint stores this instant as milliseconds since the Unix epoch. Because it lies
        /// in the past, every generated key is expired, and the first test compares the parsed
        /// constraint back to this value.
        /// </summary>
        private static readonly DateTime Expiry = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Numbers go out high byte first: u16 writes two bytes, u32 writes two u16 halves, and
        /// str8 writes a one-byte length followed by ASCII text, so strings must stay under 256
        /// characters. featureType is a hex string turned into raw bytes. rsa3072 switches both the
        /// RSA level field and the signature length (384 bytes instead of 256).
        /// </summary>
        private static byte[] _key(string featureType = "0038", bool rsa3072 = false)
        {
            // The first two bytes hold the record size, which is known only after every field is
            // appended, so they start as zero and are patched at the end. The third byte is read
            // back as the Enterprise licence type.
            var b = new List<byte> { 0, 0, 0x01 };  // total size (set below), Enterprise
            void u16(int v) { b.Add((byte)(v >> 8)); b.Add((byte)v); }
            void u32(int v) { u16(v >> 16); u16(v & 0xffff); }
            void str8(string s) { b.Add((byte)s.Length); b.AddRange(Encoding.ASCII.GetBytes(s)); }
            str8("XClarity Integrator Pro KEY FOR Test User");
            u16(1); b.Add(0); str8("Evritra ThinkSystem SR650");
            // The identifier length 4 + 10 counts its own two-byte field, the two single bytes
            // after it, and the ten ASCII characters of the identifier.
            u32(1); u16(4 + 10); b.Add(0); b.Add(1); b.AddRange(Encoding.ASCII.GetBytes("7X05J30001"));
            u16(0); b.AddRange(Convert.FromHexString(featureType)); u16(0); u16(5); b.AddRange(Encoding.ASCII.GetBytes("LXCIP"));
            // The length 2 + 1 + 1 + 6 + 2 + 8 = 20 covers the length field, a zero byte, the str8
            // length byte, the six letters of "Expiry", a zero u16 and the eight-byte timestamp.
            u32(1); u16(2 + 1 + 1 + 6 + 2 + 8); b.Add(0); str8("Expiry"); u16(0);
            // BitConverter yields host byte order, little-endian on common platforms; reversing it
            // gives the big-endian order used by every other field.
            b.AddRange(BitConverter.GetBytes((long)(Expiry - DateTime.UnixEpoch).TotalMilliseconds).Reverse());
            // These values are read back as SHA256, RSA2048 (or the 3072-bit level when rsa3072 is
            // set) and key identifier 7.
            u16(0); b.Add(0); str8("SHA256withRSA"); u16(1); u16(rsa3072 ? 1 : 0); u32(7);
            b.AddRange(RandomNumberGenerator.GetBytes(rsa3072 ? 384 : 256));
            // Only 16 bits of the count fit in the size field, so a key longer than 65535 bytes
            // would wrap.
            b[0] = (byte)(b.Count >> 8);
            b[1] = (byte)b.Count;
            return b.ToArray();
        }

        private static string _write(string dir, string name, byte[] key)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, key);
            return path;
        }

        /// <summary>expired, of another feature, truncated, badly signed</summary>
        private static string[] _refusedKeys(string dir, string prefix)
        {
            // Tests index this array: 0 is expired, 1 has feature type 0040, 2 keeps only the
            // first 60 bytes, which ends inside the system description string, and 3 carries a
            // random 3072-bit signature.
            return new[]
            {
                _write(dir, prefix + "expired.key", _key()),
                _write(dir, prefix + "feature.key", _key("0040")),
                _write(dir, prefix + "truncated.key", _key().Take(60).ToArray()),
                _write(dir, prefix + "signature.key", _key(rsa3072: true)),
            };
        }

        [Fact]
        public void L20_ReadsAKeyAndRefusesItOnImport()
        {
            string dir = Packages.NewDir();
            var keys = _refusedKeys(dir, "");

            // Constructing a FoDKey parses without validating, so even the expired key loads and
            // exposes all its fields.
            var key = new FoDKey(keys[0]);

            Assert.Equal(FoDKey.LicenseTypeEnum.Enterprise, key.LicenseType);
            // User holds only the trailing name, although the whole first string was written.
            Assert.Equal(("Test User", "Evritra ThinkSystem SR650", "LXCIP"), (key.User, key.SystemDescription, key.FeatureDescription));
            Assert.Equal("7X05J30001", key.SystemIdentifiers[0].Info);
            Assert.Equal(("0038", FoDKey.ShaLevelEnum.SHA256, FoDKey.RsaLevelEnum.RSA2048, 7), (key.FeatureType, key.ShaLevel, key.RsaLevel, key.KeyIdentifier));
            Assert.Equal(Expiry, key.Constraints.Single().DataDateTimeUtc);
            Assert.True(key.IsValidFeatureType());
            Assert.True(key.IsExpired());
            Assert.Equal(64, key.ID.Length);

            // Import refuses the keys in the order of its checks, each with its own message. The
            // truncated key only has to throw some SystemException.
            Assert.Equal("Expired license key", Assert.Throws<InvalidLicenseKeyException>(() => FoDKey.ImportFodKey(keys[0])).Message);
            Assert.Equal("Invalid feature descriptor type: 0040 in license key", Assert.Throws<InvalidLicenseKeyException>(() => FoDKey.ImportFodKey(keys[1])).Message);
            Assert.ThrowsAny<SystemException>(() => FoDKey.ImportFodKey(keys[2]));
            // the signature check refuses it, or the placeholder public key does (its modulus is not the vendor's)
            var badSignature = Record.Exception(() => FoDKey.ImportFodKey(keys[3]));
            Assert.True(badSignature is InvalidLicenseKeyException || badSignature is CryptographicException, badSignature?.ToString());
            Assert.Equal("License key file does not exist", Assert.Throws<InvalidLicenseKeyException>(() => FoDKey.ImportFodKey(Path.Combine(dir, "none.key"))).Message);
            // Refused imports must leave nothing under this folder in the shared FodKeyList.
            Assert.DoesNotContain(FoDKey.FodKeyList, x => x.KeyFilePath.StartsWith(dir));
        }

        [Fact]
        public void L20_ScanSkipsRefusedKeys()
        {
            // ScanFodKey reads the FoDKey folder under the app data path, so the keys go there. A
            // unique prefix tells them apart from any other key files in that folder.
            string fodDir = Directory.CreateDirectory(Path.Combine(AppConfig.GetAppDataPath(), "FoDKey")).FullName;
            string prefix = $"taldera_fod_{Guid.NewGuid():N}_";
            var keys = _refusedKeys(fodDir, prefix);
            var errors = new StringWriter();
            // The finally block restores the real error writer and deletes the keys even when the
            // assertion fails, so later scans do not see them.
            var stderr = Console.Error;
            Console.SetError(errors);
            try
            {
                var scanned = FoDKey.ScanFodKey();

                Assert.DoesNotContain(scanned, x => Path.GetFileName(x.KeyFilePath).StartsWith(prefix));
            }
            finally
            {
                Console.SetError(stderr);
                Array.ForEach(keys, File.Delete);
            }
            // each refused key is reported on the error output
            Assert.Contains("Expired license", errors.ToString());
            Assert.Contains("Invalid feature descriptor type: 0040", errors.ToString());
            // Four is a lower bound on the reported lines, since a report may span lines.
            Assert.True(errors.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length >= 4);
        }
    }
}
