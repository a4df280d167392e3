/*
 * Parses and classifies update identifiers made of six underscore-separated parts, in the order
 * vendor, type, component, version, OS and architecture. An instance checks the part count in its
 * constructor and exposes each part by index. The static helpers parse raw strings through
 * _parseFixId, which drops anything after a '/', and keep only IDs whose OS and type both fall in
 * one allowed pair of sets, compared case-insensitively. GetFormattedComponent builds a display
 * label from the lookup tables and falls back to the XFirmwareUpdate table.
 * UpdateNotSupportException carries a rejected ID in its message and property.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evritra.Server.Honolulu.Common.Repository
{
    [Serializable]
    public class FixID
    {
        public static readonly string TypeFirmware = "fw";
        public static readonly string TypeDriver = "dd";
        public static readonly string TypeSoftware = "sw";
        public static readonly string TypeUtility = "utl";

        public static readonly string TargetOsAny = "anyos";
        public static readonly string TargetOsWindows = "windows";
        public static readonly string TargetOsWinSrv = "winsrv";
        public static readonly string TargetOsWin2012 = "win2012";
        public static readonly string TargetOsWin2012r2 = "win2012r2";
        public static readonly string TargetOsWin2016 = "win2016";
        public static readonly string TargetOsWin2k16 = "win2k16";
        public static readonly string TargetOsWin2019 = "win2019";
        public static readonly string TargetOsWin2k19 = "win2k19";
        public static readonly string TargetOsLinux = "linux";
        public static readonly string TargetOsRhel = "rhel";
        public static readonly string TargetOsRhel5 = "rhel5";
        public static readonly string TargetOsRhel6 = "rhel6";
        public static readonly string TargetOsRhel7 = "rhel7";
        public static readonly string TargetOsRhel8 = "rhel8";
        public static readonly string TargetOsSles = "sles";
        public static readonly string TargetOsSles8 = "sles8";
        public static readonly string TargetOsSles9 = "sles9";
        public static readonly string TargetOsSles10 = "sles10";
        public static readonly string TargetOsSles11 = "sles11";
        public static readonly string TargetOsSles12 = "sles12";
        public static readonly string TargetOsSles15 = "sles15";

        /// <summary>
        /// Both OS collections include TargetOsAny, so an ID with OS part anyos passes the Windows
        /// and the Linux filters alike. The Linux set holds only anyos and linux, so an OS part
        /// such as rhel7 matches neither collection.
        /// </summary>
        public static readonly string[] TargetOsWindowsCollection = new string[]
        {
            TargetOsAny,
            TargetOsWindows,
            TargetOsWinSrv,
            TargetOsWin2012,
            TargetOsWin2012r2,
            TargetOsWin2016,
            TargetOsWin2k16,
            TargetOsWin2019,
            TargetOsWin2k19
        };

        public static readonly string[] TargetOsLinuxCollection = new string[]
        {
            TargetOsAny,
            TargetOsLinux
        };

        /// <summary>
        /// GetFormattedComponent looks up the Vendor part here by exact, case-sensitive key, and
        /// the value becomes the first word of the label.
        /// </summary>
        public static readonly Dictionary<string, string> Vendors = new Dictionary<string, string>
        {
            { "amd-lnvgy", "AMD" },
            { "asp-lnvgy", "Aspeed" },
            { "ast-lnvgy", "Aspeed" },
            { "brcm-lnvgy", "Broadcom" },
            { "elx-lnvgy", "Emulex" },
            { "intc-lnvgy", "Intel" },
            { "lnvgy", "Evritra" },
            { "mlnx-lnvgy", "Mellanox" },
            { "mtrox-lnvgy", "Matrox" },
            { "ntz-lnvgy", "NationZ" },
            { "qlgc-lnvgy", "Qlogic" }
        };

        /// <summary>
        /// Several keys share one label, so different component codes can produce the same
        /// formatted text.
        /// </summary>
        public static readonly Dictionary<string, string> Components = new Dictionary<string, string>
        {
            { "bootstor", "Storage Devices Boot Device (M.2/U.2)" },
            { "chipset", "Chipset" },
            { "cna", "Converged Network Adapter" },
            { "drives", "Hard Disk Drive/Solid State Disk Drive" },
            { "fc", "Fibre Channel (FC) Adapter" },
            { "hdd", "Hard Disk Drive/Solid State Disk Drive" },
            { "iastor", "RSTe (Rapid Storage Technology enterprise) RAID" },
            { "inteldp", "Chipset" },
            { "iscsi", "iSCSI Device" },
            { "lxum", "Evritra XClarity Update Manager" },
            { "m2raid", "M.2 RAID Adapter" },
            { "mpt35sas", "Storage Host-Bus-Adapter(HBA)" },
            { "nic", "Network Adapter/Device" },
            { "nvmeswitch", "NVMe Switch Card" },
            { "pmem", "Persistent Memory" },
            { "raid", "RAID Adapter" },
            { "sraidmr", "RAID Adapter" },
            { "sraidmr35", "RAID Adapter" },
            { "storehba", "Storage Host-Bus-Adapter(HBA)" },
            { "storage-adapter", "Storage Adapter" },
            { "switch", "Switch" },
            { "swraid", "Software Based RAID" },
            { "sysboard", "System Board" },
            { "utility", "Utility" },
            { "video", "Video" },
            { "sas", "Smart Access Storage" },
            { "amd", "AMD" },
            { "enm", "Embedded Network Module" },
            { "amd-sas", "AMD Smart Access Storage" },
            { "psoc3", "Programmable Embedded System-On-Chip" },
            { "exp", "Storage Expansion Unit" }
        };

        /// <summary>
        /// Only dd and fw are listed, so sw and utl IDs never get the composed label and go to the
        /// XFirmwareUpdate fallback.
        /// </summary>
        public static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            { "dd", "Driver" },
            { "fw", "Firmware" }
        };

        /// <summary>
        /// Pairs an OS set with the update types allowed on it: firmware or drivers for Windows
        /// targets, firmware only for Linux targets. IsLegal checks against this table, which holds
        /// the same pairs that FilterWindowsAndLinuxUpdates builds.
        /// </summary>
        private static readonly Tuple<string[], string[]>[] _legalOsAndUpdateTypeMaps = new[]
        {
            Tuple.Create(TargetOsWindowsCollection, new string[] { TypeFirmware, TypeDriver }),
            Tuple.Create(TargetOsLinuxCollection, new string[] { TypeFirmware })
        };
        private string _fixID;
        /// <summary>
        /// Filled by the constructor and indexed by Parts; the property getters rely on it holding
        /// exactly Parts.Count entries.
        /// </summary>
        private string[] _parts = null;

        public FixID(string fixID)
        {
            // Unlike _parseFixId, no '/' suffix is stripped here, so "v_fw_nic_1.0_linux_x64/x"
            // still splits into six parts, with "x64/x" as the architecture. A null argument
            // throws from Split before any check.
            _parts = fixID.Split('_');
            // A version containing an underscore yields seven parts and is rejected, as is any ID
            // with fewer than six.
            if (_parts.Length != (int)Parts.Count)
            {
                throw new Exception(string.Format("Invalid fix ID: {0}", fixID));
            }

            // Stored only after validation, so fixID returns exactly the string that was split.
            _fixID = fixID;
        }

        public string fixID
        {
            get { return _fixID; }
        }

        /// <summary>
        /// The getters index _parts by the Parts enum, whose order puts Version before OS, so OS is
        /// the fifth field, not the fourth.
        /// </summary>
        public string Vendor => _parts[(int)Parts.Vendor];

        public string Type => _parts[(int)Parts.Type];

        public string Component => _parts[(int)Parts.Component];

        public string OS => _parts[(int)Parts.OS];

        public string Version => _parts[(int)Parts.Version];

        public string Architecture => _parts[(int)Parts.Archi];

        public static string GetFormattedComponent(FixID fixID, string defaultComponent = "")
        {
            // All three lookups must succeed. For example, a vendor key mapped to V, component nic
            // and type fw produce "V Network Adapter/Device Firmware".
            if (Vendors.ContainsKey(fixID.Vendor) && Components.ContainsKey(fixID.Component) && Types.ContainsKey(fixID.Type))
            {
                return string.Format("{0} {1} {2}", Vendors[fixID.Vendor], Components[fixID.Component], Types[fixID.Type]);
            }

            XFirmwareUpdate updateObj = null;
            // The lookup uses the upper-cased component, so nic is looked up as NIC.
            if (XFirmwareUpdate.xFirmwareUpdates.TryGetValue(fixID.Component.ToUpper(), out updateObj))
            {
                return updateObj.Category;
            }

            // Neither table matched, so the miss is logged at Info level and the caller's default,
            // empty unless given, is returned.
            Evritra.Server.Honolulu.Common.Logging.LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("GetFormattedComponent() failed: {0}.", fixID.fixID));
            return defaultComponent;
        }

        public static bool IsDriver(string fixID)
        {
            var parts = _parseFixId(fixID);
            // IDs that do not parse count as non-drivers. The type comparison ignores case, so DD
            // also matches.
            return parts != null && parts[(int)Parts.Type].Equals(TypeDriver, StringComparison.OrdinalIgnoreCase);
        }

        public static string[] FilterDriver(string[] fixIDs)
        {
            // Keeps input order; a null array throws from Where.
            return fixIDs.Where(x => IsDriver(x)).ToArray();
        }

        public static string[] Filter(string[] fixIDs, Tuple<string[], string[]>[] osAndUpdateTypeMaps)
        {
            var retVal = new List<string>();
            foreach (var fixID in fixIDs)
            {
                var parts = _parseFixId(fixID);
                // An ID is kept when a single map contains both its OS and its type, ignoring
                // case. For example, x_dd_nic_1.0_linux_x64 fails the Windows map on OS and the
                // Linux map on type, so it is dropped. Input order and duplicates are kept, and
                // the original string, including any '/' suffix, is added.
                if (parts != null && osAndUpdateTypeMaps.Any(x =>
                        x.Item1.Contains(parts[(int)Parts.OS], StringComparer.OrdinalIgnoreCase) &&
                        x.Item2.Contains(parts[(int)Parts.Type], StringComparer.OrdinalIgnoreCase)))
                {
                    retVal.Add(fixID);
                }
            }

            return retVal.ToArray();
        }

        public static string[] FilterWindowsUpdates(string[] fixIDs)
        {
            // Accepts firmware and drivers for any Windows target, including anyos.
            return Filter(fixIDs, new[] { Tuple.Create(TargetOsWindowsCollection, new[] { TypeFirmware, TypeDriver }) });
        }

        public static string[] FilterLinuxUpdates(string[] fixIDs)
        {
            // Linux targets accept firmware only, so drivers are filtered out.
            return Filter(fixIDs, new[] { Tuple.Create(TargetOsLinuxCollection, new[] { TypeFirmware }) });
        }

        public static string[] FilterWindowsAndLinuxUpdates(string[] fixIDs)
        {
            // The two maps are checked independently, so a Linux driver is still excluded while
            // Windows drivers pass.
            return Filter(fixIDs, new[]
            {
                Tuple.Create(TargetOsWindowsCollection, new[] { TypeFirmware, TypeDriver }),
                Tuple.Create(TargetOsLinuxCollection, new[] { TypeFirmware })
            });
        }

        public static string[] FilterSystemUpdatesByOS(string osType, string[] fixIDs)
        {
            // Picks the filter by comparing the requested option with each known value through
            // Equals.
            if (UpdatePackage.OperatingSystemOptions.OsWindows.Equals(osType))
            {
                return FilterWindowsUpdates(fixIDs);
            }
            else if (UpdatePackage.OperatingSystemOptions.OsLinux.Equals(osType))
            {
                return FilterLinuxUpdates(fixIDs);
            }
            else if (UpdatePackage.OperatingSystemOptions.OsWindowsAndLinux.Equals(osType))
            {
                return FilterWindowsAndLinuxUpdates(fixIDs);
            }

            // An unrecognised option returns null rather than an empty array, so callers must
            // check for it.
            return null;
        }

        public static bool IsLegal(string fixID)
        {
            var parts = _parseFixId(fixID);
            // Applies the same test as Filter to one ID against the fixed legal table; an ID that
            // does not parse is not legal.
            return parts != null && _legalOsAndUpdateTypeMaps.Any(x =>
                   x.Item1.Contains(parts[(int)Parts.OS], StringComparer.OrdinalIgnoreCase) &&
                   x.Item2.Contains(parts[(int)Parts.Type], StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns null instead of throwing on a wrong part count, so the static helpers treat
        /// malformed IDs as non-matching.
        /// </summary>
        private static string[] _parseFixId(string fixID)
        {
            // Only the part before the first '/' is the fix ID.
            fixID = fixID.Split('/')[0];

            // For example, "v_fw_nic_1.0_anyos_x64/readme" is cut to "v_fw_nic_1.0_anyos_x64" and
            // splits into six parts.
            var parts = fixID.Split('_');
            if (parts.Length != (int)Parts.Count)
            {
                return null;
            }

            return parts;
        }

        /// <summary>
        /// Count is not a part. Its value, six, is the number of real parts and the length every ID
        /// must split into.
        /// </summary>
        private enum Parts
        {
            Vendor = 0,
            Type,
            Component,
            Version,
            OS,
            Archi,
            Count
        }
    }

    [Serializable]
    public class UpdateNotSupportException : Exception
    {
        private string _fixID;

        /// <summary>
        /// Keeps the rejected ID so handlers can read it through the FixID property as well as from
        /// the formatted message.
        /// </summary>
        public UpdateNotSupportException(string fixID)
            : base(string.Format("The update is not supported: {0}", fixID))
        {
            _fixID = fixID;
        }

        public string FixID
        {
            get { return _fixID; }
        }
    }
}
