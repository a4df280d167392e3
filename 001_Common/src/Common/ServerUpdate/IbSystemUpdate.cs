/*
 * Turns per-server inventory JSON into cached lists of installed firmware and driver entries, and
 * runs firmware or driver installation on a group of hosts through a polled state machine.
 * RefreshInstalledFirmwareDriverCache is static and stands alone: it builds one
 * InstalledSystemUpdate list per server UUID, stores it with InstalledSystemUpdate.SetCache and
 * returns the same lists. The two public Install wrappers wrap request data in ServerUpdateState
 * objects and pass them to InstallSystemUpdates. That method moves each server from Pending
 * through Running, restart waits, an optional staged-result check and Finalizing to Done, writing
 * progress into a shared RollingJobStat and the Job.
 */
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Repository;
using Evritra.Server.Honolulu.Common.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Evritra.Server.Honolulu.Common.SystemUpdate;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Threading;
using System.Linq;
using static Evritra.Server.Honolulu.Common.Repository.UpdatePackage;

namespace Evritra.Server.Honolulu.Common.ServerUpdate
{

    /// <summary>
    /// Holds only the adapter and logger. The per-server progress of an installation lives in the
    /// ServerUpdateState objects, the RollingJobStat and two local dictionaries, so nothing from
    /// one install call stays on the instance afterwards.
    /// </summary>
    [Serializable]
    public class IbSystemUpdate
    {
        /// <summary>
        /// Performs the remote steps: sessions, module setup, pre- and post-installation hooks,
        /// power checks and fix-ID lookups. It is set once in the constructor and never replaced.
        /// </summary>
        ISystemUpdateAdapter _systemUpdateAdapter;
        /// <summary>
        /// Shared by every step of InstallSystemUpdates; when no logger is passed in, this is the
        /// plugin-wide singleton logger.
        /// </summary>
        ILogger _logger;

        /// <summary>
        /// A null logger falls back to the LoggerWacPlugin singleton. The adapter is stored as
        /// given with no null check, and the Pending, Running, restart and Finalizing steps all
        /// call it.
        /// </summary>
        public IbSystemUpdate(ISystemUpdateAdapter systemUpdateAdapter, ILogger logger = null)
        {
            _systemUpdateAdapter = systemUpdateAdapter;
            if (logger == null)
            {
                _logger = LoggerWacPlugin.GetSingleton().Logger;
            }
            else
            {
                _logger = logger;
            }
        }

        /// <summary>
        /// takes inventory array from BMC check API.
        /// Transforms JSON and adds it to the installed update cache.
        /// </summary>
        /// <param name="jInventoryArr"></param>
        public static Dictionary<string, List<InstalledSystemUpdate>> RefreshInstalledFirmwareDriverCache(JArray jInventoryArr)
        {
            // Maps each non-empty inventory UUID to its entry list, with firmware entries first
            // and then driver entries. Dictionary.Add throws if the same UUID appears twice in the
            // array. An element with an empty UUID is skipped and never reaches the cache.
            Dictionary<string, List<InstalledSystemUpdate>> uuid2Updates = new Dictionary<string, List<InstalledSystemUpdate>>();
            foreach (JObject jInventory in jInventoryArr)
            {
                string uuid = jInventory["uuid"].ToString();
                if (String.IsNullOrEmpty(uuid)) continue;
                string mt = jInventory["mt"].ToString();
                string strOS = jInventory["os"].ToString();
                // A missing or non-object firmwareInventory or driverInventory becomes null
                // through the as cast, and that whole section is skipped. A server can therefore
                // end up with only firmware, only drivers or an empty list.
                JObject jFirmware = jInventory["firmwareInventory"] as JObject;
                JObject jDriver = jInventory["driverInventory"] as JObject;
                // The raw OS string is normalized by ParseOsType. Both values go to SetCache, and
                // the normalized one is attached to every driver file added below.
                string os = UpdatePackage.OperatingSystemOptions.ParseOsType(strOS);
                List<InstalledSystemUpdate> ibUpdates = new List<InstalledSystemUpdate>();

                if (null != jFirmware)
                {
                    List<InstalledSystemUpdate> updateFirmwareAry = new List<InstalledSystemUpdate>();
                    JArray jUpdateInventory = jFirmware["firmware"] as JArray;
                    JArray jPciDevice = jFirmware["pciDevices"] as JArray;
                    // PCI devices are de-duplicated with the JPciCompare equality comparer before
                    // any entry is built. Distinct keeps the first occurrence, so duplicate device
                    // records yield a single InstalledSystemUpdate.
                    jPciDevice = new JArray(jPciDevice.Distinct(new JPciCompare()).ToArray());

                    foreach (JObject item in jUpdateInventory)
                    {
                        string category = null;
                        string componentName = null;
                        string softwareID = null;

                        // Primary and backup type strings of the same firmware share one category
                        // and software ID and differ only in the component name suffix, so both
                        // copies match the same package ID. One type string, matched ignoring
                        // case, takes its component name and software ID from the item's own name
                        // and softwareID. Any other type string is used as category, component and
                        // software ID alike.
                        var componentType = item["type"].ToString();
                        if ("IMM2".Equals(componentType))
                        {
                            category = "IMM2";
                            componentName = "IMM2 (Primary)";
                            softwareID = "IMM2";
                        }
                        else if ("IMM2-Backup".Equals(componentType))
                        {
                            category = "IMM2";
                            componentName = "IMM2 (Backup)";
                            softwareID = "IMM2";
                        }
                        else if ("XCC".Equals(componentType))
                        {
                            category = "XCC";
                            componentName = "XCC (Primary)";
                            softwareID = "XCC";
                        }
                        else if ("XCC-Backup".Equals(componentType))
                        {
                            category = "XCC";
                            componentName = "XCC (Backup)";
                            softwareID = "XCC";
                        }
                        else if ("UEFI".Equals(componentType))
                        {
                            category = "UEFI";
                            componentName = "UEFI (Primary)";
                            softwareID = "UEFI";
                        }
                        else if ("UEFI-Backup".Equals(componentType))
                        {
                            category = "UEFI";
                            componentName = "UEFI (Backup)";
                            softwareID = "UEFI";
                        }
                        else if ("PSoC".Equals(componentType, System.StringComparison.OrdinalIgnoreCase))
                        {
                            category = "PSoC";
                            componentName = item["name"].ToString();
                            softwareID = item["softwareID"].ToString();
                        }
                        else
                        {
                            category = componentType;
                            componentName = componentType;
                            softwareID = componentType;
                        }

                        // Every entry from the firmware list is typed NosFirmware, and its version
                        // and build are copied as strings.
                        var ibUpdate = new InstalledSystemUpdate()
                        {
                            Component = componentName,
                            Type = TypeOptions.NosFirmware,
                            Category = category,
                            Version = item["version"].ToString(),
                            Build = item["build"].ToString(),
                            softwareID = softwareID,
                        };
                        // One software ID value is rewritten to another after the object is built
                        // but before addDriverFile. The driver file below is therefore registered
                        // under the rewritten ID.
                        if (ibUpdate.softwareID.Equals("LXPM"))
                        {
                            ibUpdate.softwareID = "TDM";
                        }
                        ibUpdate.setDateTime(item["date"].ToString());
                        // Classification is the first comma-separated item when the property
                        // exists. Example: "5,7" gives "5", int.Parse gives 5 and
                        // ClassificationOptions.parse(5) is stored. If the property is absent the
                        // string is empty, int.Parse throws, and the catch stores the empty
                        // string. Non-numeric text, or a code that parse rejects, is likewise kept
                        // as raw text.
                        string strClassification = item.Property("classification") != null ? item["classification"].ToString().Split(',')[0] : string.Empty;
                        try
                        {
                            ibUpdate.classification = ClassificationOptions.parse(int.Parse(strClassification));
                        }
                        catch (Exception ex)
                        {
                            ibUpdate.classification = strClassification;
                        }
                        // Each firmware entry registers exactly one driver file, keyed by its own
                        // software ID, version, classification and normalized OS.
                        ibUpdate.addDriverFile(ibUpdate.softwareID, ibUpdate.Version, ibUpdate.classification, os);
                        updateFirmwareAry.Add(ibUpdate);
                    }

                    foreach (JObject device in jPciDevice)
                    {
                        var firmwares = device["firmware"] as JArray;
                        // Only devices that have at least one firmware record and a non-empty name
                        // become entries. Other devices are dropped without a log message.
                        if (firmwares.Count > 0 && null != device.Property("name") && !String.IsNullOrEmpty(device["name"].ToString()))
                        {
                            // The first firmware record supplies version, build, software ID, date
                            // and classification. Category falls back to NosFirmware when the
                            // device has no type property.
                            var ibUpdate = new InstalledSystemUpdate()
                            {
                                Component = device["name"].ToString(),
                                Type = TypeOptions.NosFirmware,
                                Category = null != device["type"] ? device["type"].ToString() : TypeOptions.NosFirmware,
                                Version = firmwares[0]["version"].ToString(),
                                Build = firmwares[0]["build"].ToString(),
                                softwareID = firmwares[0]["softwareID"].ToString(),
                            };
                            ibUpdate.setDateTime(firmwares[0]["date"].ToString());
                            string strClassification = (firmwares[0] as JObject).Property("classification") != null ? firmwares[0]["classification"].ToString().Split(',')[0] : string.Empty;
                            try
                            {
                                ibUpdate.classification = ClassificationOptions.parse(int.Parse(strClassification));
                            }
                            catch (Exception ex)
                            {
                                ibUpdate.classification = strClassification;
                            }

                            // Unlike the header fields, every firmware record of the device is
                            // added as a driver file. Each carries its own first classification
                            // item as raw text, not converted through ClassificationOptions, or
                            // null when the property is absent.
                            foreach (JObject singleFirmware in firmwares)
                            {
                                ibUpdate.addDriverFile(singleFirmware["softwareID"].ToString(), singleFirmware["version"].ToString(),
                                    (singleFirmware.Property("classification") != null)?singleFirmware["classification"].ToString().Split(',')[0]:null, os);
                            }

                            updateFirmwareAry.Add(ibUpdate);
                        }
                    }
                    ibUpdates.AddRange(updateFirmwareAry);
                }

                if (null != jDriver)
                {
                    var list = new List<InstalledSystemUpdate>();
                    // Inf-based drivers and device drivers are merged into one list, inf entries
                    // first, and are then handled identically.
                    JArray jUpdateInventory = jDriver["infDriverList"] as JArray;
                    JArray jPciDevice = jDriver["deviceDriverList"] as JArray;

                    List<JObject> deviceArr = new List<JObject>();
                    foreach (JObject obj in jUpdateInventory)
                    {
                        deviceArr.Add(obj);
                    }
                    foreach (JObject obj in jPciDevice)
                    {
                        deviceArr.Add(obj);
                    }


                    foreach (var device in deviceArr)
                    {
                        // Entries without a non-empty component are skipped entirely.
                        if (null != device.Property("component") && !String.IsNullOrEmpty(device["component"].ToString()))
                        {
                            // An empty or missing deviceID leaves hardwareID null. That in turn
                            // decides whether the placeholder driver file below is added.
                            string deviceId  = device.getStringValue("deviceID");

                            var drivers = device["softwareIDs"] as JArray;
                            // Version and software ID come from the first softwareIDs entry, or
                            // are empty when that array is empty. Build is always empty for
                            // drivers.
                            var ibUpdate = new InstalledSystemUpdate()
                            {
                                Component = device["component"].ToString(),
                                hardwareID = string.IsNullOrEmpty(deviceId) ? null: new HardwareID(deviceId),
                                Type = TypeOptions.Driver,
                                Category = TypeOptions.Driver,
                                Version = drivers.Count > 0 ? drivers[0]["version"].ToString() : string.Empty,
                                Build = String.Empty,
                                softwareID = drivers.Count > 0 ? drivers[0]["file"].ToString() : string.Empty,
                            };
                            try
                            {
                                // Every driver entry gets the same fixed classification code, and
                                // None is used if parse throws.
                                ibUpdate.classification = ClassificationOptions.parse(22);
                            }
                            catch (Exception ex)
                            {
                                ibUpdate.classification =  ClassificationOptions.None;
                            }
                            // Driver files are de-duplicated by file name within one device,
                            // keeping the version from the first listing. Example: a.sys 1.0,
                            // a.sys 2.0 and b.sys 1.0 register only a.sys 1.0 and b.sys 1.0.
                            HashSet<string> setSoftwareId = new HashSet<string>();
                            foreach (JObject softWare in drivers)
                            {
                                if (setSoftwareId.Add(softWare["file"].ToString()))
                                {
                                    ibUpdate.addDriverFile(softWare["file"].ToString(), softWare["version"].ToString(), ibUpdate.classification, os, ibUpdate.hardwareID);
                                }
                            }

                            // A device with a hardware ID but no driver files still gets one
                            // driver file with an empty name and version. This records its
                            // hardware ID with the entry's classification and OS.
                            if (drivers.Count == 0 && ibUpdate.hardwareID != null)
                            {
                                ibUpdate.addDriverFile("", "", ibUpdate.classification, os, ibUpdate.hardwareID);
                            }
                            list.Add(ibUpdate);
                        }
                    }

                    ibUpdates.AddRange(list);
                }

                // The cache receives a new array built from the list, while the returned
                // dictionary holds the list itself.
                InstalledSystemUpdate.SetCache(uuid, ibUpdates.ToArray(), mt, os, strOS);
                uuid2Updates.Add(uuid, ibUpdates);
            }

            return uuid2Updates;
        }


        private RollingJobStat _installSystemUpdates(SystemUpdateRequestData[] servers, Job job, RollingJobStat status = null, int progressBase = 0, int progressRatio = 100, int simulateInSeconds = 0, UpdateType type = UpdateType.Firmware)
        {
            if (null == status)
            {
                // A new RollingJobStat is built from every request's server UUID only when the
                // caller supplied none. A supplied status is reused and keeps accumulating states.
                status = new RollingJobStat(servers.Select(x => x.serverUuid).ToArray(), job);
            }

            // Each request gets a fresh ServerUpdateState. InstallSystemUpdates is then called
            // with allowRestart left at its default of true.
            ServerUpdateState[] serverUpdateSt = servers.Select(x => new ServerUpdateState(x)).ToArray();
            return InstallSystemUpdates( serverUpdateSt, job, status: status, progressBase: progressBase, progressRatio: progressRatio, simulateInSeconds: simulateInSeconds, type: type);
        }

        public RollingJobStat InstallSystemUpdates(ServerUpdateState[] serverUpdateSt, Job job, RollingJobStat status, int progressBase = 0, int progressRatio = 100, int simulateInSeconds = 0, UpdateType type = UpdateType.All, bool allowRestart = true)
        {
            // Driver runs report under the driver install task. Every other type, All included,
            // reports under the firmware install task. This name is the parent of every task state
            // set below.
            var serverTaskName = type == UpdateType.driver ?
                            RollingJobStat.ServerPredefinedTask_InstallDrivers : RollingJobStat.ServerPredefinedTask_InstallFirmwares;

            // Both maps are keyed by hostname ignoring case. dicUefiFixTaskId holds the pending
            // UEFI fix task ID, empty when none. dicTaskIdPkgs holds the staged task ID with its
            // packages, null when none. Add throws when two requests share a hostname, so
            // hostnames must be distinct ignoring case.
            Dictionary<string, string> dicUefiFixTaskId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, Tuple<string, UpdatePackage[]>> dicTaskIdPkgs = new Dictionary<string, Tuple<string, UpdatePackage[]>>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in serverUpdateSt)
            {
                dicUefiFixTaskId.Add(item.RequestData.osHost.hostname, string.Empty);
                dicTaskIdPkgs.Add(item.RequestData.osHost.hostname, null);
            }

            // Execute updates on each server
            while (!serverUpdateSt.All(x => x.Status == UpdateStatus.Done))
            {
                // Each pass runs one step of the state machine for every server in order, then
                // sleeps. The loop ends only when every server's status is Done.
                foreach (var server in serverUpdateSt)
                {
                    _logger.Debug("InstallSystemUpdates looping Status:{0} StatusNext:{1}", server.Status, server.StatusNext);

                    // result stays null unless the Running or StageRestarted branch fills it. It
                    // is handed to UpdateTaskStatus after the switch.
                    PsmUpdateTask[] result = null;
                    switch (server.Status)
                    {
                        case UpdateStatus.Pending:
                            {
                                _logger.Debug("Loop start Pending");
                                // All six predefined subtasks are registered as Pending before any
                                // work starts, so the job view lists them even when an early step
                                // fails.
                                status.SetState(JobState.Pending, null, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.CreatePSSession);
                                status.SetState(JobState.Pending, null, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.CopyFile);
                                status.SetState(JobState.Pending, null, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Scan);
                                status.SetState(JobState.Pending, null, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Query);
                                status.SetState(JobState.Pending, null, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Compare);
                                status.SetState(JobState.Pending, null, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Flash);

                                try
                                {
                                    _logger.Info(string.Format("Create PowerShell session to {0}.", server.RequestData.osHost.hostname));
                                    status.SetState(JobState.Running, null, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.CreatePSSession);
                                    // The session is stored on the server and used by every later
                                    // step until a restart drops it.
                                    server.PsSession = _systemUpdateAdapter.GetPSSession(server);
                                    server.PsSession.SetAutoReconnect(null);
                                    status.SetState(JobState.Complete, null, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.CreatePSSession);
                                }
                                catch (Exception e)
                                {
                                    var errorMsg = string.Format("Failed to create PowerShell session to {0} for {2} update. {1}", server.RequestData.osHost.hostname, e.Message, type.ToString());
                                    _logger.Error(string.Format("{0}\n{1}", errorMsg, e.StackTrace));
                                    status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.CreatePSSession);
                                    // After a session failure, the remaining unfinished subtasks
                                    // are marked Stopped. The server then goes straight to Done,
                                    // skipping PreInstallation and PostInstallation.
                                    status.SetNonFinishedState(JobState.Stopped, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.CreatePSSession);
                                    goto done;
                                }

                                try
                                {
                                    status.SetState(JobState.Running, null, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.CopyFile);
                                    _systemUpdateAdapter.InitIBModule(server, server.PsSession, type);
                                    status.SetState(JobState.Complete, null, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.CopyFile);
                                }
                                catch (Exception e)
                                {
                                    var errorMsg = string.Format("Failed to copy files to {0}. {1}", server.RequestData.osHost.hostname, e.Message);
                                    status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.CopyFile);
                                    _logger.Error(string.Format("{0}\n{1}", errorMsg, e.StackTrace));
                                    // A copy failure also ends the server at Done without
                                    // PostInstallation. Unlike the session case, the other
                                    // subtasks are not marked Stopped.
                                    goto done;
                                }

                                try
                                {
                                    _systemUpdateAdapter.PreInstallation(server);
                                }
                                catch (Exception e)
                                {
                                    var errorMsg = string.Format("Failed to execute PreInstallation on Host {0}. {1}", server.RequestData.osHost.hostname, e.Message);
                                    status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, "Execute PreInstallation");
                                    _logger.Error(string.Format("{0}\n{1}", errorMsg, e.StackTrace));
                                    // PreInstallation errors are rethrown. This leaves
                                    // InstallSystemUpdates entirely and stops work on every
                                    // server, not just this one.
                                    throw;
                                }

                                try
                                {
                                    _logger.Info(string.Format("start to run RunIbInstallSystemUpdate jobId:{0} simulate:{1} type:{2}", job.JobId, simulateInSeconds, type));
                                    // Starts the remote installation. Its progress is read back in
                                    // the Running state through the server's background job.
                                    server.RunIbInstallSystemUpdate(job: job, simulateInSeconds: simulateInSeconds, type: type);
                                }
                                catch (Exception e)
                                {
                                    var errorMsg = string.Format("Failed to run OneCLI on server {0}. {1}", server.RequestData.osHost.hostname, e.Message);
                                    status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Scan);
                                    status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Query);
                                    status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Compare);
                                    status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Flash);
                                    _logger.Error(string.Format("{0}\n{1}", errorMsg, e.StackTrace));
                                    // If the launch fails, the four installation subtasks are
                                    // marked Failed and the server goes to Finalizing, so
                                    // PostInstallation still runs. goto next also skips
                                    // UpdateTaskStatus for this pass.
                                    server.Status = UpdateStatus.Finalizing;
                                    goto next;
                                }
                                // On success the server moves to Running with its percentage at
                                // the preparation share; the Running branch then adds the
                                // installation share.
                                server.Status = UpdateStatus.Running;
                                server.Percentage = ServerUpdateState.PreparationPercentage;
                                _logger.Debug("Loop end Pending");
                            }
                            break;
                        case UpdateStatus.Running:
                            {
                                _logger.Debug("Loop start Running");
                                try
                                {
                                    _logger.Debug("Checking system update running status.");
                                    // Reads output of the server's background job by name. A null
                                    // collection is treated the same as no task records.
                                    Collection<PSObject> psObjs = server.PsSession.exec(string.Format("Get-Job -Name \"{0}\" | Receive-Job", server.OneCliJobID), false);

                                    result = psObjs == null ? null : PsmUpdateTask.FromPSObject(psObjs);
                                    if (result != null && result.Length > 0)
                                    {
                                        _logger.Debug("Running tasks:");
                                        if (LoggerWacPlugin.GetSingleton().Logger.LogLevel == LogLevel.Debug)
                                        {
                                            foreach (var item in result)
                                            {
                                                _logger.Debug(item.ToJSON().ToString(Formatting.Indented));
                                            }
                                        }
                                        
                                        // ReorganizeUpdateTask groups the records, and
                                        // CombineUpdateTask merges each group into one task under
                                        // its key. result then holds one task per group.
                                        Dictionary<string, List<PsmUpdateTask>> groupTask = PsmUpdateTask.ReorganizeUpdateTask(result, null, _logger);
                                        result = groupTask
                                            .Select(x => PsmUpdateTask.CombineUpdateTask(x.Value.ToArray(), x.Key))
                                            .ToArray();

                                        // Names of succeeded non-predefined tasks are used as fix
                                        // IDs and resolved to packages through the adapter. An
                                        // install is logged only when UpdateInstalled_Add returns
                                        // true.
                                        var fixids = result.Where(t => !t.IsPredefinedTask() && JobState.isSucceeded(t.State.ToString()))
                                            .Select(t => t.Name).ToArray();

                                        var components = _systemUpdateAdapter.GetUpdatePackagesByFixIDs(fixids);

                                        foreach (var pkgInstalled in components)
                                        {
                                            if (server.UpdateInstalled_Add(pkgInstalled))
                                            {
                                                _logger.Info(string.Format("Update {0} was installed successfully on server {1}.", pkgInstalled.FixId, server.RequestData.osHost.hostname));
                                            }
                                        }

                                        // RebootRequired is OR-ed with its previous value. Once
                                        // any succeeded non-predefined task asks for a reboot, the
                                        // flag stays true on later polls.
                                        server.RebootRequired = server.RebootRequired || result.Any(t =>
                                        {
                                            if (t.IsPredefinedTask())
                                                return false;
                                            if (JobState.isSucceeded(t.State.ToString()))
                                                return t.RebootRequired;
                                            return false;
                                        });
                                        _logger.Debug("reboot required: " + server.RebootRequired.ToString());
                                        // 更新当前进度
                                        foreach (var r in result)
                                        {
                                            // The overall task is left out of the per-task mirror.
                                            // It is read separately below to choose the next
                                            // state.
                                            if (!r.IsOverallTask()) status.SetState(r.State.ToString(), r.Message, server.ServerUUID, serverTaskName, r.Name);
                                        }

                                        PsmUpdateTask overallTask = PsmUpdateTask.GetOverallTask(result);
                                        _logger.Debug("overall task status: " + (overallTask == null ? "N/A" : overallTask.State.ToString()));
                                        // When restarts are not allowed, a PendingRestart or
                                        // Staged overall state ends installation here. The server
                                        // goes to Finalizing without rebooting.
                                        if (overallTask != null && allowRestart == false && (overallTask.State == PsmUpdateTask.UpdateInstallationState.PendingRestart || overallTask.State == PsmUpdateTask.UpdateInstallationState.Staged))
                                        {
                                            _logger.Info("Pending restart. Exiting the installation process.");
                                            server.Status = UpdateStatus.Finalizing;
                                            goto L1;
                                        }
                                        // On PendingRestart the server is restarted with
                                        // StatusNext set to Running, so the installation is
                                        // launched again once the host is back.
                                        if (overallTask != null && overallTask.State == PsmUpdateTask.UpdateInstallationState.PendingRestart)
                                        {
                                            _logger.Debug(string.Format("{0} on server {1} is at PendingRestart state. Task result:\n{2}", serverTaskName, server.RequestData.osHost.hostname, string.Join("\n",result.Select(x=>x.ToJSON().ToString(Formatting.Indented)).ToArray())));
                                            try
                                            {
                                                // Auto-reconnect is reset before the restart, and
                                                // the session reference is cleared afterwards
                                                // because the host goes down. A new session is
                                                // created after power-on. goto L1 skips the
                                                // remaining checks for this poll.
                                                server.PsSession.ResetAutoReconnect();
                                                server.RestartComputer(serverSysUpdateSt: status.Find(server.ServerUUID, serverTaskName));
                                                status.SetState(JobState.Running, null, server.ServerUUID, serverTaskName, server.RestartTitle);
                                                _logger.Debug(string.Format("Disposing Session {0}", server.RequestData.osHost.hostname));
                                                
                                                server.PsSession = null;
                                                _logger.Debug(string.Format("Disposed Session {0}", server.RequestData.osHost.hostname));
                                                server.Status = UpdateStatus.RestartCommandIssued;
                                                server.StatusNext = UpdateStatus.Running;
                                                goto L1;
                                            }
                                            catch (Exception e)
                                            {
                                                var errorMsg = string.Format("Failed to restart server {0}. {1}", server.RequestData.osHost.hostname, e.Message);
                                                _logger.Error(string.Format("{0}\n{1}", errorMsg, e.StackTrace));
                                                status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, server.RestartTitle);
                                                // A failed restart here is rethrown to the outer
                                                // catch. That catch marks the four installation
                                                // subtasks Failed and sends the server to
                                                // Finalizing.
                                                throw;
                                            }
                                        }

                                        // On Staged the outcome is not known until after the
                                        // reboot. It is read later in StageRestarted using the
                                        // task ID stored here.
                                        if (overallTask != null && overallTask.State == PsmUpdateTask.UpdateInstallationState.Staged)
                                        {
                                            _logger.Debug(string.Format("{0} on server {1} is at Staged state. Task result:\n{2}", serverTaskName, server.RequestData.osHost.hostname, string.Join("\n", result.Select(x => x.ToJSON().ToString(Formatting.Indented)).ToArray())));
                                            var flashTask = PsmUpdateTask.GetFlashTask(result);
                                            // The flash task must itself be Staged. Any mismatch
                                            // is thrown to the outer catch, and the server
                                            // finalizes as failed.
                                            if (flashTask == null || flashTask.State != PsmUpdateTask.UpdateInstallationState.Staged)
                                            {
                                                var errorMsg = "Invalid state of Flash task, it should be Staged";
                                                _logger.Error(errorMsg); status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Flash);
                                                throw new Exception(errorMsg);
                                            }

                                            string taskID = string.Empty;
                                            try
                                            {
                                                // The task ID comes from the first element of the
                                                // flash task's AdditionalData JSON array. A parse
                                                // error is only logged, and the resulting empty ID
                                                // then fails the check below.
                                                JArray jarr = JsonUtil.loadJArray(flashTask.AdditionalData);
                                                if (jarr != null && jarr.Count > 0)
                                                {
                                                    taskID = JsonUtil.getStringValue(jarr[0], PsmUpdateTask.TASK_ID);
                                                }
                                            }
                                            catch (Exception e) 
                                            {
                                                _logger.Warn(string.Format("Exception when parse {0}, {1}", flashTask.AdditionalData, e.Message));
                                            }

                                            if (string.IsNullOrEmpty(taskID))
                                            {
                                                var errorMsg = string.Format("Failed to get task id from Flash task, additionalData: {0}", flashTask.AdditionalData);
                                                _logger.Error(errorMsg); status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Flash);
                                                throw new Exception(errorMsg);
                                            }
                                            // The task ID is saved together with packages for
                                            // every grouped fix ID, looked up through
                                            // UpdatesRepository rather than the adapter.
                                            // StageRestarted reads both back after the reboot.
                                            dicTaskIdPkgs[server.RequestData.osHost.hostname] = Tuple.Create(taskID, UpdatesRepository.GetUpdatePackagesByFixIDs(groupTask.Keys.ToArray()));

                                            _logger.Info(string.Format("Overall task is at Staged state; restart server {0}", server.RequestData.osHost.hostname));
                                            try
                                            {
                                                server.PsSession.ResetAutoReconnect();
                                                server.RestartComputer(serverSysUpdateSt: status.Find(server.ServerUUID, serverTaskName));
                                                status.SetState(JobState.Running, null, server.ServerUUID, serverTaskName, server.RestartTitle);
                                                _logger.Debug(string.Format("Disposing Session {0}", server.RequestData.osHost.hostname));

                                                server.PsSession = null;
                                                _logger.Debug(string.Format("Disposed Session {0}", server.RequestData.osHost.hostname));
                                                server.Status = UpdateStatus.RestartCommandIssued;
                                                // StatusNext StageRestarted routes the server to the
                                                // staged-result check after power-on. It also raises
                                                // the power-on wait to 7200 seconds.
                                                server.StatusNext = UpdateStatus.StageRestarted;
                                                goto L1;
                                            }
                                            catch (Exception e)
                                            {
                                                var errorMsg = string.Format("Failed to restart server {0}. {1}", server.RequestData.osHost.hostname, e.Message);
                                                _logger.Error(string.Format("{0}\n{1}", errorMsg, e.StackTrace));
                                                status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, server.RestartTitle);
                                                throw;
                                            }
                                        }

                                        // 判断是否需要重启
                                        var serverTask = status.Find(server.ServerUUID, serverTaskName);
                                        // Completion is taken as the server task having one fewer
                                        // predefined child than CountPredefinedTask, with every
                                        // child finished. Otherwise the server stays Running and
                                        // is polled again next pass.
                                        if (serverTask != null && serverTask.Children.Count(x => PsmUpdateTask.IsPredefinedTask(x.Title)) == PsmUpdateTask.CountPredefinedTask() - 1
                                            && serverTask.Children.All(x => JobState.isFinished(x.State)))
                                        {
                                            _logger.Debug(string.Format("{0} on server {1} is completed. Task result:\n{2}", serverTaskName, server.RequestData.osHost.hostname, string.Join("\n", result.Select(x => x.ToJSON().ToString(Formatting.Indented)).ToArray())));
                                            //added for uefi version upgrade

                                            var uefiPkg = components.FirstOrDefault(x =>
                                            {
                                                return "UEFI".Equals(x.Component, StringComparison.OrdinalIgnoreCase)
                                                   || "UEFI".Equals(x.Category, StringComparison.OrdinalIgnoreCase);
                                            });

                                            if (null != uefiPkg && !String.IsNullOrEmpty(uefiPkg.SoftwareElementID)
                                                && "AFE1".Equals(uefiPkg.SoftwareElementID, System.StringComparison.OrdinalIgnoreCase))
                                            {
                                                PsmUpdateTask compareTask = PsmUpdateTask.GetCompareTask(result);
                                                if (null != compareTask)
                                                {
                                                    JArray arrCompare = JsonUtil.loadJArray(compareTask.AdditionalData);
                                                    // The compare task's AdditionalData is searched for
                                                    // the first element whose Name is exactly UEFI.
                                                    // Without a compare task or a match, no fix is
                                                    // scheduled.
                                                    var uefiJobj = null == arrCompare ? null : arrCompare.FirstOrDefault(x => "UEFI".Equals(x.getStringValue("Name")));
                                                    if (null != uefiJobj)
                                                    {
                                                        string preVer = uefiJobj.getStringValue("InstalledVersion");
                                                        string newVer = uefiJobj.getStringValue("NewVersion");
                                                        // Versions keep only the text after the last hyphen.
                                                        // Example: "ABC-1.10" becomes "1.10". With no
                                                        // hyphen, LastIndexOf gives -1 and the whole string
                                                        // is kept.
                                                        preVer = preVer.Substring(preVer.LastIndexOf('-') + 1).Trim();
                                                        newVer = newVer.Substring(newVer.LastIndexOf('-') + 1).Trim();
                                                        _logger.Info(String.Format("Upgrade UEFI from {0} to {1}.", preVer, newVer));
                                                        // The fix applies when MiscUtil.compareVersion puts
                                                        // the installed version at or below 1.12 and the new
                                                        // one at or above 1.40. Example: 1.10 to 1.41
                                                        // qualifies; 1.20 to 1.41 does not.
                                                        if (MiscUtil.compareVersion(preVer, "1.12") <= 0 && MiscUtil.compareVersion(newVer, "1.40") >= 0)
                                                        {
                                                            _logger.Info("UEFI workaround fix is required.");
                                                            status.SetState(JobState.Pending, null, server.ServerUUID, serverTaskName, "Config UEFI");
                                                            // A 32-digit GUID without hyphens is stored for the
                                                            // host. A non-empty value lengthens the power-on
                                                            // wait, makes power-on detection also check
                                                            // IsSecondPowerOn4UefiFix, and makes Finalizing
                                                            // fetch the fix result.
                                                            dicUefiFixTaskId[server.RequestData.osHost.hostname] = Guid.NewGuid().ToString("N");
                                                            try
                                                            {
                                                                server.PrepareUefiFixTask(dicUefiFixTaskId[server.RequestData.osHost.hostname]);
                                                            }
                                                            catch (Exception e)
                                                            {
                                                                // If preparing the fix fails, only a warning is
                                                                // logged and Config UEFI is marked Failed. The
                                                                // stored ID is kept, so the power-on and Finalizing
                                                                // steps still treat a fix as pending.
                                                                var errorMsg = String.Format("Failed to create uefi fix task. {0}", e.Message);
                                                                _logger.Warn(errorMsg);
                                                                status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, "Config UEFI");
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            //end
                                            if (!server.RebootRequired)
                                            {
                                                // Without a required reboot the server finalizes at
                                                // once. Only updates that asked for a restart cause
                                                // one.
                                                _logger.Info(string.Format("Skipped restarting server {0}", server.RequestData.osHost.hostname));
                                                
                                                server.Status = UpdateStatus.Finalizing;
                                                goto L1;
                                            }

                                            if (allowRestart == false)
                                            {
                                                // With a required reboot but restarts not allowed,
                                                // installation stops here. Finalizing still runs
                                                // PostInstallation.
                                                _logger.Info("Pending restart. Exiting the installation process.");
                                                server.Status = UpdateStatus.Finalizing;
                                                goto L1;
                                            }
                                            
                                            try
                                            {
                                                _logger.Debug(string.Format("Restarting server {0}", server.RequestData.osHost.hostname));
                                                // This restart leaves StatusNext unchanged. After
                                                // power-on the server goes to Finalizing unless
                                                // StatusNext still holds Running or StageRestarted.
                                                server.PsSession.ResetAutoReconnect();
                                                server.RestartComputer(serverSysUpdateSt: status.Find(server.ServerUUID, serverTaskName));
                                                status.SetState(JobState.Running, null, server.ServerUUID, serverTaskName, server.RestartTitle);

                                                _logger.Debug(string.Format("Disposing Session {0}", server.RequestData.osHost.hostname));

                                                server.PsSession = null;
                                                _logger.Debug(string.Format("Disposed Session {0}", server.RequestData.osHost.hostname));
                                                server.Status = UpdateStatus.RestartCommandIssued;
                                                goto L1;
                                            }
                                            catch (Exception e)
                                            {
                                                var errorMsg = string.Format("Failed to restart server {0}. {1}", server.RequestData.osHost.hostname, e.Message);
                                                _logger.Error(string.Format("{0}\n{1}", errorMsg, e.StackTrace));
                                                status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, server.RestartTitle);
                                                // Unlike the PendingRestart and Staged branches, a
                                                // restart failure here is not rethrown. The restart
                                                // task is marked Failed and the server finalizes,
                                                // keeping its recorded installs.
                                                server.Status = UpdateStatus.Finalizing;
                                                goto L1;
                                            }
                                        }
                                        else
                                        {
                                            server.Status = server.Status;
                                        }
                                    }
                                    else
                                    {
                                        // With no task records yet, the server keeps polling until
                                        // 600 seconds have passed since StatusLastChangedUtc. The
                                        // thrown timeout is then handled by the catch below, and
                                        // the server finalizes.
                                        if (DateTime.UtcNow.Subtract(server.StatusLastChangedUtc).TotalSeconds > 600)
                                        {
                                            throw new Exception("Timeout. Launch system update failed.");
                                        }
                                        else
                                        {
                                            _logger.Debug("System update is not started yet. Retrying.");
                                        }
                                    }

                        L1:;
                                }
                                catch (Exception e)
                                {
                                    string errorMsg = string.Format("Failed to install updates on server {0}. {1}", server.RequestData.osHost.hostname, e.Message);

                                    // Any exception in the Running step marks the four
                                    // installation subtasks Failed, overwriting states mirrored
                                    // earlier. The server then moves to Finalizing.
                                    status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Scan);
                                    status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Query);
                                    status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Compare);
                                    status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Flash);

                                    _logger.Error(string.Format("{0}\n{1}", errorMsg, e.StackTrace));
                                    server.Status = UpdateStatus.Finalizing;
                                }

                                // Percentage is the preparation share plus the installation share,
                                // scaled by how many user-selected fix IDs are installed, in
                                // integer arithmetic. Example: with 3 of 4 installed,
                                // InstallationPercentage * 3 / 4 is added, rounded down.
                                var userSelected = server.GetFixIDsUserSelect(type);
                                var completed = server.UpdatesInstalled.Count(x => userSelected.Contains(x.FixId, StringComparer.OrdinalIgnoreCase));
                                server.Percentage = ServerUpdateState.PreparationPercentage + ServerUpdateState.InstallationPercentage * completed / userSelected.Count();
                                _logger.Debug("Loop end Running");

                            }
                            break;
                        case UpdateStatus.RestartCommandIssued:
                            {
                                _logger.Debug("Loop start RestartCommandIssued");
                                _logger.Info(string.Format("Restart command issued on server {0}.", server.RequestData.osHost.hostname));
                                // Waits for the host to go down; a power-off moves it to
                                // PowerOffDetected. After 900 seconds without one, the restart
                                // task fails and the server ends at Done. Flash fails as well when
                                // the restart was meant to resume installation.
                                if (_systemUpdateAdapter.TestComputerPowerOff(server))
                                {
                                    _logger.Info("Server {0} is restarting..", server.RequestData.osHost.hostname);
                                    server.Status = UpdateStatus.PowerOffDetected;
                                }
                                else if (DateTime.UtcNow.Subtract(server.StatusLastChangedUtc).TotalSeconds > 900)
                                {
                                    var errorMsg = string.Format("Timeout to wait server {0} is power off.", server.RequestData.osHost.hostname);
                                    status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, server.RestartTitle);
                                    if (server.StatusNext == UpdateStatus.Running)
                                    {
                                        status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Flash);
                                    }
                                    _logger.Error(errorMsg);
                                    goto done;
                                }
                                _logger.Debug("Loop end RestartCommandIssued");
                            }
                            break;
                        case UpdateStatus.PowerOffDetected:
                            {
                                _logger.Debug("Loop start PowerOffDetected");
                                // The power-on wait is 1800 seconds, 2700 when a UEFI fix is
                                // pending, and 7200 after a staged restart. The staged value takes
                                // precedence over the UEFI one.
                                var secondsTimeout = 1800;
                                if (!string.IsNullOrEmpty(dicUefiFixTaskId[server.RequestData.osHost.hostname]))
                                {
                                    secondsTimeout = 1800 + 900;
                                }
                                if (server.StatusNext == UpdateStatus.StageRestarted)
                                {
                                    secondsTimeout = 7200;
                                }
                                _logger.Debug(string.Format("Detecting power off status on server {0}.", server.RequestData.osHost.hostname));
                                if (_systemUpdateAdapter.TestComputerPowerOn(server))
                                {
                                    // With a UEFI fix pending, a power-on counts only once
                                    // IsSecondPowerOn4UefiFix confirms it. Until then the timeout
                                    // check below keeps running.
                                    if (string.IsNullOrEmpty(dicUefiFixTaskId[server.RequestData.osHost.hostname])
                                        || server.IsSecondPowerOn4UefiFix(dicUefiFixTaskId[server.RequestData.osHost.hostname]))
                                    {
                                        status.SetState(JobState.Complete, null, server.ServerUUID, serverTaskName, server.RestartTitle);
                                        try
                                        {
                                            _logger.Info(string.Format("Recreating PowerShell session to {0}.", server.RequestData.osHost.hostname));
                                            // A fresh session replaces the one dropped before the
                                            // restart. If it cannot be created, the server ends at
                                            // Done.
                                            server.PsSession = _systemUpdateAdapter.GetPSSession(server);
                                        }
                                        catch (Exception e)
                                        {
                                            var errorMsg = string.Format("Failed to create PowerShell session to {0}. {1}", server.RequestData.osHost.hostname, e.Message);
                                            _logger.Error(string.Format("{0}\n{1}", errorMsg, e.StackTrace));
                                            // Only when the restart was meant to resume
                                            // installation is StatusNext reset and Flash marked
                                            // Failed.
                                            if (server.StatusNext == UpdateStatus.Running)
                                            {
                                                server.StatusNext = UpdateStatus.Pending;
                                                status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Flash);
                                            }
                                            goto done;
                                        }

                                        //Restore VMs after reboot is complete
                                        _logger.Debug("Restoring VMs.");
                                        // VMs are restored only after the session is back and
                                        // before any further installation step.
                                        server.RestoreVMs();
                                        _logger.Debug("Restored VMs.");

                                        if (server.StatusNext == UpdateStatus.Running)
                                        {
                                            try
                                            {
                                                // StatusNext is cleared before relaunching, so a
                                                // completion-path restart of the rerun leads to
                                                // Finalizing rather than another launch. The
                                                // PendingRestart branch sets Running again when
                                                // needed.
                                                server.StatusNext = UpdateStatus.Pending;
                                                server.RunIbInstallSystemUpdate(job, simulateInSeconds: simulateInSeconds, type:type);
                                                server.Status = UpdateStatus.Running;
                                            }
                                            catch (Exception e)
                                            {
                                                var errorMsg = string.Format("Failed to flash updates on {0}. {1}", server.RequestData.osHost.hostname, e.Message);
                                                status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Flash);
                                                _logger.Error(string.Format("{0}\n{1}", errorMsg, e.StackTrace));
                                                server.Status = UpdateStatus.Finalizing;
                                            }
                                        }
                                        else if (server.StatusNext == UpdateStatus.StageRestarted)
                                        {
                                            server.StatusNext = UpdateStatus.Pending;
                                            // A staged restart continues to StageRestarted with
                                            // StatusNext cleared. Any other StatusNext value sends
                                            // the server to Finalizing.
                                            server.Status = UpdateStatus.StageRestarted;
                                        }
                                        else
                                        {
                                            server.Status = UpdateStatus.Finalizing;
                                        }
                                        goto L2;
                                    }
                                }
                                // Reached while the host is still off or awaiting the second
                                // power-on. Past secondsTimeout the restart task fails and the
                                // server ends at Done.
                                if (DateTime.UtcNow.Subtract(server.StatusLastChangedUtc).TotalSeconds > secondsTimeout)
                                {
                                    var errorMsg = string.Format("Timeout {0} seconds to wait server {1} power on again.", secondsTimeout, server.RequestData.osHost.hostname);
                                    status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, server.RestartTitle);
                                    if (server.StatusNext == UpdateStatus.Running)
                                    {
                                        server.StatusNext = UpdateStatus.Pending;
                                        status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Flash);
                                    }
                                    _logger.Error(errorMsg);
                                    goto done;
                                }
                            L2:;
                                _logger.Debug("Loop end PowerOffDetected");
                            }
                            break;
                        case UpdateStatus.StageRestarted:
                            {
                                _logger.Debug("Loop start StageRestarted");
                                // Measured from StatusLastChangedUtc, and applied only while the
                                // status query returns no records.
                                int timeoutThreshold = 600;

                                try
                                {
                                    // The query uses the task ID saved by the Staged branch, and
                                    // the regrouping uses the packages saved with it.
                                    result = server.GetBmuUpdateStatus(job, dicTaskIdPkgs[server.RequestData.osHost.hostname].Item1);

                                    if (result != null && result.Length > 0)
                                    {
                                        result = PsmUpdateTask.ReorganizeUpdateTask(result, dicTaskIdPkgs[server.RequestData.osHost.hostname].Item2, _logger)
                                                        .Select(x => PsmUpdateTask.CombineUpdateTask(x.Value.ToArray(), x.Key))
                                                        .ToArray();
                                        PsmUpdateTask flashTask = PsmUpdateTask.GetOverallTask(result);
                                        // Until the overall task reports Complete, break leaves
                                        // the switch and the server is polled again next pass.
                                        // This path never reaches the timeout check below.
                                        if (flashTask == null || flashTask.State != PsmUpdateTask.UpdateInstallationState.Complete)
                                        {
                                            _logger.Warn(string.Format("Wrong overall task state : {0}", flashTask == null ? "N/A" : EnumHelper.GetName<PsmUpdateTask.UpdateInstallationState>(flashTask.State)));
                                            break;
                                        }

                                        var fixids = result.Where(t => !t.IsPredefinedTask() && JobState.isSucceeded(t.State.ToString()))
                                            .Select(t => t.Name).ToArray();

                                        // Fix IDs here are resolved through UpdatesRepository
                                        // directly, not through the adapter used in the Running
                                        // state.
                                        var components = UpdatesRepository.GetUpdatePackagesByFixIDs(fixids);

                                        foreach (var pkgInstalled in components)
                                        {
                                            if (server.UpdateInstalled_Add(pkgInstalled))
                                            {
                                                _logger.Debug(string.Format("Update {0} was installed successfully on server {1}.", pkgInstalled.FixId, server.RequestData.osHost.hostname));
                                            }
                                        }

                                        foreach (var r in result)
                                        {
                                            if (!r.IsOverallTask()) status.SetState(r.State.ToString(), r.Message, server.ServerUUID, serverTaskName, r.Name);
                                        }

                                        PsmUpdateTask.UpdateInstallationState overallTaskState = PsmUpdateTask.UpdateInstallationState.Complete;
                                        // The Flash subtask becomes Failed if any regrouped task
                                        // failed and Complete otherwise. The server then moves to
                                        // Finalizing.
                                        if (result.Any(x => x.State == PsmUpdateTask.UpdateInstallationState.Failed))
                                        {
                                            overallTaskState = PsmUpdateTask.UpdateInstallationState.Failed;
                                        }
                                        status.SetState(EnumHelper.GetName<PsmUpdateTask.UpdateInstallationState>(overallTaskState), "", server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Flash);
                                        server.Status = UpdateStatus.Finalizing;
                                        break;
                                    }

                                    if (DateTime.UtcNow.Subtract(server.StatusLastChangedUtc).TotalSeconds > timeoutThreshold)
                                    {
                                        var errorMsg = string.Format("Timeout {0} seconds to get BMU update status on {1}.", timeoutThreshold, server.RequestData.osHost.hostname);
                                        status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Flash);
                                        if (server.StatusNext == UpdateStatus.Running)
                                        {
                                            server.StatusNext = UpdateStatus.Pending;
                                        }
                                        _logger.Error(errorMsg);
                                        goto done;
                                    }
                                    break;
                                }
                                catch (Exception e)
                                {
                                    // Any exception while reading the staged status fails the
                                    // Flash subtask and sends the server to Finalizing, so
                                    // PostInstallation still runs.
                                    var errorMsg = string.Format("Failed to retrieve staged task result {0}. {1}", server.RequestData.osHost.hostname, e.Message);
                                    status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Flash);

                                    _logger.Error(string.Format("{0}\n{1}", errorMsg, e.StackTrace));
                                    server.Status = UpdateStatus.Finalizing;
                                }
                                _logger.Debug("Loop end StageRestarted");
                            }
                            break;
                        case UpdateStatus.Finalizing:
                            {
                                _logger.Debug("Loop start Finalizing");
                                _logger.Debug(string.Format("SystemUpdate finalizing on server {0}.", server.RequestData.osHost.hostname));
                                // The pending fix ID is cleared before its result is read, so each
                                // fix's result is fetched at most once.
                                if (!string.IsNullOrEmpty(dicUefiFixTaskId[server.RequestData.osHost.hostname]))
                                {
                                    _logger.Info("Retrieve UEFI fix result");
                                    string uefiTaskId = dicUefiFixTaskId[server.RequestData.osHost.hostname];
                                    dicUefiFixTaskId[server.RequestData.osHost.hostname] = string.Empty;
                                    ServerTask serverUefiFixTask = status.Find(server.ServerUUID, serverTaskName, ServerUpdateState.PreDefinedTask.Flash);
                                    // The result is read only when the Flash subtask exists and
                                    // did not fail. A session is recreated if a restart left none.
                                    if (null != serverUefiFixTask && serverUefiFixTask.State != JobState.Failed)
                                    {
                                        try
                                        {
                                            if (null == server.PsSession)
                                            {
                                                server.PsSession = _systemUpdateAdapter.GetPSSession(server);
                                            }
                                            string uefiError = server.GetUefiFixResult(uefiTaskId);
                                            // An empty error string means the fix succeeded. Any
                                            // text is recorded as the Config UEFI failure.
                                            if (String.IsNullOrEmpty(uefiError))
                                            {
                                                status.SetState(JobState.Complete, null, server.ServerUUID, serverTaskName, "Config UEFI");
                                            }
                                            else
                                            {
                                                status.SetState(JobState.Failed, uefiError, server.ServerUUID, serverTaskName, "Config UEFI");
                                                _logger.Warn(string.Format("Uefi fix is failed. {0}", uefiError));
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            string errorMsg = string.Format("Failed to run onecli syntax: config set DevicesandIOPorts.ACPI_UIDFix Disabled on server {0}. {1}", server.RequestData.osHost.hostname, e.Message);
                                            _logger.Error(string.Format("{0}\n{1}", errorMsg, e.StackTrace));
                                            status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, "Config UEFI");
                                        }
                                    }
                                }
                                try
                                {
                                    // PostInstallation errors are rethrown and abort the whole
                                    // method, as PreInstallation errors do. On success the server
                                    // goes to done.
                                    _systemUpdateAdapter.PostInstallation(server);
                                }
                                catch (Exception e)
                                {
                                    var errorMsg = string.Format("Failed to execute PostInstallation on Host {0}. {1}", server.RequestData.osHost.hostname, e.Message);
                                    status.SetState(JobState.Failed, errorMsg, server.ServerUUID, serverTaskName, "Execute PostInstallation");
                                    _logger.Error(string.Format("{0}\n{1}", errorMsg, e.StackTrace));
                                    throw;
                                }
                                _logger.Debug("Loop end Finalizing");
                            }
                            goto done;

                        default:
                            break;
                    } // end switch

                    // Reached by every path except those that jump to next or done. This includes
                    // servers already Done, which arrive through the default case with result
                    // null.
                    server.UpdateTaskStatus(result);

             next: ;
                    _logger.Debug(string.Format("Next loop {0}", server.RequestData.osHost.hostname));
                    continue;
                // The single exit for a server: it sets Done, drops the session and clears both
                // per-host entries. Later passes only reach the default case for it.
                done:;
                    _logger.Debug("Loop setting done");
                    server.Status = UpdateStatus.Done;
                    server.PsSession = null;
                    dicUefiFixTaskId[server.RequestData.osHost.hostname] = string.Empty;
                    dicTaskIdPkgs[server.RequestData.osHost.hostname] = null;
                    _logger.Debug(string.Format("Set done {0}", server.RequestData.osHost.hostname));
                } // end foreach (var server in serverUpdateSt)

                if (null != job)
                {
                    // Each server's percentage is scaled by progressRatio/100 with integer
                    // division, summed, divided by the UUID count in status and offset by
                    // progressBase. Example: 50 and 100 with ratio 50 and base 50 give 25 + 50 =
                    // 75, then 37, then 87.
                    int sumPercentage = serverUpdateSt.Sum(x => x.Percentage * progressRatio / 100);
                    job.Progress = sumPercentage / status.serverUUIDs.Length + progressBase;
                }
                // The 20-second sleep follows every pass, including the one in which the last
                // server reached Done, before the loop condition is checked again.
                Thread.Sleep(20 * 1000);
            }

            // Returns the same status object that was passed in, now holding every server's task
            // states.
            return status;
        }
        /// <summary>
        /// Firmware entry point. A null status makes _installSystemUpdates create one covering
        /// these servers.
        /// </summary>
        public RollingJobStat InstallFirmwareUpdates(SystemUpdateRequestData[] servers, Job job, RollingJobStat status = null, int progressBase = 0, int progressRatio = 100, int simulateInSeconds = 0)
        {
            return _installSystemUpdates( servers, job, status, progressBase, progressRatio, simulateInSeconds, UpdateType.Firmware);
        }

        /// <summary>
        /// Driver entry point. It matches the firmware one except that UpdateType.driver selects
        /// the driver task name.
        /// </summary>
        public RollingJobStat InstallDriverUpdates(SystemUpdateRequestData[] servers, Job job, RollingJobStat status = null, int progressBase = 0, int progressRatio = 100, int simulateInSeconds = 0)
        {
            return _installSystemUpdates(servers, job, status, progressBase, progressRatio, simulateInSeconds, UpdateType.driver);
        }
        
    }
}
