/*
 * Defines PowerShell cmdlets, nested in PSModule, for reading the system UUID over IPMI KCS,
 * running a data collection task, checking and installing firmware updates through OneCLI,
 * changing CPU core settings and testing the UEFI power-on password. Each cmdlet does its work in
 * ProcessRecord: it builds a helper from its bound parameters and writes the helper's result to
 * the pipeline, sometimes as a JSON string. Install-SystemUpdate can instead run as a background
 * job that is registered with the job repository and returned at once.
 */
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.IBMgmt.Mod.CIM;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Threading;

#region PowerShell Cmdlets and Functions

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    /// <summary>
    /// Besides its constructor, PSModule only groups the nested cmdlet classes.
    /// </summary>
    public class PSModule
    {
        public PSModule()
            : base()
        {
        }

        #region Cmdlets

        [System.Management.Automation.CmdletAttribute("Get", "SystemUUID")]
        public class GetSystemUUID : System.Management.Automation.Cmdlet
        {
            /// <summary>
            /// Any exception from the IPMI call is swallowed and a null result is replaced, so the
            /// cmdlet always writes a string, which is empty when the UUID cannot be read.
            /// </summary>
            protected override void ProcessRecord()
            {
                string systemUuid = string.Empty;
                try
                {
                    systemUuid = IpmiKcs.GetSingleton().GetSystemUuid();
                }
                catch (Exception) { }

                if (systemUuid == null)
                    systemUuid = string.Empty;
                this.WriteObject(systemUuid);
            }
        }

        [System.Management.Automation.CmdletAttribute("Get", "ServerData")]
        public class GetServerData : System.Management.Automation.Cmdlet
        {
            private int _interval = default(int);

            private DataCollectionType _dataType = default(DataCollectionType);

            private string _logLevel = default(string);

            private string _ibmgmtToolPath = default(string);

            [Parameter(Mandatory = true)]
            public int Interval
            {
                get { return this._interval; }
                set { this._interval = value; }
            }

            /// <summary>
            /// PowerShell checks ValidateSet before the setter runs, so ParseString only receives
            /// one of the listed names; the getter converts the stored enum back to its name.
            /// </summary>
            [Parameter(Mandatory = true), ValidateSet("RemoteControl", "AlertLog", "Inventory", "EventLog", "AuditLog", "Metrics", "ServiceData")]
            public string DataType
            {
                get
                {
                    return EnumHelper.GetName<DataCollectionType>(this._dataType);
                }
                set
                {
                    this._dataType = EnumHelper.ParseString<DataCollectionType>(value);
                }
            }

            /// <summary>
            /// Optional; when it is omitted the field stays null and is passed as null to the task.
            /// LogLevel behaves the same way.
            /// </summary>
            [Parameter(Mandatory=false), ValidateNotNullOrEmpty]
            public string IBMgmtToolPath
            {
                get { return this._ibmgmtToolPath; }
                set { this._ibmgmtToolPath = value; }
            }

            [Parameter(Mandatory=false), ValidateSet("Debug", "Info", "Warn", "Error", "Fatal")]
            public string LogLevel
            {
                get { return this._logLevel; }
                set { this._logLevel = value; }
            }

            /// <summary>
            /// The task result is written as JSON text produced by ToJSON().ToString(), not as a
            /// structured object.
            /// </summary>
            protected override void ProcessRecord()
            {
                PSDataCollectionTask collectionTask = new PSDataCollectionTask(this._dataType, this._interval, this._ibmgmtToolPath, this._logLevel);
                this.WriteObject(collectionTask.execute().ToJSON().ToString());
            }
        }

        #endregion

        #region CIM

        /// <summary>
        /// Exposed as Get-BmuUpdateStatus. It reads the state of an update task by building
        /// InstallFirmwareUpdate with the same task id and calling CheckTaskState. All three
        /// parameters can be given by position 0 to 2.
        /// </summary>
        [Cmdlet(VerbsCommon.Get, "BmuUpdateStatus")]
        public class TaskJobStatus : PSCmdlet
        {
            private string taskId;
            [Parameter(
                Position = 0,
                Mandatory = true)]
            [ValidateNotNullOrEmpty]
            public string TaskId
            {
                get => taskId;
                set => taskId = value;
            }
            private string oneCliPath;
            [Parameter(
                Position = 1,
                Mandatory = true)]
            [ValidateNotNullOrEmpty]
            public string OneCliPath
            {
                get => oneCliPath;
                set => oneCliPath = value;
            }

            private string logDirectory;
            [Parameter(
                Position = 2,
                Mandatory = true)]
            [ValidateNotNullOrEmpty]
            public string LogDirectory
            {
                get => logDirectory;
                set => logDirectory = value;
            }

            protected override void ProcessRecord()
            {
                var bmu = new InstallFirmwareUpdate(oneCliPath, logDirectory, taskId);
                List<TaskItem> taskItems = bmu.CheckTaskState();
                // WriteObject without the enumerate flag writes the wrapped list as one pipeline
                // object.
                this.WriteObject(PSObject.AsPSObject(taskItems));
            }
        }
        
        #endregion

        #region Update

        /// <summary>
        /// The parameters of the cmdlets that run OneCLI on an update repository
        /// </summary>
        public abstract class SystemUpdateCmdlet : Cmdlet.BaseCmdlet
        {
            [Parameter(Mandatory = true)]
            [ValidateNotNullOrEmpty]
            public string RepoPath { get; set; }

            [Parameter(Mandatory = true)]
            [ValidateNotNullOrEmpty]
            public string OneCliPath { get; set; }

            /// <summary>
            /// Overrides the base LogDirectory so that it becomes mandatory and non-empty for every
            /// update cmdlet.
            /// </summary>
            [Parameter(Mandatory = true)]
            [ValidateNotNullOrEmpty]
            public override string LogDirectory { get; set; }
        }

        [Cmdlet(VerbsLifecycle.Install, "SystemUpdate")]
        public class InstallSystemUpdate : SystemUpdateCmdlet
        {
            /// <summary>
            /// Mandatory, but AllowEmptyString lets array elements be empty strings; how an empty
            /// id is handled is decided by Install.
            /// </summary>
            [Parameter(Mandatory = true)]
            [AllowEmptyString]
            public string[] FixId { get; set; }

            [Parameter]
            public SwitchParameter Force { get; set; }

            [Parameter]
            public SwitchParameter AsJob { get; set; }

            [Parameter]
            public string JobName { get; set; }

            [Parameter]
            public int Simulate { get; set; }

            /// <summary>
            /// A bool rather than a switch, defaulting to true; the caller turns it off with
            /// -ClearDirectory $false.
            /// </summary>
            [Parameter]
            public bool ClearDirectory { get; set; } = true;

            protected override void ProcessRecord()
            {
                var update = new InstallFirmwareUpdate(OneCliPath, LogDirectory, JobName ?? new DirectoryInfo(LogDirectory).Name);
                // Wrapping the install in a delegate lets the same call run now with
                // CancellationToken.None or later inside the job with the job's token.
                Func<CancellationToken, List<TaskItem>> install = cancel => update.Install(FixId, RepoPath, Force, Simulate, ClearDirectory, cancel);
                if (!AsJob)
                {
                    // The true flag enumerates the list, so each TaskItem goes down the pipeline
                    // separately.
                    this.WriteObject(install(CancellationToken.None), true);
                    return;
                }

                // Adding the job to JobRepository makes it visible to Get-Job and related cmdlets.
                // The cmdlet writes the job and returns without waiting for the install.
                var job = new InstallFirmwareUpdateJob(MyInvocation.Line, JobName);
                JobRepository.Add(job);
                job.Start(update, install);
                this.WriteObject(job);
            }
        }

        [Cmdlet(VerbsData.Compare, "SystemUpdate")]
        public class CompareSystemUpdate : SystemUpdateCmdlet
        {
            protected override void ProcessRecord()
            {
                // Comparison needs no task id, so null is passed; the packages are written as a
                // JSON string.
                var packages = new InstallFirmwareUpdate(OneCliPath, LogDirectory, null).Compare(RepoPath);
                this.WriteObject(JsonConvert.SerializeObject(packages));
            }
        }

        #endregion

        #region Tune

        [Cmdlet(VerbsCommon.Set, "CpuCore")]
        public class SetCpuCore : System.Management.Automation.Cmdlet
        {

            private string _attributeName = default(string);
            private string _valueName = default(string);
            
            [Parameter(Mandatory = true)]
            [ValidateNotNullOrEmpty]
            public string AttributeName
            {
                get { return this._attributeName; }
                set { this._attributeName = value; }
            }

            [Parameter(Mandatory = true)]
            [ValidateNotNullOrEmpty]
            public string ValueName
            {
                get { return this._valueName; }
                set { this._valueName = value; }
            }

            /// <summary>
            /// Writes the message from setCpuCore: an empty string on success, otherwise the
            /// failure text.
            /// </summary>
            protected override void ProcessRecord()
            {
                var cpuCoreTune = new CpuCoreTune();
                var result = cpuCoreTune.setCpuCore(_attributeName, _valueName);
                this.WriteObject(result);
            }
        }

        [System.Management.Automation.CmdletAttribute("Test", "UefiPowerOnPassword")]
        public class TestUefiPowerOnPassword : System.Management.Automation.Cmdlet
        {
            protected override void ProcessRecord()
            {
                var uefiPassword = new UefiPowerOnPassword();
                // Writes whatever testUefiPowerOnPassword returns, unchanged.
                this.WriteObject(uefiPassword.testUefiPowerOnPassword());
            }
        }

        #endregion
    }
}

#endregion
