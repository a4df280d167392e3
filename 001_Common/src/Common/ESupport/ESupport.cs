/*
 * Queries a remote support service for update packages and downloads their files into a local
 * update repository. Callers pass fix IDs or machine types to the public methods. These resolve
 * package descriptions through _fetchSystemUpdateIndexingData, which sends JSON POST requests via
 * _fetchSystemUpdateIndexingDataAtom. Each package is then fetched by _downloadFixPackage, which
 * calls DownloadUpdateFile for every file. DownloadUpdateFile serializes work on one target file
 * with a named mutex and delegates to _downloadFile, which writes into an "interim" folder and
 * moves a file into place only after its size and checksum checks pass. The static URL list and
 * connection table are shared state, also used by the Internet access test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evritra.Server.Honolulu.Common.Net;
using Evritra.Server.Honolulu.Common.Repository;
using Evritra.Server.Honolulu.Common.Utility;
using Evritra.Server.Honolulu.Common.Logging;
using System.IO;
using System.Net;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class ESupport
    {
        /// <summary>
        /// Endpoints are tried in order by _fetchSystemUpdateIndexingDataAtom, and the first one
        /// that answers with a ResultCode is used. Its first entry is also read by
        /// _internetConnections, so the array must keep at least one element.
        /// </summary>
        private static readonly string[] _eSupportURLs = new string[] 
        { 
            "https://support.vendor.example/services/ContentService/SearchDrivers" 
        };

        /// <summary>
        /// Runs the InternetAccess connection tests for this class and returns the entry stored
        /// under ModuleName. DownloadSystemUpdateAndPrerequisites treats any key whose value is
        /// false as an unreachable connection.
        /// </summary>
        public static Dictionary<string, bool> TestInternetAccess()
        {
            return InternetAccess.TestModuleInternetConnections(new Type[] { typeof(ESupport) })[ModuleName];
        }

        /// <summary>
        /// Key under which TestInternetAccess reads this module's test results.
        /// </summary>
        public static string ModuleName { get { return "ESupport"; } }

        /// <summary>
        /// Each tuple holds a URL, a description of what the connection is used for, and a null
        /// test delegate.
        /// </summary>
        private static readonly Tuple<string, string, InternetAccess.TestInternetConnectionDelegate>[] _internetConnections =
        {
            Tuple.Create<string, string, InternetAccess.TestInternetConnectionDelegate>(_eSupportURLs[0], "Query system update packages", null),
            Tuple.Create<string, string, InternetAccess.TestInternetConnectionDelegate>("http://download.vendor.example", "Download system update packages", null)
        };

        public static Tuple<string, string, InternetAccess.TestInternetConnectionDelegate>[] InternetConnections { get { return _internetConnections; } }

        /// <summary>
        /// Sends a single query and returns the matching packages together with the fix IDs the
        /// service reported as not found. At least one fix ID or machine type is required. isUXSP
        /// selects the query type. isLatest drops requisites and sets SelectSupersedes to 3;
        /// otherwise requisites are included and SelectSupersedes is 0.
        /// </summary>
        private static Tuple<FixPackage[], string[]> _fetchSystemUpdateIndexingDataAtom(string[] fixIDs = null, string[] deviceMTs = null, string[] osTypes = null, bool isLatest = false, bool isUXSP = false)
        {
            if ((fixIDs == null || fixIDs.Length == 0) &&
                (deviceMTs == null || deviceMTs.Length == 0))
            {
                throw new Exception("Invalid parameters.");
            }

            JObject request = new JObject()
            {
                {"QueryType", isUXSP ? "UXSP" : "SUP"},
                {"IsIncludeData", true},
                {"IsIncludeMetaData", true},
                {"IsIncludeRequisites", !isLatest},
                {"SelectSupersedes", isLatest ? 3 : 0}
            };

            if (fixIDs != null && fixIDs.Length > 0)
            {
                request.Add("FixIds", new JArray(fixIDs));
            }

            // TargetInfos is the cross product of machine types and OS types. For example, 2
            // machine types and 3 OS types give 6 entries. Without OS types, each machine type
            // gets a single entry with a null OperatingSystem.
            if (deviceMTs != null && deviceMTs.Length > 0)
            {
                JArray targetInfos = new JArray();
                foreach (string mt in deviceMTs)
                {
                    if (osTypes != null && osTypes.Length > 0)
                    {
                        foreach (string os in osTypes)
                        {
                            targetInfos.Add(new JObject()
                        {
                            {"MachineType", mt},
                            {"OperatingSystem", os}
                        });
                        }
                    }
                    else
                    {
                        targetInfos.Add(new JObject()
                        {
                            {"MachineType", mt},
                            {"OperatingSystem", null}
                        });
                    }
                }
                request.Add("TargetInfos", targetInfos);
            }

            string requestText = JsonConvert.SerializeObject(request, Formatting.None);
            HttpResponseHelper response = null;

            foreach(string url in _eSupportURLs)
            {
                try
                {
                    // The timeout is in milliseconds. With machine types it is 2 minutes per type,
                    // with a minimum of 5 minutes: 1 type gives 300000 ms, and 4 types give 8
                    // minutes. With no machine types it is 3 minutes.
                    response = HttpClient.RequestUrl(HttpClient.POST,
                        url,
                        requestText,
                        "application/json",
                        1000 * 60 * (deviceMTs != null ? Math.Max(deviceMTs.Length * 2, 5) : 3));
                }
                catch (Exception ex)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error("Failed to access Evritra E-Support {0}: {1}", url, ex.Message);
                    response = null;
                    continue;
                }

                // A response counts as usable only when its JSON body has a ResultCode property.
                // Anything else is logged, and the loop moves on to the next URL.
                if (response != null && response.JObjectBody != null && response.JObjectBody.Property("ResultCode") != null)
                {
                    break;
                }

                LoggerWacPlugin.GetSingleton().Logger.Error("Failed to access Evritra E-Support {0}", url);
                response = null;
            }
            // Response is null here only if every URL threw or returned an unusable body.
            if (response == null)
            {
                throw new Exception("Failed to connect to Evritra E-Support WEB site or the response was not as expected.");
            }
            // A non-zero ResultCode becomes an exception whose message is the service's Message
            // field.
            if (response.JObjectBody["ResultCode"].ToObject<int>() != 0)
            {
                throw new Exception(response.JObjectBody["Message"].ToString());
            }

            // Expects Data to be a JSON array of package objects and FixIdsNotFound to convert to
            // a string array.
            return Tuple.Create<FixPackage[], string[]>((response.JObjectBody["Data"] as JArray).Select(x => FixPackage.parseFromJObject(x as JObject)).ToArray(),
                response.JObjectBody["FixIdsNotFound"].ToObject<string[]>());
        }

        /// <summary>
        /// Same contract as _fetchSystemUpdateIndexingDataAtom. With more than one machine type, it
        /// sends one request per type, each with a one-type timeout, and merges the results.
        /// Not-found IDs are merged without case-sensitive duplicates. With zero or one machine
        /// type, the request is passed through unchanged.
        /// </summary>
        private static Tuple<FixPackage[], string[]> _fetchSystemUpdateIndexingData(string[] fixIDs = null, string[] deviceMTs = null, string[] osTypes = null, bool isLatest = false, bool isUXSP = false)
        {
            if ((fixIDs == null || fixIDs.Length == 0) &&
                (deviceMTs == null || deviceMTs.Length == 0))
            {
                throw new Exception("Invalid parameters.");
            }
            if (deviceMTs != null && deviceMTs.Length > 1)
            {
                Dictionary<string, FixPackage> pkgs = new Dictionary<string, FixPackage>();
                List<string> fixIdsNotFoundAll = new List<string>();
                foreach(string mt in deviceMTs)
                {
                    var tmpp = _fetchSystemUpdateIndexingDataAtom(fixIDs, new string[] { mt }, osTypes, isLatest, isUXSP);
                    foreach(FixPackage pkg in tmpp.Item1)
                    {
                        // Packages are deduplicated on the key from UpdatePackage.transformFixID,
                        // and the first one seen wins. If types A and B both return fix X, the
                        // package from A is kept.
                        string universalFixID = UpdatePackage.transformFixID(pkg.FixID);
                        if(!pkgs.ContainsKey(universalFixID))
                        {
                            pkgs.Add(universalFixID, pkg);
                        }
                    }
                    fixIdsNotFoundAll.AddRange(tmpp.Item2);
                }
                return Tuple.Create<FixPackage[], string[]>(pkgs.Values.ToArray(), 
                    fixIdsNotFoundAll.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
            }
            return _fetchSystemUpdateIndexingDataAtom(fixIDs, deviceMTs, osTypes, isLatest, isUXSP);
        }

        /// <summary>
        /// Downloads url into localDirectoryPath under the URL's file name and returns that local
        /// path. An existing file is reused unless it fails a check. The size check applies only
        /// when size &gt; 0, and the checksum is compared case-insensitively with the file's
        /// trimmed SHA-1 only when checksum is non-null. With size 0 and a null checksum, any
        /// existing file is reused.
        /// </summary>
        private static string _downloadFile(string url, string localDirectoryPath, long size, string checksum)
        {
            if (url == null || localDirectoryPath == null)
            {
                throw new ArgumentNullException();
            }

            if (!System.IO.File.Exists(localDirectoryPath))
            {
                Directory.CreateDirectory(localDirectoryPath);
            }

            string localFilePath = System.IO.Path.Combine(localDirectoryPath, System.IO.Path.GetFileName(url));

            if (System.IO.File.Exists(localFilePath) &&
                !((size > 0 && new FileInfo(localFilePath).Length != size) || (checksum != null && !checksum.Equals(MiscUtil.sha1file(localFilePath).Trim(), StringComparison.OrdinalIgnoreCase))))
            {
                return localFilePath;
            }

            // Reached only when a download is actually needed, so cached files skip the disk-space
            // check.
            UpdatesRepository.GetSingleton().AssertDiskSpaceThresholdNotReached(localDirectoryPath);

            try
            {
                // Downloading into an interim folder means the final path is replaced only after
                // the new file passes its checks. Until then, any file already at localFilePath
                // stays untouched.
                string interimDir = System.IO.Path.Combine(localDirectoryPath, "interim");
                if (!System.IO.File.Exists(interimDir))
                {
                    Directory.CreateDirectory(interimDir);
                }
                string interimFilePath = System.IO.Path.Combine(interimDir, System.IO.Path.GetFileName(url));

                long downloaded = HttpClient.DownloadFileEx(url, interimFilePath);
                // The size check uses the byte count returned by DownloadFileEx, while the
                // checksum is computed from the file on disk. A failed check deletes the interim
                // file before throwing.
                if ((size > 0 && downloaded != size) || (checksum != null && !checksum.Equals(MiscUtil.sha1file(interimFilePath).Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    System.IO.File.Delete(interimFilePath);
                    throw new WebException(string.Format("Intigrity check failed while downloading: {0}", url));
                }
                // The two-argument File.Move throws when the target exists, so the stale file is
                // removed first.
                if (System.IO.File.Exists(localFilePath))
                {
                    System.IO.File.Delete(localFilePath);
                }
                System.IO.File.Move(interimFilePath, localFilePath);
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so DownloadUpdateFile can decide whether to purge the
                // package's files.
                LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Failed to download {0}: {1}", url, ex.Message));
                throw;
            }

            return localFilePath;
        }

        /// <summary>
        /// Deletes each path in the list, ignoring per-file errors, then empties the caller's list.
        /// After a purge, the same list no longer refers to the deleted files.
        /// </summary>
        private static void _purgeCorruptUpdateFiles(string fixId, List<string> filesToPurge)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Purging files of the corrupt update packge {0}: {1}", fixId, string.Join(", ", filesToPurge)));

            foreach (string filepath in filesToPurge)
            {
                try
                {
                    if (System.IO.File.Exists(filepath))
                    {
                        System.IO.File.Delete(filepath);
                    }
                }
                catch(Exception)
                {
                    //eat it
                }
            }
            filesToPurge.Clear();
        }

        /// <summary>
        /// On success, appends the local path to filesDownloaded, the running list shared by every
        /// file of one fix. On failure with bContinueOnError false, it deletes every file in that
        /// list, including files from earlier calls, and rethrows. With bContinueOnError true, the
        /// error is swallowed, null is returned and earlier files stay.
        /// </summary>
        public static string DownloadUpdateFile(string url, string localDirectoryPath, long size, string checksum, string fixId, List<string> filesDownloaded, bool bContinueOnError = false)
        {
            try
            {
                // The mutex name comes from the final local path, so callers targeting the same
                // file wait on each other while different files can download concurrently.
                string tmpKey = System.IO.Path.Combine(localDirectoryPath, System.IO.Path.GetFileName(url));
                using (LxciMutex mutex = LxciMutex.GetLxciMutex(false, MiscUtil.TransformMutexName(tmpKey)))
                {
                    mutex.WaitOne();
                    try
                    {
                        var tmpFile = _downloadFile(url, localDirectoryPath, size, checksum);
                        filesDownloaded.Add(tmpFile);
                        return tmpFile;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        // Released in finally so that a failed download does not keep the next
                        // waiter blocked.
                        mutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception)
            {
                if (!bContinueOnError)
                {
                    _purgeCorruptUpdateFiles(fixId, filesDownloaded);
                    throw;
                }
            }
            return null;
        }

        /// <summary>
        /// Downloads one fix package into localFilePath and returns the path of its macro index
        /// file. Throws EntryPointNotFoundException when the package has no macro index file. Every
        /// file of the package goes through one shared filesDownloaded list, so a failure that
        /// purges removes everything fetched for this package so far. Checksums are passed as null
        /// throughout, so only sizes are verified.
        /// </summary>
        private static string _downloadFixPackage(FixPackage fixPackage, string[] microFixIDs, string localFilePath, bool metaOnly = false)
        {            
            if (fixPackage == null || localFilePath == null)
            {
                throw new ArgumentNullException();
            }

            // Download the index file of the macro update package.
            PackageFile macroIndexFile = fixPackage.getMacroPackageIndexFile();
            if (macroIndexFile == null)
            {
                throw new System.EntryPointNotFoundException();
            }

            if (!Directory.Exists(localFilePath))
            {
                Directory.CreateDirectory(localFilePath);
            }

            List<string> filesDownloaded = new List<string>();
            string localIndexFile = DownloadUpdateFile(macroIndexFile.URL, localFilePath, macroIndexFile.Size, null, fixPackage.FixID, filesDownloaded);

            // Micro package index files.
            PackageFile[] microIndexFiles = fixPackage.getMicroPackageIndexFiles();

           // Packages without micro index files keep all files in one folder. Otherwise the micro
           // packages' files go into a "micro" subfolder, driven by each micro index.
           if (microIndexFiles == null || microIndexFiles.Length == 0)
            {
                // Download the install files other than the index file.
                foreach (PackageFile fx in fixPackage.Files.Where(x => x.IsInstallFile() && !x.IsIndexFile()))
                {
                    // Install files are needed for the package, so a failure here purges the
                    // package and rethrows.
                    DownloadUpdateFile(fx.URL, localFilePath, fx.Size, null, fixPackage.FixID, filesDownloaded);
                }

                if (metaOnly)
                {
                    // No need to download payload files, just return.
                    return localIndexFile;
                }

                // Download the payload files.
                foreach (PackageFile fx in fixPackage.Files.Where(x => x.IsPayloadFile()))
                {
                    // Payload downloads pass bContinueOnError true. A failed payload returns null
                    // and leaves the index and install files in place.
                    DownloadUpdateFile(fx.URL, localFilePath, fx.Size, null, fixPackage.FixID, filesDownloaded, true);
                }
            }
            else  // Micro packages.
            {
                // Download the install files of the macro package other than its index file.
                foreach (PackageFile fx in fixPackage.Files.Where(x => x.IsInstallFile() && !x.IsIndexFile() && fixPackage.FixID.Equals(x.FixId)))
                {
                    // The filter keeps only install files whose FixId equals the macro package's
                    // FixID, so install files belonging to micro packages are skipped here and
                    // fetched from their micro index instead.
                    DownloadUpdateFile(fx.URL, localFilePath, fx.Size, null, fixPackage.FixID, filesDownloaded);
                }

                // Micro packages.
                {
                    // All micro index files and the files they list share this one subfolder.
                    string localFilePathMicro = System.IO.Path.Combine(localFilePath, "micro");
                    if (!Directory.Exists(localFilePathMicro))
                    {
                        Directory.CreateDirectory(localFilePathMicro);
                    }

                    foreach (var fix in microIndexFiles)
                    {
                        string microIndex = DownloadUpdateFile(fix.URL, localFilePathMicro, fix.Size, null, fixPackage.FixID, filesDownloaded);

                        List<Tuple<string, bool>> filesToDownload = new List<Tuple<string, bool>>();
                        try
                        {
                            // Each entry of the index's Updates array may name Inventory, Payload
                            // and AuthenticitySignature files. The bool in each tuple is true for
                            // files whose failure aborts the package, and false for payloads that
                            // may fail on their own.
                            JArray filesList = JsonUtil.loadJObject(System.IO.File.ReadAllText(microIndex))["Updates"] as JArray;
                            foreach (JObject fx in filesList)
                            {
                                if (fx.Property("Inventory") != null && fx["Inventory"] != null)
                                {
                                    filesToDownload.Add(Tuple.Create<string, bool>(fx["Inventory"].ToString(), true));
                                }

                                if (!metaOnly)
                                {
                                    // Payloads are queued only when metaOnly is false and either
                                    // microFixIDs is null, meaning all, or it contains this micro
                                    // index file's FixId, compared case-insensitively. With
                                    // ["m1"], a file with FixId "M1" gets its payloads queued,
                                    // while "m2" gets only its inventory and signature.
                                    if (microFixIDs == null || microFixIDs.Contains(fix.FixId, StringComparer.OrdinalIgnoreCase))
                                    {
                                        if (fx.Property("Payload") != null && fx["Payload"] != null)
                                        {
                                            filesToDownload.Add(Tuple.Create<string, bool>(fx["Payload"].ToString(), false));
                                        }
                                    }
                                }

                                if (fx.Property("AuthenticitySignature") != null && fx["AuthenticitySignature"] != null)
                                {
                                    filesToDownload.Add(Tuple.Create<string, bool>(fx["AuthenticitySignature"].ToString(), true));
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // An unreadable index, or one without an Updates array, purges the
                            // package's files before rethrowing.
                            _purgeCorruptUpdateFiles(fixPackage.FixID, filesDownloaded);
                            throw;
                        }

                        foreach (var fxName in filesToDownload)
                        {
                            // Names from the micro index are matched by file name only,
                            // case-insensitively, against the URLs in the service's Files list.
                            // The first match supplies the URL and size.
                            string fname = System.IO.Path.GetFileName(fxName.Item1);
                            var fx = fixPackage.Files.FirstOrDefault(x => System.IO.Path.GetFileName(x.URL).Equals(fname, StringComparison.OrdinalIgnoreCase));
                            // A listed file missing from the service response is treated as a
                            // corrupt package.
                            if (fx == null)
                            {
                                _purgeCorruptUpdateFiles(fixPackage.FixID, filesDownloaded);
                                throw new System.IO.FileNotFoundException(string.Format("File not found from eSupoort response for {0}/{1}: {2}", 
                                    fixPackage.FixID, fix.FixId, fname));
                            }
                            // bContinueOnError is the negation of the tuple flag, so only payload
                            // failures are tolerated.
                            DownloadUpdateFile(fx.URL, localFilePathMicro, fx.Size, null, fixPackage.FixID, filesDownloaded, !fxName.Item2);
                        }
                    }
                }
            }
            
            return localIndexFile;
        }
 
        /// <summary>
        /// Downloads the packages for the given fix IDs and returns those valid for the machine
        /// types. Each input may be "macro/micro1/micro2". The macro part, lowercased, is the key,
        /// and the micro parts collect into a distinct list for that key. For example, ["A/m1",
        /// "a/m2", "B"] gives {"a": [m1, m2], "b": null}.
        /// </summary>
        public static UpdatePackage[] DownloadSystemUpdate(string[] fixIDs, string localFilePath = null, bool metaOnly = false, Job job = null, 
            string[] fixesIgnored = null, string[] deviceMTs = null)
        {
            Dictionary<string, string[]> fixIdMap = new Dictionary<string, string[]>();

            foreach (string fx in fixIDs)
            {
                string[] fxs = fx.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (fxs == null || fxs.Length == 0)
                {
                    continue;
                }

                // The micro update packages to download.
                string fixIdMacro = fxs[0].ToLower();
                if (!fixIdMap.ContainsKey(fixIdMacro))
                {
                    fixIdMap.Add(fixIdMacro, null);
                }
                if (fxs.Length > 1)
                {
                    // Merges the new micro IDs into any list already gathered for the same macro
                    // ID. A macro given without micro parts keeps whatever list it already has.
                    fixIdMap[fixIdMacro] = (fixIdMap[fixIdMacro] != null ? fixIdMap[fixIdMacro].Concat(fxs.Skip(1)) : fxs.Skip(1)).Distinct().ToArray();
                }
            }

            if (localFilePath == null)
            {
                localFilePath = UpdatesRepository.GetSingleton().LocalUpdateRepositoryDirectory;
            }
            if (!Directory.Exists(localFilePath))
            {
                Directory.CreateDirectory(localFilePath);
            }

            // The compatible machine types are used only by the IsValid check below. The service
            // query itself passes no machine types.
            if (deviceMTs != null)
            {
                deviceMTs = ServerTypes.GetSingleton().GetCompatibleMTs(deviceMTs);
            }

            List<UpdatePackage> localPackages = new List<UpdatePackage>();

            FixPackage[] fixes = _fetchSystemUpdateIndexingData(fixIdMap.Keys.ToArray(), null, null, false).Item1;
            if (fixes != null && fixes.Length > 0)
            {
                if (fixesIgnored != null && fixesIgnored.Length > 0)
                {
                    fixes = fixes.Where(x => !fixesIgnored.Contains(x.FixID, StringComparer.OrdinalIgnoreCase)).ToArray();
                }

                int progress = 0;
                foreach (FixPackage fix in fixes)
                {
                    try
                    {
                        // The lookup is case-sensitive against the lowercased keys. When fix.FixID
                        // is not found there, null is passed, which lets every micro package's
                        // payload be fetched.
                        UpdatePackage localPackage = UpdatePackage.ParseFromFile(_downloadFixPackage(fix, 
                            fixIdMap.ContainsKey(fix.FixID) ? fixIdMap[fix.FixID] : null, localFilePath, metaOnly));
                        // A package is kept only if IsValid accepts it for the compatible machine
                        // types and the ignored list. Micro updates named in the request are then
                        // appended after their macro package.
                        if (localPackage.IsValid(deviceMTs, null, fixesIgnored))
                        {
                            localPackages.Add(localPackage);
                            if (localPackage.MicroUpdates != null &&
                                fixIdMap.ContainsKey(fix.FixID) &&
                                fixIdMap[fix.FixID] != null)
                            {
                                localPackages.AddRange(localPackage.MicroUpdates.Where(x => fixIdMap[fix.FixID].Contains(x.FixId, StringComparer.OrdinalIgnoreCase)));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // One failing fix is logged and skipped, so the result can hold fewer
                        // packages than were requested.
                        LoggerWacPlugin.GetSingleton().Logger.Error("Error while downloading update package of the fix ID {0}: {1}", fix.FixID, ex.Message);
                    }
                    if (job != null)
                    {
                        // Converts to float before truncating. With 4 fixes, progress goes 25, 50,
                        // 75, 100.
                        job.Progress = (int)((float)(++progress) / fixes.Length * 100);
                    }
                }
            }

            if(job != null)
            {
                // Set to 100 even when the query returned no fixes.
                job.Progress = 100;
            }

            return localPackages.ToArray();
        }

        /// <summary>
        /// Repeats until the repository reports nothing left to fetch. Each pass asks
        /// UpdatesRepository which packages and prerequisites apply, downloads the missing ones,
        /// and re-evaluates. Prerequisites that only become known once packages are local are
        /// picked up on a later pass. Every pass either returns, fully downloads its list, or
        /// throws.
        /// </summary>
        public static UpdatePackage[] DownloadSystemUpdateAndPrerequisites(string[] fixIDs, string localFilePath = null,
            string[] fixesIgnored = null, string[] deviceMTs = null)
        {
            if (localFilePath == null)
            {
                localFilePath = UpdatesRepository.GetSingleton().LocalUpdateRepositoryDirectory;
            }
            if (!Directory.Exists(localFilePath))
            {
                Directory.CreateDirectory(localFilePath);
            }

            bool hasInternet = false;
            while(true)
            {
                var tmp = UpdatesRepository.PickupUpdatesAndPrerequisites(fixIDs, null, localFilePath, fixesIgnored, deviceMTs);
                // Packages whose payload is missing are combined with the IDs listed in Item2,
                // without duplicates.
                string[] fixIdsToDownload = tmp.Item1.Where(x => !x.PayloadExist).Select(x => x.FixId).Union(tmp.Item2).ToArray();

                if (fixIdsToDownload.Length == 0)
                {
                    return tmp.Item1;
                }

                // The Internet test runs at most once, on the first pass that needs a download.
                // The flag is set before the test, so later passes skip it.
                if (!hasInternet)
                {
                    hasInternet = true;
                    string[] badConnections = TestInternetAccess().Where(x => !x.Value).Select(x => x.Key).ToArray();
                    if (badConnections.Length > 0)
                    {
                        throw new NoInternetAccessException(string.Format("Failed to download updates due to no Internet access: {0}", string.Join(", ", fixIdsToDownload)), badConnections);
                    }
                }

                string[] downloaded = null;
                try
                {
                    // Only returned packages whose payload now exists count as downloaded.
                    downloaded = DownloadSystemUpdate(fixIdsToDownload, localFilePath, false, null, fixesIgnored, deviceMTs).Where(x => x.PayloadExist).Select(x => x.FixId).ToArray();
                }
                catch (Exception ex)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn(string.Format("Failed to download update packages: {0}", string.Join(", ", fixIdsToDownload)));
                    LoggerWacPlugin.GetSingleton().Logger.Warn(ex.Message);
                    LoggerWacPlugin.GetSingleton().Logger.Warn(ex.StackTrace);
                }

                // If DownloadSystemUpdate threw, every requested ID counts as failed. Asking for
                // [a, b] and getting [A] back leaves [b], since the match is case-insensitive.
                string[] fixIdsFailedToDownload = downloaded == null ? fixIdsToDownload : fixIdsToDownload.Where(x => !downloaded.Contains(x, StringComparer.OrdinalIgnoreCase)).ToArray();
                if (fixIdsFailedToDownload.Length > 0)
                {
                    throw new SystemUpdateDownloadException(string.Format("Failed to download update packages: {0}", string.Join(", ", fixIdsFailedToDownload)), fixIdsFailedToDownload);
                }
            }
        }

        /// <summary>
        /// Refreshes package metadata for the machine types and the OS option. It queries the
        /// service, filters fix IDs by the OS category, downloads only index and install files, and
        /// returns two lists: fix IDs now stored locally and fix IDs that failed.
        /// </summary>
        public static Tuple<string[], string[]> RefreshSystemUpdateCatalog(string[] deviceMTs, string osType, string localFilePath = null, Job job = null)
        {
            if (localFilePath == null)
            {
                localFilePath = UpdatesRepository.GetSingleton().LocalUpdateRepositoryDirectory;
            }
            if (!Directory.Exists(localFilePath))
            {
                Directory.CreateDirectory(localFilePath);
            }

            string[] osTypes = OperatingSystems.GetOsTypes(osType);
            if (osTypes == null)
            {
                throw new Exception(string.Format("Invalid parameter osType: {0}", osType));
            }

            List<string> localPackages = new List<string>();
            List<string> badPackages = new List<string>();

            // The query has no fix IDs, so deviceMTs must be non-empty or
            // _fetchSystemUpdateIndexingData throws "Invalid parameters."
            FixPackage[] fixes = _fetchSystemUpdateIndexingData(null, deviceMTs, osTypes).Item1;
            if (fixes != null && fixes.Length > 0)
            {
                string[] fixIDsFiltered = null;
                string[] fixIDs = fixes.Select(x => x.FixID).ToArray();

                // One of three FixID filters is chosen, depending on which OS option osType
                // equals.
                if (UpdatePackage.OperatingSystemOptions.OsWindows.Equals(osType))
                {
                    fixIDsFiltered = FixID.FilterWindowsUpdates(fixIDs);
                }
                else if (UpdatePackage.OperatingSystemOptions.OsLinux.Equals(osType))
                {
                    fixIDsFiltered = FixID.FilterLinuxUpdates(fixIDs);
                }
                else if (UpdatePackage.OperatingSystemOptions.OsWindowsAndLinux.Equals(osType))
                {
                    fixIDsFiltered = FixID.FilterWindowsAndLinuxUpdates(fixIDs);
                }

                // Contains here is an exact, case-sensitive match against the filtered IDs.
                FixPackage[] fixesToDownload = fixes.Where(x => fixIDsFiltered.Contains(x.FixID)).ToArray();
                int progress = 0;
                foreach (FixPackage fix in fixesToDownload)
                {
                    try
                    {
                        // metaOnly is true and microFixIDs is null, so no payloads are fetched for
                        // either layout.
                        UpdatePackage localPackage = UpdatePackage.ParseFromFile(_downloadFixPackage(fix, null, localFilePath, true));
                        localPackages.Add(localPackage.FixId);
                    }
                    catch (Exception ex)
                    {
                        // A failing fix is recorded in the second result list, and the loop
                        // continues with the next one.
                        badPackages.Add(fix.FixID);
                        LoggerWacPlugin.GetSingleton().Logger.Error("Error while downloading update package of the fix ID {0}: {1}", fix.FixID, ex.Message);
                    }
                    if (job != null)
                    {
                        job.Progress = (int)((float)(++progress) / fixesToDownload.Length * 100);
                    }
                }
            }

            if (job != null)
            {
                job.Progress = 100;
            }

            return Tuple.Create<string[], string[]>(localPackages.ToArray(), badPackages.ToArray());
        }
    }
}
