/*
 * Imports the module assembly by its file path into a new default runspace and checks that exactly
 * the seven expected cmdlets are exported under the module's name.
 */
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
                // The import and the test script run as one script, so the cmdlets resolve in the
                // same runspace that loaded the assembly.
                ps.AddScript(string.Format("Import-Module '{0}'; {1}", ModulePath, script));
                var output = ps.Invoke().ToArray();
                // A failed import or any other non-terminating error fails the test, with every
                // error record joined into the message.
                Assert.False(ps.HadErrors, string.Join("\n", ps.Streams.Error.Select(e => e.ToString())));
                return output;
            }
        }

        [Fact]
        public void ModuleImportedByPathResolvesItsCmdlets()
        {
            var names = _run("Get-Command -Module Evritra.Server.Honolulu.IBMgmt.Mod | Select-Object -ExpandProperty Name")
                .Select(x => x.ToString()).OrderBy(x => x).ToArray();

            // The expected names are already in sorted order, so one added, renamed or missing
            // cmdlet makes the arrays differ.
            Assert.Equal(new[] { "Compare-SystemUpdate", "Get-BmuUpdateStatus", "Get-ServerData", "Get-SystemUUID", "Install-SystemUpdate", "Set-CpuCore", "Test-UefiPowerOnPassword" }, names);
        }
    }
}
