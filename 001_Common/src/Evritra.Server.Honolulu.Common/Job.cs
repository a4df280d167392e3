/*
 * Tracks the progress of a multi-server job as a tree of titled tasks, and carries per-server
 * request data. ServerTask holds one node's state and timestamps, and it pushes each accepted
 * state change up to its parent, which recomputes its own state from all its children.
 * RollingJobStat builds the tree as root, then one node per server, then step nodes, with optional
 * detail nodes below them. It looks nodes up by a title path, and after each change it copies the
 * root state and a JSON snapshot into its Job. ServerRequestData checks the OS credentials over
 * remote PowerShell once, on first use, and caches the results.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Evritra.Server.Honolulu.Common
{
    /// <summary>
    /// Thrown for a job ID that is not accepted; the rejected ID appears in the message and stays
    /// readable through JobId.
    /// </summary>
    [Serializable]
    public class InvalidJobIdException : Exception
    {
        string _jobId;
        public string JobId { get { return _jobId; } }
        public InvalidJobIdException(string jobId) : base(string.Format("Invalid job ID: {0}", jobId))
        {
            _jobId = jobId;
        }
    }

    /// <summary>
    /// One node of a task tree. A node's Children list and Parent link are set together by the
    /// constructor, so upward propagation in State only reaches parents that received the node that
    /// way.
    /// </summary>
    [Serializable]
    public class ServerTask : IJsonifiable
    {
        ServerTask _parent;
        List<ServerTask> _children = new List<ServerTask>();
        public ServerTask Parent { get { return _parent; } }
        public List<ServerTask> Children { get { return _children; } }

        public string Title { get; set; }
        public string ServerUUID
        {
            get
            {
                // The pattern is not anchored, so any title containing a run of 32 hex digits
                // counts and the whole title is returned. Other titles, such as "Overall" or step
                // names, give null.
                return Title == null || !Regex.IsMatch(Title, "[0-9A-Fa-f]{32}") ? null : Title;
            }
        }

        string _state = JobState.Pending;
        /// <summary>
        /// While true, every State assignment is ignored, including the recomputations that
        /// children trigger.
        /// </summary>
        volatile bool _stateLocked;

        public bool StateLocked
        {
            get { return _stateLocked; }
            set
            {
                var old = _stateLocked;
                _stateLocked = value;
                // Only a true-to-false change re-derives the state from the children, so that
                // changes blocked while locked take effect. With no children this yields Pending,
                // which a running or finished node ignores.
                if (old && !_stateLocked) SetStateByChildrenState();
            }
        }

        /// <summary>
        /// Reset at the start of every State assignment, so it reflects only the most recent
        /// assignment. The constructor also sets it on the new node and its parent.
        /// </summary>
        bool _stateChanged;
        public bool StateChanged { get { return _stateChanged; } }
        public string State
        {
            get { return _state; }
            set
            {
                // The three early returns make states move only forward: a finished state is
                // final, and a running node cannot go back to pending or be "re-set" to running.
                _stateChanged = false;
                if (StateLocked) return;
                if (JobState.isFinished(State)) return;
                if (JobState.isRunning(State) && (JobState.isPending(value) || JobState.isRunning(value))) return;

                if (!State.Equals(value))
                {
                    // StartedUtc is stamped on the first move out of pending, even when that move
                    // goes straight to a finished state. In that case both timestamps are set in
                    // the same call.
                    if (JobState.isPending(State) && !JobState.isPending(value))
                        StartedUtc = DateTime.UtcNow;
                    if (JobState.isFinished(value))
                        FinishedUtc = DateTime.UtcNow;

                    _state = value;
                    _stateChanged = true;
                    // Recursion up the tree: the parent's setter runs in turn and notifies its own
                    // parent, until a node rejects the value or the root is reached.
                    if (Parent != null) Parent.SetStateByChildrenState();
                }
            }
        }
        public bool SetStateByChildrenState()
        {
            State = DetermineState(Children.Select(x => x.State).ToArray());
            return StateChanged;
        }

        public bool SetStateByStates(string[] states)
        {
            State = DetermineState(states);
            return StateChanged;
        }
        
        /// <summary>
        /// Reduces child states to one state by ordered rules; the first rule that matches wins. In
        /// the default mode any failure, cancellation or stop outranks running children. With
        /// resumeOnError, running or pending children outrank everything.
        /// </summary>
        public static string DetermineState(string[] states, bool resumeOnError = false)
        {
            // No states yields Pending. Example: {pending, succeeded} is not all-pending and has
            // no failed, cancelled or stopped state, but it does contain a pending one, so it
            // gives Running.
            if (states == null || states.Length == 0)
                return JobState.Pending;
            if (states.All(x => JobState.isPending(x)))
                return JobState.Pending;
            if (!resumeOnError)
            {
                if (states.Any(x => JobState.isFailed(x)))
                    return JobState.Failed;
                if (states.Any(x => JobState.isCancelled(x)))
                    return JobState.Cancelled;
                if (states.Any(x => JobState.isStopped(x)))
                    return JobState.Stopped;
                if (states.Any(x => JobState.isRunning(x) || JobState.isPending(x)))
                    return JobState.Running;
                // Complete needs at least one success, and every other state must be a success or
                // a skip. A set made only of skips, or one that matches none of the earlier rules,
                // falls through to Skipped.
                if (states.Any(x => JobState.isSucceeded(x)) && states.All(x => JobState.isSucceeded(x) || JobState.isSkipped(x)))
                    return JobState.Complete;

                return JobState.Skipped;
            }
            else
            {
                if (states.Any(x => JobState.isRunning(x) || JobState.isPending(x)))
                    return JobState.Running;
                if (states.Any(x => JobState.isFailed(x)))
                    return JobState.Failed;
                if (states.Any(x => JobState.isSucceeded(x)) && states.All(x => JobState.isSucceeded(x) || JobState.isSkipped(x)))
                    return JobState.Complete;
                // In resume mode, Cancelled and Stopped need every state to be of that kind or
                // skipped. A mix such as {cancelled, stopped} matches neither and ends as Skipped.
                if (states.Any(x => JobState.isCancelled(x)) && states.All(x => JobState.isCancelled(x) || JobState.isSkipped(x)))
                    return JobState.Cancelled;
                if (states.Any(x => JobState.isStopped(x)) && states.All(x => JobState.isStopped(x) || JobState.isSkipped(x)))
                    return JobState.Stopped;

                return JobState.Skipped;
            }
        }

        /// <summary>
        /// Pushes this node's finished outcome down to descendants still in one of the listed
        /// states, which defaults to pending and running. The match ignores case. Returns true if
        /// any descendant changed.
        /// </summary>
        public bool SetDescendantsStateByParentState(string[] fromStates)
        {
            string[] toBeUpdated = fromStates != null && fromStates.Length > 0 ? fromStates : new string[] { JobState.Pending, JobState.Running };
            bool changed = false;
            foreach (var child in Children)
            {
                if (toBeUpdated.Contains(child.State, StringComparer.OrdinalIgnoreCase))
                {
                    // Failed or stopped parents stop the child. Cancelled parents cancel it. For
                    // skipped or succeeded parents, a running child becomes Stopped or Complete
                    // and a pending one becomes Skipped. A parent in any other state leaves the
                    // child alone.
                    if (JobState.isFailed(this.State) || JobState.isStopped(this.State))
                    {
                        child.State = JobState.Stopped;
                        if (child.StateChanged && !changed) changed = true;
                    }
                    else if (JobState.isCancelled(this.State))
                    {
                        child.State = JobState.Cancelled;
                        if (child.StateChanged && !changed) changed = true;
                    }
                    else if (JobState.isSkipped(this.State))
                    {
                        // The isRunning test reads the child's state before the assignment, so it
                        // picks the target by where the child was.
                        child.State = JobState.isRunning(child.State) ? JobState.Stopped : JobState.Skipped;
                        if (child.StateChanged && !changed) changed = true;
                    }
                    else if (JobState.isSucceeded(this.State))
                    {
                        child.State = JobState.isRunning(child.State) ? JobState.Complete : JobState.Skipped;
                        if (child.StateChanged && !changed) changed = true;
                    }

                    
                }

                // The child recurses after its own update, so grandchildren are compared against
                // the child's new state.
                if (child.SetDescendantsStateByParentState(fromStates) && !changed)
                    changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Post-order pass: leaves keep their state, and each inner node is recomputed only after
        /// all its children have been.
        /// </summary>
        public bool SetStatesBottomUp()
        {
            bool changed = false;
            foreach (var child in Children)
                if (child.SetStatesBottomUp() && !changed)
                    changed = true;
            if (Children.Count > 0 && SetStateByChildrenState() && !changed)
                changed = true;
            return changed;
        }

        /// <summary>
        /// Assigns the given state to every leaf that has not finished, then recomputes each inner
        /// node from its children on the way back up. Finished leaves are left untouched.
        /// </summary>
        public bool SetNonFinishedState(string state)
        {
            bool changed = false;
            if (Children.Count > 0)
            {
                foreach (var child in Children)
                    if (child.SetNonFinishedState(state) && !changed)
                        changed = true;
                if (SetStateByChildrenState() && !changed) changed = true;
            }
            else if (!JobState.isFinished(this.State))
            {
                State = state;
                if (StateChanged && !changed)
                    changed = true;
            }
            return changed;
        }

        public int Progress { get; set; }
        public string Message { get; set; }
        public DateTime? CreatedUtc { get; set; }
        public DateTime? StartedUtc { get; set; }
        public DateTime? FinishedUtc { get; set; }

        /// <param name="index">-1 to add to tail</param>
        public ServerTask(string title, ServerTask parent = null, int index = -1)
        {
            Title = title;
            Progress = 0;
            CreatedUtc = DateTime.UtcNow;

            _parent = parent;
            if (parent != null)
            {
                if (index >= 0 && index <= parent.Children.Count)
                    parent.Children.Insert(index, this);
                else
                    parent.Children.Add(this);
                parent._stateChanged = true;
            }
            _stateChanged = true;
        }

        public JObject ToJSON(params object[] args)
        {
            // The "u" format writes a universal sortable timestamp, and a missing timestamp
            // becomes an empty string. Children serialize recursively, so the whole subtree is
            // included.
            return new JObject
            {
                {"title" , Title},
                {"state" , State},
                {"message" , Message},
                {"created" , !CreatedUtc.HasValue ? string.Empty : CreatedUtc.Value.ToString("u") },
                {"started" , !StartedUtc.HasValue ? string.Empty : StartedUtc.Value.ToString("u") },
                {"finished" , !FinishedUtc.HasValue ? string.Empty : FinishedUtc.Value.ToString("u") },
                {"children" , new JArray(Children.Select(x=>x.ToJSON())) }
            };
        }
    }

    /// <summary>
    /// Owns a task tree whose root is "Overall". Level one holds one node per server, titled by its
    /// UUID, and each server node gets the predefined step nodes when it is created.
    /// </summary>
    [Serializable]
    public class RollingJobStat : IJsonifiable
    {
        public static readonly string ServerPredefinedTask_ValidateInput = "Validate input";
        public static readonly string ServerPredefinedTask_ValidateStatus = "Validate server";
        public static readonly string ServerPredefinedTask_ValidateCluster = "Validate cluster";
        public static readonly string ServerPredefinedTask_UploadPayloads = "Upload payloads";
        public static readonly string ServerPredefinedTask_SuspendServer = "Suspend server";
        public static readonly string ServerPredefinedTask_SuspendBitLocker = "Suspend BitLocker";
        public static readonly string ServerPredefinedTask_InstallFirmwares = "Install firmware";
        public static readonly string ServerPredefinedTask_InstallDrivers = "Install driver";
        public static readonly string ServerPredefinedTask_ResumeServer = "Resume server";
        public static readonly string ServerPredefinedTask_ResumeBitLocker = "Resume BitLocker";
        public static readonly string ServerPredefinedTask_RestartServer = "Restart server";
        public static readonly string ServerPredefinedTask_CheckSystemReadiness = "Wait server restarted";
        public static readonly string ServerPredefinedTask_InitUpdateJob = "Initialize update job";
        public static readonly string ServerPredefinedTask_TuneProcessorCore = "Set processor cores";
        public static readonly string ServerPredefinedTask_VerifyProcessorCore = "Verify processor cores";
        
        protected Job job;
        /// <summary>
        /// The default steps for each server node, in display order. Upload, install, restart and
        /// the processor-core steps are not included, so those are created on demand by SetState.
        /// </summary>
        string[] _serverPredefinedTasks = new string[] { 
            ServerPredefinedTask_ValidateInput, 
            ServerPredefinedTask_ValidateStatus,
            ServerPredefinedTask_ValidateCluster, 
            ServerPredefinedTask_SuspendServer,
            ServerPredefinedTask_SuspendBitLocker,
            ServerPredefinedTask_ResumeServer,
            ServerPredefinedTask_ResumeBitLocker,
        };
        public ServerTask[] ServerTasks { get { return _overallTask.Children.ToArray(); } }
        /// <summary>
        /// Affects only server nodes created afterwards; existing nodes keep their step lists.
        /// </summary>
        protected void setPredefinedTasks(string[] predefinedTasks) { _serverPredefinedTasks = predefinedTasks; }
        ServerTask _overallTask = new ServerTask("Overall", null);
        public ServerTask OverallTask { get { return _overallTask; } }
        public string OverallState { get { return _overallTask.State; } }
        private ServerTask _createServerUpdateTask(string serverUuid)
        {
            var serverTask = new ServerTask(serverUuid, _overallTask);
            foreach (var subTask in _serverPredefinedTasks)
                new ServerTask(subTask, serverTask);
            return serverTask;
        }
        public RollingJobStat(string[] serverUUIDs, Job job, string[] predefinedTasks = null)
        {
            // The override must be stored before the loop below, because each server node copies
            // the step list when it is created. Distinct compares UUIDs by case, while lookups
            // ignore case.
            if (predefinedTasks != null)
                _serverPredefinedTasks = predefinedTasks;
            this.job = job;
            foreach (var serverUuid in serverUUIDs.Distinct())
                _createServerUpdateTask(serverUuid);
        }
        /// <summary>
        /// Walks the path from the root, taking the first child whose title matches each element
        /// regardless of case. An empty path returns null. With createOnFailure, missing nodes are
        /// created; a missing first-level node is built as a full server node with its predefined
        /// steps.
        /// </summary>
        private ServerTask _find(bool createOnFailure, params string[] taskPath)
        {
            var current = _overallTask;
            ServerTask childTask = null;
            for (int pi = 0; pi < taskPath.Length; pi++)
            {
                childTask = current.Children.Find(x => x.Title.Equals(taskPath[pi], StringComparison.OrdinalIgnoreCase));
                if (childTask == null)
                {
                    if (createOnFailure)
                    {
                        // Example: path {uuid, "Install driver", X} for an unknown uuid creates
                        // the server node with the seven default steps. It then adds "Install
                        // driver", which is not among them, and then adds X below it.
                        childTask = current == _overallTask ? _createServerUpdateTask(taskPath[pi]) : new ServerTask(taskPath[pi], current);
                    }
                    else
                        return null;
                }

                current = childTask;
            }
            return childTask;
        }
        public ServerTask Find(params string[] taskPath) { return _find(false, taskPath); }
        private void _updateJob()
        {
            if (job != null)
            {
                // Pushes the root state and a full JSON snapshot to the job; with no job attached
                // this does nothing.
                job.setStatus(OverallState, null);
                job.Result = ToJSON();
            }
        }
        /// <summary>
        /// Sets a task's state and returns true when the job was updated. A missing path is created
        /// first and counts as a change, even if the state assignment is then rejected. An empty
        /// message keeps the previous one.
        /// </summary>
        public bool SetState(string stat, string message, params string[] taskPath)
        {
            bool pathCreated = false;
            var serverTask = _find(false, taskPath);
            if (serverTask == null)
            {
                serverTask = _find(true, taskPath);
                pathCreated = true;
            }
            if (serverTask != null)
            {
                // The assignment propagates up through every ancestor to the root, so OverallState
                // is current before _updateJob runs.
                serverTask.State = stat;
                if (!string.IsNullOrEmpty(message)) serverTask.Message = message;

                if (serverTask.StateChanged || pathCreated)
                {
                    _updateJob();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Closes out the tree in order. First, finished parents push their outcome down to pending
        /// or running children. Next, any leaf still unfinished becomes Stopped. Then every inner
        /// node is recomputed bottom-up, and the job gets one final update. Locked nodes ignore all
        /// three passes.
        /// </summary>
        public void FinalizeTaskState()
        {
            _overallTask.SetDescendantsStateByParentState(new string[] { JobState.Pending, JobState.Running });
            _overallTask.SetNonFinishedState(JobState.Stopped);
            _overallTask.SetStatesBottomUp();
            _updateJob();
        }
        /// <summary>
        /// Returns false, and leaves the job untouched, when the path is unknown or nothing
        /// changed.
        /// </summary>
        public bool SetNonFinishedState(string stat, params string[] taskPath)
        {
            var serverTask = _find(false, taskPath);
            if (serverTask != null && serverTask.SetNonFinishedState(stat))
            {
                _updateJob();
                return true;
            }
            return false;
        }

        public void LockState(params string[] taskPath)
        {
            var serverTask = _find(false, taskPath);
            if (serverTask != null)
                serverTask.StateLocked = true;
        }

        /// <summary>
        /// Unlocking re-derives the node's state from its children, but the job is not updated
        /// here. The new state reaches the job only with the next call that updates it.
        /// </summary>
        public void UnlockState(params string[] taskPath)
        {
            var serverTask = _find(false, taskPath);
            if (serverTask != null)
                serverTask.StateLocked = false;
        }

        /// <summary>
        /// ServerUUID is null for a server title with no 32-hex-digit run, so these arrays can hold
        /// nulls.
        /// </summary>
        public string[] serverUUIDs { get { return ServerTasks.Select(x => x.ServerUUID).ToArray(); } }
        /// <summary>
        /// A cancelled server counts as failed here as well as in CancelledServers.
        /// </summary>
        public string[] FailedServers { get { return ServerTasks.Where(x => JobState.isFailed(x.State) || JobState.isCancelled(x.State)).Select(x => x.ServerUUID).ToArray(); } }
        public string[] FinishedServers { get { return ServerTasks.Where(x => JobState.isFinished(x.State)).Select(x => x.ServerUUID).ToArray(); } }
        public string[] CancelledServers { get { return ServerTasks.Where(x => JobState.isCancelled(x.State)).Select(x => x.ServerUUID).ToArray(); } }

        public JObject ToJSON(params object[] args)
        {
            // The output has exactly three levels: servers, their steps, and each step's detail
            // nodes, which use "result" instead of "status". Anything deeper is not written.
            // "detailed" is null when a step has no children.
            return new JObject
            {
                { "servers", new JArray(ServerTasks.Select(x => new JObject() {
                        { "uuid", x.ServerUUID },
                        { "status", x.State },
                        { "message", x.Message },
                        { "startTime", x.StartedUtc.HasValue ? x.StartedUtc.Value.ToString("u") : string.Empty },
                        { "finishTime", x.FinishedUtc.HasValue ? x.FinishedUtc.Value.ToString("u") : string.Empty }, 
                        { "subJobs" , new JArray(x.Children.Select(xc => new JObject() {
                            { "jobTitle" , xc.Title },
                            { "status" , xc.State },
                            { "message" , xc.Message },
                            { "startTime", xc.StartedUtc.HasValue ? xc.StartedUtc.Value.ToString("u") : string.Empty },
                            { "finishTime", xc.FinishedUtc.HasValue ? xc.FinishedUtc.Value.ToString("u") : string.Empty }, 
                            { "detailed", xc.Children.Count == 0 ? null : new JArray(xc.Children.Select(xc2 => new JObject(){
                                { "title", xc2.Title },
                                { "result", xc2.State },
                                { "message", xc2.Message },
                                { "startTime", xc2.StartedUtc.HasValue ? xc2.StartedUtc.Value.ToString("u") : string.Empty },
                                { "finishTime", xc2.FinishedUtc.HasValue ? xc2.FinishedUtc.Value.ToString("u") : string.Empty }}
                                )) }
                        })) }}))}
            };
        }

        /// <summary>
        /// Same three levels as ToJSON, as text indented four spaces per level. For example, a step
        /// with a message appears as "    title: state, message", and without one the comma part is
        /// dropped.
        /// </summary>
        public List<string> ToStringList()
        {
            List<string> lines = new List<string>();
            foreach (var p in ServerTasks)
            {
                lines.Add(string.Format("{0}: {1}{2}",
                    p.ServerUUID,
                    p.State,
                    string.IsNullOrEmpty(p.Message) ? string.Empty : string.Format(", {0}", p.Message)));

                foreach (var pc in p.Children)
                {
                    lines.Add(string.Format("    {0}: {1}{2}",
                        pc.Title,
                        pc.State,
                        string.IsNullOrEmpty(pc.Message) ? string.Empty : string.Format(", {0}", pc.Message)));

                    foreach (var pc2 in pc.Children)
                    {
                        lines.Add(string.Format("        {0}: {1}{2}",
                            pc2.Title,
                            pc2.State,
                            string.IsNullOrEmpty(pc2.Message) ? string.Empty : string.Format(", {0}", pc2.Message)));
                    }
                }
            }
            return lines;
        }
    }

    /// <summary>
    /// Per-server request fields shared by request types; the OS credential checks run lazily
    /// through the properties that read them.
    /// </summary>
    [Serializable]
    public abstract class ServerRequestData
    {
        [Serializable]
        public class OSInfo
        {
            public string hostname { get; set; }
            public string username { get; set; }
            public string password { get; set; }
        }

        public bool isInBand { get; set; } 
        public string serverUuid { get; set; }
        public string displayName { get; set; }
        public string machineType { get; set; }
        public bool reboot { get; set; }
        public bool vmMigration { get; set; }
        public bool isPermitSuspendBitLocker { get; set; }
        public OSInfo osHost { get; set; }

        bool _osCredentialCorrect;
        bool _osUserPrivileged;
        bool _osCredentialTested;
        bool _isUefiPopSet;
        /// <summary>
        /// Runs at most once, and only when credentials are present. While they are missing the
        /// test is not marked done, so a later read can still run it.
        /// </summary>
        private void _testOsCred()
        {
            if (!_osCredentialTested && osCredentialProvided)
            {
                try
                {
                    using (var powershell = new PowerShellRemote(osHost.hostname, osHost.username, osHost.password))
                    {
                        // Set as soon as the remote session opens. Any exception afterwards is
                        // swallowed, so this flag can stay true while privilege and UEFI results
                        // remain false. The test is still marked done, so it is never retried.
                        _osCredentialCorrect = true;

                        bool isCluster = PowerShellHelper.IsClusterNode(powershell);
                        SecurityObject[] secObjs = powershell.GetCurrentUserSecurityObjects(isCluster);
                        
                        // A cluster node needs both an Active Directory user or group and local
                        // Administrators among the current user's security objects. A standalone
                        // node needs only local Administrators.
                        if (isCluster)
                            _osUserPrivileged = secObjs.Any(x => x.IsAdUserOrGroup) && secObjs.Any(x => x.IsLocalAdministrators);
                        else
                            _osUserPrivileged = secObjs.Any(x => x.IsLocalAdministrators);

                        powershell.exec(string.Format("Import-Module '{0}'", System.IO.Path.Combine(InBandModules.GetIBMgmtAppPath(powershell), InBandModules.IBMgmtMod)), true);
                        // Loads the management module from the path resolved on the remote host,
                        // then parses the first result of Test-UefiPowerOnPassword as a boolean.
                        _isUefiPopSet = bool.Parse(powershell.exec("Test-UefiPowerOnPassword", true)[0].ToString());
                    }
                }
                catch (Exception)
                {
                }

                _osCredentialTested = true;
            }
        }
        public bool osCredentialCorrect { get { _testOsCred(); return _osCredentialCorrect; } }
        public bool osUserPrivileged { get { _testOsCred(); return _osUserPrivileged; } }
        public bool isUefiPopSet { get { _testOsCred(); return _isUefiPopSet; } }
        public virtual bool osCredentialProvided
        {
            get
            {
                return osHost != null &&
                    !string.IsNullOrEmpty(osHost.hostname) &&
                    !string.IsNullOrEmpty(osHost.username) &&
                    !string.IsNullOrEmpty(osHost.password);
            }
        }

        /// <summary>
        /// Returns true here; subclasses can override it to allow requests without OS credentials.
        /// </summary>
        public virtual bool osCredentialRequired
        {
            get
            {
                return true;
            }
        }

        public static string[] getServerUUIDs(ServerRequestData[] servers) { return servers.Select(x => x.serverUuid).ToArray(); }
        /// <summary>
        /// Matches regardless of case and returns the first match, or null when no server matches.
        /// </summary>
        public static ServerRequestData getServerByUuid(ServerRequestData[] servers, string serverUUID)
        {
            var child = servers.Where(x => x.serverUuid.Equals(serverUUID, StringComparison.OrdinalIgnoreCase)).ToArray();
            return child == null || child.Length == 0 ? null : child[0];
        }
    }

    [Serializable]
    public class CpuTuneRequestData : ServerRequestData
    {
        [Serializable]
        public class TaskData
        {
            public string attributeName { get; set; }
            public string valueName { get; set; }
            public int coreNumber { get; set; }
        }
        public TaskData taskData { get; set; }

        
        /// <summary>
        /// Deserializes the requests with Json.NET, then fills OS passwords from a separate array
        /// keyed by serverUuid.
        /// </summary>
        public static CpuTuneRequestData[] loadFromJArray(JArray reqData, JArray jaSensitiveData = null)
        {
            CpuTuneRequestData[] requests = reqData.ToObject<List<CpuTuneRequestData>>().ToArray();
            if (jaSensitiveData != null)
            {
                // Each entry's password goes to every request whose serverUuid matches regardless
                // of case. If several entries share a UUID, the last one wins.
                foreach (JObject svrData in jaSensitiveData)
                    foreach (var svrUpdData in requests.Where(x => x.serverUuid.Equals(svrData["serverUuid"].ToString(), StringComparison.OrdinalIgnoreCase)))
                        svrUpdData.osHost.password = svrData["osPassword"].ToString();
            }

            return requests;
        }
    }
}
