using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Management.Automation;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.IBMgmt.Mod;
using Xunit;

namespace IBMgmt.Tests.Common
{
    /// <summary>
    /// A server reached by PowerShell remoting that is this machine (WinRM is Windows-only). In the local PowerShell a
    /// PowerShellRemote runs from, the remoting commands it uses (New-PSSessionOption, New-PSSession, Remove-PSSession,
    /// Invoke-Command, Copy-Item -ToSession/-FromSession) are functions that open a runspace per session, the node's,
    /// and run the commands there; its output goes to the same host. The node's $env:ProgramData is a folder of its own
    /// (set process-wide: the tests that use a node are in the collection AppData), holding its app data folder with the
    /// module and the OneCLI stand-in; its Windows commands are small functions (Windows below, more given per test).
    /// Expand-Archive and Compress-Archive (module Microsoft.PowerShell.Archive, not in the PowerShell SDK) are too, and
    /// Restart-Computer and Stop-Computer only count the calls ($Restarts), on either side.
    /// </summary>
    internal sealed class Node : IDisposable
    {
        /// <summary>
        /// Defined on both sides: locally through Remoting, and on the node through NodeWindows.
        /// $Restarts counts per runspace.
        /// </summary>
        private const string Always = @"
function global:Restart-Computer { [CmdletBinding(SupportsShouldProcess)] param([switch]$Force) $global:Restarts++ }
function global:Stop-Computer { [CmdletBinding(SupportsShouldProcess)] param([switch]$Force) $global:Restarts++ }
function global:Expand-Archive { param([string]$Path, [string]$DestinationPath, [switch]$Force)
    [IO.Compression.ZipFile]::ExtractToDirectory($Path, $DestinationPath, [bool]$Force) }
function global:Compress-Archive { [CmdletBinding(DefaultParameterSetName = 'Path')]
    param([string[]]$Path, [string]$DestinationPath, [Parameter(ParameterSetName = 'Force')][switch]$Force, [Parameter(ParameterSetName = 'Update')][switch]$Update)
    if ($Force) { Remove-Item -LiteralPath $DestinationPath -ErrorAction Ignore }
    $zip = [IO.Compression.ZipFile]::Open($DestinationPath, 'Update')
    try { foreach ($item in Get-Item -Path $Path) { $null = [IO.Compression.ZipFileExtensions]::CreateEntryFromFile($zip, $item.FullName, $item.Name) } }
    finally { $zip.Dispose() } }
";

        /// <summary>
        /// A session is a runspace sharing the local $Host, set up with $NodeWindows.
        /// Invoke-Command passes arguments by position and raises the node's errors again locally.
        /// Copy-Item ignores the sessions, since the node's files are on this machine.
        /// </summary>
        private const string Remoting = Always + @"
function global:New-PSSessionOption { param($Culture, $UICulture) [pscustomobject]@{ Culture = $Culture; UICulture = $UICulture } }
function global:New-PSSession { param([string]$Name, [string]$ComputerName, $Credential, $SessionOption)
    $session = [pscustomobject]@{ Name = $Name; ComputerName = $ComputerName; State = 'Opened'; Availability = 'Available'; Runspace = [runspacefactory]::CreateRunspace($Host) }
    $session.Runspace.Open()
    $global:NodeSessions = @($global:NodeSessions | Where-Object { $_ }) + $session
    Invoke-Command -Session $session -ScriptBlock ([scriptblock]::Create($NodeWindows))
    $session }
function global:Remove-PSSession { [CmdletBinding(SupportsShouldProcess)] param([string]$Name, $Session)
    foreach ($s in @($global:NodeSessions | Where-Object { $_ -and ($_.Name -eq $Name -or $_ -eq $Session) })) { $s.Runspace.Dispose(); $s.State = 'Closed' } }
function global:Invoke-Command { param($Session, [scriptblock]$ScriptBlock, [object[]]$ArgumentList)
    $ps = [powershell]::Create()
    $ps.Runspace = $Session.Runspace
    try {
        $null = $ps.AddScript($ScriptBlock.ToString())
        foreach ($a in $ArgumentList) { $null = $ps.AddArgument($a) }
        $ps.Invoke()
        foreach ($e in $ps.Streams.Error) { Write-Error -ErrorRecord $e }
    } finally { $ps.Dispose() } }
function global:Copy-Item { [CmdletBinding(SupportsShouldProcess)] param([string]$Path, [string]$Destination, $ToSession, $FromSession, [switch]$Force)
    Microsoft.PowerShell.Management\Copy-Item -Path $Path -Destination $Destination -Force:$Force }
";

        /// <summary>The Windows commands the plug-in runs on a node, as a Windows Server without BitLocker answers them</summary>
        public const string Windows = @"
function Get-ComputerInfo { [pscustomobject]@{ OsName = 'Microsoft Windows Server 2022 Datacenter' } }
function Get-WindowsFeature { param($Name) }
function Get-PhysicalDisk { [pscustomobject]@{ FriendlyName = 'disk0'; HealthStatus = 'Healthy' } }
function Get-CimInstance { param($ClassName, $Namespace)
    [pscustomobject]@{ Vendor = 'Evritra'; Name = 'ThinkSystem SR650 -[7X05CTO1WW]-'; PSComputerName = 'node1' } }
";

        /// <summary>
        /// A fresh folder for each Node, serving as the node's ProgramData.
        /// </summary>
        private readonly string _programData = Directory.CreateTempSubdirectory("node").FullName;

        /// <summary>The node's app data folder (AppConfig.GetAppDataPath on it)</summary>
        public string AppData => Path.Combine(_programData, AppConfig.AppDataRelativePath);

        /// <summary>The module and the OneCLI stand-in on the node, where AppConfig, InBandModules and OneCliUtil place them</summary>
        public string ModulePath => Path.Combine(AppData, "ibmgmt", InBandModules.IBMgmtMod);
        public string OneCliPath => Path.Combine(AppData, "onecli", Evritra.Server.Honolulu.Common.Utility.OneCliUtil.OneCliExe);

        public Node()
        {
            // Process-wide: while the Node lives, app data of every test in the process points
            // here.
            Environment.SetEnvironmentVariable("ProgramData", _programData);
            Directory.CreateDirectory(Path.GetDirectoryName(ModulePath));
            // The module under test, placed where the node would have it installed.
            File.Copy(typeof(PSModule).Assembly.Location, ModulePath);
            Directory.CreateDirectory(Path.GetDirectoryName(OneCliPath));
            File.CreateSymbolicLink(OneCliPath, Path.Combine(AppContext.BaseDirectory, "OneCli"));
        }

        /// <summary>A session to the node as PowerShellRemote opens it, the node having the given Windows commands</summary>
        public static PowerShellRemote Connect(string host, string windows = Windows)
        {
            var local = new PowerShellLocal();
            // The remoting functions must exist before PowerShellRemote opens its session.
            local.exec(Remoting);
            // New-PSSession reads this variable to set up each node runspace.
            local.getRunspace().SessionStateProxy.SetVariable("NodeWindows", Always + windows);
            return new PowerShellRemote(host, (PSCredential)null, local);
        }

        /// <summary>The tasks of an install on the node as IbSystemUpdate reads them back by the task id, once all are finished</summary>
        public static PsmUpdateTask[] FinishedTasks(ServerUpdateState state, Evritra.Server.Honolulu.Common.Job job, string taskId)
        {
            // Polls every 200 ms for up to 30 s. An empty task list counts as not finished.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            PsmUpdateTask[] tasks;
            while (!((tasks = state.GetBmuUpdateStatus(job, taskId)).Length > 0 && tasks.All(x => x.IsFinished())))
            {
                Assert.True(DateTime.UtcNow < deadline, "no finished task list of " + taskId);
                Thread.Sleep(200);
            }
            return tasks;
        }

        public void Dispose()
        {
            // Cleared before the folder goes, so nothing resolves app data into a deleted folder.
            Environment.SetEnvironmentVariable("ProgramData", null);
            Directory.Delete(_programData, true);
        }
    }
}
