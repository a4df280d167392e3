/*
 * Builds the per-node settings for an SBE update run by querying the target node over a remote
 * PowerShell session. The constructor first reads the node's SBE local path and stage root from
 * machine environment variables. From these it derives the OneCLI, module and repository paths
 * under the node's Software folder. It then appends the platform name found for the node's machine
 * type to the repository path and checks that all three paths exist on the node. UpdateLogFolder
 * is called separately to fill InBandLogFolderPath from the saved stage root.
 */
using System;
using System.Linq;
using System.IO;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.ServerUpdate;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Utility;

namespace Evritra.Server.Honolulu.IBMgmt.CauPlugin.SBE
{
	public class SBEUpdateOptions : ICauUpdateOptions
	{
		public const string SBESTAGEROOTPATH = "SBEStageRootPath";
		public const string SBELOCALPATH = "SBELocalPath";

		public string JobId { get; private set; }
		public string MachineName { get; private set; }
		public bool Force { set; get; }
		public int Simulate { get; private set; }
		/// <summary>
		/// Always reports false, and the private setter discards any value.
		/// </summary>
		public bool IsPermitSuspendBitLocker
		{
			get { return false; }
			private set { }
		}

		private const string Software = "Software";
		
		public string InBandLogFolderPath { get; private set; }
		public string InBandOneCLIExePath { get; private set; }
		public string InBandModulePath { get; private set; }
		public string InBandRepositoryPath { get; private set; }
		/// <summary>
		/// Set during construction by InitEnvironmentVariables and read only by UpdateLogFolder.
		/// </summary>
		private string _sbeStageRootPath = string.Empty;

		private ILogger _logger;

		public SBEUpdateOptions(string machineName, string updaterSBERootPath, ISystemUpdateAdapter adapter, CAUParameters parameters, Guid runId, ILogger logger)
		{
			_logger = logger;

			using PowerShellRemote psr = adapter.GetPSSession(null);
			// The "N" format gives 32 hex digits with no hyphens, and UpdateLogFolder appends this
			// to a timestamp.
			JobId = runId.ToString("N");
			Force = parameters.Force;
			Simulate = parameters.Simulate;
			MachineName = machineName;

			// Runs before GetCSModel because it sets InBandRepositoryPath, which the next steps
			// extend with the platform folder.
			InitEnvironmentVariables(psr);

			string CSModel = GetCSModel(psr, updaterSBERootPath, logger);

			// For example, <local>\Software\<RepositoryFolder> becomes
			// <local>\Software\<RepositoryFolder>\<Platform>.
			InBandRepositoryPath = Path.Combine(InBandRepositoryPath, CSModel);

			logger.Debug("using path {0} {1}", "InBandRepositoryPath", InBandRepositoryPath);

			// Each of the three paths must exist on the node, and the first missing one aborts
			// construction with an exception.
			if (!psr.TestPath(InBandRepositoryPath))
			{
				throw new Exception(string.Format("Test path {0} failed.", InBandRepositoryPath));
			}
			if (!psr.TestPath(InBandModulePath))
			{
				throw new Exception(string.Format("Test path {0} failed.", InBandModulePath));
			}
			if (!psr.TestPath(InBandOneCLIExePath))
			{
				throw new Exception(string.Format("Test path {0} failed.", InBandOneCLIExePath));
			}
		}

		/// <summary>
		/// Reads both variables from the node's machine scope. SBEStageRootPath is required.
		/// SBELocalPath is used only when it is set and present on the node; otherwise the stage
		/// root replaces it.
		/// </summary>
		private void InitEnvironmentVariables(PowerShellRemote psr)
		{
			if (!psr.IsConnected)
				psr.connect();

			_logger.Info("Retrieving SBE enviroment variables");

			try
			{
				_logger.Debug("Retrieving enviroment variables {0}", SBELOCALPATH);

				string SBELocalPath = PowerShellBaseExtension.GetEnvironmentFromLocalMachine(psr, SBELOCALPATH);
				_logger.Debug("Get enviroment variables {0} value = {1}", SBELOCALPATH, SBELocalPath);

				_logger.Debug("Retrieving enviroment variables {0}", SBESTAGEROOTPATH);

				string sbeStageRootPath = PowerShellBaseExtension.GetEnvironmentFromLocalMachine(psr, SBESTAGEROOTPATH);
				_logger.Debug("Get enviroment variables {0} value = {1}", SBESTAGEROOTPATH, sbeStageRootPath);

				if (string.IsNullOrEmpty(sbeStageRootPath))
				{
					throw new Exception("Can not process SBE update. The environment variable SBEStageRootPath is not found.");
				}

				if (!string.IsNullOrEmpty(SBELocalPath) && psr.TestPath(SBELocalPath))
				{
					_logger.Info("Test {0}: {1} exist", SBELOCALPATH, SBELocalPath);
				}
				else
				{
					SBELocalPath = sbeStageRootPath;
					_logger.Warn("Test {0} unavailable. Use {1} {2} instead.", SBELOCALPATH, SBESTAGEROOTPATH, SBELocalPath);
				}
				_logger.Info("Using path {0}: {1}, {2}: {3}", SBELOCALPATH, SBELocalPath, SBESTAGEROOTPATH, sbeStageRootPath);
				_sbeStageRootPath = sbeStageRootPath;
				// All three in-band paths hang off <local>\Software, e.g.
				// <local>\Software\onecli\<OneCLI exe> and <local>\Software\ibmgmt\<module>.
				string softwarePath = Path.Combine(SBELocalPath, Software);

				InBandRepositoryPath = Path.Combine(softwarePath, AppConfig.RepositoryFolder);
				InBandOneCLIExePath = Path.Combine(softwarePath, "onecli", OneCliUtil.OneCliExe);
				InBandModulePath = Path.Combine(softwarePath, "ibmgmt", InBandModules.IBMgmtMod);

				_logger.Debug("using path {0} {1}", "InBandOneCLIExePath", InBandOneCLIExePath);
				_logger.Debug("using path {0} {1}", "InBandModulePath", InBandModulePath);
			}
			catch (Exception e)
			{
				_logger.Error(e.Message);
				_logger.Error(e.StackTrace);
				// A bare throw keeps the original stack trace for the caller after the message and
				// trace are logged.
				throw;
			}
		}

		/// <summary>
		/// Maps the node's machine type to a platform name using the server types file under the
		/// updater's own SBE root, not under the node's SBE path.
		/// </summary>
		private string GetCSModel(PowerShellRemote psr, string updaterSBERootPath, ILogger logger)
		{
			if (!psr.IsConnected)
				psr.connect();

			logger.Info("Querying CSModel.");

			// Item2 of the returned pair is the machine type used as the lookup key.
			string MT = psr.GetManufacturerMachineType().Item2;
			logger.Debug("Get MachineType: {0}.", MT);

			string ServerTypeFile = Path.Combine(updaterSBERootPath, Software, "ibmgmt", ServerTypes.ConfigFileName);
			logger.Debug("Reading {0}.", ServerTypeFile);

			ServerTypes serverTypes = ServerTypes.GetRemoteSingleton(ServerTypeFile);
			logger.Info("Read {0} complete.", ServerTypeFile);

			// Only the first match is used. No match means the machine type is unsupported, and a
			// match without a Platform is rejected too.
			var CSModel = serverTypes.GetServerTypes(new string[] { MT }).FirstOrDefault();

			if (CSModel == null)
			{
				throw new Exception(string.Format("Query ServerType {0} failed, not a supported machine type. See ServerTypes.conf", MT));
			}
			else if (string.IsNullOrEmpty(CSModel.Platform))
			{
				throw new Exception(string.Format("Reading the platform of {0} failed, not a supported platform. See ServerTypes.conf.", CSModel.MT));
			}

			// The platform name becomes the last folder of InBandRepositoryPath.
			return CSModel.Platform;
		}

		/// <summary>
		/// Builds &lt;parent of stage root&gt;\&lt;LogFolder&gt;\&lt;MachineName&gt;\&lt;UTC
		/// timestamp&gt;&lt;JobId&gt;, taking a fresh timestamp on each call.
		/// </summary>
		public void UpdateLogFolder()
		{
			string JobIdentifier = string.Format("{0}{1}", DateTime.UtcNow.ToString("yyyyMMddHHmmssZ"), this.JobId);

			//SBEStageRootPath: LocalPath/Software/onecli
			this.InBandLogFolderPath = Path.Combine(Path.GetDirectoryName(_sbeStageRootPath), AppConfig.LogFolder, this.MachineName, JobIdentifier);

			_logger.Debug("using path {0} {1}", "InBandLogFolderPath", this.InBandLogFolderPath);
		}
	}
}
