using System;
using System.IO;
using System.Linq;
using Evritra.Server.Honolulu.IBMgmt.Mod;
using Xunit;
using static Evritra.Server.Honolulu.IBMgmt.Mod.DataCollectionProcess;

namespace IBMgmt.Tests.Mod
{
    // The process record file shared by Get-ServerData and the tool, through the calls both make; they hold the
    // process mutex around each call (its ACL step is Windows-only). A record lasts while its process lives: these
    // carry the test host's pid (the module's pid 0 stands for the Idle process, which only Windows has).
    [Collection("Bmc")]
    public class DataCollectionProcessTests
    {
        /// <summary>
        /// Lists the queued subtasks as "Type-Interval", in queue order.
        /// </summary>
        private static string[] _tasks(string uid)
        {
            return GetDataCollectionProcess(uid).SubTasks.Select(x => x.TaskType + "-" + x.IntervalSeconds).ToArray();
        }

        [Fact]
        public void SubTasksAreQueuedInTypeOrderMergedByTypeAndRemovedWhenDone()
        {
            // Ticks give a uid no other record in the shared file holds.
            string uid = DateTime.UtcNow.Ticks.ToString();
            // The test host's own pid keeps the record alive.
            var process = new DataCollectionProcess(uid, Environment.ProcessId);
            process.AddSubTasks(new[] { new SubTask(DataCollectionType.Metrics, 60), new SubTask(DataCollectionType.Inventory, 604800) });
            AddOrUpdateDataCollectionProcess(process);
            try
            {
                // the module adds to the queue of a running tool
                var record = GetDataCollectionProcess(uid);
                record.AddSubTasks(new[] { new SubTask(DataCollectionType.Metrics, 0), new SubTask(DataCollectionType.AlertLog, 60) });
                AddOrUpdateDataCollectionProcess(record);
                // Metrics is merged into one task, taking the later interval 0. The queue stays in
                // type order.
                Assert.Equal(new[] { "AlertLog-60", "Inventory-604800", "Metrics-0" }, _tasks(uid));
                // A record line pads the uid to 10 and the pid to 5 characters, then joins the
                // tasks with commas.
                Assert.Contains(string.Format("{0,-10} : {1,-5} : AlertLog-60,Inventory-604800,Metrics-0", uid, Environment.ProcessId), File.ReadAllLines(ProcessFilePath));

                // the tool removes the type it collected
                record = GetDataCollectionProcess(uid);
                // Tasks are removed by type: the interval 0 here still removes Inventory-604800.
                record.DeleteSubTasks(new[] { new SubTask(DataCollectionType.Inventory, 0) });
                AddOrUpdateDataCollectionProcess(record);
                Assert.Equal(new[] { "AlertLog-60", "Metrics-0" }, _tasks(uid));
                Assert.True(GetDataCollectionProcess(uid).IsTaskRunning(DataCollectionType.AlertLog));

                // running means a live process of the tool, not just any live process
                Assert.NotEqual(uid, GetRunningDataCollectionProcess()?.UID);
            }
            finally
            {
                // This runs even when an assert fails, so the shared file does not keep the
                // record.
                DeleteDataCollectionProcess(uid);
            }
            Assert.Null(GetDataCollectionProcess(uid));
        }

        [Fact]
        public void RecordsOfEndedProcessesAreDroppedAndTheBmcChangesAreKeptOnceEach()
        {
            string uid = DateTime.UtcNow.Ticks.ToString();
            // Changes left by an earlier run are removed for the test and given back in the
            // finally block. Empty entries are skipped.
            var left = Load()?.Item2?.Where(x => x.Length > 0).ToArray();   // changes of an earlier run, given back
            DeleteBmcAccessActions(left);
            AddBmcAccessActions(new[] { "LanUsb", "Cim" });
            // No live process has pid int.MaxValue, so this record is dropped by the time the file
            // is next read.
            AddOrUpdateDataCollectionProcess(new DataCollectionProcess(uid, int.MaxValue));
            // "cim" matches the existing "Cim" regardless of case and is not added twice. The
            // first spelling stays.
            AddBmcAccessActions(new[] { "cim", "NetworkDevice" });
            try
            {
                Assert.Null(GetDataCollectionProcess(uid));
                Assert.DoesNotContain(uid, File.ReadAllText(ProcessFilePath));
                var changes = Load().Item2;
                Assert.Equal(new[] { "LanUsb", "Cim", "NetworkDevice" }, changes.Where(x => x.Length > 0).ToArray());
                // The file's first line holds the changes joined by " : ".
                Assert.Contains("LanUsb : Cim : NetworkDevice", File.ReadLines(ProcessFilePath).First());
            }
            finally
            {
                DeleteBmcAccessActions(new[] { "LanUsb", "Cim", "NetworkDevice" });
                AddBmcAccessActions(left);
            }
        }
    }
}
