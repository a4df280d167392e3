using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Wbem;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.CIM
{
    /// <summary>
    /// Helpers to read the values of CIM instances and classes got through the WbemClient
    /// </summary>
    public static class CimUtil
    {
        /// <summary>
        /// Value of a property as text; defaultValue when the property is absent or NULL
        /// </summary>
        public static string getProperty(CimInstance inst, string name, string defaultValue = null)
        {
            CimProperty property = inst?.Properties[name];
            return property?.Value ?? defaultValue;
        }

        /// <summary>
        /// Values of an array property; null when the property is absent or NULL
        /// </summary>
        public static CimValueList getValueArray(CimInstance inst, string name)
        {
            CimProperty property = inst?.Properties[name];
            if (property == null || property.Value == null)
            {
                return null;
            }
            // An array property returns its own list. A scalar is wrapped in a one-element list.
            if (property is CimPropertyArray array)
            {
                return array.ValueArray;
            }
            return new CimValueList { property.Value };
        }

        /// <summary>
        /// Pairs two parallel array properties (e.g. IdentifyingDescriptions / OtherIdentifyingInfo) into a dictionary
        /// </summary>
        public static Dictionary<string, string> getStringArrayPairProperty(CimInstance inst, string keysProp, string valuesProp)
        {
            var result = new Dictionary<string, string>();
            CimValueList keys = getValueArray(inst, keysProp);
            CimValueList values = getValueArray(inst, valuesProp);
            if (keys != null)
            {
                for (int i = 0; i < keys.Count; i++)
                {
                    // Null keys are skipped, and a duplicate key keeps its first value. Example:
                    // keys [a, b, a] with values [1] give {a: 1, b: null}.
                    if (keys[i] != null && !result.ContainsKey(keys[i]))
                    {
                        result.Add(keys[i], values != null && i < values.Count ? values[i] : null);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Text of a value through the ValueMap/Values qualifiers of the property in the class (DSP0004);
        /// without ValueMap the value indexes Values. The value itself when the class does not map it.
        /// </summary>
        public static string getValueFromMapValue(string propertyName, string value, CimClass cls)
        {
            CimProperty property = cls?.Properties[propertyName];
            CimValueList values = property?.GetQualifier("Values")?.ValueArray;
            // Without a Values qualifier, the raw value comes back unchanged.
            if (value == null || values == null)
            {
                return value;
            }

            CimValueList valueMap = property.GetQualifier("ValueMap")?.ValueArray;
            if (valueMap == null)
            {
                int index;
                // Example: "2" gives Values[2]. A negative, out-of-range or non-numeric value
                // comes back unchanged.
                return int.TryParse(value, out index) && index >= 0 && index < values.Count ? values[index] : value;
            }

            // Entries past the shorter list are ignored, and the first matching entry wins.
            for (int i = 0; i < valueMap.Count && i < values.Count; i++)
            {
                if (_isInValueMapEntry(value, valueMap[i]))
                {
                    return values[i];
                }
            }
            return value;
        }

        private static bool _isInValueMapEntry(string value, string entry)
        {
            if (entry == null)
            {
                return false;
            }
            // Text entries match by ordinal comparison without case before any range parsing.
            if (entry.Equals(value, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // ranges "x..y", "..y", "x.." and ".." of integer values
            int dots = entry.IndexOf("..", StringComparison.Ordinal);
            long number;
            if (dots < 0 || !long.TryParse(value, out number))
            {
                return false;
            }
            // Example: "1..4" matches 3, and "..0x10" matches up to 16. An unparsable bound never
            // matches, and the value itself is read only as decimal.
            string low = entry.Substring(0, dots);
            string high = entry.Substring(dots + 2);
            long bound;
            if (low.Length > 0 && (!_tryParseInteger(low, out bound) || number < bound))
            {
                return false;
            }
            if (high.Length > 0 && (!_tryParseInteger(high, out bound) || number > bound))
            {
                return false;
            }
            return true;
        }

        private static bool _tryParseInteger(string text, out long number)
        {
            // Bounds with a 0x prefix are hex. Others are decimal in the current culture.
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return long.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out number);
            }
            return long.TryParse(text, out number);
        }

        /// <summary>
        /// The instance name path whose key binding 'key' has the given value
        /// </summary>
        public static CimInstanceNamePath getInsNameFromKey(CimInstanceNamePathList list, string key, string value)
        {
            if (list == null)
            {
                return null;
            }
            // Compares with case, and returns the first match or null.
            return list.FirstOrDefault(x => x.InstanceName != null && x.InstanceName.GetKeyBinding(key) != null
                && string.Equals(x.InstanceName.GetKeyBinding(key).Value, value, StringComparison.Ordinal));
        }

        /// <summary>
        /// Severity text of a severity (CIM PerceivedSeverity * 100), in the words the Redfish side uses
        /// </summary>
        public static string getMappedSeverityText(int severity)
        {
            // Example: 300 gives Warning. 100, 200, negative and unlisted values give Information.
            switch (severity)
            {
                case 0:
                    return "Unknown";
                case 300:
                case 400:
                    return "Warning";
                case 500:
                case 600:
                case 700:
                    return "Critical";
                default:
                    return "Information";
            }
        }

        /// <summary>
        /// Slot number that follows the prefix in a text, e.g. 2 for ("CPU 2", "CPU"); null when there is none
        /// </summary>
        public static int? getSlotFromPackageType(string text, string prefix)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(prefix))
            {
                return null;
            }
            // Spaces, '_', '-', '#' and ':' may sit between prefix and digits, so "cpu_3" with
            // "CPU" gives 3. The first occurrence counts.
            Match match = Regex.Match(text, Regex.Escape(prefix) + @"[\s_\-#:]*(\d+)", RegexOptions.IgnoreCase);
            return match.Success ? int.Parse(match.Groups[1].Value) : (int?)null;
        }

        /// <summary>
        /// PCI vendor and device id of a DeviceID ("...VEN_8086&amp;DEV_1521..." or "8086:1521"); null when there are none
        /// </summary>
        public static string[] parseDeviceID(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return null;
            }
            // The VEN_/DEV_ form is tried first, then "xxxx:xxxx". Example: "ven_8086&dev_1521"
            // gives ["8086", "1521"].
            Match match = Regex.Match(deviceId, @"VEN_([0-9A-F]{4}).*?DEV_([0-9A-F]{4})", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                match = Regex.Match(deviceId, @"\b([0-9A-F]{4}):([0-9A-F]{4})\b", RegexOptions.IgnoreCase);
            }
            return match.Success ? new[] { match.Groups[1].Value.ToUpperInvariant(), match.Groups[2].Value.ToUpperInvariant() } : null;
        }

        /// <summary>
        /// UTC time of a DMTF datetime "yyyymmddHHMMSS.mmmmmmsUUU" (s: + or -, UUU: offset minutes from UTC);
        /// null for an interval, a value with unspecified (*) fields, or text that is none
        /// </summary>
        public static DateTime? ParseDmtfTime(string dmtf)
        {
            if (string.IsNullOrEmpty(dmtf))
            {
                return null;
            }
            Match match = Regex.Match(dmtf.Trim(), @"^(\d{4})(\d{2})(\d{2})(\d{2})(\d{2})(\d{2})\.(\d{6})([+-])(\d{3})$");
            if (!match.Success)
            {
                return null;
            }
            try
            {
                // Groups 1 to 7 are year to microseconds. One microsecond is 10 ticks of 100 ns.
                int[] f = Enumerable.Range(1, 7).Select(i => int.Parse(match.Groups[i].Value)).ToArray();
                var time = new DateTime(f[0], f[1], f[2], f[3], f[4], f[5], DateTimeKind.Utc).AddTicks(f[6] * 10L);
                int offsetMinutes = int.Parse(match.Groups[9].Value) * (match.Groups[8].Value == "-" ? -1 : 1);
                // An offset of "+060" means local time is 60 minutes ahead of UTC, so 60 minutes
                // are subtracted.
                return time.AddMinutes(-offsetMinutes);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Impossible fields such as month 13 throw here and yield null.
                return null;
            }
        }
    }
}
