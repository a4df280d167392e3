/*
 * Runs one cluster-aware update job on a single node through a remote PowerShell session. The
 * session is opened in the constructor and shared by every phase until Dispose. Construction
 * copies the package list from the options and clears it when the node's job id file already holds
 * this job's id. ScanAsync drops installed and skipped packages and reports the rest. StageAsync
 * either accepts local files in place or copies the OneCLI zip and each package's files into a
 * repository folder on the node, recording that folder in the options. InstallAsync runs the base
 * install and then writes the job id to the node, so a rerun of the same job is skipped.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Management.Automation;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Utility;
using Evritra.Server.Honolulu.Common.Repository;
using Microsoft.ClusterAwareUpdating;


namespace Evritra.Server.Honolulu.IBMgmt.CauPlugin
{
	namespace WAC
	{
		using Evritra.Server.Honolulu.Common.ServerUpdate;

		public class WACUpdater : Updater
		{
			/// <summary>
			/// Stays at its default when the constructor returns early for an empty JobId.
			/// </summary>
			private CancellationToken m_cancelToken;
			private WACUpdateOptions options;
			private PowerShellRemote m_psRemote;
			private CauLogger _logger;

			public WACUpdater(WACUpdateOptions options, ISystemUpdateAdapter updateAdapter, CauLogger logger, CancellationToken cancelToken) : base(options, updateAdapter, logger, cancelToken)
			{
				this.options = options;
				_logger = logger;
				_logger.Info("Initialize WACUpdater");
				_logger.Info($"RootfolderPath={options.RootFolderPath}, simulate={options.Simulate}");

				if (string.IsNullOrEmpty(options.MachineName))
				{
					_logger.Error("Parameter machine is null or empty.");
					throw new ArgumentException("Parameter machine cannot be null or empty.");
				}
				try
				{
					// Opened before the JobId check, so a constructed updater always holds a
					// session for Dispose. A failure is rethrown as a ClusterUpdateException that
					// names the node.
					m_psRemote= updateAdapter.GetPSSession(null);
				}
				catch (Exception ex)
				{
					_logger.Error(
						$"Fail to create a remote powershell session on node {options.MachineName}: {ex.Message}. {ex.StackTrace}");
					throw new ClusterUpdateException(
						string.Format(CultureInfo.CurrentCulture,
							"The Evritra CAU plugin was unable to create a powershll session on the cluster node \"{0}\". Check that the appropriate firewall rules are enabled on both this computer and the target node. The error received was a {1}: {2}", options.MachineName, ex.GetType().Name, ex.Message), "PowershellSessionCreateFailed", ErrorCategory.OpenError, ex);
				}
				if (string.IsNullOrEmpty(options.JobId))
				{
					_logger.Warn("Checked the JobId is null, no update will be applied for this machine.");
					// With no JobId, the package list is not copied from the options and the
					// earlier-run check is skipped.
					return;
				}

				if (string.IsNullOrEmpty(options.RootFolderPath))
				{
					_logger.Error("Parameter rootFolderPath is null or empty.");
					throw new ArgumentException("Parameter rootFolderPath cannot be null or empty.");
				}

				m_cancelToken = cancelToken;

				// Builds a new dictionary, so later filtering and clearing do not change
				// options.updatePackages itself.
				UpdatePackages = options.updatePackages.ToDictionary(m => m.Key, m => m.Value);
				// Needs m_psRemote and UpdatePackages set above, since a match clears the
				// dictionary just built.
				_CheckIfCauAlreadyExecuted();
			}

			public override async Task ScanAsync(IScanCallback scanCallback)
			{
				try
				{
					_logger.Info("_DoScan begin");

					if (!m_psRemote.IsConnected)
						m_psRemote.connect();

					// Keeps only packages not yet Installed or Skipped. Each remaining package is
					// reset to NotStaged and reported as applicable; for example, three packages
					// with one Installed give two reports.
					UpdatePackages = UpdatePackages.Where(update => update.Value.state != PsmUpdateTask.UpdateInstallationState.Installed
																 && update.Value.state != PsmUpdateTask.UpdateInstallationState.Skipped)
										.ToDictionary(m => m.Key, m => m.Value);
					_logger.Info($"{UpdatePackages.Count} update detected");

					foreach (CauUpdatePackage update in UpdatePackages.Values)
					{
						_logger.Info($"scanCallback.ReportApplicableUpdate: {update.cauUpdateInfo}");
						update.state = PsmUpdateTask.UpdateInstallationState.NotStaged;
						scanCallback.ReportApplicableUpdate(update.cauUpdateInfo);
					}
				}
				catch (Exception e)
				{
					_logger.Error($"Scan failed: {e.Message}. {e.StackTrace}");
					throw new ClusterUpdateException(
							string.Format(CultureInfo.CurrentCulture,
								"Scanning node \"{0}\" failed: {1}", options.MachineName, e.Message), "ScanFailed", ErrorCategory.NotSpecified, e);
				}
				finally
				{
					_logger.Info("_DoScan end");
				}
				// Awaiting a completed task lets the method finish synchronously while keeping the
				// async signature.
				await Task.CompletedTask;
			}

			public override async Task StageAsync(IStageCallback stageCallback)
			{
				try
				{
					// Staging runs on a thread pool task, and the token only stops it from
					// starting if cancellation comes first. Any error, including one from
					// _DoStaging, is wrapped with the node name.
					await Task.Factory.StartNew(() => _DoStaging(stageCallback), m_cancelToken);
				}
				catch (Exception e)
				{
					_logger.Error($"Stage failed: {e.Message}. {e.StackTrace}");
					throw new ClusterUpdateException(
							string.Format(CultureInfo.CurrentCulture,
								"Staging node \"{0}\" failed: {1}", options.MachineName, e.Message), "StageFailed", ErrorCategory.NotSpecified, e);
				}
			}

			private void _DoStaging(IStageCallback stageCallback)
			{
				if (!m_psRemote.IsConnected)
					m_psRemote.connect();

				_logger.Info("_DoStaging begin");
				
				_logger.Info($"cau update count={UpdatePackages.Count}");
				// An empty package list stages nothing and reports nothing.
				if (UpdatePackages.Count > 0)
				{
					// CAU premium solution for WAC standalone scenario, need to download update packge remotely.
					if (options.bLocalUpdates)
					{
						// Local updates are used in place from RootFolderPath, so each package is
						// reported as staged without any copying.
						options.localCauPath = options.RootFolderPath;
						options.InBandRepositoryPath = options.RootFolderPath;
						_logger.Info("Skip downloading update files since it is local updates.");
					
						foreach (CauUpdatePackage pkg in UpdatePackages.Values)
						{
							UpdateStagingResult stagingResult = new UpdateStagingResult(pkg.cauUpdateInfo, ResultCode.Succeeded, 0, DateTime.UtcNow);
							_logger.Info($"stageCallback.ReportStagingResult: {stagingResult}");
							stageCallback.ReportStagingResult(stagingResult);
						}
					}
					else
					{
						_logger.Info($"Copy update files from share folder {options.RootFolderPath} to target cluster node.");
						string srcZipFilePath = Path.Combine(options.RootFolderPath, OneCliUtil.OneCliZipFileName);
						string srcRoot = options.RootFolderPath;
						string defaultRepositoryPath = Path.Combine(options.m_appDataPath, AppConfig.RepositoryFolder);
						string suffix = DateTime.UtcNow.ToString("yyyyMMddHHmmssZ");
						string timestampedRepositoryPath = defaultRepositoryPath + suffix;
						// Removing the old repository first keeps stale files out. A removal
						// failure only logs a warning and is caught by the TestPath below.
						try
						{
							_logger.Debug($"Try to remove folder {defaultRepositoryPath}");
							m_psRemote.RemoveDirectory(defaultRepositoryPath);
						}
						catch (Exception e)
						{
							_logger.Warn($"Failed to remove folder {defaultRepositoryPath}, {e.Message}");
						}
						// If the folder still exists, a sibling is used whose name is the default
						// path with the UTC timestamp appended and no separator. Only this branch
						// also sets InBandRepositoryPath.
						if (m_psRemote.TestPath(defaultRepositoryPath))
						{
							_logger.Info($"Folder {defaultRepositoryPath} cannot be reused, use {timestampedRepositoryPath} instead");
							m_psRemote.CreateDirectory(timestampedRepositoryPath);
							options.localCauPath = timestampedRepositoryPath;
							options.InBandRepositoryPath = timestampedRepositoryPath;
						}
						else
						{
							_logger.Debug($"Reuse folder {defaultRepositoryPath}");
							m_psRemote.CreateDirectory(defaultRepositoryPath);
							options.localCauPath = defaultRepositoryPath;
						}
						string repositoryPath = options.localCauPath;

						string destZipFilePath = Path.Combine(options.localCauPath, OneCliUtil.OneCliZipFileName);
						// The OneCLI zip goes to the repository root on the node, next to the
						// package files.
						m_psRemote.CopyFileToRemote(srcZipFilePath, destZipFilePath, 3, false);
						_logger.Info($"Copy {srcZipFilePath} to {destZipFilePath}");

						foreach (CauUpdatePackage pkg in UpdatePackages.Values)
						{
							// The first listed file is parsed from the share as the package
							// descriptor, to learn its flavor and payload name.
							if (pkg.updateFiles.Count() > 0)
							{
								string pkgFile = Path.Combine(srcRoot, pkg.updateFiles[0]);
								UpdatePackage updatePkg = UpdatePackage.ParseFromFile(pkgFile, false, true);
								var payloadFile = updatePkg.UpdateFilesFound.FirstOrDefault(m => m.isPayload());
								foreach (string file in pkg.updateFiles)
								{
									string srcFilePath = Path.Combine(srcRoot, file);
									string destFilePath = Path.Combine(repositoryPath, file);
									// For a UDP package whose payload entry exists, the file named
									// as Payload is placed under PayloadRelativePath. Every other
									// file keeps its relative path under the repository.
									if (updatePkg.Flavor == UpdatePackageFlavor.UDP
										&& payloadFile != null
										&& string.Equals(updatePkg.Payload, file))
									{
										// zip-format user defined package. So, copy files under Payload sub folder.
										destFilePath = Path.Combine(repositoryPath, updatePkg.PayloadRelativePath, file);
									}
									m_psRemote.CopyFileToRemote(srcFilePath, destFilePath, 3, false);
									_logger.Info($"Copy {srcFilePath} to {repositoryPath}");
								}
							}
							// Every package is reported as succeeded after its files are copied,
							// including a package with no files.
							UpdateStagingResult stagingResult = new UpdateStagingResult(pkg.cauUpdateInfo, ResultCode.Succeeded, 0, DateTime.UtcNow);
							_logger.Info($"stageCallback.ReportStagingResult: {stagingResult}");
							stageCallback.ReportStagingResult(stagingResult);
						}
					}
				}
				_logger.Info("_DoStaging end");
			}

			public override async Task InstallAsync(IInstallCallback installCallback)
			{
				try
				{
					// StartNew with an async lambda returns a Task of Task, and Unwrap makes the
					// await wait for the inner install and surface its exceptions. LongRunning
					// asks the scheduler for a dedicated thread.
					await Task.Factory.StartNew(async () =>
					{
						await base.InstallAsync(installCallback);

						if (!m_psRemote.IsConnected)
							m_psRemote.connect();

						try
						{
							// The job id is written only after base.InstallAsync returns without
							// throwing. A write failure is only logged, but then the next run of
							// this job is not skipped.
							_logger.Info($"Cau job {options.JobId} is completed successfully, record it in evritraCau.id.");
							// Both the id and the path sit inside single quotes, so _EscapePs
							// doubles any quote they contain.
							m_psRemote.exec($"'{_EscapePs(options.JobId)}' | Out-File '{_EscapePs(Path.Combine(options.m_appDataPath, CauPlugin.CAU_ID_FILE))}'", false, 1, null, null);
						}
						catch (Exception e)
						{
							_logger.Error($"Exception: {e.Message}. {e.StackTrace}");
						}
					}, m_cancelToken, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
				}
				catch (Exception e)
				{
					_logger.Error($"Install failed: {e.Message}. {e.StackTrace}");
					throw new ClusterUpdateException(
							string.Format(CultureInfo.CurrentCulture,
								"Installing updates on node \"{0}\" failed: {1}", Options.MachineName, e.Message), "InstallFailed", ErrorCategory.NotSpecified, e);
				}
				finally
				{
					// reset force flag to false since it is one-time activity. No impact to install repeatedly.
					Options.Force = false;
					_logger.Info("Install exit");
				}
			}

			public override void Dispose()
			{
				_logger.Debug("WACCauUpdater.Dispose");

				// Clearing the field makes a second Dispose call skip the session.
				if (m_psRemote != null)
				{
					m_psRemote.Dispose();
					m_psRemote = null;
				}
			}

			private void _CheckIfCauAlreadyExecuted()
			{
				_logger.Debug("_CheckIfCauAlreadyExecuted");

				try
				{
					if (!m_psRemote.IsConnected)
						m_psRemote.connect();

					// Reads the id file that InstallAsync writes at the end of a successful job.
					string lastJobIdFilePath = Path.Combine(options.m_appDataPath, CauPlugin.CAU_ID_FILE);
					// Doubled braces in the interpolated string produce literal PowerShell braces.
					// If the file is missing, the script prints nothing.
					string script = $"if((Test-Path '{_EscapePs(lastJobIdFilePath)}' -PathType Leaf)) {{ Get-Content -Path '{_EscapePs(lastJobIdFilePath)}' | Out-Default }}";
					m_psRemote.exec(script, false, 1, null, null);

					string id = MiscUtil.trimEOL(m_psRemote.Output);
					_logger.Info($"Get-Content -Path {lastJobIdFilePath}, {id}");

					// The match ignores case. On a match every package is dropped, so ScanAsync
					// reports nothing for this node.
					if (options.JobId.Equals(id, StringComparison.OrdinalIgnoreCase))
					{
						UpdatePackages.Clear();
						_logger.Info($"Current CAU job {options.JobId} was already executed successfully on {options.MachineName}, skip it.");
					}
				}
				catch (Exception e)
				{
					// A failed check only warns and leaves the packages in place, so the job runs
					// again.
					_logger.Warn($"Fail to check if cau already executed: {e.Message}. {e.StackTrace}");
				}
			}

			private static string _EscapePs(string value)
			{
				// Doubles single quotes for a PowerShell single-quoted literal, e.g. a'b becomes
				// a''b. Null stays null.
				return value?.Replace("'", "''");
			}
		}
	}
}
