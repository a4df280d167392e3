/*
 * Keeps mutable runtime records in a text-backed store in the app data folder: usage data under
 * caller-supplied keys, a registry of temp files with creation time and lifetime, and a
 * per-component update history. Every accessor takes the same static lock that guards singleton
 * creation, so the read-modify-set sequences here do not interleave within one process. Temp files
 * are registered with addTMP, removed one at a time with deleteTMP, or swept by cleanExpiredTMP
 * once their lifetime has passed.
 */
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Utility;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;

namespace Evritra.Server.Honolulu.Common
{
	[Serializable]
	public class AppRuntime : ConfigFile
	{
		const string TempFiles_Key = "TempFiles";
		const string UpdateHistory_Key = "AppUpdateHistory";


		public const string AppUpdateManual = "Manual";
		public const string AppUpdateAuto = "Auto";

		private static AppRuntime _singleton = null;

		private static object _sgtnLocker = new object();

		public AppRuntime()
		{
			this.configFilePath = Path.Combine(AppConfig.GetAppDataPath(), "evritra.xci.wac.app-runtime.txt");
		}

		public static AppRuntime GetSingleton()
		{
			lock (_sgtnLocker)
			{
				if (_singleton == null)
				{
					_singleton = new AppRuntime();
					_singleton._load();
				}

				return _singleton;
			}
		}

		public JObject getUsageData(string UsageData_Key)
		{
			lock (_sgtnLocker)
			{
				return this.get(UsageData_Key) as JObject;
			}
		}

		public void saveUsageData(string UsageData_Key, JObject usageData)
		{
			lock (_sgtnLocker)
			{
				this.set(UsageData_Key, usageData);
			}
		}

		public void addTMP(string fileName, string filePath = null, int expiredSeconds = AppConfig.EXPIRED_SECONDS)
		{
			// Records are keyed by file name, so registering the same name again replaces the
			// earlier record and restarts its lifetime. A null filePath means the file sits in the
			// app temp folder under that name.
			lock (_sgtnLocker)
			{
				var tmps = this.get(TempFiles_Key) as JObject;
				tmps = (tmps == null ? new JObject() : tmps);
				tmps[fileName] = new JObject()
				{
					["filePath"] = filePath,
					["createTime"] = DateTime.Now.ToUniversalTime().ToString("u"),
					["expiredSeconds"] = expiredSeconds
				};
				this.set(TempFiles_Key, tmps);
			}
		}

		public void deleteTMP(string fileName, string filePath = null)
		{
			lock (_sgtnLocker)
			{
				if (filePath == null)
				{
					filePath = Path.Combine(AppConfig.GetAppTempPath(), fileName);
				}

				// The file or directory is removed before its record, so if deletion throws, the
				// record stays and a later sweep can retry it.
				if (File.Exists(filePath))
				{
					File.Delete(filePath);
				}
				else if (Directory.Exists(filePath))
				{
					Directory.Delete(filePath, true);
				}

				var tmps = this.get(TempFiles_Key) as JObject;
				// Nothing is written back when the name was never registered.
				if (tmps == null || tmps.Remove(fileName) == false)
				{
					return;
				}

				this.set(TempFiles_Key, tmps);
			}
		}

		public void cleanExpiredTMP()
		{
			lock (_sgtnLocker)
			{
				var tmps = this.get(TempFiles_Key) as JObject;
				if (tmps == null || tmps.Count == 0)
				{
					return;
				}

				var bChanged = false;
				var tmps_new = new JObject();
				foreach (var fileName in tmps)
				{
					var attrs = tmps[fileName.Key];
					var filePath = JsonUtil.getStringValue(attrs, "filePath");
					var createTime = JsonUtil.getUtcTimeValue(attrs, "createTime", true).Value;
					var expiredSeconds = JsonUtil.getIntValue(attrs, new string[] { "expiredSeconds" }, 0);

					// An empty stored path falls back to the temp folder joined with the record's
					// key, matching how deleteTMP resolves a null path.
					if (filePath == string.Empty)
					{
						filePath = Path.Combine(AppConfig.GetAppTempPath(), fileName.Key);
					}

					// For example, an entry created at 10:00:00 UTC with 300 seconds is 301
					// seconds old at 10:05:01, so it is removed; at exactly 10:05:00 it is kept.
					if (DateTime.UtcNow.Subtract(createTime).TotalSeconds > expiredSeconds)
					{
						try
						{
							if (File.Exists(filePath))
							{
								File.Delete(filePath);
							}
							else if (Directory.Exists(filePath))
							{
								Directory.Delete(filePath, true);
							}

							// A file that no longer exists still counts as cleaned, so its stale
							// record is dropped.
							bChanged = true;
						}
						catch (Exception ex)
						{
							// On failure the record is carried over, so the next sweep tries
							// again.
							tmps_new[fileName.Key] = attrs;
							LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Failed to clean expired temp file {0}.", filePath), ex);
						}
					}
					else
					{
						tmps_new[fileName.Key] = attrs;
					}
				}

				if (bChanged)
				{
					this.set(TempFiles_Key, tmps_new);
				}
			}
		}

		public JObject getUpdateHistory()
		{
			lock (_sgtnLocker)
			{
				return this.get(UpdateHistory_Key) as JObject;
			}
		}

		public JObject addUpdateRecord(string component, string oldVer, string newVer, string method)
		{
			lock (_sgtnLocker)
			{
				// The history is one object holding a components array of {name, records}. The
				// component is matched by exact name and created on first use, then the new record
				// is appended, and the whole object is saved and returned.
				var json = this.get(UpdateHistory_Key) as JObject;
				json = (json == null ? new JObject() : json);
				JArray components = null;
				JArray records = null;
				if (json.Property("components") == null)
				{
					components = new JArray();
					json.Add("components", components);
				}
				else
				{
					components = json["components"] as JArray;
				}

				var comObj = components.FirstOrDefault(x => x["name"].ToString().Equals(component)) as JObject;
				if (comObj == null)
				{
					records = new JArray();
					comObj = new JObject()
					{
						["name"] = component,
						["records"] = records,
					};
					components.Add(comObj);
				}
				else
				{
					records = comObj["records"] as JArray;
				}

				records.Add(new JObject()
				{
					["timestamp"] = DateTime.UtcNow.ToString("u"),
					["oldVersion"] = oldVer,
					["newVersion"] = newVer,
					["method"] = method,
				});
				this.set(UpdateHistory_Key, json);
				return json;
			}
		}
	}
}
