/*
 * Holds the progress of one update task, either read from a PowerShell result object or built from
 * values, and converts it to JSON. Fields are set only in the constructors and exposed through
 * getters, so an instance does not change after construction. ReorganizeUpdateTask groups a flat
 * task list under package ids. CombineUpdateTask can then fold each group into one task named
 * after its package. State2WeightMaps ranks states so that the combined state is the least
 * advanced one in the group.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using Evritra.Server.Honolulu.Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evritra.Server.Honolulu.Common.Repository;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable()]
    public class PsmUpdateTask : IJsonifiable
    {
        /// <summary>
        /// States are parsed by member name from the PowerShell "State" string, so renaming a
        /// member changes which input strings parse. The numeric values are not used for ranking;
        /// State2WeightMaps provides the ranking.
        /// </summary>
        public enum UpdateInstallationState
        {
            NONE = -2,
            NotStaged = -1,
            // Update installation task is waiting for start.
            Pending = 0,
            // The update installation task is running (for example, attempting to contact Windows Installer)
            Running = 1,
            Installing = 2,
            Downloaded = 3,
            Complete = 4,
            Failed = 5,
            Skipped = 6,
            Cancelled = 7,
            Stopped = 8,         // stopped by user
            PendingRestart = 9,  // it's update task. package has no any diff files, but need reboot to update efi bios.
            Staged = 10,         // downloaded, but pending to flash
            Installed = 11,
            InstallNoneReq = 12,
            PreCheckFailed = 13,
            InstallationFailed = 14
        }
        
        /// <summary>
        /// These backing fields have no setters. Their values come only from one of the two
        /// constructors.
        /// </summary>
        private int _percentage;
        private string _name;
        private UpdateInstallationState _state;
        private bool _rebootRequired;
        private string _message;
        private string _additionalData;
        private DateTime _startDateTimeUTC;
        public int Percentage
        {
            get
            {
                return _percentage;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public UpdateInstallationState State
        {
            get
            {
                return _state;
            }
        }

        public bool IsFinished()
        {
            // Passes the state's member name, not its number, to JobState.isFinished, so the
            // answer depends on how that helper treats each name.
            return JobState.isFinished(_state.ToString());
        }

        public bool RebootRequired
        {
            get
            {
                return _rebootRequired;
            }
        }


        public string Message
        {
            get
            {
                return _message;
            }
        }

        public string AdditionalData
        {
            get
            {
                return _additionalData;
            }
        }

        public DateTime StartDateTimeUTC
        {
            get
            {
                return _startDateTimeUTC;
            }
        }

        /// <summary>
        /// Reads the PowerShell members Percentage, Task, State, Message, RebootRequired,
        /// AdditionalData and StartTime, falling back to the given defaults. Note that Name is read
        /// from the "Task" member.
        /// </summary>
        public PsmUpdateTask(PSObject psObj)
        {
            _percentage = PowerShell.ReadMemberValueInt(psObj, "Percentage", 0);
            _name = PowerShell.ReadMemberValueString(psObj, "Task", null);
            _state = EnumHelper.ParseString<UpdateInstallationState>(PowerShell.ReadMemberValueString(psObj, "State", null));
            _message = PowerShell.ReadMemberValueString(psObj, "Message", null);
            _rebootRequired = PowerShell.ReadMemberValueBool(psObj, "RebootRequired", false);
            _additionalData = PowerShell.ReadMemberValueString(psObj, "AdditionalData", string.Empty);
            // SpecifyKind only labels the value as UTC and does not shift the clock time, so the
            // StartTime member must already hold UTC.
            _startDateTimeUTC = DateTime.SpecifyKind(PowerShell.ReadMemberValueDateTime(psObj, "StartTime", null), DateTimeKind.Utc);
        }

        /// <summary>
        /// Stores values exactly as passed, including the DateTimeKind of startDateTime. Unlike the
        /// PSObject constructor, it does not relabel the time as UTC.
        /// </summary>
        public PsmUpdateTask(string name, int percentage, UpdateInstallationState state, string message, bool reboot,
            string additionalData, DateTime startDateTime)
        {
            _percentage = percentage;
            _name = name;
            _state = state;
            _message = message;
            _rebootRequired = reboot;
            _additionalData = additionalData;
            _startDateTimeUTC = startDateTime;
        }
                
        public static PsmUpdateTask[] FromPSObject(Collection<PSObject> pso)
        {
            // A null collection yields null rather than an empty array. ReorganizeUpdateTask
            // throws ArgumentNullException if given that null.
            if (pso == null) return null;
            return pso.Select(x => new PsmUpdateTask(x)).ToArray();
        }

        /// <summary>
        /// args is ignored. The "u" format does not convert the time and appends "Z", so the output
        /// is correct only if the stored time is UTC.
        /// </summary>
        public JObject ToJSON(params object[] args)
        {
            return new JObject()
            {
                { "name", _name },
                { "percentage", _percentage },
                { "state", EnumHelper.GetName(_state) },                
                { "message", _message },
                { "rebootRequired", _rebootRequired },
                { "additionalData", _additionalData },
                { "startDateTimeUTC", _startDateTimeUTC.ToString("u")}
            };
        }

        // all predefined sub tasks
        public static readonly string TaskOverall = "Overall";
        /// <summary>
        /// Tasks with these names are never regrouped under a package by ReorganizeUpdateTask.
        /// Matching against them ignores case.
        /// </summary>
        public static readonly string[] PredefinedSubTasks = { TaskOverall, "Scan", "Query", "Compare", "Flash" };

        public static int CountPredefinedTask()
        {
            return PredefinedSubTasks.Length;
        }

        public static bool IsPredefinedTask(string name)
        {
            // Uses an ordinal, case-insensitive comparer, so "flash" matches "Flash", and a null
            // name matches nothing.
            return PredefinedSubTasks.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        public bool IsPredefinedTask()
        {
            return IsPredefinedTask(Name);
        }

        public bool IsOverallTask()
        {
            return TaskOverall.Equals(Name, StringComparison.OrdinalIgnoreCase);
        }

        public static PsmUpdateTask GetOverallTask(PsmUpdateTask[] tasks)
        {
            // Returns the first task whose name is "Overall" ignoring case, or null if none
            // matches.
            return tasks.FirstOrDefault(x => x.IsOverallTask());
        }

        public static PsmUpdateTask GetCompareTask(PsmUpdateTask[] tasks)
        {
            return tasks.FirstOrDefault(x => "Compare".Equals(x.Name, StringComparison.OrdinalIgnoreCase));
        }

        public static PsmUpdateTask GetFlashTask(PsmUpdateTask[] tasks)
        {
            return tasks.FirstOrDefault(x => "Flash".Equals(x.Name, StringComparison.OrdinalIgnoreCase));
        }

        public static int GetOverallPercentage(PsmUpdateTask[] tasks)
        {
            PsmUpdateTask task = PsmUpdateTask.GetOverallTask(tasks);
            // Without an Overall task, the result is the average of all percentages with the
            // fraction dropped. For example, 33 and 34 average to 33.5, which becomes 33. An empty
            // array without an Overall task makes Average throw.
            return task == null ? (int)tasks.Average(x => x.Percentage) : task.Percentage;
        }

        /// <summary>
        /// Assigns each task a package id and returns the tasks grouped by that id, keeping input
        /// order within each list. A predefined task keeps its own name as its key. For any other
        /// task, the first match wins in this order: the MacroPackageId of the first element of its
        /// AdditionalData JSON array, then the FixId of the first macro package that has a micro
        /// update whose FixId equals the task name or whose Payload occurs in it, then the task's
        /// own name. Keys ignore case.
        /// </summary>
        public static Dictionary<string, List<PsmUpdateTask>> ReorganizeUpdateTask(PsmUpdateTask[] tasks,
            UpdatePackage[] macroUpdates = null, ILogger logger = null)
        {
            if (tasks == null)
            {
                // Only a null array is rejected; an empty array returns an empty dictionary.
                throw new ArgumentNullException();
            }

            Dictionary<string, List<PsmUpdateTask>> result =
                new Dictionary<string, List<PsmUpdateTask>>(StringComparer.OrdinalIgnoreCase);

            foreach (var task in tasks)
            {
                string packageId = null;
                if (!task.IsPredefinedTask())
                {
                    if (!string.IsNullOrWhiteSpace(task.AdditionalData))
                    {
                        try
                        {
                            JArray jarray = JsonUtil.loadJArray(task.AdditionalData);
                            if (jarray != null && jarray.Count > 0)
                            {
                                packageId = JsonUtil.getStringValue(jarray[0], MACRO_PACKAGE_ID);
                            }
                        }
                        catch (Exception e)
                        {
                            // A malformed AdditionalData string is only logged. The task then
                            // falls through to matching against macroUpdates or to its own name.
                            logger?.Warn("ReorganizeUpdateTask exception: {0}", e.Message);
                        }
                    }

                    if (string.IsNullOrEmpty(packageId) && macroUpdates != null)
                    {
                        foreach (var macro in macroUpdates)
                        {
                            // The match is case-insensitive. The Payload test is a substring
                            // search, so a task name that contains a payload string matches that
                            // macro package.
                            if (macro.MicroUpdates.Any(x => task.Name.Equals(x.FixId, StringComparison.OrdinalIgnoreCase) ||
                            task.Name.IndexOf(x.Payload, StringComparison.OrdinalIgnoreCase) > -1))
                            {
                                packageId = macro.FixId;
                                break;
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(packageId))
                {
                    packageId = task.Name;
                }
              
                if (!result.ContainsKey(packageId))
                {
                    result.Add(packageId, new List<PsmUpdateTask>());
                }

                result[packageId].Add(task);
            }

            return result;
        }

        /// <summary>
        /// Lower weight means less progress or a worse outcome. CombineUpdateTask reports the state
        /// with the lowest weight among its inputs. Each enum member has an entry, which the lookup
        /// at State2WeightMaps[x.State] requires. Failed, PreCheckFailed and InstallationFailed
        /// share weight 0, so any one failure dominates the group.
        /// </summary>
        public static Dictionary<UpdateInstallationState, int> State2WeightMaps = new Dictionary<UpdateInstallationState, int>()
        {
            {UpdateInstallationState.Failed, 0},
            {UpdateInstallationState.Stopped, 1},
            {UpdateInstallationState.Cancelled, 2},
            {UpdateInstallationState.Running, 3},
            {UpdateInstallationState.Pending, 4},
            {UpdateInstallationState.Staged, 5},
            {UpdateInstallationState.PendingRestart, 6},
            {UpdateInstallationState.Complete, 7},
            {UpdateInstallationState.Skipped, 8},
            {UpdateInstallationState.NONE, 4},
            {UpdateInstallationState.NotStaged, 4},
            {UpdateInstallationState.Installing, 3},
            {UpdateInstallationState.Downloaded, 3},
            {UpdateInstallationState.Installed, 7},
            {UpdateInstallationState.InstallNoneReq, 8},
            {UpdateInstallationState.PreCheckFailed, 0},
            {UpdateInstallationState.InstallationFailed, 0}
        };

        public static readonly string TASK_ID = "TaskId";
        public static readonly string MACRO_PACKAGE_ID = "MacroPackageId";

        /// <summary>
        /// Merges the tasks of one package into a single task named macroFixId, using the fields
        /// described below.
        /// </summary>
        public static PsmUpdateTask CombineUpdateTask(PsmUpdateTask[] tasks, string macroFixId)
        {
            if (tasks == null || tasks.Length == 0 || string.IsNullOrEmpty(macroFixId))
            {
                throw new ArgumentNullException();
            }

            // we have one task at least
            if (tasks.Length == 1 &&
                macroFixId.Equals(tasks[0].Name, StringComparison.OrdinalIgnoreCase))
            {
                // A lone task already named after the package is returned as the same instance,
                // not as a copy.
                return tasks[0];
            }

            // Uses integer division. For example, 30 and 45 sum to 75, and 75 / 2 = 37.
            var percentage = tasks.Sum(x => x.Percentage) / tasks.Length;

            var state = tasks[0].State;
            var minWeight = tasks.Min(x => State2WeightMaps[x.State]);
            try
            {
                // Because several states share a weight, this maps the minimum weight back to
                // whichever entry with that weight is enumerated first. For example, inputs that
                // are all Installing (weight 3) can come back as another weight-3 state. If no
                // entry is found, the first task's state is kept.
                state = State2WeightMaps.First(x => x.Value == minWeight).Key;
            }
            catch (Exception) { }

            // Builds "Name-Message" pairs joined by " | ", skipping tasks with empty messages. For
            // example, "Scan-ok | Flash-busy".
            var message = string.Join(" | ", 
                tasks.Where(y => !String.IsNullOrEmpty(y.Message)).Select(x => $"{x.Name}-{x.Message}").ToArray());

            // A combined Staged state replaces the joined messages with a fixed text.
            if (state == UpdateInstallationState.Staged)
            {
                message = "Pending on restart";
            }

            var rebootRequired = tasks.Any(x => x.RebootRequired);
            // The earliest start time is used. A reboot is required if any input requires one.
            var startDateTimeUTC = tasks.Min(x => x.StartDateTimeUTC);

            // should clear the json text, so far no use case
            var additionalData = string.Empty;
            return new PsmUpdateTask(macroFixId, percentage, state, message, rebootRequired, additionalData, startDateTimeUTC);
        }
    }
}
