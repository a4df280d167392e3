using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Evritra.Server.Honolulu.IBMgmt.Mod;
using Xunit;

namespace IBMgmt.Tests.Mod
{
    public class ModuleTests
    {
        private static readonly string ModulePath = typeof(PSModule).Assembly.Location;

        private static PSObject[] _run(string script)
        {
            using (var ps = PowerShell.Create(InitialSessionState.CreateDefault2()))
            {
                ps.AddScript(string.Format("Import-Module '{0}'; {1}", ModulePath, script));
                var output = ps.Invoke().ToArray();
                Assert.False(ps.HadErrors, string.Join("\n", ps.Streams.Error.Select(e => e.ToString())));
                return output;
            }
        }

        [Fact]
        public void ModuleImportedByPathResolvesItsCmdlets()
        {
            var names = _run("Get-Command -Module Evritra.Server.Honolulu.IBMgmt.Mod | Select-Object -ExpandProperty Name")
                .Select(x => x.ToString()).OrderBy(x => x).ToArray();

            Assert.Equal(new[] { "Get-BmuUpdateStatus", "Get-ServerData", "Get-SystemUUID", "Set-CpuCore", "Test-UefiPowerOnPassword" }, names);
        }

        [Fact]
        public void M12_BmuUpdateStatusReadsTheTaskListOfItsTaskIdFromTheLogFolder()
        {
            // as 001 calls it: the log directory is new for each call, the task list sits in the log folder above it
            string logFolder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(logFolder, "task42.json"),
                "[{\"Task\":\"Overall\",\"State\":\"Complete\",\"Percentage\":100,\"RebootRequired\":false},"
                + "{\"Task\":\"Flash\",\"State\":\"Running\",\"Percentage\":40,\"RebootRequired\":true,\"Message\":\"flashing\"}]");

            var tasks = _run(string.Format("$tasks = Get-BmuUpdateStatus -TaskId 'task42' -OneCliPath 'OneCli' -LogDirectory '{0}'; $tasks",
                Path.Combine(logFolder, "run2")));
            var none = _run(string.Format("$tasks = Get-BmuUpdateStatus -TaskId 'other' -OneCliPath 'OneCli' -LogDirectory '{0}'; $tasks",
                Path.Combine(logFolder, "run3")));

            Assert.Equal(new[] { "Overall", "Flash" }, tasks.Select(x => x.Properties["Task"].Value.ToString()));
            Assert.Equal("Running", tasks[1].Properties["State"].Value.ToString());
            Assert.Equal(40, (int)tasks[1].Properties["Percentage"].Value);
            Assert.Empty(none);
        }
    }
}
