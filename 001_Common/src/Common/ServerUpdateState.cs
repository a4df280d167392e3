/*
 * Holds the per-server state of a system update run and drives its remote steps through a
 * PowerShellRemote session held in PsSession. Status and Percentage track progress.
 * UpdatesInstalled and OneCliJobID carry results from one step to the next. RestartComputer adds a
 * restart entry to the caller's task list, saves VMs and then reboots; RestoreVMs starts the saved
 * VMs again. The UEFI members write a startup script and a scheduled task on the server, then read
 * its flag file and probe a named mutex to detect the reboot that the script triggers.
 */
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Repository;
using Evritra.Server.Honolulu.Common.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;


namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class ServerUpdateState
    {
        #region Fields

        /// <summary>
        /// Request this state was built from. ServerUUID and GetFixIDsUserSelect read it, the
        /// install path reads taskData.forceUpdate from it, and IsSecondPowerOn4UefiFix takes the
        /// OS host credentials from it.
        /// </summary>
        private SystemUpdateRequestData _requestData;
        public bool RebootRequired = false;

        /// <summary>
        /// Progress shares of the three phases: 20 + 70 + 10 add up to 100, the highest value
        /// Percentage accepts.
        /// </summary>
        public static int PreparationPercentage = 20;
        public static int InstallationPercentage = 70;
        public static int FinalizationPercentage = 10; // for xclarity to fetch update result files.

        private UpdateStatus _status;
        private int _percentage;

        /// <summary>
        /// Titles of the built-in steps. RestartComputer treats children with these titles like
        /// finished ones and keeps them ahead of the restart entry.
        /// </summary>
        [Serializable]
        public class PreDefinedTask
        {
            public static readonly string CreatePSSession = "Create PowerShell session";
            public static readonly string CopyFile = "Copy files";
            public static readonly string Scan = "Scan";
            public static readonly string Query = "Query";
            public static readonly string Compare = "Compare";
            public static readonly string Flash = "Flash";
            private static readonly string[] _tasks = new string[] { CreatePSSession, CopyFile, Scan, Query, Compare, Flash };
            /// <summary>
            /// Case-insensitive match against the six titles; null yields false instead of
            /// throwing.
            /// </summary>
            public static bool IsPreDefinedTask(string taskTitle)
            {
                return taskTitle != null && _tasks.Contains<string>(taskTitle, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Set at construction and refreshed by every Status assignment, even one that repeats the
        /// current value.
        /// </summary>
        private DateTime _statusChanged = DateTime.UtcNow;
        private PowerShellRemote _psSession;
        /// <summary>
        /// Kept as a list so that UpdateInstalled_Add can reject a second package with the same
        /// FixId. It is exposed only as a copied array.
        /// </summary>
        private List<UpdatePackage> _updatesInstalled = new List<UpdatePackage>();
        private List<NetAdapter> _nicsDisabled = new List<NetAdapter>();
        /// <summary>
        /// Names recorded by SaveRunningVMs and used by RestoreVMs, which empties the list
        /// afterwards.
        /// </summary>
        private List<string> _savedVMs = new List<string>();
        /// <summary>
        /// Counts RestartComputer calls and decides the suffix in RestartTitle.
        /// </summary>
        private int _nrRestart = 0;

        #endregion

        #region Constructors

        public ServerUpdateState(SystemUpdateRequestData requestData)
        {
            _requestData = requestData;
            // Goes through the Status setter so that the change time is stamped.
            Status = UpdateStatus.Pending;
        }

        #endregion

        #region Properties

        public SystemUpdateRequestData RequestData
        {
            get { return _requestData; }
        }

        public string ServerUUID
        {
            // Null when no request was given. Other members, such as GetFixIDsUserSelect,
            // dereference _requestData without this check.
            get { return _requestData != null ? _requestData.serverUuid : null; }
        }


        /// <summary>
        /// Keeps only user-selected components, split into firmware or driver by FixID.IsDriver;
        /// any other UpdateType gives an empty array. Distinct uses the default case-sensitive
        /// string comparison.
        /// </summary>
        public virtual string[] GetFixIDsUserSelect(UpdateType updateType)
        {
            return _requestData.taskData.components.Where(c => c.userSelect && (updateType == UpdateType.Firmware && !FixID.IsDriver(c.fixId) || updateType == UpdateType.driver && FixID.IsDriver(c.fixId))).Select(c => c.fixId).Distinct().ToArray();
        }

        public DateTime StatusLastChangedUtc
        {
            get { return _statusChanged; }
        }

        public virtual UpdateStatus Status
        {
            get { return _status; }
            set
            {
                // The timestamp moves on every set. Percentage is forced to 100 only on a real
                // transition into Done, so setting Done a second time leaves Percentage alone.
                _statusChanged = DateTime.UtcNow;
                if (_status != value)
                {
                    _status = value;
                    if (_status == UpdateStatus.Done)
                        Percentage = 100;
                }
            }
        }
        public UpdateStatus StatusNext { get; set; }

        public virtual int Percentage
        {
            get { return _percentage; }
            set
            {
                // Accepts 0 through 100 inclusive; any other value throws before the field
                // changes.
                if (value < 0 || value > 100)
                    throw new ArgumentOutOfRangeException();
                _percentage = value;
            }
        }

        public PowerShellRemote PsSession
        {
            get { return _psSession; }
            set
            {
                // Assigning null disposes the held session and swallows any error from Dispose.
                // Assigning a non-null session just replaces the reference.
                if (value == null && _psSession != null)
                {
                    try
                    {
                        _psSession.Dispose();
                    }
                    catch (Exception)
                    {
                        //ignore
                    }
                }
                _psSession = value;
            }
        }


        public UpdatePackage[] UpdatesCopied { get; set; }

        public UpdatePackage[] UpdatesInstalled
        {
            // ToArray returns a copy, so callers cannot change the list through it; additions go
            // through UpdateInstalled_Add.
            get { return _updatesInstalled.ToArray(); }
        }

        public bool UpdateInstalled_Add(UpdatePackage upkg)
        {
            // Adds upkg unless a package with the same FixId, compared ignoring case, is already
            // present. Returns whether it was added.
            if (!_updatesInstalled.Any(x => x.FixId.Equals(upkg.FixId, StringComparison.OrdinalIgnoreCase)))
            {
                _updatesInstalled.Add(upkg);
                return true;
            }
            return false;
        }

        public List<NetAdapter> NicsDisabled
        {
            // Returns the live list rather than a copy, so callers add and remove adapters on it
            // directly.
            get { return _nicsDisabled; }
        }

        public string OneCliJobID { get; set; }


        public void SaveRunningVMs()
        {
            // The previous record is cleared first, so a failed query leaves nothing for
            // RestoreVMs to start.
            _savedVMs.Clear();
            try
            {
                var names = PowerShellHelper.getVM(PsSession, true);
                if (names != null && names.Length > 0)
                {
                    // Names are stored before saveVM runs, so RestoreVMs still tries them if
                    // saving throws. Errors are logged and not rethrown.
                    _savedVMs.AddRange(names);
                    PowerShellHelper.saveVM(PsSession, names);
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Saved running VM '{0}' on {1}.", string.Join(",", names), PsSession.Host));
                }
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Failed to save running VM on {0}, {1}. {2}", PsSession.Host, ex.Message, ex.StackTrace));
            }
        }

        public void RestoreVMs()
        {
            // Does nothing when no names were saved.
            if (_savedVMs.Count > 0)
            {
                try
                {
                    var names = _savedVMs.ToArray();
                    PowerShellHelper.startVM(PsSession, names);
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Restore VM '{0}' on {1}", string.Join(",", names), PsSession.Host));
                }
                catch (Exception ex)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Failed to restore VM on {0}, {1}. {2}", PsSession.Host, ex.Message, ex.StackTrace));
                }
                // Cleared even when starting failed, so a later call does not retry the same VMs.
                _savedVMs.Clear();
            }
        }

        public void RestartComputer(ServerTask serverSysUpdateSt)
        {
            // Incremented first so that RestartTitle below already carries this restart's number.
            _nrRestart++;

            // Snapshot of the current order, used as the tie-breaker because List.Sort is not
            // stable. Tasks with equal scores therefore keep their original relative order.
            var order = serverSysUpdateSt.Children.ToArray();
            serverSysUpdateSt.Children.Sort(delegate (ServerTask x, ServerTask y) {
                int xScore = (PreDefinedTask.IsPreDefinedTask(x.Title) || JobState.isFinished(x.State) || JobState.Staged.Equals(x.State) ? 0 : 1);
                int yScore = (PreDefinedTask.IsPreDefinedTask(y.Title) || JobState.isFinished(y.State) || JobState.Staged.Equals(y.State) ? 0 : 1);
                return xScore != yScore ? xScore - yScore : Array.IndexOf(order, x) - Array.IndexOf(order, y);
            });
            // Counts the leading score-0 tasks to get the insert position. Example: [Scan, A
            // running, B finished] sorts to [Scan, B, A], the loop stops at A, and pos = 2.
            int pos = 0;
            foreach (var t in serverSysUpdateSt.Children)
            {
                if (!PreDefinedTask.IsPreDefinedTask(t.Title) && !JobState.isFinished(t.State) && !JobState.Staged.Equals(t.State)) break;
                pos++;
            }

            // Created pending, with serverSysUpdateSt as its parent and pos as its position, so it
            // sits after the done or built-in tasks and before the remaining ones.
            ServerTask rebootTask = new ServerTask(RestartTitle, serverSysUpdateSt, pos);
            rebootTask.State = JobState.Pending;

            // VMs are saved before the reboot so that RestoreVMs can start them afterwards.
            SaveRunningVMs();

            LoggerWacPlugin.GetSingleton().Logger.Info("restart computer {0}", PsSession.Host);
            PsSession.RestartComputer();
        }

        public string RestartTitle
        {
            // Zero or one restart gives the plain title; the third call gives the title followed
            // by " #3".
            get { return _nrRestart <= 1 ? RollingJobStat.ServerPredefinedTask_RestartServer : (RollingJobStat.ServerPredefinedTask_RestartServer + " #" + _nrRestart); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The base version does nothing; a derived class can override it to apply task updates.
        /// </summary>
        public virtual void UpdateTaskStatus(PsmUpdateTask[] tasks = null)
        {
        }

        // drivers or firmwares. only Inband client will implement the logic for now. 
        public virtual void RunIbInstallSystemUpdate(Job job, int simulateInSeconds, UpdateType type)
        {
            // Every remote path below is resolved through the session, so it must be set before
            // this call.
            if (PsSession == null)
                throw new ArgumentNullException("PsSession");

            string remoteUpdateRepositoryPath = Path.Combine(AppConfig.GetAppDataPath(PsSession), AppConfig.RepositoryFolder);
            // A new job ID on each call: the UTC time as fourteen digits plus a literal Z,
            // followed by the job's JobId or, with no job, a dash-free GUID.
            OneCliJobID = string.Format("{0}{1}", System.DateTime.UtcNow.ToString("yyyyMMddHHmmssZ"), job != null ? job.JobId : System.Guid.NewGuid().ToString("N"));
            string psModuleRemotePath = Path.Combine(InBandModules.GetIBMgmtAppPath(PsSession), InBandModules.IBMgmtMod);
            string OneCliExeRemotePath = Path.Combine(OneCliUtil.GetOneCliAppPath(PsSession), OneCliUtil.OneCliExe);

            // Remove XML and JSON files copied to remote server.
            foreach (var upkg in this.UpdatesInstalled)
            {
                foreach (var filefound in upkg.UpdateFilesFound)
                {
                    // Only the file name is kept, so each package file maps to the same name in
                    // the remote repository folder. Removal errors are ignored so that one missing
                    // file does not stop the install.
                    string remotePath = Path.Combine(remoteUpdateRepositoryPath, Path.GetFileName(filefound.FilePath));
                    try
                    {
                        PsSession.RemoveFile(remotePath, new string[] { "xml", "XML", "json", "JSON" });
                    }
                    catch (Exception)
                    {
                        //ignore
                    }
                }
            }

            var fixIDsInstalled = this.UpdatesInstalled.Select(x => x.FixId);
            // Keeps the text before the first '/' of each selected ID ("abc/def" becomes "abc")
            // and drops duplicates. It then skips any ID already in UpdatesInstalled, ignoring
            // case.
            string[] fixIDsToInstall = GetFixIDsUserSelect(type).Select(f => f.Split('/')[0]).Distinct().Where(x => !fixIDsInstalled.Contains(x, StringComparer.OrdinalIgnoreCase)).ToArray();
            // Passing null for remoteLogPath makes the static overload log to a folder named after
            // OneCliJobID under the app log path.
            RunIbInstallSystemUpdate(PsSession, psModuleRemotePath, fixIDsToInstall, remoteUpdateRepositoryPath, OneCliExeRemotePath, OneCliJobID, null, _requestData.taskData.forceUpdate, simulateInSeconds);

            // Registers the same call with the same captured job ID and ID list, so the install is
            // started again after the session reconnects.
            PsSession.SetAutoReconnect(() => {
                RunIbInstallSystemUpdate(PsSession, psModuleRemotePath, fixIDsToInstall, remoteUpdateRepositoryPath, OneCliExeRemotePath, OneCliJobID, null, _requestData.taskData.forceUpdate, simulateInSeconds);
            });
        }

        /// <summary>
        /// Runs three commands on one session: import the module, define $FixIds, then start
        /// Install-SystemUpdate as a background job named jobID. The output of the last command
        /// becomes the returned PowerShellJob.
        /// </summary>
        public static PowerShellJob RunIbInstallSystemUpdate(PowerShellRemote psr, string psModuleRemotePath,
                                                              string[] fixIDsUserSelected, string remoteUpdateRepositoryPath, string oneCliExeRemotePath,
                                                              string jobID, string remoteLogPath = null, bool force = false, int simulateInSeconds = 0, bool clearDirectory = true)
        {
            if (string.IsNullOrEmpty(remoteLogPath))
                remoteLogPath = Path.Combine(AppConfig.GetAppLogPath(psr), jobID);

            psr.exec(string.Format("Import-Module \"{0}\"", psModuleRemotePath));

            // Builds a PowerShell array literal with single quotes doubled: for a and b'c it
            // yields [string[]]$FixIds =@( ('a'), ('b''c')). An empty selection still produces one
            // empty-string element.
            string fixIDs = string.Format("[string[]]$FixIds =@( ('{0}'))", string.Join("'), ('", fixIDsUserSelected.Select(f => f.Replace("'", "''"))));
            LoggerWacPlugin.GetSingleton().Logger.Info(fixIDs, psr.Host);
            psr.exec(fixIDs);

            // -Force is added only when force is true, and -ClearDirectory $False only when
            // clearDirectory is false.
            string cmd = string.Format("Install-SystemUpdate -FixId $FixIds " +
                                        "-RepoPath \"{0}\" -OneCliPath  \"{1}\" -LogDirectory \"{2}\" {3} -AsJob -JobName \"{4}\" -Simulate {5}" + (clearDirectory ? string.Empty : " -ClearDirectory $False"),
                                        remoteUpdateRepositoryPath, oneCliExeRemotePath, remoteLogPath, force ? "-Force" : string.Empty, jobID,
                                        simulateInSeconds);
            LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Install-SystemUpdate command: {0}", cmd), psr.Host);

            PowerShellJob psJob = PowerShellJob.FromPSObject(psr.exec(cmd));
            LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Installing updates on server {0}. \nDetail log exists on server {0}, {1}.", psr.Host, remoteLogPath));
            return psJob;
        }

        public virtual PsmUpdateTask[] GetBmuUpdateStatus(Job job, string taskid)
        {
            if (PsSession == null)
                throw new ArgumentNullException("PsSession");

            string remoteUpdateRepositoryPath = Path.Combine(AppConfig.GetAppDataPath(PsSession), AppConfig.RepositoryFolder);
            // Overwrites OneCliJobID with a new timestamped ID and uses it as the log folder name
            // for this query, replacing the ID an earlier install stored.
            OneCliJobID = string.Format("{0}{1}", DateTime.UtcNow.ToString("yyyyMMddHHmmssZ"), job != null ? job.JobId : Guid.NewGuid().ToString("N"));
            string psModuleRemotePath = Path.Combine(InBandModules.GetIBMgmtAppPath(PsSession), InBandModules.IBMgmtMod);
            string OneCliExeRemotePath = Path.Combine(OneCliUtil.GetOneCliAppPath(PsSession), OneCliUtil.OneCliExe);
            string remoteLogPath = Path.Combine(AppConfig.GetAppLogPath(PsSession), OneCliJobID);
            PsSession.exec(string.Format("Import-Module \"{0}\"", psModuleRemotePath));

            // A null taskid is sent as an empty string, with single quotes doubled for the
            // single-quoted literal. The script assigns $tasks and then echoes it so that its
            // objects come back as output.
            var tasks = PsmUpdateTask.FromPSObject(PsSession.exec(string.Format("$tasks = Get-BmuUpdateStatus -TaskId '{0}' -OneCliPath  '{1}' -LogDirectory '{2}'; $tasks", (taskid ?? string.Empty).Replace("'", "''"), OneCliExeRemotePath, remoteLogPath)));
            LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Get BMU update result on server {0}. \nDetail log exists on server {0}, {1}.", PsSession.Host, remoteLogPath));
            return tasks;
        }

        #endregion

        #region EvritraTrack Fixes

        /// <summary>
        /// Script the startup task runs once. It unregisters its own scheduled task, deletes its
        /// file, runs the OneCli command, takes the named mutex, writes an empty flag file, appends
        /// any errors to it and restarts the server. Once WaitOne succeeds, the mutex stays held
        /// until the script's process ends.
        /// </summary>
        private static string UEFI_TASK_TEMPLATE = "Unregister-ScheduledTask -TaskPath \\ -TaskName '%%TaskId%%' -Confirm:$false; " +
                                                    "Remove-Item -Path '%%PsPath%%' -Force -Confirm:$false; " +
                                                    "& %%OneCliCmd%% ; " +
                                                    "$mutex = New-Object System.Threading.Mutex($false, 'Global\\%%TaskId%%'); $mutex.WaitOne(100); '' | Out-File -FilePath '%%FlagPath%%'; " +
                                                    "$Error | ForEach-Object { $_.Exception | Out-File -FilePath '%%FlagPath%%' -Append; }; " +
                                                    "Restart-Computer -Force -Confirm:$false;";
        /// <summary>
        /// Prints $true only when the flag file exists and the same named mutex can be taken within
        /// 100 ms, meaning no process such as the startup script holds it. The mutex is then
        /// released and disposed.
        /// </summary>
        private static string UEFI_POWERON_TEMPLATE = "if (Test-Path -Path '%%FlagPath%%'){ $mutex = New-Object System.Threading.Mutex($false, 'Global\\%%TaskId%%'); if ($mutex.WaitOne(100)) { $true | Out-Default; $mutex.ReleaseMutex(); } $mutex.Dispose(); }";

        public void PrepareUefiFixTask(string taskId)
        {
            if (PsSession == null)
                throw new ArgumentNullException("PsSession");
            if (string.IsNullOrEmpty(taskId))
                throw new ArgumentException("taskId");

            string serverDataPath = AppConfig.GetAppDataPath(PsSession);
            // The script goes to <app data>\taskId.ps1; the flag file it writes is taskId.ret in
            // the log folder.
            string psPath = Path.Combine(serverDataPath, taskId + ".ps1");
            string flagPath = Path.Combine(serverDataPath, AppConfig.LogFolder, taskId + ".ret");

            string oneCliPath = Path.Combine(OneCliUtil.GetOneCliAppPath(PsSession), OneCliUtil.OneCliExe);
            // OneCli writes its output under the log folder in a path named after taskId, next to
            // the flag file.
            string oneCliCmd = "'" + oneCliPath + "' config set DevicesandIOPorts.ACPI_UIDFix Disabled --override --log 5 --output " + Path.Combine(serverDataPath, AppConfig.LogFolder, taskId);
            // Quotes are doubled after all substitutions because the whole script is embedded
            // below as one single-quoted PowerShell string. Out-File then writes it back with
            // single quotes.
            string psContent = UEFI_TASK_TEMPLATE
                .Replace("%%TaskId%%", taskId)
                .Replace("%%PsPath%%", psPath)
                .Replace("%%FlagPath%%", flagPath)
                .Replace("%%OneCliCmd%%", oneCliCmd)
                .Replace("'", "''"); // escape single quote
            LoggerWacPlugin.GetSingleton().Logger.Debug(psContent);

            PsSession.exec(String.Format("'{0}' | Out-File -FilePath '{1}'", psContent, psPath));
            // Registers a scheduled task named taskId that runs the script with PowerShell at
            // startup. The script's first command removes this task again.
            PowerShellHelper.createScheduledTaskOnStartup(PsSession, taskId, "powershell.exe", String.Format("-ExecutionPolicy UnRestricted -File \"{0}\"", psPath));
        }

        public string GetUefiFixResult(string taskId)
        {
            if (PsSession == null)
                throw new ArgumentNullException("PsSession");
            if (string.IsNullOrEmpty(taskId))
                throw new ArgumentException("taskId");

            // The content is empty when $Error held nothing; otherwise it holds the appended
            // exception text. Line ends are trimmed from the returned output.
            string flagPath = Path.Combine(AppConfig.GetAppDataPath(PsSession), AppConfig.LogFolder, taskId + ".ret");
            PsSession.exec(String.Format("Get-Content -Path '{0}' | Out-Default", flagPath.Replace("'", "''")), false);
            return PsSession.Output.trimEOL();
        }

        private bool checkUefiMutex(string taskId, PowerShellRemote psRemote)
        {
            if (string.IsNullOrEmpty(taskId))
                throw new ArgumentException("taskId");

            string flagPath = Path.Combine(AppConfig.GetAppDataPath(psRemote), AppConfig.LogFolder, taskId + ".ret");
            string psContent = UEFI_POWERON_TEMPLATE.Replace("%%TaskId%%", taskId).Replace("%%FlagPath%%", flagPath);
            psRemote.exec(psContent, false);
            string result = psRemote.Output.trimEOL();
            LoggerWacPlugin.GetSingleton().Logger.Debug("checkUefiMutex on {0}, ps output: {1}", psRemote.Host, result);
            // True only when the template printed the text True, ignoring case.
            return String.Compare(bool.TrueString, result, StringComparison.OrdinalIgnoreCase) == 0;
        }

        // try detect for one minute. For OneCli with ACPI key to wait for reset, it takes 30s-60s.
        public bool IsSecondPowerOn4UefiFix(string taskId)
        {
            if (string.IsNullOrEmpty(taskId))
                return true; // no fix is needed, wait for shutdown

            // Returns true only after three checks in a row succeed, with a 10 s sleep after the
            // first two, about 20 s in total. The first failing check ends the loop with false.
            int nrTimeRedetect = 0;
            try
            {
                // Opens its own session from the request's OS host credentials instead of using
                // PsSession, and disposes it when done. Any exception, such as a failure to
                // connect, yields false.
                using (PowerShellRemote psRemote = new PowerShellRemote(RequestData.osHost.hostname, RequestData.osHost.username, RequestData.osHost.password))
                {
                    while (checkUefiMutex(taskId, psRemote))
                    {
                        nrTimeRedetect++;
                        if (nrTimeRedetect > 2)
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Info("Second PowerOn detected on {0}", psRemote.Host);
                            return true;
                        }
                        System.Threading.Thread.Sleep(10000);
                    }
                }
                return false;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        #endregion
    }
}
