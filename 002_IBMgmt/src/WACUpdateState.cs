/*
 * Adapts the shared ServerUpdateState to Cluster-Aware Updating. CauServerUpdateState holds the
 * update packages, the CAU options that also build its request data, and a status-reporter
 * callback. CauRollingJobStat pairs such a state with a job under the state's server UUID. Status
 * updates go first to the CAU reporter and then to the base class. Installation and status queries
 * run through PsSession, which must be set before either is called, and both reset OneCliJobID.
 */
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Repository;
using Evritra.Server.Honolulu.Common.ServerUpdate;
using Microsoft.ClusterAwareUpdating;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evritra.Server.Honolulu.IBMgmt.CauPlugin
{
    internal class CauRollingJobStat : RollingJobStat
    {
        private CauServerUpdateState _updateState;
        public CauServerUpdateState UpdateState { get { return _updateState; } }
        public CauRollingJobStat(CauServerUpdateState state, Job job)
            : base(new[] { state.RequestData.serverUuid }, job, null)
        {
            _updateState = state;
        }
    }

    public class CauServerUpdateState : ServerUpdateState
    {
        private Action<PsmUpdateTask[]> _statusReporter;
        public Dictionary<string, CauUpdatePackage> UpdatePackages { get; }

        public ICauUpdateOptions Options { get; private set; }

        public CauServerUpdateState(Dictionary<string, CauUpdatePackage> updatePackages, ICauUpdateOptions options, Action<PsmUpdateTask[]> statusReporter)
            : base(CauUpdateRequestData.Create(options))
        {
            Options = options;
            UpdatePackages = updatePackages;
            _statusReporter = statusReporter;
        }

        public override string[] GetFixIDsUserSelect(UpdateType updateType)
        {
            // Returns the fix IDs of packages marked userSelect, in dictionary enumeration order.
            return UpdatePackages.Values.Where(m => m.userSelect).Select(m => m.fixId).ToArray();
        }
        public bool isContainUefi
        {
            get
            {
                // Case-insensitive substring test over every package's component, so a component
                // such as "System-UEFI" matches.
                return UpdatePackages.Values.Select(m => m.component).Any(x => x.ToLower().Contains("uefi"));
            }
        }

        /// <summary>
        /// The CAU reporter runs before the base update, and a null tasks argument is passed
        /// unchanged to both.
        /// </summary>
        public override void UpdateTaskStatus(PsmUpdateTask[] tasks = null)
        {
            // update cau cluster status
            _statusReporter.Invoke(tasks);

            // update to UI
            base.UpdateTaskStatus(tasks);
        }

        public override void RunIbInstallSystemUpdate(Common.Job job, int simulateInSeconds, UpdateType type)
        {
            if (PsSession == null)
            {
                throw new ArgumentNullException("PsSession");
            }

            // A UTC timestamp followed by the job ID, or by a new 32-hex-digit GUID when job is
            // null; the install call below receives it.
            OneCliJobID = string.Format("{0}{1}", DateTime.UtcNow.ToString("yyyyMMddHHmmssZ"), job != null ? job.JobId : Guid.NewGuid().ToString("N"));

            string remoteUpdateRepositoryPath = Options.InBandRepositoryPath;
            string psModuleRemotePath = Options.InBandModulePath;
            string OneCliExeRemotePath = Options.InBandOneCLIExePath;
            string logRemotePath = Options.InBandLogFolderPath;

            var fixIDsInstalled = UpdatesInstalled.Select(x => x.FixId);
            // Only the part before the first '/' is kept and duplicates are dropped: selected
            // "fix1/a" and "fix1/b" become one "fix1".
            var fixIDsUserSelect = GetFixIDsUserSelect(type).Select(f => f.Split('/')[0]).Distinct();
            // Installed IDs match ignoring case, so an installed "FIX1" removes "fix1"; ToArray
            // fixes the list at this point.
            var fixIDsToInstall = fixIDsUserSelect.Where(x => !fixIDsInstalled.Contains(x, StringComparer.OrdinalIgnoreCase)).ToArray();
            ServerUpdateState.RunIbInstallSystemUpdate(PsSession, psModuleRemotePath, fixIDsToInstall, remoteUpdateRepositoryPath, OneCliExeRemotePath, OneCliJobID, logRemotePath, RequestData.taskData.forceUpdate, simulateInSeconds);

            // set callback for ps-session auto reconnect
            PsSession.SetAutoReconnect(() =>
            {
                ServerUpdateState.RunIbInstallSystemUpdate(PsSession, psModuleRemotePath, fixIDsToInstall, remoteUpdateRepositoryPath, OneCliExeRemotePath, OneCliJobID, logRemotePath, RequestData.taskData.forceUpdate, simulateInSeconds);
            });
        }

        public override PsmUpdateTask[] GetBmuUpdateStatus(Common.Job job, string taskid)
        {
            if (PsSession == null)
            {
                throw new ArgumentNullException("PsSession");
            }
            OneCliJobID = string.Format("{0}{1}", DateTime.UtcNow.ToString("yyyyMMddHHmmssZ"), job != null ? job.JobId : Guid.NewGuid().ToString("N"));

            var remoteImportModulePath = Options.InBandModulePath;
            var oneCliPath = Options.InBandOneCLIExePath;
            // With InBandLogFolderPath C:\Logs\Run the directory becomes C:\Logs\ plus the new
            // OneCliJobID; when that path is null, the app log path from the session is the
            // parent.
            var logDirectory = Path.Combine(Options.InBandLogFolderPath == null ? AppConfig.GetAppLogPath(PsSession) : Path.GetDirectoryName(Options.InBandLogFolderPath), OneCliJobID);
            // Doubling single quotes escapes them inside the single-quoted PowerShell argument, so
            // a'b becomes a''b; a null id interpolates as an empty string.
            var quotedTaskId = taskid == null ? null : taskid.Replace("'", "''");

            PsSession.exec($"Import-Module \"{remoteImportModulePath}\"");
            // The script ends with $tasks so the session returns the task objects, which
            // FromPSObject converts.
            var state = PsmUpdateTask.FromPSObject(PsSession.exec($"$tasks = Get-BmuUpdateStatus -TaskId '{quotedTaskId}' -OneCliPath  '{oneCliPath}' -LogDirectory '{logDirectory}'; $tasks"));

            LoggerWacPlugin.GetSingleton().Logger.Info($"Get BMU update result on server {PsSession.Host}. \nDetail log exists on server {PsSession.Host}, {logDirectory}.");

            return state;
        }
    }
}
