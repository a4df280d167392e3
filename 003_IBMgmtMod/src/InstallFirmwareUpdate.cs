/*
 * Runs an in-band firmware update through the OneCLI command-line tool and keeps its progress as a
 * list of TaskItem records. Install builds the list from the predefined subtasks plus one task per
 * requested fix id. It then either drives OneCLI, a compare of the repository followed by a flash
 * of the matching packages, or plays the same steps on a timer. After each OneCLI run the results
 * are read back from common_result.xml in the log directory. Each save writes the whole list
 * atomically to "<taskId>.json" in the parent folder and hands the same JSON to TasksChanged
 * subscribers, and CheckTaskState reads that file back for callers that only know the task id.
 */
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.OneCLI;
using Evritra.Server.Honolulu.Common.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using static Evritra.Server.Honolulu.Common.PsmUpdateTask;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    /// <summary>
    /// An in-band update run with OneCLI, known by its task id (Install-SystemUpdate, Compare-SystemUpdate, Get-BmuUpdateStatus).
    /// Its tasks are Overall, Scan, Query, Compare, Flash and one per fix id; OneCLI writes its results into the log directory,
    /// the task list is kept as "&lt;taskId&gt;.json" in the log folder above it, which holds the directories of all runs.
    /// </summary>
    public class InstallFirmwareUpdate
    {
        /// <summary>
        /// File names OneCLI writes into the log directory given with --output; Compare and
        /// _readCommonResult expect them there after each run.
        /// </summary>
        private const string CommonXml = "common_result.xml";
        private const string CompareXml = "Onecli-update-compare.xml";
        /// <summary>
        /// Module return codes in common_result.xml are compared as strings: "0" marks a fix id
        /// Complete, "1" Skipped and anything else Failed, while the Compare and Flash modules must
        /// return "0".
        /// </summary>
        private const string RCODE_Success = "0";
        private const string RCODE_Skipped = "1";

        private readonly string _oneCliPath;
        private readonly string _logDirectory;
        private readonly string _taskId;
        /// <summary>
        /// The task list of the current Install; every save serializes it whole, and _task looks
        /// tasks up in it by name.
        /// </summary>
        private List<TaskItem> _tasks = new List<TaskItem>();
        /// <summary>
        /// Packages of the last compare, kept so _fixResult can still find a fix id's reboot flag
        /// and macro package id after the flash.
        /// </summary>
        private UpdateCompareModel.PACKAGE[] _packages = new UpdateCompareModel.PACKAGE[0];
        /// <summary>
        /// Last line OneCLI printed, shown in the error when a run leaves no common_result.xml
        /// behind.
        /// </summary>
        private string _lastLine;

        /// <summary>
        /// Raised with the task list (JSON text) each time it changes
        /// </summary>
        public event Action<string> TasksChanged;

        public InstallFirmwareUpdate(string oneCliPath, string logDirectory, string taskId)
        {
            _oneCliPath = oneCliPath;
            _logDirectory = logDirectory;
            _taskId = taskId;
        }

        /// <summary>
        /// Parent of the log directory, where _save writes the task list; it is null when the log
        /// directory is a root, and CheckTaskState then only looks in the log directory itself.
        /// </summary>
        private string LogFolder => new DirectoryInfo(_logDirectory).Parent?.FullName;

        /// <summary>
        /// The task list kept for the task id: the JSON array of TaskItem in "&lt;taskId&gt;.json", in the log directory
        /// or in the log folder above it that holds the directories of all runs; empty while there is none.
        /// </summary>
        public List<TaskItem> CheckTaskState()
        {
            string fileName = _taskId + ".json";
            // The log directory is tried before its parent, and a null or empty path is dropped so
            // Path.Combine is never given it.
            string[] candidates = new[] { _logDirectory, LogFolder }
                .Where(x => !string.IsNullOrEmpty(x)).Select(x => Path.Combine(x, fileName)).ToArray();
            string filePath = candidates.FirstOrDefault(File.Exists);

            if (filePath == null)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("No task list of task {0} yet in {1}.", _taskId, string.Join(", ", candidates));
                return new List<TaskItem>();
            }

            // A file holding the JSON literal null deserializes to null and is returned as an
            // empty list.
            var tasks = JsonConvert.DeserializeObject<List<TaskItem>>(File.ReadAllText(filePath, Encoding.UTF8)) ?? new List<TaskItem>();
            LoggerWacPlugin.GetSingleton().Logger.Info("Task {0}: {1} tasks read from {2}.", _taskId, tasks.Count, filePath);
            return tasks;
        }

        /// <summary>
        /// OneCLI "update compare" of the repository against the server: the packages of its compare result
        /// </summary>
        public UpdateCompareModel.PACKAGE[] Compare(string repoPath, CancellationToken cancel = default(CancellationToken))
        {
            // --output points OneCLI at the log directory, which is where common_result.xml and
            // the compare XML are then read from.
            int exitCode = _runOneCli(cancel, "update", "compare", "--dir", repoPath, "--log", "5", "--output", _logDirectory);
            var commonResult = _readCommonResult(exitCode);
            // The Compare module is matched by name ignoring case; a missing module or any code
            // other than "0" fails the call, with OneCLI's overall message in the exception.
            var compareResult = commonResult.MODULES?.FirstOrDefault(x => EnumHelper.GetName(OneCliCommonResultEnum.Compare).Equals(x.NAME, StringComparison.OrdinalIgnoreCase));
            if (compareResult == null || compareResult.RETURNCODE != RCODE_Success)
            {
                throw new Exception(string.Format("OneCLI update compare failed, return code {0}: {1}", compareResult?.RETURNCODE, commonResult.MESSAGE));
            }

            // A compare result without CONTENT or PACKAGES yields an empty array rather than null,
            // so callers can filter it directly.
            var packages = UpdateCompareModel.Parse(Path.Combine(_logDirectory, CompareXml)).CONTENT?.PACKAGES ?? new UpdateCompareModel.PACKAGE[0];
            LoggerWacPlugin.GetSingleton().Logger.Info("OneCLI update compare: {0} package(s) in {1}.", packages.Length, repoPath);
            return packages;
        }

        /// <summary>
        /// Installs the fix ids from the repository with OneCLI (or, simulateInSeconds &gt; 0, runs the same tasks for that
        /// many seconds without it); returns the task list once every task is finished.
        /// </summary>
        public List<TaskItem> Install(string[] fixIds, string repoPath, bool force, int simulateInSeconds, bool clearDirectory, CancellationToken cancel)
        {
            // Blank ids are dropped and ids differing only in case are merged, so each fix id gets
            // exactly one task; for example {"A1", "a1", " "} becomes {"A1"}.
            fixIds = fixIds.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // The list is rebuilt on every call, so a second Install on the same object starts
            // again from all-Pending tasks.
            _tasks = PredefinedSubTasks.Concat(fixIds).Select(x => new TaskItem(x, UpdateInstallationState.Pending)).ToList();
            Directory.CreateDirectory(_logDirectory);
            if (clearDirectory)
            {
                // Everything in the log directory except InBand.log is deleted, so a
                // common_result.xml left by an earlier run cannot be read as this run's result.
                foreach (var item in new DirectoryInfo(_logDirectory).GetFileSystemInfos().Where(x => !x.Name.Equals("InBand.log", StringComparison.OrdinalIgnoreCase)))
                {
                    if (item is DirectoryInfo dir)
                    {
                        dir.Delete(true);
                    }
                    else
                    {
                        item.Delete();
                    }
                }
            }
            _task(TaskOverall).UpdateProgress(UpdateInstallationState.Running, 0);
            // The first save publishes the Pending list, with Overall Running, before any OneCLI
            // work starts.
            _save();

            try
            {
                if (simulateInSeconds > 0)
                {
                    _simulate(fixIds, simulateInSeconds, cancel);
                }
                else
                {
                    _install(fixIds, repoPath, force, cancel);
                }
            }
            catch (Exception e)
            {
                // Any exception raised while the token is cancelled counts as a stop: tasks become
                // Stopped with the message "Stopped." instead of Failed with the exception's
                // message.
                string message = cancel.IsCancellationRequested ? "Stopped." : e.Message;
                LoggerWacPlugin.GetSingleton().Logger.Error("Installing updates {0} failed: {1}\n{2}", string.Join(",", fixIds), message, e.StackTrace);
                // Only tasks not yet finished are marked, so fix ids already Complete or Skipped
                // keep their outcome; Overall is left for the summary step below.
                foreach (var task in _tasks.Where(x => !TaskItem.IsStateFinished(x.State) && x.Task != TaskOverall))
                {
                    task.UpdateProgress(cancel.IsCancellationRequested ? UpdateInstallationState.Stopped : UpdateInstallationState.Failed, -1, message);
                }
            }

            // Overall takes the state of the first Failed or Stopped task, so a single fix id
            // reported as not found in the repository makes Overall Failed even when the others
            // installed; Skipped tasks do not count against it.
            var failed = _tasks.FirstOrDefault(x => x.State == UpdateInstallationState.Failed || x.State == UpdateInstallationState.Stopped);
            var overall = _task(TaskOverall);
            // Overall needs a reboot when any task does, and only _fixResult sets that flag.
            overall.RebootRequired = _tasks.Any(x => x.RebootRequired);
            overall.UpdateProgress(failed == null ? UpdateInstallationState.Complete : failed.State, 100, failed?.Message);
            _save();
            LoggerWacPlugin.GetSingleton().Logger.Info("Installing updates {0}: {1}.", string.Join(",", fixIds), overall.State);
            return _tasks;
        }

        private void _install(string[] fixIds, string repoPath, bool force, CancellationToken cancel)
        {
            // A single OneCLI compare covers Scan, Query and Compare: Scan runs during it, and the
            // other two are marked Complete together afterwards.
            _task("Scan").UpdateProgress(UpdateInstallationState.Running, 0);
            _save();
            _packages = Compare(repoPath, cancel);
            // Only packages whose UPDATEID matches a requested fix id, ignoring case, go on to be
            // flashed.
            var packages = _packages.Where(p => fixIds.Contains(p.UPDATEID, StringComparer.OrdinalIgnoreCase)).ToArray();
            _task("Scan").UpdateProgress(UpdateInstallationState.Complete);
            _task("Query").UpdateProgress(UpdateInstallationState.Complete, -1, string.Format("{0} package(s) in {1}", _packages.Length, repoPath));
            // Compare's extra data is a JSON array giving the component, installed version and new
            // version of each package to be flashed.
            _task("Compare").UpdateProgress(UpdateInstallationState.Complete, -1, null,
                JsonConvert.SerializeObject(packages.Select(p => new RecordComponentInfo(p.COMPONENT, p.INSTALLEDVERSION, p.NEWVERSION))));
            // A requested fix id with no matching package fails here, before the flash, with the
            // repository path in its message.
            foreach (string fixId in fixIds.Where(x => !packages.Any(p => x.Equals(p.UPDATEID, StringComparison.OrdinalIgnoreCase))))
            {
                _task(fixId).UpdateProgress(UpdateInstallationState.Failed, -1, "Not found in the repository " + repoPath);
            }
            _task(TaskOverall).UpdateProgress(UpdateInstallationState.Running, 30);
            // With nothing to flash, Flash is Skipped and OneCLI is not run a second time; Install
            // then sets Overall from the tasks.
            if (packages.Length == 0)
            {
                _task("Flash").UpdateProgress(UpdateInstallationState.Skipped, -1, "No update to install.");
                _save();
                return;
            }

            // Flash's extra data carries the task id as a one-element JSON array under the TASK_ID
            // key.
            _task("Flash").UpdateProgress(UpdateInstallationState.Running, 0, null, new JArray(new JObject { { TASK_ID, _taskId } }).ToString(Formatting.None));
            _save();
            // force selects --forceid instead of --includeid for the same comma-separated list of
            // matched update ids.
            int exitCode = _runOneCli(cancel, "update", "flash", "--dir", repoPath, force ? "--forceid" : "--includeid", string.Join(",", packages.Select(p => p.UPDATEID)), "--log", "5", "--output", _logDirectory);

            var commonResult = _readCommonResult(exitCode);
            // Per-fix results are recorded before the Flash module is checked, so their outcomes
            // survive when the flash as a whole fails; modules not named by a requested fix id are
            // ignored.
            foreach (var module in (commonResult.MODULES ?? new CommonResultModel.MODULE[0]).Where(x => fixIds.Contains(x.NAME, StringComparer.OrdinalIgnoreCase)))
            {
                _fixResult(module.NAME, module.RETURNCODE == RCODE_Success ? UpdateInstallationState.Complete
                    : module.RETURNCODE == RCODE_Skipped ? UpdateInstallationState.Skipped : UpdateInstallationState.Failed, module.ERRORMESSAGE);
            }
            var flashResult = commonResult.MODULES?.FirstOrDefault(x => EnumHelper.GetName(OneCliCommonResultEnum.Flash).Equals(x.NAME, StringComparison.OrdinalIgnoreCase));
            // The thrown exception reaches Install's catch, which marks Flash, and any fix id
            // OneCLI did not report, as Failed.
            if (flashResult == null || flashResult.RETURNCODE != RCODE_Success)
            {
                throw new Exception(string.Format("OneCLI update flash failed, return code {0}: {1}", flashResult?.RETURNCODE, commonResult.MESSAGE));
            }
            _task("Flash").UpdateProgress(UpdateInstallationState.Complete, -1, commonResult.MESSAGE);
            _save();
        }

        private void _fixResult(string fixId, UpdateInstallationState state, string message)
        {
            var task = _task(fixId);
            var package = _packages.FirstOrDefault(p => fixId.Equals(p.UPDATEID, StringComparison.OrdinalIgnoreCase));
            // A reboot is flagged only for a completed fix whose compare package has a nonzero
            // REBOOT value.
            task.RebootRequired = state == UpdateInstallationState.Complete && package != null && package.REBOOT != 0;
            // An empty error message is stored as null, and the macro package id, when present, is
            // stored as a one-element JSON array under MACRO_PACKAGE_ID.
            task.UpdateProgress(state, 0, string.IsNullOrEmpty(message) ? null : message,
                string.IsNullOrEmpty(package?.MACROPACKAGEID) ? null : new JArray(new JObject { { MACRO_PACKAGE_ID, package.MACROPACKAGEID } }).ToString(Formatting.None));
        }

        /// <summary>
        /// The tasks of an installation for the given seconds: Scan, Query and Compare a tenth of them each, then Flash,
        /// which installs the fix ids one after the other.
        /// </summary>
        private void _simulate(string[] fixIds, int seconds, CancellationToken cancel)
        {
            // Each tuple is a task name followed by the start and end of its share of the run, as
            // fractions of the whole time.
            var steps = new List<Tuple<string, double, double>>
            {
                Tuple.Create("Scan", 0.0, 0.1), Tuple.Create("Query", 0.1, 0.2), Tuple.Create("Compare", 0.2, 0.3), Tuple.Create("Flash", 0.3, 1.0)
            };
            // The fix ids split Flash's span of 0.3 to 1.0 evenly: with two ids the first spans
            // 0.3 to 0.65 and the second 0.65 to 1.0. With no fix ids nothing is added, so there
            // is no division by zero.
            steps.AddRange(fixIds.Select((x, i) => Tuple.Create(x, 0.3 + 0.7 * i / fixIds.Length, 0.3 + 0.7 * (i + 1) / fixIds.Length)));
            DateTime start = DateTime.UtcNow;
            while (true)
            {
                // Fraction of the time elapsed, capped at 1.0; seconds is above zero because
                // Install only calls this method then.
                double done = Math.Min(1.0, (DateTime.UtcNow - start).TotalSeconds / seconds);
                // Steps that have started are updated, with progress being the elapsed part of the
                // step's own span; at done 0.5, Flash shows (0.5 - 0.3) * 100 / 0.7 = 28 and is
                // Running.
                foreach (var step in steps.Where(x => done >= x.Item2))
                {
                    _task(step.Item1).UpdateProgress(done >= step.Item3 ? UpdateInstallationState.Complete : UpdateInstallationState.Running,
                        (int)((done - step.Item2) * 100 / (step.Item3 - step.Item2)), done >= step.Item3 ? "Simulated." : null);
                }
                _task(TaskOverall).UpdateProgress(UpdateInstallationState.Running, (int)(done * 100));
                _save();
                if (done >= 1.0)
                {
                    return;
                }
                // Waits up to 200 ms but wakes at once on cancellation, whose exception Install
                // turns into Stopped tasks.
                cancel.WaitHandle.WaitOne(200);
                cancel.ThrowIfCancellationRequested();
            }
        }

        private TaskItem _task(string name)
        {
            // Returns null for an unknown name, so callers pass only names that Install put in the
            // list.
            return _tasks.FirstOrDefault(x => x.Task.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private void _save()
        {
            // StringEnumConverter writes the states by name rather than by number.
            string json = JsonConvert.SerializeObject(_tasks, new StringEnumConverter());
            string filePath = Path.Combine(LogFolder, _taskId + ".json");
            // Writing a temporary file and moving it over the old one means CheckTaskState reads
            // either the previous list or the new one, never a half-written file.
            File.WriteAllText(filePath + ".tmp", json, new UTF8Encoding(false));
            File.Move(filePath + ".tmp", filePath, true);
            // Subscribers receive exactly the JSON that was written to disk.
            TasksChanged?.Invoke(json);
        }

        private string _findOneCli()
        {
            // A directory path is searched for OneCliUtil.OneCliExe and then for the same name
            // without its extension; any other path is taken as the executable itself and must
            // exist.
            string exe = !Directory.Exists(_oneCliPath) ? _oneCliPath
                : new[] { OneCliUtil.OneCliExe, Path.GetFileNameWithoutExtension(OneCliUtil.OneCliExe) }.Select(x => Path.Combine(_oneCliPath, x)).FirstOrDefault(File.Exists);
            if (exe == null || !File.Exists(exe))
            {
                throw new FileNotFoundException("OneCLI not found at " + _oneCliPath, _oneCliPath);
            }
            return exe;
        }

        private int _runOneCli(CancellationToken cancel, params string[] args)
        {
            var startInfo = new ProcessStartInfo(_findOneCli()) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            foreach (string arg in args)
            {
                // Each argument is its own ArgumentList entry, so a repository path containing
                // spaces needs no quoting.
                startInfo.ArgumentList.Add(arg);
            }
            LoggerWacPlugin.GetSingleton().Logger.Info("Run {0} {1}", startInfo.FileName, string.Join(" ", args));

            // Cancellation kills OneCLI along with its whole process tree, ignoring errors such as
            // the process having already exited; the registration is disposed before the process
            // because the inner using ends first.
            using (var process = Process.Start(startInfo))
            using (cancel.Register(() => { try { process.Kill(true); } catch (Exception) { } }))
            {
                string line;
                // Standard output is read to its end before WaitForExit, so OneCLI cannot block on
                // a full pipe; after a kill the stream ends and the loop stops.
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Debug("OneCLI: {0}", line);
                    _lastLine = line;
                }
                process.WaitForExit();
                // A cancelled run throws here instead of returning the killed process's exit code.
                cancel.ThrowIfCancellationRequested();
                LoggerWacPlugin.GetSingleton().Logger.Info("OneCLI exited with code {0}.", process.ExitCode);
                return process.ExitCode;
            }
        }

        private CommonResultModel _readCommonResult(int exitCode)
        {
            string filePath = Path.Combine(_logDirectory, CommonXml);
            // The exit code is only reported; success is judged by the module return codes inside
            // the file.
            if (!File.Exists(filePath))
            {
                throw new Exception(string.Format("OneCLI exited with code {0} without writing {1}: {2}", exitCode, filePath, _lastLine));
            }
            return CommonResultModel.Parse(filePath);
        }
    }
}
