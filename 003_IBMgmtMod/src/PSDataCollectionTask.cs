/*
 * Serves one data collection request of a given type. It reads the cached data for that type. When
 * the interval is negative, it only reports whether a collection is under way or whether the cache
 * is valid. Otherwise it adds a subtask to the shared process record and, if no tool run is
 * recorded, starts the tool through a one-time scheduled task and polls for a status file named
 * after a tick-based uid. Named mutexes guard the whole request, the cache file, the process
 * record and the status file. The single result object built in the constructor is changed in
 * place and then returned by execute.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Utility;
using static Evritra.Server.Honolulu.IBMgmt.Mod.DataCollectionProcess;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    public class PSDataCollectionTask
    {
        /// <summary>
        /// Default executable path, used when the constructor receives a null or blank tool path.
        /// </summary>
        public static readonly string IBMgmtToolPath = Path.Combine(InBandModules.GetIBMgmtAppPath(), InBandModules.IBMgmtExe);

        /// <summary>
        /// Result handed back to the caller; ToJSON gives its wire form and ToString gives a log
        /// line that leaves out the data and details.
        /// </summary>
        [Serializable]
        public class DCTaskResult : IJsonifiable
        {
            public DataCollectionType DataType { get; set; }
            public JToken ServerData { get; set; }
            /// <summary>
            /// Set first from the cache read; with a negative interval it is then replaced by
            /// whether the recorded process already holds a subtask of this type.
            /// </summary>
            public bool IsCollectRequired { get; set; }
            public string Result { get; set; }
            public string Message { get; set; }
            /// <summary>
            /// Must not be null, since ToJSON copies it into a new List, which rejects null; the
            /// constructor starts it as an empty array.
            /// </summary>
            public string[] Details { get; set; }

            public override string ToString()
            {
                return string.Format("Type: {0}; IsCollectRequired: {1}; Result: {2}; Message: {3}",
                    EnumHelper.GetName(DataType), IsCollectRequired, Result, Message);
            }

            /// <summary>
            /// The args parameter is not read; Details is copied into a JArray under "details".
            /// </summary>
            public JObject ToJSON(params object[] args)
            {
                return new JObject
                {
                    { "type", EnumHelper.GetName(DataType) },
                    { "data", ServerData },
                    { "isCollectRequired", IsCollectRequired },
                    { "result", Result },
                    { "message", Message },
                    { "details", new JArray(new List<string>(Details)) }
                };
            }
        }

        private DataCollectionType _dcType;
        private int _intervalSeconds;
        private string _ibmgmtToolPath;
        /// <summary>
        /// Stays "Info" unless the constructor receives a name that parses as a LogLevel; it is
        /// also passed to the tool as its second argument.
        /// </summary>
        private string _logLevel = "Info";
        /// <summary>
        /// The same instance is changed by _collectData and execute and is returned from
        /// _getOutputData.
        /// </summary>
        private DCTaskResult _taskResult;
        public PSDataCollectionTask(DataCollectionType dcType, int intervalSeconds, string ibmgmtToolPath = null, string logLevel = null)
        {
            _dcType = dcType;
            _intervalSeconds = intervalSeconds;
            if (!string.IsNullOrWhiteSpace(ibmgmtToolPath))
            {
                // GetFullPath resolves a relative path against the current directory of this
                // process.
                _ibmgmtToolPath = Path.GetFullPath(ibmgmtToolPath);
            }
            else
            {
                _ibmgmtToolPath = IBMgmtToolPath;
            }

            if (!string.IsNullOrWhiteSpace(logLevel) && EnumHelper.IsValid<LogLevel>(logLevel))
            {
                _logLevel = logLevel;
                LoggerWacPlugin.GetSingleton().Logger.Info("Set LogLevel={0}.", _logLevel);
                // This changes the level on the shared logger singleton, so it also affects all
                // later logging in the process.
                LoggerWacPlugin.GetSingleton().GetLoggerAsWacPluginLogger().setLogLevel(_logLevel);
            }

            _taskResult = new DCTaskResult()
            {
                DataType = dcType,
                ServerData = null,
                IsCollectRequired = false,
                Result = EnumHelper.GetName(TaskResult.OK),
                Message = string.Empty,
                Details = new string[] { }
            };
        }

        /// <summary>
        /// Runs _collectData under a mutex whose name starts with "Global\", so requests from all
        /// sessions are serialized; any exception becomes an Error result with a message instead of
        /// leaving this method.
        /// </summary>
        public DCTaskResult execute()
        {
            LoggerWacPlugin.GetSingleton().Logger.Info(
                string.Format("==> Incoming data collection request, {0} ({1})", 
                    EnumHelper.GetName(_dcType), _intervalSeconds));

            using (var processMutex = ShareMutex.Lock(false, "Global\\LXCI4WACPSDATACOLLECTIONMUTEX"))
            {
                processMutex.WaitOne();
                try
                {
                    _collectData();
                }
                catch (Exception e)
                {
                    String msg = string.Format("Failed to collect data: {0}, {1}",
                        EnumHelper.GetName(_dcType), e.Message);
                    _taskResult.Message = msg;
                    _taskResult.Result = EnumHelper.GetName(TaskResult.Error);
                    LoggerWacPlugin.GetSingleton().Logger.Error("{0} \n{1}", msg, e.Message);
                }
                finally
                {
                    // Released in finally so a failed collection still frees the mutex for the
                    // next request.
                    processMutex.ReleaseMutex();
                }
            }

            // Runs after the mutex is released; it only adjusts Result from the state already set.
            DCTaskResult returnResult = _getOutputData();

            LoggerWacPlugin.GetSingleton().Logger.Info(
                "==> Return data result, ({0})", returnResult.ToString());

            return returnResult;
        }

        /// <summary>
        /// First reads the cache. For a negative interval it then only reports status. For any
        /// other interval it adds a subtask to the process record, launches the tool when no run is
        /// recorded, and waits for its status file.
        /// </summary>
        private void _collectData()
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("Check cache data.");

            string cacheFilePath = DataCacheFile.GetCacheFilePath(_dcType);
            // The mutex name is derived from the cache file path, so every piece of code that
            // locks that path through TransformMutexName serializes with this read.
            using (var includeMutex = ShareMutex.Lock(false, MiscUtil.TransformMutexName(cacheFilePath)))
            {
                includeMutex.WaitOne();
                try
                {
                    // Item1 goes to IsCollectRequired and Item2 supplies the cached data returned
                    // to the caller.
                    var result = DataCacheFile.ReadCacheFile(_dcType, _intervalSeconds);
                    _taskResult.IsCollectRequired = result.Item1;
                    _taskResult.ServerData = result.Item2;
                }
                finally
                {
                    includeMutex.ReleaseMutex();
                }
            }

            // If interval is negative, we terminate the task here.
            if (_intervalSeconds < 0)
            {
                // Check if there is a ongoing task.
                using (var processMutex = ShareMutex.Lock(false, DataCollectionProcess.ProcessMutexName))
                {
                    // Checks the process record under its own mutex so the subtask list is not
                    // read while another request is changing it.
                    processMutex.WaitOne();
                    try
                    {
                        DataCollectionProcess dcProcess = DataCollectionProcess.GetRunningDataCollectionProcess();
                        // True only when a record exists and one of its subtasks has this
                        // collection type.
                        bool isRunning = dcProcess != null && dcProcess.SubTasks.Any(x => x.TaskType == _dcType);
                        _taskResult.IsCollectRequired = isRunning;
                    }
                    finally
                    {
                        processMutex.ReleaseMutex();
                    }
                }

                // With no collection under way, the cache must stand on its own, so its validity
                // decides Result.
                if (!_taskResult.IsCollectRequired)
                {
                    // Check if data exists, if not, set error.
                    using (var includeMutex = ShareMutex.Lock(false, MiscUtil.TransformMutexName(cacheFilePath)))
                    {
                        includeMutex.WaitOne();
                        try
                        {
                            // The checked state becomes Result by name; only a non-OK state copies
                            // the stored status message and details into the result.
                            TaskResult checkResult = DataCacheFile.CheckCacheValid(_dcType, DateTime.UtcNow, -1);
                            _taskResult.Result = EnumHelper.GetName(checkResult);
                            if (checkResult != TaskResult.OK)
                            {
                                var errorResult = DataCacheFile.GetStatusMessage(_dcType);
                                _taskResult.Message = errorResult.Item1;
                                _taskResult.Details = errorResult.Item2;
                            }
                        }
                        finally
                        {
                            includeMutex.ReleaseMutex();
                        }
                    }
                }

                // A negative interval therefore never registers a subtask or starts the tool.
                return;
            }

            // All right, we need collect data ...

            LoggerWacPlugin.GetSingleton().Logger.Info("Check if IBMgmtTool is running.");

            Process process = null;
            // The uid is the current tick count. It keys the process record, is the tool's first
            // argument and names the status file, for example "IBMgmtTool_<ticks>.id".
            string uid = DateTime.UtcNow.Ticks.ToString();
            using (var processMutex = ShareMutex.Lock(false, DataCollectionProcess.ProcessMutexName))
            {
                processMutex.WaitOne();

                try
                {
                    // The lookup and the record update happen under one mutex hold, so two
                    // requests cannot both see no process and both write a new record.
                    var dataCollectionProcess = DataCollectionProcess.GetRunningDataCollectionProcess();

                    // Add the subtask to exist task sequence or create a new one with dummy data
                    if (dataCollectionProcess != null)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Info("IBMgmtTool with process id {0} and uid {1} is running.",
                            dataCollectionProcess.ProcessID, dataCollectionProcess.UID);
                        LoggerWacPlugin.GetSingleton().Logger.Info("Add current task {0} to IBMgmtTool task sequence.",
                            EnumHelper.GetName(_dcType));

                        dataCollectionProcess.AddSubTasks(new SubTask[]
                        {
                            new SubTask(_dcType, _intervalSeconds)
                        });

                        // After the subtask is added to the existing record, the record is saved
                        // and the method returns without launching the tool; the result keeps the
                        // values read from the cache.
                        DataCollectionProcess.AddOrUpdateDataCollectionProcess(dataCollectionProcess);
                        return;
                    }
                    else
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Info("There is no IBMgmtTool running");
                        LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Add a blank process record with uid: {0}", uid));

                        // This record is saved before the mutex is released and before the tool is
                        // started.
                        dataCollectionProcess = new DataCollectionProcess(uid, 0 /* process id */);
                        dataCollectionProcess.AddSubTasks(new SubTask[]
                        {
                            new SubTask(_dcType, _intervalSeconds)
                        });

                        DataCollectionProcess.AddOrUpdateDataCollectionProcess(dataCollectionProcess);
                    }
                }
                finally
                {
                    processMutex.ReleaseMutex();
                }
            }
            
            // Execute IBMgmtTool via scheduled task
            LoggerWacPlugin.GetSingleton().Logger.Info("Start IBMgmtTool {0} via scheduled task.", _ibmgmtToolPath);

            string error = String.Empty;
            // A missing executable throws, and execute turns that into an Error result with this
            // message.
            if (!File.Exists(_ibmgmtToolPath))
            {
                error = String.Format("Failed to start IBMgmtTool, file {0} is not found.", _ibmgmtToolPath);
                LoggerWacPlugin.GetSingleton().Logger.Error(error);
                throw new Exception(error);
            }

            // Both arguments are wrapped in double quotes.
            string arguments = string.Format("\"{0}\" \"{1}\"", uid, _logLevel);
            // The tool runs as SYSTEM through a one-time scheduled task; a null return means no
            // process could be obtained.
            process = OneTimeTask.StartProcessViaOnceScheduledTask(_ibmgmtToolPath, arguments, "SYSTEM");

            if (process == null)
            {
                error = "Failed to start IBMgmtTool via scheduled task.";
                LoggerWacPlugin.GetSingleton().Logger.Error(error);
                throw new Exception(error);
            }

            LoggerWacPlugin.GetSingleton().Logger.Info("Get IBMgmtTool (process id: {0}) via scheduled task.", process.Id);
            
            // Get output
            LoggerWacPlugin.GetSingleton().Logger.Info("Checking IBMgmtTool output.");

            string outputFilePath = Path.Combine(AppConfig.GetAppDataPath(), string.Format("IBMgmtTool_{0}.id", uid));
            DateTime waitTime = DateTime.UtcNow;
            // The polling below gives up once more than 300 seconds have passed since waitTime.
            int timeoutInSeconds = 300;

            // Polls about once a second. It stops after the status file is read, when the timeout
            // passes, or when the process has exited and left no file.
            while (true)
            {
                try
                {
                    using (var includeMutex = ShareMutex.Lock(false, MiscUtil.TransformMutexName(outputFilePath)))
                    {
                        // Cleared on each pass, so only the message from the last pass reaches the
                        // result; if the file never appears, the message stays empty.
                        error = string.Empty;
                        includeMutex.WaitOne();

                        try
                        {
                            if (File.Exists(outputFilePath))
                            {
                                try
                                {
                                    // FileShare.None makes the open fail while any other handle
                                    // holds the file; the catch below records the failure and the
                                    // loop tries again.
                                    using (FileStream fs = new FileStream(outputFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                                    {
                                        using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                                        {
                                            error = sr.ReadToEnd();
                                            
                                            // Remove trailing newline and space characters
                                            error = error.TrimEnd(new char[] { '\r', '\n', ' ' });

                                            // Any remaining text is taken as the tool's error and
                                            // prefixed before being logged.
                                            if (!String.IsNullOrEmpty(error))
                                            {
                                                error = string.Format("IBMmgtTool error: {0}", error);
                                                LoggerWacPlugin.GetSingleton().Logger.Error(error);
                                            }
                                            else
                                            {
                                                LoggerWacPlugin.GetSingleton().Logger.Info("IBMgmtTool is started.");
                                            }
                                        }
                                    }

                                    // Leaves the loop after any successful read, whether or not
                                    // the file held an error.
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    error = string.Format("Failed to access IBMmgtTool file {0}, {1}", outputFilePath, ex.Message);
                                    LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to access IBMmgtTool file {0}, {1}. \n{2}",
                                        outputFilePath, ex.Message, ex.StackTrace);
                                }
                            }
                        }
                        finally
                        {
                            includeMutex.ReleaseMutex();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failing to get or use the mutex is logged and the loop keeps polling.
                    error = string.Format("Failed to get mutex of IBMmgtTool, {0}", ex.Message);
                    LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to get mutex of IBMmgtTool, {0} \n{1}",
                        ex.Message, ex.StackTrace);
                }

                // Checked after each attempt; for example, a pass that ends 301 seconds after
                // waitTime stops the loop.
                if (DateTime.UtcNow.Subtract(waitTime).TotalSeconds > timeoutInSeconds)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to get IBMgmtTool output in {0} seconds", timeoutInSeconds);
                    break;
                }

                // An exited process with no status file cannot produce output any more, so the
                // loop stops with an error.
                if (process.HasExited && !File.Exists(outputFilePath))
                {
                    error = "IBMgmtTool exits, but there is no output message.";
                    LoggerWacPlugin.GetSingleton().Logger.Warn(error);
                    break;
                }

                Thread.Sleep(1000);
            }
            
            // A non-empty message here later turns Result into Error in _getOutputData.
            _taskResult.Message = error;

            // Clean up IBMmgtTool output.
            using (var includeMutex = ShareMutex.Lock(false, MiscUtil.TransformMutexName(outputFilePath)))
            {
                includeMutex.WaitOne();

                try
                {
                    if (File.Exists(outputFilePath))
                    {
                        File.Delete(outputFilePath);
                    }
                }
                catch (Exception ex)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to delete IBMmgtTool file {0}, {1}. \n{2}",
                        outputFilePath, ex.Message, ex.StackTrace);
                }
                finally
                {
                    includeMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// For an interval of zero or more, any message means failure and Result becomes Error. For
        /// a negative interval, Result keeps the value set by CheckCacheValid, by the initial OK or
        /// by the catch in execute.
        /// </summary>
        private DCTaskResult _getOutputData()
        {
            if (_intervalSeconds >= 0 && !string.IsNullOrEmpty(_taskResult.Message))
            {
                _taskResult.Result = EnumHelper.GetName(TaskResult.Error);
            }

            return _taskResult;
        }
    }
}
