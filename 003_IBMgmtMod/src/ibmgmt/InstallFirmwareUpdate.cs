using Evritra.Server.Honolulu.Common.Logging;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    /// <summary>
    /// An in-band update run with OneCLI, known by its task id (Get-BmuUpdateStatus)
    /// </summary>
    public class InstallFirmwareUpdate
    {
        private readonly string _oneCliPath;
        private readonly string _logDirectory;
        private readonly string _taskId;

        public InstallFirmwareUpdate(string oneCliPath, string logDirectory, string taskId)
        {
            _oneCliPath = oneCliPath;
            _logDirectory = logDirectory;
            _taskId = taskId;
        }

        /// <summary>
        /// The task list kept for the task id: the JSON array of TaskItem in "&lt;taskId&gt;.json", in the log directory
        /// or in the log folder above it that holds the directories of all runs; empty while there is none.
        /// </summary>
        public List<TaskItem> CheckTaskState()
        {
            string fileName = _taskId + ".json";
            string[] candidates = new[] { _logDirectory, Path.GetDirectoryName(Path.GetFullPath(_logDirectory)) }
                .Where(x => !string.IsNullOrEmpty(x)).Select(x => Path.Combine(x, fileName)).ToArray();
            string filePath = candidates.FirstOrDefault(File.Exists);

            if (filePath == null)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("No task list of task {0} yet in {1}.", _taskId, string.Join(", ", candidates));
                return new List<TaskItem>();
            }

            var tasks = JsonConvert.DeserializeObject<List<TaskItem>>(File.ReadAllText(filePath, Encoding.UTF8)) ?? new List<TaskItem>();
            LoggerWacPlugin.GetSingleton().Logger.Info("Task {0}: {1} tasks read from {2}.", _taskId, tasks.Count, filePath);
            return tasks;
        }
    }
}
