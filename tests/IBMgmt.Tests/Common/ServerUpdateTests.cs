/*
 * Tests the in-band update run of ServerUpdateState against a loopback node, and how PsmUpdateTask
 * groups, merges and averages task records. The first test changes process-wide state, namely the
 * ONECLI_DATA variable and the plugin logger, and restores both in finally. That is one reason for
 * the shared AppData collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Newtonsoft.Json.Linq;
using Xunit;
using State = Evritra.Server.Honolulu.Common.PsmUpdateTask.UpdateInstallationState;

namespace IBMgmt.Tests.Common
{
    [Collection(AppDataCollection.Name)]
    public class ServerUpdateTests
    {
        private const string Xcc = "lnvgy_fw_xcc_tei3a1a-2.10_anyos_noarch";

        [Fact]
        public void L16_ServerUpdateStateInstallsTheSelectedFixesOnTheServerAndReadsTheirTasksBack()
        {
            using var node = new Node();
            // installed.json, named by ONECLI_DATA, is where the versions installed on the node
            // are recorded, as the assertion on "installed" shows.
            string repository = Path.Combine(node.AppData, "repository"), data = Path.Combine(node.AppData, "installed.json");
            Directory.CreateDirectory(repository);
            Packages.Xml(repository, Xcc, "7X05", "2.10", reboot: 0);
            File.WriteAllText(data, "{}");
            Environment.SetEnvironmentVariable("ONECLI_DATA", data);
            // Only XCC is selected by the user. LXPM is unselected and has no package in the
            // repository, so no task appears for it.
            var request = SystemUpdateRequestData.loadFromJArray(JArray.Parse(@"[{ 'serverUuid': 'uuid1', 'isInBand': true, 'osHost': { 'hostname': 'node1' },
                'taskData': { 'forceUpdate': false, 'components': [ { 'component': 'XCC', 'fixId': '" + Xcc + @"', 'userSelect': true },
                    { 'component': 'LXPM', 'fixId': 'lnvgy_fw_lxpm_pdl1a2b-3.0_anyos_noarch', 'userSelect': false } ] } }]")).Single();
            var gatewayLogger = LoggerWacPlugin.GetSingleton().Logger;   // the cmdlet on the node replaces it, given back
            var state = new ServerUpdateState(request) { PsSession = Node.Connect("node1") };
            var job = Job.newJob("update", "InstallSystemUpdates", null, null, null);
            try
            {
                state.RunIbInstallSystemUpdate(job, 0, UpdateType.Firmware);
                string taskId = state.OneCliJobID;
                var tasks = Node.FinishedTasks(state, job, taskId);

                // The order is the overall task, the phase tasks, then one task per installed fix
                // id.
                Assert.Equal(new[] { "Overall", "Scan", "Query", "Compare", "Flash", Xcc }, tasks.Select(x => x.Name));
                Assert.All(tasks, x => Assert.Equal(State.Complete, x.State));
                Assert.Equal("2.10", (string)JObject.Parse(File.ReadAllText(data))["installed"]["XCC"]);
                Assert.True(File.Exists(Path.Combine(node.AppData, "log", taskId + ".json")));
            }
            finally
            {
                state.PsSession = null;
                // The variable and the logger are process-wide, so they are reset even when an
                // assertion fails.
                Environment.SetEnvironmentVariable("ONECLI_DATA", null);
                LoggerWacPlugin.GetSingleton().setLogger(gatewayLogger);
            }
        }

        private static PsmUpdateTask _task(string name, State state, string macro = null, string message = null, bool reboot = false)
        {
            // Every task gets 50 percent. A macro id becomes a one-element JSON array with
            // MacroPackageId, and no macro gives an empty string.
            return new PsmUpdateTask(name, 50, state, message, reboot, macro == null ? string.Empty : $"[{{\"MacroPackageId\":\"{macro}\"}}]", DateTime.UtcNow);
        }

        [Fact]
        public void L16_TheTasksOfAMacroPackagesUpdatesCombineIntoOne()
        {
            // bundle holds xcc (Complete, reboot) and uefi (Failed). bundle2 holds lxpm (Staged)
            // and fpga (Complete). bundle3 holds me (Installed) and bmc (Installing). The other
            // tasks belong to no macro.
            var tasks = new[] { _task("Overall", State.Running), _task("Flash", State.Running), _task("xcc", State.Complete, "bundle", reboot: true),
                _task("uefi", State.Failed, "bundle", "flash failed"), _task("lxpm", State.Staged, "bundle2"), _task("fpga", State.Complete, "bundle2"),
                _task("nic", State.Running), _task("me", State.Installed, "bundle3"), _task("bmc", State.Installing, "bundle3") };

            // Tasks are grouped under their macro id, or under their own name when they have none,
            // in first-seen order. Each group is then merged under its key.
            var combined = PsmUpdateTask.ReorganizeUpdateTask(tasks).Select(x => PsmUpdateTask.CombineUpdateTask(x.Value.ToArray(), x.Key)).ToArray();

            // Failed beats Complete in bundle, and Staged beats Complete in bundle2. Installed
            // plus Installing gives Running in bundle3.
            Assert.Equal(new[] { ("Overall", State.Running), ("Flash", State.Running), ("bundle", State.Failed), ("bundle2", State.Staged), ("nic", State.Running), ("bundle3", State.Running) },
                combined.Select(x => (x.Name, x.State)));
            // The failed task's name and message are joined with "-". Reboot is true because one
            // task in the group requires it.
            Assert.Equal(("uefi-flash failed", true), (combined[2].Message, combined[2].RebootRequired));
            // A staged group reports "Pending on restart". None of its tasks asked for a reboot.
            Assert.Equal(("Pending on restart", false), (combined[3].Message, combined[3].RebootRequired));
            // A task in no group is passed through as the same object.
            Assert.Same(tasks[6], combined[4]);
            // All tasks are at 50, so the average is 50.
            Assert.Equal(50, PsmUpdateTask.GetOverallPercentage(combined));
        }
    }
}
