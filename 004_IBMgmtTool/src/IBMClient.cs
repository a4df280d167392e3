/*
 * Runs as a console process that collects BMC data for one data-collection process record,
 * identified by a uid passed on the command line. Main binds the record to this OS process,
 * prepares BMC access and gets the BMC IP, builds a Redfish or CIM client from a temporary BMC
 * account, and writes any startup error message to a per-uid id file. It then works through the
 * record's sub-task queue from the head, calling the client method that matches each task type and
 * checking the cache file afterwards, switching from Redfish to CIM when the cache is reported as
 * needing a retry. At the end it rolls back BMC access changes if no other collection process is
 * running. The process store, cache files and id file are each guarded by named mutexes, and the
 * static BMCIP and CLIENT carry state from startup into task execution.
 */
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Utility;
using Evritra.Server.Honolulu.IBMgmt.Mod;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.IO;

namespace Evritra.Server.Honolulu.IBMgmt.Tool
{
    /// <summary>
    /// Fetch RemoteControl/AlertLog/Inventory/EventLog/AuditLog/Metrics/ServiceData data from BMC through Redfish/CIM channel
    /// </summary>
    class IBMClient
    {
        /// <summary>
        /// Set in Main from _prepareBMC and reused when the client is rebuilt as CIM; it stays
        /// empty if startup throws before the BMC is prepared.
        /// </summary>
        private static string BMCIP = string.Empty;
        /// <summary>
        /// Stays null if any startup step throws, in which case _ExecuteTask skips collection
        /// entirely. It can be replaced by a CIM client during a retry, and that client then serves
        /// all later tasks.
        /// </summary>
        private static DataCollectionClient CLIENT = null;

        /// <summary>
        /// Main function for IBMgmtTool
        /// </summary>
        /// <param name="args">array of string for IBMgmtTool process start
        /// args[0]: uid for sub-task recorded in data collection process
        /// args[1]: log level</param>
        static void Main(string[] args)
        {
            var uptimeStart = DateTime.UtcNow;
            // Minimum lifetime of the process in milliseconds, enforced by the sleep at the end of
            // Main.
            var minProcessTime = 2000;

            string uid = string.Empty;
            string logLevel = "Info";
            string recordMsg = string.Empty;

            LoggerWacPlugin.GetSingleton().Logger.Info("== Native OS management tool is starting - {0}, version {1} ==",
                Assembly.GetExecutingAssembly().GetName().Name, Assembly.GetExecutingAssembly().GetName().Version);
            try
            {
                // The uid is required. Returning here still runs the finally block below, which
                // writes an empty message to a file named with an empty uid, but skips task
                // execution, rollback and the minimum-lifetime sleep.
                if (args.Length < 1 || string.IsNullOrEmpty(args[0]))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error("Unexpected parameters. {0} {1}", Assembly.GetExecutingAssembly().GetName().Name, String.Join(" ", args));
                    return;
                }
                uid = args[0];
                LoggerWacPlugin.GetSingleton().Logger.Info("uid is {0}", uid);
                // The log level is optional; without it the logger keeps its existing level.
                if (args.Length > 1 && !String.IsNullOrEmpty(args[1]))
                {
                    logLevel = args[1];
                    LoggerWacPlugin.GetSingleton().Logger.Info("Set LogLevel = {0}.", logLevel);
                    LoggerWacPlugin.GetSingleton().GetLoggerAsWacPluginLogger().setLogLevel(logLevel);
                }

                // The order matters: the process record is bound first, then the BMC is prepared,
                // then the client is built from the resulting IP. If any step throws, the
                // remaining steps are skipped and CLIENT stays null.
                _InitializeTool(uid);

                LoggerWacPlugin.GetSingleton().Logger.Info("Prepare BMC environment.");
                // Throws if no IP comes back or an error message is reported, which sends control
                // to the catch below with that message.
                BMCIP = _prepareBMC();

                CLIENT = _InitDCClient(BMCIP);
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Error("Failed to start IBMgmtTool, {0}. \n{1}", ex.Message, ex.StackTrace);
                // recordMsg stays empty when startup succeeds, so the id file holds an empty line
                // on success and the exception message on failure.
                recordMsg = ex.Message;
            }
            finally
            {
                // The id file is written whether startup succeeded or not. Its mutex name is
                // derived from the file path, so any code using the same name cannot overlap with
                // this write.
                var file = Path.Combine(AppConfig.GetAppDataPath(null), string.Format("IBMgmtTool_{0}.id", uid));
                using (var wait = ShareMutex.Lock(false, MiscUtil.TransformMutexName(file)))
                {
                    wait.WaitOne();
                    try
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Info(String.Format("Record message '{0}' to file {1}.", recordMsg, file));
                        using (FileStream fs = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                        {
                            using (StreamWriter writer = new StreamWriter(fs, Encoding.UTF8))
                            {
                                writer.WriteLine(recordMsg);
                            }
                        }
                    }
                    catch (Exception fex)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Error(String.Format("Failed to write content to file {0}, {1}. \n{2}", file, fex.Message, fex.StackTrace));
                    }
                    finally
                    {
                        wait.ReleaseMutex();
                    }
                }
            }

            try
            {
                // Runs even after a failed startup; with CLIENT null it only logs and then deletes
                // the process record.
                _ExecuteTask(uid);
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Error(String.Format("Failed to execute task, {0}. \n{1}", ex.Message, ex.StackTrace));
            }
            finally
            {
                try
                {
                    // Rollback is attempted after every task run, successful or not; its own
                    // failures are caught here so the minimum-lifetime sleep and final log still
                    // happen.
                    _RollbackBmcChange();
                }
                catch (Exception ex)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error(String.Format("Failed to rollback BMC change, {0}. \n{1}", ex.Message, ex.StackTrace));
                }

                // Remaining time up to the minimum lifetime. Example: if 500 ms have elapsed,
                // sleepTime is 2000 - 500 = 1500 and the process sleeps that long; past 2000 ms
                // the value is zero or negative and no sleep occurs.
                var sleepTime = (int)(minProcessTime - DateTime.UtcNow.Subtract(uptimeStart).TotalMilliseconds);
                if (sleepTime > 0)
                {
                    Thread.Sleep(sleepTime);
                }

                LoggerWacPlugin.GetSingleton().Logger.Info("== Native OS management tool is ending - LXCI for WAC ==");
            }
        }

        /// <summary>
        /// Looks up the process record for the uid under the process mutex, stamps it with the
        /// current OS process id and saves it back. Throws when no record exists, which Main
        /// records as the startup failure message.
        /// </summary>
        private static void _InitializeTool(string uid)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("Initilizing IBMgmtTool...");
            using (var wait = ShareMutex.Lock(false, DataCollectionProcess.ProcessMutexName))
            {
                wait.WaitOne();
                try
                {
                    var process = DataCollectionProcess.GetDataCollectionProcess(uid);
                    if (process == null)
                    {
                        String errmsg = String.Format("Cannot find process record with uid {0}", uid);
                        LoggerWacPlugin.GetSingleton().Logger.Error(errmsg);
                        throw new Exception(errmsg);
                    }
                    process.ProcessID = System.Diagnostics.Process.GetCurrentProcess().Id;
                    LoggerWacPlugin.GetSingleton().Logger.Info("Update process record with process id {0}.", process.ProcessID);

                    DataCollectionProcess.AddOrUpdateDataCollectionProcess(process);
                }
                finally
                {
                    wait.ReleaseMutex();
                }
            }
            LoggerWacPlugin.GetSingleton().Logger.Info("Initilize IBMgmtTool complete.");
        }

        /// <summary>
        /// Reads a temporary BMC account over IPMI and passes both tuple items, the BMC IP and the
        /// useCim flag to GetClientInstance. Main calls it with useCim left false; the retry path
        /// in _ExecuteTask passes true. Throws if the account or either tuple item is null.
        /// </summary>
        private static DataCollectionClient _InitDCClient(string bmcip, bool useCim = false)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("Get redfish/CIM client for data collection.");

            // get BMC temporary account for data collection
            LoggerWacPlugin.GetSingleton().Logger.Info("Retrieving BMC temporary account.");
            var userAccount = IpmiKcs.GetSingleton().GetBmcTemporaryAccount();
            if (userAccount == null || userAccount.Item1 == null || userAccount.Item2 == null)
            {
                String errMessage = "Failed to get BMC temporary account.";
                LoggerWacPlugin.GetSingleton().Logger.Error(errMessage);
                throw new Exception(errMessage);
            }

            var client = DataCollectionClient.GetClientInstance(bmcip, userAccount.Item1, userAccount.Item2, useCim);
            LoggerWacPlugin.GetSingleton().Logger.Info("Initilize IBMgmtTool complete.");
            return client;
        }

        /// <summary>
        /// Outer loop: under the process mutex, take the head sub-task of the record, or delete the
        /// record and stop when there is none. Inner loop: run the collection, then re-read the
        /// record to decide whether to rerun with a shorter interval or remove the task from the
        /// queue so the outer loop picks the next head.
        /// </summary>
        private static void _ExecuteTask(string uid)
        {
            // With no client, no task runs; the record is still deleted after this block.
            if (CLIENT == null)
            {
                LoggerWacPlugin.GetSingleton().Logger.Error("Failed to init Redfish/CIM client");
            }
            else
            {
                DataCollectionProcess.SubTask runningTask = null;
                while (true)
                {
                    using (var wait = ShareMutex.Lock(false, DataCollectionProcess.ProcessMutexName))
                    {
                        wait.WaitOne();
                        try
                        {
                            var process = DataCollectionProcess.GetDataCollectionProcess(uid);
                            if (process == null || process.SubTasks == null || process.SubTasks.Length == 0)
                            {
                                LoggerWacPlugin.GetSingleton().Logger.Info("No collection task in sequence.");
                                LoggerWacPlugin.GetSingleton().Logger.Info("Delete this process record {0}.", uid);
                                DataCollectionProcess.DeleteDataCollectionProcess(uid);
                                break;
                            }

                            // Only the head is read here; it is removed from the stored queue
                            // after its collection finishes.
                            runningTask = process.SubTasks[0];
                            LoggerWacPlugin.GetSingleton().Logger.Info("Retrieve first task in sequence, {0} - {1}",
                                EnumHelper.GetName<DataCollectionType>(runningTask.TaskType), runningTask.IntervalSeconds);
                        }
                        finally
                        {
                            wait.ReleaseMutex();
                        }
                    }

                    // Captured once per head task, so a rerun after an interval change still
                    // checks the cache against this original start time.
                    var refreshTime = DateTime.UtcNow;
                    // Reset for each head task but kept across interval-change reruns, so every
                    // client call receives the sections already emitted for this task.
                    List<DataCacheSectionName> collectedSections = new List<DataCacheSectionName>();

                    while (true)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Info("--> Start data collection task, {0} - {1}",
                                                        EnumHelper.GetName<DataCollectionType>(runningTask.TaskType), runningTask.IntervalSeconds);

                        DataCacheSectionName[] emitSections = null;
                        // Collection exceptions are only logged; whether to retry is decided by
                        // the cache check that follows, not by the call's success.
                        do
                        {
                            try
                            {
                                // There is no default case, so an unlisted task type leaves
                                // emitSections null but still goes through the cache check.
                                switch (runningTask.TaskType)
                                {
                                    case DataCollectionType.RemoteControl:
                                        emitSections = CLIENT.RemoteControl(runningTask.IntervalSeconds, collectedSections.ToArray());
                                        break;
                                    case DataCollectionType.AlertLog:
                                        emitSections = CLIENT.AlertLog(runningTask.IntervalSeconds, collectedSections.ToArray());
                                        break;
                                    case DataCollectionType.Inventory:
                                        emitSections = CLIENT.Inventory(runningTask.IntervalSeconds, collectedSections.ToArray());
                                        break;
                                    case DataCollectionType.AuditLog:
                                        emitSections = CLIENT.AuditLog(runningTask.IntervalSeconds, collectedSections.ToArray());
                                        break;
                                    case DataCollectionType.Metrics:
                                        emitSections = CLIENT.Metrics(runningTask.IntervalSeconds, collectedSections.ToArray());
                                        break;
                                    case DataCollectionType.ServiceData:
                                        emitSections = CLIENT.ServiceData(runningTask.IntervalSeconds, collectedSections.ToArray());
                                        break;
                                    case DataCollectionType.EventLog:
                                        emitSections = CLIENT.EventLog(runningTask.IntervalSeconds, collectedSections.ToArray());
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggerWacPlugin.GetSingleton().Logger.Warn("Exception while collecting data. {0} \n{1}", ex.Message, ex.StackTrace);
                            }

                            TaskResult result = default(TaskResult);
                            // The cache mutex name is derived from the cache file path for this
                            // task type, keeping the validity check apart from other users of that
                            // file.
                            using (var wait = ShareMutex.Lock(false, MiscUtil.TransformMutexName(DataCacheFile.GetCacheFilePath(runningTask.TaskType))))
                            {
                                wait.WaitOne();
                                try
                                {
                                    result = DataCacheFile.CheckCacheValid(runningTask.TaskType, refreshTime, runningTask.IntervalSeconds);
                                }
                                finally
                                {
                                    wait.ReleaseMutex();
                                }
                            }

                            // A retry is attempted only while the client is Redfish. Once it is
                            // CIM, a NeedRetry result just ends the attempt, so at most one switch
                            // happens.
                            if (result == TaskResult.NeedRetry)
                            {
                                LoggerWacPlugin.GetSingleton().Logger.Warn("The collected cache data is not valid.");
                                if (CLIENT is RedfishClient)
                                {
                                    LoggerWacPlugin.GetSingleton().Logger.Info("Try to swith to CIM client.");
                                    try
                                    {
                                        // If CIM creation throws, the assignment does not happen
                                        // and CLIENT keeps the Redfish client, so the check below
                                        // fails and the attempt ends.
                                        CLIENT = _InitDCClient(BMCIP, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to init CIM client, {0}", ex.Message);
                                    }
                                    if (CLIENT is CimClient)
                                    {
                                        // In a do-while, continue jumps to the loop condition;
                                        // CLIENT is non-null here, so the collection reruns with
                                        // the CIM client.
                                        continue;
                                    }
                                    LoggerWacPlugin.GetSingleton().Logger.Warn("Init CIM client failed.");
                                }
                            }
                            break;
                        }
                        while (CLIENT != null);

                        if (emitSections != null && emitSections.Length > 0)
                        {
                            collectedSections.AddRange(emitSections);
                        }

                        LoggerWacPlugin.GetSingleton().Logger.Info("--> Data collection task is completed, {0} - {1}",
                                                        EnumHelper.GetName<DataCollectionType>(runningTask.TaskType), runningTask.IntervalSeconds);

                        using (var wait = ShareMutex.Lock(false, DataCollectionProcess.ProcessMutexName))
                        {
                            wait.WaitOne();
                            try
                            {
                                var process = DataCollectionProcess.GetDataCollectionProcess(uid);
                                // Breaking out of the inner loop here and below returns to the
                                // outer loop, which re-reads the record and deletes it if it is
                                // gone or empty.
                                if (process == null)
                                {
                                    LoggerWacPlugin.GetSingleton().Logger.Error("Failed to get process record with uid {0}", uid);
                                    break;
                                }

                                if (process.SubTasks == null || process.SubTasks.Length == 0)
                                {
                                    LoggerWacPlugin.GetSingleton().Logger.Error("No collection task in sequence.");
                                    break;
                                }

                                // Only a stored task of the same type with a strictly shorter
                                // interval triggers a rerun. Example: running at 300 s while the
                                // record now holds 60 s, the task reruns at 60 s; at 300 s or
                                // more, or with no match, the running task is removed.
                                var task = process.SubTasks.FirstOrDefault(x => { return x.TaskType == runningTask.TaskType; });
                                if (task != null && task.IntervalSeconds < runningTask.IntervalSeconds)
                                {
                                    LoggerWacPlugin.GetSingleton().Logger.Info("Task is changed, {0} - {1} -> {2}",
                                        EnumHelper.GetName<DataCollectionType>(runningTask.TaskType), runningTask.IntervalSeconds, task.IntervalSeconds);
                                    runningTask = task;
                                    // Continues the inner while loop; the finally block still
                                    // releases the mutex before the rerun.
                                    continue;
                                }

                                LoggerWacPlugin.GetSingleton().Logger.Info("Delete task {0} from sequence.",
                                    EnumHelper.GetName<DataCollectionType>(runningTask.TaskType));
                                process.DeleteSubTasks(new[] { runningTask });
                                DataCollectionProcess.AddOrUpdateDataCollectionProcess(process);
                            }
                            finally
                            {
                                wait.ReleaseMutex();
                            }
                        }
                        break;
                    }
                }
            }
            // Deletes the record on every path out of the task logic, including when the client
            // was never created.
            using (var wait = ShareMutex.Lock(false, DataCollectionProcess.ProcessMutexName))
            {
                wait.WaitOne();
                try
                {
                    DataCollectionProcess.DeleteDataCollectionProcess(uid);
                }
                finally
                {
                    wait.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Rolls back recorded BMC access changes only when GetRunningDataCollectionProcess returns
        /// null. The stored access names are de-duplicated, filtered to valid BmcAccess names and
        /// parsed, then handed to RollbackBMC; the returned failed accesses decide what is saved
        /// back.
        /// </summary>
        private static void _RollbackBmcChange()
        {
            using (var wait = ShareMutex.Lock(false, DataCollectionProcess.ProcessMutexName))
            {
                wait.WaitOne();
                try
                {
                    if (DataCollectionProcess.GetRunningDataCollectionProcess() == null)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Info("There is no other IBMgmtTool running, try to rollback BMC changes.");
                        var process = DataCollectionProcess.Load();
                        if (process != null && process.Item2 != null)
                        {
                            var oldAccesses = process.Item2.Distinct().Where(x => !string.IsNullOrEmpty(x) && EnumHelper.IsValid<BmcAccess>(x)).Select(y => EnumHelper.ParseString<BmcAccess>(y));
                            var failedAccesses = BmcEnv.RollbackBMC(oldAccesses.ToArray());
                            // Saves Item1 with the accesses that are not in the failed list,
                            // written back as names.
                            DataCollectionProcess.Save(Tuple.Create(process.Item1, oldAccesses.Where(x => !failedAccesses.Contains(x)).Select(y => EnumHelper.GetName<BmcAccess>(y)).ToArray()));

                            if (failedAccesses != null && failedAccesses.Length > 0)
                            {
                                // Waits ten seconds after any failed rollback before releasing the
                                // process mutex.
                                Thread.Sleep(10 * 1000);
                            }
                            LoggerWacPlugin.GetSingleton().Logger.Info("Rollback bmc change completed.");
                        }
                    }
                    // Returning inside the try still runs the finally block, so the mutex is
                    // released on every path, including after a logged exception.
                    return;
                }
                catch(Exception ex)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error("Failed to rollback BMC change, {0}. \n{1}", ex.Message, ex.StackTrace);
                }
                finally
                {
                    wait.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Prepares BMC access and returns the BMC IP. Accesses reported as successful are recorded
        /// under the process mutex before any error is raised, so rollback can still see them when
        /// preparation partly fails.
        /// </summary>
        private static string _prepareBMC()
        {
            string ip = string.Empty;
            String errmsg = String.Empty;
            var successBMCAccesses = BmcEnv.PrepareBMC(out ip, out errmsg);

            if (successBMCAccesses != null && successBMCAccesses.Length > 0)
            {
                using (var wait = ShareMutex.Lock(false, DataCollectionProcess.ProcessMutexName))
                {
                    wait.WaitOne();
                    try
                    {
                        DataCollectionProcess.AddBmcAccessActions(successBMCAccesses.Select(x => EnumHelper.GetName<BmcAccess>(x)).ToArray());
                    }
                    finally
                    {
                        wait.ReleaseMutex();
                    }
                }
            }

            // Succeeds only when no error message was set and an IP was returned. Example: with an
            // IP but a non-empty error message, the method throws that message; with neither, it
            // throws with an empty message.
            if (String.IsNullOrEmpty(errmsg) && !String.IsNullOrEmpty(ip))
            {
                return ip;
            }
            throw new Exception(errmsg);
        }
    }
}
