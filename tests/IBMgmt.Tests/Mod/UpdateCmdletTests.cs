/*
 * Runs the in-band update cmdlets end to end in one PowerShell runspace per test. The constructor
 * writes an installed-versions JSON file, points ONECLI_DATA at it, builds a two-package
 * repository and imports the module. Install tests start Install-SystemUpdate as a job, drain it
 * with Receive-Job until every task is finished, then check task states, reboot flags and the
 * versions left in the data file. Compare-SystemUpdate and Get-BmuUpdateStatus are checked through
 * their output, and OneCLIPowerShellClient is called directly. Dispose restores the environment
 * variable and the logger captured at construction, then deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.OneCLI;
using Evritra.Server.Honolulu.IBMgmt.Mod;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using PowerShell = System.Management.Automation.PowerShell;
using State = Evritra.Server.Honolulu.Common.PsmUpdateTask.UpdateInstallationState;

namespace IBMgmt.Tests.Mod
{
    // The in-band update cmdlets in one runspace, as 001/002 run them on a server, against the OneCLI stand-in (beside the
    // tests) and a repository of two packages. ONECLI_DATA, the stand-in's data file, and the logger the cmdlets set are
    // process-wide: every test that runs the stand-in or uses the logger belongs to the collection AppData.
    [Collection(IBMgmt.Tests.Common.AppDataCollection.Name)]
    public sealed class UpdateCmdletTests : IDisposable
    {
        /// <summary>
        /// "lnvgy_fw_uefi" sorts before "lnvgy_fw_xcc", which is why every sorted result below
        /// lists Uefi first.
        /// </summary>
        private const string Xcc = "lnvgy_fw_xcc_tei3a1a-2.10_anyos_noarch";
        private const string Uefi = "lnvgy_fw_uefi_tee1a2b-1.40_anyos_noarch";
        /// <summary>
        /// The OneCli program in the test output folder, passed as -OneCliPath.
        /// </summary>
        private static readonly string OneCliPath = Path.Combine(AppContext.BaseDirectory, "OneCli");
        /// <summary>
        /// Every install reports these tasks first, in this order, then one task per FixId; tests
        /// index by position, so tasks[0] is Overall, tasks[4] Flash and tasks[5] the first FixId.
        /// </summary>
        private static readonly string[] PredefinedTasks = { "Overall", "Scan", "Query", "Compare", "Flash" };

        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own repository, log folder
        /// and data file.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Captured before any cmdlet replaces the process-wide logger, so Dispose can put it back.
        /// </summary>
        private readonly ILogger _logger = LoggerWacPlugin.GetSingleton().Logger;
        /// <summary>
        /// One runspace serves every _run call, so the module import, the $FixIds variable and the
        /// jobs persist between calls.
        /// </summary>
        private readonly PowerShell _ps = PowerShell.Create(InitialSessionState.CreateDefault2());
        private string RepoPath => Path.Combine(_root, "repo");
        private string LogFolder => Path.Combine(_root, "log");
        private string DataPath => Path.Combine(_root, "installed.json");

        public UpdateCmdletTests()
        {
            // the server has XCC 2.00 and UEFI 1.12; the repository XCC 2.10 (no reboot) and UEFI 1.40 (reboot)
            _setInstalled("2.00", "1.12");
            // _installed reads versions back from this file, so an install's effect is seen
            // through it.
            Environment.SetEnvironmentVariable("ONECLI_DATA", DataPath);
            Directory.CreateDirectory(RepoPath);
            _addPackage(Xcc, "Evritra XClarity Controller", "2.10", false);
            _addPackage(Uefi, "Evritra UEFI", "1.40", true);
            _run("Import-Module '{0}'", typeof(PSModule).Assembly.Location);
        }

        public void Dispose()
        {
            _ps.Dispose();
            // Cleared so later code in the process does not get a path to a file about to be
            // deleted.
            Environment.SetEnvironmentVariable("ONECLI_DATA", null);
            LoggerWacPlugin.GetSingleton().setLogger(_logger);
            Directory.Delete(_root, true);
        }

        [Fact]
        public void M14_CompareSystemUpdateWritesTheRepositoryPackagesAsJson()
        {
            var packages = _compare();

            Assert.Equal(new[] { Uefi, Xcc }, packages.Select(x => x.UPDATEID));
            Assert.Equal(new[] { "UEFI", "XCC" }, packages.Select(x => x.COMPONENT));
            Assert.Equal(new[] { 1, 1 }, packages.Select(x => x.SELECTED));
            // REBOOT follows rebootRequired in _addPackage: "3" for UEFI gives 1, "0" for XCC
            // gives 0.
            Assert.Equal(new[] { 1, 0 }, packages.Select(x => x.REBOOT));
        }

        [Fact]
        public void M13_InstallSystemUpdateAsJobInstallsTheFixIdsUntilEveryTaskIsFinished()
        {
            var job = PowerShellJob.FromPSObject(_install("job1", Xcc, Uefi));
            var tasks = _receiveUntilFinished("job1");

            Assert.Equal("job1", job.Name);
            // Seven tasks: the five predefined ones, then the FixIds in the order they were
            // passed.
            Assert.Equal(PredefinedTasks.Concat(new[] { Xcc, Uefi }), tasks.Select(x => x.Name));
            Assert.All(tasks, x => Assert.Equal(State.Complete, x.State));
            // Overall (tasks[0]) requires a reboot because the UEFI task (tasks[6]) does, although
            // the XCC task (tasks[5]) does not.
            Assert.Equal(new[] { true, false, true }, new[] { tasks[0], tasks[5], tasks[6] }.Select(x => x.RebootRequired));
            Assert.Equal(("2.10", "1.40"), (_installed("XCC"), _installed("UEFI")));
            // the versions IbSystemUpdate reads from the Compare task to decide on the UEFI fix
            var uefi = JsonUtil.loadJArray(PsmUpdateTask.GetCompareTask(tasks).AdditionalData).Single(x => "UEFI".Equals(x.getStringValue("Name")));
            Assert.Equal(("1.12", "1.40"), (uefi.getStringValue("InstalledVersion"), uefi.getStringValue("NewVersion")));
            // Once every task is finished, the PowerShell job itself reports Completed.
            Assert.Equal("Completed", _run("(Get-Job -Name job1).State").Single().ToString());
        }

        [Fact]
        public void M12_BmuUpdateStatusReadsTheTaskListOfAnInstallByItsTaskId()
        {
            _install("task7", Xcc);
            var tasks = _receiveUntilFinished("task7");

            // as 001 calls it: a new log directory in the log folder on each call
            var read = _status("task7", "status1");

            // Comparing JSON strings checks every field of every task, in order, against what the
            // install job produced.
            Assert.Equal(tasks.Select(x => x.ToJSON().ToString()), read.Select(x => x.ToJSON().ToString()));
            // An unknown task ID returns no tasks; _run would fail the test if it wrote an error
            // instead.
            Assert.Empty(_status("other", "status2"));
        }

        [Fact]
        public void NothingToUpdate_TheInstallSkipsTheFixIdsAndCompletes()
        {
            // Installed versions now equal the repository's, so no package is newer.
            _setInstalled("2.10", "1.40");

            _install("same", Xcc);
            var tasks = _receiveUntilFinished("same");

            // Overall and Flash complete while the XCC task is skipped, and the installed version
            // stays the same.
            Assert.Equal(new[] { State.Complete, State.Complete, State.Skipped }, new[] { tasks[0], tasks[4], tasks[5] }.Select(x => x.State));
            Assert.False(tasks[0].RebootRequired);
            Assert.Equal("2.10", _installed("XCC"));
        }

        [Fact]
        public void OneCliMissing_InstallFailsEveryTaskAndCompareFails()
        {
            _install("missing", Path.Combine(_root, "nowhere"), 0, Xcc, Uefi);
            var tasks = _receiveUntilFinished("missing");

            Assert.All(tasks, x => Assert.Equal(State.Failed, x.State));
            Assert.All(tasks, x => Assert.StartsWith("OneCLI not found at ", x.Message));
            // _run is not used because this call must throw; AddCommand with parameters also
            // avoids quoting paths into a script.
            _ps.Commands.Clear();
            // The cmdlet's terminating error arrives wrapped in CmdletInvocationException, with
            // the cmdlet's message on the inner exception.
            var e = Assert.Throws<CmdletInvocationException>(() => _ps.AddCommand("Compare-SystemUpdate").AddParameter("RepoPath", RepoPath)
                .AddParameter("OneCliPath", Path.Combine(_root, "nowhere")).AddParameter("LogDirectory", Path.Combine(LogFolder, "compare")).Invoke());
            Assert.StartsWith("OneCLI not found at ", e.InnerException.Message);
            Assert.Equal("2.00", _installed("XCC"));
        }

        [Fact]
        public void Simulate_RunsTheSameTasksForTheGivenSecondsWithoutOneCli()
        {
            var started = DateTime.UtcNow;
            // Simulate 1 with a missing OneCLI path: the tasks still complete, so OneCLI is not
            // run.
            _install("sim", Path.Combine(_root, "nowhere"), 1, Xcc, Uefi);
            var tasks = _receiveUntilFinished("sim");

            // The simulated run lasts at least the one second given.
            Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(1));
            Assert.Equal(PredefinedTasks.Concat(new[] { Xcc, Uefi }), tasks.Select(x => x.Name));
            Assert.All(tasks, x => Assert.Equal(State.Complete, x.State));
            Assert.Equal("2.00", _installed("XCC"));
        }

        [Fact]
        public async System.Threading.Tasks.Task L18_OneCliPowerShellClientComparesTheRepositoryInALocalRunspace()
        {
            using var ps = new PowerShellLocal();
            var client = new OneCLIPowerShellClient(_logger, ps, OneCliPath);

            var comparison = await client.Compare(RepoPath, Path.Combine(_root, "compare"));
            // Assert.ThrowsAsync matches the exact type, so a missing repository must raise a
            // plain Exception.
            await Assert.ThrowsAsync<Exception>(() => client.Compare(Path.Combine(_root, "missing"), Path.Combine(_root, "compare2")));

            // Sorted here because the package order in the comparison is not asserted.
            Assert.Equal(new[] { (Uefi, 1, 1), (Xcc, 1, 0) }, comparison.CONTENT.PACKAGES.OrderBy(x => x.UPDATEID).Select(x => (x.UPDATEID, x.SELECTED, x.REBOOT)));

            // OneCLI in a folder whose name holds a space, as the default program folders do
            string spaced = Directory.CreateSymbolicLink(Path.Combine(_root, "One CLI"), AppContext.BaseDirectory).FullName;
            comparison = await new OneCLIPowerShellClient(_logger, ps, Path.Combine(spaced, "OneCli")).Compare(RepoPath, Path.Combine(_root, "compare3"));
            Assert.Equal(2, comparison.CONTENT.PACKAGES.Length);
        }

        // Install-SystemUpdate -AsJob as 001 ServerUpdateState.RunIbInstallSystemUpdate runs it
        private Collection<PSObject> _install(string jobName, params string[] fixIds)
        {
            // The real OneCli path with Simulate 0.
            return _install(jobName, OneCliPath, 0, fixIds);
        }

        private Collection<PSObject> _install(string jobName, string oneCliPath, int simulate, params string[] fixIds)
        {
            // Builds a PowerShell array in the shared runspace; for Xcc and Uefi the script reads
            // @( ('xcc-id'), ('uefi-id') ), and the next call passes it as -FixId $FixIds.
            _run("[string[]]$FixIds =@( ('{0}'))", string.Join("'), ('", fixIds));
            // Returns the job object that -AsJob writes, which M13 reads back with
            // PowerShellJob.FromPSObject.
            return _run("Install-SystemUpdate -FixId $FixIds -RepoPath \"{0}\" -OneCliPath  \"{1}\" -LogDirectory \"{2}\"  -AsJob -JobName \"{3}\" -Simulate {4}",
                RepoPath, oneCliPath, Path.Combine(LogFolder, jobName), jobName, simulate);
        }

        // the job's output as IbSystemUpdate polls it: each drain gives the whole task list (or nothing while it is unchanged)
        private PsmUpdateTask[] _receiveUntilFinished(string jobName)
        {
            // Polls every 100 ms and fails the test if the tasks are still unfinished after 30
            // seconds.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            PsmUpdateTask[] tasks = null;
            while (tasks == null || !tasks.All(x => x.IsFinished()))
            {
                Assert.True(DateTime.UtcNow < deadline, "the job's tasks did not finish");
                Thread.Sleep(100);
                var received = PsmUpdateTask.FromPSObject(_run("Get-Job -Name \"{0}\" | Receive-Job", jobName));
                // Each drain is either empty or a full list: five predefined tasks plus one per
                // FixId, so 7 for two FixIds; a missing or repeated predefined task breaks the
                // count.
                Assert.Contains(received.Length, new[] { 0, PredefinedTasks.Length + received.Count(x => !x.IsPredefinedTask()) });
                // An empty drain means nothing changed, so the last full list is kept.
                tasks = received.Length > 0 ? received : tasks;
            }
            return tasks;
        }

        private PsmUpdateTask[] _status(string taskId, string logDirectory)
        {
            // Each call gets its own log directory under the log folder, as the status1 and
            // status2 calls in M12 do.
            return PsmUpdateTask.FromPSObject(_run("$tasks = Get-BmuUpdateStatus -TaskId '{0}' -OneCliPath  '{1}' -LogDirectory '{2}'; $tasks",
                taskId, OneCliPath, Path.Combine(LogFolder, logDirectory)));
        }

        // Compare-SystemUpdate as 002 SBEUpdater.CompareUpdate runs it and reads its JSON
        private UpdateCompareModel.PACKAGE[] _compare()
        {
            var output = _run("Compare-SystemUpdate -RepoPath '{0}' -OneCliPath '{1}' -LogDirectory '{2}' -LogLevel Debug", RepoPath, OneCliPath, Path.Combine(LogFolder, "compare"));
            // The first output object is the package array as a JSON string; sorting by UPDATEID
            // fixes the order for the assertions.
            return JsonConvert.DeserializeObject<IEnumerable<UpdateCompareModel.PACKAGE>>(output.First().ToString()).OrderBy(x => x.UPDATEID).ToArray();
        }

        private Collection<PSObject> _run(string script, params object[] args)
        {
            // Without clearing, AddScript would append to the previous call's commands and the
            // error message would repeat earlier errors.
            _ps.Commands.Clear();
            _ps.Streams.Error.Clear();
            // The script goes through string.Format, so any literal braces in it would have to be
            // doubled.
            var output = _ps.AddScript(string.Format(script, args)).Invoke();
            Assert.False(_ps.HadErrors, string.Join("\n", _ps.Streams.Error.Select(x => x.ToString())));
            return output;
        }

        private void _setInstalled(string xcc, string uefi)
        {
            // Writes {"installed": {"XCC": xcc, "UEFI": uefi}}, the shape _installed reads back.
            File.WriteAllText(DataPath, new JObject { { "installed", new JObject { { "XCC", xcc }, { "UEFI", uefi } } } }.ToString());
        }

        private string _installed(string component)
        {
            // Returns null when the component has no entry in the file.
            return (string)JObject.Parse(File.ReadAllText(DataPath))["installed"][component];
        }

        // a legacy package: <fixid>.xml and its payload
        private void _addPackage(string fixId, string name, string version, bool reboot)
        {
            string property(string key, string value) => $"<PROPERTY NAME=\"{key}\"><VALUE>{value}</VALUE></PROPERTY>";
            string array(string key, string value) => $"<PROPERTY.ARRAY NAME=\"{key}\"><VALUE.ARRAY><VALUE>{value}</VALUE></VALUE.ARRAY></PROPERTY.ARRAY>";
            // Every package gets the same release date and machine type 7X05; only the name,
            // version and rebootRequired differ.
            File.WriteAllText(Path.Combine(RepoPath, fixId + ".xml"), "<INSTANCE>"
                + property("Name", name) + property("Version", version) + property("releaseDate", "2024-05-01")
                + property("type", "1") + property("severity", "2") + property("rebootRequired", reboot ? "3" : "0")
                + property("payload", fixId + ".uxz") + property("size", "1")
                + array("applicableMachineTypes", "Evritra ThinkSystem SR650 -[7X05]-") + array("orderedMachineTypeList", "7X05")
                + "</INSTANCE>");
            // The payload file carries the name given by the XML's payload property.
            File.WriteAllText(Path.Combine(RepoPath, fixId + ".uxz"), "payload");
        }
    }
}
