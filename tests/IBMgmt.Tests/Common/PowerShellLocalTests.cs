/*
 * Tests PowerShellLocal, which runs PowerShell in a runspace on the local machine. It covers
 * reading member values from command results, collecting host and warning text in Output, and its
 * file-system helpers. It also checks that an external executable with very large output still
 * returns, and how command errors are thrown, retried or ignored.
 */
using System;
using System.IO;
using System.Linq;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Utility;
using Xunit;

namespace IBMgmt.Tests.Common
{
    public class PowerShellLocalTests
    {
        [Fact]
        public void L3_RunsCommandsInALocalRunspace()
        {
            // The apostrophe in the sub folder name checks that the path helpers quote paths
            // themselves. The raw exec call below only works because the folder from NewDir holds
            // no quote.
            string dir = Packages.NewDir(), file = Path.Combine(dir, "a.txt"), sub = Path.Combine(dir, "it's new");
            // The file is 6 + 1 + 6 + 1 = 14 bytes, which is the Length asserted below.
            File.WriteAllText(file, "line 1\nline 2\n");
            using (var ps = new PowerShellLocal())
            {
                var items = ps.exec($"Get-ChildItem '{dir}' | Select-Object -Property Name, Length");
                Assert.Equal("a.txt", PowerShell.ReadMemberValueString(items.Single(), "Name"));
                Assert.Equal(14L, PowerShell.ReadMemberValueLong(items.Single(), "Length"));

                ps.exec("Write-Host 'to the host'; Write-Warning 'careful'");
                // Host writes and warnings both land in Output, the warning with a "WARNING: "
                // prefix and each ending in a newline.
                Assert.Equal($"to the host{Environment.NewLine}WARNING: careful{Environment.NewLine}", ps.Output);

                ps.CreateDirectory(sub);
                Assert.True(Directory.Exists(sub));
                Assert.True(ps.TestPath(sub) && ps.IsDirectory(sub) && ps.IsFile(file) && !ps.IsFile(sub));
                // GetContent joins the lines with Environment.NewLine, so the check compares only
                // the start and ignores how the last line ends.
                Assert.StartsWith($"line 1{Environment.NewLine}line 2", ps.GetContent(file));
                Assert.Equal(MiscUtil.md5file(file), ps.GetFileHashMD5(file));
                ps.MoveFile(file, Path.Combine(sub, "b.txt"));
                ps.RemoveDirectory(sub);
                Assert.False(ps.TestPath(sub));

                // the processes that hold a file, given in another letter case than the system reports it
                string host = Environment.ProcessPath.ToUpperInvariant();
                // The result is keyed by the path exactly as given, even though the path is
                // upper-cased. The test process holds its own executable open.
                Assert.Contains((long)Environment.ProcessId, ps.TestFileLocked(new[] { host })[host]);
            }
        }

        [Fact]
        public void L3_RunsAnExecutableThatWritesMoreThanAPipeHolds()
        {
            var ps = new PowerShellLocal();
            // "seq 100000" writes 588,895 bytes, far more than a pipe buffer, so RunExe has to
            // drain the output while waiting. Running it in a task turns a hang into a timeout
            // failure.
            var run = System.Threading.Tasks.Task.Run(() => ps.RunExe("sh", "-c \"seq 100000; exit 3\""));

            Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "RunExe did not return");
            // ps is disposed by hand only after the task has finished, because that task still
            // uses it.
            ps.Dispose();
            Assert.Equal(3, run.Result.Item1);
            Assert.Contains("99999" + Environment.NewLine + "100000", run.Result.Item2);
        }

        [Fact]
        public void L3_ReportsCommandErrors()
        {
            using (var ps = new PowerShellLocal())
            {
                int attempts = 0;
                // Allows two attempts with no error ignoring. The callback runs once per failed
                // attempt, and the final failure comes out as a plain Exception wrapping the
                // PowerShellException.
                var e = Assert.Throws<Exception>(() => ps.exec("Get-Item '/no/such/path'", false, 2, ex => attempts++));

                Assert.IsType<PowerShellException>(e.InnerException);
                Assert.Contains("/no/such/path", e.InnerException.Message);
                Assert.Equal(2, attempts);
                // With errors ignored, a failing command gives null instead of throwing.
                Assert.Null(ps.exec("Get-Item '/no/such/path'", true));
                // The runspace still works after the failures.
                Assert.Equal(2, ps.exec("1 + 1").Single().BaseObject);
            }
        }
    }
}
