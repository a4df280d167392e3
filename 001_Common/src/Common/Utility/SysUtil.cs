/*
 * Provides static file-system, volume, SMB share and machine-identity helpers for the local
 * Windows host, mostly by querying WMI through System.Management. The volume lookup runs in two
 * stages: EnumerateVolumesAndLogicalDisks builds a map from mount path or drive ID to a set of
 * property strings, and GetVolumeSizeFromPath picks the longest key that prefixes a given path.
 * CreateCauShare calls GetLocalPathOfSmbShare first so that an existing share is reused instead of
 * created again. The hardware and OS lookups swallow WMI errors and return an empty string rather
 * than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Evritra.Server.Honolulu.Common.Utility;

namespace Evritra.Server.Honolulu.Common.Utility
{
    [Serializable]
    public class SysUtil
    {
        /// <summary>
        /// Copies the files of sourceDir into dstDir, overwriting files of the same name, and
        /// descends into subfolders only when recursive is true; throws DirectoryNotFoundException
        /// if the source is missing.
        /// </summary>
        public static void CopyFolder(string sourceDir, string dstDir, bool recursive)
        {
            var directory = new DirectoryInfo(sourceDir);

            if (!directory.Exists)
            {
                throw new DirectoryNotFoundException("Source directory not found: " + directory.FullName);
            }

            // The subfolder list is read before dstDir is created, so a destination made directly
            // inside the source is not in this list and is not copied into itself at this level.
            DirectoryInfo[] subDirectories = directory.GetDirectories();

            Directory.CreateDirectory(dstDir);

            foreach (FileInfo file in directory.GetFiles())
            {
                string targetFilePath = Path.Combine(dstDir, file.Name);
                file.CopyTo(targetFilePath, true);
            }

            if (recursive)
            {
                foreach (DirectoryInfo subDirectory in subDirectories)
                {
                    string newDstDir = Path.Combine(dstDir, subDirectory.Name);
                    CopyFolder(subDirectory.FullName, newDstDir, true);
                }
            }
        }

        /// <summary>
        /// Tests existence through File.GetAttributes, so it works for files and folders alike;
        /// only the two not-found exceptions map to false, and any other error, such as denied
        /// access, propagates to the caller.
        /// </summary>
        public static bool Exists(string fileOrDirectoryPath)
        {
            try
            {
                var attribute = File.GetAttributes(fileOrDirectoryPath);
            }
            catch(FileNotFoundException)
            {
                return false;
            }
            catch(DirectoryNotFoundException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// File.GetAttributes throws for a missing path, so callers must know the path exists, for
        /// example by calling Exists first.
        /// </summary>
        public static bool IsDirectory(string fileOrDirectoryPath)
        {
            FileAttributes attr = File.GetAttributes(fileOrDirectoryPath);
            return attr.HasFlag(FileAttributes.Directory);
        }

        public static bool IsFile(string fileOrDirectoryPath)
        {
            // Plain negation of IsDirectory, so a missing path throws here too instead of
            // returning false.
            return !IsDirectory(fileOrDirectoryPath);
        }

        /// <summary>
        /// Recursively sums file lengths in bytes over the whole tree; an empty folder gives 0.
        /// </summary>
        public static long GetDirectorySize(string dirPath)
        {
            long size = 0;
            DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
            //Add file sizes.
            size += dirInfo.GetFiles().Sum(x => x.Length);
            //Add subdirectory sizes.
            size += dirInfo.GetDirectories()
                .Sum(x => GetDirectorySize(x.FullName));
            return size;
        }
        /// <summary>
        /// Volume property names kept in results; logical-disk properties are renamed to these same
        /// names so that both kinds of entry can be read with one set of keys.
        /// </summary>
        private static readonly string VolPropCaption = "Caption";
        private static readonly string VolPropCapacity = "Capacity";
        private static readonly string VolPropFreeSpace = "FreeSpace";
        private static readonly string VolPropDriveType = "DriveType";
        private static readonly string VolPropFileSystem = "FileSystem";
        private static readonly string VolPropLabel = "Label";
        private static readonly string[] VolProperties = new string[] { VolPropCaption, VolPropCapacity, VolPropFreeSpace, VolPropDriveType, VolPropFileSystem, VolPropLabel };
        /// <summary>
        /// Maps Win32_LogicalDisk property names to volume names, e.g. Size becomes Capacity and
        /// ProviderName becomes Label.
        /// </summary>
        private static readonly Dictionary<string, string> LDiskProperties = new Dictionary<string, string>() { { "Caption", VolPropCaption }, { "Size", VolPropCapacity }, { "FreeSpace", VolPropFreeSpace }, { "DriveType", VolPropDriveType }, { "FileSystem", VolPropFileSystem }, { "ProviderName", VolPropLabel } };

        /// <summary>
        /// Returns property maps keyed first by each volume's mount path, then by each logical
        /// disk's DeviceID; a key that is already present is not added again, so the first entry
        /// stored under a key is the one kept.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> EnumerateVolumesAndLogicalDisks()
        {
            Dictionary<string, Dictionary<string, string>> ret = new Dictionary<string, Dictionary<string, string>>();

            using (ManagementClass volumeClass = new ManagementClass("Win32_Volume"))
            {
                using (ManagementObjectCollection volumeList = volumeClass.GetInstances())
                {
                    foreach (ManagementObject volumeObj in volumeList)
                    {
                        Dictionary<string, string> props = new Dictionary<string, string>();

                        foreach (PropertyData pd in volumeObj.Properties)
                        {
                            // Keeps only the listed volume properties, stored under the names WMI
                            // reports, with null values kept as null.
                            if (VolProperties.Contains(pd.Name, StringComparer.OrdinalIgnoreCase))
                            {
                                props.Add(pd.Name, pd.Value == null ? null : pd.Value.ToString());
                            }
                        }

                        string volumePath = null;

                        string volumeDeviceId = volumeObj.GetPropertyValue("DeviceID").ToString();

                        // If a volume has several mount points, each pass overwrites volumePath,
                        // so the last one enumerated becomes the key; a volume with no mount point
                        // is skipped below.
                        using (ManagementObjectCollection others = volumeObj.GetRelationships("Win32_MountPoint"))
                        {
                            foreach (ManagementObject mo in others)
                            {
                                string mountDir = mo["Directory"].ToString();
                                // The Directory value is a WMI object reference; the path is the
                                // text between its first and last double quote, which is then
                                // normalized with Path.GetFullPath.
                                int fst_idx = mountDir.IndexOf('\"') + 1;
                                int lst_idx = mountDir.LastIndexOf('\"');
                                volumePath = Path.GetFullPath(mountDir.Substring(fst_idx, lst_idx - fst_idx));
                            }
                        }

                        if (!string.IsNullOrEmpty(volumePath) && !ret.Keys.Contains(volumePath))
                        {
                            ret.Add(volumePath, props);
                        }
                    }
                }
            }

            using (ManagementClass logicalDiskClass = new ManagementClass("Win32_LogicalDisk"))
            {
                using (ManagementObjectCollection logicalEntries = logicalDiskClass.GetInstances())
                {
                    foreach (ManagementObject logicalDiskObj in logicalEntries)
                    {
                        Dictionary<string, string> props = new Dictionary<string, string>();

                        foreach (PropertyData pd in logicalDiskObj.Properties)
                        {
                            if (LDiskProperties.Keys.Contains(pd.Name, StringComparer.OrdinalIgnoreCase))
                            {
                                // Stores the value under the renamed volume property name.
                                props.Add(LDiskProperties[pd.Name], pd.Value == null ? null : pd.Value.ToString());
                            }
                        }

                        string volumeDeviceId = logicalDiskObj.GetPropertyValue("DeviceID").ToString();

                        // Logical disks are keyed by DeviceID, so they sit beside the volume
                        // entries rather than replacing them.
                        if (!string.IsNullOrEmpty(volumeDeviceId) && !ret.Keys.Contains(volumeDeviceId))
                        {
                            ret.Add(volumeDeviceId, props);
                        }
                    }

                }
            }            

            return ret;
        }

        /// <summary>
        /// Returns capacity and free space in bytes for the entry whose key is the longest
        /// case-insensitive prefix of fullPath, or null when no key matches.
        /// </summary>
        public static Tuple<long, long> GetVolumeSizeFromPath(string fullPath)
        {
            // totalSize in Bytes, freeSpace in Bytes 
            string matchKey = null;
            Dictionary<string, Dictionary<string, string>> ret = EnumerateVolumesAndLogicalDisks();

            foreach (KeyValuePair<string, Dictionary<string, string>> kvp in ret)
            {
                if (fullPath.StartsWith(kvp.Key, StringComparison.OrdinalIgnoreCase))
                {
                    // Longest match wins; for example, with keys C:\ and C:\mnt\data\, the path
                    // C:\mnt\data\x resolves to C:\mnt\data\.
                    if (matchKey == null || kvp.Key.Length > matchKey.Length)
                    {
                        matchKey = kvp.Key;
                    }
                }
            }

            if (matchKey == null)
            {
                return null;
            }

            // The chosen entry must hold Capacity and FreeSpace as integer strings for long.Parse
            // to succeed.
            return Tuple.Create(
                long.Parse(ret[matchKey][VolPropCapacity]), long.Parse(ret[matchKey][VolPropFreeSpace]));
        }

        /// <summary>
        /// Looks up a share by exact name in the local cimv2 namespace and returns its local folder
        /// path, or null when no share has that name.
        /// </summary>
        public static string GetLocalPathOfSmbShare(string shareName)
        {
            ManagementScope scope = new ManagementScope(@"\\.\root\cimv2");
            scope.Connect();

            // Prepare the query for the share with the given name
            string escapedShareName = (shareName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            // The name was escaped for a WQL string literal, so a share named a'b is queried as
            // a\'b, and a null name becomes an empty string.
            ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_share" + " WHERE Name = '" + escapedShareName + "'");

            using (var searcher = new ManagementObjectSearcher(scope, query))
            {
                if (searcher != null)
                {
                    using (ManagementObjectCollection queryCollection = searcher.Get())
                    {
                        if (queryCollection != null)
                        {
                            foreach (ManagementObject m in queryCollection)
                            {
                                // Returns the Path of the first matching share.
                                return (string)m["Path"];
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the local folder behind an SMB share named clusterName, creating the folder and
        /// the share when no such share exists; the folder goes under parentDirPath or, when that
        /// is empty, under the application temp path.
        /// </summary>
        public static string CreateCauShare(string clusterName, string parentDirPath = null)
        {          
            // Check whether the folder is already shared.  
            string folderLocation = GetLocalPathOfSmbShare(clusterName);
            // An existing share is reused as is, and its path may lie outside parentDirPath.
            if (folderLocation != null)
            {
                return folderLocation;
            }            

            // Set the directory path.
            folderLocation = Path.Combine(string.IsNullOrEmpty(parentDirPath) ? AppConfig.GetAppTempPath(null) : parentDirPath, clusterName);

            // Create the subdirectory if it does not exist.
            if (!Directory.Exists(folderLocation))
            {
                Directory.CreateDirectory(folderLocation);
            }

            // Registers the folder name with AppRuntime's temp list, using
            // AppConfig.EXPIRED_SECONDS.
            AppRuntime.GetSingleton().addTMP(Path.GetFileName(folderLocation), null, AppConfig.EXPIRED_SECONDS);

            // Obtain in-parameters for the method
            ManagementClass shareMgmtClass = new ManagementClass("Win32_Share");
            // Parameters for the static Create method of Win32_Share.
            ManagementBaseObject inParams = shareMgmtClass.GetMethodParameters("Create");

            // Add the input parameters.
            inParams["Description"] = string.Format("SMB share for Evritra CAU custom plug-in for cluster {0}", clusterName);
            inParams["Name"] = clusterName;
            inParams["Path"] = folderLocation;
            inParams["Type"] = 0;
            inParams["Access"] = 0;

            // Execute the method and obtain the return values.
            ManagementBaseObject result = shareMgmtClass.InvokeMethod("Create", inParams, null);

            // Obtain the results of the invocation:  0-OK, 2-Access, 8-Unknown failure, 9-Invalid name, 10-Invalid Level, 21-Invalid Parameter, 22-Duplicate Share, 23-Redirected path, 24-Unknown Device or Directory, 25-Network Name Not Found.  
            if ((UInt32)(result.Properties["ReturnValue"].Value) != 0)
            {
                // Any non-zero result, including an already existing share of that name, ends in
                // this exception; the folder created above is left in place.
                throw new Exception(string.Format("Folder might be already in share or unable to share the directory: {0}", folderLocation));
            }

            return folderLocation;
        }

        /// <summary>
        /// Returns a four-character model code, trying the product name in cimv2 first and
        /// SystemSKU in the root\wmi namespace second; returns an empty string if both fail.
        /// </summary>
        public static string GetMachineType()
        {
            string modelNumber = string.Empty;

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope(@"\\localhost\root\cimv2"), new ObjectQuery("SELECT * FROM Win32_ComputerSystemProduct")))
                {
                    if (searcher != null)
                    {
                        using (ManagementObjectCollection objCol = searcher.Get())
                        {
                            if (objCol != null && objCol.Count > 0)
                            {
                                // Captures the four characters after "-[" in a bracketed run that
                                // is closed by "]-" and holds at least five characters; for
                                // example, Name "X-[ABCD123]-Y" yields "ABCD".
                                Regex reNm = new Regex(@"-\[(.{4}).+\]-");

                                foreach (ManagementObject mo in objCol)
                                {
                                    string objVal = mo["Name"].ToString();
                                    if (reNm.IsMatch(objVal))
                                    {
                                        // The match begins with "-[", so skipping two characters
                                        // lands on the captured four.
                                        modelNumber = reNm.Match(objVal).Value.Substring(2, 4);
                                        return modelNumber;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignore current exception
            }

            // Fallback source, reached when the first query throws or finds no matching name.
            try
            {
                ManagementScope scope = new ManagementScope(@"\\localhost\root\wmi");

                ObjectQuery query = new ObjectQuery("SELECT * FROM MS_SystemInformation");

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    if (searcher != null)
                    {
                        using (ManagementObjectCollection objCol = searcher.Get())
                        {
                            // Cycle through the collection
                            if (objCol != null && objCol.Count > 0)
                            {
                                foreach (ManagementObject mo in objCol)
                                {
                                    string sysSku = mo["SystemSKU"].ToString();
                                    // SKUs shorter than four characters are skipped rather than
                                    // padded.
                                    if (sysSku.Length >= 4)
                                    {
                                        modelNumber = sysSku.Substring(0, 4);
                                        return modelNumber;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignore current exception
            }

            return modelNumber;
        }

        /// <summary>
        /// Returns the caption of the first operating-system instance with a non-empty Caption, or
        /// an empty string on error or when none is found.
        /// </summary>
        public static string GetOsCaption()
        {
            string osCaption = string.Empty;

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope(@"\\localhost\root\cimv2"), new ObjectQuery("SELECT * FROM Win32_OperatingSystem")))
                {
                    if (searcher != null)
                    {
                        using (ManagementObjectCollection objCol = searcher.Get())
                        {
                            if (objCol != null && objCol.Count > 0)
                            {
                                foreach (ManagementObject mo in objCol)
                                {
                                    string os = mo["Caption"].ToString();
                                    if (!string.IsNullOrEmpty(os))
                                    {
                                        // For this one caption, a version suffix is appended based
                                        // on the build number.
                                        if (os.Equals("Microsoft Azure Stack HCI", StringComparison.OrdinalIgnoreCase))
                                        {
                                            int buildNum = 0;
                                            // An unparsable build number leaves buildNum at 0,
                                            // which yields the v1 suffix.
                                            int.TryParse(mo["BuildNumber"].ToString(), out buildNum);

                                            // For example, build 20349 or higher gives " v3",
                                            // build 20348 exactly gives " v2", and anything lower
                                            // gives " v1".
                                            if (buildNum >= 20349)
                                            {
                                                os += " v3";
                                            }
                                            else if (buildNum >= 20348)
                                            {
                                                os += " v2";
                                            }
                                            else
                                            {
                                                os += " v1";
                                            }
                                        }
                                        
                                        osCaption = os;
                                        return osCaption;
                                    }
                                }
                            }
                        }
                    }
                }                
            }
            catch (Exception)
            {
                // Ignore current exception
            }

            return osCaption;
        }

        public static string GetProgramDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        /// <summary>
        /// Creates the folder locally when ps is null, or through the given PowerShell session
        /// otherwise, and skips creation when the path already exists; returns dirPath unchanged so
        /// that calls can be chained.
        /// </summary>
        public static string CreateDirectory(string dirPath, PowerShell ps = null)
        {
            if (ps == null)
            {
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }
            }
            else
            {
                if (!ps.TestPath(dirPath))
                {
                    ps.CreateDirectory(dirPath);
                }
            }

            return dirPath;
        }
    }
}
