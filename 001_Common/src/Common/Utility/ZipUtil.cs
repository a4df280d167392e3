/*
 * Wraps System.IO.Compression to build, extend and unpack zip archives, and to measure one file
 * inside an archive. Most extraction helpers match entries by their file name only, ignoring the
 * folders inside the archive, so entries that share a name overwrite one another.
 * GetOneFileInfoFromZip works either locally or through a PowerShellRemote session; each path
 * extracts to a temporary location, reads the size and MD5, and then removes what it extracted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using Evritra.Server.Honolulu.Common.Utility;

namespace Evritra.Server.Honolulu.Common.Utility
{

    [Serializable]
    public class ZipUtil
    {
        /// <summary>
        /// Defaults favour speed and leave out the source folder itself, so the archive root holds
        /// the folder's contents.
        /// </summary>
        public static void CompressArchive(string srcFolderPath, string dstArchiveName, CompressionLevel compressionLevel = CompressionLevel.Fastest, bool includeBaseFolder = false)
        {
            ZipFile.CreateFromDirectory(srcFolderPath, dstArchiveName, compressionLevel, includeBaseFolder);
        }

        public static void ExpandArchive(string srcArchiveFileName, string dstFolderName)
        {
            ZipFile.ExtractToDirectory(srcArchiveFileName, dstFolderName);
        }

        /// <summary>
        /// Adds files as root-level entries named by their file name; an existing entry of that
        /// name is kept unless overwrite is true. Every path is checked before the archive is
        /// opened, so a single missing file aborts the call without changing the archive.
        /// </summary>
        public static void addFilesToZipArchive(string zipFilePath, bool overwrite, params string[] filesPath)
        {
            if (filesPath == null || filesPath.Length == 0)
            {
                throw new ArgumentNullException("files");
            }
            
            var notExistFiles = filesPath.Where(x => !File.Exists(x)).ToArray();

            if (notExistFiles.Length != 0)
            {
                throw new FileNotFoundException(string.Join(",", notExistFiles));
            }
            
            // OpenOrCreate together with Update mode starts a new archive when the zip file does
            // not exist.
            using (FileStream zipFile = new FileStream(zipFilePath, FileMode.OpenOrCreate))
            {
                using (ZipArchive archive = new ZipArchive(zipFile, ZipArchiveMode.Update))
                {
                    foreach (var filePath in filesPath)
                    {
                        var entry = archive.GetEntry(Path.GetFileName(filePath));
                        if (entry == null)
                        {
                            archive.CreateEntryFromFile(filePath, Path.GetFileName(filePath));
                        }
                        else if (overwrite)
                        {
                            // Replacing an entry means deleting it and adding it again; if two
                            // given paths share a file name, the later one wins only when
                            // overwrite is true.
                            entry.Delete();
                            archive.CreateEntryFromFile(filePath, Path.GetFileName(filePath));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extracts each entry whose file name is a key in the map to the mapped path, overwriting
        /// it, and returns the names extracted; duplicate keys make ToDictionary throw.
        /// </summary>
        public static string[] extractFromZipArchive(string zipFilePath, params KeyValuePair<string, string>[] srcFileNameVSDestFilePathMaps)
        {
            var ret = new List<string>();
            var destMaps = srcFileNameVSDestFilePathMaps.ToDictionary(x => x.Key, x => x.Value);
            using (var archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    if (destMaps.ContainsKey(entry.Name))
                    {
                        entry.ExtractToFile(destMaps[entry.Name], true);
                        ret.Add(entry.Name);
                    }   
                }
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Flattens the archive into destFolderPath; folder entries, whose Name is empty, are
        /// skipped, and entries with equal names in different folders overwrite one another.
        /// </summary>
        public static string[] extractZipArchive(string zipFilePath, string destFolderPath)
        {
            var ret = new List<string>();
            using (var archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries.Where(x => x.Name.Length > 0))
                {
                    entry.ExtractToFile(Path.Combine(destFolderPath, entry.Name), true);
                    ret.Add(entry.Name);
                }
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Get One File Info From Zip Archive
        /// </summary>
        /// <param name="zipFilePath">Src Zip File Path</param>
        /// <param name="psRemote">PowerShellRemote</param>
        /// <param name="fileName">file name</param>
        /// <returns>Tuple: long size, string md5</returns>
        public static Tuple<long, string> GetOneFileInfoFromZip(string zipFilePath, string fileName, PowerShellRemote psRemote = null)
        {
            if (string.IsNullOrEmpty(zipFilePath)
                || (psRemote == null && !File.Exists(zipFilePath))
                || (psRemote != null && !psRemote.IsFile(zipFilePath)))
            {
                throw new ArgumentException("zipFilePath");
            }

            if (psRemote == null)
            {
                // Local case: the matching entry is extracted to a registered temp file; if
                // several entries match, the last one extracted remains.
                var destFilePath = AppConfig.GetTempFileName(null);
                AppRuntime.GetSingleton().addTMP(Path.GetFileName(destFilePath), null, AppConfig.EXPIRED_SECONDS);
                try
                {
                    using (var archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Read))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            if (entry.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase))
                            {
                                entry.ExtractToFile(destFilePath, true);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Extraction errors were swallowed above, so the result depends on whether the
                // temp file now exists; if it does not, the method falls through to return null.
                if (File.Exists(destFilePath))
                {
                    var size = new FileInfo(destFilePath).Length;
                    var md5 = MiscUtil.md5file(destFilePath);

                    AppRuntime.GetSingleton().deleteTMP(Path.GetFileName(destFilePath), destFilePath);

                    return Tuple.Create(size, md5);
                }
            }
            else
            {
                // The UTC tick count gives a fresh remote folder, and the whole archive is
                // expanded into it; only a top-level file named fileName is then found.
                var remoteFilePath = Path.Combine(psRemote.GetTempPath(), DateTime.UtcNow.Ticks.ToString(), fileName);
                try
                {
                    psRemote.ExpandArchive(zipFilePath, Path.GetDirectoryName(remoteFilePath));
                }
                catch (Exception)
                {
                }

                if (psRemote.IsFile(remoteFilePath))
                {
                    var size = psRemote.GetFileSize(remoteFilePath);
                    var md5 = psRemote.GetFileHashMD5(remoteFilePath);

                    // The remote folder is removed whether the file was found or not.
                    psRemote.RemoveDirectory(Path.GetDirectoryName(remoteFilePath));

                    return Tuple.Create(size, md5);
                }
                psRemote.RemoveDirectory(Path.GetDirectoryName(remoteFilePath));
            }

            return null;
        }
    }
}
