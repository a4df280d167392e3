/*
 * Keeps a local folder of system update packages, where each package is described by a
 * "<fixid>.xml" or "<fixid>_index.json" metadata file that sits next to its payload files. A
 * shared instance from GetSingleton resolves and guards that folder: it reads the location from
 * config, falls back to a default, creates the folder, and checks free space. That instance also
 * stores the added and deleted MT lists. The static methods default their folder argument to the
 * singleton's directory. They look up packages by fix id and follow their prerequisite chains,
 * parse whole folders in parallel, export packages to a zip, import an uploaded zip, and copy
 * packages between folders for backup and restore, including over UNC shares and with job
 * progress.
 */
using System;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Utility;
using System.IO.Compression;
using Evritra.Server.Honolulu.Common.Net;
using System.Collections.Concurrent;

namespace Evritra.Server.Honolulu.Common.Repository {
    [Serializable]
    public class UpdatesRepository {
        /// <summary>
        /// Raised when the repository folder's volume has less free space than DiskSpaceThreshold.
        /// The message rounds the threshold up to whole GB, so 1 GB shows as "1GB". Building the
        /// message reads the singleton's LocalUpdateRepositoryDirectory, which can itself create
        /// the folder or throw DirectoryNotFoundException.
        /// </summary>
        public class DiskSpaceThresholdException : Exception {
            public DiskSpaceThresholdException() : base($"The free disk space threshold {(int)((DiskSpaceThreshold + GB - 1) / GB)}GB has reached: {UpdatesRepository.GetSingleton().LocalUpdateRepositoryDirectory}.") {
            }
        }
        /// <summary>
        /// Fallback location under the application data path, used when config holds no
        /// "RepositoryDirectory" entry.
        /// </summary>
        private static readonly string DefUpdateRepositoryDirectory = Path.Combine(AppConfig.GetAppDataPath(), AppConfig.RepositoryFolder);

        /// <summary>
        /// Stays null until the first read. After that it is never null again, so the config lookup
        /// happens at most once per instance unless the setter replaces the value.
        /// </summary>
        private string _localUpdateRepositoryDirectory = null;
        /// <summary>
        /// Resolution order is the cached value, then config, then the default. Every read also
        /// re-checks that the folder exists, so a folder deleted while the program runs is
        /// recreated on the next access.
        /// </summary>
        public string LocalUpdateRepositoryDirectory {
            get {
                if (_localUpdateRepositoryDirectory == null) {
                    _readConfig4RepositoryDirectory();
                }

                if (_localUpdateRepositoryDirectory == null) {
                    _localUpdateRepositoryDirectory = DefUpdateRepositoryDirectory;
                }

                // Try to create the repository directory in case it doesn't exist.
                if (!Directory.Exists(_localUpdateRepositoryDirectory)) {
                    try {
                        Directory.CreateDirectory(_localUpdateRepositoryDirectory);
                    }
                    catch (Exception exc) {
                        LoggerWacPlugin.GetSingleton().Logger.Error("Failed to create directory \"{0}\" for system updates repository: {1}",
                            _localUpdateRepositoryDirectory, exc.Message);
                    }
                }

                // Creation errors above are only logged, so this second check is what turns a
                // folder that could not be created into an exception for the caller.
                if (!Directory.Exists(_localUpdateRepositoryDirectory)) {
                    throw new DirectoryNotFoundException(
                        string.Format("The system update repository directory does not exist: {0}",
                            _localUpdateRepositoryDirectory)
                    );
                }

                return _localUpdateRepositoryDirectory;
            }

            set {
                // Verifies the intended folder before updating the var LocalUpdateRepositoryDirectory.
                // 1. If the target directory can provide enough space for the current content.
                // 2. If there is at least 20GB free space on the target directory, reserving 10GB per 10GB of current content as backup space. For example:
                //   [A]. 0GB current content, at least 20GB free space reserved for the target directory;
                //   [B]. 12GB current content, at least 30GB free space reserved for the target directory;
                //   [C]. 38GB current content, at least 50GB free space reserved for the target directory.
                string srcPath = this.LocalUpdateRepositoryDirectory;
                SysUtil.GetDirectorySize(value);
                // Item1 is used elsewhere as the volume's total capacity and Item2 as its free
                // bytes. A null result means the path's volume could not be sized, and the setter
                // then rejects the new path.
                var dstVolume = SysUtil.GetVolumeSizeFromPath(value);
                if (dstVolume == null) {
                    throw new DirectoryNotFoundException(
                        string.Format("The designated directory is not of a support volume: {0}",
                            value)
                    );
                }

                long dstFreeSpace = dstVolume.Item2;

                // If the current folder cannot be measured, its size counts as 0, and the required
                // free space drops to the 20 GB floor.
                long srcTotalUsed = 0;
                try {
                    srcTotalUsed = SysUtil.GetDirectorySize(srcPath);
                }
                catch (Exception) {
                }

                // Rounds (current size + 1 GB threshold) up to the next 10 GB step, then adds 10
                // GB, with 20 as the floor. Because of the added threshold, a 9 GB folder gives
                // (9+1+10 GB-1)/10 GB = 1, so 10+10 = 20. A 9.5 GB folder gives 2, so 20+10 = 30.
                long minJBODTotal = Math.Max((srcTotalUsed + DiskSpaceThreshold + 10 * GB - 1) / (10 * GB) * 10 + 10, 20);
                if (dstFreeSpace < minJBODTotal * GB) {
                    throw new DirectoryNotFoundException(
                        string.Format("At least {0}GB free space is required.", minJBODTotal)
                    );
                }

                // Only the stored location changes here; nothing in this setter moves the existing
                // content to the new folder.
                _localUpdateRepositoryDirectory = value;

                _saveConfig4RepositoryDirectory();
                // Clearing the cached capacity makes DiskCapacity and DiskSpaceFree re-read it
                // from the new folder's volume.
                _diskCapacity = 0;
            }
        }

        /// <summary>
        /// Cached total size of the repository's volume. Zero means it has not been read yet.
        /// </summary>
        private long _diskCapacity = 0;
        /// <summary>
        /// Walks the whole folder through SysUtil.GetDirectorySize on every read, so the cost grows
        /// with the repository's content.
        /// </summary>
        public long DiskSpaceOccupied {
            get {
                return Directory.Exists(LocalUpdateRepositoryDirectory) ? SysUtil.GetDirectorySize(LocalUpdateRepositoryDirectory) : 0;
            }
        }
        /// <summary>
        /// Free space is queried fresh on every read. As a side effect, the first successful query
        /// also fills the capacity cache. It returns 0 when the volume cannot be sized.
        /// </summary>
        public long DiskSpaceFree {
            get {
                if (Directory.Exists(LocalUpdateRepositoryDirectory)) {
                    var diskVolume = SysUtil.GetVolumeSizeFromPath(LocalUpdateRepositoryDirectory);
                    if (diskVolume != null) {
                        // Fills the capacity cache only while it is unset, so the value cached for
                        // the current folder is kept.
                        if (_diskCapacity == 0) {
                            _diskCapacity = diskVolume.Item1;
                        }

                        return diskVolume.Item2;
                    }
                }

                return 0;
            }
        }
        /// <summary>
        /// Returns the cached capacity. While the volume cannot be sized it stays 0, and the lookup
        /// is retried on the next read.
        /// </summary>
        public long DiskCapacity {
            get {
                if (_diskCapacity == 0 && Directory.Exists(LocalUpdateRepositoryDirectory)) {
                    var diskVolume = SysUtil.GetVolumeSizeFromPath(LocalUpdateRepositoryDirectory);
                    if (diskVolume != null) {
                        _diskCapacity = diskVolume.Item1;
                    }
                }

                return _diskCapacity;
            }
        }

        /// <summary>
        /// Decimal gigabyte (10^9 bytes). All GB figures in this class use this unit.
        /// </summary>
        public static readonly long GB = 1000 * 1000 * 1000;
        public static readonly long DiskSpaceThreshold = 1 * GB;
        /// <summary>
        /// Throws only when dirPath is the repository folder itself, compared as exact strings
        /// after GetFullPath, and its volume has less than 1 GB free. For any other destination it
        /// never throws.
        /// </summary>
        public void AssertDiskSpaceThresholdNotReached(string dirPath) {
            if (Path.GetFullPath(this.LocalUpdateRepositoryDirectory) == Path.GetFullPath(dirPath) && this.DiskSpaceFree < DiskSpaceThreshold) {
                throw new DiskSpaceThresholdException();
            }
        }

        public static readonly string InterimDirectoryName = "interim";
        public static readonly string QuarantineDirectoryName = "quarantine";

        /// <summary>
        /// Config key holding the repository location, read and written by the two helpers below.
        /// </summary>
        private const string _confKeyName4RepositoryDirectory = "RepositoryDirectory";

        /// <summary>
        /// Save the value of property LocalUpdateRepositoryDirectory to config.
        /// </summary>
        private void _saveConfig4RepositoryDirectory() {
            AppConfig.GetSingleton().set(_confKeyName4RepositoryDirectory, _localUpdateRepositoryDirectory);
        }

        /// <summary>
        /// Leaves the field null when the key is absent, so the getter then falls back to
        /// DefUpdateRepositoryDirectory.
        /// </summary>
        private void _readConfig4RepositoryDirectory() {
            JToken val = AppConfig.GetSingleton().get(_confKeyName4RepositoryDirectory);
            _localUpdateRepositoryDirectory = val != null ? val.ToString() : null;
        }

        public UpdatesRepository() {
        }

        /// <summary>
        /// Resolves the requested fix ids to packages and then follows each found package's PreReq,
        /// CoReq and PreReqAnyGreaterOrEqual lists until no new ids appear. A micro update is
        /// addressed as "parentFixId/microFixId". It returns the packages found, and separately the
        /// ids that could not be loaded or matched.
        /// </summary>
        public static Tuple<UpdatePackage[], string[]> PickupUpdatesAndPrerequisites(string[] fixIDs, UpdatePackage[] candidates = null, string localFilePath = null, string[] fixesIgnored = null, string[] deviceMTs = null) {
            if (localFilePath == null) {
                localFilePath = UpdatesRepository.GetSingleton().LocalUpdateRepositoryDirectory;
            }

            // Widens the device MT list to every compatible MT before any package validity check.
            if (deviceMTs != null) {
                deviceMTs = ServerTypes.GetSingleton().GetCompatibleMTs(deviceMTs);
            }

            List<UpdatePackage> updatesFound = new List<UpdatePackage>();
            List<string> notFound = new List<string>();
            int idx = 0;
            // updatesFound doubles as a queue and idx marks the next package whose requirements
            // are still to be expanded. For example, request ["A"] where A has PreReq ["B"]. The
            // first pass adds A, and idx 0 < 1 sets fixIDs to ["B"]. The second pass adds B, and B
            // has no requirements, so fixIDs becomes null. The third pass reaches idx 2 >= 2 and
            // stops.
            while (true) {
                if (fixIDs != null) {
                    // An id is dropped when it starts with any ignored entry, ignoring case, so an
                    // ignored "P" also drops "P/M".
                    if (fixesIgnored != null && fixesIgnored.Length != 0) {
                        fixIDs = (from x in fixIDs
                                  where !fixesIgnored.Any(y => x.StartsWith(y, StringComparison.OrdinalIgnoreCase))
                                  select x).ToArray();
                    }

                    // Removes duplicates and any id whose key ("parent/child" or plain fix id) is
                    // already in updatesFound. Without this, a requirement shared by several
                    // packages would be added more than once, and the same id would keep coming
                    // back.
                    fixIDs = (from x in fixIDs.Distinct()
                              where !updatesFound.Select(u => u.Parent != null ? u.Parent.FixId + "/" + u.FixId : u.FixId).Contains(x, StringComparer.OrdinalIgnoreCase)
                              select x).ToArray();

                    // Candidates are matched by key only. deviceMTs filtering applies only to the
                    // repository branch below, so unmatched ids go straight to notFound.
                    if (candidates != null) {
                        // Firstly search from candidates.
                        updatesFound.AddRange(from x in candidates
                                              where fixIDs.Contains(x.Parent == null ? x.FixId : x.Parent.FixId + "/" + x.FixId, StringComparer.OrdinalIgnoreCase)
                                              select x);
                        notFound.AddRange(
                            fixIDs.Where(x => !candidates.Select(u => u.Parent != null ? u.Parent.FixId + "/" + u.FixId : u.FixId).Contains(x, StringComparer.OrdinalIgnoreCase))
                        );
                    }
                    else {
                        // Firstly search from the repository.
                        foreach (string item in fixIDs) {
                            // ids[0] names the metadata file and ids[1], when present, names the
                            // micro update inside it.
                            string[] ids = item.Split('/');

                            try {
                                // Firstly hard-coded Labrador type (xml format).
                                string metaFilePath = Path.Combine(localFilePath, string.Format("{0}.xml", ids[0]));
                                if (!File.Exists(metaFilePath)) {
                                    // Change to possible Pumpkin type (json format).
                                    metaFilePath = Path.Combine(localFilePath, string.Format("{0}_index.json", ids[0]));
                                }

                                // Any exception here, including one for a missing or unreadable
                                // metadata file, sends the id to notFound instead of stopping the
                                // search.
                                UpdatePackage up = UpdatePackage.ParseFromFile(metaFilePath);
                                // A package that does not fit the devices is skipped silently: it
                                // is neither returned nor reported as not found.
                                if (deviceMTs != null && !up.IsValid(deviceMTs)) {
                                    continue;
                                }

                                if (ids.Length == 1) {
                                    updatesFound.Add(up);
                                }
                                else {
                                    // The micro update id is matched with exact, case-sensitive
                                    // Equals, unlike the case-insensitive comparisons used
                                    // elsewhere in this method.
                                    UpdatePackage microUp = up.MicroUpdates.FirstOrDefault(x => x.FixId.Equals(ids[1]));
                                    if (microUp != null) {
                                        updatesFound.Add(microUp);
                                    }
                                    else {
                                        notFound.Add(item);
                                    }
                                }
                            }
                            catch (Exception) {
                                notFound.Add(item);
                            }
                        }
                    }
                }

                // Stops once every found package, including those added by requirement lookups,
                // has had its requirements expanded.
                if (idx >= updatesFound.Count()) {
                    break;
                }

                // Seek the prerequisites.
                fixIDs = null;
                // Plain prerequisites of a micro update are prefixed with its parent's fix id, so
                // that they resolve inside the same parent. CoReq and PreReqAnyGreaterOrEqual
                // entries are merged in as given.
                if (updatesFound[idx].PreReq != null && updatesFound[idx].PreReq.Length > 0) {
                    fixIDs = updatesFound[idx].PreReq.Select(x => updatesFound[idx].Parent == null ? x : updatesFound[idx].Parent.FixId + '/' + x).ToArray();
                }
                if (updatesFound[idx].CoReq != null && updatesFound[idx].CoReq.Length > 0) {
                    fixIDs = (fixIDs != null) ? updatesFound[idx].CoReq.Union(fixIDs).ToArray() : updatesFound[idx].CoReq;
                }
                if (updatesFound[idx].PreReqAnyGreaterOrEqual != null && updatesFound[idx].PreReqAnyGreaterOrEqual.Length > 0) {
                    fixIDs = (fixIDs != null) ? updatesFound[idx].PreReqAnyGreaterOrEqual.Union(fixIDs).ToArray() : updatesFound[idx].PreReqAnyGreaterOrEqual;
                }
                ++idx;
            }

            // notFound can collect the same id from several passes, so it is deduplicated here.
            return Tuple.Create(updatesFound.ToArray(), notFound.Distinct().ToArray());
        }

        /// <summary>
        /// Searches only the repository folder, because no candidates are passed. With
        /// includePrerequisites false, it keeps only packages whose FixId is a case-insensitive
        /// suffix of some requested id, so a request "P/M" keeps the micro update "M". Distinct
        /// relies on UpdatePackage's own equality.
        /// </summary>
        public static UpdatePackage[] GetUpdatePackagesByFixIDs(string[] fixIDs, string localFilePath = null, bool includePrerequisites = true, string[] fixesIgnored = null, string[] deviceMTs = null) {
            if (localFilePath == null) {
                localFilePath = UpdatesRepository.GetSingleton().LocalUpdateRepositoryDirectory;
            }

            var repo = PickupUpdatesAndPrerequisites(fixIDs, null, localFilePath, fixesIgnored, deviceMTs);
            return (from x in (includePrerequisites ? repo.Item1 : repo.Item1.Where(x => fixIDs.Any(y => y.EndsWith(x.FixId, StringComparison.OrdinalIgnoreCase))).ToArray()) select x).Distinct().ToArray();
        }

        /// <summary>
        /// Parses every top-level metadata file in the folder and keeps the packages that pass
        /// IsValid for the given MTs, OS types and ignored fixes. The order of the result follows
        /// task completion, not file order.
        /// </summary>
        public static UpdatePackage[] GetUpdatePackages(string[] deviceMTs = null, string[] osTypes = null, string localFilePath = null, string[] fixesIgnored = null, bool loadMicroPackage = false) {
            if (localFilePath == null) {
                localFilePath = UpdatesRepository.GetSingleton().LocalUpdateRepositoryDirectory;
            }

            if (deviceMTs != null) {
                deviceMTs = ServerTypes.GetSingleton().GetCompatibleMTs(deviceMTs);
            }

            ConcurrentBag<UpdatePackage> updates = new ConcurrentBag<UpdatePackage>();

            // If listing either pattern fails, this stays empty, the failure is only logged, and
            // the method returns an empty array.
            IEnumerable<string> localFilesFound = new List<string>();
            try {
                IEnumerable<string> labradorFiles = Directory.EnumerateFiles(localFilePath, "*.xml", SearchOption.TopDirectoryOnly);
                var l1 = labradorFiles.ToArray(); //for debugging
                IEnumerable<string> pumpkinFiles = Directory.EnumerateFiles(localFilePath, "*_index.json", SearchOption.TopDirectoryOnly);
                var l2 = pumpkinFiles.ToArray(); //for debugging
                localFilesFound = labradorFiles.Concat(pumpkinFiles);
            }
            catch (Exception exc) {
                LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to load local configuration files - \"{0}\": {1}", localFilePath, exc.Message);
            }

            // Concurrent with threads pool.
            List<Task> tasks = new List<Task>();
            // metaFilePath is declared inside the loop, so each task captures its own path and not
            // a shared variable.
            foreach (string item in localFilesFound) {
                string metaFilePath = Path.Combine(localFilePath, item);

                // Each file is parsed on the thread pool. A parse failure is logged and only that
                // file is skipped.
                Task t = Task.Run(() => {
                    try {
                        UpdatePackage metaData = UpdatePackage.ParseFromFile(metaFilePath, false, loadMicroPackage);
                        if (metaData.IsValid(deviceMTs, osTypes, fixesIgnored)) {
                            updates.Add(metaData);
                        }
                    }
                    catch (Exception exc) {
                        LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to load - \"{0}\": {1}", metaFilePath, exc.Message);
                    }
                });

                // Throttles the work to roughly ten outstanding tasks: on reaching ten, it waits
                // for any one of them to finish, then drops every completed task before scheduling
                // more.
                tasks.Add(t);
                // Invoke the action with best effort when tasks arrive at threshold number.
                if (tasks.Count >= 10) {
                    // http://msdn.microsoft.com/de-de/library/system.threading.tasks.task.waitany.aspx
                    Task.WaitAny(tasks.ToArray());

                    // Remove the task.
                    tasks.RemoveAll(x => x.IsCompleted);
                }
            }

            // Waits for the remaining tasks so that the bag is complete before it is copied to an
            // array.
            Task.WaitAll(tasks.ToArray());

            return updates.ToArray();
        }

        /// <returns>A tuple of the exported Zip package and a dictionary of fixid -> files (fixid.ext*) included inside the package.</returns>
        public static Tuple<string, Dictionary<string, string[]>> ExportSystemUpdates(string[] fixIDs, string localFilePath = null) {
            // Resolves the ids with their prerequisites from the repository and zips the payload
            // files of every package whose files pass UpdateFile.isFilesQualified. It returns null
            // when none qualify.
            if (localFilePath == null) {
                localFilePath = UpdatesRepository.GetSingleton().LocalUpdateRepositoryDirectory;
            }

            UpdatePackage[] upckgs = UpdatesRepository.GetUpdatePackagesByFixIDs(fixIDs, localFilePath).Where(x => UpdatePackage.UpdateFile.isFilesQualified(x.UpdateFilesFound)).ToArray();
            if (upckgs.Length > 0) {
                // The UTC timestamp in the name, down to seconds, keeps separate exports from
                // colliding unless they start within the same second.
                string exportedPath = Path.Combine(AppConfig.GetAppTempPath(), string.Format("evritra-system-updates-exported-{0}.zip", DateTime.UtcNow.ToString("yyyyMMddHHmmssZ")));
                // The zip is registered with AppRuntime as a temporary file by its file name. Its
                // lifetime is then handled through that registry and not by this method.
                AppRuntime.GetSingleton().addTMP(Path.GetFileName(exportedPath));
                using (FileStream toCreate = new FileStream(exportedPath, FileMode.Create, FileAccess.Write)) {
                    // Entries are stored flat under their file names without folders, matching the
                    // flat layout of the repository that imports them.
                    using (ZipArchive arch = new ZipArchive(toCreate, ZipArchiveMode.Create)) {
                        foreach (var upckg in upckgs) {
                            foreach (var item in upckg.UpdateFilesFound) {
                                arch.CreateEntryFromFile(item.FilePath, Path.GetFileName(item.FilePath), CompressionLevel.Optimal);
                            }
                        }
                    }

                    toCreate.Close();
                }

                // Maps each exported package's FixId to the bare file names written into the zip
                // for it.
                return new Tuple<string, Dictionary<string, string[]>>(exportedPath, upckgs.ToDictionary(x => x.FixId, x => x.UpdateFilesFound.Select(y => Path.GetFileName(y.FilePath)).ToArray()));
            }

            return null;
        }

        /// <summary>
        /// Form field name that an uploaded update zip must use; ImportSystemUpdates reads the
        /// payload from this field.
        /// </summary>
        public static string UploadPayloadName { get { return "Lxci4Wac_SystemUpdates"; } }
        /// <summary>
        /// Receive ZIP as octet-stream and install the uploaded updates to the local repository.
        /// </summary>
        /// <param name="httpStream">The octet stream received from the client.</param>
        /// <param name="localFilePath">The path of the repository in the current WAC.</param>
        /// <returns>The updates.</returns>
        public static UpdatePackage[] ImportSystemUpdates(Stream httpStream, string localFilePath = null) {
            // Saves the uploaded zip, extracts it, parses the extracted packages without MT, OS or
            // ignore filters, and copies their files into the repository.
            if (localFilePath == null) {
                localFilePath = UpdatesRepository.GetSingleton().LocalUpdateRepositoryDirectory;
            }

            UpdatePackage[] upckgs = null;
            // Item1 of the parsed form data is the path of the saved upload, which is also
            // registered as temporary so it can be removed below.
            string archivedFilePath = HttpClient.ParseFormDataFile(httpStream, UploadPayloadName).Item1;
            AppRuntime.GetSingleton().addTMP(Path.GetFileName(archivedFilePath));

            // Unarchieve and install them into local repository.
            string metamapFilePath = AppConfig.GetTempFileName();
            // The temporary name is reused as the extraction folder, which SysUtil.CreateDirectory
            // creates and returns as the extraction target.
            AppRuntime.GetSingleton().addTMP(Path.GetFileName(metamapFilePath));
            try {
                ZipUtil.extractZipArchive(archivedFilePath, SysUtil.CreateDirectory(metamapFilePath));

                // Only packages whose metadata parses are copied, so extra files in the zip that
                // belong to no package stay behind.
                upckgs = UpdatesRepository.GetUpdatePackages(null, null, metamapFilePath);
                foreach (var upckg in upckgs) {
                    foreach (var i in upckg.UpdateFilesFound) {
                        // Existing files with the same name in the repository are overwritten.
                        File.Copy(i.FilePath, Path.Combine(localFilePath, Path.GetFileName(i.FilePath)), true);
                    }
                }
            }
            finally {
                // Both the uploaded zip and the extraction folder are removed even if extraction,
                // parsing or copying throws. The exception still reaches the caller.
                AppRuntime.GetSingleton().deleteTMP(Path.GetFileName(archivedFilePath), archivedFilePath);
                AppRuntime.GetSingleton().deleteTMP(Path.GetFileName(metamapFilePath), metamapFilePath);
            }

            return upckgs;
        }

        /// <summary>
        /// Shared worker for copy, backup and restore. It selects packages from the source, then
        /// copies each package's payload and its micro updates' payload to the destination. It
        /// updates job progress by bytes and re-parses the copied metadata, so the returned
        /// packages describe the destination. The second tuple item lists the requested ids that
        /// were not found.
        /// </summary>
        private static Tuple<UpdatePackage[], string[]> _copySystemUpdates(string srcDirectoryPath, string dstDirectoryPath, string[] fixIDs = null, Job job = null, Dictionary<string, List<string>> fixMtMaps = null, string[] fixesIgnored = null, string[] deviceMTs = null) {
            List<UpdatePackage> migratedUpdates = new List<UpdatePackage>();
            string[] fixIDsNotFound = null;
            UpdatePackage[] updatesFound = null;
            // With no ids, the whole source folder is taken, filtered by device MTs and ignored
            // fixes. With ids, they are resolved together with their prerequisites.
            if (fixIDs == null || fixIDs.Length == 0) {
                updatesFound = UpdatesRepository.GetUpdatePackages(deviceMTs, null, srcDirectoryPath, fixesIgnored);
            }
            else {
                var updatesAndNotFound = UpdatesRepository.PickupUpdatesAndPrerequisites(fixIDs, null, srcDirectoryPath, fixesIgnored, deviceMTs);
                updatesFound = updatesAndNotFound.Item1;
                fixIDsNotFound = updatesAndNotFound.Item2;
            }

            if (updatesFound.Length > 0) {
                // Calculate the sum of all payload files' sizes as the current status of job is 0.
                var totalJobLength = job != null ? updatesFound.Sum(update => update.UpdateFilesFound.Sum(file => (new FileInfo(file.FilePath).Length))) : 0;
                // Add the size of micro packages if any.
                foreach (var upckg in updatesFound) {
                    // Micro update bytes are added to the total only for Labrador packages, and
                    // only when a job was given and the total so far is non-zero.
                    if (totalJobLength > 0 && upckg.Flavor == UpdatePackageFlavor.Labrador && upckg.MicroUpdates.Count > 0) {
                        totalJobLength += upckg.MicroUpdates.Sum(update => update.UpdateFilesFound.Sum(file => (new FileInfo(file.FilePath).Length)));
                    }
                }

                long totalJobLengthPassed = 0;
                foreach (var upckg in updatesFound) {
                    //Labrador (xml), Pumpkin (json with xml payload), Honolulu (json)
                    // If the current updatePackage has a less target MTs, recreate the package.
                    string[] extraMTs = (fixMtMaps != null && fixMtMaps.ContainsKey(upckg.FixId) && (fixMtMaps[upckg.FixId] != null && fixMtMaps[upckg.FixId].Count > 0)) ? fixMtMaps[upckg.FixId].ToArray() : null;
                    // Collects the files handled for this package.
                    var payloadSaved = new List<UpdatePackage.UpdateFile>();

                    // Check free space of target folder and exception DiskSpaceThresholdException thrown if too less.
                    UpdatesRepository.GetSingleton().AssertDiskSpaceThresholdNotReached(dstDirectoryPath);

                    // Save the payload files of current update package or pass it if corresponding xml packages exist or it's not qualified.
                    foreach (var i in upckg.UpdateFilesFound) {
                        //If <patch is updated all but a sub version of the package remains the same, add the mt3 to xml file forcefully.
                        if ((i.isXmlMetadata() || i.isIndexMetadata()) && extraMTs != null) {
                            // For metadata files, when fixMtMaps lists extra MTs for this fix, the
                            // package is written out again with those MTs through
                            // SaveAsWithExtraMTs instead of being copied as is.
                            upckg.SaveAsWithExtraMTs(extraMTs, dstDirectoryPath);
                        }
                        else {
                            // Non-metadata files, and metadata files with no extra MTs, are copied
                            // unchanged through CopyFileThreadSafe.
                            FileUtility.CopyFileThreadSafe(i.FilePath, Path.Combine(dstDirectoryPath, Path.GetFileName(i.FilePath)));
                        }

                        // Change the job status and progress.
                        if (job != null) {
                            totalJobLengthPassed += (new FileInfo(i.FilePath)).Length;
                            // Progress is the share of bytes handled so far. For example, 300 MB
                            // handled of 1200 MB gives (int)(0.25 * 100) = 25. A total of 0
                            // reports 100 at once.
                            job.Progress = totalJobLength == 0 ? 100 : (int)((((float)totalJobLengthPassed / (float)totalJobLength) * 100));
                        }

                        payloadSaved.Add(i);
                    }

                    // Save the payload files of each micro update if it's there.
                    string microUpdatePath = Path.Combine(dstDirectoryPath, "micro");
                    // Micro updates always go into a "micro" subfolder of the destination, which
                    // is created even when the package has none.
                    if (!Directory.Exists(microUpdatePath)) {
                        Directory.CreateDirectory(microUpdatePath);
                    }
                    foreach (var microUpdate in upckg.MicroUpdates) {
                        foreach (var i in microUpdate.UpdateFilesFound) {
                            //If <patch is updated all but a sub version of the package remains the same, add the mt3 to xml file forcefully.
                            if ((i.isXmlMetadata() || i.isIndexMetadata()) && extraMTs != null) {
                                microUpdate.SaveAsWithExtraMTs(extraMTs, microUpdatePath);
                            }
                            else {
                                FileUtility.CopyFileThreadSafe(i.FilePath, Path.Combine(microUpdatePath, Path.GetFileName(i.FilePath)));
                            }

                            // Change the job status and progress.
                            if (job != null) {
                                totalJobLengthPassed += (new FileInfo(i.FilePath)).Length;
                                job.Progress = totalJobLength == 0 ? 100 : (int)((((float)totalJobLengthPassed / (float)totalJobLength) * 100));
                            }

                            payloadSaved.Add(i);
                        }
                    }

                    // Process the metadata file and create a new UpdatePackage instance.
                    string metaFilePathSaved = Path.Combine(dstDirectoryPath, upckg.FixId);
                    // Legacy packages are re-read from "<fixid>.xml" and all other flavors from
                    // "<fixid>_index.json" in the destination.
                    if (upckg.Flavor == UpdatePackageFlavor.Legacy) {
                        metaFilePathSaved += @".xml";
                    }
                    else {
                        metaFilePathSaved += @"_index.json";
                    }
                    // Packages that belong to a parent are re-read with micro package loading
                    // turned on.
                    if (upckg.Parent == null) {
                        migratedUpdates.Add(UpdatePackage.ParseFromFile(metaFilePathSaved));
                    }
                    else {
                        migratedUpdates.Add(UpdatePackage.ParseFromFile(metaFilePathSaved, false, true));
                    }
                }
            }

            // Progress ends at 100 even when nothing was copied.
            if (job != null) {
                job.Progress = 100;
            }

            // When the whole folder was copied, no ids were requested, so an empty not-found list
            // is returned.
            return Tuple.Create(migratedUpdates.ToArray(), fixIDsNotFound == null ? new string[] { } : fixIDsNotFound);
        }

        /// <summary>
        /// Public entry to the copy worker. Note that it takes fixesIgnored before job, while the
        /// worker takes job and fixMtMaps first.
        /// </summary>
        public static Tuple<UpdatePackage[], string[]> CopySystemUpdates(string srcDirectoryPath, string dstDirectoryPath, string[] fixIDs = null, string[] fixesIgnored = null, Job job = null, Dictionary<string, List<string>> fixMtMaps = null, string[] deviceMTs = null) {
            return _copySystemUpdates(srcDirectoryPath, dstDirectoryPath, fixIDs, job, fixMtMaps, fixesIgnored, deviceMTs);
        }

        /// <summary>
        /// Collect update packages from repository, copy them to a share and return those found as well as the ones cannot be found.
        /// </summary>
        /// <param name="destPath">The destination path for copy saving.</param>
        /// <param name="uncUserName">The username to access the locacion if it's a share in network.</param>
        /// <param name="uncPassword">The password to access the locacion if it's a share in network.</param>
        /// <param name="fixIDs">List of FIX IDs to be saved if specified. Otherwise, all fixes will be saved.</param>
        /// <param name="localFilePath">The path of the repository in the current WAC.</param>
        /// <param name="job">If after archieving, the job progress will be changed accordingly.</param>
        /// <returns>A tuple object packaging the list of avaialble updates saved and a list of FIXs that cannot be found as well.</returns>
        public static Tuple<UpdatePackage[], string[]> BackupSystemUpdates(string destPath, string uncUserName = null, string uncPassword = null, string[] fixIDs = null, string localFilePath = null, Job job = null) {
            // Copies from the repository to destPath. Ignored fixes, device MTs and MT maps are
            // not passed, so the requested ids and their prerequisites, or the whole repository,
            // are copied as they are.
            if (localFilePath == null) {
                localFilePath = UpdatesRepository.GetSingleton().LocalUpdateRepositoryDirectory;
            }

            // A path that starts with two backslashes is treated as an SMB share and is connected
            // with the given credentials for the duration of the copy.
            bool isUNCDestPath = destPath.StartsWith(@"\\");

            UNCShare destPathShared = null;
            try {
                if (isUNCDestPath) {
                    destPathShared = new UNCShare(destPath, uncUserName, uncPassword);
                }

                return UpdatesRepository._copySystemUpdates(localFilePath, destPath, fixIDs, job);
            }
            catch (UnauthorizedAccessException exc) {
                // Re-raised with both paths in the message, keeping the original as the inner
                // exception.
                throw new UnauthorizedAccessException(string.Format("Access is denied while reading \"{0}\" or writing \"{1}\".", localFilePath, destPath), exc);
            }
            finally {
                // The share connection is released whether the copy succeeds or fails.
                if (destPathShared != null) {
                    destPathShared.Dispose();
                }
            }
        }

        /// <summary>
        /// Copies from srcPath, which may be a UNC share, into the repository. Because the
        /// destination is the repository, the per-package free-space check in the copy worker
        /// applies here.
        /// </summary>
        public static Tuple<UpdatePackage[], string[]> RestoreSystemUpdates(string srcPath, string uncUserName = null, string uncPassword = null, string[] fixIDs = null, string localFilePath = null, Job job = null) {
            // If the destination path of local repository is not specified.
            if (localFilePath == null) {
                localFilePath = UpdatesRepository.GetSingleton().LocalUpdateRepositoryDirectory;
            }

            // SMB network share if src path is UNC form.
            bool isUNCSrcPath = srcPath.StartsWith(@"\\");

            UNCShare srcPathShared = null;
            try {
                if (isUNCSrcPath) {
                    // Opens the share connection before any access to srcPath, and keeps it until
                    // the finally block.
                    srcPathShared = new UNCShare(srcPath, uncUserName, uncPassword);
                }

                // Listing the source first means a missing or unreadable folder raises here, where
                // it is logged and rethrown. Otherwise the listing and parsing in the copy worker
                // would only log or collect such failures.
                Directory.EnumerateFiles(srcPath, "*.xml", SearchOption.TopDirectoryOnly);
                Directory.EnumerateFiles(srcPath, "*_index.json", SearchOption.TopDirectoryOnly);

                return UpdatesRepository._copySystemUpdates(srcPath, localFilePath, fixIDs, job);
            }
            catch (UnauthorizedAccessException exc) {
                LoggerWacPlugin.GetSingleton().Logger.Error("Access is denied while reading \"{0}\" or writing \"{1}\": {2}",
                    srcPath, localFilePath, exc.Message);
                // Access errors are logged and then re-raised with both paths in the message,
                // keeping the original as the inner exception.
                throw new UnauthorizedAccessException(string.Format("Access is denied while reading \"{0}\" or writing \"{1}\".", srcPath, localFilePath), exc);
            }
            catch (Exception exc) {
                LoggerWacPlugin.GetSingleton().Logger.Error("Error while reading \"{0}\" or writing \"{1}\": {2}",
                    srcPath, localFilePath, exc.Message);
                // Other errors are logged and rethrown unchanged.
                throw;
            }
            finally {
                if (srcPathShared != null) {
                    srcPathShared.Dispose();
                }
            }
        }

        /// <summary>
        /// Find the ones of specified FIXs that are not included in the update package list.
        /// </summary>
        /// <param name="fixIDs">Is null for including all updates to detect.</param>
        public static string[] DetectSystemUpdatesNotFound(UpdatePackage[] updates, string[] fixIDs = null, bool includePrerequisite = false) {
            // Detect the updates that cannot be looked for.
            string[] fixesFound = includePrerequisite ? updates.Select(x => x.AllPrerequisites).Aggregate(new string[] { }, (r, x) => (r.Union(x).Distinct().ToArray())) : updates.Select(x => x.FixId).Distinct().ToArray();
            // Builds the expected ids from either every package's AllPrerequisites or its own
            // FixId, plus any requested ids. Without prerequisites and without fixIDs, the result
            // is always empty. With updates A and B and fixIDs ["A","C"], it returns ["C"].
            if (fixIDs != null) {
                fixesFound = fixesFound.Union(fixIDs).Distinct().ToArray();// Add the requested ids.
            }

            IEnumerable<string> fixesLoaded = updates.Select(x => x.FixId);
            // An id counts as loaded when it ends with a loaded FixId, ignoring case, so "P/M" is
            // satisfied by a loaded micro update "M".
            return fixesFound.Where(x => !fixesLoaded.Any(y => x.EndsWith(y, StringComparison.OrdinalIgnoreCase))).ToArray();
        }

        private List<string> _addedMTs = null;
        /// <summary>
        /// Both MT lists are loaded together from config on first use. The properties return array
        /// copies, so callers cannot change the stored lists.
        /// </summary>
        public string[] AddedMTs { get { if (_addedMTs == null) { _readConfig4FavoriteMTs(); } return _addedMTs.ToArray(); } }
        private List<string> _deletedMTs = null;
        public string[] DeletedMTs { get { if (_deletedMTs == null) { _readConfig4FavoriteMTs(); } return _deletedMTs.ToArray(); } }

        public void setMTs(string[] mtsToAdd, string[] mtsToDelete) {
            /// Field value initialize.
            if (_addedMTs == null) {
                // Loading both lists here keeps _deletedMTs non-null for the steps below.
                _readConfig4FavoriteMTs();
            }

            bool isFavoriteMTsDirty = false;
            // The order below gives deletion priority. For example, with added [X] and deleted
            // [Y], calling setMTs([Y], [X]) first removes Y from deleted, then adds X to deleted,
            // then adds Y to added, and finally removes X from added. The result is added [Y] and
            // deleted [X].
            var toDeleteFromDeleted = _deletedMTs.Where(x => mtsToAdd != null && mtsToAdd.Contains<string>(x, StringComparer.OrdinalIgnoreCase) && (mtsToDelete == null || !mtsToDelete.Contains<string>(x, StringComparer.OrdinalIgnoreCase)));
            if (toDeleteFromDeleted.Count() > 0) {
                _deletedMTs.RemoveAll(x => toDeleteFromDeleted.Contains(x, StringComparer.OrdinalIgnoreCase));
                isFavoriteMTsDirty = true;
            }
            var toAddToDeleted = mtsToDelete != null ? mtsToDelete.Where(x => !_deletedMTs.Contains<string>(x, StringComparer.OrdinalIgnoreCase)) : null;
            if (toAddToDeleted != null && toAddToDeleted.Count() > 0) {
                _deletedMTs.AddRange(toAddToDeleted);
                isFavoriteMTsDirty = true;
            }

            // An MT is added to the added list only if it is neither already added nor currently
            // deleted, ignoring case.
            var toAddToAdded = mtsToAdd != null ? mtsToAdd.Where(x => !_addedMTs.Contains<string>(x, StringComparer.OrdinalIgnoreCase) && !_deletedMTs.Contains<string>(x, StringComparer.OrdinalIgnoreCase)) : null;
            if (toAddToAdded != null && toAddToAdded.Count() > 0) {
                _addedMTs.AddRange(toAddToAdded);
                isFavoriteMTsDirty = true;
            }
            // This runs last so that any MT in both lists ends up only in deleted.
            var toDeleteFromAdded = _addedMTs.Where(x => _deletedMTs.Contains<string>(x, StringComparer.OrdinalIgnoreCase));
            if (toDeleteFromAdded.Count() > 0) {
                _addedMTs.RemoveAll(x => toDeleteFromAdded.Contains(x, StringComparer.OrdinalIgnoreCase));
                isFavoriteMTsDirty = true;
            }

            // Config is written only when one of the four steps changed a list.
            if (isFavoriteMTsDirty) {
                _saveConfig4FavoriteMTs();
            }
        }

        /// <summary>
        /// Config key holding the added and deleted MT lists as a JSON object.
        /// </summary>
        private const string _confKeyName = "FavoriteMTs";
        private void _saveConfig4FavoriteMTs() {
            AppConfig.GetSingleton().set(_confKeyName, new JObject() {
                {"added", new JArray(this._addedMTs)},
                {"deleted", new JArray(this._deletedMTs)}
            });
        }

        /// <summary>
        /// Both lists start empty, so a missing key or missing property yields empty lists. A plain
        /// JSON array under the key is read as the added list alone. Saving always writes the
        /// object form.
        /// </summary>
        private void _readConfig4FavoriteMTs() {
            this._addedMTs = new List<string>();
            this._deletedMTs = new List<string>();

            JToken val = AppConfig.GetSingleton().get(_confKeyName);
            if (val != null) {
                if (val is JObject) {
                    if (((JObject)val).Property("added") != null) {
                        this._addedMTs = ((JObject)val)["added"].ToObject<List<string>>();
                    }
                    if (((JObject)val).Property("deleted") != null) {
                        this._deletedMTs = ((JObject)val)["deleted"].ToObject<List<string>>();
                    }
                }
                else if (val is JArray) {
                    this._addedMTs = ((JArray)val).ToObject<List<string>>();
                }
            }
        }

        private static UpdatesRepository _singleton = null;
        private static object _sgtnLocker = new object();
        /// <summary>
        /// Creates the shared instance on first call under a lock, so concurrent first calls get
        /// the same object. The repository location, capacity cache and MT lists live in that
        /// instance.
        /// </summary>
        public static UpdatesRepository GetSingleton() {
            lock (_sgtnLocker) {
                if (_singleton == null) {
                    _singleton = new UpdatesRepository();
                }

                return _singleton;
            }
        }
    }
}
