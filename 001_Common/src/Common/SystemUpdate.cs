/*
 * Works out which update packages apply to the components installed on each server, and which
 * versions to show for them. HardwareID and DriverFile describe the driver files that a package
 * carries or a server reports. FindMatches pairs an installed file with package files by hardware
 * ID or by name, then narrows the result by classification and OS. MatchSystemUpdate rates one
 * installed component, or one package, against a package in one of three ways: by firmware
 * category and version, by driver files through _CalculateMatchResult, or by software element ID.
 * _GetApplicableSystemUpdates applies that rating to every installed component and candidate and
 * merges chipset drivers into one entry. GetApplicableSystemUpdates does this for each server,
 * using packages fetched from the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Evritra.Server.Honolulu.Common.Repository;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Utility;
using Newtonsoft.Json;

namespace Evritra.Server.Honolulu.Common {
    /// <summary>
    /// Base for both installed components and update packages. It holds the descriptive fields and
    /// the driver file list, and its static methods compare instances of the two kinds.
    /// </summary>
    [Serializable]
    public abstract class SystemUpdate {
        /// <summary>
        /// Parses a PCI hardware ID into vendor, device and subsystem parts, so that two IDs can be
        /// compared part by part. Any other ID text is kept whole and compared as a whole.
        /// </summary>
        [Serializable]
        public class HardwareID : IJsonifiable {
            /// <summary>
            /// Set only when the text parsed as a PCI ID, or when the part-wise constructor was
            /// used. IsMatch compares part by part only when both sides have it set.
            /// </summary>
            public bool isPCI = false;
            public string hardwareID = string.Empty;
            /// <summary>
            /// The four parts default to "0000". IsMatch treats "0000" in a subsystem part as a
            /// wildcard, so an ID without SUBSYS matches any subsystem.
            /// </summary>
            public string VEN = "0000";
            public string DEV = "0000";
            public string SUB_DEV = "0000";
            public string SUB_VEN = "0000";

            /// <summary>
            /// Parses by fixed offsets, for example "PCI\VEN_1234&amp;DEV_5678&amp;SUBSYS_9ABC0DEF"
            /// gives VEN "1234", DEV "5678", SUB_DEV "9ABC" and SUB_VEN "0DEF". The stored ID then
            /// becomes "1234-5678-0DEF-9ABC". Text shorter than 21 characters, or without the
            /// prefix, stays as given with isPCI false.
            /// </summary>
            public HardwareID(string hardwareID) {
                this.hardwareID = hardwareID;
                if (!string.IsNullOrEmpty(hardwareID) && hardwareID.StartsWith("PCI\\VEN_") && hardwareID.Length >= 21) {
                    this.isPCI = true;
                    this.VEN = hardwareID.Substring(8, 4);
                    this.DEV = hardwareID.Substring(17, 4);
                    // SUBSYS is read only when the text is at least 37 characters long and has
                    // "&SUBSYS_" at offset 21. Otherwise both subsystem parts keep "0000".
                    if (hardwareID.Length >= 37 && hardwareID.Substring(21, 8).Equals("&SUBSYS_")) {
                        this.SUB_DEV = hardwareID.Substring(29, 4);
                        this.SUB_VEN = hardwareID.Substring(33, 4);
                    }
                    // The PCI form is rewritten to the dash-joined parts, so ToString and ToJSON
                    // report the normalized ID and not the raw text.
                    this.hardwareID = string.Format("{0}-{1}-{2}-{3}", this.VEN, this.DEV, this.SUB_VEN, this.SUB_DEV);
                }
            }

            /// <summary>
            /// Builds a PCI ID from parts that are already split. Vendor and device are required.
            /// Null subsystem parts become empty strings, and IsMatch then treats them as matching
            /// anything.
            /// </summary>
            public HardwareID(string ven, string dev, string sub_dev, string sub_ven) {
                if (string.IsNullOrEmpty(ven)) {
                    throw new ArgumentNullException("ven");
                }
                if (string.IsNullOrEmpty(dev)) {
                    throw new ArgumentNullException("dev");
                }
                this.isPCI = true;
                this.VEN = ven;
                this.DEV = dev;
                this.SUB_DEV = sub_dev == null ? string.Empty : sub_dev;
                this.SUB_VEN = sub_ven == null ? string.Empty : sub_ven;
                this.hardwareID = ven + "-" + dev + "-" + sub_dev + "-" + sub_ven;
            }

            /// <summary>
            /// Vendor and device must always be equal, ignoring case. A subsystem part rules out a
            /// match only if both sides have it non-empty, the values differ, and neither side is
            /// "0000". For example, "0000" against "9ABC" still matches.
            /// </summary>
            public bool IsMatch(HardwareID target) {
                if (target == null) {
                    return false;
                }
                // If either side is not a parsed PCI ID, the full strings are compared, ignoring
                // case.
                if (!this.isPCI || !target.isPCI) {
                    return this.hardwareID.Equals(target.hardwareID, StringComparison.OrdinalIgnoreCase);
                }
                if (!this.VEN.Equals(target.VEN, StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
                if (!this.DEV.Equals(target.DEV, StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
                if (!string.IsNullOrEmpty(this.SUB_DEV) && !string.IsNullOrEmpty(target.SUB_DEV) && !this.SUB_DEV.Equals(target.SUB_DEV, StringComparison.OrdinalIgnoreCase)
                    && !target.SUB_DEV.Equals("0000") && !this.SUB_DEV.Equals("0000")) {
                    return false;
                }
                if (!string.IsNullOrEmpty(this.SUB_VEN) && !string.IsNullOrEmpty(target.SUB_VEN) && !this.SUB_VEN.Equals(target.SUB_VEN, StringComparison.OrdinalIgnoreCase)
                    && !target.SUB_VEN.Equals("0000") && !this.SUB_VEN.Equals("0000")) {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Serializes only the normalized ID string, under "hardwareID".
            /// </summary>
            public JObject ToJSON(params object[] args) {
                return new JObject {
                    { "hardwareID", hardwareID }
                };
            }

            public override string ToString() {
                return hardwareID;
            }
        }

        /// <summary>
        /// One file reported by a server or carried by a package: its name, version, OS,
        /// classification and optional hardware ID. FindMatches links installed files to package
        /// files.
        /// </summary>
        [Serializable]
        public class DriverFile : IJsonifiable {
            /// <summary>
            /// File extensions that mark a driver file. FindMatches skips classification filtering
            /// for such files.
            /// </summary>
            private static string[] _WindowsDriverFileExts = new string[] { ".sys", ".inf" };
            /// <summary>
            /// Names listed here are dropped by RemoveDriverFiles, and so are removed from
            /// installed components by FilterInstalled.
            /// </summary>
            private static readonly HashSet<string> _NonSupportedDriverFileNames = new HashSet<string> {
                "ST2000NM0034", "ST4000NM0034", "ST6000NM0034", "ST2000NM0054", "ST4000NM0054", "ST6000NM0054", "ST600MM0018", "ST900MM0018", "ST1200MM0018", "ST1800MM0018", "ST600MM0068", "ST900MM0068", "ST1200MM0068", "ST1800MM0068",
                "ST600MM0088", "ST1200MM0088", "ST300MM0008", "ST900MM0168", "HUC101212CSS60", "HUC101212CSS61", "HUC156030CS420", "HUC156060CS420", "HUC156030CSS20", "HUC156060CSS20", "HUC156060CS420E", "HUC156030CSS20E", "HUC101860CS420",
                "HUC101890CS420", "HUC101812CS420", "HUC101818CS420", "HUC101860CS420E", "HUC101890CS420E", "HUC101812CS420E", "HUC101818CS420E", "HUC109030CSS60", "HUC109060CSS60", "HUC109090CSS60", "HUC109030CSS61", "HUC109060CSS61",
                "HUC109090CSS61", "HUC106030CSS60", "HUC106060CSS60", "HUS723020ALS64", "HUS723030ALS64", "AL13SXB300N", "AL13SXB600N", "AL14SEB180E", "AL14SEB030N", "AL14SEB060N", "AL14SEB090N", "AL14SEB120N", "AL13SXB30EN", "AL13SXB60EN",
                "AL13SEB300", "AL13SEB600", "AL13SEB900", "MK1401GRRB", "MK3001GRRB", "MK1401GRRR", "MK3001GRRR"
            };

            /// <summary>
            /// For names listed here, FindMatches also requires the first three version parts to be
            /// equal before two files with the same name count as a match.
            /// </summary>
            private static readonly HashSet<string> _SpecialDiskFwDriverFileNames = new HashSet<string> {
                "ST900MP0146", "ST8000NM022B", "ST8000NM018B", "ST8000NM017B", "ST8000NM010A", "ST8000NM001A", "ST8000NM000A", "ST600MP0006", "ST600MM0039", "ST600MM0009", "ST6000NM033A", "ST6000NM029A", "ST6000NM024B",
                "ST6000NM021A", "ST6000NM020B", "ST6000NM019B", "ST4000NM015A", "ST4000NM013B", "ST4000NM003A", "ST4000NM001B", "ST4000NM000B", "ST4000NM000A", "ST300MP0006", "ST10000NM017B", "ST300MM0058", "ST300MM0048", "ST2400MM0149",
                "ST2400MM0129", "ST2000NX0433", "ST2000NX0353", "ST2000NX0253", "ST2000NM003A", "ST2000NM001B", "ST2000NM000B", "ST2000NM000A", "ST1800MM0129", "ST1200MM0039", "ST1200MM0009", "ST1000NX0453", "ST1000NX0423",
                "ST1000NM001A", "ST1000NM000A", "ST10000NM018B"
            };

            public string name { get; set; }
            public string version { get; set; }
            public string os { get; set; }
            public string classification { get; set; }
            public HardwareID hardwareID { get; set; }

            /// <summary>
            /// True when the file has a hardware ID, or when its name ends in .sys or .inf,
            /// ignoring case. The name must be longer than the extension, so a name of just ".sys"
            /// does not count.
            /// </summary>
            private bool _isWindowsDriverFile() {
                if (hardwareID != null) {
                    return true;
                }
                if (_WindowsDriverFileExts.Any(x => !string.IsNullOrEmpty(name) && name.Length > x.Length && name.Substring(name.Length - x.Length).Equals(x, StringComparison.OrdinalIgnoreCase))) {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// The lookup uses the LINQ Contains overload with a case-insensitive comparer, so it
            /// scans the set rather than hashing. An empty or null name is never unsupported.
            /// </summary>
            public bool IsDriverFileNonSupported() {
                return !string.IsNullOrEmpty(name) && _NonSupportedDriverFileNames.Contains(name, StringComparer.OrdinalIgnoreCase);
            }

            public bool IsSpecialDiskFwDriverFile() {
                return !string.IsNullOrEmpty(name) && _SpecialDiskFwDriverFileNames.Contains(name, StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Returns the candidate files that correspond to this file, or null when there are
            /// none. It never returns an empty array. In group mode it returns at most the first
            /// hit. Otherwise it filters by hardware ID or name, then narrows by classification and
            /// OS, falling back each time to candidates that leave the field unset.
            /// </summary>
            public DriverFile[] FindMatches(DriverFile[] driverFiles, bool bIgnoreClassification = false, bool updateGroupOnly = false) {
                if (updateGroupOnly) {
                    // We only need to check the name and version for the exe file in a group update.
                    DriverFile candidate = driverFiles.FirstOrDefault(x => {
                        // If this file has a hardware ID, a candidate without one never matches,
                        // because IsMatch returns false for a null target. This file must also
                        // have a name.
                        if ((this.hardwareID == null || this.hardwareID.IsMatch(x.hardwareID)) && !string.IsNullOrEmpty(this.name)) {
                            if (!x.IsSpecialDiskFwDriverFile()) {
                                return this.name.Equals(x.name, StringComparison.OrdinalIgnoreCase);
                            } else {
                                return this.name.Equals(x.name, StringComparison.OrdinalIgnoreCase) && MiscUtil.AreFirstThreeVersionDigitsEqual(this.version, x.version);
                            }
                        }
                        return false;
                    });
                    if (candidate == null) {
                        return null;
                    }
                    return new DriverFile[] { candidate };
                }

                IEnumerable<DriverFile> matched = null;
                if (this.hardwareID != null) {
                    // The query is deferred, so each Count() below runs the filters again over
                    // driverFiles.
                    matched = driverFiles.Where(x => this.hardwareID != null && this.hardwareID.IsMatch(x.hardwareID));
                } else {
                    // Without a hardware ID, only candidates that also lack one are considered.
                    // Names are compared with SoftwareIdComparison, and special disk firmware
                    // files must also agree on the first three version parts.
                    matched = driverFiles.Where(x => x.hardwareID == null &&
                    (x.IsSpecialDiskFwDriverFile() ? SystemUpdate.DriverFile.SoftwareIdComparison(this.name, x.name) && MiscUtil.AreFirstThreeVersionDigitsEqual(this.version, x.version) : SystemUpdate.DriverFile.SoftwareIdComparison(this.name, x.name)));
                }
                // Classification narrowing is skipped for Windows driver files and when the caller
                // asks to ignore it. Exact classification matches are preferred. If there are
                // none, unclassified candidates are kept. If neither kind exists, the set becomes
                // empty and the method returns null.
                if (matched != null && matched.Count() > 0 && !string.IsNullOrEmpty(this.classification) && !bIgnoreClassification && !this._isWindowsDriverFile()) {
                    var tmp = matched.Where(x => !string.IsNullOrEmpty(x.classification) && x.classification.Equals(this.classification, StringComparison.OrdinalIgnoreCase));
                    if (tmp != null && tmp.Count() == 0) {
                        tmp = matched.Where(x => string.IsNullOrEmpty(x.classification));
                    }
                    matched = tmp;
                }

                // OS narrowing works the same way. Exact OS matches are preferred, and if there
                // are none, candidates with no OS or with the None option are kept.
                if (matched != null && matched.Count() > 0 && !string.IsNullOrEmpty(this.os)) {
                    var tmp = matched.Where(x => !string.IsNullOrEmpty(x.os) && x.os.Equals(this.os, StringComparison.OrdinalIgnoreCase));
                    if (tmp != null && tmp.Count() == 0) {
                        tmp = matched.Where(x => string.IsNullOrEmpty(x.os) || x.os.Equals(UpdatePackage.OperatingSystemOptions.None, StringComparison.OrdinalIgnoreCase));
                    }
                    matched = tmp;
                }

                if (matched == null || matched.Count() <= 0) {
                    return null;
                }
                return matched.ToArray();
            }

            /// <summary>
            /// Compares two file names, ignoring case. Two empty names are equal, and one empty
            /// name against a non-empty one is not. Equal base names count as equal when each
            /// extension is empty, .sys or .inf, so "abc.sys" matches "ABC.inf" but "abc.exe" does
            /// not match "abc.sys".
            /// </summary>
            public static bool SoftwareIdComparison(string source, string target) {
                if (string.IsNullOrEmpty(source) && string.IsNullOrEmpty(target)) {
                    return true;
                }
                if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target)) {
                    return false;
                }
                source = source.ToLower();
                target = target.ToLower();
                if (source.Equals(target)) {
                    return true;
                }
                string sourceFileName = Path.GetFileNameWithoutExtension(source);
                string targetFileName = Path.GetFileNameWithoutExtension(target);
                if (sourceFileName.Equals(targetFileName)) {
                    string sourceFileExt = Path.GetExtension(source);
                    string targetFileExt = Path.GetExtension(target);
                    if ((sourceFileExt.Equals("") || sourceFileExt.Equals(".sys") || sourceFileExt.Equals(".inf")) && (targetFileExt.Equals("") || targetFileExt.Equals(".sys") || targetFileExt.Equals(".inf"))) {
                        return true;
                    }
                }
                // A base name also matches when one side is the other with one of the two listed
                // prefixes added. For example, "foo" matches "intc-lnvgy_foo.inf". Extensions are
                // not checked on this path.
                if (("amd-lnvgy_" + sourceFileName).Equals(targetFileName) || ("amd-lnvgy_" + targetFileName).Equals(sourceFileName)
                    || ("intc-lnvgy_" + sourceFileName).Equals(targetFileName) || ("intc-lnvgy_" + targetFileName).Equals(sourceFileName)) {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// "hardwareId" is written as null when the file has none.
            /// </summary>
            public JObject ToJSON(params object[] args) {
                return new JObject {
                    {"hardwareId", this.hardwareID != null ? this.hardwareID.ToString() : null },
                    {"name", this.name },
                    {"version", this.version},
                    {"os", this.os},
                    {"classification", this.classification}
                };
            }
        }

        /// <summary>
        /// Compared, ignoring case, as the last way to match in MatchSystemUpdate, used only when
        /// driver files can't be compared.
        /// </summary>
        public string SoftwareElementID {
            get;
            set;
        }

        public string Component { get; set; }
        public string Category { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// A null Type never counts as a driver.
        /// </summary>
        public bool IsDriver() {
            return this.Type != null && UpdatePackage.TypeOptions.IsDriver(this.Type);
        }

        public virtual string Version { get; set; }
        public virtual string Build { get; set; }

        /// <summary>
        /// Starts at the epoch value from MiscUtil. The base setDateTime leaves it unchanged, and
        /// DateTimeUtc only reads it.
        /// </summary>
        public DateTime _dateTimeUtc = MiscUtil.EpochUTC;
        public DateTime DateTimeUtc {
            get { return this._dateTimeUtc; }
        }

        public virtual void setDateTime(string dateTime) {
        }

        /// <summary>
        /// Owned by this instance. Callers get copies through DriverFiles and change the list only
        /// through the add, clear and remove methods.
        /// </summary>
        List<DriverFile> _driverFiles = new List<DriverFile>();
        public DriverFile[] DriverFiles {
            get {
                return this._driverFiles.ToArray();
            }
        }

        public void clearDriverFiles() {
            this._driverFiles.Clear();
        }

        /// <summary>
        /// Normalizes inputs and appends a new file, with no duplicate check. Null name and version
        /// become empty strings. A numeric classification or OS code is turned into its option
        /// name. If parsing fails the raw text is kept: "Win10" contains a digit, so int.Parse is
        /// tried, throws, and the text stays "Win10".
        /// </summary>
        public DriverFile addDriverFile(string file, string version, string classification = null, string os = null, HardwareID hardwareID = null) {
            if (file == null) {
                file = string.Empty;
            }
            if (version == null) {
                version = string.Empty;
            }
            if (!string.IsNullOrEmpty(classification)) {
                try {
                    classification = UpdatePackage.ClassificationOptions.parse(int.Parse(classification));
                }
                catch (Exception) { }
            }
            if (!string.IsNullOrEmpty(os) && Regex.IsMatch(os, @"[0-9]+")) {
                try {
                    os = UpdatePackage.OperatingSystemOptions.parse(int.Parse(os));
                }
                catch (Exception) { }
            }

            DriverFile df = new DriverFile() {
                name = file,
                hardwareID = hardwareID,
                version = version,
                classification = classification,
                os = os
            };
            this._driverFiles.Add(df);
            return df;
        }

        /// <summary>
        /// Skips null and a file that is already in the list. DriverFile doesn't override Equals,
        /// so only the same instance counts as already present. The chipset merge relies on this
        /// when it adds files from several drivers.
        /// </summary>
        public DriverFile addDriverFile(DriverFile df) {
            if (df != null && !this._driverFiles.Contains(df)) {
                this._driverFiles.Add(df);
            }
            return df;
        }

        /// <summary>
        /// Removes every file whose name is on the unsupported list. Null entries stay.
        /// </summary>
        public void RemoveDriverFiles() {
            this._driverFiles.RemoveAll((df) => {
                if (df != null) {
                    if (df.IsDriverFileNonSupported()) {
                        return true;
                    }
                }
                return false;
            });
        }
        /// <summary>
        /// Strips unsupported files from every installed component of every server cache, in place.
        /// This changes what later matching sees, so it belongs before GetApplicableSystemUpdates.
        /// </summary>
        public static void FilterInstalled(Dictionary<string, InstalledSystemUpdate.ServerInstalledCache> serverInstalled) {
            foreach (var kv in serverInstalled.Values) {
                foreach (var p in kv.Installed) {
                    if (p == null) {
                        continue;
                    }
                    p.RemoveDriverFiles();
                }
            }
        }

        /// <summary>
        /// True when XFirmwareUpdate.find returns a result for this component and category.
        /// MatchSystemUpdate uses the same lookup to choose version-based matching.
        /// </summary>
        public bool IsXFirmware() {
            return XFirmwareUpdate.find(this.Component, this.Category) != null;
        }

        public bool IsValid() {
            return true;
        }

        /// <summary>
        /// Depends on the MatchResult order: every value above Invalid counts as a match of some
        /// kind, including Inapplicable.
        /// </summary>
        public static bool IsValid(MatchResult mr) {
            return mr > MatchResult.Invalid;
        }

        public static bool IsApplicable(MatchResult mr) {
            return mr == MatchResult.Applicable || mr == MatchResult.CompleteApplicable;
        }

        public static Tuple<string, string> GetMatchedInstalledTargetVersion(InstalledSystemUpdate installedUp, UpdatePackage targetUp) {
            string installedVersion = string.Empty;
            string targetVersion = string.Empty;
            if (installedUp == null) {
                return Tuple.Create<string, string>(installedVersion, targetVersion);
            }
            if (XFirmwareUpdate.find(installedUp.Component, installedUp.Category) != null) {
                installedVersion = string.Format("{0} ({1})", installedUp.Version, installedUp.Build.ToUpper());
                if (targetUp != null) {
                    targetVersion = string.Format("{0} ({1})", targetUp.Version, targetUp.Build.ToUpper());
                }
            } else if (targetUp != null) {
                // Driver file version is not the same as the installed/target system update version.
                // E.g., Lm5SE63HDLv54_Application_WN64_7.5.71.88 -> version: 7.5.71.88, driverFiles[0].version: 5.4.42.82
                IEnumerable<Tuple<string, string>> matches = installedUp.DriverFiles.Select((x) => {
                    // When the package has micro-updates, their files are searched instead of the
                    // package's own list. Classification is ignored when the installed component
                    // is a driver.
                    DriverFile[] driverFiles = ((targetUp.MicroUpdates.Count == 0) ? (targetUp.DriverFiles) : (targetUp.MicroUpdates.SelectMany(m => m.DriverFiles).ToArray()));
                    DriverFile[] matchedDrivers = x.FindMatches(driverFiles, installedUp.IsDriver());
                    if (matchedDrivers != null && matchedDrivers.Length > 0) {
                        return Tuple.Create<string, string>(x.version, matchedDrivers[0].version);
                    }
                    return Tuple.Create<string, string>(x.version, string.Empty);
                });
                // Empty versions are dropped before joining with "/", so installed files with no
                // match add nothing to the target string.
                installedVersion = string.Join("/", matches.Select(x => x.Item1).Where(y => !string.IsNullOrEmpty(y)).ToArray());
                targetVersion = string.Join("/", matches.Select(x => x.Item2).Where(y => !string.IsNullOrEmpty(y)).ToArray());
                // The package's own version is added after the file versions. For a micro-update
                // the parent's version is used instead.
                if (targetUp.Parent == null) {
                    if (!string.IsNullOrEmpty(targetUp.Version)) {
                        targetVersion = (string.IsNullOrEmpty(targetVersion) ? targetUp.Version : (targetVersion + "/" + targetUp.Version));
                    }
                } else {
                    targetVersion = string.IsNullOrEmpty(targetVersion) ? targetUp.Parent.Version : (targetVersion + "/" + targetUp.Parent.Version);
                }
            } else {
                // With no target, only the installed file versions are joined.
                installedVersion = string.Join("/", installedUp.DriverFiles.Where(x => !string.IsNullOrEmpty(x.version)).Select(y => y.version).ToArray());
            }

            // If no file version was found, the component's own version is shown.
            if (string.IsNullOrWhiteSpace(installedVersion)) {
                installedVersion = installedUp.Version;
            }
            return Tuple.Create<string, string>(installedVersion, targetVersion);
        }

        /// <summary>
        /// Rates how target applies to source. Types must be equal, ignoring case. Firmware of the
        /// same category is compared by version. Otherwise driver files are compared, plus any
        /// extra files from updateAddDriverFiles. If there are no files on one side, equal software
        /// element IDs fall back to a version comparison. Invalid means no relation was found.
        /// </summary>
        public static MatchResult MatchSystemUpdate(SystemUpdate source, UpdatePackage target, DriverFile[] updateAddDriverFiles = null) {
            MatchResult mr = MatchResult.Invalid;

            if (source.Type.Equals(target.Type, StringComparison.OrdinalIgnoreCase)) {
                var targetXFirmware = XFirmwareUpdate.find(target.Component, target.Category);
                var sourceXFirmware = XFirmwareUpdate.find(source.Component, source.Category);

                // Both sides must resolve to firmware. If only one side does, matching goes on
                // through driver files below.
                if (targetXFirmware != null && sourceXFirmware != null) {
                    if (targetXFirmware.Item2.Category.Equals(sourceXFirmware.Item2.Category, StringComparison.OrdinalIgnoreCase)) {
                        // Applicable only when the target version is strictly newer. Equal or
                        // older gives Inapplicable.
                        mr = MiscUtil.compareVersion(target.Version, source.Version) > 0 ? MatchResult.Applicable : MatchResult.Inapplicable;
                        LoggerWacPlugin.GetSingleton().Logger.Debug("Matching core Firmware");
                    }
                } else {
                    bool updateGroupOnly = false;
                    DriverFile[] installedDriverFiles = null;
                    // An installed component supplies its own files. A package used as the source
                    // supplies its micro-updates' files and switches to group mode, which checks
                    // names only.
                    if (source is InstalledSystemUpdate) {
                        installedDriverFiles = source.DriverFiles;
                    } else if (source is UpdatePackage) {
                        updateGroupOnly = true;
                        installedDriverFiles = ((UpdatePackage)source).MicroUpdates.SelectMany(m => m.DriverFiles).ToArray();
                    }
                    if (((target.DriverFiles != null && target.DriverFiles.Length > 0) ||
                        (updateAddDriverFiles != null && updateAddDriverFiles.Length > 0)) &&
                        (installedDriverFiles != null && installedDriverFiles.Length > 0)) {

                        // Union with default equality drops only the same instances that appear in
                        // both arrays.
                        var updateDriverFiles = (target.DriverFiles != null && updateAddDriverFiles != null) ? target.DriverFiles.Union(updateAddDriverFiles).ToArray()
                            : (target.DriverFiles != null ? target.DriverFiles : updateAddDriverFiles);

                        if (updateGroupOnly) {
                            // Group mode reports only whether any file matched. It never yields
                            // CompleteApplicable or Inapplicable.
                            mr = installedDriverFiles.Any(x => {
                                DriverFile[] matchedTargetFiles = x.FindMatches(updateDriverFiles, source.IsDriver(), updateGroupOnly);
                                return matchedTargetFiles != null && matchedTargetFiles.Length > 0;
                            }) ? MatchResult.Applicable : MatchResult.Invalid;
                        } else {
                            // The query is deferred and nulls are filtered out.
                            // _CalculateMatchResult, the Count and the log below each run
                            // FindMatches again.
                            var matches = installedDriverFiles.Select(x => {
                                DriverFile[] matchedTargetFiles = x.FindMatches(updateDriverFiles, source.IsDriver(), updateGroupOnly);
                                if (matchedTargetFiles == null || matchedTargetFiles.Length == 0) {
                                    return null;
                                }
                                return Tuple.Create<DriverFile, DriverFile[]>(x, matchedTargetFiles);
                            }).Where(x => x != null);
                            mr = _CalculateMatchResult(matches);

                            if (matches != null && matches.Count() > 0) {
                                var jmatches = new JArray(matches.Select(m => new JObject {
                                        { "installed", m.Item1.ToJSON() }, { "updatePackage", new JArray(m.Item2.Select(x => x.ToJSON())) }
                                    }));
                                LoggerWacPlugin.GetSingleton().Logger.Debug(JsonConvert.SerializeObject(jmatches, Formatting.None));
                            }
                        }
                    } else if (!string.IsNullOrEmpty(target.SoftwareElementID) && !string.IsNullOrEmpty(source.SoftwareElementID) && target.SoftwareElementID.Equals(source.SoftwareElementID, StringComparison.OrdinalIgnoreCase)) {
                        mr = MiscUtil.compareVersion(target.Version, source.Version) > 0 ? MatchResult.Applicable : MatchResult.Inapplicable;
                        LoggerWacPlugin.GetSingleton().Logger.Debug("Matching non-core system updates by software element ID");
                    }
                }
            }

            if (mr != MatchResult.Invalid) {
                LoggerWacPlugin.GetSingleton().Logger.Debug("Matching {0} & ({1}) {2}: {3}", target.FixId, source.Type, source.Component, mr);
            }
            return mr;
        }

        /// <summary>
        /// Picks the strongest result over all pairs. CompleteApplicable wins if any same-named
        /// target file is newer. Otherwise Inapplicable, if a same-named file is equal or older.
        /// Otherwise Applicable, if a target file matched under a different name, such as through
        /// hardware ID alone. An empty sequence gives Invalid.
        /// </summary>
        private static MatchResult _CalculateMatchResult(IEnumerable<Tuple<DriverFile, DriverFile[]>> matches) {
            if (matches == null || matches.Count() == 0) {
                return MatchResult.Invalid;
            }
            if (matches.Any(m => m.Item1 != null && m.Item2 != null && m.Item2.Any(x => SystemUpdate.DriverFile.SoftwareIdComparison(m.Item1.name, x.name) && MiscUtil.compareVersion(x.version, m.Item1.version) > 0))) {
                return MatchResult.CompleteApplicable;
            } else if (matches.Any(m => m.Item1 != null && m.Item2 != null && m.Item2.Any(x => SystemUpdate.DriverFile.SoftwareIdComparison(m.Item1.name, x.name) && MiscUtil.compareVersion(x.version, m.Item1.version) <= 0))) {
                return MatchResult.Inapplicable;
            } else if (matches.Any(m => m.Item1 != null && m.Item2 != null && m.Item2.Any(x => !SystemUpdate.DriverFile.SoftwareIdComparison(m.Item1.name, x.name)))) {
                return MatchResult.Applicable;
            } else {
                return MatchResult.Invalid;
            }
        }

        /// <summary>
        /// For each installed component, returns the matching packages, each list sorted newest
        /// first. Item2 holds applicable ones and Item3 those that matched but are not applicable.
        /// Chipset drivers are merged into one entry, and drivers without hardware IDs that matched
        /// nothing are appended with empty lists. Null input gives null.
        /// </summary>
        private static Tuple<InstalledSystemUpdate, UpdatePackage[], UpdatePackage[]>[] _GetApplicableSystemUpdates(UpdatePackage[] updateCandidates, InstalledSystemUpdate[] installedComponents) {
            if (updateCandidates == null || installedComponents == null) {
                return null;
            }

            List<Tuple<InstalledSystemUpdate, UpdatePackage[], UpdatePackage[]>> matched = new List<Tuple<InstalledSystemUpdate, UpdatePackage[], UpdatePackage[]>>();
            InstalledSystemUpdate newChipset = null;
            List<UpdatePackage> completeApplicables = new List<UpdatePackage>();
            List<UpdatePackage> applicables = new List<UpdatePackage>();
            List<UpdatePackage> olderUpdates = new List<UpdatePackage>();
            List<string> matchedDriverFiles = new List<string>();

            // Components with hardware IDs go first, so that the skip check below can see the
            // hardware-ID drivers already matched before it handles the ones without.
            var xinstalls = new List<InstalledSystemUpdate>();
            xinstalls.AddRange(installedComponents.Where(x => x.hardwareID != null));
            xinstalls.AddRange(installedComponents.Where(x => x.hardwareID == null));

            foreach (var installed in xinstalls) {
                if (installed.IsDriver()) {
                    // Skip no hardware ID driver file if this is already matched by others to prevent false positives.
                    if (installed.hardwareID == null && matched.Select(x => x.Item1).Where(y => y.IsDriver() && y.hardwareID != null).Any(d => installed.DriverFiles.Any(x => {
                        DriverFile[] matchedItems = x.FindMatches(d.DriverFiles, true, true);
                        return matchedItems != null && matchedItems.Length > 0 && matchedItems.Any(df => MiscUtil.compareVersion(df.version, x.version) == 0);
                    }))) {
                        continue;
                    }
                }

                List<UpdatePackage> subCompleteApplicables = new List<UpdatePackage>();
                List<UpdatePackage> subApplicables = new List<UpdatePackage>();
                foreach (var candidate in updateCandidates) {
                    var cmr = MatchResult.Invalid;
                    UpdatePackage cmatched = null;
                    // Packages without micro-updates, and the Unknown and Legacy flavors, are
                    // matched as a whole. Otherwise the first micro-update with a valid result is
                    // used, and it becomes the recorded package in place of the candidate.
                    if (candidate.Flavor == UpdatePackageFlavor.Unknown || candidate.Flavor == UpdatePackageFlavor.Legacy || (candidate.Flavor == UpdatePackageFlavor.Labrador && candidate.MicroUpdates.Count == 0)) {
                        cmr = SystemUpdate.MatchSystemUpdate(installed, candidate);
                    } else {
                        foreach (var micro in candidate.MicroUpdates) {
                            cmr = SystemUpdate.MatchSystemUpdate(installed, micro);
                            if (SystemUpdate.IsValid(cmr)) {
                                cmatched = micro;
                                break;
                            }
                        }
                    }
                    if (SystemUpdate.IsValid(cmr)) {
                        var matchedPackage = (cmatched == null) ? candidate : cmatched;
                        // Applicable and CompleteApplicable results both go to the first list. A
                        // result that is valid but not applicable goes to the second.
                        if (SystemUpdate.IsApplicable(cmr)) {
                            subCompleteApplicables.Add(matchedPackage);
                        } else {
                            subApplicables.Add(matchedPackage);
                        }
                        // Packages whose FixId contains "_chipset" are also collected across all
                        // components by result kind. They are used after the loop to build the
                        // merged chipset entry.
                        if (matchedPackage.FixId.IndexOf("_chipset", StringComparison.OrdinalIgnoreCase) > -1) {
                            if (cmr == MatchResult.CompleteApplicable) {
                                completeApplicables.Add(matchedPackage);
                            } else if (cmr == MatchResult.Applicable) {
                                applicables.Add(matchedPackage);
                            } else {
                                olderUpdates.Add(matchedPackage);
                            }
                        }
                    }
                }
                // Newest first, because compareVersion gets its arguments swapped. The chipset
                // merge below relies on this and takes element 0 as the best match.
                subCompleteApplicables.Sort((u1, u2) => {
                    return MiscUtil.compareVersion(u2.Version, u1.Version);
                });
                subApplicables.Sort((u1, u2) => {
                    return MiscUtil.compareVersion(u2.Version, u1.Version);
                });
                // A driver with no matches is dropped. Non-driver components are kept even when
                // both lists are empty.
                if (installed.IsDriver() && subCompleteApplicables.Count <= 0 && subApplicables.Count <= 0) {
                    // No updates matched, ignore this driver
                    continue;
                }
                var m = Tuple.Create<InstalledSystemUpdate, UpdatePackage[], UpdatePackage[]>(installed, subCompleteApplicables.ToArray(), subApplicables.ToArray());
                if (installed.IsDriver()) {
                    // track matched driver files
                    foreach (var df in installed.DriverFiles) {
                        if (!matchedDriverFiles.Contains(df.name, StringComparer.OrdinalIgnoreCase)) {
                            matchedDriverFiles.Add(df.name);
                        }
                    }

                    // combine chipset related drivers into a Chipset driver
                    var matchedUp = ((subCompleteApplicables.Count > 0) ? subCompleteApplicables[0] : subApplicables[0]);
                    if (matchedUp.FixId.IndexOf("_chipset", StringComparison.OrdinalIgnoreCase) > -1) {
                        if (newChipset == null) {
                            // The first chipset match decides the merged entry's name and software
                            // ID. A FixId not starting with "amd-" is treated as Intel.
                            bool isIntel = !matchedUp.FixId.StartsWith("amd-", StringComparison.OrdinalIgnoreCase);
                            newChipset = new InstalledSystemUpdate() {
                                Component = isIntel ? "Intel Chipset Driver" : "AMD Chipset Driver",
                                hardwareID = null,
                                Type = UpdatePackage.TypeOptions.Driver,
                                Category = UpdatePackage.TypeOptions.Driver,
                                Version = string.Empty,
                                Build = string.Empty,
                                softwareID = isIntel ? "intel_chipset" : "amd_chipset"
                            };
                        }
                        foreach (var df in installed.DriverFiles) {
                            newChipset.addDriverFile(df);
                        }
                        // Drivers that are merged into the chipset entry are not added separately.
                        continue;
                    }
                }
                matched.Add(m);
            }

            if (newChipset != null) {
                // add new chipset driver
                var completes = completeApplicables.Select(x => (x.Parent != null ? x.Parent : x)).Distinct().ToList();
                List<UpdatePackage> olders = olderUpdates.Select(x => (x.Parent != null ? x.Parent : x)).Distinct().Where(x => !completes.Contains(x)).ToList();
                var appliables = applicables.Select(x => (x.Parent != null ? x.Parent : x)).Distinct().Where(x => !olders.Contains(x) && !completes.Contains(x)).ToArray();
                completes.AddRange(appliables);
                matched.Add(Tuple.Create<InstalledSystemUpdate, UpdatePackage[], UpdatePackage[]>(newChipset, completes.OrderByDescending(x => x.Version, Comparer<string>.Create(MiscUtil.compareVersion)).ToArray(), olders.OrderByDescending(x => x.Version, Comparer<string>.Create(MiscUtil.compareVersion)).ToArray()));
                // The synthetic software ID is recorded as a matched name along with the real file
                // names.
                matchedDriverFiles.Add(newChipset.softwareID);
            }

            // Drivers without a hardware ID are added with empty lists when none of their file
            // names was recorded as matched, so they still appear in the result.
            var unmatched = installedComponents.Where(x => x.IsDriver() && x.hardwareID == null).Where(y => y.DriverFiles.All(z => !matchedDriverFiles.Contains(z.name, StringComparer.OrdinalIgnoreCase))).ToArray();
            matched.AddRange(unmatched.Select(x => Tuple.Create<InstalledSystemUpdate, UpdatePackage[], UpdatePackage[]>(x, new UpdatePackage[0], new UpdatePackage[0])));
            return matched.ToArray();
        }

        /// <summary>
        /// For each server, fetches non-driver packages for the general OS types and driver
        /// packages for the driver OS types, by the server's machine type. It keeps those valid for
        /// that server and matches them against the installed components. The result is ordered
        /// with ComponentSorter and keyed by the same server key.
        /// </summary>
        public static Dictionary<string, Tuple<InstalledSystemUpdate, UpdatePackage[], UpdatePackage[]>[]> GetApplicableSystemUpdates(Dictionary<string, InstalledSystemUpdate.ServerInstalledCache> serverInstalled, string osType) {
            Dictionary<string, Tuple<InstalledSystemUpdate, UpdatePackage[], UpdatePackage[]>[]> updates = new Dictionary<string, Tuple<InstalledSystemUpdate, UpdatePackage[], UpdatePackage[]>[]>();

            foreach (KeyValuePair<string, InstalledSystemUpdate.ServerInstalledCache> p in serverInstalled) {
                var osTypes = UpdatePackage.OperatingSystemOptions.GetOsTypes(osType, p.Value.hostOS);
                var osDriverTypes = UpdatePackage.OperatingSystemOptions.GetOsTypes(osType, p.Value.hostOS, true);
                var candidates = UpdatesRepository.GetUpdatePackages(new string[] { p.Value.mt }, osTypes).Where(x => !x.IsDriver()).ToArray();
                var candidateDrivers = UpdatesRepository.GetUpdatePackages(new string[] { p.Value.mt }, osDriverTypes).Where(x => x.IsDriver()).ToArray();
                // Candidates are wrapped with component, category and type so that ComponentSorter
                // can order them. They are unwrapped again in the next step.
                var installedComponents = ComponentSorter<Tuple<InstalledSystemUpdate, UpdatePackage[], UpdatePackage[]>>.Sort(_GetApplicableSystemUpdates(candidates.Union(candidateDrivers).Distinct().Where(x => x.IsValidForServer(p.Key)).ToArray(), serverInstalled[p.Key].Installed.ToArray())
                                                        .Select(x => new ComponentSorter<Tuple<InstalledSystemUpdate, UpdatePackage[], UpdatePackage[]>>(x.Item1.Component, x.Item1.Category, x.Item1.Type, x)).ToArray());
                updates.Add(p.Key, installedComponents.Select(x => Tuple.Create<InstalledSystemUpdate, UpdatePackage[], UpdatePackage[]>(x.Item1, x.Item2, x.Item3)).ToArray());
            }
            return updates;
        }
    }
}
