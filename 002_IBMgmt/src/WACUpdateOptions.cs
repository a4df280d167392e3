/*
 * Builds the update options for one cluster node from the CAU parameters and the index.json file
 * in the update root folder. A root path that does not start with a double backslash is treated as
 * local to the node and read through a remote PowerShell session. A share path is read directly by
 * this process. The JSON supplies the job id and two flags, and the server entry whose host name
 * matches this machine supplies the update packages. The same session then resolves the
 * repository, module and OneCli paths, and is disposed when the constructor exits.
 */
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Utility;
using Evritra.Server.Honolulu.Common.ServerUpdate;
using Microsoft.ClusterAwareUpdating;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evritra.Server.Honolulu.IBMgmt.CauPlugin
{
    public class WACUpdateOptions : ICauUpdateOptions
    {
        private const string CAU_UPDATE_JSON_NAME = "index.json";

        /// <summary>
        /// True when RootFolderPath is not a UNC path; index.json is then read on the node rather
        /// than by this process.
        /// </summary>
        public bool bLocalUpdates = false;

        public string JobId { get; set; }

        public int Simulate { get; set; }

        public string RootFolderPath { get; set; }

        public bool Force { get; set; }

        public string ServerUuid { get; set; }

        public string MachineName { get; private set; }


        public string OSHostName { get; set; }

        public string DisplayName { get; set; }
        public UpdateTypeEnum UpdateType;

        public string InBandLogFolderPath { get; private set; }

        public string InBandOneCLIExePath { get; private set; }

        public string InBandModulePath { get; private set; }

        public string InBandRepositoryPath { get; set; }

        /// <summary>
        /// Default only; the constructor replaces it with the path read through the remote session.
        /// </summary>
        public string m_appDataPath = "C:\\ProgramData\\Evritra\\HonoluluExtension";

        public string localCauPath = String.Empty;

        /// <summary>
        /// Keyed by lower-cased fix id; when a fix id repeats, the first component seen is kept and
        /// later ones are ignored.
        /// </summary>
        public Dictionary<string, CauUpdatePackage> updatePackages = new Dictionary<string, CauUpdatePackage>();

        public bool IsPermitSuspendBitLocker { get; set; }

        public WACUpdateOptions(string machineName, ISystemUpdateAdapter updateAdapter, CAUParameters parameters, ILogger logger)
        {
            MachineName = machineName;
            logger.Debug("_generateCauUpdateSetting");
            RootFolderPath = parameters.RootFolderPath;
            Simulate = parameters.Simulate;
            // For example, "D:\Updates" sets local mode and copies the path to localCauPath, while
            // "\\server\cau" leaves local mode off and is read with File.Exists and a FileStream.
            if (!RootFolderPath.StartsWith("\\\\"))
            {
                bLocalUpdates = true;
                localCauPath = RootFolderPath;
            }

            string indexJsonPath = Path.Combine(RootFolderPath, CAU_UPDATE_JSON_NAME);
            string json = null;
            using PowerShellRemote agentPowerShell = updateAdapter.GetPSSession();
            try
            {
                if (!agentPowerShell.IsConnected)
                {
                    agentPowerShell.connect();
                }

                m_appDataPath = AppConfig.GetAppDataPath(agentPowerShell);
                //we should not verify the package here.
                if (bLocalUpdates)
                {
                    if (agentPowerShell.IsFile(indexJsonPath))
                    {
                        // Single quotes are doubled so the path stays one PowerShell single-quoted
                        // literal; a folder named O'Neil becomes 'O''Neil'.
                        agentPowerShell.exec($"Get-Content -Path '{indexJsonPath.Replace("'", "''")}' | Out-Default");
                        json = MiscUtil.trimEOL(agentPowerShell.Output);
                    }
                    else
                    {
                        logger.Warn($"index.json {indexJsonPath} does not exist on {agentPowerShell.Host}, it may be a problem, or there is no Evritra system update required on the server");
                        // Returning here skips parsing and path resolution, so JobId, the in-band
                        // paths and the package dictionary keep their default values.
                        return;
                    }
                }
                else
                {
                    if (File.Exists(indexJsonPath))
                    {
                        using (StreamReader streamReader = new StreamReader(new FileStream(indexJsonPath, FileMode.Open, FileAccess.Read, FileShare.Read)))
                        {
                            json = streamReader.ReadToEnd();
                        }
                    }
                    else
                    {
                        throw new Exception($"For an CAU update on remote repository, the index.json {indexJsonPath} must exist.");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Failed to read index.json, {ex.Message}. {ex.StackTrace}");
                throw new ClusterUpdateException(
                    $"Failed to read index.json, {ex.Message}",
                    "EvritraCauJsonFailed",
                    System.Management.Automation.ErrorCategory.InvalidData);
            }
            try
            {
                JObject jobject = JsonUtil.loadJObject(json);
                JobId = jobject["jobId"].ToString();
                // TryParse leaves false for text that is not a boolean, but a missing key makes
                // ToString throw, which lands in the parse-failure catch below.
                bool Force = false;
                bool.TryParse(jobject["forceUpdate"].ToString(), out Force);
                bool IsPermitSuspendBitLocker = false;
                bool.TryParse(jobject["isPermitSuspendBitLocker"].ToString(), out IsPermitSuspendBitLocker);
                this.Force = Force;
                this.IsPermitSuspendBitLocker = IsPermitSuspendBitLocker;
                foreach (var serverToken in jobject["servers"] as JArray)
                {
                    var server = (JObject)serverToken;
                    string machine = server["osHostName"].ToString();
                    // Only the short host name is compared, case-insensitively; "
                    // Node1.example.local" becomes "Node1" and matches a MachineName of "node1".
                    machine = machine.Trim().Split('.')[0];
                    if (MachineName.Equals(machine, StringComparison.OrdinalIgnoreCase))
                    {
                        OSHostName = machine;
                        DisplayName = server["displayName"].ToString();
                        ServerUuid = server["serverUuid"].ToString();
                        foreach (var componentToken in (server["components"] as JArray))
                        {
                            JObject component = (JObject)componentToken;
                            string fixId = component["fixId"].ToString();
                            if (!updatePackages.ContainsKey(fixId.ToLower()))
                            {
                                var cup = new CauUpdatePackage();
                                cup.fixId = fixId;
                                cup.component = component["component"].ToString();
                                cup.updateTitle = component["updateTitle"].ToString();
                                // The explicit cast throws when userSelect is missing or not a
                                // boolean, which fails the whole parse.
                                cup.userSelect = (bool)component["userSelect"];
                                cup.updateDescription = component["updateDescription"].ToString();
                                cup.updateFiles = ((component["updateFiles"] as JArray).Select((x) => (string)x)).ToArray();
                                //skip uefi package without update files
                                if (fixId.Contains('/') && cup.updateFiles.Length == 0)
                                {
                                    continue;
                                }
                                cup.cauUpdateInfo = new UpdateInfo(MachineName, cup.fixId, cup.updateTitle, cup.updateDescription);
                                updatePackages.Add(cup.fixId.ToLower(), cup);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Failed to parse index.json, {ex.Message}. {ex.StackTrace}");
                throw new ClusterUpdateException(
                    $"Failed to parse index.json, {ex.Message}",
                    "EvritraCauJsonFailed",
                    System.Management.Automation.ErrorCategory.InvalidData);
            }
            // An empty result is only logged; construction still goes on to resolve the in-band
            // paths.
            if (updatePackages.Count == 0)
            {
                logger.Warn("Did not found any valid update package, the CAU update will be skipped");
            }

            // All three paths are resolved on the node through the same open session, before it is
            // disposed.
            InBandRepositoryPath = Path.Combine(AppConfig.GetAppDataPath(agentPowerShell), AppConfig.RepositoryFolder);
            InBandModulePath = Path.Combine(InBandModules.GetIBMgmtAppPath(agentPowerShell), InBandModules.IBMgmtMod);
            InBandOneCLIExePath = Path.Combine(OneCliUtil.GetOneCliAppPath(agentPowerShell), OneCliUtil.OneCliExe);

            // A missing module path throws a plain Exception, not a ClusterUpdateException.
            if (!agentPowerShell.TestPath(InBandModulePath))
            {
                throw new Exception($"Test path {InBandModulePath} failed.");
            }
            InBandLogFolderPath = null;
        }
    }
}
