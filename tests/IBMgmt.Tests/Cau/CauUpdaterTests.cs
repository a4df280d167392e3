using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.ServerUpdate;
using Evritra.Server.Honolulu.IBMgmt.CauPlugin;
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
        /// <summary>
        /// Each fix id carries the version that _index passes to Packages.Xml: 2.10 for XCC and
        /// 1.40 for UEFI.
        /// </summary>
        private const string Xcc = "lnvgy_fw_xcc_tei3a1a-2.10_anyos_noarch";
        private const string Uefi = "lnvgy_fw_uefi_tee1a2b-1.40_anyos_noarch";
        private const string Mt = "7X05";

        private readonly ILogger _gatewayLogger = LoggerWacPlugin.GetSingleton().Logger;
        private readonly Node _node = new Node();
        /// <summary>
        /// A fresh RootFolderPath for each test; Dispose deletes it and everything in it.
        /// </summary>
        private readonly string _root = Packages.NewDir();
        private readonly CauLogger _logger = new CauLogger();
        private readonly Reports _reports = new Reports();

        public CauUpdaterTests()
        {
            _logger.SetLevel(LogLevel.Debug, "node1");
            // Only XCC 2.00 is installed at the start, so both the XCC 2.10 and the UEFI 1.40
            // updates count as new; C4 rewrites this file to mark UEFI 1.40 as installed.
            File.WriteAllText(Path.Combine(_root, "installed.json"), new JObject { ["installed"] = new JObject { ["XCC"] = "2.00" } }.ToString());
            // The variable is process-wide, so it is cleared again in Dispose; C4 shows that the
            // install writes the new versions back to this file.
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
            /// <summary>
            /// Because the class lists ISystemUpdateAdapter again, its explicit GetPSSession
            /// re-implements the interface method: calls made through the interface get a loopback
            /// session built from _windows.
            /// </summary>
            private readonly string _machine, _windows;

            public NodeAdapter(string machine, CAUParameters parameters, ILogger logger, string windows)
                : base(machine, parameters, null, logger)
            {
                _machine = machine;
                _windows = windows;
            }

            PowerShellRemote ISystemUpdateAdapter.GetPSSession(ServerUpdateState state) => Node.Connect(_machine, _windows);
        }

        /// <summary>
        /// Keeps every scan, stage and install report in arrival order so the tests can compare
        /// sequences; verbose messages are dropped.
        /// </summary>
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

        // index.json in the root folder as WAC writes it, the update files beside it; the updates given are not selected
        private void _index(string jobId, bool permitSuspendBitLocker, params string[] unselected)
        {
            // A component without update files, such as the UEFI "Setting" entry below, is one
            // that the scan must leave out.
            JObject component(string fixId, string name, bool userSelect, params string[] files) => new JObject
            {
                ["fixId"] = fixId, ["component"] = name, ["updateTitle"] = name + " update", ["userSelect"] = userSelect,
                ["updateDescription"] = "Update of " + name, ["updateFiles"] = new JArray(files),
            };
            // Both packages are written with reboot: 0, which matches the RebootRequired false
            // that C4 expects for each install result.
            Packages.Xml(_root, Xcc, Mt, "2.10", reboot: 0);
            Packages.Xml(_root, Uefi, Mt, "1.40", "UEFI", reboot: 0);
            // The first server is named "NODE1.contoso.com" while the updater targets "node1", so
            // the scan has to match that server ignoring case and domain; the LXPM component of
            // node2 must never be reported.
            File.WriteAllText(Path.Combine(_root, "index.json"), new JObject
            {
                ["jobId"] = jobId, ["forceUpdate"] = false, ["isPermitSuspendBitLocker"] = permitSuspendBitLocker,
                ["servers"] = new JArray(
                    new JObject
                    {
                        ["osHostName"] = "NODE1.contoso.com", ["displayName"] = "Node 1", ["serverUuid"] = "uuid1",
                        ["components"] = new JArray(component(Xcc, "XCC", !unselected.Contains(Xcc), Xcc + ".xml", Xcc + ".exe"),
                            component(Uefi, "UEFI", !unselected.Contains(Uefi), Uefi + ".xml", Uefi + ".exe"),
                            component("lnvgy_fw_uefi_tee1a2b-1.40_anyos_noarch/Setting", "UEFI", false)),
                    },
                    new JObject
                    {
                        ["osHostName"] = "node2", ["displayName"] = "Node 2", ["serverUuid"] = "uuid2",
                        ["components"] = new JArray(component("lnvgy_fw_lxpm_pdl1a2b-3.0_anyos_noarch", "LXPM", true, "lxpm.xml")),
                    }),
            }.ToString());
        }

        /// <summary>
        /// The options take the adapter and the adapter takes the options, so SetOptions runs after
        /// both exist. The options are returned so that a test can change them, for example
        /// bLocalUpdates, before scanning.
        /// </summary>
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
            // permitSuspendBitLocker true shows up as options.IsPermitSuspendBitLocker below.
            _index("job1", true);

            var (updater, options) = _wac();
            using (updater)
            {
                await updater.ScanAsync(_reports);
                await updater.StageAsync(_reports);
                // Packages are keyed by fix id in index.json order; staging in place leaves each
                // one NotStaged while still reporting success.
                Assert.Equal(new[] { Xcc, Uefi }, updater.UpdatePackages.Keys);
                Assert.All(updater.UpdatePackages.Values, x => Assert.Equal(State.NotStaged, x.state));
            }

            // the components of this node in index.json, the UEFI setting without update files left out
            Assert.Equal(new[] { (Xcc, "XCC update"), (Uefi, "UEFI update") }, _reports.Applicable.Select(x => (x.UpdateId, x.UpdateTitle)));
            // The description comes from the first word of the title: "XCC update" gives "XCC", so
            // the expected text is "Update of XCC", as component() writes it.
            Assert.All(_reports.Applicable, x => Assert.Equal(("node1", "Update of " + x.UpdateTitle.Split(' ')[0]), (x.NodeName, x.UpdateDescription)));
            // Force is false because index.json has forceUpdate false.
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
            // onecli.zip holds one empty OneCli.exe entry; staging from a share copies it next to
            // the update files.
            using (var zip = ZipFile.Open(Path.Combine(_root, "onecli.zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntry("OneCli.exe");
            }
            // The node-side folder that a share's files are copied into.
            string repository = Path.Combine(_node.AppData, "repository");
            // UEFI 1.40 is installed already: its update is skipped
            File.WriteAllText(Path.Combine(_root, "installed.json"), "{\"installed\": {\"XCC\": \"2.00\", \"UEFI\": \"1.40\"}}");

            var (updater, options) = _wac();
            using (updater)
            {
                // RootFolderPath a share, here read as a folder of this machine
                options.bLocalUpdates = false;
                await updater.ScanAsync(_reports);
                await updater.StageAsync(_reports);
                Assert.Equal(repository, options.localCauPath);
                // Compared in ordinal order: "lnvgy_fw_uefi" sorts before "lnvgy_fw_xcc" ('u' <
                // 'x'), ".exe" before ".xml", and "onecli.zip" comes last. index.json and
                // installed.json are not among the copied files.
                Assert.Equal(new[] { Uefi + ".exe", Uefi + ".xml", Xcc + ".exe", Xcc + ".xml", "onecli.zip" },
                    Directory.GetFiles(repository).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
                Assert.Equal(new[] { (Xcc, ResultCode.Succeeded), (Uefi, ResultCode.Succeeded) }, _reports.Staged.Select(x => (x.Update.UpdateId, x.ResultCode)));

                // IbSystemUpdate polls the node every 20 seconds: three rounds
                await updater.InstallAsync(_reports);
            }

            // The already-installed UEFI update is still reported as Succeeded, with " (Skipped)"
            // appended to its title.
            Assert.Equal(new[] { (Xcc, "XCC update", ResultCode.Succeeded, false), (Uefi, "UEFI update (Skipped)", ResultCode.Succeeded, false) },
                _reports.Installed.Select(x => (x.Update.UpdateId, x.Update.UpdateTitle, x.ResultCode, x.RebootRequired)));
            // After the install XCC has gone from 2.00 to 2.10 and UEFI is unchanged at 1.40, in
            // the order the file lists them.
            Assert.Equal("{\"XCC\":\"2.10\",\"UEFI\":\"1.40\"}", JObject.Parse(File.ReadAllText(Path.Combine(_root, "installed.json")))["installed"].ToString(Newtonsoft.Json.Formatting.None));
            // the job is recorded on the node: the plug-in skips it from then on
            Assert.Equal("job1", File.ReadAllText(Path.Combine(_node.AppData, "evritraCau.id")).Trim());
            // A second updater for the same job ends up with no packages, and its InstallAsync
            // must complete without throwing; nothing is asserted about the reports afterwards.
            using (var again = _wac().Item1)
            {
                Assert.Empty(again.UpdatePackages);
                await again.InstallAsync(_reports);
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
            // The repository folder exists beforehand, so staging has to remove it and runs into
            // the simulated lock.
            Directory.CreateDirectory(Path.Combine(_node.AppData, "repository"));

            var (updater, options) = _wac(Node.Windows + RepositoryInUse);
            using (updater)
            {
                options.bLocalUpdates = false;
                await updater.ScanAsync(_reports);
                await updater.StageAsync(_reports);
            }
            // Staging falls back to a new folder named "repository" followed by a suffix that
            // starts with "20", and the install options point there as well.
            Assert.StartsWith(Path.Combine(_node.AppData, "repository") + "20", options.localCauPath);
            Assert.Equal(options.localCauPath, options.InBandRepositoryPath);

            var job = Evritra.Server.Honolulu.Common.Job.newJob("job5");
            // The install is run directly on a state built from the staged packages and options,
            // with its own loopback session, so that the per-package task states can be read
            // afterwards.
            var state = new CauServerUpdateState(updater.UpdatePackages, options, _ => { }) { PsSession = Node.Connect("node1") };
            state.RunIbInstallSystemUpdate(job, 0, UpdateType.All);
            var tasks = Node.FinishedTasks(state, job, state.OneCliJobID);
            state.PsSession = null;

            // Predefined tasks are filtered out, which leaves one task per package, named by its
            // fix id.
            Assert.Equal(new[] { (Xcc, State.Complete), (Uefi, State.Complete) }, tasks.Where(x => !x.IsPredefinedTask()).Select(x => (x.Name, x.State)));
        }

        [Fact]
        public async Task C3_WacInstallsOnlyTheUpdatesSelectedInIndexJson()
        {
            // UEFI is written with userSelect false, so only the XCC task may be created.
            _index("job6", false, Uefi);

            var (updater, options) = _wac();
            using (updater)
            {
                await updater.ScanAsync(_reports);
                await updater.StageAsync(_reports);
            }
            var job = Evritra.Server.Honolulu.Common.Job.newJob("job6");
            var state = new CauServerUpdateState(updater.UpdatePackages, options, _ => { }) { PsSession = Node.Connect("node1") };
            state.RunIbInstallSystemUpdate(job, 0, UpdateType.All);
            var tasks = Node.FinishedTasks(state, job, state.OneCliJobID);
            state.PsSession = null;

            Assert.Equal(new[] { (Xcc, State.Complete) }, tasks.Where(x => !x.IsPredefinedTask()).Select(x => (x.Name, x.State)));
        }

        [Fact]
        public async Task C4_WacInstallWithNoUpdateSelectedEndsWithNothingInstalled()
        {
            // Nothing is selected and nothing is staged before the install.
            _index("job7", false, Xcc, Uefi);

            using (var updater = _wac().Item1)
            {
                await updater.ScanAsync(_reports);
                await updater.InstallAsync(_reports);
            }
            Assert.Empty(_reports.Installed);
            // installed.json still holds only XCC 2.00, yet the job id is recorded below as if the
            // job had finished.
            Assert.Equal("{\"XCC\":\"2.00\"}", JObject.Parse(File.ReadAllText(Path.Combine(_root, "installed.json")))["installed"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("job7", File.ReadAllText(Path.Combine(_node.AppData, "evritraCau.id")).Trim());
        }

        // BitLocker protects the node's system volume
        private const string BitLockerOn = @"
function Get-WindowsFeature { param($Name) [pscustomobject]@{ Name = 'BitLocker'; Installed = $true } }
function Get-BitLockerVolume { param($MountPoint) [pscustomobject]@{ VolumeType = 'OperatingSystem'; MountPoint = 'C:'; VolumeStatus = 'FullyEncrypted'; ProtectionStatus = 'On' } }
";

        [Fact]
        public async Task C4_InstallFailureReachesTheHost()
        {
            // isPermitSuspendBitLocker is false, so the installation must not suspend the
            // protection that BitLockerOn reports.
            _index("job2", false);

            using (var updater = _wac(Node.Windows + BitLockerOn).Item1)
            {
                await updater.ScanAsync(_reports);
                var e = await Assert.ThrowsAsync<ClusterUpdateException>(() => updater.InstallAsync(_reports));

                // suspending BitLocker is not permitted by index.json: the installation stops before it starts
                Assert.Equal(("InstallFailed", ErrorCategory.NotSpecified), (e.ErrorId, e.ErrorCategory));
                Assert.Contains("Installing updates on node \"node1\" failed", e.Message);
                Assert.Contains("The user is not authorized to suspend BitLocker on Host node1", e.Message);
            }
            Assert.Empty(_reports.Installed);
            // No job id is written, so unlike C4 a later run of job2 is not skipped.
            Assert.False(File.Exists(Path.Combine(_node.AppData, "evritraCau.id")));
        }
    }
}
