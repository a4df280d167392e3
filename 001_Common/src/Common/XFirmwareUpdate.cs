/*
 * Lists known firmware types and resolves a table entry from a firmware name and category. Each
 * XFirmwareUpdate pairs a category with optional alternate installed category names and optional
 * name keywords. The xFirmwareUpdates table maps display names, including primary and backup
 * variants, to these shared instances. match decides whether one entry fits, IsXFirmware asks
 * whether any entry fits a bare category, and find returns the first entry that fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class XFirmwareUpdate
    {
        #region Predefined
        public static readonly XFirmwareUpdate IMM2 = new XFirmwareUpdate("IMM2", new string[] { "IMM2", "IMM2-Backup" });
        public static readonly XFirmwareUpdate XCC = new XFirmwareUpdate("XCC", new string[] { "XCC", "XCC-Backup" });
        public static readonly XFirmwareUpdate UEFI = new XFirmwareUpdate("UEFI", new string[] { "UEFI", "UEFI-Backup" }, new string[] { "UEFI" });
        public static readonly XFirmwareUpdate LXPM = new XFirmwareUpdate("LXPM", new string[] { "TDM" });
        public static readonly XFirmwareUpdate DRVLN = new XFirmwareUpdate("DRVLN");
        public static readonly XFirmwareUpdate DRVWN = new XFirmwareUpdate("DRVWN");
        public static readonly XFirmwareUpdate HPM_FPGA = new XFirmwareUpdate("HPM-FPGA");
        public static readonly XFirmwareUpdate SCM_FPGA = new XFirmwareUpdate("SCM-FPGA");
        public static readonly XFirmwareUpdate Diagnostics = new XFirmwareUpdate("Diagnostics", new string[] { "DSA" });
        public static readonly XFirmwareUpdate BMC = new XFirmwareUpdate("BMC", new string[] { "BMC", "BMC-Backup" });
        public static readonly XFirmwareUpdate LXUM = new XFirmwareUpdate("LXUM", new string[] { "LXUM" });

        /// <summary>
        /// Keys ignore case, and several keys share one instance: "XCC (PRIMARY)", "XCC (BACKUP)"
        /// and "XCC" all map to XCC.
        /// </summary>
        public static readonly Dictionary<string, XFirmwareUpdate> xFirmwareUpdates = new Dictionary<string, XFirmwareUpdate>(StringComparer.OrdinalIgnoreCase){
            { "IMM2 (PRIMARY)", IMM2 }, { "IMM2 (BACKUP)", IMM2 }, { "IMM2", IMM2 },
            { "XCC (PRIMARY)", XCC }, { "XCC (BACKUP)", XCC }, { "XCC", XCC },
            { "UEFI (PRIMARY)", UEFI }, { "UEFI (BACKUP)", UEFI }, { "UEFI", UEFI },
            { "Diagnostics", Diagnostics },
            { "LXPM", LXPM }, { "DRVLN", DRVLN }, { "DRVWN", DRVWN },
            { "BMC", BMC },
            { "LXUM", LXUM },
            { "HPM-FPGA", HPM_FPGA }, { "SCM-FPGA", SCM_FPGA },
        };
        #endregion

        #region Fields
        private string _category;
        private string[] _categoryInstalled;
        private string[] _keywords;
        #endregion

        #region Constructors
        /// <summary>
        /// categoryInstalled and keywords may be null. match treats a null CategoryInstalled as no
        /// extra names and null Keywords as matching any name.
        /// </summary>
        public XFirmwareUpdate(string category, string[] categoryInstalled = null, string[] keywords = null)
        {
            _category = category;
            _categoryInstalled = categoryInstalled;
            _keywords = keywords;
        }
        #endregion

        #region Properties
        public string Category
        {
            get { return _category; }
        }

        public string[] CategoryInstalled
        {
            get { return _categoryInstalled; }
        }

        public string[] Keywords
        {
            get { return _keywords; }
        }
        #endregion


        #region Methods
        public static bool IsXFirmware(string category)
        {
            // Passes the category as the name as well, so "TDM" matches through LXPM's installed
            // name, since LXPM has no keywords.
            return xFirmwareUpdates.Any(x => match(x, category, category, false));
        }

        public static bool match(KeyValuePair<string, XFirmwareUpdate> xFirmware, string name, string category, bool byNameOnly = false)
        {
            // The category must equal Category or one of CategoryInstalled. The name must equal
            // the key or, unless byNameOnly is set, contain a keyword. Example: "UEFI Firmware"
            // with category "UEFI-Backup" fits every UEFI key because the name contains "UEFI",
            // but with byNameOnly it fits none, since no key equals it.
            return     (xFirmware.Value.Category.Equals(category, StringComparison.OrdinalIgnoreCase)  
                        || (xFirmware.Value.CategoryInstalled != null && xFirmware.Value.CategoryInstalled.Contains(category, StringComparer.OrdinalIgnoreCase)))             
                    && (xFirmware.Key.Equals(name, StringComparison.OrdinalIgnoreCase)
                        || (!byNameOnly && (xFirmware.Value.Keywords == null || xFirmware.Value.Keywords.Any(kw=>name.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >=0))));
        }
        public static Tuple<string, XFirmwareUpdate> find(string name, string category)
        {
            // Returns the first key and definition that match without byNameOnly, or null if none
            // do. Where several keys share an instance, the key returned follows the dictionary's
            // enumeration order.
            foreach (var x in xFirmwareUpdates)
                if (match(x, name, category, false))
                    return new Tuple<string, XFirmwareUpdate>(x.Key, x.Value);
            return null;
        }
        #endregion
    }
}
