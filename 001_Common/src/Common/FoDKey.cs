/*
 * Reads binary license key files, checks and signs them off, and keeps the accepted keys in one
 * process-wide list. The constructor runs _load, which walks the file as a sequence of
 * length-prefixed, big-endian fields. Along the way it fills the key's properties, its identifiers
 * and its constraints, hashes everything before the signature into ID, and for RSA3072 keys
 * verifies that signature against a public key. ScanFodKey loads every matching file in the key
 * directory and keeps only keys whose feature type is allowed and that have not expired.
 * ImportFodKey runs the same checks, also rejects a key whose ID is already listed, copies the
 * file into the directory under a normalized name and appends the key to FodKeyList.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Evritra.Server.Honolulu.Common {

    /// <summary>
    /// A license key loaded from one file; every field is filled by the constructor, so a
    /// constructed instance has already passed parsing and any signature check.
    /// </summary>
    [Serializable]
    public class FoDKey {
        public enum ConstraintTypeEnum { ExpirationTimeAbsolute, NumberOfUnits, ExpirationTimeDelt }
        public enum LicenseStatusEnum { Active, Expired, ToBeExpired }
        public enum LicenseTypeEnum { Standard, Enterprise }
        public enum RsaLevelEnum { RSA2048 = 2048, RSA3072 = 3072 }
        public enum ShaLevelEnum { SHA1 = 1, SHA256 = 256, SHA384 = 384, SHA512 = 512 }
        public enum ValidateionTypeEnum { ShaRsa }

        /// <summary>
        /// A typed string attached to the key; type 9 is the one User looks up, and _load also adds
        /// an entry of that type built from the key title.
        /// </summary>
        [Serializable]
        public class Identifier {
            private int _type;
            public int Type { get { return _type; } }
            private string _info;
            public string Info { get { return _info; } }

            public Identifier(int myType, string myInfo) {
                _type = myType;
                _info = myInfo;
            }

            public JObject ToJson() {
                return new JObject { { "Type", Type }, { "Info", Info } };
            }
        } //end of Identifier
        /// <summary>
        /// A validity rule whose single long value means milliseconds or a unit count depending on
        /// Type; read it through the accessor that matches Type.
        /// </summary>
        [Serializable]
        public class Constraint {
            private ConstraintTypeEnum _type;
            public ConstraintTypeEnum Type { get { return _type; } }

            private long _data;
            public long Data { get { return _data; } }

            /// <summary>
            /// For ExpirationTimeAbsolute the value is milliseconds since the Unix epoch, e.g.
            /// 86400000 gives 1970-01-02 00:00 UTC; for ExpirationTimeDelt it is an offset from the
            /// current time, so each read returns a later value; NumberOfUnits throws.
            /// </summary>
            public DateTime DataDateTimeUtc {
                get {
                    if (Type == ConstraintTypeEnum.ExpirationTimeAbsolute) {
                        return (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddMilliseconds(_data);
                    }
                    else if (Type == ConstraintTypeEnum.ExpirationTimeDelt) {
                        return (DateTime.UtcNow).AddMilliseconds(_data);
                    }
                    else {
                        throw new ArgumentOutOfRangeException(String.Format("Unsupported constraint type: {0}", Type));
                    }
                }
            }
            /// <summary>
            /// Only NumberOfUnits carries a plain count; reading this on a time constraint throws.
            /// </summary>
            public long DataLongInt {
                get {
                    if (Type == ConstraintTypeEnum.NumberOfUnits) {
                        return _data;
                    }
                    else {
                        throw new ArgumentOutOfRangeException(String.Format("Unsupported constraint type: {0}", Type));
                    }
                }
            }

            public Constraint(ConstraintTypeEnum myType, long myData) {
                _type = myType;
                _data = myData;
            }

            /// <summary>
            /// Counts are written as numbers and times in the "u" format, e.g. "1970-01-02
            /// 00:00:00Z"; the call goes through the typed accessors, so it works for any of the
            /// three constraint types.
            /// </summary>
            public JObject ToJson() {
                JObject json = new JObject { { "Type", Enum.GetName(typeof(ConstraintTypeEnum), Type) } };
                if (Type == ConstraintTypeEnum.NumberOfUnits) {
                    json.Add("Data", DataLongInt);
                }
                else {
                    json.Add("Data", DataDateTimeUtc.ToString("u"));
                }
                return json;
            }
        } //end of Constraint

        /// <summary>
        /// Absolute path set once by the constructor; KeyFilePath exposes it.
        /// </summary>
        public string _filePath;

        private static object _locker = new object();
        private static List<FoDKey> _fodKeyList = null;

        /// <summary>
        /// The list is built on first access under _locker from one directory scan; every later
        /// caller gets that same list instance, which ImportFodKey appends to.
        /// </summary>
        public static List<FoDKey> FodKeyList {
            get {
                lock (_locker) {
                    if (_fodKeyList == null) {
                        _fodKeyList = new List<FoDKey>();
                        _fodKeyList.AddRange(ScanFodKey());
                    }
                    return _fodKeyList;
                }
            }
        }

        public LicenseTypeEnum LicenseType { get; set; }
        public string SystemDescription { get; set; }
        private List<Identifier> _systemIdentifiers = new List<Identifier>();
        public List<Identifier> SystemIdentifiers {
            get { return _systemIdentifiers; }
        }
        /// <summary>
        /// First identifier of type 9, or an empty string when the key title had no text after "
        /// KEY FOR ".
        /// </summary>
        public string User {
            get {
                Identifier i = _systemIdentifiers.FirstOrDefault(y => y.Type == 9);
                if (i != null) return i.Info;
                return String.Empty;
            }
        }
        public string FeatureDescription { get; set; }
        public string FeatureType { get; set; }
        private List<Constraint> _constraints = new List<Constraint>();
        public List<Constraint> Constraints {
            get { return _constraints; }
        }
        public string ValidationDescription { get; set; }
        public ValidateionTypeEnum ValidationType { get; set; }
        public ShaLevelEnum ShaLevel { get; set; }
        public RsaLevelEnum RsaLevel { get; set; }
        public int KeyIdentifier { get; set; }
        public string Signature { get; set; }

        private string _hash { get; set; }
        /// <summary>
        /// Lowercase hex hash of the signed part of the file; it stays empty if no hash was
        /// computed, and ImportFodKey compares it to detect duplicates.
        /// </summary>
        public string ID {
            get {
                if (_hash != null) return _hash;
                else return String.Empty;
            }
        }
        public string KeyFilePath {
            get {
                return _filePath;
            }
        }

        /// <summary>
        /// Parsing runs here, so any format, size or signature problem comes out of the constructor
        /// as an exception.
        /// </summary>
        public FoDKey(string keyFilePath) {
            _filePath = Path.GetFullPath(keyFilePath);
            _load();
        }

        /// <summary>
        /// Feature types accepted by IsValidFeatureType, compared against the four-hex-digit
        /// FeatureType string.
        /// </summary>
        private readonly static string[] LegalFeatureDiscriptorTypes = { "0038", "0039" };
        private readonly static string FoDKeyDirectory = Path.Combine(AppConfig.GetAppDataPath(), "FoDKey");

        /// <summary>
        /// Reads the whole file into memory and then moves one offset through it field by field, so
        /// every field depends on the lengths read before it. Multi-byte numbers are big-endian. An
        /// unknown code in any enumerated field throws InvalidLicenseKeyException.
        /// </summary>
        private void _load() {
            HashAlgorithm hashAlgor = null;
            try {
                if (!File.Exists(KeyFilePath)) {
                    throw new FileNotFoundException(String.Format("Evritra XClarity Administrator Pro license key file could not be found: {0}", KeyFilePath));
                }
                byte[] buffer = null;
                using (FileStream s = new FileStream(KeyFilePath, FileMode.Open, FileAccess.Read)) {
                    // Files over 10,000,000 bytes are refused before allocating the buffer.
                    if (s.Length > 10000000) { // < 10MB
                        throw new FileLoadException(String.Format("Evritra XClarity Administrator Pro license key file size limitation 10MB: {0}", KeyFilePath));
                    }
                    buffer = new byte[s.Length];
                    using (BinaryReader reader = new BinaryReader(s)) {
                        reader.Read(buffer, 0, buffer.Length);
                    }
                }
                int bufferOffset = 0;
                // The first two bytes hold the total signed size, e.g. 0x01 0x2C gives 300; the
                // signature is taken to end there.
                int totalSize = (buffer[bufferOffset++] << 0x08) + buffer[bufferOffset++];
                //Availability
                switch (buffer[bufferOffset]) {
                    // Byte 2 selects the license type: 0 means Standard and 1 means Enterprise.
                    case 0x00:
                        LicenseType = LicenseTypeEnum.Standard;
                        break;
                    case 0x01:
                        LicenseType = LicenseTypeEnum.Enterprise;
                        break;
                    default:
                        throw new InvalidLicenseKeyException(String.Format("Invalid License key type: {0}", buffer[bufferOffset]));
                }
                bufferOffset++;
                // The loop body runs once and always ends at the break, so it only groups the
                // parsing steps.
                while (true) {
                    int dataLen = buffer[bufferOffset];
                    // Length-prefixed title: one length byte followed by that many bytes in the
                    // platform default encoding, with NUL characters stripped.
                    string data = (Encoding.Default.GetString(buffer, bufferOffset + 0x01, dataLen)).Replace("\0", string.Empty);
                    string keywords = " KEY FOR ";
                    int split = data.LastIndexOf(keywords);
                    Identifier user = null;
                    // split > 0 means a " KEY FOR " that is not at the very start; the text after
                    // it becomes a type 9 identifier, and an empty remainder adds nothing.
                    if (split > 0) {
                        string userString = data.Substring(split + keywords.Length);
                        if (!String.IsNullOrEmpty(userString)) user = new Identifier(9, userString);
                    }
                    bufferOffset += 0x01 + dataLen;
                    //number of keys
                    int nKey = (buffer[bufferOffset] << 0x08) + buffer[bufferOffset + 0x01];
                    // The two-byte key count is read but not used; only the offset moves past it.
                    bufferOffset += 0x02;
                    //Descriptor Description
                    bufferOffset++;
                    // Skips one byte, then reads another one-byte length-prefixed string as
                    // SystemDescription.
                    dataLen = buffer[bufferOffset];
                    SystemDescription = (Encoding.Default.GetString(buffer, bufferOffset + 0x01, dataLen)).Replace("\0", string.Empty);
                    bufferOffset += 0x01 + dataLen;
                    //Identifier Data
                    int numIdentifier = (buffer[bufferOffset] << 0x18) + (buffer[bufferOffset + 0x01] << 0x10) + (buffer[bufferOffset + 0x02] << 0x08) + (buffer[bufferOffset + 0x03] << 0x00);
                    // A four-byte count gives how many identifier records follow.
                    bufferOffset += 0x04;
                    for (int i = 0; i < numIdentifier; i++) {
                        int IdentifierLen = (buffer[bufferOffset] << 0x08) + buffer[bufferOffset + 0x01];
                        bufferOffset += 0x02;
                        bufferOffset++;
                        int identifierType = buffer[bufferOffset];
                        bufferOffset++;
                        // IdentifierLen counts the two length bytes, one skipped byte and the type
                        // byte, so the value takes IdentifierLen - 4 bytes; e.g. 12 gives 8 value
                        // bytes.
                        string value = (Encoding.Default.GetString(buffer, bufferOffset, IdentifierLen - 0x04)).Replace("\0", string.Empty);
                        bufferOffset += IdentifierLen - 0x04;
                        _systemIdentifiers.Add(new Identifier(identifierType, value));
                    }
                    // The title-derived user goes after the file's own identifiers, so a type 9
                    // identifier in the file takes precedence in User.
                    if (user != null) _systemIdentifiers.Add(user);
                    //Feature Discriptor
                    bufferOffset += 0x02;
                    // After two skipped bytes, the next two bytes become an uppercase hex string,
                    // e.g. 0x12 0xAB gives "12AB".
                    FeatureType = (BitConverter.ToString(buffer, bufferOffset, 2)).Replace("-", string.Empty);
                    bufferOffset += 0x02;
                    bufferOffset += 0x02;
                    // After two more skipped bytes, a two-byte length introduces
                    // FeatureDescription.
                    dataLen = (buffer[bufferOffset] << 0x08) + buffer[bufferOffset + 0x01];
                    FeatureDescription = (Encoding.Default.GetString(buffer, bufferOffset + 0x02, dataLen)).Replace("\0", string.Empty);
                    bufferOffset += 0x02 + dataLen;
                    //Validity Condition
                    int nConstrains = (buffer[bufferOffset] << 0x18) + (buffer[bufferOffset + 0x01] << 0x10) + (buffer[bufferOffset + 0x02] << 0x08) + (buffer[bufferOffset + 0x03] << 0x00);
                    // A four-byte constraint count follows; each record starts with a two-byte
                    // length that covers the whole record, including that length itself.
                    bufferOffset += 0x04;
                    for (int i = 0; i < nConstrains; i++) {
                        // The record start is saved so the offset can be reset afterwards,
                        // whatever the record's inner layout.
                        int offsetConstrain = bufferOffset;
                        int constrainLen = (buffer[bufferOffset] << 0x08) + buffer[bufferOffset + 0x01];
                        bufferOffset += 0x02;
                        int constrainType = buffer[bufferOffset];
                        bufferOffset++;
                        dataLen = buffer[bufferOffset];
                        string constrainDescriptor = (Encoding.Default.GetString(buffer, bufferOffset + 0x01, dataLen)).Replace("\0", string.Empty);
                        bufferOffset += 0x01 + dataLen;
                        switch (constrainType) {
                            case 0x00:
                                // Type 0 has two extra bytes before its value. Whatever remains of
                                // the record is read as the value: e.g. length 16 with a 4-byte
                                // descriptor uses 2+1+1+4+2 = 10 bytes, leaving 6 bytes for the
                                // time.
                                bufferOffset += 0x02;
                                _constraints.Add(new Constraint(ConstraintTypeEnum.ExpirationTimeAbsolute, readLongBE(buffer, bufferOffset, constrainLen - (bufferOffset - offsetConstrain))));
                                break;
                            case 0x01:
                                // Type 1 has no padding, so with the same 16/4 example 8 bytes are
                                // read as the count.
                                _constraints.Add(new Constraint(ConstraintTypeEnum.NumberOfUnits, readLongBE(buffer, bufferOffset, constrainLen - (bufferOffset - offsetConstrain))));
                                break;
                            default:
                                throw new InvalidLicenseKeyException(String.Format("Invalid License Constraint type: {0}", constrainType));
                        }
                        // Jumping to the record end keeps the next record aligned even when the
                        // record has bytes the parser does not read.
                        bufferOffset = offsetConstrain + constrainLen;
                    }
                    //Validation Descriptor
                    bufferOffset++;
                    // Skips two bytes; the validation type byte must be 0, which is the only
                    // supported value.
                    bufferOffset++;
                    if (buffer[bufferOffset] == 0x00) {
                        ValidationType = ValidateionTypeEnum.ShaRsa;
                    }
                    else {
                        throw new InvalidLicenseKeyException(String.Format("Invalid License key validation descriptor type: {0}", buffer[bufferOffset]));
                    }
                    bufferOffset++;
                    dataLen = buffer[bufferOffset];
                    ValidationDescription = (Encoding.Default.GetString(buffer, bufferOffset + 0x01, dataLen)).Replace("\0", string.Empty);
                    bufferOffset += 0x01 + dataLen;
                    // A two-byte code chooses the hash: 0 to 3 map to SHA1, SHA256, SHA384 and
                    // SHA512. hashAlgorName is kept for the signature check.
                    int shaLevel = (buffer[bufferOffset] << 0x08) + buffer[bufferOffset + 0x01];
                    HashAlgorithmName hashAlgorName;
                    switch (shaLevel) {
                        case 0x00:
                            ShaLevel = ShaLevelEnum.SHA1;
                            hashAlgorName = HashAlgorithmName.SHA1;
                            hashAlgor = SHA1.Create();
                            break;
                        case 0x01:
                            ShaLevel = ShaLevelEnum.SHA256;
                            hashAlgorName = HashAlgorithmName.SHA256;
                            hashAlgor = SHA256.Create();
                            break;
                        case 0x02:
                            ShaLevel = ShaLevelEnum.SHA384;
                            hashAlgorName = HashAlgorithmName.SHA384;
                            hashAlgor = SHA384.Create();
                            break;
                        case 0x03:
                            ShaLevel = ShaLevelEnum.SHA512;
                            hashAlgorName = HashAlgorithmName.SHA512;
                            hashAlgor = SHA512.Create();
                            break;
                        default:
                            throw new InvalidLicenseKeyException(String.Format("Invalid License SHA level: {0}", shaLevel));
                    }
                    bufferOffset += 0x02;
                    // A two-byte code chooses the RSA size: 0 means 2048 and 1 means 3072.
                    int rsaLevel = (buffer[bufferOffset] << 0x08) + buffer[bufferOffset + 0x01];
                    switch (rsaLevel) {
                        case 0x00:
                            RsaLevel = RsaLevelEnum.RSA2048;
                            break;
                        case 0x01:
                            RsaLevel = RsaLevelEnum.RSA3072;
                            break;
                        default:
                            throw new InvalidLicenseKeyException(String.Format("Invalid License RSA level: {0}", rsaLevel));
                    }
                    bufferOffset += 0x02;
                    // Four-byte big-endian key identifier; after it, dataOffset marks where the
                    // signed data ends.
                    KeyIdentifier = (buffer[bufferOffset] << 0x18) + (buffer[bufferOffset + 0x01] << 0x10) + (buffer[bufferOffset + 0x02] << 0x08) + (buffer[bufferOffset + 0x03] << 0x00);
                    bufferOffset += 0x04;
                    int dataOffset = bufferOffset;
                    if (hashAlgor != null) {
                        // The hash covers bytes 0 to dataOffset, the same range the signature
                        // check uses.
                        _hash = BitConverter.ToString(hashAlgor.ComputeHash(buffer, 0, dataOffset)).Replace("-", string.Empty).ToLower();
                    }
                    // The signature is the bytes from dataOffset up to totalSize, stored as
                    // uppercase hex.
                    Signature = (BitConverter.ToString(buffer, dataOffset, totalSize - dataOffset)).Replace("-", string.Empty);
                    if (RsaLevel == RsaLevelEnum.RSA3072) {
                        //the signature is verified only for 3072 bit keys.
                        FoDPublicKey pk = FoDPublicKey.Find(3072);
                        if (pk == null) {
                            throw new SystemException(String.Format("Error locating public key forRSA level: {0}", shaLevel));
                        }
                        // A public key is built from the exponent and modulus of the 3072-bit
                        // entry found by FoDPublicKey.Find; if none is found, loading throws.
                        RSAParameters rsaKeyInfo = new RSAParameters {
                            Exponent = pk.Exponent,
                            Modulus = pk.Modulus
                        };
                        using (RSA RSA = RSA.Create()) {
                            RSA.ImportParameters(rsaKeyInfo);
                            byte[] signatureBytes = new byte[totalSize - dataOffset];
                            Buffer.BlockCopy(buffer, dataOffset, signatureBytes, 0, signatureBytes.Length);
                            // PKCS#1 verification uses the hash algorithm chosen by the SHA level
                            // over the same prefix that was hashed into ID.
                            if (!RSA.VerifyData(buffer, 0, dataOffset, signatureBytes, hashAlgorName, RSASignaturePadding.Pkcs1)) {
                                throw new InvalidLicenseKeyException("Error verifying signature.");
                            }
                        }
                    }
                    break;
                }
            }
            finally {
                // The hash object is disposed on both success and failure.
                if (hashAlgor != null) hashAlgor.Dispose();
            }
        }

        /// <summary>
        /// When several absolute expirations exist, the last one in the list decides. With none,
        /// the comparison is against DateTime.MaxValue, so the key never expires; a count
        /// constraint has no effect here.
        /// </summary>
        public bool IsExpired() {
            DateTime? expTime = null;
            foreach (Constraint c in Constraints) {
                if (c.Type == ConstraintTypeEnum.ExpirationTimeAbsolute) {
                    expTime = c.DataDateTimeUtc;
                }
            }
            if (DateTime.Compare(DateTime.UtcNow, expTime ?? DateTime.MaxValue) > 0) {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// A null FeatureType returns false; the comparison ignores case.
        /// </summary>
        public bool IsValidFeatureType() {
            if (FeatureType == null) return false;
            if (LegalFeatureDiscriptorTypes.Contains(FeatureType, StringComparer.OrdinalIgnoreCase)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns the key into JSON: the file name only (no directory), enum fields as their names,
        /// and identifiers and constraints through their own ToJson.
        /// </summary>
        public JObject ToJson() {
            return new JObject {
                { "KeyFile", Path.GetFileName(KeyFilePath) },
                { "ID", ID },
                { "User", User },
                { "LicenseType", Enum.GetName(typeof(LicenseTypeEnum), LicenseType) },
                { "SystemDescription", SystemDescription },
                { "Identifiers", new JArray(SystemIdentifiers.Select(x=>x.ToJson())) },
                { "FeatureDescription", FeatureDescription },
                { "FeatureType", FeatureType },
                { "Constraints", new JArray(Constraints.Select(x=>x.ToJson())) },
                { "ValidationDescription", ValidationDescription },
                { "ValidationType", Enum.GetName(typeof(ValidateionTypeEnum), ValidationType) },
                { "ShaLevel", Enum.GetName(typeof(ShaLevelEnum), ShaLevel) },
                { "RsaLevel", Enum.GetName(typeof(RsaLevelEnum), RsaLevel) },
                { "KeyIdentifier", KeyIdentifier },
                { "Signature", Signature }, //may be big.
            };
        }

        /// <summary>
        /// Builds a big-endian number from count bytes, e.g. 0x01 0x02 0x03 gives 66051. count 0
        /// returns 0, but index must still fall inside the buffer.
        /// </summary>
        private static long readLongBE(byte[] buffer, int index, int count) {
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (index < 0 || index >= buffer.Length || count < 0 || count > buffer.Length - index)
                throw new ArgumentOutOfRangeException("index or count");
            long result = 0;
            for (int i = 0; i < count; i++)
                result = (result << 8) + buffer[index + i];
            return result;
        }

        /// <summary>
        /// Returns an empty array if the directory is missing. Only top-level files matching the
        /// pattern are tried, and a file that fails to load, has a disallowed feature type or has
        /// expired is written to standard error and skipped.
        /// </summary>
        public static FoDKey[] ScanFodKey() {
            List<FoDKey> rlist = new List<FoDKey>();
            if (!Directory.Exists(FoDKeyDirectory)) {
                return rlist.ToArray<FoDKey>();
            }
            var fileNames = Directory.EnumerateFiles(FoDKeyDirectory, @"taldera_fod_*.key", SearchOption.TopDirectoryOnly);
            List<string> errors = new List<string>();
            foreach (var file in fileNames) {
                try {
                    FoDKey key = new FoDKey(file);
                    if (key == null || !key.IsValidFeatureType()) {
                        throw new InvalidLicenseKeyException(String.Format("Invalid feature descriptor type: {0}", key.FeatureType));
                    }
                    if (key.IsExpired()) {
                        throw new InvalidLicenseKeyException("Expired license");
                    }
                    rlist.Add(key);
                }
                catch (Exception e) {
                    Console.Error.WriteLine(e.Message);
                    errors.Add(e.Message);
                }
            }
            return rlist.ToArray<FoDKey>();
        }

        /// <summary>
        /// fileName, when given, only sets the stored name; the key is always read from filePath.
        /// </summary>
        public static FoDKey ImportFodKey(String filePath, String fileName = null) {
            if (!File.Exists(filePath)) {
                throw new InvalidLicenseKeyException("License key file does not exist");
            }
            FoDKey key = new FoDKey(filePath);
            if (key == null || !key.IsValidFeatureType()) {
                throw new InvalidLicenseKeyException(String.Format("Invalid feature descriptor type: {0} in license key", key.FeatureType));
            }
            if (key.IsExpired()) {
                throw new InvalidLicenseKeyException("Expired license key");
            }
            // FodKeyList is evaluated before the copy, so its first scan cannot already include
            // the new file, and the Add at the end does not list it twice.
            if (FodKeyList.Any(x => x.ID.Equals(key.ID, StringComparison.OrdinalIgnoreCase))) {
                throw new InvalidLicenseKeyException("Duplicate license key");
            }

            // The key directory is created on first import if it does not exist.
            DirectoryInfo d = new DirectoryInfo(FoDKeyDirectory);
            if (!d.Exists) {
                d.Create();
            }
            if (String.IsNullOrEmpty(fileName)) {
                fileName = Path.GetFileName(filePath);
            }
            String nameNoSuffix = Path.GetFileNameWithoutExtension(fileName);
            String suffix = Path.GetExtension(fileName);
            // A name without the required prefix is replaced with prefix + FeatureType + "_" +
            // User, and any suffix other than ".key" becomes ".key".
            if (!nameNoSuffix.StartsWith("taldera_fod_", StringComparison.OrdinalIgnoreCase)) {
                nameNoSuffix = "taldera_fod_" + key.FeatureType + "_" + key.User;
            }
            if (!suffix.Equals(".key", StringComparison.OrdinalIgnoreCase)) {
                suffix = ".key";
            }
            // Finds the first free name: "name.key", then "name(2).key", "name(3).key" and so on.
            for (int counter = 1; true; counter++) {
                if (counter == 1) {
                    fileName = nameNoSuffix + suffix;
                }
                else {
                    fileName = nameNoSuffix + String.Format("({0})",counter) + suffix;
                }
                if (!File.Exists(Path.Combine(FoDKeyDirectory, fileName))) {
                    break;
                }
            }
            File.Copy(filePath, Path.Combine(FoDKeyDirectory, fileName), true);
            FodKeyList.Add(key);
            return key;
        }
    }

    /// <summary>
    /// Raised for any rejected key: bad format codes, a failed signature, a disallowed feature
    /// type, expiry or a duplicate ID.
    /// </summary>
    [Serializable]
    public class InvalidLicenseKeyException : Exception {
        public InvalidLicenseKeyException(string message) : base(message) { }
    }
}
