/*
 * Runs PowerShell scripts in-process on one private runspace whose host collects everything
 * written to the host UI into a text buffer. The constructor sets the thread cultures from
 * `_localeId`, sets the process-wide execution policy preference, and opens the runspace against
 * that capturing host. `exec` holds `_execLocker` for the whole call and, on each attempt, makes a
 * fresh `PowerShell` bound to the shared runspace, clears the buffer and runs the script. It then
 * either returns the results and keeps the captured text for `getOutput`, or turns the error
 * stream into an exception and retries. `Dispose` closes the runspace.
 */
using Evritra.Server.Honolulu.Common.Logging;
using Microsoft.PowerShell;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Text;
using System.Threading;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class PowerShellLocal : PowerShell
    {
        /// <summary>
        /// Host handed to the runspace. Its identity is fixed per instance and its cultures follow
        /// the calling thread. Nested prompts throw, so a script that tries to enter one fails
        /// instead of waiting for input.
        /// </summary>
        [Serializable]
        private class OutputPSHost : PSHost
        {
            /// <summary>
            /// Generated once per host object, so `InstanceId` returns the same value for the life
            /// of the runspace.
            /// </summary>
            private Guid _hostId = Guid.NewGuid();

            private OutputPSHostInterface _ui = new OutputPSHostInterface();

            public override Guid InstanceId 
            {
                get { return _hostId; }
            }

            public override string Name 
            {
                get { return "OutputPSHost"; }
            }

            public override Version Version 
            {
                get { return new Version(1, 0); }
            }

            public override PSHostUserInterface UI 
            {
                get { return _ui; }
            }

            public override CultureInfo CurrentCulture 
            {
                // Read on every call from whichever thread asks. The constructor only sets the
                // culture of the thread that built the object.
                get { return Thread.CurrentThread.CurrentCulture; }
            }

            public override CultureInfo CurrentUICulture 
            {
                get { return Thread.CurrentThread.CurrentUICulture; }
            }

            public override void EnterNestedPrompt()
            {
                throw new NotImplementedException();
            }

            public override void ExitNestedPrompt()
            {
                throw new NotImplementedException();
            }

            public override void NotifyBeginApplication()
            {
                // do nothing
            }

            public override void NotifyEndApplication()
            {
                // do nothing
            }

            public override void SetShouldExit(int exitCode)
            {
                // do nothing
            }
        }

        /// <summary>
        /// UI that records host output as plain text. Colors are dropped, and debug, error, verbose
        /// and warning lines get a prefix. Every prompt and read method throws, so a script that
        /// needs interactive input fails rather than blocking.
        /// </summary>
        [Serializable]
        private class OutputPSHostInterface : PSHostUserInterface
        {
            private StringBuilder _sb;

            public OutputPSHostInterface()
            {
                _sb = new StringBuilder();
            }

            public override void Write(
                ConsoleColor foregroundColor,
                ConsoleColor backgroundColor,
                string value)
            {
                _sb.Append(value);
            }

            public override void Write(string value)
            {
                _sb.Append(value);
            }

            public override void WriteDebugLine(string message)
            {
                // For example, `WriteDebugLine("x")` appends "DEBUG: x" plus a newline. The error,
                // verbose and warning writers follow the same pattern with their own prefix.
                _sb.AppendLine("DEBUG: " + message);
            }

            public override void WriteErrorLine(string value)
            {
                _sb.AppendLine("ERROR: " + value);
            }

            public override void WriteLine(string value)
            {
                _sb.AppendLine(value);
            }

            public override void WriteVerboseLine(string message)
            {
                _sb.AppendLine("VERBOSE: " + message);
            }

            public override void WriteWarningLine(string message)
            {
                _sb.AppendLine("WARNING: " + message);
            }

            /// <summary>
            /// Progress records are discarded and never reach `Output`.
            /// </summary>
            public override void WriteProgress(long sourceId, ProgressRecord record)
            {
                // do nothing
            }

            public string Output 
            {
                get { return _sb.ToString(); }
            }

            /// <summary>
            /// `exec` calls this before every run, so `Output` holds text from the latest command
            /// only.
            /// </summary>
            public void Clear()
            {
                _sb.Clear();
            }

            public override System.Collections.Generic.Dictionary<string, PSObject> Prompt(
                string caption,
                string message,
                Collection<FieldDescription> descriptions)
            {
                throw new NotImplementedException();
            }

            public override int PromptForChoice(
                string caption,
                string message,
                Collection<ChoiceDescription> choices,
                int defaultChoice)
            {
                throw new NotImplementedException();
            }

            public override PSCredential PromptForCredential(
                string caption,
                string message,
                string userName,
                string targetName,
                PSCredentialTypes allowedCredentialTypes,
                PSCredentialUIOptions options)
            {
                throw new NotImplementedException();
            }

            public override PSCredential PromptForCredential(
                string caption,
                string message,
                string userName,
                string targetName)
            {
                throw new NotImplementedException();
            }

            public override PSHostRawUserInterface RawUI 
            {
                // Scripts that reach for the raw UI, such as cursor or window size, get null.
                get { return null; }
            }

            public override string ReadLine()
            {
                throw new NotImplementedException();
            }

            public override SecureString ReadLineAsSecureString()
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Shared by every `exec` call. Because the runspace outlives each `PowerShell` object,
        /// variables set by one script are still visible to the next.
        /// </summary>
        private OutputPSHost _psHost;
        private Runspace _psRunSpace;
        private string _output;

        /// <summary>
        /// 尽量使用PowerShellLocal，不然会要求被打包的模块有一个特定名字的Host，否则ps里一些异常会不显示
        /// 从打包过的插件中调用local的powershell需要该类型
        /// </summary>
        public PowerShellLocal(ILogger _logger = null) : base(_logger ?? LoggerWacPlugin.GetSingleton().Logger)
        {
            // Always logs through the singleton logger, even when a logger was passed in.
            LoggerWacPlugin.GetSingleton().Logger.Debug(string.Format("Initializing {0}", nameof(PowerShellLocal)));

            // Changes the culture of the calling thread for everything it does afterwards, not
            // just for this object.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(_localeId);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(_localeId);

            InitialSessionState sessionState = InitialSessionState.CreateDefault();
            // the process scope of the execution policy, as Set-ExecutionPolicy -Scope Process keeps it (policies exist on Windows only)
            Environment.SetEnvironmentVariable("PSExecutionPolicyPreference", ExecutionPolicy.RemoteSigned.ToString());

            _psHost = new OutputPSHost();
            // The runspace is opened here, so `exec` can bind to it straight away without a
            // separate open step.
            _psRunSpace = RunspaceFactory.CreateRunspace(_psHost, sessionState);
            _psRunSpace.Open();

            _sessionState = PSSessionState.Opened;
        }

        public override string Host
        {
            get
            {
                // Does a DNS lookup on every read. If the machine name cannot be resolved, the
                // lookup throws.
                return System.Net.Dns.GetHostEntry(Environment.MachineName).HostName;
            }
        }

        public override string Username
        {
            get { return Environment.UserName; }
        }

        public override Runspace getRunspace()
        {
            return _psRunSpace;
        }

        /// <summary>
        /// A failing `Close` is swallowed so that the runspace is still disposed and the base
        /// `Dispose` still runs.
        /// </summary>
        public override void Dispose()
        {
            if (_psRunSpace != null)
            {
                try
                {
                    _psRunSpace.Close();
                }
                catch (Exception) { }

                _psRunSpace.Dispose();
                _psRunSpace = null;
            }
            _sessionState = PSSessionState.Disconnected; // default state not Closed
            base.Dispose();
        }

        public override Collection<PSObject> exec(
            string cmdline,
            bool bIgnoreErrors = false,
            int nrAttempts = 1,
            PSExecDelegate cbOnException = null,
            string argsForRemoteOnly = null)
        {
            // Serialises callers on this object so that two scripts never run on the shared
            // runspace at the same time or clear each other's captured output.
            lock (_execLocker)
            {
                // The loop ends only by returning or by throwing.
                while (true)
                {
                    // A new `PowerShell` object on every attempt, disposed at the end of the
                    // attempt. The runspace it borrows stays open.
                    using (System.Management.Automation.PowerShell ps = System.Management.Automation.PowerShell.Create())
                    {
                        ps.Runspace = _psRunSpace;
                        try
                        {
                            ((OutputPSHostInterface)_psHost.UI).Clear();

                            ps.Commands.AddScript(cmdline);
                            Collection<PSObject> pResults = ps.Invoke();

                            if (ps.HadErrors && ps.Streams.Error != null && ps.Streams.Error.Count > 0)
                            {
                                if (bIgnoreErrors)
                                {
                                    // Returns null rather than an empty collection, and leaves
                                    // `_output` holding the previous command's text.
                                    return null;
                                }
                                else
                                {
                                    StringBuilder sbError = new StringBuilder();
                                    foreach (ErrorRecord error in ps.Streams.Error)
                                    {
                                        sbError.AppendLine(error.ToString());
                                    }
                                    // This exception is caught by the catch below like any other.
                                    // It counts as a failed attempt, and once attempts run out it
                                    // surfaces as the inner exception of the generic exception
                                    // thrown there.
                                    throw new PowerShellException(cmdline, sbError.ToString());
                                }
                            }
                            else
                            {
                                // Captured host text is kept only after a run without errors.
                                _output = ((OutputPSHostInterface)_psHost.UI).Output;
                                return pResults;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Called once for each failed attempt. If the callback throws, that
                            // exception leaves `exec` at once and no further attempts are made.
                            if(cbOnException != null)
                            {
                                cbOnException(ex);
                            }

                            _logger.Warn("Catch exception in PowerShellLocal.exec: {0}\n{1}",
                                ex.Message,
                                ex.StackTrace);

                            // With `nrAttempts` = 3, the script runs up to three times. With 1,
                            // zero or a negative number it runs once and the first failure throws.
                            if (--nrAttempts <= 0)
                            {
                                throw new Exception("Catch exception in PowerShellLocal.exec", ex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null until a call to `exec` has succeeded.
        /// </summary>
        protected override string getOutput()
        {
            return _output;
        }
    }
}
