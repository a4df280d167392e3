/*
 * Locates, checks and deploys OneCli.exe, shipped inside onecli.zip, into an application data
 * folder on a host reached through PowerShell wrappers. GetOneCliInfo reads the size and MD5 hash
 * of OneCli.exe inside a zip; CopyOneCliToRemote and ExtractOneCliArchive compare those values
 * with the OneCli.exe already in the target folder and redeploy only when it is missing or
 * differs. Before expanding, both call TestFileLocked and refuse to overwrite an executable that
 * is in use. CopyOneCliToRemote starts from a local zip and uploads it first, while
 * ExtractOneCliArchive expects the zip to be on the remote already.
 */
using System;
using System.IO;
using System.Linq;
using Evritra.Server.Honolulu.Common.Logging;

namespace Evritra.Server.Honolulu.Common.Utility
{
    [Serializable]
    public class OneCliUtil
    {
        public static readonly string OneCliZipFileName = "onecli.zip";
        /// <summary>
        /// Computed once when the type is initialized, from the application root path at that
        /// moment.
        /// </summary>
        public static readonly string LocalOneCliPath = Path.Combine(AppConfig.AppRootPath, OneCliZipFileName);

        public static readonly string OneCliExe = "OneCli.exe";

        public static string GetOneCliAppPath(PowerShell ps = null)
        {
            // Without a session the local application data path is used; with one, the path is
            // resolved through that session, so it can differ per host.
            string appDataPath = ps == null
                ? AppConfig.GetAppDataPath()
                : AppConfig.GetAppDataPath(ps);
            return Path.Combine(appDataPath, "onecli");
        }

        /// <summary>
        /// Gets the OneCLI information from onecli.zip.
        /// </summary>
        /// <param name='onecliZipFilePath'>
        /// The onecli.zip file path
        /// </param>
        /// <returns>
        /// The onecli information
        /// </returns>
        /// <exception cref='ArgumentException'>
        /// The onecli file does not exist or is not a local file
        /// </exception>
        public static Tuple<long, string> GetOneCliInfo(string onecliZipFilePath, PowerShellRemote psRemote = null)
        {
            // The file must exist where it will be read: on the local disk when psRemote is null,
            // otherwise on the remote host.
            if (string.IsNullOrEmpty(onecliZipFilePath)
                || (psRemote == null && !File.Exists(onecliZipFilePath))
                || (psRemote != null && !psRemote.IsFile(onecliZipFilePath)))
            {
                throw new ArgumentException("onecliZipFilePath");
            }

            // Returns a size and MD5 hash pair for OneCli.exe; the callers treat a null result as
            // "unknown" and redeploy.
            return ZipUtil.GetOneFileInfoFromZip(onecliZipFilePath, OneCliExe, psRemote);
        }

        /// <summary>
        /// Tests whether OneCli.exe exist in the destinationDirPath
        /// </summary>
        public static bool TestOneCliExist(PowerShell ps, string destinationDirPath = null)
        {
            // A null directory falls back to the default onecli folder of the host behind ps.
            if (destinationDirPath == null)
            {
                destinationDirPath = OneCliUtil.GetOneCliAppPath(ps);
            }

            string oneCliExe = Path.Combine(destinationDirPath, OneCliExe);
            return ps.TestPath(oneCliExe);
        }

        /// <summary>
        /// Test whether OneCli.exe is locked in destinationDirPath
        /// </summary>
        /// <param name='destinationDirPath'>
        /// Directory path.
        /// </param>
        public static string[] TestFileLocked(PowerShell ps, string destinationDirPath = null)
        {
            if (destinationDirPath == null)
            {
                destinationDirPath = OneCliUtil.GetOneCliAppPath(ps);
            }

            string oneCliExe = Path.Combine(destinationDirPath, OneCliExe);
            // Keeps only entries whose lock information is non-empty and returns their file names,
            // so a locked executable gives ["OneCli.exe"] and an unlocked one an empty array.
            return ps.TestFileLocked(new string[] { oneCliExe }).Where(x => x.Value.Length > 0).Select(x => Path.GetFileName(x.Key)).ToArray();
        }

        /// <summary>
        /// Copies onecli.zip to the <paramref name="remoteDirPath"/> of Remote and expands it there
        /// </summary>
        /// <param name='psRemote'>
        /// Ps remote.
        /// </param>
        /// <param name='localZipFilePath'>
        /// Local zip file path.
        /// </param>
        /// <param name='remoteDirPath'>
        /// Destination folder.
        /// </param>
        public static string CopyOneCliToRemote(PowerShellRemote psRemote, string localZipFilePath = null, string remoteDirPath = null)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("Copying OneCLI to {0}", psRemote.Host);
            if (localZipFilePath == null)
            {
                localZipFilePath = LocalOneCliPath;
            }

            // The local zip is checked before any remote work, so a missing file leaves the remote
            // host untouched.
            if (!File.Exists(localZipFilePath))
            {
                LoggerWacPlugin.GetSingleton().Logger.Error("The OneCLI zip file not found: {0}", localZipFilePath);
                throw new FileNotFoundException(localZipFilePath);
            }

            if (remoteDirPath == null)
            {
                remoteDirPath = GetOneCliAppPath(psRemote);
            }

            if (!psRemote.IsDirectory(remoteDirPath))
            {
                psRemote.CreateDirectory(remoteDirPath);
            }

            // Called without psRemote, so the zip is read from the local disk.
            Tuple<long, string> localOneCli = GetOneCliInfo(localZipFilePath);
            string remoteOneCliFilePath = Path.Combine(remoteDirPath, OneCliExe);
            // Conditions short-circuit left to right: the remote file is only sized and hashed
            // when it exists, and the hash comparison ignores case so hex strings in either case
            // match.
            if (localOneCli == null
                || !psRemote.IsFile(remoteOneCliFilePath)
                || localOneCli.Item1 != psRemote.GetFileSize(remoteOneCliFilePath)
                || !localOneCli.Item2.Equals(psRemote.GetFileHashMD5(remoteOneCliFilePath), StringComparison.OrdinalIgnoreCase))
            {
                // The zip is uploaded into the target folder under its local file name and serves
                // only as a temporary copy.
                string zipFilePath = Path.Combine(remoteDirPath, Path.GetFileName(localZipFilePath));
                try
                {
                    psRemote.CopyFileToRemote(localZipFilePath, zipFilePath, PowerShellRemote.ON_COPYTO_REMOTE_SESSION_FILE_EXISTS.RemoveExisted, false);
                    LoggerWacPlugin.GetSingleton().Logger.Info("The OneCLI zip file was successfully copied to {0}", psRemote.Host);

                    // The lock check runs after the upload but before expansion, so an in-use
                    // OneCli.exe is never overwritten.
                    string[] lockedFiles = OneCliUtil.TestFileLocked(psRemote, remoteDirPath);
                    if (lockedFiles.Length > 0)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Error($"The OneCLI on {psRemote.Host} is being locked: {remoteOneCliFilePath}");
                        throw new FileLockedException(remoteOneCliFilePath, psRemote.Host);
                    }

                    psRemote.ExpandArchive(zipFilePath, remoteDirPath);
                    LoggerWacPlugin.GetSingleton().Logger.Info("The OneCLI zip file was successfully extracted");
                }
                finally
                {
                    // Runs on success, on a locked file and on any other exception, so the
                    // temporary zip does not stay on the remote host.
                    psRemote.RemoveFile(zipFilePath);
                }
            }
            else
            {
                // Reached only when the remote OneCli.exe has the same size and MD5 hash as the
                // copy in the zip.
                LoggerWacPlugin.GetSingleton().Logger.Info("Skipped the copying because the OneCLI on {0} is newer", psRemote.Host);
            }

            // The same remote executable path is returned whether files were replaced or left as
            // they were.
            return remoteOneCliFilePath;
        }

        /// <summary>
        /// Extracts the OneCLI zip on the remote.
        /// </summary>
        /// <param name='psRemote'>
        /// Ps remote.
        /// </param>
        /// <param name='onecliZipFilePath'>
        /// The onecli.zip file path.
        /// </param>
        /// <param name='destinationDirPath'>
        /// Destination folder where the onecli.zip is extracted.
        /// </param>
        public static string ExtractOneCliArchive(PowerShellRemote psRemote, string onecliZipFilePath, string destinationDirPath = null)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("Extracting OneCLI on {0}", psRemote.Host);
            // Unlike the copy path, the zip is expected to be on the remote host already.
            if (!psRemote.IsFile(onecliZipFilePath))
            {
                string errMsg = string.Format("The OneCLI zip file {0} not found on {1}", onecliZipFilePath, psRemote.Host);
                LoggerWacPlugin.GetSingleton().Logger.Error(errMsg);
                throw new FileNotFoundException(errMsg);
            }

            if (destinationDirPath == null)
            {
                destinationDirPath = GetOneCliAppPath(psRemote);
            }

            if (!psRemote.IsDirectory(destinationDirPath))
            {
                psRemote.CreateDirectory(destinationDirPath);
            }

            // Passing psRemote makes GetOneCliInfo read the zip on the remote host instead of
            // locally.
            Tuple<long, string> zippedOneCli = GetOneCliInfo(onecliZipFilePath, psRemote);
            string remoteOneCliFilePath = Path.Combine(destinationDirPath, OneCliExe);
            if (zippedOneCli == null
                || !psRemote.IsFile(remoteOneCliFilePath)
                || zippedOneCli.Item1 != psRemote.GetFileSize(remoteOneCliFilePath)
                || !zippedOneCli.Item2.Equals(psRemote.GetFileHashMD5(remoteOneCliFilePath), StringComparison.OrdinalIgnoreCase))
            {
                string[] lockedFiles = OneCliUtil.TestFileLocked(psRemote, destinationDirPath);
                if (lockedFiles.Length > 0)
                {
                    string errMsg = $"The OneCLI on {psRemote.Host} is being locked: {remoteOneCliFilePath}";
                    LoggerWacPlugin.GetSingleton().Logger.Error(errMsg);
                    // Throws a plain Exception here, while CopyOneCliToRemote throws
                    // FileLockedException for the same condition.
                    throw new Exception(errMsg);
                }

                // The source zip is not removed afterwards; it stays wherever the caller placed
                // it.
                psRemote.ExpandArchive(onecliZipFilePath, destinationDirPath);
                LoggerWacPlugin.GetSingleton().Logger.Info("The OneCLI zip file was successfully extracted");
            }
            else
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Skipped the extracting because the OneCLI on {0} is newer", psRemote.Host);
            }

            return remoteOneCliFilePath;
        }
    }
}
