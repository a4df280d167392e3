/*
 * Adapts cluster-aware updating to the generic system-update adapter interface for one machine.
 * After construction, SetOptions must run before InitIBModule, because that method reads the
 * options object. PreInstallation and PostInstallation bracket an install on the same instance.
 * The first re-enables Intel adapters and suspends BitLocker when required, recording what it
 * changed in intelNics and isResumeBitlockerNeeded. The second uses that state to disable those
 * adapters again and resume BitLocker. Both log physical-disk status, and the power tests report
 * whether the host answers or is off.
 */
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Repository;
using Evritra.Server.Honolulu.Common.ServerUpdate;
using Evritra.Server.Honolulu.Common.Utility;
using Evritra.Server.Honolulu.IBMgmt.CauPlugin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading;

namespace Evritra.Server.Honolulu.RestAPIs.SystemUpdate
{
    public class CauSystemUpdateAdapter : ISystemUpdateAdapter
    {

        private CAUParameters parameters;
        private PSCredential _credential;
        private ILogger _logger;
        private string machineName;
        /// <summary>
        /// Set only after a successful suspend, and read by _resumeBitLocker to decide whether to
        /// resume.
        /// </summary>
        private bool isResumeBitlockerNeeded = false;
        private bool isPermitSuspendBitLocker = false;

        private ICauUpdateOptions CauUpdateOptions;
        /// <summary>
        /// Holds the adapters this instance enabled before installation, so PostInstallation
        /// disables exactly those again.
        /// </summary>
        private List<NetAdapter> intelNics = new List<NetAdapter>();
        public CauSystemUpdateAdapter(string machineName, CAUParameters parameters,
            PSCredential credential, ILogger logger)
        {
            this.machineName = machineName;
            this._credential = credential;
            this.parameters = parameters;
            _logger = logger;
        }

        public void SetOptions(ICauUpdateOptions cauUpdateOptions)
        {
            if(cauUpdateOptions == null)
            {
                throw new ArgumentNullException("cauUpdateOptions cannot be null");
            }
            this.CauUpdateOptions = cauUpdateOptions;
            // The permission value is copied at this point, so the suspend decision uses the value
            // the options held when SetOptions was called.
            this.isPermitSuspendBitLocker = cauUpdateOptions.IsPermitSuspendBitLocker;
        }
        public PowerShellRemote GetPSSession(ServerUpdateState state = null)
        {
            // Each call opens a new session, and the state argument is ignored.
            return new PowerShellRemote(machineName, _credential);
        }

        public void InitIBModule(ServerUpdateState state, PowerShellRemote psr, UpdateType type)
        {
            if(this.parameters.UpdateType == UpdateTypeEnum.inbandonecli)
            {
                // For the OneCLI type the options must be a WACUpdateOptions instance, because the
                // archive path is built from its localCauPath.
                string onecliPackage = Path.Combine((this.CauUpdateOptions as WACUpdateOptions).localCauPath, OneCliUtil.OneCliZipFileName);
                DateTime st = DateTime.Now;
                string res = string.Empty;
                // Extraction is retried once a minute until it succeeds or more than 600 seconds
                // have passed since the first attempt. For example, a failure at 540 s sleeps and
                // retries, while a failure at 610 s throws.
                while (true)
                {
                    try
                    {
                        res = OneCliUtil.ExtractOneCliArchive(psr, onecliPackage);
                        break;
                    }
                    catch (Exception e)
                    {
                        _logger.Warn(string.Format("Extract onecli failed, {0}\n{1}", e.Message, e.StackTrace));
                    }
                    if (DateTime.Now.Subtract(st).TotalSeconds > 600)
                    {
                        string err1 = "Extract onecli failed.";
                        _logger.Error(err1);
                        throw new Exception(err1);
                    }
                    Thread.Sleep(60 * 1000);
                }
                _logger.Info(string.Format("Extract onecli to path: {0}", res));
                return;
            }

            // For SBE nothing is extracted: the executable and then the PowerShell module must
            // already exist on the host, and the first one missing throws. Any other update type
            // returns without checks.
            if (this.parameters.UpdateType == UpdateTypeEnum.SBE)
            {
                string exe = this.CauUpdateOptions.InBandOneCLIExePath;
                _logger.Debug(string.Format("Test if the executable {0} exist.", exe));
                if (psr.TestPath(exe))
                {
                    _logger.Info("Detected executable {0}", exe);
                }
                else {
                    string err1 = string.Format("Unable to find the neccessary executable {0}", exe);
                    _logger.Error(err1);
                    throw new Exception(err1);
                }

                string module = this.CauUpdateOptions.InBandModulePath;
                _logger.Debug(string.Format("Test if the powershell module {0} exist.", module));
                if (psr.TestPath(module))
                {
                    _logger.Info("Detected powershell module {0}", module);
                    return;
                }
                else
                {
                    string err1 = string.Format("Unable to find the neccessary powershell module {0}", module);
                    _logger.Error(err1);
                    throw new Exception(err1);
                }
            }
        }

        /// <summary>
        /// Reverses PreInstallation on the same instance. BitLocker is resumed last, and it is the
        /// only step here that rethrows its errors; adapter and disk failures are only logged.
        /// </summary>
        public void PostInstallation(ServerUpdateState state)
        {
            // disable Intel NICs
            _disableIntelNics(state.PsSession);
            // log physical disk
            _logPhysicalDisk(state.PsSession);
            // resume bitlocker
            _resumeBitLocker(state);
        }

        /// <summary>
        /// This explicit interface implementation is reachable only through ISystemUpdateAdapter.
        /// The BitLocker check runs last, so adapter enabling and disk logging still happen when it
        /// throws.
        /// </summary>
        void ISystemUpdateAdapter.PreInstallation(ServerUpdateState state)
        {
            // enable Intel NICs
            _enableIntelNics(state);
            // log physical disk
            _logPhysicalDisk(state.PsSession);
            // check and suspend bitlocker
            _checkAndSuspendBitLocker(state);
        }

        private void _checkAndSuspendBitLocker(ServerUpdateState state)
        {
            if (state == null)
            {
                return;
            }
            bool isSuspendAllowed = this.isPermitSuspendBitLocker;
            string machName = state.RequestData.osHost.hostname;
            _logger.Info(string.Format("Start to Check and Suspend the BitLocker on Host {0} of CAU......", machName));
            try
            {
                // The checks run in order: BitLocker is installed, suspension is needed for the OS
                // volume, suspension is permitted, then the suspend itself. The first two can end
                // quietly, while the last two throw.
                PowerShellRemote psr = state.PsSession;
                if (!PowerShellHelper.IsInstallBitLocker(psr))
                {
                    _logger.Info(string.Format("No BitLocker install on Host {0} of CAU, skip it.", machName));
                    return;
                }
                if (!PowerShellHelper.IsSuspendBitLockerNeeded(psr, "OperatingSystem"))
                {
                    _logger.Info(string.Format("No need to suspend BitLocker on Host {0} of CAU, skip it.", machName));
                    return;
                }
                if (!isSuspendAllowed)
                {
                    string msg = string.Format("The user is not authorized to suspend BitLocker on Host {0}, please suspend BitLocker of the OperatingSystem volume for server manually.", machName);
                    _logger.Error(msg);
                    throw new Exception(msg);
                }
                _logger.Debug(string.Format("Suspending BitLocker on Host {0} of CAU......", machName));
                if (PowerShellHelper.SuspendBitlocker(psr))
                {
                    this.isResumeBitlockerNeeded = true;
                    return;
                }
                else 
                {
                    throw new Exception(string.Format("Failed to suspend BitLocker on Host {0} of CAU.", machName));
                }
            }
            catch (Exception e)
            {
                // Every failure, including the permission error above, is logged with its stack
                // trace and rethrown as a new exception whose message adds the host prefix.
                string err = string.Format("Failed to CheckAndSuspendBitLocker on Host {0} of CAU: {1}", machName, e.Message);
                string errLog = string.Format("Failed to CheckAndSuspendBitLocker on Host {0} of CAU: {1}, {2}",
                   machName, e.Message, e.StackTrace);
                _logger.Error(errLog);
                throw new Exception(err);
            }
        }

        private void _resumeBitLocker(ServerUpdateState state)
        {
            if (state == null)
            {
                return;
            }
            if (!isResumeBitlockerNeeded)
            {
                return;
            }
            string machName = state.RequestData.osHost.hostname;
            _logger.Info(string.Format("Resuming the BitLocker on Host {0} of CAU......", machName));
            try
            {
                // A false result is turned into an exception so it shares the logging and rethrow
                // path below.
                if (PowerShellHelper.ResumeBitLocker(state.PsSession))
                {
                    return;
                }
                else
                {
                    throw new Exception(string.Format("Failed to resume BitLocker on Host {0} of CAU.", machName));
                }
            }
            catch (Exception e)
            {
                string err = string.Format("Failed to resume BitLocker on Host: {0} of CAU. {1}", machName, e.Message);
                string errLog = string.Format("Failed to resume BitLocker on Host {0} of CAU: {1}, {2}",
                   machName, e.Message, e.StackTrace);
                _logger.Error(errLog);
                throw new Exception(err);
            }
        }

        private void _enableIntelNics(ServerUpdateState state)
        {
            // Clearing first means adapters recorded by an earlier call on this instance are not
            // disabled again after this install.
            intelNics.Clear();
            // Adapters are touched only when some entry in UpdatesInstalled has a FixId starting
            // with the prefix checked here. Otherwise nics stays null and the method returns.
            bool hasI40E = state.UpdatesInstalled.Any(x => x.FixId.StartsWith("intc-lnvgy_fw_nic", StringComparison.OrdinalIgnoreCase));
            // Only adapters whose description contains "Intel" and whose status is Not Present or
            // Disabled are selected, all matched case-insensitively.
            var nics = hasI40E ? state.PsSession.GetNetAdapters().Where(
                x => x.InterfaceDescription.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    ("Not Present".Equals(x.Status, StringComparison.OrdinalIgnoreCase) ||
                    "Disabled".Equals(x.Status, StringComparison.OrdinalIgnoreCase))
                ).ToArray() : null;
            if (nics == null || nics.Length == 0)
            {
                return;
            }
            foreach (var nic in nics)
            {
                // A failure on one adapter is logged and the loop moves on. Only adapters that
                // were enabled are recorded, so PostInstallation never disables one this instance
                // did not enable.
                try
                {
                        state.PsSession.EnableNetAdapter(nic.Name);
                        _logger.Info(string.Format("The nic was enabled: {0}", nic.Name));
                        if (!intelNics.Contains(nic))
                        {
                            intelNics.Add(nic);
                        }
                }
                catch (Exception ex)
                {
                        _logger.Error(string.Format("Failed to enable nic: {0}, {1}. {2}", nic.Name, ex.Message, ex.StackTrace));
                }
            }
        }

        private void _disableIntelNics(PowerShellRemote psr)
        {
            // Walks the adapters recorded by _enableIntelNics; a failure on one is logged so the
            // rest are still disabled.
            foreach (var nic in intelNics)
            {
                try
                {
                    psr.DisableNetAdapter(nic.Name);
                    _logger.Info(string.Format("The nic was re-disalbed: {0}", nic.Name));
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Failed to disalbe the nic: {0}, {1}. {2}", nic.Name, ex.Message, ex.StackTrace));
                }
            }
        }

        private void _logPhysicalDisk(PowerShellRemote psr)
        {
            // Disk status is only logged, so errors are caught and never stop the calling pre- or
            // post-installation step.
            try
            {
                psr.exec("Get-PhysicalDisk | Out-Default", false);
                _logger.Info(string.Format("Physical disk status:\n{0}", psr.Output));
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Failed to get physical disk status, {0}. {1}", e.Message, e.StackTrace));
            }
        }
        /// <summary>
        /// A host counts as on when a ping from the local machine succeeds and a remote session to
        /// it can be created with the stored credential. A failed ping or a session error returns
        /// false at once, so the caller has to poll. The local shell is disposed in the outer
        /// finally block, and each remote session is disposed right after its check.
        /// </summary>
        public bool TestComputerPowerOn(ServerUpdateState state)
        {
            Honolulu.Common.PowerShell ps = new PowerShellLocal();
            DateTime st = DateTime.UtcNow;
            try
            {
                // first test ping
                // ping timeout is 0, do not retry. it will test immediately
                while (PowerShellHelper.ping(ps, state.RequestData.osHost.hostname, 0))
                {
                    PowerShellRemote psr = null;
                    try
                    {
                        // establish real access connection
                        psr = new Evritra.Server.Honolulu.Common.PowerShellRemote(state.RequestData.osHost.hostname, _credential);
                        if (DateTime.UtcNow.Subtract(st).TotalSeconds > 0)
                        {
                            return true;
                        }
                        System.Threading.Thread.Sleep(10 * 1000); // 10 s
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    finally
                    {
                        if (psr != null)
                        {
                            psr.Dispose();
                        }
                    }
                }
                return false;
            } 
            finally
            {
                ps.Dispose();
            }
        }

        public bool TestComputerPowerOff(ServerUpdateState state)
        {
            return PowerShellHelper.isComputerPoweredOff(state.RequestData.osHost.hostname);
        }

        public UpdatePackage[] GetUpdatePackagesByFixIDs(string[] ids)
        {
            // Wraps each fix id in a package that reports no files, and a null array throws from
            // Select.
            return ids.Select(m => new CauUpdatePackage(m)).ToArray();
        }
    }


    /// <summary>
    /// A package that carries only a FixId; UpdateFilesFound returns a new empty array on each
    /// read.
    /// </summary>
    class CauUpdatePackage : UpdatePackage
    {
        internal CauUpdatePackage(string id)
        {
            this.FixId = id;
        }
        public override UpdatePackage.UpdateFile[] UpdateFilesFound
        {
            get
            {
                return new UpdateFile[] { };
            }
        }
    }

}
