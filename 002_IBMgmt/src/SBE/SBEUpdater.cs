/*
 * Plugs an SBE update flow into Cluster-Aware Updating as an Updater: the constructor takes a
 * remote PowerShell session from the adapter, scan, stage and install share it and the
 * UpdatePackages map, and Dispose releases it. A scan must run first, because it fills
 * UpdatePackages either from a shrinking list of simulated names or from the JSON that
 * Compare-SystemUpdate returns on the node. Staging only reports success for each scanned package,
 * since packages are expected to be in place already. Install defers to the base class and turns
 * any failure into a ClusterUpdateException that names the node.
 */
using Evritra.Server.Honolulu.Common.Logging;
using static Evritra.Server.Honolulu.Common.OneCLI.UpdateCompareModel;
using Evritra.Server.Honolulu.Common.ServerUpdate;
using Evritra.Server.Honolulu.IBMgmt.CauPlugin.WAC;
using Microsoft.ClusterAwareUpdating;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;
using Evritra.Server.Honolulu.Common;
using System.Reflection;
using System.Threading;

namespace Evritra.Server.Honolulu.IBMgmt.CauPlugin.SBE
{
    public class SBEUpdater : Updater
    {
        #region Field

        /// <summary>
        /// Run identifier kept from the constructor; nothing below reads it.
        /// </summary>
        Guid _runId;
        ILogger _logger;
        CancellationToken _cancelToken;
        /// <summary>
        /// The PowerShellRemote object which interact with node to perform some function like stage, scan or install
        /// </summary>
        PowerShellRemote _psr;
        /// <summary>
        /// Kept separately from the base Options so that UpdateLogFolder, which is specific to SBE
        /// options, can be called during scan.
        /// </summary>
        SBEUpdateOptions options;
        /// <summary>
        /// Fake update names used when Simulate is above zero; each simulated scan drops the first
        /// entry, so this field changes between scans.
        /// </summary>
        private string[] simulatedUpdates = new string[] { "update1", "update2" };

        ISystemUpdateAdapter systemUpdateAdapter;
        #endregion
        public SBEUpdater(SBEUpdateOptions options, ISystemUpdateAdapter systemUpdateAdapter, CauLogger logger, CancellationToken cancelToken, Guid runId, int simulate, bool force) :base(options,systemUpdateAdapter,logger,cancelToken)
        {
       
            this.options = options;       
            this.systemUpdateAdapter = systemUpdateAdapter;
            this._logger = logger;
            this._cancelToken = cancelToken;
            this._runId = runId;
            _logger.Info("Initialize SBEUpdater");
            // The session is taken once here and reused by every later call; Dispose is what
            // releases it.
            _psr = systemUpdateAdapter.GetPSSession();
        }
        public async override Task ScanAsync(IScanCallback scanCallback)
        {
            _logger.Info("Begin scan");
            options.UpdateLogFolder();
            
            string repositoryDirPath = Options.InBandRepositoryPath;
            
            // The session may be created unconnected or may have dropped, so it is connected on
            // demand before any remote command runs.
            if (!_psr.IsConnected)
            {
                _psr.connect();
            }
            
            if (Options.Simulate > 0)
            {               
                
                // Simulated packages use the name as key, title, description and fix id; for
                // example, the first scan reports update1 and update2, the second only update2,
                // and the third finds none and logs the warning below.
                UpdatePackages = simulatedUpdates.ToDictionary((m) => { return m; },
                                  new Func<string, CauUpdatePackage>((m) => 
                                  {

                                      return new CauUpdatePackage
                                      {                                        
                                          updateDescription = m,
                                          updateTitle = m,
                                          fixId = m,
                                          state = PsmUpdateTask.UpdateInstallationState.NotStaged,
                                          userSelect = true,
                                          cauUpdateInfo = new UpdateInfo(Options.MachineName, m, m, m)
                                      };
                                  })
                    );
                //Simulate update one by one
                simulatedUpdates = simulatedUpdates.Skip(1).ToArray();
            }
            else {
                // Any failure while comparing or building the map, including a repeated UPDATEID
                // that ToDictionary rejects, is rethrown wrapped as a compare failure.
                try
                {
                    //Compare files and hashes in the Repository path
                    var packages = CompareUpdate();

                    _logger.Debug("{0} packages detected: {1}.", packages.Count(), string.Join(",", packages.Select(m => m.NAME)));
                    
                    // Without Force, only packages the compare step marked with SELECTED equal to
                    // 1 are kept; with Force, every detected package is offered.
                    if (!Options.Force && Options.Simulate <= 0)
                    {
                        _logger.Debug("Force: {0}, packages detected: {1}.",Options.Force, Options.Simulate);
                        //Only select a part of packages to update
                        packages = packages.Where(m => m.SELECTED == 1);
                    }
                    // Keys are lower-cased update ids, so two packages whose ids differ only by
                    // letter case collide and make ToDictionary throw.
                    UpdatePackages = packages.ToDictionary((m) => m.UPDATEID.ToLower(),
                                                           new Func<PACKAGE, CauUpdatePackage>((m) => 
                                                           {

                                                               return new CauUpdatePackage
                                                               {                                                                   
                                                                   updateDescription = m.NAME,
                                                                   updateTitle = m.NAME,                                                                  
                                                                   fixId = m.UPDATEID,
                                                                   state = PsmUpdateTask.UpdateInstallationState.NotStaged,
                                                                   userSelect = true,
                                                                   cauUpdateInfo = new UpdateInfo(Options.MachineName, m.UPDATEID, m.NAME, m.NAME)
                                                               };
                                                           })
                    );
                    _logger.Info("{0} packages are selected to update: {1}.", UpdatePackages.Count(), string.Join(",", UpdatePackages.Select(m => m.Key).ToArray()));

                }
                catch (Exception ex) {                   
                    // The original exception is kept as the inner exception so its cause still
                    // reaches the caller.
                    ex = new Exception("Compare repository failed.", ex);
                    _logger.Error(string.Empty, ex);
                    throw ex;
                }
            }

            
            _logger.Info(string.Format("cau update count={0}", UpdatePackages.Count));
            
            // An empty result is only logged, not treated as an error, so the scan still completes
            // with nothing reported.
            if (UpdatePackages.Count == 0)
            {
                _logger.Warn("Did not found any valid update package.");
            }
            else
            {
                foreach (CauUpdatePackage updatePackage in UpdatePackages.Values)
                {
                    _logger.Info(string.Format("scanCallback.ReportApplicableUpdate: {0}", updatePackage.cauUpdateInfo.ToString()));
                    scanCallback.ReportApplicableUpdate(updatePackage.cauUpdateInfo);
                }
            }

            _logger.Info("End scan");
            await Task.CompletedTask;
        }

        /// <summary>
        /// Requires a prior scan; otherwise UpdatePackages is null and staging stops with an error.
        /// </summary>
        public override Task StageAsync(IStageCallback stageCallback)
        {
            if (UpdatePackages == null)
            {
                string message = "The _cauUpdateSetting is not initialized. A CauScan must be runned before stage";
                _logger.Error(message);
                throw new Exception(message);
            }

            
            foreach (CauUpdatePackage update in UpdatePackages.Values)
            {
                // Every scanned package is reported as staged successfully with code 0 and the
                // current UTC time, although nothing is copied.
                UpdateStagingResult result = new UpdateStagingResult(update.cauUpdateInfo, ResultCode.Succeeded, 0, DateTime.UtcNow);
                _logger.Debug(string.Format("stageCallback.ReportStagingResult: {0}", result.ToString()));
                stageCallback.ReportStagingResult(result);
            }

            _logger.Info("Skip the stage step. For SBE update, the packages should be already prepared in preinstall Powershell script.");
            return Task.CompletedTask;
        }
        /// <summary>
        /// Failures from the base install are logged with their stack trace and rethrown as a
        /// ClusterUpdateException with error id InstallFailed, keeping the original as the inner
        /// exception.
        /// </summary>
        public async override Task InstallAsync(IInstallCallback installCallback)
        {            
            try
            {
                _logger.Info("Begin install");
                await base.InstallAsync(installCallback);               
        
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("Install failed: {0}. {1}", ex.Message, ex.StackTrace));
                throw new ClusterUpdateException(String.Format(CultureInfo.CurrentCulture, "Installing updates on node \"{0}\" failed: {1}", options.MachineName, ex.Message), "InstallFailed", ErrorCategory.NotSpecified, ex);
            }
            finally {
                _logger.Info("End install");
            }
        }

        /// <summary>
        /// Setting the session to null after disposing makes a second Dispose call do nothing.
        /// </summary>
        public override void Dispose()
        {
            _logger.Debug("SBECauUpdater.Dispose");
            if (_psr != null)
            {
                _psr.Dispose();
                _psr = null;
            }
        }

        /// <summary>
        /// Imports the module on the node, then runs Compare-SystemUpdate against the repository,
        /// OneCLI and log paths, and reads the first output object as a JSON array of packages. No
        /// output at all counts as a failure.
        /// </summary>
        private IEnumerable<PACKAGE> CompareUpdate()
        {
            string repositoryDirPath = Options.InBandRepositoryPath;
            string oneCliExePath = Options.InBandOneCLIExePath;
            string cauLogPath = Options.InBandLogFolderPath;
            string modulePath = Options.InBandModulePath;

            //Import-Module
            _psr.exec($"Import-Module {QuoteArgument(modulePath)}", false, throwerrors: PowerShellRemote.ThrowErrors.FIRST_THROW);

            //Compare-SystemUpdate RepoPath <"Dir to evritra bundles"> -OneCliPath  <"Dir to onecli.exe"> -LogDirectory  <"CAU log path">
            var cmd = $"Compare-SystemUpdate -RepoPath {QuoteArgument(repositoryDirPath)} -OneCliPath {QuoteArgument(oneCliExePath)} -LogDirectory {QuoteArgument(cauLogPath)} -LogLevel {Logger.LogLevel}";
            
            try
            {
                // FIRST_THROW is passed so an error reported by the cmdlet surfaces as an
                // exception here rather than as empty output.
                var allResult  = _psr.exec(cmd, false, throwerrors: PowerShellRemote.ThrowErrors.FIRST_THROW);
                
                if (allResult.Any())
                {
                    //deserialize compare result
                    var compareResult = allResult.First().ToString();
                    return JsonConvert.DeserializeObject<IEnumerable<PACKAGE>>(compareResult);
                }
                else
                {
                    string errorMessage = "Compare update failed, no compare result retrieved from cmdlet";
                
                    throw new Exception(errorMessage);
                }
            }         
            catch(Exception e) {
                _logger.Error("Compare-SystemUpdate run failed. Error:" + e.Message);
                // A bare throw rethrows the same exception with its stack trace intact after the
                // message is logged.
                throw;
            }
        }

        /// <summary>
        /// Produces a PowerShell single-quoted literal, so dollar signs are not expanded and an
        /// embedded quote is doubled; for example, C:\a'b becomes 'C:\a''b', and null becomes ''.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }
    }
    
}
