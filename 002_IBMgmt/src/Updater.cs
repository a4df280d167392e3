/*
 * Defines the shared base for a Cluster-Aware Updating node updater that drives installs on one
 * cluster node over a remote PowerShell session. The constructor checks its inputs, opens the
 * session through the system update adapter and reads the node's OS name, so a usable session must
 * exist before anything else runs. InstallAsync hands the selected packages to IbSystemUpdate and
 * installs a progress callback. That callback runs UpdateState, which turns sub-task state changes
 * into UpdateInstallResult values for the CAU install callback. UpdatePackages, keyed by
 * lower-cased fix id, is the shared state whose per-package state field those methods read and
 * overwrite; subclasses supply scanning, staging and disposal.
 */
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.ServerUpdate;
using Microsoft.ClusterAwareUpdating;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evritra.Server.Honolulu.IBMgmt.CauPlugin
{
    /// <summary>
    /// Subclasses implement ScanAsync, StageAsync and Dispose and can replace UpdatePackages
    /// through its protected setter; the constructor leaves the dictionary empty.
    /// </summary>
    public abstract class Updater : IClusterNodeUpdater, IDisposable
    {
        protected ILogger Logger { get; private set; }

        protected ISystemUpdateAdapter SystemUpdateAdapter { get; private set; }

        protected ICauUpdateOptions Options { get; private set; }

        protected PowerShellRemote Remote { get; private set; }
        /// <summary>
        /// Keys must be lower-cased fix ids, because UpdateState looks packages up with
        /// subTask.Name.ToLower(); a null value makes InstallAsync throw instead of installing.
        /// </summary>
        public Dictionary<string, CauUpdatePackage> UpdatePackages { get; protected set; }

        private string _OSName;
        private CancellationToken cancelToken;

        /// <summary>
        /// Null options, adapter or logger throw at once; any failure while opening the session is
        /// rethrown as a ClusterUpdateException with id PowershellSessionCreateFailed and category
        /// OpenError, keeping the original exception as its inner one.
        /// </summary>
        public Updater(ICauUpdateOptions cauUpdateOptions, ISystemUpdateAdapter systemUpdateAdapter, ILogger logger, CancellationToken cancelToken)
        {
            if (cauUpdateOptions == null)
            {
                throw new ArgumentNullException("cauUpdateOptions cannot be null");
            }
            if (systemUpdateAdapter == null)
            {
                throw new ArgumentNullException("systemUpdateAdapter cannot be null");
            }
            if (logger == null)
            {
                throw new ArgumentNullException("logger cannot be null");
            }
            UpdatePackages = new Dictionary<string, CauUpdatePackage>();
            Options = cauUpdateOptions;
            SystemUpdateAdapter = systemUpdateAdapter;
            Logger = logger;
            this.cancelToken = cancelToken;
            try
            {
                Remote = systemUpdateAdapter.GetPSSession();
            }
            catch (Exception ex)
            {
                Logger.Error($"Fail to create a remote powershell session on node {Options.MachineName} with account {(Remote == null ? "null" : Remote.Username)}: {ex.Message}. {ex.StackTrace}");
                throw new ClusterUpdateException(
                    string.Format(System.Globalization.CultureInfo.CurrentCulture, "The Evritra CAU plugin was unable to create a powershell session on the cluster node \"{0}\". Check that the appropriate firewall rules are enabled on both this computer and the target node. The error received was a {1}: {2}", Options.MachineName, ex.GetType().Name, ex.Message),
                    "PowershellSessionCreateFailed",
                    System.Management.Automation.ErrorCategory.OpenError,
                    ex);
            }
            logger.Info("Checking OS.");
            // GetOSName needs the session just created; an error there is not wrapped and leaves
            // the constructor as thrown.
            _OSName = GetOSName();
            Logger.Info(string.Format("OS name is {0}.", _OSName));
        }

        /// <summary>
        /// The work runs synchronously and a completed task is returned, so failures are thrown
        /// straight to the caller rather than placed in a faulted task.
        /// </summary>
        public virtual Task InstallAsync(IInstallCallback installCallback)
        {
            if (UpdatePackages != null)
            {
                // The session may have dropped since construction or scanning, so it is reopened
                // before installing.
                if (!Remote.IsConnected)
                {
                    Remote.connect();
                }

                Logger.Info("DoInstall begin");
                Logger.Info("Cau update count=" + UpdatePackages.Count);
                // Installation happens only if at least one package is user-selected; otherwise a
                // warning is logged and the method still returns normally.
                if (UpdatePackages.Values.Any(m => m.userSelect))
                {
                    installCallback.WriteVerbose(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Attempting to install updates on {0}", Options.MachineName));
                    try
                    {
                        var job = Job.newJob(parentId: Options.JobId);
                        // Each progress report passes the current sub-tasks to UpdateState; ToList
                        // forces the lazy iterator to run, which both updates package states and
                        // sends every result to the CAU callback.
                        var rollingJobStat = new CauRollingJobStat(new CauServerUpdateState(UpdatePackages, Options, (tasks) =>
                        {
                            UpdateState(tasks).ToList().ForEach(uir => installCallback.ReportInstallResult(uir));
                        }), job);
                        Logger.Debug("Initializing CauSystemUpdateAdapter");
                        var systemUpdate = new IbSystemUpdate(this.SystemUpdateAdapter, Logger);
                        Logger.Debug("Rolling start");
                        try
                        {
                            // This call blocks until the rolling install ends, and the simulate
                            // value from the options is passed through unchanged.
                            systemUpdate.InstallSystemUpdates(new ServerUpdateState[] { rollingJobStat.UpdateState }, job, rollingJobStat, 0, 100, Options.Simulate);
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                        Logger.Debug("Rolling end");
                    }
                    catch (Exception ex)
                    {
                        // Any failure, including one raised from the progress callback, is wrapped
                        // with the machine name, the exception type and its message, keeping the
                        // original as the inner exception.
                        Logger.Error($"Install exception: {ex.Message}. {ex.StackTrace}");
                        throw new EvritraCauException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Failed to install update on {0}: {1}: {2}", Options.MachineName, ex.GetType().Name, ex.Message), ex);
                    }
                }
                else
                {
                    Logger.Warn("No packages to be installed.");
                }
                Logger.Info("DoInstall end");
                return Task.CompletedTask;
            }
            // Reached only when UpdatePackages is null.
            var m = "The UpdatePackages is not initialized. A CauScan must be runned before stage";
            Logger.Error(m);
            throw new Exception(m);
        }

        /// <summary>
        /// Lazy iterator that reports each package at most once, when it first reaches a finished
        /// state. Predefined tasks and names not in UpdatePackages are ignored, as are packages
        /// already finished or whose state has not changed. The new state is stored before the
        /// finished check, so later reports with the same state are skipped. For example, a
        /// selected package seen first in a running state and then in Skipped produces nothing the
        /// first time, then one Succeeded result whose title ends in " (Skipped)".
        /// </summary>
        private IEnumerable<UpdateInstallResult> UpdateState(PsmUpdateTask[] subTasks)
        {
            Logger.Debug("_reportUpdateState");
            if (subTasks != null && subTasks.Length != 0)
            {
                foreach (var subTask in subTasks)
                {
                    Logger.Debug($"SubTask {subTask.Name}: state {subTask.State}, percentage {subTask.Percentage}");
                    if (subTask.IsPredefinedTask() || !UpdatePackages.ContainsKey(subTask.Name.ToLower()))
                    {
                        continue;
                    }
                    var cauUpdatePackage = UpdatePackages[subTask.Name.ToLower()];
                    if (cauUpdatePackage.isFinished() || cauUpdatePackage.state == subTask.State)
                    {
                        continue;
                    }
                    cauUpdatePackage.state = subTask.State;
                    Logger.Info($"Update {cauUpdatePackage.fixId} runs in state {cauUpdatePackage.state}, message {subTask.Message}");
                    if (!cauUpdatePackage.isFinished())
                    {
                        continue;
                    }
                    UpdateInstallResult updateInstallResult;
                    switch (cauUpdatePackage.state)
                    {
                        // These states are stored on the package but produce no result, and since
                        // the package now counts as finished it will never be reported.
                        case PsmUpdateTask.UpdateInstallationState.InstallNoneReq:
                        case PsmUpdateTask.UpdateInstallationState.PreCheckFailed:
                            continue;
                        case PsmUpdateTask.UpdateInstallationState.Skipped:
                            updateInstallResult = new UpdateInstallResult(cauUpdatePackage.cauUpdateInfo.NodeName, cauUpdatePackage.cauUpdateInfo.UpdateId, $"{cauUpdatePackage.cauUpdateInfo.UpdateTitle} (Skipped)", cauUpdatePackage.cauUpdateInfo.UpdateDescription, ResultCode.Succeeded, 0, false, false, DateTime.UtcNow);
                            break;
                        case PsmUpdateTask.UpdateInstallationState.InstallationFailed:
                            updateInstallResult = new UpdateInstallResult(cauUpdatePackage.cauUpdateInfo, ResultCode.Failed, 0, false, false, DateTime.UtcNow);
                            break;
                        case PsmUpdateTask.UpdateInstallationState.Stopped:
                        case PsmUpdateTask.UpdateInstallationState.Failed:
                            // When a reboot is still pending no result is produced; otherwise the
                            // package is reported as SucceededWithErrors with code 1 and the
                            // sub-task message as its description.
                            if (subTask.RebootRequired)
                            {
                                continue;
                            }
                            updateInstallResult = new UpdateInstallResult(cauUpdatePackage.cauUpdateInfo.NodeName, cauUpdatePackage.cauUpdateInfo.UpdateId, cauUpdatePackage.cauUpdateInfo.UpdateTitle, subTask.Message, ResultCode.SucceededWithErrors, 1, false, false, DateTime.UtcNow);
                            break;
                        default:
                            // All other finished states count as Succeeded, with both reboot flags
                            // taken from the sub-task.
                            updateInstallResult = new UpdateInstallResult(cauUpdatePackage.cauUpdateInfo, ResultCode.Succeeded, 0, subTask.RebootRequired, subTask.RebootRequired, DateTime.UtcNow);
                            break;
                    }
                    Logger.Info($"callback.ReportInstallResult: {updateInstallResult.ToString()}");
                    yield return updateInstallResult;
                }
                // After the per-task results, a Failed overall task adds results for selected
                // packages that never left NotStaged; because this is an iterator, anything
                // FailedAllTasks throws surfaces while the caller enumerates.
                var overallTask = PsmUpdateTask.GetOverallTask(subTasks);
                if (overallTask.State == PsmUpdateTask.UpdateInstallationState.Failed)
                {
                    foreach (var item in FailedAllTasks(overallTask.Message))
                    {
                        yield return item;
                    }
                }
            }
        }

        /// <summary>
        /// Marks each selected package still in NotStaged as Failed and yields a
        /// SucceededWithErrors result using its own description. The state change happens only as
        /// items are enumerated, so a second enumeration yields nothing for those packages.
        /// </summary>
        public IEnumerable<UpdateInstallResult> SkippedUpdates()
        {
            Logger.Info("_reportSkippedUpdate");
            foreach (var cup in UpdatePackages.Values)
            {
                if (cup.userSelect && cup.state == PsmUpdateTask.UpdateInstallationState.NotStaged)
                {
                    cup.state = PsmUpdateTask.UpdateInstallationState.Failed;
                    var uir = new UpdateInstallResult(cup.cauUpdateInfo.NodeName, cup.cauUpdateInfo.UpdateId, cup.cauUpdateInfo.UpdateTitle, cup.cauUpdateInfo.UpdateDescription, ResultCode.SucceededWithErrors, 0, false, false, DateTime.UtcNow);
                    Logger.Info($"Update {cup.fixId} is failed on node {Options.MachineName}");
                    Logger.Info($"callback.ReportInstallResult: {uir.ToString()}");
                    yield return uir;
                }
            }
        }

        /// <summary>
        /// Throws a plain Exception carrying the overall error when every package is still
        /// NotStaged, which is also the case for an empty dictionary. Otherwise it behaves like
        /// SkippedUpdates, except that the error text becomes each result's description and logging
        /// is at warning level.
        /// </summary>
        private IEnumerable<UpdateInstallResult> FailedAllTasks(string error)
        {
            Logger.Info("FailedAllTasks");
            if (UpdatePackages.Values.All((m) => m.state == PsmUpdateTask.UpdateInstallationState.NotStaged))
            {
                throw new Exception(error);
            }

            foreach (var cup in UpdatePackages.Values)
            {
                if (cup.userSelect && cup.state == PsmUpdateTask.UpdateInstallationState.NotStaged)
                {
                    cup.state = PsmUpdateTask.UpdateInstallationState.Failed;
                    var uir = new UpdateInstallResult(cup.cauUpdateInfo.NodeName, cup.cauUpdateInfo.UpdateId, cup.cauUpdateInfo.UpdateTitle, error, ResultCode.SucceededWithErrors, 0, false, false, DateTime.UtcNow);
                    Logger.Warn($"Update {cup.fixId} is failed on node {Options.MachineName}");
                    Logger.Warn($"callback.ReportInstallResult: {uir.ToString()}");
                    yield return uir;
                }
            }
        }

        /// <summary>
        /// Runs Get-ComputerInfo on the node and returns its OsName output with end-of-line
        /// characters removed by trimEOL.
        /// </summary>
        private string GetOSName()
        {
            if (!Remote.IsConnected)
            {
                Remote.connect();
            }
            Remote.exec($"(Get-ComputerInfo).OsName | Out-Default");
            return Common.Utility.MiscUtil.trimEOL(Remote.Output);
        }

        public abstract void Dispose();
        public abstract Task ScanAsync(IScanCallback scanCallback);

        public abstract Task StageAsync(IStageCallback stageCallback);
    }
}
