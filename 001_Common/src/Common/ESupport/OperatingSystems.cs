/*
 * Maps each operating-system option key to the platform names it covers, extending UpdatePackage's
 * Windows and Linux lists. GetOsTypes looks a key up and returns null when it is unknown, and
 * IsLegalOsOption turns that into a boolean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.Server.Honolulu.Common.Repository;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class OperatingSystems
    {
        /// <summary>
        /// Union drops duplicates, so a name already in the base list appears once, at its first
        /// position.
        /// </summary>
        public static readonly string[] Windows = UpdatePackage.OperatingSystemOptions.Windows.Union(new string[]
        {
            "Windows 2012 x64",
            "Windows 2012 R2 x64"
        }).ToArray();

        public static readonly string[] Linux = UpdatePackage.OperatingSystemOptions.Linux.Union(new string[]
        {
            "RHEL 5 x64",
            "RHEL 6 x64",
            "RHEL 7 x64",
            "RHEL 8 x64",
            "SLES 10 x64",
            "SLES 11 x64",
            "SLES 12 x64",
            "SLES 15 x64"
        }).ToArray();

        /// <summary>
        /// Static fields initialize in textual order, so this field and the dictionary must stay
        /// below Windows and Linux or they would read null.
        /// </summary>
        public static readonly string[] WindowsAndLinux = Windows.Union(Linux).ToArray();
        private static readonly Dictionary<string, string[]> _legalOsOptions = new Dictionary<string, string[]>()
        {
            {UpdatePackage.OperatingSystemOptions.OsWindows, Windows},
            {UpdatePackage.OperatingSystemOptions.OsLinux, Linux},
            {UpdatePackage.OperatingSystemOptions.OsWindowsAndLinux, WindowsAndLinux},
        };

        public static string[] GetOsTypes(string os)
        {
            // A null os makes ContainsKey throw rather than return null.
            if (!_legalOsOptions.ContainsKey(os))
                return null;
            else
                return _legalOsOptions[os];
        }

        public static bool IsLegalOsOption(string os)
        {
            return GetOsTypes(os) != null;
        }
    }
}
