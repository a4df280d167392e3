/*
 * Checks for and installs updates to locally stored components from a single payload zip, which is
 * either downloaded or bundled beside the assembly. checkUpdates and installUpdates pass the
 * payload path to each updater. An updater extracts the entry whose name matches its LocalFilePath
 * file name into a registered temp file, reads a version from it through parse, and compares that
 * with its installed Version before replacing its local copy and logging an update record.
 * InBandModules is the concrete updater: it keeps a zip of management modules in the app data
 * folder, reports the zip's version, hashes and per-file details, and pushes it to remote hosts
 * over a PowerShell session.
 */
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Net;
using Evritra.Server.Honolulu.Common.Utility;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;

namespace Evritra.Server.Honolulu.Common
{
	/// <summary>
	/// Subclasses supply the component name, title, local path, parse and replaceLocalFile; the
	/// base versions return null or do nothing.
	/// </summary>
	[Serializable]
	public class AppUpdateAbstract : AppUpdateIf
	{
		protected string _version = null;

		public string Version => this._version;

		public virtual string UpdateComponentName => null;

		public virtual string UpdateTitle => null;

		public virtual string LocalFilePath => null;

		public static string payloadName => "Lxci4WacV2_Updates";

		/// <summary>
		/// The payload shipped next to the running assembly, which InBandModules.load uses to seed
		/// or refresh its local copy without network access.
		/// </summary>
		public static string InitUpdatesPayload => Path.Combine(AppConfig.AppRootPath, string.Format("{0}.zip", payloadName));

		public static string OnlinePayloadUrl => string.Format("https://download.vendor.example/servers/{0}.zip", payloadName);

		/// <summary>
		/// A single entry holding the payload download address with any query and fragment
		/// stripped, a description, and no test delegate; it is exposed through
		/// InternetConnections.
		/// </summary>
		private static readonly Tuple<string, string, InternetAccess.TestInternetConnectionDelegate>[] _internetConnections =
			new Tuple<string, string, InternetAccess.TestInternetConnectionDelegate>[]
			{
				Tuple.Create<string, string, InternetAccess.TestInternetConnectionDelegate>(
					(new Uri(OnlinePayloadUrl)).GetLeftPart(UriPartial.Path), "Download App update package", null),
			};

		/// <summary>
		/// Returns (version, details) for a component file; checkUpdate and installUpdate use only
		/// Item1.
		/// </summary>
		public virtual Tuple<string, object> parse(string filePath)
		{
			return null;
		}

		public virtual void replaceLocalFile(string srcFilePath)
		{
		}

		public virtual AppUpdate checkUpdate(string payloadZipFilePath)
		{
			var updateResult = new AppUpdate(this.UpdateComponentName) { installedVersion = this.Version, title = this.UpdateTitle };
			var fileTemp = AppConfig.GetTempFileName();
			// The temp path is registered before use, so if the cleanup in finally never runs,
			// cleanExpiredTMP removes the file after AppConfig.EXPIRED_SECONDS (300).
			AppRuntime.GetSingleton().addTMP(Path.GetFileName(fileTemp), null, AppConfig.EXPIRED_SECONDS);

			try
			{
				// Only the payload entry named like this component's local file is extracted, and
				// it goes to the temp path.
				ZipUtil.extractFromZipArchive(payloadZipFilePath, new KeyValuePair<string, string>(Path.GetFileName(this.LocalFilePath), fileTemp));

				var onlineVersion = (this.parse(fileTemp) == null ? string.Empty : this.parse(fileTemp).Item1);
				// A version is offered when nothing is installed yet (Version is null) or when
				// compareVersion(packaged, installed) is positive; otherwise version stays null,
				// meaning there is no update.
				updateResult.availableUpdate.version = ((this.Version == null || MiscUtil.compareVersion(onlineVersion, this.Version) > 0) ? onlineVersion : null);
				updateResult.availableUpdate.result = AppUpdate.UpdateCheckResult.Success;
				updateResult.availableUpdate.message = null;
			}
			catch (Exception ex)
			{
				// Any exception during extraction or parsing is returned as an Error result with
				// its message instead of being thrown.
				updateResult.availableUpdate.version = null;
				updateResult.availableUpdate.result = AppUpdate.UpdateCheckResult.Error;
				updateResult.availableUpdate.message = string.Format("Failed to check update: {0}", ex.Message);
			}
			finally
			{
				AppRuntime.GetSingleton().deleteTMP(Path.GetFileName(fileTemp), fileTemp);
			}

			return updateResult;
		}

		/// <summary>
		/// Extracts this component's entry from the payload and refuses anything not newer than
		/// Version; otherwise it logs a history record and hands the temp file to replaceLocalFile.
		/// When the packaged version is not newer, bQuietOnVersionComparison decides between
		/// logging and returning quietly or logging an error and throwing. installUpdates passes
		/// false so its caller sees the reason.
		/// </summary>
		public virtual void installUpdate(string payloadZipFilePath, string updateMethod = AppRuntime.AppUpdateAuto, bool bQuietOnVersionComparison = true)
		{
			var fileTemp = AppConfig.GetTempFileName();
			AppRuntime.GetSingleton().addTMP(Path.GetFileName(fileTemp), null, AppConfig.EXPIRED_SECONDS);

			try
			{
				var fileFound = ZipUtil.extractFromZipArchive(payloadZipFilePath, new KeyValuePair<string, string>(Path.GetFileName(this.LocalFilePath), fileTemp));
				// An empty result means the payload has no entry for this component.
				if (fileFound.Length == 0)
				{
					var msg = string.Format("Failed to install the update for the update was not found: {0}", Path.GetFileName(this.LocalFilePath));
					LoggerWacPlugin.GetSingleton().Logger.Error(msg);
					throw new Exception(msg);
				}

				var onlineVersion = (this.parse(fileTemp) == null ? string.Empty : this.parse(fileTemp).Item1);
				if (MiscUtil.compareVersion(onlineVersion, this.Version) <= 0)
				{
					var msg = string.Format("Failed to install the update for the installed version is newer: {0}", Path.GetFileName(this.LocalFilePath));
					if (bQuietOnVersionComparison)
					{
						LoggerWacPlugin.GetSingleton().Logger.Info(msg);
						return;
					}
					else
					{
						LoggerWacPlugin.GetSingleton().Logger.Error(msg);
						throw new Exception(msg);
					}
				}

				// The history record is written before the local file is replaced, so the record
				// remains even if replaceLocalFile throws.
				AppRuntime.GetSingleton().addUpdateRecord(this.UpdateTitle, this.Version, onlineVersion, updateMethod);
				this.replaceLocalFile(fileTemp);
			}
			finally
			{
				AppRuntime.GetSingleton().deleteTMP(Path.GetFileName(fileTemp), fileTemp);
			}
		}

		private static string downloadPayloadFile()
		{
			var filePath = AppConfig.GetTempFileName();
			HttpClient.DownloadFileEx(OnlinePayloadUrl, filePath, 10 * 60 * 1000, true);
			return filePath;
		}

		public static AppUpdate[] checkUpdates(params AppUpdateAbstract[] updaters)
		{
			var appUpdates = new List<AppUpdate>();
			// The online payload is downloaded once, and every updater checks against the same
			// file; it is deleted afterwards even if a check throws.
			var filePath = AppUpdateAbstract.downloadPayloadFile();
			AppRuntime.GetSingleton().addTMP(Path.GetFileName(filePath), null, AppConfig.EXPIRED_SECONDS);
			try
			{
				foreach (var updater in updaters)
				{
					appUpdates.Add(updater.checkUpdate(filePath));
				}
			}
			finally
			{
				AppRuntime.GetSingleton().deleteTMP(Path.GetFileName(filePath), filePath);
			}

			return appUpdates.ToArray();
		}

		public static AppUpdate.UpdateResult[] installUpdates(string filePath, string updateMethod, params AppUpdateAbstract[] updaters)
		{
			// A caller-supplied payload is left in place; only a payload downloaded here is
			// deleted at the end.
			var toClean = string.IsNullOrEmpty(filePath);
			filePath = (toClean ? AppUpdateAbstract.downloadPayloadFile() : filePath);

			var results = new List<AppUpdate.UpdateResult>();
			try
			{
				foreach (var updater in updaters)
				{
					var result = new AppUpdate.UpdateResult(updater.UpdateComponentName);

					try
					{
						// Each updater runs in its own try, so one failure is recorded as Error
						// with its message and the remaining updaters still run.
						updater.installUpdate(filePath, updateMethod, false);
						result.result = AppUpdate.UpdateResult.Success;
						result.message = null;
					}
					catch (Exception ex)
					{
						result.result = AppUpdate.UpdateResult.Error;
						result.message = ex.Message;
					}

					results.Add(result);
				}
			}
			finally
			{
				if (toClean)
				{
					AppRuntime.GetSingleton().deleteTMP(Path.GetFileName(filePath), filePath);
				}
			}

			return results.ToArray();
		}

		public static string ModuleName => "AppUpdate";

		public static Tuple<string, string, InternetAccess.TestInternetConnectionDelegate>[] InternetConnections => _internetConnections;
	}

	/// <summary>
	/// Check result for one component, serialised by ToJSON as component, title and
	/// installedVersion plus an availableUpdate object holding version, result and message.
	/// </summary>
	[Serializable]
	public class AppUpdate : IJsonifiable
	{

		private string _component = null;

		public string component => this._component;

		public string title { get; set; }

		public string installedVersion { get; set; }

		public AvailableUpdate availableUpdate { get; set; }

		public AppUpdate(string component)
		{
			this._component = component;
			this.availableUpdate = new AvailableUpdate();
		}

		[Serializable]
		public class UpdateCheckResult
		{
			public static readonly string Success = "Success";

			public static readonly string Error = "Error";
		}

		[Serializable]
		public class UpdateResult : IJsonifiable
		{
			public string component { get; set; }

			private string _result = null;

			public string result
			{
				get { return _result; }
				set
				{
					// Only the exact, case-sensitive Success or Error strings are accepted; null
					// or any other value throws. Until it is set, result stays null.
					if (value == null || (!value.Equals(UpdateResult.Success) && !value.Equals(UpdateResult.Error)))
					{
						throw new Exception(string.Format("Illeagal parameter: {0}", value));
					}
					_result = value;
				}
			}

			public string message { get; set; }

			public static readonly string Success = "Success";

			public static readonly string Error = "Error";

			public UpdateResult(string component)
			{
				this.component = component;
			}

			public JObject ToJSON(params object[] args)
			{
				return new JObject()
				{
					["component"] = component,
					["result"] = result,
					["message"] = message,
				};
			}
		}

		[Serializable]
		public class AvailableUpdate
		{
			public string version { get; set; }

			private string _result = null;

			public string result
			{
				get { return _result; }
				set
				{
					if (value == null || (!value.Equals(UpdateCheckResult.Success) && !value.Equals(UpdateCheckResult.Error)))
					{
						throw new Exception(string.Format("Illeagal parameter: {0}", value));
					}
					_result = value;
				}
			}

			public string message { get; set; }
		}

		public JObject ToJSON(params object[] args)
		{
			return new JObject()
			{
				["component"] = component,
				["title"] = title,
				["installedVersion"] = installedVersion,
				["availableUpdate"] = new JObject()
				{
					["version"] = availableUpdate.version,
					["result"] = availableUpdate.result,
					["message"] = availableUpdate.message
				}
			};
		}
	}

	/// <summary>
	/// Updater for the zip of in-band management modules kept in the app data folder. The loaded
	/// version and per-file details are cached in _version and _valueEntries, and _cfLocker guards
	/// them together with the zip file itself.
	/// </summary>
	[Serializable]
	public class InBandModules : AppUpdateAbstract
	{
		private Newtonsoft.Json.Linq.JArray _valueEntries = new Newtonsoft.Json.Linq.JArray();

		private static readonly object _cfLocker = new object();

		/// <summary>
		/// Per-instance re-entry flag. The singleton's load can reach its own load again through
		/// installUpdate, replaceLocalFile and _singleton.load, and this flag makes the inner call
		/// return at once.
		/// </summary>
		private bool _isLoading = false;

		private static readonly object _loadingLocker = new object();

		public static readonly string IBMgmtCom = "Evritra.Server.Honolulu.Common.dll";

		public static readonly string IBMgmtCau = "Evritra.Server.Honolulu.IBMgmt.CauPlugin.dll";

		public static readonly string IBMgmtMod = "Evritra.Server.Honolulu.IBMgmt.Mod.dll";

		public static readonly string IBMgmtExe = "Evritra.Server.Honolulu.IBMgmt.Tool.exe";

		public static readonly string[] IBMgmtFiles = new string[] { IBMgmtCom, IBMgmtCau, IBMgmtMod, IBMgmtExe };

		private static InBandModules _singleton = null;

		private static readonly object _sgtnLocker = new object();

		/// <summary>
		/// Seeds the local zip from the bundled payload when it is missing and caches its version
		/// and file list. It then tries the bundled payload once more, so a newer bundled copy
		/// replaces an older local one; any failure in that second attempt is ignored. Errors from
		/// the first part are logged as fatal and rethrown.
		/// </summary>
		public void load()
		{
			var loading = false;
			try
			{
				lock (_loadingLocker)
				{
					if (_isLoading)
					{
						return;
					}
					// loading records that this call set the flag, so the finally block clears it
					// only for the call that owns it, not for one that returned early.
					_isLoading = loading = true;
				}

				lock (_cfLocker)
				{
					if (!File.Exists(this.LocalFilePath))
					{
						installUpdate(InitUpdatesPayload);
					}

					var ibMgmt = this.parse(this.LocalFilePath);

					_version = ibMgmt.Item1;
					_valueEntries = ibMgmt.Item2 as Newtonsoft.Json.Linq.JArray;

					try
					{
						installUpdate(InitUpdatesPayload);
						ibMgmt = this.parse(this.LocalFilePath);
						_version = ibMgmt.Item1;
						_valueEntries = ibMgmt.Item2 as Newtonsoft.Json.Linq.JArray;
					}
					catch (Exception)
					{
					}
				}
			}
			catch (Exception ex)
			{
				LoggerWacPlugin.GetSingleton().Logger.Fatal("Error while loading IB module file \"{0}\": {1}\n{2}", this.LocalFilePath, ex.Message, ex.StackTrace);
				throw;
			}
			finally
			{
				lock (_loadingLocker)
				{
					if (loading)
					{
						_isLoading = false;
					}
				}
			}
		}

		public JObject getInfo()
		{
			// Size and SHA-256 are recomputed from the zip on disk on every call, while version
			// and files come from the last load.
			lock (_cfLocker)
			{
				var json = new JObject()
				{
					["version"] = this.Version,
					["size"] = new FileInfo(LocalFilePath).Length,
					["sha256sum"] = MiscUtil.sha256file(LocalFilePath),
					["files"] = this._valueEntries,
				};
				return json;
			}
		}

		public override string UpdateComponentName => "InBandModules";

		public override string UpdateTitle => "Evritra In-band Management PowerShell Modules";

		/// <summary>
		/// Resolves to InBandModules.zip in the app data folder; its file name also selects the
		/// matching entry in the payload zip.
		/// </summary>
		public override string LocalFilePath => Path.Combine(AppConfig.GetAppDataPath(), string.Format("{0}.zip", this.UpdateComponentName));

		/// <summary>
		/// Each entry is extracted to the temp folder under its bare name, measured and hashed,
		/// then deleted again; .dll and .exe entries also get their file version. The returned
		/// version comes from the first entry whose name ends with the IBMgmtMod name, and it stays
		/// null if there is no such entry.
		/// </summary>
		public override Tuple<string, object> parse(string filePath)
		{
			string version = null;
			var fileEntries = new Newtonsoft.Json.Linq.JArray();
			using (var archive = ZipFile.Open(filePath, ZipArchiveMode.Read))
			{
				foreach (var entry in archive.Entries)
				{
					var file = Path.Combine(AppConfig.GetAppTempPath(), entry.Name);
					entry.ExtractToFile(file, true);
					// Registering the extracted file keeps it covered by the expiry sweep if the
					// deleteTMP below is never reached.
					AppRuntime.GetSingleton().addTMP(entry.Name, null, AppConfig.EXPIRED_SECONDS);

					// Document: ZipArchiveEntry.ExternalAttributes Property
					// Gets the external attributes of this entry in Unix file permissions.
					// Remarks: The order of the values in a zip archive entry is different from their order in ZipArchiveEntry.ExternalAttributes.
					//          In the ZipArchiveEntry.ExternalAttributes value, the value of the owner entry (for example, RW) is followed by the value of the group (RW) and the value of anyone (R).
					//          In the programming experiences, the "unix file permissions" maybe not reliable to check the executable bit.
					// We choose check the display name of zip entry by use a heuristic algorithm.
					string entryVersion = string.Empty;
					if (entry.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || entry.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
					{
						entryVersion = FileVersionInfo.GetVersionInfo(file).FileVersion;
					}

					fileEntries.Add(new JObject()
					{
						["fileName"] = entry.Name,
						["size"] = new FileInfo(file).Length,
						["version"] = entryVersion,
						["sha256sum"] = MiscUtil.sha256file(file),
					});

					if (string.IsNullOrEmpty(version) && entry.Name.EndsWith(IBMgmtMod, StringComparison.OrdinalIgnoreCase))
					{
						version = FileVersionInfo.GetVersionInfo(file).FileVersion;
					}
					AppRuntime.GetSingleton().deleteTMP(entry.Name, file);
				}
			}
			return Tuple.Create<string, object>(version, fileEntries);
		}

		public override void replaceLocalFile(string srcFilePath)
		{
			lock (_cfLocker)
			{
				File.Copy(srcFilePath, this.LocalFilePath, true);
			}

			// After the zip is replaced, an existing singleton reloads so its cached version and
			// file list match the new file. When this runs inside that singleton's own load, the
			// re-entry flag makes the call return immediately.
			lock (_sgtnLocker)
			{
				if (_singleton != null)
				{
					_singleton.load();
				}
			}
		}

		public static string GetIBMgmtAppPath(PowerShell ps = null)
		{
			var appData = (ps == null ? AppConfig.GetAppDataPath() : AppConfig.GetAppDataPath(ps));
			var dirPath = Path.Combine(appData, "ibmgmt");
			return SysUtil.CreateDirectory(dirPath, ps);
		}

		public static string GetIBMgmtDataPath(PowerShell ps = null)
		{
			var appData = (ps == null ? AppConfig.GetAppDataPath() : AppConfig.GetAppDataPath(ps));
			var dirPath = Path.Combine(appData, "ibdata");
			return SysUtil.CreateDirectory(dirPath, ps);
		}

		public static string GetIBMgmtServiceDataPath(PowerShell ps = null)
		{
			var dataPath = InBandModules.GetIBMgmtDataPath(ps);
			var dirPath = Path.Combine(dataPath, "serviceData");
			return SysUtil.CreateDirectory(dirPath, ps);
		}

		public static bool TestIBMgmtFilesExist(PowerShell ps, string destinationDirPath = null)
		{
			if (destinationDirPath == null)
			{
				destinationDirPath = InBandModules.GetIBMgmtAppPath(ps);
			}

			// Only the IBMgmtMod file is checked, as a marker for the whole set.
			var ibPath = Path.Combine(destinationDirPath, InBandModules.IBMgmtMod);
			return ps.TestPath(ibPath);
		}

		// For IBMgmt files testing.
		public static string[] TestFileLocked(PowerShell ps, string destinationDirPath = null)
		{
			if (destinationDirPath == null)
			{
				destinationDirPath = InBandModules.GetIBMgmtAppPath(ps);
			}

			// Returns the bare names of those IBMgmtFiles that TestFileLocked reports with a
			// non-empty value; for example, if only the Tool exe has a non-empty entry, the result
			// is that single name.
			return ps.TestFileLocked(Array.ConvertAll(InBandModules.IBMgmtFiles, x => Path.Combine(destinationDirPath, x)))
				.Where(x => x.Value.Length > 0).Select(x => Path.GetFileName(x.Key)).ToArray();
		}

		// The caller is responsible for removing the destination file under exception situations.
		public static void CopyIBMgmtFilesToRemote(PowerShellRemote psRemote, string localZipFilePath = null, string remoteDirPath = null)
		{
			// Copies and extracts the zip only when the remote module is missing or older than the
			// local singleton's Version.
			LoggerWacPlugin.GetSingleton().Logger.Info("Copying IBMgmt files to {0}", psRemote.Host);

			if (localZipFilePath == null)
			{
				localZipFilePath = InBandModules.GetSingleton().LocalFilePath;
			}

			if (!File.Exists(localZipFilePath))
			{
				LoggerWacPlugin.GetSingleton().Logger.Error("The IBMgmt zip file not found: {0}", localZipFilePath);
				throw new FileNotFoundException(localZipFilePath);
			}

			if (remoteDirPath == null)
			{
				remoteDirPath = InBandModules.GetIBMgmtAppPath(psRemote);
			}

			// Create the dir if not exists.
			if (!psRemote.IsDirectory(remoteDirPath))
			{
				psRemote.CreateDirectory(remoteDirPath);
			}

			var ibPath = Path.Combine(remoteDirPath, InBandModules.IBMgmtMod);
			// A missing module, or one whose version comes back empty, gives an empty version, and
			// that forces a copy.
			string version = psRemote.IsFile(ibPath) ? psRemote.GetExecutableFileVersion(ibPath) : null;

			if (string.IsNullOrEmpty(version) || MiscUtil.compareVersion(version, InBandModules.GetSingleton().Version) < 0)
			{
				var remoteZipPath = Path.Combine(remoteDirPath, Path.GetFileName(InBandModules.GetSingleton().LocalFilePath));
				try
				{
					psRemote.CopyFileToRemote(localZipFilePath, remoteZipPath, 2, false);
					LoggerWacPlugin.GetSingleton().Logger.Info("The IBMgmt zip file was successfully copied to {0}", psRemote.Host);

					// Locks are checked after copying but before extraction, because extraction
					// writes over those same files.
					var lockedIbMgmtFiles = InBandModules.TestFileLocked(psRemote, remoteDirPath);
					if (lockedIbMgmtFiles.Length > 0)
					{
						LoggerWacPlugin.GetSingleton().Logger.Error("The IBMgmt files on {0} are being locked: ({1}) {2}", psRemote.Host, remoteDirPath, string.Join(", ", lockedIbMgmtFiles));
						throw new FileLockedException(remoteDirPath, psRemote.Host);
					}

					psRemote.ExpandArchive(remoteZipPath, remoteDirPath);
					LoggerWacPlugin.GetSingleton().Logger.Info("The IBMgmt zip file was successfully extracted");
				}
				finally
				{
					// The copied zip is removed from the remote folder whether extraction succeeds
					// or not; the extracted files stay.
					psRemote.RemoveFile(remoteZipPath);
				}
			}
			else
			{
				LoggerWacPlugin.GetSingleton().Logger.Info("Skipped the copying because the IBMgmt files on {0} are newer", psRemote.Host);
			}
		}

		public static InBandModules GetSingleton()
		{
			lock (_sgtnLocker)
			{
				if (_singleton == null)
				{
					// The instance is assigned before load runs, so a replaceLocalFile triggered
					// inside that first load finds _singleton set, and its reload returns through
					// the re-entry flag.
					_singleton = new InBandModules();
					_singleton.load();
				}

				return _singleton;
			}
		}
	}
}
