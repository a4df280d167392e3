/*
 * Keeps a text file that records IBMgmt data collection jobs and a list of BMC access action
 * strings, and offers static helpers that read and rewrite it. The first line of the file holds
 * the action strings separated by colons, and each later line holds a UID, a process ID and a
 * comma-separated list of type-interval pairs. Load parses the file, drops jobs whose process is
 * gone or whose line is malformed, and rewrites the file when it dropped anything. The add and
 * delete helpers call Load, change the in-memory tuple of jobs and actions, and pass it to Save,
 * which rewrites the whole file; the lookups only call Load.
 */
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
	/// <summary>
	/// A class to represent an IBMgmt data collection process
	/// </summary>
	[Serializable]
	public class DataCollectionProcess
	{
		/// <summary>
		/// A class to represent a Subtask for IBMgmt DataCollection process
		/// </summary>
		public class SubTask
		{
			public DataCollectionType TaskType { get; set; }

			public int IntervalSeconds { get; set; }

			public SubTask(DataCollectionType taskType, int seconds)
			{
				TaskType = taskType;
				IntervalSeconds = seconds;
			}
		}

		/// <summary>
		/// Load reads this file and Save replaces its contents.
		/// </summary>
		public static readonly string ProcessFilePath = Path.Combine(
			Evritra.Server.Honolulu.Common.AppConfig.GetAppDataPath(null), "evritra.server.honolulu.ibmgmt.process.txt");

		public static readonly string ProcessMutexName = Evritra.Server.Honolulu.Common.Utility.MiscUtil.TransformMutexName(ProcessFilePath);

		public SubTask[] SubTasks
		{
			get
			{
				// Returns a new array on each call, so callers can't add or remove entries, but
				// the SubTask objects are the same instances held in the list.
				return _subTasks.ToArray();
			}
		}

		/// <summary>
		/// Kept ordered by TaskType with at most one entry per type, since AddSubTasks is the only
		/// method that adds to it.
		/// </summary>
		private List<SubTask> _subTasks = new List<SubTask>();

		public DataCollectionProcess(string uid, int processID)
		{
			UID = uid;
			ProcessID = processID;
		}

		public void AddSubTasks(SubTask[] subTasks)
		{
			if (subTasks == null || subTasks.Length == 0) { return; }

			foreach (SubTask subTask in subTasks)
			{
				// i is declared outside the loop so that afterwards it equals Count only when no
				// equal or larger type was found; an insert grows Count, so the append below is
				// skipped.
				int i = 0;
				for (i = 0; i < _subTasks.Count; i++)
				{
					if (subTask.TaskType == _subTasks[i].TaskType)
					{
						_subTasks[i].IntervalSeconds = subTask.IntervalSeconds;
						break;
					}
					else if (subTask.TaskType < _subTasks[i].TaskType)
					{
						_subTasks.Insert(i, subTask);
						break;
					}
				}

				if (i == _subTasks.Count) { _subTasks.Add(subTask); }
			}
		}

		public void DeleteSubTasks(SubTask[] subTasks)
		{
			if (subTasks == null || subTasks.Length == 0) { return; }

			// Matches by type alone, so the intervals in the argument play no part.
			_subTasks.RemoveAll(x => subTasks.Any(y => y.TaskType == x.TaskType));
		}

		public bool IsTaskRunning(DataCollectionType dcType)
		{
			return _subTasks.Any(x => x.TaskType == dcType);
		}

		public string UID { get; set; }

		public int ProcessID { get; set; }

		/// <summary>
		/// Returns null when the file doesn't exist; otherwise Item1 holds the jobs whose process
		/// was found and Item2 the fields of the first line.
		/// </summary>
		public static Tuple<DataCollectionProcess[], string[]> Load()
		{
			if (!File.Exists(ProcessFilePath)) { return null; }

			string[] bmcActionArray = null;
			var processList = new List<DataCollectionProcess>();
			bool isFileChanged = false;

			// FileShare.None makes this open fail while another handle has the file open; the
			// reader is closed before Save reopens the file below.
			using (var fs = new FileStream(ProcessFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
			using (var sr = new StreamReader(fs, Encoding.UTF8))
			{
				var discardable = new char[] { '\r', '\n', '\t', ' ' };

				while (!sr.EndOfStream)
				{
					string line = sr.ReadLine();
					// Every field is stripped of whitespace, so the padding that Save writes is
					// removed.
					string[] array = line.Split(':').Select(x => x.Trim(discardable)).ToArray();

					// The first line, even an empty one, is always taken as the action list, which
					// is why Save always writes a first line.
					if (bmcActionArray == null)
					{
						bmcActionArray = array;
					}
					else
					{
						// Lines with fewer than three fields are dropped and force a rewrite.
						if (array.Length >= 3)
						{
							try
							{
								string uid = array[0].Trim();

								int processID = 0;
								if (!Int32.TryParse(array[1], out processID)) { processID = 0; }

								Process process = null;
								try
								{
									// GetProcessById throws when no process has that ID; the
									// exception leaves process null and the job is dropped.
									process = Process.GetProcessById(processID);
								}
								catch (Exception) { }

								if (process == null)
								{
									isFileChanged = true;
									// No process with the given pid is running
									continue;
								}

								var dcProcess = new DataCollectionProcess(uid, processID);

								try
								{
									// Tasks look like Type-30,Type-120, each a type name and an
									// interval joined by a hyphen.
									var tasks = array[2].Split(',').Select(x => x.Trim(discardable)).ToArray();

									var subTasks = new List<SubTask>();
									foreach (var task in tasks)
									{
										var taskParts = task.Split('-');
										string dcTypeString = taskParts[0].Trim(discardable);

										// Names that aren't DataCollectionType members are skipped
										// without marking the file changed, so they leave the file
										// only when some other change causes a rewrite.
										if (EnumHelper.IsValid<DataCollectionType>(dcTypeString))
										{
											var dcType = EnumHelper.ParseString<DataCollectionType>(dcTypeString);

											int seconds = 0;
											// A missing interval leaves seconds at 0, while an
											// unparsable one becomes 60: Type gives 0, Type-abc
											// gives 60 and Type-30 gives 30.
											if (taskParts.Length >= 2 && !Int32.TryParse(taskParts[1], out seconds))
											{
												seconds = 60;
											}

											// A type repeated within one line keeps a single entry
											// holding the last interval.
											var existing = subTasks.FirstOrDefault(x => x.TaskType == dcType);
											if (existing != null) { existing.IntervalSeconds = seconds; }
											else { subTasks.Add(new SubTask(dcType, seconds)); }
										}
									}

									dcProcess.AddSubTasks(subTasks.ToArray());
								}
								catch (Exception) { isFileChanged = true; }

								// The job is kept even when its task list failed to parse,
								// possibly with no subtasks.
								processList.Add(dcProcess);
							}
							catch (Exception ex)
							{
								isFileChanged = true;
								LoggerWacPlugin.GetSingleton().Logger.Error("Failed to parse a IBMgmt Job: {0}", line.Trim(discardable));
								LoggerWacPlugin.GetSingleton().GetLoggerAsWacPluginLogger().error_brief(ex.Message);
							}
						}
						else
						{
							isFileChanged = true;
						}
					}
				}
			}

			var result = Tuple.Create(processList.ToArray(), bmcActionArray);

			// The rewrite removes dropped lines from disk and runs after the reader has been
			// disposed.
			if (isFileChanged) { Save(result); }

			return result;
		}

		public static void Save(Tuple<DataCollectionProcess[], string[]> processes)
		{
			if (processes == null) { return; }

			// FileMode.Create truncates an existing file, so its whole content is replaced.
			using (var fs = new FileStream(ProcessFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
			using (var sw = new StreamWriter(fs, Encoding.UTF8))
			{
				if (processes.Item2 != null && processes.Item2.Length > 0)
				{
					sw.WriteLine(string.Join(" : ", processes.Item2));
				}
				else
				{
					// Keeps the layout intact, because Load treats the first line as the action
					// list whatever it contains.
					sw.WriteLine();
				}

				if (processes.Item1 != null && processes.Item1.Length > 0)
				{
					foreach (var p in processes.Item1)
					{
						var subTasksText = string.Empty;
						if (p.SubTasks != null && p.SubTasks.Length > 0)
						{
							subTasksText = string.Join(",", p.SubTasks.Select(x => string.Join("-", new string[2] { 
								EnumHelper.GetName<DataCollectionType>(x.TaskType), x.IntervalSeconds.ToString() 
							})).ToArray());
						}

						// The UID is left-aligned in 10 characters and the process ID in 5; Load
						// trims this padding away.
						sw.WriteLine(string.Format("{0, -10} : {1, -5} : {2}", p.UID, p.ProcessID, subTasksText));
					}
				}
			}
		}

		/// <summary>
		/// Add a new DataCollecitonProcess to the process file
		/// </summary>
		/// <param name="process"></param>
		public static void AddOrUpdateDataCollectionProcess(DataCollectionProcess process)
		{
			if (process == null || process.UID == null) { return; }

			// Load may already have rewritten the file here if it pruned entries.
			Tuple<DataCollectionProcess[], string[]> processes = Load();
			var list = new List<DataCollectionProcess>();
			string[] actionArray = null;

			if (processes != null)
			{
				list.AddRange(processes.Item1);
				actionArray = processes.Item2;
			}

			// An existing entry with the same UID, ignoring case, is replaced, and the new one
			// goes to the end of the file.
			list.RemoveAll(x => x.UID.Equals(process.UID, StringComparison.OrdinalIgnoreCase));
			list.Add(process);

			Save(Tuple.Create(list.ToArray(), actionArray));
		}

		/// <summary>
		/// Delete a DataCollectionProcess from the process file
		/// </summary>
		public static void DeleteDataCollectionProcess(string uid)
		{
			if (string.IsNullOrEmpty(uid)) { return; }

			Tuple<DataCollectionProcess[], string[]> processes = Load();

			// Nothing is saved when the file is missing or holds no jobs.
			if (processes == null || processes.Item1 == null || processes.Item1.Length == 0) { return; }

			Save(Tuple.Create(processes.Item1.Where(x => !uid.Equals(x.UID, StringComparison.OrdinalIgnoreCase)).ToArray(), processes.Item2));
		}

		public static DataCollectionProcess GetDataCollectionProcess(string uid)
		{
			if (uid == null) { return null; }

			Tuple<DataCollectionProcess[], string[]> processes = Load();

			if (processes == null || processes.Item1 == null || processes.Item1.Length == 0) { return null; }

			// UIDs are compared ignoring case, and the first match in file order is returned.
			return processes.Item1.FirstOrDefault(x => x.UID.Equals(uid, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Get running DataCollectionProcess
		/// </summary>
		/// <returns>A DataCollectionProcess object representing the running hardware inventories collecting job. Returns null if none is running.</returns>
		public static DataCollectionProcess GetRunningDataCollectionProcess()
		{
			Tuple<DataCollectionProcess[], string[]> processes = Load();
			if (processes == null || processes.Item1 == null) { return null; }

			Process proc = null;

			foreach (var dcp in processes.Item1)
			{
				// Entries with ID 0 are skipped; the name check keeps an ID now used by another
				// program from matching, and the first qualifying entry in file order is returned.
				if (dcp.ProcessID != 0)
				{
					try
					{
						proc = Process.GetProcessById(dcp.ProcessID);
					}
					catch (Exception) { continue; }
					if (proc != null
						&& !proc.HasExited
						&& proc.ProcessName.Equals(Path.GetFileNameWithoutExtension(Common.InBandModules.IBMgmtExe), StringComparison.OrdinalIgnoreCase))
					{
						return dcp;
					}
				}
			}

			return null;
		}

		public static void AddBmcAccessActions(string[] actions)
		{
			if (actions == null || actions.Length == 0) { return; }

			Tuple<DataCollectionProcess[], string[]> processes = Load();
			// A missing file starts from empty lists, so this call creates it.
			if (processes == null) { processes = Tuple.Create(new DataCollectionProcess[0], new string[0]); }

			var bmcActionList = new List<string>(processes.Item2);
			// Actions already present, ignoring case, are not added again.
			bmcActionList.AddRange(actions.Where(x => !bmcActionList.Any(y => y.Equals(x, StringComparison.OrdinalIgnoreCase))));

			Save(Tuple.Create(processes.Item1, bmcActionList.ToArray()));
		}

		public static void DeleteBmcAccessActions(string[] actions)
		{
			if (actions == null || actions.Length == 0) { return; }

			Tuple<DataCollectionProcess[], string[]> processes = Load();
			if (processes == null) { return; }

			var bmcActionList = new List<string>(processes.Item2);
			// Removal ignores case, and the job lines are written back unchanged.
			Save(Tuple.Create(processes.Item1,
				bmcActionList.Where(x => !actions.Any(y => y.Equals(x, StringComparison.OrdinalIgnoreCase))).ToArray()));
		}
	}
}
