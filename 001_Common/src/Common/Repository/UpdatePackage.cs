/*
 * Models one update package read from a metadata file on disk, in one of two layouts chosen by the
 * file suffix: an XML metafile, or a JSON index that either has its own inventory and signature
 * JSON beside it or lists micro-update packages in a 'micro' subfolder. ParseFromFile checks the
 * name, builds the package, calls reload and caches packages that live in the repository folder.
 * reload parses the metafile again only when its write time changes, and fills the inherited
 * descriptive properties, the machine-type/OS/architecture rows and the prerequisite lists. It
 * ends with refreshPayloadFilesStatus, which matches the tracked file list against the disk,
 * verifies payload hashes and quarantines files that fail. Micro-updates point back through
 * Parent, which lends them Version and takes their latest date and first category, and the nested
 * option classes translate numeric metadata codes into display strings and back.
 */
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace Evritra.Server.Honolulu.Common.Repository
{
    /// <summary>
    /// Derives from SystemUpdate for the shared descriptive properties such as Component, Type,
    /// Category and the release date, and implements IJsonifiable through ToJSON. The path
    /// constructor is private, so outside derived types instances come only from ParseFromFile or
    /// from the JSON loader when it builds micro-updates.
    /// </summary>
    [Serializable]
    public class UpdatePackage : SystemUpdate, IJsonifiable
    {
        /// <summary>
        /// Update package file's type
        /// </summary>
        private UpdatePackageFlavor _flavor = UpdatePackageFlavor.Unknown;
        /// <summary>
        /// Set once by the path constructor from the metafile suffix and not assigned anywhere else
        /// in this class. Every load, save and file-refresh method branches on it: Legacy means the
        /// XML layout, and any other accepted value means the JSON index layout.
        /// </summary>
        public UpdatePackageFlavor Flavor
        {
            get
            {
                return _flavor;
            }
        }

        /// <summary>
        /// Becomes true once reload has run without throwing. The MicroUpdates getter uses it to
        /// load any micro-update that has not been read yet, and nothing in this class sets it back
        /// to false.
        /// </summary>
        private bool _bLoaded;
        /// <summary>
        /// metafile path
        /// </summary>
        private string _metaFilePath;
        /// <summary>
        /// Full path given to the constructor. MetaFileName and UpdateDirPath are derived from it,
        /// so every companion file (payload, inventory, signature, history, readme and the micro
        /// folder) is resolved relative to the folder of this file.
        /// </summary>
        public string MetaFilePath
        {
            get
            {
                return _metaFilePath;
            }
        }
        /// <summary>
        /// metafile name
        /// </summary>
        public string MetaFileName
        {
            get
            {
                return Path.GetFileName(_metaFilePath);
            }
        }

        /// <summary>
        /// Update package paths
        /// </summary>
        public string UpdateDirPath
        {
            get
            {
                return Path.GetDirectoryName(_metaFilePath);
            }
        }

        /// <summary>
        /// Last time signature of metafile for changes detection
        /// </summary>
        private DateTime _metaFileSignature = MiscUtil.EpochUTC;

        /// <summary>
        /// metafile checksum
        /// </summary>
        private string _metaChecksum = string.Empty;
        /// <summary>
        /// Hash text from MiscUtil.sha1file, recomputed by reload each time the metafile's write
        /// time changes or a forced reload runs; it stays empty until the first load.
        /// </summary>
        public string MetaChecksum
        {
            get
            {
                return _metaChecksum;
            }
        }

        private string _fixId;
        /// <summary>
        /// Lower-cased identifier taken from the metafile name by the constructor. For example
        /// 'ABC_Index.json' gives 'abc'. It names the companion files
        /// '&lt;fixId&gt;_inventory.json', '&lt;fixId&gt;_signature.json' and the readme
        /// '&lt;fixId&gt;.txt', and IsValid tests ignored-fix prefixes against it.
        /// </summary>
        public string FixId
        {
            get
            {
                return _fixId;
            }
            protected set
            {
                _fixId = value;
            }
        }

        /// <summary>
        /// array of micro-update drum packages
        /// </summary>
        private List<UpdatePackage> _microUpdates = new List<UpdatePackage>();
        /// <summary>
        /// Returns the live list, not a copy, after loading every entry whose _bLoaded flag is
        /// still false. reload throws when a metafile is missing, so this getter can throw too. The
        /// list is empty for XML packages and for JSON packages that have their own inventory file.
        /// </summary>
        public List<UpdatePackage> MicroUpdates
        {
            get
            {
                _microUpdates.ForEach(x => {
                    if (!x._bLoaded)
                    {
                        x.reload();
                    }
                });

                return _microUpdates;
            }
        }

        /// <summary>
        /// The parent which combine more than one update package into one package
        /// For Labrador-UpdatePackage like implementation
        /// </summary>
        public UpdatePackage Parent { get; set; }

        /// <summary>
        /// The info acquired from labrador updatepackage
        /// </summary>
        public LabradorModel LabradorModel { get; private set; }

        /// <summary>
        /// Falls back to the parent's Version when this package's own value is null or empty, so a
        /// micro-update whose index has no version reports its composite's version. The fallback
        /// goes through the parent's getter, so a longer Parent chain is followed as far as needed.
        /// </summary>
        public override string Version
        {
            get
            {
                if (string.IsNullOrEmpty(base.Version) && this.Parent != null)
                {
                    return this.Parent.Version;
                }
                else
                {
                    return base.Version;
                }
            }

            set
            {
                base.Version = value;
            }
        }

        public override string Build
        {
            get
            {
                if (string.IsNullOrEmpty(base.Version) && this.Parent != null)
                {
                    return this.Parent.Build;
                }
                else
                {
                    return base.Build;
                }
            }

            set
            {
                base.Build = value;
            }
        }

        /// <summary>
        /// Tries the CIM datetime format first and falls back to an invariant-culture parse; either
        /// way the result ends up with a Utc kind. A null or empty string returns at once and
        /// leaves the current date as it is.
        /// </summary>
        public override void setDateTime(string datetimeStr)
        {
            if (string.IsNullOrEmpty(datetimeStr))
            {
                return;
            }

            DateTime utcTime = MiscUtil.EpochUTC;
            try
            {
                /// [20160920111852.000000-240] 'UTC:2016/9/20 15:18:52, CIM format:yyyyMMddHHmmss.SSSSSSsUtc
                utcTime = ManagementDateTimeConverter.ToDateTime(datetimeStr);
                // Whatever kind the converter returns, this switch ends with a Utc-kinded value.
                // Local values are converted to UTC. Unspecified values go through
                // ConvertTimeFromUtc with the UTC zone, which keeps the clock reading and only
                // changes the kind.
                switch (utcTime.Kind)
                {
                    case DateTimeKind.Utc:
                        break;
                    case DateTimeKind.Local:
                        utcTime = DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(utcTime, TimeZoneInfo.Utc), DateTimeKind.Utc);
                        break;
                    default:
                        utcTime = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(utcTime, TimeZoneInfo.Utc), DateTimeKind.Utc);
                        break;
                }
            }
            catch (Exception)
            {
                // also try analysis for ISO format
                try
                {
                    // AdjustToUniversal converts text that carries an offset or a zone marker to
                    // UTC. Text with neither is kept as parsed, and SpecifyKind then labels it
                    // Utc.
                    utcTime = DateTime.SpecifyKind(
                        DateTime.Parse(datetimeStr, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
                        DateTimeKind.Utc
                    );
                }
                catch (Exception e)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn("setDateTime(\"{0}\") failed in both CIM and ISO format, raises exception, {1}",
                        datetimeStr, e.Message);
                }
            }

            // This assignment also runs after both parses failed, so an unreadable string resets
            // the date to the epoch value set at the start of the method instead of keeping the
            // old date.
            _dateTimeUtc = utcTime;
            // Raises the parent's date when this one is later. A composite package therefore ends
            // up with the newest of its own date and the dates of its micro-updates, which are
            // loaded after the composite has read its own index date.
            if (this.Parent != null && _dateTimeUtc.CompareTo(Parent.DateTimeUtc) > 0) {
                Parent._dateTimeUtc = _dateTimeUtc;
            }
        }

        /// <summary>
        /// Set to SeverityOptions text by the XML loader; neither JSON loader in this class assigns
        /// it.
        /// </summary>
        public string Severity { get; set; }

        /// <summary>
        /// For XML packages this holds a RebootOptions string. For JSON packages it holds the raw
        /// ActivationMethod text from the inventory. IsRebootRequired interprets either form.
        /// </summary>
        public string RebootRequired { get; set; }

        /// <summary>
        /// Indicate if reboot is required or not
        /// </summary>
        public bool IsRebootRequired
        {
            get
            {
                // A package with micro-updates needs a reboot when any of them does, checked
                // recursively, and its own RebootRequired text is then ignored. A leaf uses
                // RebootOptions.RebootRequired, so any non-empty text other than 'No Reboot' or
                // 'Automatic' counts; for example 'Y' gives true.
                if (MicroUpdates.Count == 0)
                {
                    return RebootOptions.RebootRequired(RebootRequired);
                }

                return MicroUpdates.Any(x => x.IsRebootRequired);
            }
        }

        /// <summary>
        /// Payload file name only. For JSON packages the folder part goes to PayloadRelativePath.
        /// refreshPayloadFilesStatus resolves the name against UpdateDirPath, and an empty value
        /// means no payload entry is tracked.
        /// </summary>
        public string Payload { get; set; }

        /// <summary>
        /// Payload file size in KBytes
        /// </summary>
        private ulong _payloadSize;
        /// <summary>
        /// Size in KB. When micro-updates exist the stored value is ignored and the children's
        /// sizes are summed through long, recursively; for example children of 10 and 25 give 35.
        /// Otherwise the value set by the loader is returned.
        /// </summary>
        public ulong PayloadSize
        {
            get
            {
                return (_microUpdates == null || _microUpdates.Count == 0) ?
                    _payloadSize :
                    (ulong)_microUpdates.Sum(x => (long)x.PayloadSize);
            }
            set
            {
                _payloadSize = value;
            }
        }

        /// <summary>
        /// Algorithm and expected value used by refreshPayloadFilesStatus to verify the payload of
        /// an XML package. The XML loader fills them from crcType and crc, and the inventory loader
        /// sets SHA256 with the hash from the matching signature entry.
        /// </summary>
        private UpdateFileChecksumAlgorithm _checksumAlgorithm;

        /// <summary>
        /// Stays null when the metadata gives no checksum; UpdateFile.addFile then accepts the
        /// payload without verifying it.
        /// </summary>
        private string _payloadChecksum;

        /// <summary>
        /// Payload file's relative path under package directory
        /// </summary>
        public string PayloadRelativePath { get; set; }

        /// <summary>
        /// Each read scans the disk again through UpdateFilesFound. A composite package reports
        /// true only when every micro-update has its payload; a leaf needs a tracked Payload entry,
        /// which exists only after that file passed verification.
        /// </summary>
        public bool PayloadExist
        {
            get
            {
                if (_microUpdates == null || _microUpdates.Count == 0)
                {
                    UpdateFile[] files = UpdateFilesFound;
                    return files != null && files.Any(x => x.FileType == UpdateFileType.Payload);
                }

                return _microUpdates.All(x => x.PayloadExist);
            }
        }

        /// <summary>
        /// File name relative to UpdateDirPath, taken from the XML revisionHistoryFile property or
        /// from the first ChangeHistory entry of a JSON index.
        /// </summary>
        public string RevisionHistoryFile { get; set; }

        /// <summary>
        /// Upper-cased machine types without duplicates. The list is cleared and refilled on every
        /// load and extended by AddExtraMTs; the ApplicableMTs getter hands out a copy.
        /// </summary>
        private List<string> _applicableMTs = new List<string>();
        public string[] ApplicableMTs
        {
            get
            {
                return _applicableMTs.ToArray();
            }
        }

        /// <summary>
        /// Upper-cases before the duplicate test, so '7y46' and '7Y46' end up as a single '7Y46'
        /// entry.
        /// </summary>
        public void AddApplicableMT(string mt)
        {
            mt = transformMT(mt);
            if (!_applicableMTs.Contains(mt))
            {
                _applicableMTs.Add(mt);
            }
        }

        /// <summary>
        /// Mapping Tuple is: <Mt, Os, Architecture>
        /// MT is required item;
        /// so non-null Os implies non-null Architecture; any of them could be empty for no-limit
        /// </summary>
        private List<Tuple<string, string, string>> _mtOsArch = new List<Tuple<string, string, string>>();
        /// <summary>
        /// expose the mtOsArch mapping
        /// </summary>
        public Tuple<string, string, string>[] MtOsArch
        {
            // Returns a snapshot array, so callers cannot change the mapping through it; use
            // addMtOsEntry or AddExtraMTs to change it.
            get
            {
                return _mtOsArch.ToArray();
            }
        }

        /// <summary>
        /// Appends without checking for duplicates, so repeated calls such as those from
        /// AddExtraMTs can leave identical rows. IsValid needs only one match, so duplicates do not
        /// change its result.
        /// </summary>
        public void addMtOsEntry(string mt, string os, string arch)
        {
            _mtOsArch.Add(Tuple.Create(mt, os, arch));
        }

        /// <summary>
        /// fixIDsForbidden contains fixids which are forbidden to be installed by OS consideration.
        /// For example, intc update package was assumed for Windows OS.
        /// </summary>
        private string[] _fixIDsForbidden = new string[] {
            "intc-lnvgy_dd_chipset_inteldp-10.1.18228.8176_windows_x86-64"
        };

        /// <summary>
        /// Tell hwdive if the fix applies to the specified server
        /// hwdive will invoke the interface for every fix being examined
        /// </summary>
        /// <param name="serverUUID"></param>
        /// <returns></returns>
        public bool IsValidForServer(string serverUUID)
        {
            // Only fix IDs listed in _fixIDsForbidden can be rejected here, compared ignoring
            // case. They are rejected only when the OS caption looked up for the server UUID
            // contains the substring tested below. A null or empty caption keeps the fix valid.
            if (_fixIDsForbidden.Contains(FixId, StringComparer.OrdinalIgnoreCase))
            {
                var osCaption = Evritra.Server.Honolulu.Common.InstalledSystemUpdate.GetOsCaption(serverUUID);
                if (!string.IsNullOrEmpty(osCaption) && osCaption.IndexOf("Azure Stack HCI", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// input are inputed mts
        /// </summary>
        /// <param name="mts"></param>
        /// <returns></returns>
        public bool IsValid(string[] deviceMTs, string[] osTypes = null, string[] fixesIgnored = null)
        {
            // True when at least one MT/OS/arch row passes both filters and the fix ID starts with
            // none of the ignored prefixes. A null or empty filter matches everything, the
            // architecture column is never checked, and an empty mapping always gives false.
            // Example: a row ('7Y46', 'Windows 2019', 'NONE') with deviceMTs ['7y46'] and osTypes
            // ['NONE', 'Windows 2019'] matches, because comparisons ignore case.
            return _mtOsArch.Any(x =>
                (deviceMTs == null || deviceMTs.Length == 0 || deviceMTs.Contains(x.Item1, StringComparer.OrdinalIgnoreCase)) &&
                (osTypes == null || osTypes.Length == 0 || osTypes.Contains(x.Item2, StringComparer.OrdinalIgnoreCase))) &&
                (fixesIgnored == null || fixesIgnored.Length == 0 || !fixesIgnored.Any(y => _fixId.StartsWith(y, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Null when no prerequisites were read. The XML loader may leave it null, and the JSON
        /// inventory loader assigns it only when its Prerequisites array is non-empty.
        /// </summary>
        private string[] _preReq = null;
        /// <summary>
        /// Array of prerequisite updates
        /// </summary>
        public string[] PreReq { 
            get {
                return _preReq;
            }
        }

        /// <summary>
        /// Only the XML loader fills this field and _coReq; JSON packages leave both null.
        /// </summary>
        private string[] _preReqAnyGreaterOrEqual = null;
        /// <summary>
        /// Array of prerequisite updates (do the OR-grouping of updates with the same package name, install latest if 2 updates are available)
        /// contains at least 1 item installed
        /// </summary>
        public string[] PreReqAnyGreaterOrEqual { get { 
                return _preReqAnyGreaterOrEqual;
            }
        }

        private string[] _coReq = null;
        /// <summary>
        /// Array of co-requisite updates
        /// install req or co-req together
        /// </summary>
        public string[] CoReq {
            get { 
                return _coReq;
            }
        }

        /// <summary>
        /// An array of all prerequisites
        /// </summary>
        public string[] AllPrerequisites {
            get
            {
                // Joins the three lists in this order, skips null ones, and removes duplicates
                // ignoring case while keeping the first spelling; for example ['a','B'] and ['b']
                // give ['a','B'].
                var prerequisites = new List<string>();
                if (PreReq != null)
                {
                    prerequisites.AddRange(PreReq);
                }

                if (PreReqAnyGreaterOrEqual != null)
                {
                    prerequisites.AddRange(PreReqAnyGreaterOrEqual);
                }

                if (CoReq != null) {
                    prerequisites.AddRange(CoReq);
                }

                return prerequisites.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
        }

        /// <summary>
        /// Update files found for the package, refreshed on each access
        /// </summary>
        public virtual UpdateFile[] UpdateFilesFound
        {
            // Every read runs refreshPayloadFilesStatus, which stats files, may hash new or
            // changed ones and may quarantine files that fail, then returns a copy. Reading it
            // inside a loop repeats all that work on each pass.
            get
            {
                refreshPayloadFilesStatus();
                return _updateFilesFound.ToArray();
            }
        }

        /// <summary>
        /// For Legacy packages the XML metafile is needed, plus a payload when isPayloadRequired is
        /// true. A leaf JSON package needs the index, inventory and signature files plus the
        /// optional payload. A composite needs its index and a complete set in every micro-update.
        /// </summary>
        public bool MetadataAndPayloadExist(bool isPayloadRequired = true)
        {
            UpdateFile[] files = UpdateFilesFound;
            if (Flavor == UpdatePackageFlavor.Legacy)
            {
                return (!isPayloadRequired || files.Any(x => x.FileType == UpdateFileType.Payload)) &&
                    files.Any(x => x.FileType == UpdateFileType.XmlMetadata);
            }

            if (_microUpdates.Count == 0)
            {
                return (!isPayloadRequired || files.Any(x => x.FileType == UpdateFileType.Payload)) &&
                    files.Any(x => x.FileType == UpdateFileType.IndexMetadata) &&
                    files.Any(x => x.FileType == UpdateFileType.InventoryMetadata) &&
                    files.Any(x => x.FileType == UpdateFileType.SignatureMetadata);
            }

            // The micro-updates are checked with a payload required, whatever value
            // isPayloadRequired has at this level.
            return files.Any(x => x.FileType == UpdateFileType.IndexMetadata) &&
                _microUpdates.All(x => x.MetadataAndPayloadExist(true));
        }

        /// <summary>
        /// Decides the layout from the suffix alone, ignoring case. '_index.json' is tested before
        /// '.xml', and any other name, including other '.json' files, gives Unknown, which the path
        /// constructor rejects.
        /// </summary>
        public static UpdatePackageFlavor DetermineUpdatePackageFlavorByMetafile(string filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException();
            }

            if (filePath.EndsWith("_index.json", StringComparison.OrdinalIgnoreCase))
            {
                return UpdatePackageFlavor.Labrador;
            }

            if (filePath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                return UpdatePackageFlavor.Legacy;
            }

            return UpdatePackageFlavor.Unknown;
        }

        /// <summary>
        /// Tracks one file of a package by path and role, together with the write time seen when
        /// the file was last accepted. A package's list holds at most one entry per UpdateFileType,
        /// because addFile finds, refreshes and removes entries by type and adds only when none
        /// exists.
        /// </summary>
        [Serializable]
        public class UpdateFile : IJsonifiable
        {
            /// <summary>
            /// LastWriteTime of file; due to assumption file won't be modified for performance reason
            /// </summary>
            private long _lastWriteTicksUtc = 0;

            private string _checksum = null;

            public string FilePath { get; set; }

            public UpdateFileType FileType { get; set; }

            /// <summary>
            /// True when the file is missing or its write time differs from the stored ticks.
            /// addFile re-verifies only entries for which this is true.
            /// </summary>
            public bool HasModified
            {
                get
                {
                    if (File.Exists(FilePath))
                    {
                        return _lastWriteTicksUtc != (new FileInfo(FilePath)).LastWriteTimeUtc.Ticks;
                    }

                    return true;
                }
            }

            /// <summary>
            /// Computed on first read with MiscUtil.sha1file and cached. reload resets it to an
            /// empty string, which the IsNullOrEmpty test treats like null, so the next read hashes
            /// the file again.
            /// </summary>
            public string CheckSum
            {
                get
                {
                    if (string.IsNullOrEmpty(_checksum))
                    {
                        _checksum = MiscUtil.sha1file(FilePath);
                    }

                    return _checksum;
                }
            }

            /// <summary>
            /// The ticks stay 0 when the file does not exist, so HasModified reports true until
            /// reload records a real write time.
            /// </summary>
            public UpdateFile(string filePath, UpdateFileType fileType)
            {
                FilePath = filePath;
                FileType = fileType;

                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    _lastWriteTicksUtc = (new FileInfo(filePath)).LastWriteTimeUtc.Ticks;
                }
            }

            /// <summary>
            /// addFile calls this after a changed file passes verification, so later HasModified
            /// checks compare against the new write time and the cached hash is dropped.
            /// </summary>
            public void reload()
            {
                _lastWriteTicksUtc = 0;
                _checksum = string.Empty;
                if (!string.IsNullOrEmpty(FilePath) && File.Exists(FilePath))
                {
                    _lastWriteTicksUtc = (new FileInfo(FilePath)).LastWriteTimeUtc.Ticks;
                }
            }

            /// <summary>
            /// fileType holds the enum member name; Path.GetFileName leaves a name without
            /// separators unchanged.
            /// </summary>
            public JObject ToJSON(params object[] args)
            {
                return new JObject()
                {
                    { "fileName", Path.GetFileName(FilePath) }, 
                    { "fileType", Path.GetFileName(FileType.ToString()) }, 
                };
            }

            public bool isXmlMetadata()
            {
                return FileType == UpdateFileType.XmlMetadata;
            }

            public bool isIndexMetadata()
            {
                return FileType == UpdateFileType.IndexMetadata;
            }

            public bool isInventoryMetadata()
            {
                return FileType == UpdateFileType.InventoryMetadata;
            }

            public bool isSignatureMetadata()
            {
                return FileType == UpdateFileType.SignatureMetadata;
            }

            public bool isPayload()
            {
                return FileType == UpdateFileType.Payload;
            }

            public bool isHistory()
            {
                return FileType == UpdateFileType.History;
            }

            public bool isReadme()
            {
                return FileType == UpdateFileType.Readme;
            }

            /// <summary>
            /// Judges only by extension, so '.xml' files and every '.json' file, including index,
            /// inventory and signature files, count as metadata. A path with no extension returns
            /// false.
            /// </summary>
            public static bool isMetadata(string filepath)
            {
                var extension = Path.GetExtension(filepath);
                return !string.IsNullOrEmpty(extension) && (extension.Equals(".xml", StringComparison.OrdinalIgnoreCase) || extension.Equals(".json", StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Looks only for the XmlMetadata role, so a list holding only the JSON metadata roles
            /// returns false; isFilesQualified inherits this.
            /// </summary>
            public static bool hasMetadata(UpdateFile[] files)
            {
                return files.Any(f => f.isXmlMetadata());
            }

            public static bool hasPayload(UpdateFile[] files)
            {
                return files.Any(f => f.isPayload());
            }

            public static bool hasHistory(UpdateFile[] files)
            {
                return files.Any(f => f.isHistory());
            }

            public static bool hasReadme(UpdateFile[] files)
            {
                return files.Any(f => f.isReadme());
            }

            public static bool isFilesQualified(UpdateFile[] files)
            {
                return hasMetadata(files) && hasPayload(files);
            }

            /// <summary>
            /// calculate the file checksum and compare with the uv file information;
            /// all checksums in medata are in lower case, comparison ignores case
            /// </summary>
            /// <param name="algorithm"></param>
            /// <param name="filePath"></param>
            /// <returns></returns>
            public static string calculateChecksum(UpdateFileChecksumAlgorithm algorithm, string filePath)
            {
                switch (algorithm)
                {
                    case UpdateFileChecksumAlgorithm.MD5:
                        return MiscUtil.md5file(filePath);

                    case UpdateFileChecksumAlgorithm.CRC32:
                        /// tbmd5 value is compared against crc32Reverse of this value
                        return MiscUtil.crc32file(filePath);

                    case UpdateFileChecksumAlgorithm.SHA1:
                        return MiscUtil.sha1file(filePath);

                    case UpdateFileChecksumAlgorithm.SHA256:
                        return MiscUtil.sha256file(filePath);
                }

                return null;
            }

            /// <summary>
            /// Moves the file into a subfolder of its own folder named by
            /// UpdatesRepository.QuarantineDirectoryName, and deletes the file instead when that
            /// folder cannot be created. Failures are logged, not thrown. For example, when a file
            /// of the same name is already in quarantine, File.Move fails, a warning is logged and
            /// the original stays where it was.
            /// </summary>
            public static void quarantineFile(string filePath)
            {
                string quarantineDir = Path.Combine(Path.GetDirectoryName(filePath), UpdatesRepository.QuarantineDirectoryName);
                if (!Directory.Exists(quarantineDir)) {
                    try
                    {
                        Directory.CreateDirectory(quarantineDir);
                    }
                    catch (Exception e)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to create updates repository quarantine directory \"{0}\": {1}", quarantineDir, e.Message);
                        // Null tells the block below to delete the file instead of moving it.
                        quarantineDir = null;
                    }
                }

                try {
                    if (quarantineDir == null)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Info("Deleting the update file: {0}", filePath);
                        File.Delete(filePath);
                    }
                    else
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Info("Quarantining the update file: {0}", filePath);
                        File.Move(filePath, Path.Combine(quarantineDir, Path.GetFileName(filePath)));
                    }
                }
                catch (Exception e)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to {0} the update file \"{1}\": {2}", quarantineDir == null ? "delete" : "quarantine", filePath, e.Message);
                }
            }

            /// <summary>
            /// Add an update file into the list; or overwite it; or remove it by setting filePath as null
            /// </summary>
            /// <param name="files"></param>
            /// <param name="filePath"></param>
            /// <param name="type"></param>
            /// <returns></returns>
            public static string addFile(List<UpdateFile> files, string filePath, UpdateFileType type, string checksumValue = null, UpdateFileChecksumAlgorithm checksumAlgorithm = UpdateFileChecksumAlgorithm.Unknown)
            {
                bool fileExist = !string.IsNullOrEmpty(filePath) && File.Exists(filePath);
                var updateFile = files.FirstOrDefault(x => x.FileType == type);
                if (updateFile != null)
                {
                    if (fileExist)
                    {
                        if (updateFile.HasModified)
                        {
                            string checksumCalc = checksumValue == null ? null : calculateChecksum(checksumAlgorithm, filePath);

                            // checksumValue is read only once checksumCalc is known to be
                            // non-null, and checksumCalc is non-null only when checksumValue was
                            // given, so these calls cannot meet a null expected value.
                            if(checksumCalc == null ||
                                (checksumAlgorithm == UpdateFileChecksumAlgorithm.CRC32 && checksumValue.Equals(MiscUtil.crc32Reverse(checksumCalc), StringComparison.OrdinalIgnoreCase))
                                || checksumValue.Equals(checksumCalc, StringComparison.OrdinalIgnoreCase))
                            {
                                updateFile.reload();
                            }
                            else
                            {
                                /// Checksum mismatched - move it to quarantine folder
                                quarantineFile(filePath);
                            }
                        }
                    }
                    else
                    {
                        // When the file no longer exists the entry is removed, so PayloadExist,
                        // MetadataAndPayloadExist and DeleteNonMetadataFile see the loss on their
                        // next refresh.
                        files.RemoveAll(x => x.FileType == type);
                    }
                }
                else if(fileExist)
                {
                    string checksumCalc = checksumValue == null ? null : calculateChecksum(checksumAlgorithm, filePath);

                    if (checksumCalc == null ||
                        (checksumAlgorithm == UpdateFileChecksumAlgorithm.CRC32 && checksumValue.Equals(MiscUtil.crc32Reverse(checksumCalc), StringComparison.OrdinalIgnoreCase))
                        || checksumValue.Equals(checksumCalc, StringComparison.OrdinalIgnoreCase))
                    {
                        files.Add(new UpdateFile(filePath, type));
                    }
                    else
                    {
                        /// Checksum mismatched - move it to quarantine folder
                        quarantineFile(filePath);
                    }
                }

                // Looks the role up again after the changes above, so a quarantined or missing
                // file gives null and a kept or newly added one gives its path.
                var addedFile = files.FirstOrDefault(x => x.FileType == type);
                return addedFile == null ? null : addedFile.FilePath;
            }
        }

        /// <summary>
        /// String constants for reboot behaviour. int2strMaps lists only the first five, so the XML
        /// rebootRequired codes 0 to 4 map to them by position.
        /// </summary>
        [Serializable]
        public class RebootOptions
        {
            public static readonly String NoReboot = "No Reboot";
            public static readonly String IntrusiveReboot = "Intrusive Reboot";
            public static readonly String ImmediateReboot = "Immediate Reboot";
            public static readonly String NormalReboot = "Normal Reboot";
            public static readonly String Logoff = "Logoff";
            public static readonly String Automatic = "Automatic";
            public static readonly String SelfContained = "Self-Contained";
            public static readonly String MediumSpecificReset = "Medium-specific reset";
            public static readonly String SystemReboot = "System reboot";
            public static readonly String DCPowerCycle = "DC power cycle";
            public static readonly String ACPowerCycle = "AC power cycle";
            public static readonly string[] int2strMaps = new[] { NoReboot, IntrusiveReboot, ImmediateReboot, NormalReboot, Logoff };

            /// <summary>
            /// Codes outside the array come back as decimal text; for example 3 gives 'Normal
            /// Reboot' and 7 gives '7'. Such non-empty text then counts as a required reboot in
            /// RebootRequired.
            /// </summary>
            public static String parse(int value)
            {
                if (value < 0 || value >= int2strMaps.Length)
                {
                    return value.ToString();
                }

                return int2strMaps[value];
            }

            /// <summary>
            /// Compares ignoring case. Null or empty text, 'No Reboot' and 'Automatic' are the only
            /// values that mean no reboot.
            /// </summary>
            public static bool RebootRequired(string rebootOp)
            {
                return !string.IsNullOrEmpty(rebootOp) &&
                    !NoReboot.Equals(rebootOp, StringComparison.OrdinalIgnoreCase) &&
                    !Automatic.Equals(rebootOp, StringComparison.OrdinalIgnoreCase);
            }
        }

        [Serializable]
        public class SeverityOptions
        {
            public static readonly string InitialRelease = "Initial Release";
            public static readonly string Critical = "Critical";
            public static readonly string Suggested = "Suggested";
            public static readonly string NonCritical = "Non-Critical";
            public static readonly String[] int2strMaps = new[] { InitialRelease, Critical, Suggested, NonCritical };

            /// <summary>
            /// Maps XML severity codes by position in int2strMaps; for example 1 gives 'Critical'
            /// and -1 gives '-1'.
            /// </summary>
            public static String parse(int value)
            {
                if (value < 0 || value >= int2strMaps.Length)
                {
                    return value.ToString();
                }

                return int2strMaps[value];
            }
        }

        [Serializable]
        public class TypeOptions
        {
            public static readonly String Other = "Other";
            public static readonly String NosFirmware = "NOS Firmware";
            public static readonly String OfflineFirmware = "Offline firmware";
            public static readonly String Driver = "Driver";
            public static readonly String Director = "Director";
            public static readonly String CMM = "CMM";
            public static readonly String OobBlade = "Blade OOB";
            public static readonly String OobIOModule = "IO Module OOB";
            public static readonly String OobIOModuleNotUpdatedByManagementModule = "IO Module OOB, not updated by Management Module";
            public static readonly String BinaryNonDistributable = "Binary non-distributable";
            public static readonly String UXSP = "UXSP";
            public static readonly String UXSPiEngine = "UXSPi engine";
            public static readonly String Application = "Application";
            public static readonly String ExternalStorage = "External Storage Firmware";
            public static readonly String EmbeddedOS = "Embedded OS";
            public static readonly String SystemManagementModule = "System Management Module";

            /// <summary>
            /// Keyed by the XML type code. parse returns unknown keys as decimal text, for example
            /// 3 gives 'Driver' and 20 gives '20'.
            /// </summary>
            public static readonly Dictionary<int, String> int2strMaps = new Dictionary<int, string>() {
                {0, Other},
                {1, NosFirmware},
                {2, OfflineFirmware},
                {3, Driver},
                {4, Director},
                {5, CMM},
                {6, OobBlade},
                {7, OobIOModule},
                {8, OobIOModuleNotUpdatedByManagementModule},
                {9, BinaryNonDistributable},
                {10, UXSP},
                {11, UXSPiEngine},
                {12, Application},
                {13, ExternalStorage},
                {14, EmbeddedOS},
                {15, SystemManagementModule},
            };

            public static String parse(int value)
            {
                if (!int2strMaps.Keys.Contains(value))
                {
                    return value.ToString();
                }

                return int2strMaps[value];
            }

            /// <summary>
            /// Compares with the Driver constant ignoring case; a null argument gives false.
            /// </summary>
            public static bool IsDriver(string type)
            {
                return Driver.Equals(type, StringComparison.OrdinalIgnoreCase);
            }
        }

        [Serializable]
        public class OperatingSystemArchitectureOptions
        {
            public static readonly string None = "NONE";
            public static readonly string i386 = "i386";
            public static readonly string x64 = "x64";
            public static readonly string IA64 = "IA64";
            public static readonly string PowerPC32 = "PowerPC32";
            public static readonly string PowerPC64 = "PowerPC64";
            public static readonly string S390x32 = "S390x32";
            public static readonly string S390x64 = "S390x64";

            /// <summary>
            /// Keyed by the XML architecture code. str2intMaps inverts it when the type is
            /// initialised, which works because every name here is distinct.
            /// </summary>
            public static readonly Dictionary<int, string> int2strMaps = new Dictionary<int, string>() {
                {0, None},
                {1, i386},
                {2, x64},
                {3, IA64},
                {4, PowerPC32},
                {5, PowerPC64},
                {6, S390x32},
                {7, S390x64},
            };

            public static readonly Dictionary<string, int> str2intMaps = int2strMaps.ToDictionary(x => x.Value, x => x.Key);

            public static string parse(int value)
            {
                if (!int2strMaps.Keys.Contains(value))
                {
                    return value.ToString();
                }

                return int2strMaps[value];
            }

            /// <summary>
            /// Accepts either a name, compared exactly, or the decimal code text: 'x64' gives 2 and
            /// '2' gives 2. Any other text makes int.Parse throw a FormatException.
            /// _saveAsWithExtraMTsInXml depends on the numeric case because its rows hold raw
            /// codes.
            /// </summary>
            public static int reverseParse(string value)
            {
                if (!str2intMaps.Keys.Contains(value))
                {
                    return int.Parse(value);
                }

                return str2intMaps[value];
            }
        }

        [Serializable]
        public class OperatingSystemOptions
        {
            public static readonly string None = "NONE";
            public static readonly string WS2012 = "Windows 2012";
            public static readonly string WS2012R2 = "Windows 2012 R2";
            public static readonly string WS2016 = "Windows 2016";
            public static readonly string WS1709 = "Windows Server version 1709";
            public static readonly string WS1803 = "Windows Server version 1803";
            public static readonly string WS1904 = "Windows Server version 1904";
            public static readonly string WS2019 = "Windows 2019";
            public static readonly string WS2022 = "Windows 2022";
            public static readonly string WS2025 = "Windows 2025";
            public static readonly string[] AzureStackHciWindows = new string[] { WS2016, WS2019, WS2022 };

            public static readonly string RHEL3 = "RHEL 3";
            public static readonly string RHEL4 = "RHEL 4";
            public static readonly string RHEL5 = "RHEL 5";
            public static readonly string RHEL6 = "RHEL 6";
            public static readonly string RHEL7 = "RHEL 7";
            public static readonly string RHEL8 = "RHEL 8";
            public static readonly string RHEL9 = "RHEL 9";
            public static readonly string SLES8 = "SLES 8";
            public static readonly string SLES9 = "SLES 9";
            public static readonly string SLES10 = "SLES 10";
            public static readonly string SLES11 = "SLES 11";
            public static readonly string SLES12 = "SLES 12";
            public static readonly string SLES15 = "SLES 15";
            public static readonly string SLES16 = "SLES 16";

            public static readonly string ESX2 = "VMware ESX 2";
            public static readonly string ESX3 = "VMware ESX 3.x/4.x";
            public static readonly string ESXi4 = "VMware ESXi 4";
            public static readonly string ESXi55 = "VMware ESXi 5.5";
            public static readonly string ESXi6 = "VMware ESXi 6";
            public static readonly string ESXi65 = "VMware ESXi 6.5";
            public static readonly string ESXi67 = "VMware ESXi 6.7";
            public static readonly string ESXi7 = "VMware ESXi 7";
            public static readonly string ESXi8 = "VMware ESXi 8";
            public static readonly string vSphereHypervisor5 = "VMware vSphere 5.0";

            public static readonly string RHEVH1 = "RHEV-H 1";

            public static readonly string Platform = "Platform";

            public static readonly string Ubuntu = "Ubuntu";

            public static readonly string WC10 = "Windows 10";
            public static readonly string WC11 = "Windows 11";

            /// <summary>
            /// Keyed by the XML OS code and read through parse. str2intMaps inverts it when the
            /// type is initialised, and ToDictionary would throw there if two codes ever shared a
            /// name.
            /// </summary>
            public static readonly Dictionary<int, String> int2strMaps = new Dictionary<int, String>() {
                {0, None},

                {112, WS2012},
                {113, WS2012R2},
                {114, WS2016},
                {115, WS1709},
                {116, WS1803},
                {117, WS2019},
                {118, WS1904},
                {119, WS2022},
                {122, WS2025},
                {120, WC10},
                {121, WC11},

                {201, RHEL3},                
                {202, RHEL4},
                {203, RHEL5},
                {204, SLES8},
                {205, SLES9},
                {206, SLES10},
                {207, SLES11},
                {208, RHEL6},
                {209, RHEL7},
                {210, SLES12},
                {211, SLES15},
                {212, RHEL8},
                {213, RHEL9},
                {216, SLES16},

                {301, ESX2},
                {302, ESX3},
                {310, ESXi4},
                {311, vSphereHypervisor5},
                {312, ESXi55},
                {313, ESXi6},
                {314, ESXi65},
                {315, ESXi67},
                {316, ESXi7},
                {317, ESXi8},

                {401, RHEVH1},
                {402, Platform},

                {999, Ubuntu}
            };

            public static readonly Dictionary<string, int> str2intMaps = int2strMaps.ToDictionary(x => x.Value, x => x.Key);

            public static readonly string OsWindows = "Windows";
            public static readonly string OsLinux = "Linux";
            public static readonly string OsWindowsAndLinux = "WindowsAndLinux";

            /// <summary>
            /// Windows and Linux both include None, so a filter expanded from either also matches
            /// rows declared with no OS. PureWindows leaves None out and is what _calculateMTs uses
            /// to spot rows tied to a specific Windows release.
            /// </summary>
            public static readonly string[] Windows = new string[] { None, WS2012, WS2012R2, WS2016, WS2019, WS2022, WS2025, WS1709, WS1803, WS1904, WC10, WC11 };
            public static readonly string[] PureWindows = new string[] { WS2012, WS2012R2, WS2016, WS2019, WS2022, WS2025, WS1709, WS1803, WS1904, WC10, WC11 };
            public static readonly string[] Linux = new string[] { None, Ubuntu, RHEL5, RHEL6, RHEL7, RHEL8, RHEL9, SLES10, SLES11, SLES12, SLES15, SLES16, Platform };
            /// <summary>
            /// Union already removes duplicates, so None appears only once in the combined list.
            /// </summary>
            public static readonly string[] WindowsAndLinux = Windows.Union(Linux).Distinct().ToArray();

            /// <summary>
            /// Keyed by the three group names with the default case-sensitive comparer, so
            /// 'windows' is not a group name here.
            /// </summary>
            private static readonly Dictionary<string, string[]> _legalOsOptions = new Dictionary<string, string[]>() {
                { OsWindows, Windows},
                { OsLinux, Linux },
                { OsWindowsAndLinux, WindowsAndLinux },
            };

            /// <summary>
            /// Unknown codes come back as decimal text; for example 119 gives 'Windows 2022' and
            /// 150 gives '150'.
            /// </summary>
            public static string parse(int value)
            {
                if (!int2strMaps.Keys.Contains(value))
                {
                    return value.ToString();
                }

                return int2strMaps[value];
            }

            /// <summary>
            /// Name lookup is exact and case-sensitive: 'RHEL 7' gives 209 and '209' gives 209, but
            /// 'rhel 7' reaches int.Parse and throws.
            /// </summary>
            public static int reverseParse(string value)
            {
                if (!str2intMaps.Keys.Contains(value))
                {
                    return int.Parse(value);
                }

                return str2intMaps[value];
            }

            /// <summary>
            /// Maps free-form OS text to a canonical name. Short tokens are checked first, then any
            /// text containing 'Windows' by the year found in it, then the caption family tested in
            /// the else branch, and last an exact match against the table's names ignoring case.
            /// For example 'Windows Server 2012 R2 Standard' gives 'Windows 2012 R2', because R2 is
            /// tested before plain 2012, and 'Windows 10 Pro' contains no listed year and falls to
            /// 'Windows 2022'. Null, empty or unmatched text gives null.
            /// </summary>
            public static string ParseOsType(string os)
            {
                if (!string.IsNullOrEmpty(os))
                {
                    switch (os.ToUpper())
                    {
                        case "ANYOS":
                            return OperatingSystemOptions.None;
                        case "WS2019":
                            return OperatingSystemOptions.WS2019;
                        case "WS2022":
                            return OperatingSystemOptions.WS2022;
                        case "WS2025":
                            return OperatingSystemOptions.WS2025;
                        case "WC10":
                            return OperatingSystemOptions.WC10;
                        case "WC11":
                            return OperatingSystemOptions.WC11;
                    }

                    if (os.IndexOf("Windows", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (os.IndexOf("2012 R2", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return OperatingSystemOptions.WS2012R2;
                        }

                        if (os.IndexOf("2012") >= 0)
                        {
                            return OperatingSystemOptions.WS2012;
                        }

                        if (os.IndexOf("2016") >= 0)
                        {
                            return OperatingSystemOptions.WS2016;
                        }

                        if (os.IndexOf("2019") >= 0)
                        {
                            return OperatingSystemOptions.WS2019;
                        }

                        if (os.IndexOf("2022") >= 0)
                        {
                            return OperatingSystemOptions.WS2022;
                        }
                        if (os.IndexOf("2025") >= 0)
                        {
                            return OperatingSystemOptions.WS2025;
                        }

                        /// Any other Windows release is treated as compatible with Windows 2022
                        return OperatingSystemOptions.WS2022;
                    }
                    else
                    {
                        // Version tokens v1 to v4 are tested before the bare family name, so a
                        // 'v2' caption maps to 'Windows 2022' while a caption without a version
                        // token maps to 'Windows 2025'.
                        if (os.IndexOf("Azure Stack HCI v1", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return OperatingSystemOptions.WS2019;
                        }

                        if (os.IndexOf("Azure Stack HCI v2", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return OperatingSystemOptions.WS2022;
                        }

                        if (os.IndexOf("Azure Stack HCI v3", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return OperatingSystemOptions.WS2022;
                        }

                        if (os.IndexOf("Azure Stack HCI v4", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return OperatingSystemOptions.WS2025;
                        }

                        /// All Azure Stack HCI system
                        if (os.IndexOf("Azure Stack HCI", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return OperatingSystemOptions.WS2025;
                        }
                    }

                    // Returns the caller's own text, not the table's spelling, so 'rhel 7' comes
                    // back as 'rhel 7'.
                    if (int2strMaps.Values.Contains(os, StringComparer.OrdinalIgnoreCase))
                    {
                        return os;
                    }
                }

                return null;
            }

            /// <summary>
            /// Accepts one of the three group names, matched exactly, or any text that ParseOsType
            /// resolves. Null is rejected, and because every text containing 'Windows' resolves,
            /// any such text is legal.
            /// </summary>
            public static bool IsLegalOsType(string os)
            {
                return os != null && (_legalOsOptions.ContainsKey(os) || ParseOsType(os) != null);
            }

            /// <summary>
            /// Builds an OS filter list that always starts with None, adds names derived from the
            /// requested group or OS and from the parsed installed caption, and returns them
            /// without duplicates in insertion order. osRequested is read with Equals or looked up
            /// in the branches below, so it must be non-null whenever those branches run.
            /// </summary>
            public static string[] GetOsTypes(string osRequested, string osInstalled, bool isForDeviceDriver = false)
            {
                List<string> osList = new List<string>() { None };
                osInstalled = osInstalled == null ? null : ParseOsType(osInstalled);
                // For device drivers only Windows names are added. With no recognisable installed
                // OS, a Windows or WindowsAndLinux request adds the whole Windows list and a
                // specific Windows name adds only itself. A recognised Windows installation adds
                // only itself, and a recognised non-Windows one adds nothing beyond None.
                if (isForDeviceDriver)
                {
                    /// To be compatible if osType is unknown; otherwise the request will be bypassed
                    if (osInstalled == null)
                    {
                        if (osRequested.Equals(OsWindows) || osRequested.Equals(OsWindowsAndLinux))
                        {
                            osList.AddRange(Windows);
                        }
                        else
                        {
                            string osPlatform = ParseOsType(osRequested);
                            if (osPlatform != null)
                            {
                                if (Windows.Contains(osPlatform))
                                {
                                    osList.Add(osPlatform);
                                }
                            }
                        }
                    }
                    else if (Windows.Contains(osInstalled))
                    {
                        osList.Add(osInstalled);
                    }
                }
                else
                {
                    // When the installed OS is unknown, a group name expands to its list and a
                    // specific OS adds itself. When it is a known Windows release, the request
                    // narrows to that release plus, for WindowsAndLinux or Linux, the Linux list.
                    // Example: a WindowsAndLinux request on a caption parsed as 'Windows 2019'
                    // gives None, 'Windows 2019', then the Linux names, with their None dropped as
                    // a duplicate. A known non-Windows installation leaves only None.
                    if (osInstalled == null)
                    {
                        if (_legalOsOptions.ContainsKey(osRequested))
                        {
                            osList.AddRange(_legalOsOptions[osRequested]);
                        }
                        else
                        {
                            string osPlatform = ParseOsType(osRequested);
                            if (osPlatform != null)
                            {
                                osList.Add(osPlatform);
                            }
                        }
                    }
                    else if (Windows.Contains(osInstalled))
                    {
                        if (osRequested.Equals(OsWindows))
                        {
                            osList.Add(osInstalled);
                        }
                        else if (osRequested.Equals(OsWindowsAndLinux))
                        {
                            osList.Add(osInstalled);
                            osList.AddRange(Linux);
                        }
                        else if (osRequested.Equals(OsLinux))
                        {
                            osList.AddRange(Linux);
                        }
                    }
                    
                }

                // Distinct keeps the first occurrence of each name, so None always stays first.
                return osList.Distinct().ToArray();
            }
        }

        /// <summary>
        /// ClassificationID list
        /// </summary>
        [Serializable]
        public class ClassificationOptions
        {
            public static readonly string None = "None";
            public static readonly string ApplicationSoftware = "ApplicationSoftware";
            public static readonly string DiagnosticSoftware = "DiagnosticSoftware";
            public static readonly string OperatingSystem = "OperatingSystem";
            public static readonly string Middleware = "Middleware";
            public static readonly string Firmware = "Firmware";
            public static readonly string BiosFcode = "BiosFcode";
            public static readonly string CombinedDriver = "CombinedDriver";
            public static readonly string SoftwareBundle = "SoftwareBundle";
            public static readonly string DriverFirmware = "DriverFirmware";
            public static readonly string EFI = "EFI";
            public static readonly string BIOS = "BIOS";
            public static readonly string FCODE = "FCODE";
            public static readonly string PXE = "PXE";
            public static readonly string BootRom = "BootRom";
            public static readonly string UEFI = "UEFI";
            public static readonly string CimProvider = "CimProvider";
            public static readonly string BundledDriverAndFirmware = "BundledDriverAndFirmware";
            public static readonly string VPDv0 = "VPDv0";
            public static readonly string BootCode = "BootCode";
            public static readonly string AsfFirmware = "AsfFirmware";
            public static readonly string ExtendedVPD = "ExtendedVPD";
            public static readonly string FCoEFirmware = "FCoEFirmware";
            public static readonly string FCoEBootDriver = "FCoEBootDriver";
            public static readonly string IpmiFirmware = "IpmiFirmware";

            /// <summary>
            /// -1 maps to None. The XML loader reads classification codes with int.Parse, so the
            /// hexadecimal keys below must arrive as decimal text; parse returns unknown codes as
            /// text, for example 5 gives '5'.
            /// </summary>
            public static readonly Dictionary<int, String> int2strMaps = new Dictionary<int, String>() {
                {-1, None},
                {4, ApplicationSoftware},
                {7, DiagnosticSoftware},
                {8, OperatingSystem},
                {9, Middleware},
                {10, Firmware},
                {11, BiosFcode},
                {12, CombinedDriver},
                {13, SoftwareBundle},

                {0x8000, DriverFirmware},
                {0x8001, EFI},
                {0x8002, BIOS},
                {0x8003, FCODE},
                {0x8004, PXE},
                {0x8005, BootRom},
                {0x8006, UEFI},
                {0x8007, CimProvider},
                {0x8008, BundledDriverAndFirmware},
                {0x8100, VPDv0},
                {0x8101, BootCode},
                {0x8102, AsfFirmware},
                {0x8103, ExtendedVPD},
                {0x8104, FCoEFirmware},
                {0x8105, FCoEBootDriver},
                {0x8106, IpmiFirmware},
            };

            public static String parse(int value)
            {
                if (!int2strMaps.Keys.Contains(value))
                {
                    return value.ToString();
                }

                return int2strMaps[value];
            }
        }

        /// <summary>
        /// New Object AuthenticitySignature for Offline driver fixes
        /// </summary>
        [Serializable]
        public class AuthenticitySignature
        {
            /// <summary>
            /// The file name is the key that the payload and inventory lookups match ignoring case.
            /// SizeBytes feeds the payload KB size and the inventory size check, and Sha256 the
            /// payload and inventory hash checks.
            /// </summary>
            public string FileName { get; set; }

            public string Fingerprint { get; set; }
            public string UID { get; set; }

            public ulong SizeBytes { get; set; }

            public string Sha256 { get; set; }

            public string Signature { get; set; }

            /// <summary>
            /// Cuts any folder part off, so entries match the bare names held in Payload and in
            /// inventory file names; null or empty input is stored as given.
            /// </summary>
            public AuthenticitySignature(string fileName)
            {
                if (!string.IsNullOrEmpty(fileName))
                {
                    fileName = Path.GetFileName(fileName);
                }
                this.FileName = fileName;
            }
        }

        [Serializable]
        public class SoftwareID
        {
            public static readonly string UEFI = "UEFI";
            public static readonly string BMC = "BMC";
            public static readonly string LXPM = "LXPM";
            public static readonly string DRVWN = "DRVWN";
            public static readonly string DRVLN = "DRVLN";
            public static readonly string Device = "Device";
            public static readonly string DISK = "DISK";
            public static readonly string POWER = "POWER";
            public static readonly string PMEM = "PMEM";
            public static readonly string LXUM = "LXUM";
            public static readonly string UTIL = "UTIL";
        }

        /// <summary>
        /// Captures a four-character letters-and-digits code between '-[' and ']-' at the very end,
        /// so 'Some Server V2-[7Y46]-' gives '7Y46'. The name before it may be empty, which means
        /// the '-[7Y46]-' form written by _saveAsWithExtraMTsInXml also matches.
        /// </summary>
        private static readonly Regex _ApplicableMtPattern = new Regex(".*-\\[([a-zA-Z0-9]{4})\\]-$");
        /// <summary>
        /// Tried in order on XML Version text of the form '&lt;name&gt; &lt;version&gt; -[...]'.
        /// The first requires the captured version to start with digits and a dot, and the second
        /// takes everything after the first space or hyphen. For 'Tool-X 2.10 -[abc]-' the first
        /// gives '2.10', whereas the second alone would give 'X 2.10'.
        /// </summary>
        private static readonly Regex[] _VersionPatterns = new Regex[] {
            new Regex("^.*?(?:\\s|-)(\\d+\\..+)\\s+-\\[.*"),
            new Regex("^.*?(?:\\s|-)(.+)\\s+-\\[.*"),
        };
        /// <summary>
        /// Cuts a trailing 'For W…', 'For L…' or 'For A…' clause, ignoring case, from component
        /// names; for example 'Net Driver for Windows' gives 'Net Driver' and 'Tool (for Linux)'
        /// gives 'Tool'.
        /// </summary>
        private static readonly Regex _NamePattern = new Regex(@"^(.*?)(?:\s+For|\s*\(For)\s+(?:W|L|A).*", RegexOptions.IgnoreCase);
        /// <summary>
        /// key is MetaFilePath which is unique
        /// </summary>
        private static ConcurrentDictionary<string, UpdatePackage> updatePackageCache = new ConcurrentDictionary<string, UpdatePackage>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Entries read from '&lt;fixId&gt;_signature.json'. They are used for the inventory
        /// integrity check and for the payload size and hash, so _loadFromSignatureJson must run
        /// before _loadFromInventoryJson.
        /// </summary>
        private List<AuthenticitySignature> _authenticityList = new List<AuthenticitySignature>();
        /// <summary>
        /// Kept up to date one role at a time by refreshPayloadFilesStatus through
        /// UpdateFile.addFile; Clone shares this list with the copy.
        /// </summary>
        private List<UpdateFile> _updateFilesFound = new List<UpdateFile>();

        /// <summary>
        /// Leaves _metaFilePath null and Flavor Unknown; only derived types can call it.
        /// </summary>
        protected UpdatePackage()
        {
        }

        /// <summary>
        /// private constructor, disallowed to use default constructor
        /// </summary>
        /// <param name="UpdateDirPath"></param>
        private UpdatePackage(string metaFilePath)
        {
            // Only sets fields and does not read the file; reload must run before any parsed
            // property is meaningful. It throws before anything is assigned when the suffix is
            // neither '_index.json' nor '.xml'.
            string metaFileName = Path.GetFileName(metaFilePath);
            //should not use Path.GetFileExtension(metaFileName); due to "_index.json" meta file

            _flavor = DetermineUpdatePackageFlavorByMetafile(metaFilePath);
            if (_flavor == UpdatePackageFlavor.Unknown)
            {
                throw new Exception(string.Format("Not recognized as an Evritra Update Package Metafile: {0}", metaFilePath));
            }
            // For the JSON layout the fix ID is the name before the last '_index.json', found
            // ignoring case; for XML it is the name without extension. Both are then lower-cased.
            _fixId = transformFixID(
                Flavor == UpdatePackageFlavor.Labrador ?
                    metaFileName.Remove(metaFileName.LastIndexOf("_index.json", StringComparison.OrdinalIgnoreCase)) :
                    Path.GetFileNameWithoutExtension(metaFileName));
            _metaFilePath = metaFilePath;
            this.Parent = null;
        }

        /// <summary>
        /// Copies the package into targetDirPath, creating the folder and overwriting files of the
        /// same name. Metadata is copied as is, or rewritten with extra machine types when addMTs
        /// is non-empty, and payloads are copied when isPayloadRequired is true; history and readme
        /// files are never copied. microFixIds picks micro-updates whose FixId ends one of its
        /// entries, and null picks all of them.
        /// </summary>
        public void SaveUpdateFilesInDrumFormat(string targetDirPath, string[] addMTs = null, bool isPayloadRequired = true, string[] microFixIds = null)
        {
            if (string.IsNullOrEmpty(targetDirPath))
            {
                throw new ArgumentNullException("targetDirPath");
            }

            if (!Directory.Exists(targetDirPath))
            {
                Directory.CreateDirectory(targetDirPath);
            }

            if (Flavor == UpdatePackageFlavor.Legacy)
            {
                foreach (UpdateFile updateFile in this.UpdateFilesFound)
                {
                    if (updateFile.FileType == UpdateFileType.XmlMetadata)
                    {
                        if (addMTs == null || addMTs.Length == 0)
                        {
                            File.Copy(updateFile.FilePath, Path.Combine(targetDirPath, Path.GetFileName(updateFile.FilePath)), true);
                        }
                        else
                        {
                            // Writes the rewritten XML into targetDirPath under the original file
                            // name instead of copying it.
                            SaveAsWithExtraMTs(addMTs, targetDirPath);
                        }
                    }
                    else if (isPayloadRequired && updateFile.FileType == UpdateFileType.Payload)
                    {
                        File.Copy(updateFile.FilePath, Path.Combine(targetDirPath, Path.GetFileName(updateFile.FilePath)), true);
                    }
                }

                return;
            }

            // UpdateFileType.Payload for micro-update payload should exist in target dir
            foreach (UpdateFile updateFile in this.UpdateFilesFound)
            {
                if (updateFile.FileType == UpdateFileType.IndexMetadata)
                {
                    if (addMTs == null || addMTs.Length == 0)
                    {
                        File.Copy(updateFile.FilePath, Path.Combine(targetDirPath, Path.GetFileName(updateFile.FilePath)), true);
                    }
                    else
                    {
                        // The empty microFixIds array picks no micro-update inside
                        // SaveAsWithExtraMTs, so micro metadata is rewritten only once, by the
                        // recursion at the end of this method.
                        this.SaveAsWithExtraMTs(addMTs, targetDirPath, new string[0]);
                    }
                }
                else if (isPayloadRequired && updateFile.FileType == UpdateFileType.Payload)
                {
                    // The payload keeps the folder layout given in the inventory's Payload value,
                    // while index, inventory and signature files go straight into targetDirPath.
                    var relativePayloadDirPath = Path.Combine(targetDirPath, this.PayloadRelativePath);
                    if (!Directory.Exists(relativePayloadDirPath))
                    {
                        Directory.CreateDirectory(relativePayloadDirPath);
                    }
                    File.Copy(updateFile.FilePath, Path.Combine(relativePayloadDirPath, Path.GetFileName(updateFile.FilePath)), true);
                }
                else if (updateFile.FileType == UpdateFileType.InventoryMetadata ||
                    updateFile.FileType == UpdateFileType.SignatureMetadata)
                {
                    File.Copy(updateFile.FilePath, Path.Combine(targetDirPath, Path.GetFileName(updateFile.FilePath)), true);
                }
            }

            // Each selected micro-update saves into the same targetDirPath, with addMTs and
            // isPayloadRequired passed on; the nested calls get no filter, so each of them handles
            // all of its own micro-updates.
            foreach (UpdatePackage microUpdate in this.MicroUpdates.Where(f => microFixIds == null || microFixIds.Any(m => m.EndsWith(f.FixId, StringComparison.OrdinalIgnoreCase))))
            {
                microUpdate.SaveUpdateFilesInDrumFormat(targetDirPath, addMTs, isPayloadRequired);
            }
        }

        /// <summary>
        /// Deletes every tracked file that is not metadata (payload, history and readme) from this
        /// package and from each micro-update, logging failures instead of throwing. It returns
        /// true when a fresh scan finds no payload left in this package or any micro-update.
        /// </summary>
        public bool DeleteNonMetadataFile()
        {
            if (Flavor == UpdatePackageFlavor.Legacy)
            {
                foreach (UpdateFile updateFile in this.UpdateFilesFound)
                {
                    if (!updateFile.isXmlMetadata())
                    {
                        try
                        {
                            File.Delete(updateFile.FilePath);
                        }
                        catch (Exception e)
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Info("Failed to delete {0}: {1}", updateFile.FilePath, e.Message);
                        }
                    }
                }

                // Reading UpdateFilesFound again runs a refresh that drops entries for deleted
                // files, so the result reflects the disk and not the list used above.
                return !UpdateFile.hasPayload(this.UpdateFilesFound);
            }

            // UpdateFileType.Payload for micro-update payload should exist in target dir
            foreach (UpdateFile updateFile in this.UpdateFilesFound)
            {
                if (!(updateFile.isIndexMetadata() || updateFile.isInventoryMetadata() || updateFile.isSignatureMetadata()))
                {
                    try
                    {
                        File.Delete(updateFile.FilePath);
                    }
                    catch (Exception e)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Info("Failed to delete {0}: {1}", updateFile.FilePath, e.Message);
                    }
                }
            }

            foreach (UpdatePackage microUpdate in this.MicroUpdates)
            {
                foreach (UpdateFile updateFile in microUpdate.UpdateFilesFound)
                {
                    if (!(updateFile.isIndexMetadata() || updateFile.isInventoryMetadata() || updateFile.isSignatureMetadata()))
                    {
                        try
                        {
                            File.Delete(updateFile.FilePath);
                        }
                        catch (Exception e)
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Info("Failed to delete {0}: {1}", updateFile.FilePath, e.Message);
                        }
                    }
                }
            }

            // A file that could not be deleted stays tracked, so a failed deletion shows up here
            // as a false result.
            if(!UpdateFile.hasPayload(this.UpdateFilesFound))
            {
                if(this.MicroUpdates.All(x => !UpdateFile.hasPayload(x.UpdateFilesFound)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy. The lists of micro-updates, file entries, machine
        /// types, MT rows and signatures, as well as Parent and LabradorModel, are shared with the
        /// original, so changing a list through one instance changes it for the other.
        /// </summary>
        public UpdatePackage Clone()
        {
            return (UpdatePackage)this.MemberwiseClone();
        }

        public JObject ToJSON(params object[] args)
        {
            // A string array passed directly as the params argument arrives as that array and
            // filters mtOsMaps to those machine types, ignoring case. Strings passed one by one
            // arrive as object[], fail the cast, and leave the map unfiltered.
            string[] deviceMTs = args as string[];

            IEnumerable<Tuple<string, string, string>> mtOsArchList =
                    (deviceMTs != null && deviceMTs.Length > 0) ?
                        MtOsArch.Where(m => deviceMTs.Contains(m.Item1, StringComparer.OrdinalIgnoreCase)) :
                        MtOsArch;

            // Reading IsRebootRequired, PayloadSize, PayloadExist and UpdateFilesFound can load
            // micro-updates and touch the disk, so building this object is not a pure in-memory
            // step.
            JObject jUpdate = new JObject()
                {
                    {"fixId", FixId},
                    {"name", Component},

                    //optional: parentFixId
                    {"parent", Parent == null ? null : Parent.FixId },
            
                    { "softwareElementID", SoftwareElementID },

                    {"version", Version},
                    {"buildNumber", Build},

                    //universal sortable format, yyyy-MM-dd HH:mm:ssZ
                    {"releaseDate", DateTimeUtc.ToString("u")},

                    {"type", Type},
                    {"category", Category},

                    {"severity", Severity},

                    //because of compount rollup drum, Reboot option is calculated recursively
                    {"rebootRequired", IsRebootRequired},

                    {"payload", Payload},
                    {"payloadSize", PayloadSize},
                    {"payloadExist", PayloadExist},
                    {"revisionHistoryFile", RevisionHistoryFile},
                    {"mtOsMaps", new JArray(
                            mtOsArchList.Select(m => new JObject
                            {
                                {"mt", m.Item1},
                                {"os", m.Item2},
                                {"arch", m.Item3}
                            })
                        )},

                    // array must exist even if empty, for labrador converter
                    { "driverFiles", JsonHelper.ToJArray(DriverFiles)},


                };

            //dependencies
            jUpdate.Add("preReq", PreReq == null ? null : new JArray(PreReq));
            jUpdate.Add("preReqAnyGreaterOrEqual", PreReqAnyGreaterOrEqual == null ? null : new JArray(PreReqAnyGreaterOrEqual));
            jUpdate.Add("coReq", CoReq == null ? null : new JArray(CoReq));
            // Each file entry is written through UpdateFile.ToJSON as its file name and role only.
            jUpdate.Add("updateFilesFound", JsonHelper.ToJArray(UpdateFilesFound));

            return jUpdate;
        }

        /// <summary>
        /// Lower-cases with the current culture; null or empty input is returned unchanged.
        /// </summary>
        public static string transformFixID(string fixID)
        {
            if (!string.IsNullOrEmpty(fixID))
            {
                return fixID.ToLower();
            }

            return fixID;
        }

        /// <summary>
        /// Upper-cases with the current culture; null or empty input is returned unchanged, which
        /// lets AddApplicableMT store such values without failing.
        /// </summary>
        public static string transformMT(string mt)
        {
            if (!string.IsNullOrEmpty(mt))
            {
                return mt.ToUpper();
            }

            return mt;
        }

        /// <summary>
        /// Returns the VALUE text of the first PROPERTY node whose Name attribute equals name,
        /// ignoring case. If that first match has no VALUE child the search stops and returns null
        /// instead of trying later nodes, and no match at all also gives null.
        /// </summary>
        internal static string _getXmlPropertyValue(XmlNodeList propertyNodes, string name)
        {
            foreach (XmlNode propertyNode in propertyNodes)
            {
                bool found = false;
                foreach (XmlAttribute xA in propertyNode.Attributes)
                {
                    if (xA.Name.ToString().Equals("Name", StringComparison.OrdinalIgnoreCase))
                    {
                        if (xA.Value.ToString().Equals(name, StringComparison.OrdinalIgnoreCase))
                        {
                            XmlNode propertyNode2 = propertyNode.SelectSingleNode("VALUE");

                            if (propertyNode2 != null)
                            {
                                return propertyNode2.InnerText;
                            }

                            found = true;
                            break;
                        }
                    }
                }

                if (found)
                {
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike _getXmlPropertyValue, a match without a VALUE.ARRAY child does not stop the
        /// search; later nodes of the same name are still tried. Returns null when none has one.
        /// </summary>
        public static XmlNode GetXmlPropertyValueArrayNode(XmlNodeList propertyArrayNodes, string name)
        {
            foreach (XmlNode propertyArrayNode in propertyArrayNodes)
            {
                foreach (XmlAttribute xA in propertyArrayNode.Attributes)
                {
                    if (xA.Name.ToString().Equals("Name", StringComparison.OrdinalIgnoreCase))
                    {
                        if (xA.Value.ToString().Equals(name, StringComparison.OrdinalIgnoreCase))
                        {
                            XmlNode propertyArrayNode2 = propertyArrayNode.SelectSingleNode("VALUE.ARRAY");

                            if (propertyArrayNode2 != null)
                            {
                                return propertyArrayNode2;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when no matching array exists, and an empty array when the array has no
        /// VALUE children. Callers rely on the null case to tell a missing property apart.
        /// </summary>
        public static string[] GetXmlPropertyArrayValues(XmlNodeList propertyArrayNodes, string name)
        {
            XmlNode propertyValueArrayNode = GetXmlPropertyValueArrayNode(propertyArrayNodes, name);
            if (propertyValueArrayNode != null)
            {
                XmlNodeList valueNodes = propertyValueArrayNode.SelectNodes("VALUE");
                if (valueNodes != null)
                {
                    List<string> valueTexts = new List<string>();
                    foreach (XmlNode valueNode in valueNodes)
                    {
                        valueTexts.Add(valueNode.InnerText);
                    }

                    return valueTexts.ToArray();
                }
            }

            return null;
        }

        /// <summary>
        /// Matches _updateFilesFound against the disk for each expected companion file through
        /// UpdateFile.addFile, one role at a time. Repeated calls hash only files that are new or
        /// whose write time changed, and a file failing its check is quarantined and left out of
        /// the list.
        /// </summary>
        public void refreshPayloadFilesStatus()
        {
            if (Flavor == UpdatePackageFlavor.Legacy)
            {
                // The XML metafile itself is tracked without any checksum.
                UpdateFile.addFile(_updateFilesFound, _metaFilePath, UpdateFileType.XmlMetadata);

                if (!string.IsNullOrEmpty(Payload))
                {
                    // The payload is checked with the crc and crcType values read from the XML.
                    UpdateFile.addFile(_updateFilesFound, Path.Combine(UpdateDirPath, Payload), UpdateFileType.Payload, _payloadChecksum, _checksumAlgorithm);
                }

                if (!string.IsNullOrEmpty(RevisionHistoryFile))
                {
                    UpdateFile.addFile(_updateFilesFound, Path.Combine(UpdateDirPath, RevisionHistoryFile), UpdateFileType.History);
                }

                // The readme is always looked for as '<fixId>.txt' beside the metafile; when it is
                // absent there is simply no Readme entry.
                UpdateFile.addFile(_updateFilesFound, Path.Combine(UpdateDirPath, string.Format("{0}.txt", FixId)), UpdateFileType.Readme);

                return;
            }

            UpdateFile.addFile(_updateFilesFound, _metaFilePath, UpdateFileType.IndexMetadata);

            if (!string.IsNullOrEmpty(Payload))
            {
                // The payload hash comes from the signature entry with the same file name; when
                // there is none the payload is accepted without verification.
                AuthenticitySignature payloadAuth = this._authenticityList.FirstOrDefault(x => Payload.Equals(x.FileName, StringComparison.OrdinalIgnoreCase));
                if (payloadAuth != null)
                {
                    UpdateFile.addFile(_updateFilesFound, Path.Combine(UpdateDirPath, Payload), UpdateFileType.Payload, payloadAuth.Sha256, UpdateFileChecksumAlgorithm.SHA256);
                }
                else
                {
                    UpdateFile.addFile(_updateFilesFound, Path.Combine(UpdateDirPath, Payload), UpdateFileType.Payload);
                }

                // Inventory and signature files are tracked only for packages with a Payload, so a
                // composite package, whose loader never sets Payload, gets no such entries. When
                // the deserialised model has an update whose Inventory equals the default name,
                // that update's AuthenticitySignature name replaces the default signature name.
                string inventoryJson = string.Format("{0}_inventory.json", _fixId);
                string signatureJson = string.Format("{0}_signature.json", _fixId);
                if (this.LabradorModel != null)
                {
                    var labradorUpdate = this.LabradorModel.Updates.FirstOrDefault(u => inventoryJson.Equals(u.Inventory, StringComparison.OrdinalIgnoreCase));
                    if (labradorUpdate != null)
                    {
                        inventoryJson = labradorUpdate.Inventory;
                        signatureJson = labradorUpdate.AuthenticitySignature;
                    }
                }

                UpdateFile.addFile(_updateFilesFound, Path.Combine(UpdateDirPath, inventoryJson), UpdateFileType.InventoryMetadata);
                UpdateFile.addFile(_updateFilesFound, Path.Combine(UpdateDirPath, signatureJson), UpdateFileType.SignatureMetadata);
            }

            if (!string.IsNullOrEmpty(RevisionHistoryFile))
            {
                UpdateFile.addFile(_updateFilesFound, Path.Combine(UpdateDirPath, RevisionHistoryFile), UpdateFileType.History);
            }

            UpdateFile.addFile(_updateFilesFound, Path.Combine(UpdateDirPath, string.Format("{0}.txt", FixId)), UpdateFileType.Readme);
        }

        /// <summary>
        /// Entries that do not fit _ApplicableMtPattern are dropped, and matched codes are
        /// upper-cased.
        /// </summary>
        public static string[] ReadApplicableMTs(XmlNodeList propertyArrayNodes)
        {
            string[] valueTexts = GetXmlPropertyArrayValues(propertyArrayNodes, "applicableMachineTypes");
            List<string> mts = new List<string>();

            if (valueTexts != null)
            {
                foreach (string valueText in valueTexts)
                {
                    var matches = _ApplicableMtPattern.Matches(valueText);
                    if (matches != null && matches.Count > 0)
                    {
                        mts.Add(transformMT(matches[0].Groups[1].Value));
                    }
                }
            }

            return mts.ToArray();
        }

        /// <summary>
        /// Unlike the XML variant, entries that do not match are kept whole and nothing is
        /// upper-cased; callers upper-case through AddApplicableMT or transformMT. This lets plain
        /// codes added by _saveAsWithExtraMTsInJson be read back. A null array gives an empty
        /// result.
        /// </summary>
        public static string[] ReadApplicableMTs(JArray jMachineTypes)
        {
            //Example: [ "Evritra ThinkSystem ST250 V2-[7Y46]-","Evritra ThinkSystem ST250 V2-[7Y47]-"]
            if (jMachineTypes != null)
            {
                return jMachineTypes.ToObject<List<string>>().Select(x => _ApplicableMtPattern.IsMatch(x) ? _ApplicableMtPattern.Match(x).Groups[1].Value : x).ToArray();
            }

            return new string[0];
        }

        /// <summary>
        /// Try to reload data from meta-file
        /// </summary>
        /// <param name="force"></param>
        /// <returns></returns>
        public bool reload(bool force = false)
        {
            if (File.Exists(_metaFilePath))
            {
                FileInfo info = new FileInfo(_metaFilePath);
                if (!info.LastWriteTimeUtc.Equals(_metaFileSignature) | force)
                {
                    _metaFileSignature = info.LastWriteTimeUtc;
                    _metaChecksum = MiscUtil.sha1file(_metaFilePath);

                    if(Flavor == UpdatePackageFlavor.Legacy)
                    {
                        _loadXmlUpdate();
                    }
                    else
                    {
                        _loadJsonUpdate();
                    }
                }
                _bLoaded = true;

                return true;
            }
            else
            {
                throw new Exception(string.Format("Meta file {0} does not exist", _metaFilePath));
            }
        }

        /// <summary>
        /// Reads the JSON index into Component, Build, Version, Type, history file and date. It
        /// then either builds micro-updates from the index's Updates list or loads this package's
        /// own signature and inventory files, rebuilds the machine-type and OS rows, and refreshes
        /// the tracked files. Any failure is logged and rethrown as a single exception naming the
        /// metafile.
        /// </summary>
        private void _loadJsonUpdate()
        {
            JObject jRoot = null;
            try
            {
                string metaText = FileUtility.ReadAllTextThreadSafe(_metaFilePath);

                try
                {
                    // A metafile that will not deserialise into the model only logs a warning.
                    // LabradorModel then keeps its earlier value (null on the first load), and the
                    // later steps that need the model are skipped.
                    LabradorModel = JsonConvert.DeserializeObject<LabradorModel>(metaText);
                }
                catch (Exception ex)
                {
                    string warning = string.Format("Failed to parse update file into Labrador Object {0}: {1}", Path.GetFileName(_metaFilePath), ex.Message);
                    LoggerWacPlugin.GetSingleton().Logger.Warn(warning);
                }

                jRoot = JsonUtil.loadJObject(metaText);
                JObject jOem = JsonUtil.getJObjectValue(jRoot, "Oem");

                Component = JsonUtil.getStringValue(jOem, "Description");
                //trim unwanted string "XXX For XXXX" from Description
                var matches = _NamePattern.Matches(Component);
                // Only the first match is used; a name with no 'For …' clause keeps its full
                // Description text.
                if (matches != null && matches.Count > 0)
                {
                    Component = matches[0].Groups[1].Value;
                }

                //Version : BuildNumber-Version
                var utvalue = JsonUtil.getStringValue(jOem, "Version");
                // Only the first hyphen splits: '12A-3.40' gives Build '12A' and Version '3.40',
                // and '1-2-3' gives Build '1' and Version '2-3'.
                var idx = utvalue.IndexOf("-");
                if (idx >= 0)
                {
                    Build = utvalue.Substring(0, idx);
                    Version = utvalue.Substring(idx + 1);
                }
                else
                {
                    //some package only fill version, build number is here for Firmware
                    Build = string.Empty;
                    Version = utvalue;
                    // Firmware fix IDs (containing '_fw_' after the first character) whose model
                    // has exactly one update with exactly one inventory entry build Build from the
                    // second part of that entry's SoftwareId and the first part of its Version.
                    // For example SoftwareId 'A-B-C' and Version 'X-Y' give Build 'BX'.
                    if (_fixId.IndexOf("_fw_") > 0 &&
                        LabradorModel != null && LabradorModel.Updates.Length == 1)
                    {
                        if (LabradorModel.Updates[0].Oem?.Inventory?.Length == 1)
                        {
                            var inv = LabradorModel.Updates[0].Oem?.Inventory[0];
                            var softwareIds = inv.SoftwareId.Split('-');
                            var versions = inv.Version.Split('-');
                            if (versions.Length > 1 && softwareIds.Length > 2)
                            {
                                Build = (softwareIds[1] + versions[0]);
                            }
                        }
                    }
                }

                //dummy value, driver or firmware
                if (_fixId.IndexOf("_fw_") > 0)
                {
                    // Type is decided by the fix ID alone; _parseOemInventory later reads it to
                    // choose how SoftwareId values are split.
                    Type = TypeOptions.NosFirmware;
                }
                else
                {
                    Type = TypeOptions.Driver;
                }

                // Only the first ChangeHistory entry is kept.
                JArray docFiles = JsonUtil.getJArrayValue(jOem, "DocumentationFiles", "ChangeHistory");
                if (docFiles != null && docFiles.Count > 0)
                {
                    RevisionHistoryFile = docFiles[0].ToString();
                }

                setDateTime(JsonUtil.getStringValue(jOem, "ReleaseDate"));

                var inventoryJsonFile = Path.Combine(UpdateDirPath, string.Format("{0}_inventory.json", _fixId));
                // No own inventory file and no parent marks a composite package. The Parent check
                // keeps a micro-update with a missing inventory from being treated as a composite;
                // it goes to the else branch and fails there.
                if (!File.Exists(inventoryJsonFile) && this.Parent == null)
                {
                    // Update_index.json only exists for single piece of update package
                    JArray jMicroDrums = JsonUtil.getJArrayValue(jRoot, "Updates");
                    List<UpdatePackage> microDrumList = new List<UpdatePackage>();
                    if (jMicroDrums != null && jMicroDrums.Count > 0)
                    {
                        foreach (JObject jEntity in jMicroDrums)
                        {
                            var inventoryName = JsonUtil.getStringValue(jEntity, "Inventory");
                            // An inventory name 'x_inventory.json' gives micro fix ID 'x' and
                            // metafile 'micro/x_index.json' under this package's folder.
                            var microFixId = inventoryName.Remove(inventoryName.LastIndexOf("_inventory.json"));
                            var microFile = Path.Combine(UpdateDirPath, "micro", string.Format("{0}_index.json", microFixId));
                            // Uses the private constructor directly, so micro-updates skip the
                            // name check and the cache used by ParseFromFile.
                            var microDrum = new UpdatePackage(microFile);
                            // Parent must be set before reload: it sends this package into the
                            // else branch above, lets Version fall back, and lets setDateTime and
                            // _parseOemInventory push the date and Category up to this package.
                            microDrum.Parent = this;
                            // reload either returns true or throws, so one failing micro-update
                            // ends the whole load through the catch at the end of this method.
                            if (microDrum.reload())
                            {
                                microDrumList.Add(microDrum);
                            }
                        }
                    }

                    _microUpdates = microDrumList;
                    if (_microUpdates.Count == 0)
                    {
                        throw new Exception("Not a valid update package, there is no valid inventory json or micro updates");
                    }
                }
                else
                {
                    // The signature file must be read first, because the inventory step uses
                    // _authenticityList for its integrity check and for the payload size and hash.
                    _loadFromSignatureJson(Path.Combine(UpdateDirPath, string.Format("{0}_signature.json", _fixId)));
                    _loadFromInventoryJson(inventoryJsonFile);
                }

                var applicableMTs = ReadApplicableMTs(JsonUtil.getJArrayValue(jOem, "ApplicableMachineTypes"));
                _applicableMTs.Clear();
                _mtOsArch.Clear();

                string[] osTypes = null;
                if (_microUpdates.Count == 0)
                {
                    // A leaf takes the OS values of its own driver files. A composite merges the
                    // distinct OS values of all micro-updates, starting from an empty array so the
                    // union has a seed.
                    osTypes = DriverFiles.Select(x => x.os).Distinct().ToArray();
                }
                else
                {
                    osTypes = _microUpdates.Select(x => x.DriverFiles.Select(y => y.os).Distinct()).Aggregate(new string[0], (a, b) => a.Union(b).Distinct().ToArray());
                }
                if (osTypes == null || osTypes.Length == 0)
                {
                    // Without any OS value each machine type still gets one row, with None.
                    osTypes = new string[] { OperatingSystemOptions.None };
                }

                // Produces every machine type and OS pair with architecture None; for example 2
                // machine types and 2 OS values give 4 rows.
                foreach (string mt in applicableMTs)
                {
                    this.AddApplicableMT(mt);
                    foreach (string os in osTypes)
                    {
                        addMtOsEntry(
                            transformMT(mt),
                            os,
                            OperatingSystemArchitectureOptions.None);
                    }
                }


                refreshPayloadFilesStatus();
            }
            catch (Exception e)
            {
                string message = string.Format("Failed to parse update file {0}: {1}", Path.GetFileName(_metaFilePath), e.Message);
                LoggerWacPlugin.GetSingleton().Logger.Info(message);
                // Rethrows as a plain Exception whose message includes the metafile name; messages
                // from the nested loaders are embedded in it.
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Checks the inventory file against its signature entry, first by byte size and then by
        /// SHA256 ignoring case, and quarantines it on any mismatch. The quarantine moves the file
        /// away, so the existence test in _loadFromInventoryJson then fails and the load throws.
        /// With no file or no matching entry nothing is checked.
        /// </summary>
        private void _checkInventoryJsonIntegrity(string inventoryJsonPath)
        {
            if(!File.Exists(inventoryJsonPath))
            {
                return;
            }

            var inventoryJson = Path.GetFileName(inventoryJsonPath);
            var authSign = this._authenticityList.FirstOrDefault(x => inventoryJson.Equals(x.FileName, StringComparison.OrdinalIgnoreCase));
            if (authSign != null)
            {
                FileInfo fInfo = new FileInfo(inventoryJsonPath);
                if(fInfo.Length != (long)authSign.SizeBytes)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to check file integrity {0}, different file size", inventoryJsonPath);
                    UpdateFile.quarantineFile(inventoryJsonPath);
                }
                else
                {
                    string checksum = UpdateFile.calculateChecksum(UpdateFileChecksumAlgorithm.SHA256, inventoryJsonPath);
                    if(!authSign.Sha256.Equals(checksum, StringComparison.OrdinalIgnoreCase))
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to check file integrity {0}, different checksum", inventoryJsonPath);
                        UpdateFile.quarantineFile(inventoryJsonPath);
                    }
                }
            }
        }

        /// <summary>
        /// Turns each Inventory element into a driver-file record on uPackage, splitting SoftwareId
        /// differently for drivers and for other types. For other types it also sets Category and,
        /// for the XFirmware categories, Component and SoftwareElementID from the first element
        /// that is split. Null arguments throw, and an empty array adds nothing.
        /// </summary>
        private void _parseOemInventory(JArray jInvs, UpdatePackage uPackage)
        {
            if (jInvs == null || uPackage == null)
            {
                throw new ArgumentNullException();
            }

            // just a symbol, this could exist for a header file or multiplied update package, etc; different from being empty
            if (jInvs != null && jInvs.Count > 0)
            {
                foreach (JObject jInventory in jInvs)
                {
                    var device = JsonUtil.getStringValue(jInventory, "SoftwareId");
                    var version = JsonUtil.getStringValue(jInventory, "Version");
                    var os = JsonUtil.getStringValue(jInventory, "OperatingSystem");
                    if (string.IsNullOrEmpty(os))
                    {
                        // 'ANYOS' resolves through ParseOsType to None.
                        os = "ANYOS";   // any OS
                    }

                    // Type was set in _loadJsonUpdate from the fix ID, so packages with '_fw_' in
                    // it take the else branch.
                    if (Type == TypeOptions.Driver)
                    {
                        var items = device.Split('_');
                        if (items.Length >= 3)
                        {
                            // With the example in the next comment, a SoftwareId
                            // '<a>_<drv>_1414-F530-15AD-07B5-VEN_1000&DEV_0073-17AA-4321' gives
                            // driver file '<drv>.sys'. Splitting the third part on '-' gives 7
                            // pieces, so HardwareID gets '1414', 'F530', '07B5', '15AD' (third and
                            // fourth swapped) and 'VEN_1000&DEV_0073' is passed as the third
                            // argument. SoftwareIds with fewer than 3 underscore parts or fewer
                            // than 5 hyphen pieces are skipped silently.
                            var driverFile = items[1] + ".sys";
                            items = items[2].Split('-');  //1414-F530-15AD-07B5-VEN_1000&DEV_0073-17AA-4321

                            if (items.Length >= 5)
                            {
                                HardwareID hID = new HardwareID(items[0], items[1], items[3], items[2]);
                                uPackage.addDriverFile(driverFile, version, items[4], OperatingSystemOptions.ParseOsType(os), hID);
                            }
                        }
                    }
                    else // provide the category component and fileName 
                    {
                        var items = device.Split('-');
                        if (items.Length >= 3)
                        {
                            // Category is taken only from the first element that is split, and
                            // only while it is empty. With the example below, splitting on '-'
                            // gives 7 pieces, so Category becomes 'EXE'.
                            if (string.IsNullOrEmpty(this.Category))
                            {
                                // For V3 JSON format, EXE-CORE-RML_TOOL_BASIS-2.00.0-Bulletin_Package-TC3_C36459-1.04.00
                                //                            CAT-ID-Component-Version-other-MachineType-SpecialVersion
                                //                             0  1      2       3      .. 5
                                this.Category = items[0];
                                //trim sub-category for FPGA
                                if (StringComparer.OrdinalIgnoreCase.Equals(this.Category, "FPGA"))
                                {
                                    if (StringComparer.OrdinalIgnoreCase.Equals(items[1], "IHFG"))
                                    {
                                        this.Category = "HPM-FPGA";
                                    }
                                    if (StringComparer.OrdinalIgnoreCase.Equals(items[1], "IHFS"))
                                    {
                                        this.Category = "SCM-FPGA";
                                    }
                                }

                                // Also sets an empty Category on the composite parent, so the
                                // composite reports the category of its first micro-update with
                                // one.
                                if (this.Parent != null && string.IsNullOrEmpty(this.Parent.Category))
                                {
                                    this.Parent.Category = this.Category;
                                }

                                // For XFirmware categories the category also becomes the
                                // Component, and the second piece becomes SoftwareElementID. The
                                // BMC category is then renamed to the XCC category, after
                                // Component has already taken the BMC name.
                                if (XFirmwareUpdate.IsXFirmware(this.Category))
                                {
                                    this.Component = this.Category;
                                    this.SoftwareElementID = items[1];
                                    if (this.Category.Equals(XFirmwareUpdate.BMC.Category))
                                    {
                                        this.Category = XFirmwareUpdate.XCC.Category;
                                    }
                                }
                            }

                            // Exactly 6 pieces 'A-B-C-D-E-F' give HardwareID(B, C, E, D), an empty
                            // file name and F as the third argument. Any other count of 3 or more
                            // uses the second piece as file name and the last piece, so the
                            // 7-piece example above gives 'CORE' and '1.04.00'.
                            if (items.Length == 6)
                            {
                                // add fileName which will be matched in UpdatePackage.DriverFiles
                                HardwareID metaInfo = new HardwareID(items[1], items[2], items[4], items[3]);
                                uPackage.addDriverFile(string.Empty, version, items[5], OperatingSystemOptions.ParseOsType(os), metaInfo);
                            }
                            else
                            {
                                uPackage.addDriverFile(items[1], version, items[items.Length - 1], OperatingSystemOptions.ParseOsType(os));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the per-package inventory JSON into date, reboot text, prerequisites, payload name
        /// and folder, fallback Component, payload size and hash, and driver files. A missing or
        /// quarantined file throws before the try, and the calling loader wraps that message.
        /// </summary>
        private void _loadFromInventoryJson(string inventoryJsonPath = null)
        {
            if (string.IsNullOrEmpty(inventoryJsonPath))
            {
                inventoryJsonPath = Path.Combine(UpdateDirPath, string.Format("{0}_inventory.json", _fixId));
            }

            _checkInventoryJsonIntegrity(inventoryJsonPath);

            if (!File.Exists(inventoryJsonPath))
            {
                string message = string.Format("Cannot find inventory json at {0}", inventoryJsonPath);
                LoggerWacPlugin.GetSingleton().Logger.Warn(message);

                throw new Exception(message);
            }

            JObject jRoot = null;
            try
            {
                jRoot = JsonUtil.loadJObject(File.ReadAllText(inventoryJsonPath));

                // setDateTime ignores a missing ReleaseDate, so the index date stays unless the
                // inventory gives its own.
                setDateTime(JsonUtil.getStringValue(jRoot, "ReleaseDate"));

                JObject jOem = JsonUtil.getJObjectValue(jRoot, "Oem");
                //Older labrador update-package uses "Y"
                RebootRequired = JsonUtil.getStringValue(jOem, "ActivationMethod");

                JArray jPrerequisites = JsonUtil.getJArrayValue(jOem, "Prerequisites");
                if (jPrerequisites != null && jPrerequisites.Count > 0)
                {
                    // Each prerequisite element contributes its FixId value.
                    _preReq = jPrerequisites.Select(x => JsonUtil.getStringValue(x, "FixId")).ToArray();
                }

                string payload = JsonUtil.getStringValue(jRoot, "Payload");
                // 'sub\p.bin' gives Payload 'p.bin' and PayloadRelativePath 'sub'; a bare name
                // gives an empty relative path.
                Payload = Path.GetFileName(payload);
                PayloadRelativePath = Path.GetDirectoryName(payload);

                // Component should be Parent's Description, defining Update Package
                if (string.IsNullOrEmpty(Component))
                {
                    Component = JsonUtil.getStringValue(jRoot, "Description");
                }

                if (!string.IsNullOrEmpty(Payload))
                {
                    var authItem = this._authenticityList.FirstOrDefault(x => Payload.Equals(x.FileName, StringComparison.OrdinalIgnoreCase));
                    if(authItem != null)
                    {
                        // Bytes are converted to KB by integer division, with a minimum of 1 for
                        // any non-empty file: 500 bytes gives 1 and 2048 bytes gives 2.
                        PayloadSize = authItem.SizeBytes / 1024;
                        if (PayloadSize < 1 && authItem.SizeBytes > 0)
                        {
                            PayloadSize = 1;
                        }

                        _checksumAlgorithm = UpdateFileChecksumAlgorithm.SHA256;
                        _payloadChecksum = authItem.Sha256;
                    }
                }

                // Cleared before parsing so that a reload does not pile up driver files from
                // earlier loads.
                clearDriverFiles();
                JArray jInvs = JsonUtil.getJArrayValue(jRoot, "Inventory");
                _parseOemInventory(jInvs, this);
            }
            catch (Exception e)
            {
                string message = string.Format("Failed to parse update inventory json file {0}: {1}", Path.GetFileName(_metaFilePath), e.Message);
                LoggerWacPlugin.GetSingleton().Logger.Info(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Fills _authenticityList from the signature JSON. A missing file only logs a warning and
        /// returns before the list is cleared, so entries from an earlier load remain. Parse errors
        /// are logged and rethrown with the metafile name.
        /// </summary>
        private void _loadFromSignatureJson(string signatureJsonPath = null)
        {
            if (string.IsNullOrEmpty(signatureJsonPath))
            {
                signatureJsonPath = Path.Combine(UpdateDirPath, string.Format("{0}_signature.json", _fixId));
            }

            if(!File.Exists(signatureJsonPath))
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn("Cannot find signature json at {0}", signatureJsonPath);

                return;
            }

            _authenticityList.Clear();

            try
            {
                var jsonRoot = JsonUtil.loadJObject(File.ReadAllText(signatureJsonPath));
                JArray jAuth = JsonUtil.getJArrayValue(jsonRoot, "AuthenticitySignature");

                // example is in AuthenticitySignature.json
                // [0] file signature

                if (jAuth != null)
                {                    
                    foreach (JObject jSignItem in jAuth)
                    {
                        // Each array element is an object whose first property is named after a
                        // file. Its value must be an array whose first object holds Fingerprint,
                        // UID and Signature, with SizeBytes and Sha-256 under Oem. A value that is
                        // not an array raises an exception, which the catch turns into a load
                        // failure.
                        var prop = jSignItem.Properties().FirstOrDefault();
                        if(prop != null && !string.IsNullOrEmpty(prop.Name) && prop.Value != null)
                        {
                            AuthenticitySignature aSign = new AuthenticitySignature(prop.Name);
                            var jVal = ((prop.Value as JArray)[0] as JObject);

                            aSign.Fingerprint = JsonUtil.getStringValue(jVal, "Fingerprint");
                            aSign.UID = JsonUtil.getStringValue(jVal, "UID");
                            aSign.SizeBytes = JsonUtil.getLongValue(jVal, new string[] { "Oem", "SizeBytes" });
                            aSign.Sha256 = JsonUtil.getStringValue(jVal, new string[] { "Oem", "Sha-256" });
                            aSign.Signature = JsonUtil.getStringValue(jVal, "Signature");

                            _authenticityList.Add(aSign);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string message = string.Format("Failed to parse update signature json file {0}: {1}", Path.GetFileName(_metaFilePath), e.Message);
                LoggerWacPlugin.GetSingleton().Logger.Info(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Reads the XML metafile's PROPERTY values into the descriptive fields, payload name, size
        /// and checksum, and driver files, then reads the PROPERTY.ARRAY values into machine types,
        /// MT/OS/arch rows and the three prerequisite lists, and finally refreshes the tracked
        /// files. A missing numeric property or a missing orderedMachineTypeList throws, and the
        /// catch rethrows with the file name.
        /// </summary>
        private void _loadXmlUpdate()
        {
            XmlDocument xD = new XmlDocument();
            xD.XmlResolver = null;  //Disabled the resolver and parser will completely ignore any external resources

            try
            {
                XmlUtility.LoadXmlThreadSafe(xD, _metaFilePath);

                // PROPERTY and PROPERTY.ARRAY are separate tag names, so scalar and array lookups
                // search different node lists.
                XmlNodeList propertyNodes = xD.GetElementsByTagName("PROPERTY");

                Component = _getXmlPropertyValue(propertyNodes, "Name");
                //trim unwanted string "XXX For XXXX" from Description, unwanted due to Repocomparison
                var matches = _NamePattern.Matches(Component);
                if(matches != null && matches.Count > 0)
                {
                    Component = matches[0].Groups[1].Value;
                }

                SoftwareElementID = _getXmlPropertyValue(propertyNodes, "SoftwareElementID");
                // The literal 'BUIL', compared ignoring case, is stored as no SoftwareElementID.
                if(SoftwareElementID != null && "BUIL".Equals(SoftwareElementID, StringComparison.OrdinalIgnoreCase))
                {
                    SoftwareElementID = null;
                }
                Version = _getXmlPropertyValue(propertyNodes, "Version");
                // Only the first pattern that matches is applied; when neither matches, Version
                // keeps the full property text.
                foreach(var versionPat in _VersionPatterns)
                {
                    var matches2 = versionPat.Matches(Version);
                    if (matches2 != null && matches2.Count > 0)
                    {
                        Version = matches2[0].Groups[1].Value;
                        break;
                    }
                }
                Build = _getXmlPropertyValue(propertyNodes, "buildNumber");
                //BUILDNM
                if("BUILDNM".Equals(Build))
                {
                    // The literal 'BUILDNM' is stored as an empty build number; the comparison is
                    // case-sensitive.
                    Build = string.Empty;
                }

                //"yyyyMMddHHmmss.SSSSSSsUtc"
                setDateTime(_getXmlPropertyValue(propertyNodes, "releaseDate"));

                // int.Parse throws on a missing or non-numeric code, which fails the whole load;
                // unknown numeric codes become their decimal text.
                Type = TypeOptions.parse(int.Parse(_getXmlPropertyValue(propertyNodes, "type")));
                Category = _getXmlPropertyValue(propertyNodes, "category");
                Severity = SeverityOptions.parse(int.Parse(_getXmlPropertyValue(propertyNodes, "severity")));
                RebootRequired = RebootOptions.parse(int.Parse(_getXmlPropertyValue(propertyNodes, "rebootRequired")));

                Payload = _getXmlPropertyValue(propertyNodes, "payload");
                PayloadSize = ulong.Parse(_getXmlPropertyValue(propertyNodes, "size"));
                try
                {
                    // crcType is optional. When it is missing or invalid the exception is
                    // swallowed and the algorithm keeps its previous value.
                    _checksumAlgorithm = (UpdateFileChecksumAlgorithm)int.Parse(_getXmlPropertyValue(propertyNodes, "crcType"));
                }
                catch (Exception)
                {
                }

                try
                {
                    // Short checksums are left-padded with zeros to 8 characters, so '1a2b'
                    // becomes '00001a2b'. A missing crc raises on the null value and is swallowed,
                    // leaving the previous checksum.
                    _payloadChecksum = _getXmlPropertyValue(propertyNodes, "crc").PadLeft(8, '0');
                }
                catch (Exception)
                {
                }

                RevisionHistoryFile = _getXmlPropertyValue(propertyNodes, "revisionHistoryFile");

                XmlNodeList propertyArrayNodes = xD.GetElementsByTagName("PROPERTY.ARRAY");
                string[] values = GetXmlPropertyArrayValues(propertyArrayNodes, "driverFiles");
                string[] values2 = GetXmlPropertyArrayValues(propertyArrayNodes, "driverFilesOS");
                string[] values3 = GetXmlPropertyArrayValues(propertyArrayNodes, "driverFilesClassification");
                clearDriverFiles();
                if (values != null)
                {
                    for (int index = 0; index < values.Length; ++index)
                    {
                        // The three driver arrays are matched by index; missing classification or
                        // OS entries for an index give null, while non-numeric codes throw.
                        var classification = values3 != null && index < values3.Length ? ClassificationOptions.parse(int.Parse(values3[index])) : null;
                        var os = values2 != null && index < values2.Length ? OperatingSystemOptions.parse(int.Parse(values2[index])) : null;

                        // values[index]=><fileName>-#<version>
                        // 1821-F530-15AD-07B4-VEN_15B3&DEV_1015-17AA-2053-16.236.20.00-1565449390
                        string[] items = values[index].Split(new string[] { "-#" }, StringSplitOptions.None);
                        // Only values with exactly one '-#' separator become driver files; the
                        // others are skipped.
                        if (items != null && items.Length == 2)
                        {
                            addDriverFile(items[0], items[1], classification, os);
                        }
                    }
                }

                string[] applicableMTs = ReadApplicableMTs(propertyArrayNodes);
                _applicableMTs.Clear();
                foreach (string mt in applicableMTs)
                {
                    this.AddApplicableMT(mt);
                }

                // Mapping Tuple <Mt, Os, Architecture>
                string[] orderedMachineTypeValues = GetXmlPropertyArrayValues(propertyArrayNodes, "orderedMachineTypeList");
                string[] orderedOSValues = GetXmlPropertyArrayValues(propertyArrayNodes, "orderedOSList");
                string[] orderedArchitectureValues = GetXmlPropertyArrayValues(propertyArrayNodes, "orderedOSArchitectureList");

                //OS should be per MT; Architecture should be per MT & OS
                _mtOsArch.Clear();
                // orderedMachineTypeList is required, because a null array fails on Length. OS and
                // architecture are optional per index and are stored as names here, whereas
                // _saveAsWithExtraMTsInXml keeps the raw codes.
                for (int i = 0; i < orderedMachineTypeValues.Length; i++)
                {
                    var MT = transformMT(orderedMachineTypeValues[i]);

                    var OS = orderedOSValues != null && i < orderedOSValues.Length ?
                            OperatingSystemOptions.parse(int.Parse(orderedOSValues[i])) :
                            null;

                    var Arch = orderedArchitectureValues != null && i < orderedArchitectureValues.Length ?
                            OperatingSystemArchitectureOptions.parse(int.Parse(orderedArchitectureValues[i])) :
                            null;

                    addMtOsEntry(MT, OS, Arch);
                }

                // Each list stays null when its property array is absent.
                _preReq = GetXmlPropertyArrayValues(propertyArrayNodes, "preReq");
                _preReqAnyGreaterOrEqual = GetXmlPropertyArrayValues(propertyArrayNodes, "preReqAnyGreaterOrEqual");
                _coReq = GetXmlPropertyArrayValues(propertyArrayNodes, "coReq");

                refreshPayloadFilesStatus();
            }
            catch (Exception e)
            {
                /// avoid xml of other update package; the error will report in hwdive;
                /// here we show the exception to show which qualified pacakage are showing error
                string message = string.Format("Failed to parse update XML file {0}: {1}", Path.GetFileName(_metaFilePath), e.Message);
                LoggerWacPlugin.GetSingleton().Logger.Info(message);
                throw new Exception(message);  // in case of xmlexception is not serializable
            }
        }

        /// <summary>
        /// Try to calculate a (MT, OS, Architecture) supports based on micro requests and inherited support in original package
        /// Blank in micro-request means all on the same layer
        /// Blank in inherited support means unlimited
        /// Part blank: for example, micro MT list contains a,b,c,d; original MTs are x,y; If Micro OS is w, OS in original package is z, instead of a,b,c,d images will be updated for "xyw"
        /// </summary>
        /// <param name="deviceMTs"></param>
        /// <param name="deviceOSs"></param>
        /// <param name="deviceArchitecs"></param>
        /// <returns></returns>
        private static Tuple<string[], Tuple<string, string, string>[]> _calculateMTs(string[] addMTs, string[] currentApplicableMTs, Tuple<string, string, string>[] currentMtOsArchMaps)
        {
            if (addMTs == null)
            {
                throw new ArgumentNullException("addMTs");
            }

            if (currentApplicableMTs == null)
            {
                throw new ArgumentNullException("currentApplicableMTs");
            }

            if (currentMtOsArchMaps == null)
            {
                throw new ArgumentNullException("mtOsArchMaps");
            }

            addMTs = addMTs.Select(x => transformMT(x)).ToArray();
            string[] differences = addMTs.Where(x => !currentApplicableMTs.Contains(x)).ToArray();
            string[] currentOSArrays = currentMtOsArchMaps.Select(x => x.Item2).Distinct().ToArray();
            string[] currentArchitectureArrays = currentMtOsArchMaps.Select(x => x.Item3).Distinct().ToArray();

            // The comparison is against numeric code text, which matches rows read raw from the
            // XML; rows holding OS names do not match and keep their values.
            if (currentOSArrays.Intersect(OperatingSystemOptions.PureWindows.Select(x => OperatingSystemOptions.reverseParse(x).ToString())).Count() > 0)
            {
                //force os/architecture row to old
                currentOSArrays = new string[] { OperatingSystemOptions.reverseParse(OperatingSystemOptions.None).ToString() };
                currentArchitectureArrays = new string[] { OperatingSystemArchitectureOptions.reverseParse(OperatingSystemArchitectureOptions.None).ToString() };
            }

            List<Tuple<string, string, string>> mappingMtOsArchs = new List<Tuple<string, string, string>>();
            // Rows are made for every added machine type, including ones already applicable, as
            // the cross product of the OS and architecture values; a missing list contributes one
            // null column instead.
            foreach (var currentMt in addMTs)
            {
                if (currentOSArrays != null && currentOSArrays.Length > 0)
                {
                    foreach (var currentOs in currentOSArrays)
                    {
                        if (currentArchitectureArrays != null && currentArchitectureArrays.Length > 0)
                        {
                            foreach (var currentArch in currentArchitectureArrays)
                            {
                                mappingMtOsArchs.Add(Tuple.Create(currentMt, currentOs, currentArch));
                            }
                        }
                        else
                        {
                            mappingMtOsArchs.Add(Tuple.Create(currentMt, currentOs, (string)null));
                        }
                    }
                }
                else
                {
                    if (currentArchitectureArrays != null && currentArchitectureArrays.Length > 0)
                    {
                        foreach (var currentArch in currentArchitectureArrays)
                        {
                            mappingMtOsArchs.Add(Tuple.Create(currentMt, (string)null, currentArch));
                        }
                    }
                    else
                    {
                        mappingMtOsArchs.Add(Tuple.Create(currentMt, (string)null, (string)null));
                    }
                }
            }

            return Tuple.Create(
                differences.Length > 0 ? differences : null,
                mappingMtOsArchs.Count > 0 ? mappingMtOsArchs.ToArray() : null);
        }

        /// <summary>
        /// Updates only the in-memory lists, not the metafile. The current rows hold OS names,
        /// which do not equal the numeric codes tested in _calculateMTs, so their values are copied
        /// as they are. The result is true for any non-empty input, because each machine type
        /// yields at least one row, and false for an empty array.
        /// </summary>
        public bool AddExtraMTs(string[] mts)
        {
            var changedMtTuple = _calculateMTs(mts, this.ApplicableMTs, this.MtOsArch);
            if (changedMtTuple.Item1 != null)
            {
                _applicableMTs.AddRange(changedMtTuple.Item1);
            }
            if (changedMtTuple.Item2 != null)
            {
                foreach (var x in changedMtTuple.Item2)
                {
                    addMtOsEntry(x.Item1, x.Item2, x.Item3);
                }
            }

            return changedMtTuple.Item1 != null || changedMtTuple.Item2 != null;
        }

        /// <summary>
        /// 1. This function will UpdateFilesFound to new meta-file (only) and return path
        /// 2. For FIR packages, there is no deviceOS, deviceArchitecture requirement, PreReq, PreReqAnyGreaterOrEqual and CoReq,
        /// only MTs are extended in host firmware.xml. The host firmware.xml is part of url which the request packages are based
        /// 3. For uXSP and UpdateXpress packages, consider 
        /// (a) PreReq: includes begin and end version; changing MT is similar to changing server; strict, only deal with firmware.xml, but not packages outside firmware.xml
        /// (b) PreReqAnyGreaterOrEqual, only specified installedVersion is replaced
        /// 4. For change in MT, only simple names (UpdateXpress_withoutDockerSED) are allowed, we don't need apply it to Options first
        /// 5. For Source data package, place it directly under SystemUpdate folder
        /// </summary>
        /// <param name="deviceMTs"></param>
        /// <param name="targetDirPath"></param>
        /// <returns></returns>
        public string SaveAsWithExtraMTs(string[] addMTs, string targetDirPath = null, string[] microFixIds = null, string microRelativePath = null)
        {
            if (addMTs == null)
            {
                throw new ArgumentNullException("addMTs");
            }

            if (Flavor == UpdatePackageFlavor.Legacy)
            {
                return _saveAsWithExtraMTsInXml(addMTs, targetDirPath);
            }

            return this._saveAsWithExtraMTsInJson(addMTs, targetDirPath, microFixIds, microRelativePath);
        }

        /// <summary>
        /// Adds each machine type missing from Oem.ApplicableMachineTypes as plain text, not in the
        /// '-[MT]-' form, and writes the result under the same file name. For the JSON layout it
        /// then does the same for the selected micro-updates.
        /// </summary>
        private string _saveAsWithExtraMTsInJson(string[] addMTs, string targetDirPath, string[] microFixIds = null, string microRelativePath = null)
        {
            if (addMTs == null)
            {
                throw new ArgumentNullException("addMTs");
            }

            addMTs = addMTs.Select(x => transformMT(x)).ToArray();

            if (targetDirPath == null)
            {
                targetDirPath = AppConfig.GetAppTempPath(null);
            }
            string newMetaFilePath = Path.Combine(targetDirPath, this.MetaFileName);
            JObject jsonRoot = JsonUtil.loadJObject(FileUtility.ReadAllTextThreadSafe(_metaFilePath));
            var jsonApplicableMTs = JsonUtil.getJArrayValue(jsonRoot, "Oem", "ApplicableMachineTypes");
            foreach(var mt in addMTs)
            {
                // Existing entries are usually in 'Name-[MT]-' form, so a code is seen as present
                // only when an entry is exactly that code, ignoring case; appending an existing
                // code again is prevented only for plain entries.
                if(!jsonApplicableMTs.Any(x => x.ToString().Equals(mt, StringComparison.OrdinalIgnoreCase)))
                {
                    jsonApplicableMTs.Add(mt);
                }
            }
            // The file is written even when no machine type was added.
            FileUtility.WriteAllTextThreadSafe(newMetaFilePath, jsonRoot.ToString());

            if(Flavor == UpdatePackageFlavor.Labrador)
            {
                // reload is not necessary for micro-update package
                foreach (UpdatePackage microUpdate in this.MicroUpdates.Where(f => microFixIds == null || microFixIds.Any(m => m.EndsWith(f.FixId, StringComparison.OrdinalIgnoreCase))))
                {
                    // Micro-update metafiles go into targetDirPath, or into microRelativePath
                    // under it when that is given. The nested call passes no filter, so each
                    // micro-update handles all of its own micro-updates.
                    microUpdate._saveAsWithExtraMTsInJson(addMTs, string.IsNullOrEmpty(microRelativePath) ? targetDirPath : Path.Combine(targetDirPath, microRelativePath));
                }
            }

            return newMetaFilePath;
        }

        /// <summary>
        /// Loads the XML again from disk, appends applicable-MT values and ordered MT/OS/arch
        /// values as new VALUE nodes, and saves the result under the original file name.
        /// </summary>
        private string _saveAsWithExtraMTsInXml(string[] addMTs, string targetDirPath = null)
        {
            if (addMTs == null)
            {
                throw new ArgumentNullException("addMTs");
            }

            addMTs = addMTs.Select(x => transformMT(x)).ToArray();

            if (targetDirPath == null)
            {
                targetDirPath = AppConfig.GetAppTempPath(null);
            }
            string newMetaFilePath = Path.Combine(targetDirPath, MetaFileName);

            XmlDocument xD = new XmlDocument();
            xD.XmlResolver = null;
            XmlUtility.LoadXmlThreadSafe(xD, _metaFilePath);
            XmlNodeList propertyArrayNodes = xD.GetElementsByTagName("PROPERTY.ARRAY");
            string[] applicableMTs = ReadApplicableMTs(propertyArrayNodes);

            List<Tuple<string, string, string>> currentMtOsArchs = new List<Tuple<string, string, string>>();
            string[] orderedMachineTypeValues = GetXmlPropertyArrayValues(propertyArrayNodes, "orderedMachineTypeList");
            string[] orderedOSValues = GetXmlPropertyArrayValues(propertyArrayNodes, "orderedOSList");
            string[] orderedArchitectureValues = GetXmlPropertyArrayValues(propertyArrayNodes, "orderedOSArchitectureList");
            // Rows keep the raw numeric OS and architecture codes, with missing entries as empty
            // strings; this is the form the Windows check in _calculateMTs compares against.
            for (int i = 0; i < orderedMachineTypeValues.Length; i++)
            {
                var MT = transformMT(orderedMachineTypeValues[i]);

                var OS = orderedOSValues != null && i < orderedOSValues.Length ? orderedOSValues[i] : null;

                var Arch = orderedArchitectureValues != null && i < orderedArchitectureValues.Length ? orderedArchitectureValues[i] : null;

                currentMtOsArchs.Add(Tuple.Create(MT, OS != null ? OS : string.Empty, Arch != null ? Arch : string.Empty));
            }

            Tuple<string[], Tuple<string, string, string>[]> extraMtOsArchs = _calculateMTs(addMTs, applicableMTs, currentMtOsArchs.ToArray());
            if (extraMtOsArchs.Item1 != null && extraMtOsArchs.Item1.Length > 0)
            {
                // Display names for the new machine types come from ServerTypes, keyed by
                // upper-cased MT.
                Dictionary<string, SystemTypeEntry> machineList = ServerTypes.GetSingleton().GetServerTypes(extraMtOsArchs.Item1).ToDictionary(x => (transformMT(x.MT)), x => x);

                XmlNode propertyValueArrayNode = GetXmlPropertyValueArrayNode(propertyArrayNodes, "applicableMachineTypes");
                foreach (string mt in extraMtOsArchs.Item1)
                {
                    XmlNode valueNode = xD.CreateNode(XmlNodeType.Element, "VALUE", null);
                    // A machine type unknown to ServerTypes is written as '-[MT]-' with an empty
                    // name, which _ApplicableMtPattern still accepts.
                    valueNode.InnerText = string.Format(@"{0}-[{1}]-", machineList.ContainsKey(mt) ? machineList[mt].Name : string.Empty, mt);
                    propertyValueArrayNode.AppendChild(valueNode);
                }
            }

            if (extraMtOsArchs.Item2 != null && extraMtOsArchs.Item2.Length > 0)
            {
                XmlNode orderedMachineTypeNode = GetXmlPropertyValueArrayNode(propertyArrayNodes, "orderedMachineTypeList");
                XmlNode orderedOSListNode = GetXmlPropertyValueArrayNode(propertyArrayNodes, "orderedOSList");
                XmlNode orderedArchitectureNode = GetXmlPropertyValueArrayNode(propertyArrayNodes, "orderedOSArchitectureList");
                foreach (var mtOsArch in extraMtOsArchs.Item2)
                {
                    XmlNode valueNode = xD.CreateNode(XmlNodeType.Element, "VALUE", null);
                    valueNode.InnerText = mtOsArch.Item1;
                    orderedMachineTypeNode.AppendChild(valueNode);

                    // Empty OS or architecture values add no VALUE to their list, while the
                    // machine type is always appended to its own list.
                    if (!string.IsNullOrEmpty(mtOsArch.Item2))
                    {
                        valueNode = xD.CreateNode(XmlNodeType.Element, "VALUE", null);
                        // reverseParse takes the numeric text through int.Parse and returns the
                        // same code, so the value is written unchanged as a number.
                        valueNode.InnerText = OperatingSystemOptions.reverseParse(mtOsArch.Item2).ToString();
                        orderedOSListNode.AppendChild(valueNode);
                    }

                    if (!string.IsNullOrEmpty(mtOsArch.Item3))
                    {
                        valueNode = xD.CreateNode(XmlNodeType.Element, "VALUE", null);
                        valueNode.InnerText = OperatingSystemArchitectureOptions.reverseParse(mtOsArch.Item3).ToString();
                        orderedArchitectureNode.AppendChild(valueNode);
                    }
                }
            }

            XmlUtility.SaveXmlThreadSafe(xD, newMetaFilePath);

            return newMetaFilePath;
        }

        /// <summary>
        /// This function should not be called under iterator or "for" loop of MicroUpdates, because this function is tightly coupled with variable of MicroUpdates
        /// </summary>
        /// <param name="deviceMTs"></param>
        /// <param name="deviceOSs"></param>
        /// <param name="deviceArchitecs"></param>
        /// <returns></returns>
        public static UpdatePackage ParseFromFile(string metaFilePath, bool reload = false, bool ignoreLegitimacyValidation = false)
        {
            if (!File.Exists(metaFilePath))
            {
                throw new FileNotFoundException(string.Format("File not found: {0}", metaFilePath), Path.GetFileName(metaFilePath));
            }

            var fileName = Path.GetFileNameWithoutExtension(metaFilePath);
            if (metaFilePath.EndsWith("_index.json", StringComparison.OrdinalIgnoreCase))
            {
                // For index files the '_index' tail is cut off, so 'abc_index.json' gives 'abc',
                // the same base name an XML file 'abc.xml' would give.
                fileName = fileName.Remove(fileName.LastIndexOf("_index"));
            }

            ///All update packages MUST be approved by LegitimacyValidation
            if (!ignoreLegitimacyValidation && !FixID.IsLegal(fileName))
            {
                // Rejected names are logged and raised as UpdateNotSupportException carrying the
                // base name.
                LoggerWacPlugin.GetSingleton().Logger.Info("File does not contain an update package that is supported: {0}", metaFilePath);

                ///UI need C# UpdateNotSupportException
                throw new UpdateNotSupportException(fileName);
            }

            //FixID presents unique update package
            UpdatePackage uPackage = LookupFilePathInCache(fileName);
            // A new package is loaded before caching; AddCache keeps it only when it lives in the
            // repository folder.
            if (uPackage == null)
            {
                uPackage = new UpdatePackage(metaFilePath);
                uPackage.reload();
                AddCache(uPackage);
            }
            else if (reload)
            {
                // force makes reload parse the metafile even when its write time has not changed.
                uPackage.reload(true);
            }

            return uPackage;
        }

        /// <summary>
        /// Groups packages by the component text from FixID.GetFormattedComponent, sorts each
        /// group, then sorts the groups with ComponentSorter using the Category and Type of each
        /// group's first package. Returns one tuple per group with the formatted component name and
        /// its ordered packages.
        /// </summary>
        public static Tuple<string, UpdatePackage[]>[] GroupByComponent(UpdatePackage[] updates)
        {
            Dictionary<string, List<Tuple<FixID, UpdatePackage>>> componentFixes = new Dictionary<string, List<Tuple<FixID, UpdatePackage>>>();
            foreach (var update in updates)
            {
                var fixID = new FixID(update.FixId);
                var retComponent = FixID.GetFormattedComponent(fixID, update.Component);

                if (!componentFixes.ContainsKey(retComponent))
                {
                    componentFixes[retComponent] = new List<Tuple<FixID, UpdatePackage>>();
                }
                componentFixes[retComponent].Add(Tuple.Create(fixID, update));
            }

            var sorter = componentFixes.Select(x => {
                x.Value.Sort((a, b) => {
                    // When a's component, upper-cased, is a key of
                    // XFirmwareUpdate.xFirmwareUpdates, component names count as equal; otherwise
                    // string.Compare orders them. Ties are broken by version, negated so the
                    // larger version by MiscUtil.compareVersion comes first, and then by OS.
                    var r1 = XFirmwareUpdate.xFirmwareUpdates.ContainsKey(a.Item1.Component.ToUpper()) ? 0 : string.Compare(a.Item1.Component, b.Item1.Component);
                    if (r1 == 0)
                    {
                        r1 = -MiscUtil.compareVersion(a.Item2.Version, b.Item2.Version);
                    }
                    if (r1 != 0)
                    {
                        return r1;
                    }
                    return string.Compare(a.Item1.OS, b.Item1.OS);
                });

                var val = x.Value.Select(x1 => x1.Item2).ToList();
                // val[0] is the first package after the sort, so its Category and Type stand for
                // the whole group.
                return new ComponentSorter<List<UpdatePackage>>(x.Key, val[0].Category, val[0].Type, val);
            }).ToArray();

            ComponentSorter<List<UpdatePackage>>.Sort(sorter);
            // ComponentOut from the sorter becomes the group name in the returned tuples.
            return sorter.Select(x => Tuple.Create(x.ComponentOut, x.value.ToArray())).ToArray();
        }

        /// <summary>
        /// 1. The update package with file path in <directory> of UpdatCatalog, are cataloged into cache
        /// 2. For update package not in <directory>, we don't maintain them as global objects; calling function should rely on "using(UpdatePackage package)" to get rid of them safely
        /// </summary>
        /// <param name="package"></param>
        /// <returns></returns>
        private static bool AddCache(UpdatePackage package)
        {
            // Only packages whose UpdateDirPath equals the repository folder exactly, with
            // case-sensitive comparison, are cached, keyed by their full metafile path. TryAdd
            // returns false when that key already exists, leaving the cached package in place.
            bool retVal = false;
            if (package.UpdateDirPath.Equals(UpdatesRepository.GetSingleton().LocalUpdateRepositoryDirectory))
            {
                retVal = updatePackageCache.TryAdd(package._metaFilePath, package);
            }

            return retVal;
        }

        /// <summary>
        /// Returns null when the key is not in the cache; key comparison ignores case.
        /// </summary>
        private static UpdatePackage LookupFilePathInCache(string path)
        {
            UpdatePackage uPackage;
            if (updatePackageCache.TryGetValue(path, out uPackage))
            {
                return uPackage;
            }

            return null;
        }
    }
}
