/*
 * Exercises job bookkeeping: how RollingJobStat rolls task states up to servers and the owning
 * Job, the rules ServerTask uses to combine child states, and the list, save, cancel and delete
 * operations over persistent jobs. Fresh GUIDs and a unique operation name keep these jobs apart
 * from any others held in the shared job lists.
 */
using System;
using System.IO;
using System.Linq;
using Evritra.Server.Honolulu.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IBMgmt.Tests.Common
{
    public class JobTests
    {
        /// <summary>
        /// Every server gets these two tasks in this order, so subJobs index 1 is Install.
        /// </summary>
        private const string Validate = "Validate server", Install = "Install firmware";

        [Fact]
        public void L17_RollsTaskStatesUpToServersAndTheJob()
        {
            string a = Guid.NewGuid().ToString("N"), b = Guid.NewGuid().ToString("N");
            var job = Job.newJob("update", "InstallSystemUpdates", null, null, null);
            // Server a appears twice in the list, yet FinishedServers later lists it once, so
            // duplicates collapse into one server.
            var stat = new RollingJobStat(new[] { a, b, a }, job, new[] { Validate, Install });

            // One running task lifts its server and the job to Running, while server b stays
            // Pending.
            stat.SetState(JobState.Running, null, a, Install, "Flash XCC");
            Assert.Equal((JobState.Running, JobState.Running, JobState.Running), (stat.Find(a, Install).State, stat.Find(a).State, job.Status));
            Assert.Equal(JobState.Pending, stat.Find(b).State);

            stat.SetState(JobState.Complete, null, a, Validate);
            stat.SetState(JobState.Complete, "flashed", a, Install, "Flash XCC");
            // With a complete and b still pending, the overall state stays Running and the job is
            // not completed.
            Assert.Equal((JobState.Complete, JobState.Running), (stat.Find(a).State, stat.OverallState));
            Assert.False(job.Completed);

            // A single failed task fails b, the overall state and the job. The job then counts as
            // completed at progress 100, even though b's Validate task never ran.
            stat.SetState(JobState.Failed, "no session", b, Install, "Create session");
            Assert.Equal((JobState.Failed, JobState.Failed, JobState.Failed), (stat.Find(b).State, stat.OverallState, job.Status));
            Assert.Equal((true, 100), (job.Completed, job.Progress));
            Assert.Equal(new[] { b }, stat.FailedServers);
            Assert.Equal(new[] { a, b }, stat.FinishedServers);

            // FinalizeTaskState marks b's never-started Validate task as Stopped.
            stat.FinalizeTaskState();
            Assert.Equal(JobState.Stopped, stat.Find(b, Validate).State);
            var server = ((JObject)job.Result)["servers"][1];
            Assert.Equal(b, (string)server["uuid"]);
            Assert.Equal("no session", (string)server["subJobs"][1]["detailed"][0]["message"]);
            // The third line of the text report is a task line, indented four spaces and showing
            // its final state.
            Assert.Equal($"    {Install}: Complete", stat.ToStringList()[2]);
        }

        [Fact]
        public void L17_StateRules()
        {
            // An empty set is Pending. A pending task beside a complete one gives Running.
            // Cancelled outranks Running. Skipped beside Complete gives Complete, while all
            // Skipped stays Skipped. With the flag set, Running outranks Failed, and Failed
            // outranks Complete.
            Assert.Equal(JobState.Pending, ServerTask.DetermineState(new string[0]));
            Assert.Equal(JobState.Running, ServerTask.DetermineState(new[] { JobState.Complete, JobState.Pending }));
            Assert.Equal(JobState.Cancelled, ServerTask.DetermineState(new[] { JobState.Running, JobState.Cancelled }));
            Assert.Equal(JobState.Complete, ServerTask.DetermineState(new[] { JobState.Complete, JobState.Skipped }));
            Assert.Equal(JobState.Skipped, ServerTask.DetermineState(new[] { JobState.Skipped, JobState.Skipped }));
            Assert.Equal(JobState.Running, ServerTask.DetermineState(new[] { JobState.Failed, JobState.Running }, true));
            Assert.Equal(JobState.Failed, ServerTask.DetermineState(new[] { JobState.Failed, JobState.Complete }, true));

            var server = new ServerTask("server");
            var task = new ServerTask("task", server);
            // While StateLocked is set, the server keeps its state. Clearing it recomputes the
            // state from its task.
            server.StateLocked = true;
            task.State = JobState.Running;
            Assert.Equal(JobState.Pending, server.State);
            server.StateLocked = false;
            Assert.Equal(JobState.Running, server.State);
            task.State = JobState.Pending;
            // Task states only move forward: Running ignores Pending, and a finished state ignores
            // later changes.
            Assert.Equal(JobState.Running, task.State);     // a running task does not go back
            task.State = JobState.Complete;
            task.State = JobState.Failed;
            Assert.Equal((JobState.Complete, JobState.Complete), (task.State, server.State));    // a finished task stays
            Assert.NotNull(task.FinishedUtc);
        }

        [Fact]
        public void L17_KeepsCancelsAndDeletesPersistentJobs()
        {
            string operation = "Test" + Guid.NewGuid().ToString("N");
            var pending = Job.newJob("pending", operation, new JObject { ["fixIds"] = new JArray("x") }, null, "custom", null, true);
            var running = Job.newJob("running", operation, null, null, null, null, true);
            running.setStatus(JobState.Running);

            Assert.Equal(new[] { "pending", "running" }, Job.listJobs(0, new[] { operation }).Select(x => (string)x["name"]));
            // saveHotJobs writes the jobs as a JSON array in the app data folder. Each entry keeps
            // its jobData, so the pending job's fixIds can be read back by jobId.
            Job.saveHotJobs();
            var saved = JArray.Parse(File.ReadAllText(Path.Combine(AppConfig.GetAppDataPath(), "evritra.xci.wac.hot-jobs.txt")));
            Assert.Equal("x", (string)saved.Single(x => (string)x["jobId"] == pending.JobId)["jobData"]["fixIds"][0]);

            // Only the pending job can be cancelled. The running job and the unknown id return
            // false, and the unknown id also gets a "Job not found" message.
            var cancelled = Job.cancelJobs(new[] { pending.JobId, running.JobId, "unknown" });
            Assert.Equal(new[] { true, false, false }, cancelled.Select(x => (bool)x["cancelled"]));
            Assert.Equal("Job not found", (string)cancelled[2]["message"]);
            Assert.Equal(JobState.Cancelled, pending.Status);

            // The cancelled job can be deleted, but the running job cannot and stays findable by
            // its id.
            var deleted = Job.deleteJobs(new[] { pending.JobId, running.JobId });
            Assert.Equal(new[] { true, false }, deleted.Select(x => (bool)x["deleted"]));
            Assert.Same(running, Job.FindJob(running.JobId));
            Assert.Null(Job.FindJob(pending.JobId));
        }
    }
}
