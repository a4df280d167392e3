/*
 * Resolves the application's data, log and temp folders under the program data directory, either
 * locally or through a given PowerShell session, creating each folder along the way. It also
 * supplies one shared configuration object backed by a text file in that data folder. Every folder
 * getter builds on GetAppDataPath, so the log and temp folders always sit beneath it.
 */
using Evritra.Server.Honolulu.Common.Utility;
using System;
using System.IO;
using System.Management.Automation;
using System.Reflection;

namespace Evritra.Server.Honolulu.Common
{
	[Serializable]
	public class AppConfig : ConfigFile
	{
		public static readonly string AppDataRelativePath = Path.Combine("Evritra", "HonoluluExtension");

		public static readonly string RepositoryFolder = "repository";

		public static readonly string TempFolder = "temp";

		public static readonly string WdacPolicy = "LXCI_Supplemental_Policy.xml";

		public static readonly string LogFolder = "log";

		public const int EXPIRED_SECONDS = 300;

		private static readonly string _appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

		private static readonly string _appRootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

		public static string AppVersion => _appVersion;

		public static string AppRootPath => _appRootPath;

		public static string GetAppDataPath(PowerShell ps = null)
		{
			// With a session, the base path comes from the session's GetProgramDataPath instead of
			// the local SysUtil default.
			var appData = (ps == null ? SysUtil.GetProgramDataPath() : ps.GetProgramDataPath());
			var dirPath = Path.Combine(appData, AppDataRelativePath);
			return SysUtil.CreateDirectory(dirPath, ps);
		}

		public static string GetAppLogPath(PowerShell ps = null)
		{
			var appDataPath = AppConfig.GetAppDataPath(ps);
			var dirPath = Path.Combine(appDataPath, AppConfig.LogFolder);
			return SysUtil.CreateDirectory(dirPath, ps);
		}

		public static string GetAppTempPath(PowerShell ps = null)
		{
			var appDataPath = AppConfig.GetAppDataPath(ps);
			var dirPath = Path.Combine(appDataPath, AppConfig.TempFolder);
			return SysUtil.CreateDirectory(dirPath, ps);
		}

		public static string GetTempFileName(PowerShell ps = null)
		{
			// The random name is only joined to the temp folder path; no file is created here.
			return Path.Combine(AppConfig.GetAppTempPath(ps), Path.GetRandomFileName());
		}

		private static AppConfig _singleton = null;

		private static object _sgtnLocker = new object();

		public AppConfig()
		{
			this.configFilePath = Path.Combine(AppConfig.GetAppDataPath(), "evritra.xci.wac.app-config.txt");
		}

		public static AppConfig GetSingleton()
		{
			// Creation and the _load call both happen under the lock, so concurrent first callers
			// share one instance that has already run _load.
			lock (_sgtnLocker)
			{
				if (_singleton == null)
				{
					_singleton = new AppConfig();
					_singleton._load();
				}

				return _singleton;
			}
		}
	}
}
