/*
 * Builds the per-node updater that Cluster-Aware Updating asks for on each cluster machine. The
 * constructor keeps the cluster name, credential, raw argument table and cancellation token, and
 * parses the arguments once into Options. CreateUpdater reads those fields for every node. It
 * makes a fresh logger and a CauSystemUpdateAdapter, then picks an SBEUpdater or a WACUpdater from
 * Options.UpdateType. It gives the matching options object to the adapter and passes the same
 * adapter, logger and token to the updater. Before returning, it writes run and account
 * diagnostics to that logger.
 */
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.IBMgmt.CauPlugin.SBE;
using Evritra.Server.Honolulu.IBMgmt.CauPlugin.WAC;
using Evritra.Server.Honolulu.RestAPIs.SystemUpdate;
using Microsoft.ClusterAwareUpdating;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Management.Automation;
using System.Security.Principal;
using System.Threading;

namespace Evritra.Server.Honolulu.IBMgmt.CauPlugin
{
    /// <summary> Implements Evritra Update plugin for Cluster-aware updating api. </summary>
    [ClusterUpdatingPlugin("Evritra.LXCI.CauPlugin")]
    public sealed class CauPlugin : IClusterUpdatingPlugin
    {
        public const string CAU_ID_FILE = "evritraCau.id";

        public const string HCI_OS_NAME = "Microsoft Azure Stack HCI";
        public const string CHIPSET_10_1_18228_8176 = "intc-taldera_dd_chipset_inteldp-10.1.18228.8176_windows_x86-64";

        private string m_clusterName = null;
        private PSCredential m_credential = null;
        private Hashtable m_arguments = null;
        private CancellationToken m_cancelToken;
        public CAUParameters Options { get; private set; }

        /// <summary>
        /// Created once per plugin instance and logged by every CreateUpdater call, so log headers
        /// from all nodes served by one instance share this id while RunId comes from each call.
        /// </summary>
        private Guid cauPluginInstanceId = Guid.NewGuid();
        public CauPlugin(string clusterName, PSCredential credential, Hashtable arguments, CancellationToken cancelToken)
        {
            this.m_clusterName = clusterName;
            this.m_credential = credential;
            this.m_arguments = arguments;
            this.m_cancelToken = cancelToken;
            // Options is parsed from the same hashtable that CreateUpdater later logs key by key,
            // so raw and parsed values can be compared in the log.
            this.Options = CAUParameters.LoadFromHashtable(arguments);
        }

        /// <summary>
        /// Returns an updater bound to machineName and runId, or throws ClusterUpdateException when
        /// the SBE stage folder or the update root folder cannot be used.
        /// </summary>
        public IClusterNodeUpdater CreateUpdater(string machineName, Guid runId)
        {
            IClusterNodeUpdater updater;

            // new an instance of CauLogger and set the log path and log level
            CauLogger logger = new CauLogger();
            CauSystemUpdateAdapter systemUpdate = new CauSystemUpdateAdapter(machineName, this.Options, this.m_credential, logger);
            logger.SetLevel(this.Options.LogLevel, machineName);

            // Registers this node's logger with the LoggerWacPlugin singleton;
            // CauServerUpdateState.GetBmuUpdateStatus writes through that singleton rather than
            // taking a logger argument.
            LoggerWacPlugin.GetSingleton().setLogger(logger);

            string sbeStageRootPath = string.Empty;
            if (this.Options.UpdateType == UpdateTypeEnum.SBE)
            {
                // The stage root is read from the machine-level environment scope, not the process
                // or user scope, so it must be set system-wide on the machine running the plugin.
                sbeStageRootPath = Environment.GetEnvironmentVariable(SBEUpdateOptions.SBESTAGEROOTPATH, EnvironmentVariableTarget.Machine);
                if (string.IsNullOrEmpty(sbeStageRootPath))
                {
                    throw new ClusterUpdateException(string.Format("Could not get the enviroment variable $env:{0} on updater machine, please check the environment configuration", SBEUpdateOptions.SBESTAGEROOTPATH),
                        "MissingEnvironmentVariable", ErrorCategory.CloseError);
                }
                if (!Directory.Exists(sbeStageRootPath))
                {
                    throw new ClusterUpdateException(string.Format("The path {0} from $env:{1} does not exist",
                        sbeStageRootPath, SBEUpdateOptions.SBESTAGEROOTPATH),
                        "StageFolderNotExist", ErrorCategory.CloseError);
                }
                // Logs go beside the stage folder: for a stage root of C:\Stage\SBE,
                // GetDirectoryName gives C:\Stage and AppConfig.LogFolder is appended; this is set
                // before any Info call below.
                logger.LogFolder = Path.Combine(Path.GetDirectoryName(sbeStageRootPath), AppConfig.LogFolder);
            }

            //CAU plugin log start
            logger.Info("\n>>>>>>>>>>>>>>>>>>>> EvritraCauPlugin <<<<<<<<<<<<<<<<<<<<\n");
            logger.Info(string.Format("Assembly version {0} {1}", this.GetType().Assembly.GetName().Name, this.GetType().Assembly.GetName().Version));
            logger.Info(string.Format("InstanceId: {0}", cauPluginInstanceId.ToString("N")));
            logger.Info(string.Format("RunId: {0}", runId.ToString()));
            logger.Info(string.Format("ClusterName: {0}", this.m_clusterName));
            logger.Info(string.Format("LogLevel: {0}", logger.LogLevel));

            foreach (string key in this.m_arguments.Keys)
            {
                logger.Info(string.Format("Input parameter {0}: {1}", key, this.m_arguments[key]));
            }

            if (this.Options.UpdateType == UpdateTypeEnum.SBE)
            {
                SBEUpdateOptions option = new SBEUpdateOptions(machineName, sbeStageRootPath, systemUpdate, this.Options, runId, logger);

                // The adapter receives the options before the updater is built, so adapter and
                // updater share one SBEUpdateOptions instance.
                systemUpdate.SetOptions(option);
                updater = new SBEUpdater(option, systemUpdate, logger, m_cancelToken, runId, this.Options.Simulate, this.Options.Force);
                
            }
            else
            {
                #region First create a powershell session on the requested server.
                try
                {
                    // Only the non-SBE path needs RootFolderPath; the SBE path relies on the stage
                    // root instead.
                    if (string.IsNullOrWhiteSpace(Options.RootFolderPath))
                    {
                        var message = "The Evritra CAU Plugin requires a RootFolderPath argument which points to the update folder.";
                        logger.Error(message);
                        throw new ClusterUpdateException(message, "MissingUpdateFolderPathArg", ErrorCategory.InvalidArgument);
                    }
                    var rootdir = Path.GetFullPath(Options.RootFolderPath);

                    var option = new WACUpdateOptions(machineName, systemUpdate, this.Options, logger);
                    systemUpdate.SetOptions(option);

                    updater = new WACUpdater(option, systemUpdate, logger, m_cancelToken);
                }
                catch (Exception e)
                {
                    // Every exception from the try block, including the missing RootFolderPath one
                    // thrown above, is logged with its stack trace and re-raised as
                    // PowershellSessionCreateFailed with the original as inner exception.
                    logger.Error(string.Format("Fail to create a remote powershell session on node {0} with account {1}: {2}. {3}", machineName, (m_credential == null) ? "null" : m_credential.UserName, e.Message, e.StackTrace));
                    throw new ClusterUpdateException(
                        string.Format(CultureInfo.CurrentCulture,
                            "The Evritra CAU plugin was unable to create a powershll session on the cluster node \"{0}\". Check that the appropriate firewall rules are enabled on both this computer and the target node. The error received was a {1}: {2}",
                            machineName, e.GetType().Name, e.Message),
                            "PowershellSessionCreateFailed", ErrorCategory.OpenError, e);
                }
                #endregion
            }

            //for debug
            try
            {
                // Diagnostics only: the outer catch logs any failure here at Debug level, so
                // identity lookups never stop the already built updater from being returned.
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                logger.Info(string.Format("Current run-as account: {0}.", identity.Name));
                logger.Debug("This account belongs to group:");
                try
                {
                    // Group enumeration failures are swallowed so that Dispose below still runs.
                    foreach (var group in identity.Groups)
                    {
                        logger.Debug(group.Value);
                    }
                }
                catch (Exception) { }
                identity.Dispose();

                logger.Info(string.Format("Passed PSCredential is: {0}", m_credential == null ? "null" : m_credential.UserName));
                if (m_credential != null)
                {
                    logger.Debug(string.Format("PsCredential account {0} belongs groups:", m_credential.UserName));
                    // The identity is built from the credential's user name only to list its
                    // groups; if the lookup throws, the outer catch records it.
                    WindowsIdentity pidentity = new WindowsIdentity(m_credential.UserName);
                    try
                    {
                        foreach (var group in pidentity.Groups)
                        {
                            logger.Debug(group.Value);
                        }
                    }
                    catch (Exception) { }
                    pidentity.Dispose();
                }
            }
            catch (Exception e)
            {
                logger.Debug(string.Format("Exception: {0}. {1}", e.Message, e.StackTrace));
            }

            return updater;
        }

        /// <summary>
        /// Releases nothing; the plugin holds no disposable fields of its own.
        /// </summary>
        public void Dispose()
        {
        }

    }
}
