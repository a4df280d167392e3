/*
 * Wraps an InstallFirmwareUpdate run as a PowerShell job. Start subscribes to TasksChanged, runs
 * the install delegate on a worker task and, on a second task, offers the latest task list again
 * every 500 ms until the run ends. Output holds at most one snapshot, which is replaced whenever a
 * new list arrives.
 */
using Evritra.Server.Honolulu.Common.Logging;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    /// <summary>
    /// The PowerShell job of Install-SystemUpdate -AsJob: its output is always the whole current task list, written again
    /// each time Receive-Job has drained it, until every task is finished.
    /// </summary>
    public class InstallFirmwareUpdateJob : Job
    {
        /// <summary>
        /// StopJob cancels this token, which is the token handed to the install delegate.
        /// </summary>
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly object _sync = new object();
        private string _tasks;
        /// <summary>
        /// Set once the install delegate returns or throws; it ends the republishing loop.
        /// </summary>
        private bool _finished;

        public InstallFirmwareUpdateJob(string command, string name)
            : base(command, name)
        {
            PSJobTypeName = "InstallFirmwareUpdateJob";
        }

        public override string StatusMessage => string.Empty;

        /// <summary>
        /// True while a snapshot sits in Output, that is, until Receive-Job drains it.
        /// </summary>
        public override bool HasMoreData => Output.Count > 0;

        public override string Location => Environment.MachineName;

        public override void StopJob()
        {
            _cancel.Cancel();
        }

        public void Start(InstallFirmwareUpdate update, Func<CancellationToken, List<TaskItem>> install)
        {
            // Subscribed before the run starts, so the very first save already reaches the job.
            update.TasksChanged += _publish;
            SetJobState(JobState.Running);
            Task.Run(() =>
            {
                var state = JobState.Completed;
                try
                {
                    install(_cancel.Token);
                }
                catch (Exception e)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error("Job {0} failed: {1}\n{2}", Name, e.Message, e.StackTrace);
                    Error.Add(new ErrorRecord(e, "InstallSystemUpdateFailed", ErrorCategory.NotSpecified, null));
                    state = JobState.Failed;
                }
                _finished = true;
                // The job ends as Stopped whenever the token was cancelled, even if the delegate
                // completed or failed.
                SetJobState(_cancel.IsCancellationRequested ? JobState.Stopped : state);
            });
            Task.Run(async () =>
            {
                while (!_finished)
                {
                    // A null argument only offers the last snapshot again.
                    _publish(null);
                    await Task.Delay(500);
                }
            });
        }

        private void _publish(string tasks)
        {
            lock (_sync)
            {
                // A timer tick (null) does nothing while Output still holds data or before any
                // list has arrived, whereas a new list from TasksChanged always replaces Output.
                if (tasks == null && (Output.Count > 0 || _tasks == null))
                {
                    return;
                }
                _tasks = tasks ?? _tasks;
                // Clearing and refilling happen under Output's SyncRoot, so another writer that
                // takes the same lock cannot interleave with them.
                lock (((ICollection)Output).SyncRoot)
                {
                    Output.Clear();
                    foreach (var task in JsonConvert.DeserializeObject<List<TaskItem>>(_tasks))
                    {
                        Output.Add(PSObject.AsPSObject(task));
                    }
                }
            }
        }
    }
}
