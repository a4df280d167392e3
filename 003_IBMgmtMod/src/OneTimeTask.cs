/*
 * Starts an executable through a one-time Windows scheduled task and finds the resulting process
 * by reading the Task Scheduler operational event log. StartProcessViaOnceScheduledTask creates,
 * starts and always deletes a uniquely named task through PowerShellHelper. Meanwhile it polls
 * GetProcessIdByTaskName until a process ID turns up or a wait limit passes.
 * GetProcessIdByTaskName scans recent event-200 records for the task's EnginePID. Up to three
 * attempts are made, each with a fresh task name and twice the previous wait.
 */
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common;
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Threading;
using System.Xml;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    public class OneTimeTask
    {
        /// <summary>
        /// Returns -1 for an empty name, when no matching event from the last hour is found, or
        /// when reading the log fails; otherwise it returns the EnginePID of the newest matching
        /// event.
        /// </summary>
        public static int GetProcessIdByTaskName(string taskName)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("Attempt to GetProcessByTaskName {0}",taskName);
            if (String.IsNullOrEmpty(taskName))
            {
                return -1;
            }
            try
            {
                string queryStr = "*[System/EventID=200]";
                EventLogQuery eventsQuery = new EventLogQuery("Microsoft-Windows-TaskScheduler/Operational", PathType.LogName,queryStr);
                // Reading newest-first lets the one-hour check below end the scan at the first
                // older event instead of walking the whole log.
                eventsQuery.ReverseDirection = true;
                using (EventLogReader eventsReader = new EventLogReader(eventsQuery))
                {
                    EventRecord eventdetail = eventsReader.ReadEvent();
                    while (eventdetail != null) 
                    {
                        /*====The time span for the data query is one hour====*/
                        if (eventdetail.TimeCreated != null)
                        {
                            // DateTime.Now is local time, and the scan stops as soon as an event
                            // is more than an hour old.
                            if (DateTime.Compare(DateTime.Now.AddHours(-1), (System.DateTime)eventdetail.TimeCreated) > 0) 
                            {
                                LoggerWacPlugin.GetSingleton().Logger.Debug("Not find the task in the past one hour");
                                return -1;
                            }
                        }
                        XmlDocument doc = new XmlDocument();
                        string xml = eventdetail.ToXml();                    
                        doc.LoadXml(xml);
                        XmlNodeList elements = doc.GetElementsByTagName("EventData");
                        LoggerWacPlugin.GetSingleton().Logger.Debug("Read Xml:" + xml);
                        // Data elements are read in document order. The TaskName filter only takes
                        // effect if TaskName comes before EnginePID in that order, and a Data
                        // element without a Name attribute ends the check of this event.
                        foreach (XmlNode node in elements.Item(0).ChildNodes)
                        {
                            XmlNode name = node.Attributes.GetNamedItem("Name");
                            if (name == null)
                            {
                                break;
                            }
                            if (("TaskName".Equals(name.Value, StringComparison.OrdinalIgnoreCase)))
                            {
                                // Contains is a substring match, so taskName must be unique enough
                                // not to appear inside another task's name.
                                if (!node.InnerText.Contains(taskName)) {
                                    break;
                                }
                            }
                            if (("EnginePID".Equals(name.Value, StringComparison.OrdinalIgnoreCase)))
                            {
                                if (int.TryParse(node.InnerText, out int processId))
                                {
                                    LoggerWacPlugin.GetSingleton().Logger.Info("get the pid from EventRecord "+processId);
                                    return processId;
                                }
                            }
                        }
                        eventdetail = eventsReader.ReadEvent();
                    }
                }
            }
            catch (Exception ex) 
            {
                LoggerWacPlugin.GetSingleton().Logger.Error("Attempt to GetProcessIdByTaskName error: "+ex.Message);
                LoggerWacPlugin.GetSingleton().Logger.Error(ex.StackTrace);
            }
            
            LoggerWacPlugin.GetSingleton().Logger.Info("Attempt to GetProcessIdByTaskName failed");
            return -1;
        }

        /// <summary>
        /// Create a one-time schedule task to start process under the user, and return the process object.
        /// </summary>
        public static Process StartProcessViaOnceScheduledTask(string exePath, string arguments, string runAs = "SYSTEM")
        {
            // The path is made absolute before the existence check, so a relative path is resolved
            // against the current directory.
            exePath = Path.GetFullPath(exePath);
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
            {
                throw new Exception(string.Format("File '{0}' does not exist.", exePath));
            }
            // The first attempt waits 10 seconds for a process ID; the wait doubles after each
            // attempt, giving 10, 20 and 40 seconds over the three attempts.
            int waitingInSeconds = 10; // seconds
            int retryTimes = 3;

            using (PowerShell ps = new PowerShellLocal(null))
            {
                ps.connect();
                while (retryTimes > 0)
                {
                    retryTimes -= 1;
                    // Ticks plus a GUID in "N" format gives a new name on every attempt, which
                    // keeps the log search from matching an earlier task.
                    string taskName = string.Format("{0}{1}", DateTime.UtcNow.Ticks, Guid.NewGuid().ToString("N"));
                    LoggerWacPlugin.GetSingleton().Logger.Info("Try to start process {0} via scheduled task ({1}), delay {2} seconds.", exePath, taskName, -1);
                    try
                    {
                        // -1 is passed as the delay, and the task is started explicitly on the
                        // next call instead of by a trigger.
                        PowerShellHelper.CreateOnceScheduledTask(ps, taskName, exePath, arguments, -1, runAs);
                        LoggerWacPlugin.GetSingleton().Logger.Info("Scheduled task ({0}) is created.", taskName);

                        PowerShellHelper.startScheduledTask(ps, taskName);
                        LoggerWacPlugin.GetSingleton().Logger.Info("Scheduled task ({0}) is started.", taskName);

                        DateTime current = DateTime.UtcNow;
                        do
                        {
                            int processId = GetProcessIdByTaskName(taskName);
                            if (processId > 0)
                            {
                                Process process = null;
                                try
                                {
                                    // GetProcessById throws ArgumentException when no process has
                                    // that ID, so a process that has already exited leads to null
                                    // at once, with no retry.
                                    process = Process.GetProcessById(processId);
                                }
                                catch (ArgumentException)
                                {
                                    // it ran and has ended already: not started again
                                    LoggerWacPlugin.GetSingleton().Logger.Warn("Process {0} has exited already.", processId);
                                    return null;
                                }
                                if (process != null)
                                {
                                    LoggerWacPlugin.GetSingleton().Logger.Info("Get process ({0}).", process.Id);
                                    // Returning from inside the try still runs the finally block,
                                    // so the scheduled task is deleted while the started process
                                    // keeps running.
                                    return process;
                                }
                                else
                                {
                                    LoggerWacPlugin.GetSingleton().Logger.Warn("Cannot get process by id {0}, it should not happen.",
                                        processId);
                                }
                            }
                            DateTime end = DateTime.UtcNow;
                            if (end.Subtract(current).TotalSeconds > waitingInSeconds)
                            {
                                // On timeout the task is stopped before the finally block deletes
                                // it, and the outer loop moves to the next attempt with a longer
                                // wait.
                                PowerShellHelper.StopScheduledTask(ps, taskName);
                                LoggerWacPlugin.GetSingleton().Logger.Info("Stop scheduled task {0}", taskName);
                                break;
                            }
                            else
                            {
                                Thread.Sleep(500);
                                LoggerWacPlugin.GetSingleton().Logger.Info("Attempt retrieve process id failed, retrying");
                            }
                        }
                        while (true);
                    }
                    catch (Exception ex)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Warn("Scheduled task exception: {0}. \n{1}", ex.Message, ex.StackTrace);
                    }
                    finally
                    {
                        // Runs on success, timeout and exception alike, so no task from any
                        // attempt is left registered.
                        PowerShellHelper.DeleteScheduledTask(ps, taskName);
                        LoggerWacPlugin.GetSingleton().Logger.Info("Scheduled task ({0}) is deleted.", taskName);
                    }
                    waitingInSeconds *= 2;
                }
            }
            // Reached only after all three attempts timed out or threw.
            return null;
        }
    }
}
