using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.ServerUpdate;
using Evritra.Server.Honolulu.IBMgmt.CauPlugin;
using Evritra.Server.Honolulu.IBMgmt.CauPlugin.SBE;
using Evritra.Server.Honolulu.IBMgmt.CauPlugin.WAC;
using Evritra.Server.Honolulu.RestAPIs.SystemUpdate;
using IBMgmt.Tests.Common;
using Microsoft.ClusterAwareUpdating;
using Newtonsoft.Json.Linq;
using Xunit;
using State = Evritra.Server.Honolulu.Common.PsmUpdateTask.UpdateInstallationState;

namespace IBMgmt.Tests.Cau
{
    // The node updaters of the plug-in from their options to the results reported to the host, against a node reached by
    // loopback remoting (Common/Node.cs: the node session is the one Windows step), the module and the OneCLI stand-in
    // installed on it. They use the process-wide logger, ProgramData and ONECLI_DATA: collection AppData.
    [Collection(AppDataCollection.Name)]
    public sealed class CauUpdaterTests : IDisposable
    {
        private const string Xcc = "lnvgy_fw_xcc_tei3a1a-2.10_anyos_noarch";
        private const string Uefi = "lnvgy_fw_uefi_tee1a2b-1.40_anyos_noarch";
        private const string Mt = "7X05";

        private readonly ILogger _gatewayLogger = LoggerWacPlugin.GetSingleton().Logger;
        private readonly Node _node = new Node();
        private readonly string _root = Packages.NewDir();
        private readonly CauLogger _logger = new CauLogger();
        private readonly Reports _reports = new Reports();

        public CauUpdaterTests()
        {
            _logger.SetLevel(LogLevel.Debug, "node1");
            File.WriteAllText(Path.Combine(_root, "installed.json"), new JObject { ["installed"] = new JObject { ["XCC"] = "2.00" } }.ToString());
            Environment.SetEnvironmentVariable("ONECLI_DATA", Path.Combine(_root, "installed.json"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ONECLI_DATA", null);
            LoggerWacPlugin.GetSingleton().setLogger(_gatewayLogger);
            _node.Dispose();
            Directory.Delete(_root, true);
        }

        // the plug-in's adapter with its node sessions opened to the node
        private sealed class NodeAdapter : CauSystemUpdateAdapter, ISystemUpdateAdapter
        {
            private readonly string _machine, _windows;

            public NodeAdapter(string machine, CAUParameters parameters, ILogger logger, string windows)
                : base(machine, parameters, null, logger)
            {
                _machine = machine;
                _windows = windows;
            }

            PowerShellRemote ISystemUpdateAdapter.GetPSSession(ServerUpdateState state) => Node.Connect(_machine, _windows);
        }

        private sealed class Reports : IScanCallback, IStageCallback, IInstallCallback
        {
            public readonly List<UpdateInfo> Applicable = new List<UpdateInfo>();
            public readonly List<UpdateStagingResult> Staged = new List<UpdateStagingResult>();
            public readonly List<UpdateInstallResult> Installed = new List<UpdateInstallResult>();

            public void ReportApplicableUpdate(UpdateInfo update) => Applicable.Add(update);
            public void ReportStagingResult(UpdateStagingResult result) => Staged.Add(result);
            public void ReportInstallResult(UpdateInstallResult result) => Installed.Add(result);
            public void WriteVerbose(string message) { }
        }

        // index.json in the root folder as WAC writes it, the update files beside it
        private void _index(string jobId, bool permitSuspendBitLocker)
        {
            JObject component(string fixId, string name, bool userSelect, params string[] files) => new JObject
            {
                ["fixId"] = fixId, ["component"] = name, ["updateTitle"] = name + " update", ["userSelect"] = userSelect,
                ["updateDescription"] = "Update of " + name, ["updateFiles"] = new JArray(files),
            };
            Packages.Xml(_root, Xcc, Mt, "2.10", reboot: 0);
            Packages.Xml(_root, Uefi, Mt, "1.40", "UEFI", reboot: 0);
            File.WriteAllText(Path.Combine(_root, "index.json"), new JObject
            {
                ["jobId"] = jobId, ["forceUpdate"] = false, ["isPermitSuspendBitLocker"] = permitSuspendBitLocker,
                ["servers"] = new JArray(
                    new JObject
                    {
                        ["osHostName"] = "NODE1.contoso.com", ["displayName"] = "Node 1", ["serverUuid"] = "uuid1",
                        ["components"] = new JArray(component(Xcc, "XCC", true, Xcc + ".xml", Xcc + ".exe"),
                            component(Uefi, "UEFI", true, Uefi + ".xml", Uefi + ".exe"),
                            component("lnvgy_fw_uefi_tee1a2b-1.40_anyos_noarch/Setting", "UEFI", false)),
                    },
                    new JObject
                    {
                        ["osHostName"] = "node2", ["displayName"] = "Node 2", ["serverUuid"] = "uuid2",
                        ["components"] = new JArray(component("lnvgy_fw_lxpm_pdl1a2b-3.0_anyos_noarch", "LXPM", true, "lxpm.xml")),
                    }),
            }.ToString());
        }

        private (WACUpdater, WACUpdateOptions) _wac(string windows = Node.Windows)
        {
            var parameters = new CAUParameters { RootFolderPath = _root };
            var adapter = new NodeAdapter("node1", parameters, _logger, windows);
            var options = new WACUpdateOptions("node1", adapter, parameters, _logger);
            adapter.SetOptions(options);
            return (new WACUpdater(options, adapter, _logger, CancellationToken.None), options);
        }

        [Fact]
        public async Task C2_WacScanReportsTheNodesUpdatesOfIndexJsonAndStagesThemInPlace()
        {
            _index("job1", true);

            var (updater, options) = _wac();
            using (updater)
            {
                await updater.ScanAsync(_reports);
                await updater.StageAsync(_reports);
                Assert.Equal(new[] { Xcc, Uefi }, updater.UpdatePackages.Keys);
                Assert.All(updater.UpdatePackages.Values, x => Assert.Equal(State.NotStaged, x.state));
            }

            // the components of this node in index.json, the UEFI setting without update files left out
            Assert.Equal(new[] { (Xcc, "XCC update"), (Uefi, "UEFI update") }, _reports.Applicable.Select(x => (x.UpdateId, x.UpdateTitle)));
            Assert.All(_reports.Applicable, x => Assert.Equal(("node1", "Update of " + x.UpdateTitle.Split(' ')[0]), (x.NodeName, x.UpdateDescription)));
            Assert.Equal(("job1", "uuid1", true, false), (options.JobId, options.ServerUuid, options.IsPermitSuspendBitLocker, options.Force));
            Assert.Equal((_node.ModulePath, _node.OneCliPath), (options.InBandModulePath, options.InBandOneCLIExePath));
            // a RootFolderPath on the node: the files are used where they are, and the install reads them there
            Assert.Equal((_root, _root), (options.localCauPath, options.InBandRepositoryPath));
            Assert.Equal(new[] { (Xcc, ResultCode.Succeeded), (Uefi, ResultCode.Succeeded) }, _reports.Staged.Select(x => (x.Update.UpdateId, x.ResultCode)));
            Assert.False(Directory.Exists(Path.Combine(_node.AppData, "repository")));
        }

        [Fact]
        public async Task C4_WacStagesFromAShareInstallsAndReportsEachResult()
        {
            _index("job1", false);
            using (var zip = ZipFile.Open(Path.Combine(_root, "onecli.zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntry("OneCli.exe");
            }
            string repository = Path.Combine(_node.AppData, "repository");

            var (updater, options) = _wac();
            using (updater)
            {
                // RootFolderPath a share, here read as a folder of this machine
                options.bLocalUpdates = false;
                await updater.ScanAsync(_reports);
                await updater.StageAsync(_reports);
                Assert.Equal(repository, options.localCauPath);
                Assert.Equal(new[] { Uefi + ".exe", Uefi + ".xml", Xcc + ".exe", Xcc + ".xml", "onecli.zip" },
                    Directory.GetFiles(repository).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
                Assert.Equal(new[] { (Xcc, ResultCode.Succeeded), (Uefi, ResultCode.Succeeded) }, _reports.Staged.Select(x => (x.Update.UpdateId, x.ResultCode)));

                // IbSystemUpdate polls the node every 20 seconds: three rounds
                await updater.InstallAsync(_reports);
            }

            Assert.Equal(new[] { (Xcc, ResultCode.Succeeded, false), (Uefi, ResultCode.Succeeded, false) },
                _reports.Installed.Select(x => (x.Update.UpdateId, x.ResultCode, x.RebootRequired)));
            Assert.Equal("{\"XCC\":\"2.10\",\"UEFI\":\"1.40\"}", JObject.Parse(File.ReadAllText(Path.Combine(_root, "installed.json")))["installed"].ToString(Newtonsoft.Json.Formatting.None));
            // the job is recorded on the node: the plug-in skips it from then on
            Assert.Equal("job1", File.ReadAllText(Path.Combine(_node.AppData, "evritraCau.id")).Trim());
            using (var again = _wac().Item1)
            {
                Assert.Empty(again.UpdatePackages);
            }
        }

        // a file of the node's repository folder in use: the folder cannot be removed
        private const string RepositoryInUse = @"
function Remove-Item { [CmdletBinding(SupportsShouldProcess)] param([Parameter(Position = 0)] [string]$Path, [switch]$Recurse, [switch]$Force)
    if ($Path -like '*repository') { throw 'The process cannot access the file because it is being used by another process.' }
    Microsoft.PowerShell.Management\Remove-Item -Path $Path -Recurse:$Recurse -Force:$Force }
";

        [Fact]
        public async Task C3_WacStagesBesideARepositoryInUseAndTheInstallReadsThere()
        {
            _index("job5", false);
            using (var zip = ZipFile.Open(Path.Combine(_root, "onecli.zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntry("OneCli.exe");
            }
            Directory.CreateDirectory(Path.Combine(_node.AppData, "repository"));

            var (updater, options) = _wac(Node.Windows + RepositoryInUse);
            using (updater)
            {
                options.bLocalUpdates = false;
                await updater.ScanAsync(_reports);
                await updater.StageAsync(_reports);
            }
            Assert.StartsWith(Path.Combine(_node.AppData, "repository") + "20", options.localCauPath);
            Assert.Equal(options.localCauPath, options.InBandRepositoryPath);

            var job = Evritra.Server.Honolulu.Common.Job.newJob("job5");
            var state = new CauServerUpdateState(updater.UpdatePackages, options, _ => { }) { PsSession = Node.Connect("node1") };
            state.RunIbInstallSystemUpdate(job, 0, UpdateType.All);
            var tasks = Node.FinishedTasks(state, job, state.OneCliJobID);
            state.PsSession = null;

            Assert.Equal(new[] { (Xcc, State.Complete), (Uefi, State.Complete) }, tasks.Where(x => !x.IsPredefinedTask()).Select(x => (x.Name, x.State)));
        }

        // SBE options as their constructor sets them from the node's machine environment variables (Windows only): its
        // SBEStageRootPath <root>/sbe, the Software folder there holding the repository of the platform, OneCLI and the module
        private (SBEUpdater, SBEUpdateOptions) _sbe(string windows = Node.Windows)
        {
            var options = (SBEUpdateOptions)RuntimeHelpers.GetUninitializedObject(typeof(SBEUpdateOptions));
            var runId = Guid.NewGuid();
            foreach (var (name, value) in new (string, object)[] { ("JobId", runId.ToString("N")), ("MachineName", "node1"),
                ("InBandRepositoryPath", SbeRepository), ("InBandOneCLIExePath", _node.OneCliPath), ("InBandModulePath", _node.ModulePath) })
            {
                typeof(SBEUpdateOptions).GetProperty(name).SetValue(options, value);
            }
            foreach (var (name, value) in new (string, object)[] { ("_sbeStageRootPath", Path.Combine(_root, "sbe")), ("_logger", _logger) })
            {
                typeof(SBEUpdateOptions).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(options, value);
            }
            var adapter = new NodeAdapter("node1", new CAUParameters { UpdateType = UpdateTypeEnum.SBE }, _logger, windows);
            adapter.SetOptions(options);
            return (new SBEUpdater(options, adapter, _logger, CancellationToken.None, runId, 0, false), options);
        }

        private string SbeRepository => Path.Combine(_root, "sbe", "Software", "repository", "Purley");

        // the platform's repository on the node: XCC 2.10 and 2.00, UEFI 1.40
        private void _sbeRepository()
        {
            Directory.CreateDirectory(SbeRepository);
            Packages.Xml(SbeRepository, Xcc, Mt, "2.10", reboot: 0);
            Packages.Xml(SbeRepository, Uefi, Mt, "1.40", "UEFI", reboot: 0);
            Packages.Xml(SbeRepository, "lnvgy_fw_xcc_tei3a0z-2.00_anyos_noarch", Mt, "2.00", reboot: 0);
        }

        [Fact]
        public async Task C2_SbeScanComparesTheNodesRepositoryAndStagesNothing()
        {
            _sbeRepository();

            var (updater, options) = _sbe();
            using (updater)
            {
                await updater.ScanAsync(_reports);
                await updater.StageAsync(_reports);
            }

            // the selected packages of OneCLI's compare (XCC 2.00 is installed), staged as they are
            Assert.Equal(new[] { Uefi, Xcc }, _reports.Applicable.Select(x => x.UpdateId).OrderBy(x => x));
            Assert.Equal(new[] { Uefi, Xcc }, _reports.Staged.Where(x => x.ResultCode == ResultCode.Succeeded).Select(x => x.Update.UpdateId).OrderBy(x => x));
            Assert.StartsWith(Path.Combine(_root, "log", "node1") + Path.DirectorySeparatorChar, options.InBandLogFolderPath);
            Assert.True(File.Exists(Path.Combine(options.InBandLogFolderPath, "Onecli-update-compare.xml")));
        }

        // BitLocker protects the node's system volume
        private const string BitLockerOn = @"
function Get-WindowsFeature { param($Name) [pscustomobject]@{ Name = 'BitLocker'; Installed = $true } }
function Get-BitLockerVolume { param($MountPoint) [pscustomobject]@{ VolumeType = 'OperatingSystem'; MountPoint = 'C:'; VolumeStatus = 'FullyEncrypted'; ProtectionStatus = 'On' } }
";

        [Fact]
        public async Task C4_InstallFailureReachesTheHostInWacAndSbeMode()
        {
            _index("job2", false);
            _sbeRepository();

            foreach (Updater updater in new Updater[] { _wac(Node.Windows + BitLockerOn).Item1, _sbe(Node.Windows + BitLockerOn).Item1 })
            {
                using (updater)
                {
                    await updater.ScanAsync(_reports);
                    var e = await Assert.ThrowsAsync<ClusterUpdateException>(() => updater.InstallAsync(_reports));

                    // suspending BitLocker is not permitted (by index.json; never in SBE mode): the installation stops before it starts
                    Assert.Equal(("InstallFailed", ErrorCategory.NotSpecified), (e.ErrorId, e.ErrorCategory));
                    Assert.Contains("Installing updates on node \"node1\" failed", e.Message);
                    Assert.Contains("The user is not authorized to suspend BitLocker on Host node1", e.Message);
                }
            }
            Assert.Empty(_reports.Installed);
            Assert.False(File.Exists(Path.Combine(_node.AppData, "evritraCau.id")));
        }

        // the results the updater reports for the tasks IbSystemUpdate hands on (Updater.UpdateState, the callback's source)
        private static List<UpdateInstallResult> _results(Updater updater, params PsmUpdateTask[] tasks)
        {
            var results = typeof(Updater).GetMethod("UpdateState", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(updater, new object[] { tasks });
            return ((IEnumerable<UpdateInstallResult>)results).ToList();
        }

        private static PsmUpdateTask _task(string name, State state, string message = null, bool reboot = false)
        {
            return new PsmUpdateTask(name, 0, state, message, reboot, string.Empty, DateTime.UtcNow);
        }

        [Fact]
        public async Task C4_TaskStatesGiveEachUpdateOneResult()
        {
            _index("job3", false);
            using var updater = _wac().Item1;
            await updater.ScanAsync(_reports);
            foreach (string id in new[] { "skipped", "rebooting", "nonereq", "installfailed", "stopped", "notstarted" })
            {
                updater.UpdatePackages[id] = new CauUpdatePackage { fixId = id, userSelect = true, state = State.NotStaged, cauUpdateInfo = new UpdateInfo("node1", id, id, id) };
            }

            Assert.Empty(_results(updater, _task("Overall", State.Running), _task("Flash", State.Complete), _task(Xcc, State.Running), _task(Uefi, State.Pending)));
            var finished = new[] { _task("Overall", State.Running), _task(Xcc, State.Complete, reboot: true), _task(Uefi, State.Failed, "flash failed"), _task("skipped", State.Skipped),
                _task("rebooting", State.Failed, "pending restart", true), _task("nonereq", State.InstallNoneReq), _task("installfailed", State.InstallationFailed), _task("stopped", State.Stopped, "Stopped.") };
            var results = _results(updater, finished);
            var again = _results(updater, finished.Skip(1).Append(_task("Overall", State.Failed, "OneCLI update flash failed")).ToArray());

            Assert.Equal(new[] { (Xcc, "XCC update", ResultCode.Succeeded, 0, true), (Uefi, "UEFI update", ResultCode.SucceededWithErrors, 1, false),
                ("skipped", "skipped (Skipped)", ResultCode.Succeeded, 0, false), ("installfailed", "installfailed", ResultCode.Failed, 0, false),
                ("stopped", "stopped", ResultCode.SucceededWithErrors, 1, false) },
                results.Select(x => (x.Update.UpdateId, x.Update.UpdateTitle, x.ResultCode, x.ErrorCode, x.RebootRequired)));
            Assert.Equal("flash failed", results[1].Update.UpdateDescription);
            // the overall task failed: the updates that never ran fail with it
            Assert.Equal(("notstarted", ResultCode.SucceededWithErrors, "OneCLI update flash failed"), again.Select(x => (x.Update.UpdateId, x.ResultCode, x.Update.UpdateDescription)).Single());

            // none ran: the failure is the installation's
            using var other = _wac().Item1;
            await other.ScanAsync(_reports);
            Assert.Equal("no session", Assert.Throws<Exception>(() => _results(other, _task("Overall", State.Failed, "no session"))).Message);
        }

        // OneCLI's compare as the node's Compare-SystemUpdate writes it: one update id in capitals
        private const string CompareInCapitals = @"
function Compare-SystemUpdate { param([string]$RepoPath, [string]$OneCliPath, [string]$LogDirectory, [string]$LogLevel)
    ConvertTo-Json -Compress @(@{ NAME = 'XCC'; UPDATEID = 'LNVGY_FW_XCC_TEI3A1A-2.10_ANYOS_NOARCH'; SELECTED = 1 }, @{ NAME = 'UEFI'; UPDATEID = '" + Uefi + @"'; SELECTED = 1 }) }
";

        [Fact]
        public async Task C4_SbeReportsEachComparedUpdateByTheTaskOfItsFixId()
        {
            var (updater, _) = _sbe(Node.Windows + CompareInCapitals);
            using (updater)
            {
                await updater.ScanAsync(_reports);

                // the module names the tasks by the fix ids given: the compared ones
                var results = _results(updater, _task("Overall", State.Failed, "OneCLI update flash failed"), _task("LNVGY_FW_XCC_TEI3A1A-2.10_ANYOS_NOARCH", State.Complete));

                Assert.Equal(new[] { ("LNVGY_FW_XCC_TEI3A1A-2.10_ANYOS_NOARCH", ResultCode.Succeeded), (Uefi, ResultCode.SucceededWithErrors) },
                    results.Select(x => (x.Update.UpdateId, x.ResultCode)));
            }
        }

        [Fact]
        public async Task C4_StateOfAStagedFlashIsReadBackByItsTaskIdInWacAndSbeMode()
        {
            _index("job4", false);
            var (wac, wacOptions) = _wac();
            var (sbe, sbeOptions) = _sbe();
            foreach (var (updater, options, repository) in new (Updater, ICauUpdateOptions, string)[] {
                (wac, wacOptions, Path.Combine(_node.AppData, "repository")), (sbe, sbeOptions, SbeRepository) })
            {
                Directory.CreateDirectory(repository);
                Packages.Xml(repository, Xcc, Mt, "2.10", reboot: 0);
                await updater.ScanAsync(_reports);

                // IbSystemUpdate after the restart of a staged flash: the install's tasks by its task id, in a new log directory
                var job = Evritra.Server.Honolulu.Common.Job.newJob("job4");
                var state = new CauServerUpdateState(new Dictionary<string, CauUpdatePackage> { [Xcc] = updater.UpdatePackages[Xcc] }, options, _ => { })
                {
                    PsSession = Node.Connect("node1"),
                };
                state.RunIbInstallSystemUpdate(job, 0, UpdateType.All);
                string taskId = state.OneCliJobID;
                var tasks = Node.FinishedTasks(state, job, taskId);
                state.PsSession = null;
                updater.Dispose();

                Assert.Equal(new[] { "Overall", "Scan", "Query", "Compare", "Flash", Xcc }, tasks.Select(x => x.Name));
                Assert.All(tasks, x => Assert.Equal(State.Complete, x.State));
                File.WriteAllText(Path.Combine(_root, "installed.json"), "{}");
            }
        }
    }
}
