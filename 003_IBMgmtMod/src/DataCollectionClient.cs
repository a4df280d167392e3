/*
 * Connects to a server's BMC and runs cached, retried data collection through the connection.
 * GetClientInstance tries a RedfishClient first, then a CimClient. If both logins fail, it uses
 * IpmiKcs to check whether CIM can be enabled from the host, enables it if needed, waits, and
 * retries the CIM login. Each public collection method hands one or more sections to
 * _doAtomAction, which decides from the on-disk cache file whether a section is stale and calls
 * the matching virtual Atom_ method up to three times. It then writes the result or failure text
 * back to the cache file and keeps successful results in _dataCached. The base class throws
 * NotImplementedException from Login, Logoff and every Atom_ method, so a subclass must override
 * the ones it needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renci.SshNet;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    /// <summary>
    /// Marked Serializable; the in-memory section cache is an instance field, so each client object
    /// keeps its own collected results.
    /// </summary>
    [Serializable]
    public abstract class DataCollectionClient
    {
        public DataCollectionClient()
        {
        }

        #region Public Methods

        /// <summary>
        /// The base version always throws. GetClientInstance treats any exception from Login as a
        /// failed connection attempt and moves on to the next client type.
        /// </summary>
        public virtual void Login(string ipAddress, string username, string password)
        {
            throw new NotImplementedException("");
        }

        /// <summary>
        /// The base version always throws, so calling it on a subclass that does not override it
        /// raises NotImplementedException.
        /// </summary>
        public virtual void Logoff()
        {
            throw new NotImplementedException("");
        }

        /// <summary>
        /// Returns a logged-in client or throws. useCim set to true skips the Redfish attempt and
        /// starts with CIM. Every failure after the IP check throws the same action text held in
        /// message, while the specific reason goes only to the log.
        /// </summary>
        public static DataCollectionClient GetClientInstance(string bmcIP, string bmcUserId, string bmcPassword, bool useCim = false)
        {
            string message = "Cannot connect to BMC. Action: enable IPMI over KCS Access, Ethernet Over USB and REST/CIM Over HTTPS on BMC Web GUI, enable Microsoft SMBIOS Generic IPMI Compliant Device in the Windows OS host.";
            // A null or whitespace IP is rejected before any connection attempt; the user name and
            // password are not checked here.
            if (string.IsNullOrWhiteSpace(bmcIP))
            {
                throw new Exception(string.Format("Invalid BMC IP ({0}).", bmcIP));
            }

            // Both wait loops below set startTime and timeToCheck again before reading them, so
            // these starting values do not affect any timeout.
            DateTime startTime = DateTime.UtcNow;
            int timeToCheck = 0;
            DataCollectionClient instance = null;

            // A failed Redfish login sets instance back to null, which is what makes the CIM
            // attempt below run.
            if (!useCim)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Testing Redfish connection.");
                instance = new RedfishClient();
                try
                {
                    instance.Login(bmcIP, bmcUserId, bmcPassword);
                    LoggerWacPlugin.GetSingleton().Logger.Info("Establish Redfish connection to BMC successfully.");
                }
                catch (Exception ex)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to establish Redfish connection to BMC: {0}", ex.Message);
                    instance = null;
                }
            }

            // Reached when useCim is true or when the Redfish login threw.
            if (instance == null)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Testing CIM connection.");
                instance = new CimClient();
                try
                {
                    instance.Login(bmcIP, bmcUserId, bmcPassword);
                    LoggerWacPlugin.GetSingleton().Logger.Info("Establish CIM connection to BMC sucessfully.");
                }
                catch (Exception ex)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to establish CIM connection to BMC: {0}", ex.Message);
                    instance = null;
                }
            }

            // Both direct logins failed. There are three outcomes: CIM access control unsupported
            // throws, CIM already enabled goes straight to the retry loop, and CIM disabled is
            // enabled and then waited for.
            if (instance == null)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Checking the CIM status...");
                // Check whether CIM over KCS Access control is enabled.
                if (IpmiKcs.GetSingleton().IsCimAccessControlSupported())
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("CIM access control is supported.");
                    // Check whether CIM over KCS is enabled.
                    if (IpmiKcs.GetSingleton().IsCimEnabled())
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Info("CIM is available.");
                    }
                    else
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Info("CIM is not available, try to enable it.");
                        if (IpmiKcs.GetSingleton().EnableCim())
                        {
                            // The loop sleeps 2 seconds before each IsCimEnabled check and throws
                            // only once more than 60 seconds have passed, so the state is polled
                            // roughly 30 times before giving up.
                            timeToCheck = 60; // time to wait for iMM reboot.
                            startTime = DateTime.UtcNow; // revise start time.
                            while (true)
                            {
                                System.Threading.Thread.Sleep(2000); //Wait 2 seconds
                                if (IpmiKcs.GetSingleton().IsCimEnabled())
                                {
                                    // Save the operation.
                                    using (var mutex = ShareMutex.Lock(false, DataCollectionProcess.ProcessMutexName))
                                    {
                                        // The process-wide mutex named by
                                        // DataCollectionProcess.ProcessMutexName serializes this
                                        // update with other holders of that name. ReleaseMutex
                                        // sits in finally so an exception from AddBmcAccessActions
                                        // does not leave the mutex held.
                                        mutex.WaitOne();
                                        try
                                        {
                                            // Cim is recorded as an access action only after
                                            // IsCimEnabled has confirmed the change.
                                            DataCollectionProcess.AddBmcAccessActions(new[] { EnumHelper.GetName(BmcAccess.Cim) });
                                        }
                                        finally
                                        {
                                            mutex.ReleaseMutex();
                                        }
                                    }
                                    LoggerWacPlugin.GetSingleton().Logger.Info("Enable CIM successfully.");
                                    break;
                                }
                                else if (DateTime.UtcNow.Subtract(startTime).TotalSeconds > timeToCheck)
                                {
                                    // The timeout reason is logged, but the exception carries the
                                    // general action message.
                                    string errmsg = "Failed to enable CIM - timeout.";
                                    LoggerWacPlugin.GetSingleton().Logger.Error(errmsg);
                                    throw new Exception(message);
                                }
                            }
                        }
                        else
                        {
                            // EnableCim returned false, so there is nothing to wait for and the
                            // method fails at once.
                            string errmsg = "Failed to enable CIM.";
                            LoggerWacPlugin.GetSingleton().Logger.Error(errmsg);
                            throw new Exception(message);
                        }
                    }
                }
                else
                {
                    // Without access-control support, CIM cannot be switched on from the host, so
                    // the method fails immediately.
                    string errmsg = "CIM is not available, please enable CIM manually.";
                    LoggerWacPlugin.GetSingleton().Logger.Error(errmsg);
                    throw new Exception(message);
                }

                // A fresh CimClient is needed because the earlier failed one was set to null. The
                // same object is then reused for every login retry in the loop below.
                instance = new CimClient();
                startTime = DateTime.UtcNow;
                // Elapsed time is checked only after a failed login. If logins fail quickly, about
                // 15 attempts fit into 30 seconds, and the first failure past that limit ends the
                // loop with instance null. A login that blocks delays the check.
                timeToCheck = 30; // The timeout of CIM refresh in compliant with SP: 30
                while (true)
                {
                    // The sleep also runs before the first attempt, which gives the BMC time after
                    // CIM was enabled or confirmed.
                    System.Threading.Thread.Sleep(2000); //Wait 2 seconds
                    try
                    {
                        instance.Login(bmcIP, bmcUserId, bmcPassword);
                        LoggerWacPlugin.GetSingleton().Logger.Info("Establish CIM connection to BMC sucessfully.");
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (DateTime.UtcNow.Subtract(startTime).TotalSeconds > timeToCheck)
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to establish CIM connection to BMC: {0}", ex.Message);
                            instance = null;
                            break;
                        }
                    }
                }
            }

            // instance is null here only when the final CIM retry loop timed out.
            if (instance == null)
            {
                throw new Exception(message);
            }

            return instance;
        }

        /// <summary>
        /// Uses the same Redfish-then-CIM order but has no IP check, no CIM enabling and no
        /// retries. It returns null instead of throwing when both logins fail, so callers must test
        /// the result.
        /// </summary>
        public static DataCollectionClient GetClientInstanceTest(string bmc, string user, string pw, bool forceCim = false)
        {
            DataCollectionClient instance = null;
            if (!forceCim)
            {
                instance = new RedfishClient();
                try
                {
                    instance.Login(bmc, user, pw);
                }
                catch (Exception ex)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to establish Redfish connection to BMC: {0}", ex.Message);
                    instance = null;
                }
            }

            if (instance == null)
            {
                instance = new CimClient();
                try
                {
                    instance.Login(bmc, user, pw);
                }
                catch (Exception ex)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to establish CIM connection to BMC: {0}", ex.Message);
                    instance = null;
                }
            }

            return instance;
        }

        #endregion Public Methods

        #region Internal Methods

        /// <summary>
        /// Every Atom_ method matches this signature; inData is whatever _doAtomAction receives as
        /// atomActionData.
        /// </summary>
        private delegate JToken AtomActionDelegate(object inData);

        /// <summary>
        /// Matches the public collection methods such as Inventory: it takes a staleness interval
        /// and sections to skip, and returns the sections freshly collected.
        /// </summary>
        public delegate DataCacheSectionName[] DataCollectionActionDelegate(long secondsInterval, DataCacheSectionName[] sectionsToIgnore);

        /// <summary>
        /// Collects one section. It returns the new data, or null when the section is ignored,
        /// still fresh, or all three attempts failed. sectionsRefreshed gains the section only when
        /// non-null data was collected.
        /// </summary>
        private JToken _doAtomAction(DataCollectionType dataType, DataCacheSectionName sectionName, long secondsInterval, ref List<DataCacheSectionName> sectionsRefreshed, AtomActionDelegate atomAction, object atomActionData = null, DataCacheSectionName[] sectionsToIgnore = null)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("Trying to collect the {0} IBMgmt data", sectionName.ToString());
            // An ignored section is neither read, collected, nor written, and it is never added to
            // sectionsRefreshed.
            if (sectionsToIgnore != null && sectionsToIgnore.Contains(sectionName))
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("The collection of the {0} IBMgmt data was ignored. The cache data will be used.", sectionName);
            }
            else
            {
                var cacheFile = DataCacheFile.GetCacheFilePath(dataType);
                // A zero or negative interval forces collection without reading the cache file;
                // for example, Inventory(0) recollects all nine sections.
                var fileToRefresh = secondsInterval <= 0;
                if (!fileToRefresh)
                {
                    using (var mutex = ShareMutex.Lock(false, MiscUtil.TransformMutexName(cacheFile)))
                    {
                        mutex.WaitOne();
                        try
                        {
                            // Item1 of the tuple from ReadCacheFile decides whether this section
                            // is collected again. The read holds the mutex named from the cache
                            // file path, so it cannot interleave with the write below on the same
                            // file.
                            fileToRefresh = DataCacheFile.ReadCacheFile(dataType, secondsInterval, new[] { sectionName.ToString() }).Item1;
                        }
                        finally
                        {
                            mutex.ReleaseMutex();
                        }
                    }
                }

                if (fileToRefresh)
                {
                    JToken jData = null;
                    string stateMessage = null;
                    // Up to three attempts are made, and a null result counts as a failure just
                    // like an exception. If all three fail, jData stays null and stateMessage
                    // holds the last failure reason.
                    for (int i = 0; i < 3; i++)
                    {
                        if (i > 0)
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Warn("Recollecting the {0} IBMgmt data for the {1} time is about to start soon", sectionName.ToString(), i == 1 ? "second" : "third");
                            // The pause only comes before the second and third attempts; for
                            // example, two failures followed by a success add at least 20 seconds.
                            System.Threading.Thread.Sleep(10000); //Wait 10 seconds
                        }

                        try
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Info("Starting to collect the {0} IBMgmt data", sectionName.ToString());
                            jData = atomAction.Invoke(atomActionData);
                            if (jData == null)
                            {
                                stateMessage = string.Format("Failed to collect the {0} IBMgmt data: returned with null", sectionName.ToString());
                                LoggerWacPlugin.GetSingleton().Logger.Info("The collection of the {0} IBMgmt data returned with null", sectionName.ToString());
                            }
                            else
                            {
                                LoggerWacPlugin.GetSingleton().Logger.Info("The collection of the {0} IBMgmt data was successfully collected", sectionName.ToString());
                                // An empty message marks a successful collection in the cached
                                // section.
                                stateMessage = string.Empty;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            stateMessage = string.Format("Failed to collect the {0} IBMgmt data: {1}", sectionName.ToString(), ex.Message);
                            LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to collect the {0} IBMgmt data: {1}", sectionName.ToString(), ex.Message);
                            LoggerWacPlugin.GetSingleton().GetLoggerAsWacPluginLogger().warn_brief(ex.StackTrace);
                        }
                    } // End of 'for retry'.

                    try
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Info("Caching the {0} IBMgmt data", sectionName);
                        // The section is passed to AddOrUpdateCacheFile even when jData is null,
                        // with the failure reason in Message, so the cache file also records
                        // failed collections with a timestamp.
                        var cacheSection = new DataCacheSection
                        {
                            Title = sectionName,
                            CachedUtc = DateTime.UtcNow,
                            LxciVersion = AppConfig.AppVersion,
                            Data = jData,
                            Message = stateMessage
                        };
                        // This uses the same mutex name as the read above, which keeps reads and
                        // writes of this cache file serialized.
                        using (var mutex = ShareMutex.Lock(false, MiscUtil.TransformMutexName(cacheFile)))
                        {
                            mutex.WaitOne();
                            try
                            {
                                DataCacheFile.AddOrUpdateCacheFile(dataType, cacheSection);
                            }
                            finally
                            {
                                mutex.ReleaseMutex();
                            }
                        }
                        LoggerWacPlugin.GetSingleton().Logger.Info("The {0} IBMgmt data was successfully cached", sectionName);
                    }
                    catch (Exception ex)
                    {
                        // A failed write is only logged; the in-memory update and the return value
                        // below still happen.
                        LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to cache the {0} IBMgmt data: {1}", sectionName, ex.Message);
                        LoggerWacPlugin.GetSingleton().GetLoggerAsWacPluginLogger().warn_brief(ex.StackTrace);
                    }

                    // Only non-null data updates _dataCached, so a failed collection keeps any
                    // earlier in-memory value for this section.
                    if (jData != null)
                    {
                        _setCache(sectionName, jData);
                        // sectionsRefreshed may be null despite being passed by ref; duplicates
                        // are skipped so each section appears once.
                        if (sectionsRefreshed != null)
                        {
                            if (!sectionsRefreshed.Contains(sectionName))
                            {
                                sectionsRefreshed.Add(sectionName);
                            }
                        }
                    }

                    // Returns null when every attempt failed, the same value used for ignored or
                    // skipped sections.
                    return jData;
                }

                // Reached when the cache file reports the section as still within secondsInterval.
                LoggerWacPlugin.GetSingleton().Logger.Info("The collection of the {0} IBMgmt data was skipped. The cache data will be used.", sectionName);
            }

            return null;
        }

        /// <summary>
        /// Inserts or replaces the value for the section. A null value is stored as-is, and
        /// _getCache then returns null just as it does for a missing key.
        /// </summary>
        protected void _setCache(DataCacheSectionName section, JToken jData)
        {
            if (_dataCached.ContainsKey(section))
            {
                _dataCached[section] = jData;
            }
            else
            {
                _dataCached.Add(section, jData);
            }
        }

        /// <summary>
        /// A missing section returns null instead of throwing, so callers cannot tell an absent
        /// section from a stored null.
        /// </summary>
        protected JToken _getCache(DataCacheSectionName section)
        {
            if (!_dataCached.ContainsKey(section))
            {
                return null;
            }

            return _dataCached[section];
        }
        #endregion

        #region API Methods

        /// <summary>
        /// Keyed by section. It holds successful results from _doAtomAction plus anything assigned
        /// through the properties below.
        /// </summary>
        protected Dictionary<DataCacheSectionName, JToken> _dataCached = new Dictionary<DataCacheSectionName, JToken>();
        /// <summary>
        /// Reads and writes the Basic section of _dataCached.
        /// </summary>
        protected JToken BasicSysInfo
        {
            get { return _getCache(DataCacheSectionName.Basic); }
            set { _setCache(DataCacheSectionName.Basic, value); }
        }

        /// <summary>
        /// Reads and writes the PciDevice section of _dataCached.
        /// </summary>
        protected JToken PciDevices
        {
            get { return _getCache(DataCacheSectionName.PciDevice); }
            set { _setCache(DataCacheSectionName.PciDevice, value); }
        }

        /// <summary>
        /// Nine sections run in this fixed order, each with its own staleness check. _doAtomAction
        /// catches collection errors, so one failing section does not stop the rest. The default
        /// interval of 604800 seconds is seven days. The result lists only sections freshly
        /// collected with non-null data.
        /// </summary>
        public virtual DataCacheSectionName[] Inventory(long secondsInterval = 604800L, DataCacheSectionName[] sectionsToIgnore = null)
        {
            var sectionsRefreshed = new List<DataCacheSectionName>();

            _doAtomAction(DataCollectionType.Inventory, DataCacheSectionName.Basic, secondsInterval, ref sectionsRefreshed, Atom_GetBasic, null, sectionsToIgnore);
            _doAtomAction(DataCollectionType.Inventory, DataCacheSectionName.Firmware, secondsInterval, ref sectionsRefreshed, Atom_GetFirmware, null, sectionsToIgnore);
            _doAtomAction(DataCollectionType.Inventory, DataCacheSectionName.Processor, secondsInterval, ref sectionsRefreshed, Atom_GetProcessor, null, sectionsToIgnore);
            _doAtomAction(DataCollectionType.Inventory, DataCacheSectionName.Memory, secondsInterval, ref sectionsRefreshed, Atom_GetMemory, null, sectionsToIgnore);
            _doAtomAction(DataCollectionType.Inventory, DataCacheSectionName.PciDevice, secondsInterval, ref sectionsRefreshed, Atom_GetPciDevice, null, sectionsToIgnore);
            _doAtomAction(DataCollectionType.Inventory, DataCacheSectionName.Raid, secondsInterval, ref sectionsRefreshed, Atom_GetRaid, null, sectionsToIgnore);
            _doAtomAction(DataCollectionType.Inventory, DataCacheSectionName.Psu, secondsInterval, ref sectionsRefreshed, Atom_GetPsu, null, sectionsToIgnore);
            _doAtomAction(DataCollectionType.Inventory, DataCacheSectionName.Fan, secondsInterval, ref sectionsRefreshed, Atom_GetFan, null, sectionsToIgnore);
            _doAtomAction(DataCollectionType.Inventory, DataCacheSectionName.ActivationKey, secondsInterval, ref sectionsRefreshed, Atom_GetActivationKey, null, sectionsToIgnore);

            return sectionsRefreshed.ToArray();
        }

        /// <summary>
        /// This is a single-section version of the Inventory pattern with a 60-second default. It
        /// returns an empty array when the log was ignored, still fresh, or failed.
        /// </summary>
        public virtual DataCacheSectionName[] AlertLog(long secondsInterval = 60L, DataCacheSectionName[] sectionsToIgnore = null)
        {
            var sectionsRefreshed = new List<DataCacheSectionName>();

            _doAtomAction(DataCollectionType.AlertLog, DataCacheSectionName.AlertLog, secondsInterval, ref sectionsRefreshed, Atom_GetAlertLog, null, sectionsToIgnore);

            return sectionsRefreshed.ToArray();
        }

        /// <summary>
        /// Same pattern as AlertLog for the EventLog section, also with a 60-second default
        /// interval.
        /// </summary>
        public virtual DataCacheSectionName[] EventLog(long secondsInterval = 60L, DataCacheSectionName[] sectionsToIgnore = null)
        {
            var sectionsRefreshed = new List<DataCacheSectionName>();

            _doAtomAction(DataCollectionType.EventLog, DataCacheSectionName.EventLog, secondsInterval, ref sectionsRefreshed, Atom_GetEventLog, null, sectionsToIgnore);

            return sectionsRefreshed.ToArray();
        }

        /// <summary>
        /// Same pattern as AlertLog for the AuditLog section, also with a 60-second default
        /// interval.
        /// </summary>
        public virtual DataCacheSectionName[] AuditLog(long secondsInterval = 60L, DataCacheSectionName[] sectionsToIgnore = null)
        {
            var sectionsRefreshed = new List<DataCacheSectionName>();

            _doAtomAction(DataCollectionType.AuditLog, DataCacheSectionName.AuditLog, secondsInterval, ref sectionsRefreshed, Atom_GetAuditLog, null, sectionsToIgnore);

            return sectionsRefreshed.ToArray();
        }

        /// <summary>
        /// Same pattern as AlertLog for the Metrics section, also with a 60-second default
        /// interval.
        /// </summary>
        public virtual DataCacheSectionName[] Metrics(long secondsInterval = 60L, DataCacheSectionName[] sectionsToIgnore = null)
        {
            var sectionsRefreshed = new List<DataCacheSectionName>();

            _doAtomAction(DataCollectionType.Metrics, DataCacheSectionName.Metrics, secondsInterval, ref sectionsRefreshed, Atom_GetMetrics, null, sectionsToIgnore);

            return sectionsRefreshed.ToArray();
        }

        /// <summary>
        /// Uses a 180-second (three-minute) default interval instead of the 60 seconds used by the
        /// log methods.
        /// </summary>
        public virtual DataCacheSectionName[] ServiceData(long secondsInterval = 180L, DataCacheSectionName[] sectionsToIgnore = null)
        {
            var sectionsRefreshed = new List<DataCacheSectionName>();

            _doAtomAction(DataCollectionType.ServiceData, DataCacheSectionName.ServiceData, secondsInterval, ref sectionsRefreshed, Atom_GetServiceData, null, sectionsToIgnore);

            return sectionsRefreshed.ToArray();
        }

        /// <summary>
        /// Same pattern as AlertLog for the RemoteControl section, also with a 60-second default
        /// interval.
        /// </summary>
        public virtual DataCacheSectionName[] RemoteControl(long secondsInterval = 60L, DataCacheSectionName[] sectionsToIgnore = null)
        {
            var sectionsRefreshed = new List<DataCacheSectionName>();

            _doAtomAction(DataCollectionType.RemoteControl, DataCacheSectionName.RemoteControl, secondsInterval, ref sectionsRefreshed, Atom_GetRemoteControl, null, sectionsToIgnore);

            return sectionsRefreshed.ToArray();
        }

        /// <summary>
        /// When an Atom_ method is not overridden, _doAtomAction catches this exception as a failed
        /// attempt. The section is then tried three times with two 10-second pauses before a
        /// failure record is cached.
        /// </summary>
        public virtual JToken Atom_GetBasic(object inData)
        {
            throw new NotImplementedException("");
        }

        /// <summary>
        /// Backs the Firmware step of Inventory; every call in this class passes null as inData.
        /// </summary>
        public virtual JToken Atom_GetFirmware(object inData)
        {
            throw new NotImplementedException("");
        }

        public virtual JToken Atom_GetProcessor(object inData)
        {
            throw new NotImplementedException("");
        }

        public virtual JToken Atom_GetMemory(object inData)
        {
            throw new NotImplementedException("");
        }

        public virtual JToken Atom_GetPciDevice(object inData)
        {
            throw new NotImplementedException("");
        }

        public virtual JToken Atom_GetRaid(object inData)
        {
            throw new NotImplementedException("");
        }

        public virtual JToken Atom_GetPsu(object inData)
        {
            throw new NotImplementedException("");
        }

        public virtual JToken Atom_GetFan(object inData)
        {
            throw new NotImplementedException("");
        }

        public virtual JToken Atom_GetActivationKey(object inData)
        {
            throw new NotImplementedException("");
        }

        /// <summary>
        /// Backs AlertLog; every call in this class passes null as inData.
        /// </summary>
        public virtual JToken Atom_GetAlertLog(object inData)
        {
            throw new NotImplementedException("");
        }

        public virtual JToken Atom_GetEventLog(object inData)
        {
            throw new NotImplementedException("");
        }

        public virtual JToken Atom_GetAuditLog(object inData)
        {
            throw new NotImplementedException("");
        }

        public virtual JToken Atom_GetMetrics(object inData)
        {
            throw new NotImplementedException("");
        }

        /// <summary>
        /// Backs ServiceData, whose result is considered stale after 180 seconds by default.
        /// </summary>
        public virtual JToken Atom_GetServiceData(object inData)
        {
            throw new NotImplementedException("");
        }

        public virtual JToken Atom_GetRemoteControl(object inData)
        {
            throw new NotImplementedException("");
        }

        public virtual JToken Atom_GetServerOverallHealthState(object inData)
        {
            throw new NotImplementedException("");
        }

        #endregion API Methods
    } // End of 'DataCollectionClient'
}
