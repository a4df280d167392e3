using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Utility;
using Xunit;

namespace IBMgmt.Tests.Common
{
    // PowerShellRemote and what runs through it, against a node reached by loopback remoting (Node.cs): WinRM is the one
    // Windows step. The node's ProgramData is process-wide: collection AppData.
    [Collection(AppDataCollection.Name)]
    public sealed class RemoteTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own node, and Dispose releases it.
        /// </summary>
        private readonly Node _node = new Node();
        private readonly string _dir = Packages.NewDir();
        private string _installedModules;   // the app's modules, given back when a test replaced them

        public void Dispose()
        {
            // This applies only when a test swapped the modules catalogue. The file is put back
            // before load() so that later tests in the collection see the app's own modules.
            if (_installedModules != null)
            {
                File.Copy(_installedModules, InBandModules.GetSingleton().LocalFilePath, true);
                InBandModules.GetSingleton().load();
            }
            _node.Dispose();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void L4_RunsCommandsInTheServersSessionAndCopiesFilesToAndFromIt()
        {
            string remote = Path.Combine(_dir, "remote"), file = Path.Combine(_dir, "a.txt"), exe = Path.Combine(_dir, "tool.exe");
            File.WriteAllText(file, "text");
            File.WriteAllText(exe, "program");
            using var ps = Node.Connect("node1");

            // the session keeps its state; its host output is the Output
            ps.exec("$answer = 6 * 7");
            // "100" is passed as $args[0], and 42 + 100 gives 142. Out-Default sends it to the
            // host, which is why it shows in Output.
            ps.exec("$answer + $args[0] | Out-Default", false, 1, null, "100");
            Assert.Equal("142", ps.Output.Trim());
            // With the default arguments the PowerShellException itself is thrown, carrying the
            // command line.
            var e = Assert.Throws<PowerShellException>(() => ps.exec("Get-Item '/no/such/path'"));
            Assert.Equal("Get-Item '/no/such/path'", e.CmdLine);
            // FIRST_THROW gives a plain Exception instead. Assert.Throws matches the exact type.
            Assert.Throws<Exception>(() => ps.exec("Get-Item '/no/such/path'", false, PowerShellRemote.ThrowErrors.FIRST_THROW));

            // a lost session is opened again, and the caller's reconnect callback run, before the command is retried
            int reconnected = 0;
            ps.SetAutoReconnect(() => reconnected++);
            // The session is removed from the local side, so the next command finds it gone.
            ps.PSFrom.exec($"Remove-PSSession -Name {ps.SessionName}");
            // The reopened session has none of the old variables, so the command sets $answer
            // itself.
            Assert.Equal("42", ps.exec("$answer = 42; $answer").Single().ToString());
            // The callback runs exactly once for the one reconnect.
            Assert.Equal(1, reconnected);

            // files: created folders, an executable through an archive (renamed), one of the same size left, and back
            ps.CopyFileToRemote(file, Path.Combine(remote, "b.txt"));
            ps.CopyFileToRemote(exe, Path.Combine(remote, "sub", "renamed.exe"), 1, true);
            File.WriteAllText(file, "TEXT");
            // "TEXT" is 4 bytes like "text", so the remote copy of the same size stays, as the
            // next assert shows.
            ps.CopyFileToRemote(file, Path.Combine(remote, "b.txt"));
            ps.CopyFileFromRemote(Path.Combine(_dir, "back", "c.exe"), Path.Combine(remote, "sub", "renamed.exe"));
            Assert.Equal(("text", "program"), (File.ReadAllText(Path.Combine(remote, "b.txt")), File.ReadAllText(Path.Combine(_dir, "back", "c.exe"))));
            // Only the renamed executable is left; the archive used for the transfer does not
            // remain.
            Assert.Equal(new[] { "renamed.exe" }, Directory.GetFiles(Path.Combine(remote, "sub")).Select(Path.GetFileName));

            // an archive asked to be overwritten is replaced
            string zip = Path.Combine(_dir, "a.zip");
            ps.PSFrom.CompressArchive(zip, true, exe);
            // The second call with overwrite set replaces the archive, so only a.txt is left in
            // it.
            ps.PSFrom.CompressArchive(zip, true, file);
            using (var archive = ZipFile.OpenRead(zip))
            {
                Assert.Equal(new[] { "a.txt" }, archive.Entries.Select(x => x.Name));
            }
        }

        // BitLocker on the node's system volume: protected, suspended by Suspend-BitLocker, resumed by Resume-BitLocker
        private const string BitLocker = Node.Windows + @"
$global:Protection = 'On'
function Get-WindowsFeature { param($Name) [pscustomobject]@{ Name = 'BitLocker'; Installed = $true } }
function Get-BitLockerVolume { param($MountPoint) [pscustomobject]@{ VolumeType = 'OperatingSystem'; MountPoint = 'C:'; VolumeStatus = 'FullyEncrypted'; ProtectionStatus = $global:Protection } }
function Suspend-BitLocker { param([Parameter(ValueFromPipeline)] $Volume, $RebootCount) $global:Protection = 'Off'; Get-BitLockerVolume }
function Resume-BitLocker { param([Parameter(ValueFromPipeline)] $Volume) $global:Protection = 'On'; Get-BitLockerVolume }
";

        [Fact]
        public void L5_HostOperationsOnTheServer()
        {
            using var local = new PowerShellLocal();
            Assert.True(PowerShellHelper.ping(local, "127.0.0.1"));
            Assert.False(PowerShellHelper.isComputerPoweredOff("127.0.0.1", local));
            // a server in no cluster: its nodes are not up, at once
            var check = System.Threading.Tasks.Task.Run(() => PowerShellHelper.ClusterNode.IsClusterNodesSt(local, new[] { PowerShellHelper.ClusterNode.State_Up }));
            // The 30-second bound turns a hang into a failure, and the result must be false.
            Assert.True(check.Wait(TimeSpan.FromSeconds(30)) && !check.Result);

            // The stubs start with protection on, so a suspend is needed until Suspend-BitLocker
            // turns it off.
            using var ps = Node.Connect("node1", BitLocker);
            Assert.True(PowerShellHelper.IsInstallBitLocker(ps) && PowerShellHelper.IsSuspendBitLockerNeeded(ps));
            Assert.True(PowerShellHelper.SuspendBitlocker(ps));
            Assert.False(PowerShellHelper.IsSuspendBitLockerNeeded(ps));
            Assert.True(PowerShellHelper.ResumeBitLocker(ps));
            Assert.Null(PowerShellHelper.getVM(ps, true));

            // the packages of the fix ids (and their prerequisites) from the local repository into the server's
            string repository = Path.Combine(_dir, "repository"), remote = Path.Combine(_node.AppData, "repository");
            Directory.CreateDirectory(repository);
            Directory.CreateDirectory(remote);
            Packages.Xml(repository, "lnvgy_fw_xcc_tei3a1a-2.10_anyos_noarch", "7X05", "2.10", preReq: new[] { "lnvgy_fw_uefi_tee1a2b-1.40_anyos_noarch" });
            Packages.Xml(repository, "lnvgy_fw_uefi_tee1a2b-1.40_anyos_noarch", "7X05", "1.40", "UEFI");
            Packages.Xml(repository, "lnvgy_fw_lxpm_pdl1a2b-3.0_anyos_noarch", "7X05", "3.0", "LXPM");
            // Only the XCC fix is asked for. It pulls in its UEFI prerequisite; LXPM is neither
            // asked for nor required, so it stays behind.
            var copied = PowerShellHelper.CopySystemUpdatesToRemote(ps, new[] { "lnvgy_fw_xcc_tei3a1a-2.10_anyos_noarch" }, remote, repository);

            Assert.Equal(new[] { "lnvgy_fw_uefi_tee1a2b-1.40_anyos_noarch", "lnvgy_fw_xcc_tei3a1a-2.10_anyos_noarch" }, copied.Select(x => x.FixId).OrderBy(x => x));
            // The count is 2 packages times their metadata and payload files, which makes 4.
            Assert.Equal(4, Directory.GetFiles(remote).Length);
        }

        [Fact]
        public void L15_DeploysOneCliAndTheModulesToTheServer()
        {
            string oneCli = Path.Combine(_dir, "onecli.zip"), modules = Path.Combine(_dir, "InBandModules.zip");
            using (var zip = ZipFile.Open(oneCli, ZipArchiveMode.Create))
            {
                zip.CreateEntry(OneCliUtil.OneCliExe).Open().Write(new byte[] { 1, 2, 3 });
            }
            // the modules catalogue of the app: a module of a newer file version than the server's
            using (var zip = ZipFile.Open(modules, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(typeof(Newtonsoft.Json.Linq.JObject).Assembly.Location, InBandModules.IBMgmtMod);
            }
            // The installed catalogue is saved first so Dispose can give it back after the
            // overwrite below.
            _installedModules = Path.Combine(_dir, "installed.zip");
            File.Copy(InBandModules.GetSingleton().LocalFilePath, _installedModules);
            File.Copy(modules, InBandModules.GetSingleton().LocalFilePath, true);
            // load() makes the singleton read the replaced file.
            InBandModules.GetSingleton().load();
            // With no OneCLI on the node, the first copy has to install it.
            File.Delete(_node.OneCliPath);
            using var ps = Node.Connect("node1");

            // copied and extracted where OneCliUtil finds it, then left as it is the same
            Assert.Equal(_node.OneCliPath, OneCliUtil.CopyOneCliToRemote(ps, oneCli));
            Assert.True(OneCliUtil.TestOneCliExist(ps));
            var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(_node.OneCliPath, old);
            OneCliUtil.CopyOneCliToRemote(ps, oneCli);
            // An unchanged old write time shows the second copy rewrote nothing.
            Assert.Equal(old, File.GetLastWriteTimeUtc(_node.OneCliPath));
            // Only the executable is in the folder; the copied zip is not left behind.
            Assert.Equal(new[] { OneCliUtil.OneCliExe }, Directory.GetFiles(Path.GetDirectoryName(_node.OneCliPath)).Select(Path.GetFileName));
            // a OneCLI zip on the server, extracted over another OneCLI
            File.WriteAllBytes(_node.OneCliPath, new byte[] { 9 });
            ps.CopyFileToRemote(oneCli, Path.Combine(_node.AppData, "cau", "onecli.zip"));
            OneCliUtil.ExtractOneCliArchive(ps, Path.Combine(_node.AppData, "cau", "onecli.zip"));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(_node.OneCliPath));

            // the modules replace an older module, then are left as they are
            InBandModules.CopyIBMgmtFilesToRemote(ps, modules);
            Assert.Equal(File.ReadAllBytes(typeof(Newtonsoft.Json.Linq.JObject).Assembly.Location), File.ReadAllBytes(_node.ModulePath));
            File.SetLastWriteTimeUtc(_node.ModulePath, old);
            InBandModules.CopyIBMgmtFilesToRemote(ps, modules);
            // Here too an unchanged write time shows the second deploy left the module alone.
            Assert.Equal(old, File.GetLastWriteTimeUtc(_node.ModulePath));
            Assert.Equal(new[] { InBandModules.IBMgmtMod }, Directory.GetFiles(Path.GetDirectoryName(_node.ModulePath)).Select(Path.GetFileName));
        }
    }
}
