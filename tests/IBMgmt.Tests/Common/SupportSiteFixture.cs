/*
 * Runs the local HTTPS support site as a child dotnet process that serves whatever the tests write
 * into Folder. The constructor checks that /etc/hosts maps both host names to Address, calls
 * Start, and then makes one HTTPS request to prove that the certificate is trusted. Start launches
 * the built SupportSite.dll and waits for its ready line. Stop kills the process, and tests may
 * call Stop and Start again. _process holds the current child, and _output collects its console
 * lines for error messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace IBMgmt.Tests.Common
{
    /// <summary>
    /// The support-site stand-in (stubs/SupportSite, built with the tests) on a folder the tests write packages into,
    /// reached as the program reaches the vendor's site: by its host names, through this machine's hosts file and the
    /// certificate it trusts (stubs/SupportSite/setup.sh, run by .ci/run). Fails at once, saying so, without that setup.
    /// </summary>
    public class SupportSiteFixture : IDisposable
    {
        /// <summary>
        /// The site listens here because it is passed as --address, and the hosts entries checked
        /// in the constructor must point the names at this address.
        /// </summary>
        public const string Address = "127.0.0.2";

        /// <summary>
        /// Made once per fixture instance, so once per test class under IClassFixture; Dispose
        /// deletes it with everything written into it.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("supportsite").FullName;

        private Process _process;
        /// <summary>
        /// Both stdout and stderr lines land here from the process's event threads, so every access
        /// takes the lock.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();

        public SupportSiteFixture()
        {
            // A missing hosts file counts as empty text, which then fails the check below with the
            // setup message.
            string hosts = File.Exists("/etc/hosts") ? File.ReadAllText("/etc/hosts") : string.Empty;
            if (!new[] { "support.vendor.example", "download.vendor.example" }.All(name =>
                Regex.IsMatch(hosts, $@"^\s*{Regex.Escape(Address)}\s+(\S+\s+)*{Regex.Escape(name)}\s*$", RegexOptions.Multiline)))
            {
                throw new InvalidOperationException($"This machine is not set up for the support-site stand-in (no {Address} entries for its names in /etc/hosts): run `bash stubs/SupportSite/setup.sh` as root");
            }
            Start();
            try
            {
                // One GET by host name exercises both the hosts entry and TLS validation, and the
                // 10 s timeout bounds a hang.
                using (var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    client.GetStringAsync("https://support.vendor.example/").GetAwaiter().GetResult();
                }
            }
            catch (Exception e)
            {
                // A throwing constructor yields no object for xUnit to dispose, so the child is
                // killed here or it would keep running.
                Stop();
                // GetBaseException reports the innermost cause, such as the socket or certificate
                // error, rather than the HTTP wrapper.
                throw new InvalidOperationException($"The support-site stand-in does not answer as https://support.vendor.example (is its certificate trusted? run `bash stubs/SupportSite/setup.sh` as root): {e.GetBaseException().Message}");
            }
        }

        public void Start()
        {
            string dir = AppContext.BaseDirectory;
            string root = dir;
            // Walks up from the test binaries to the folder holding IBMgmt.sln; if none is found,
            // root ends as null and the path below falls back to ".".
            while (root != null && !File.Exists(Path.Combine(root, "IBMgmt.sln")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            // the tests' own configuration: .../bin/<Configuration>/<framework>/
            string configuration = new DirectoryInfo(dir).Parent.Name;
            // The site's build must match the tests' configuration, so Debug tests run
            // stubs/SupportSite/bin/Debug/net10.0/SupportSite.dll.
            string dll = Path.Combine(root ?? ".", "stubs", "SupportSite", "bin", configuration, "net10.0", "SupportSite.dll");
            if (!File.Exists(dll))
            {
                throw new FileNotFoundException("The support-site stand-in is not built: dotnet build stubs/SupportSite", dll);
            }

            // Set to true by the first ready line or to false if the process exits first;
            // TrySetResult keeps whichever comes first.
            var started = new TaskCompletionSource<bool>();
            // ArgumentList passes each item as one argument, so a Folder path with spaces stays
            // intact.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { dll, "--folder", Folder, "--address", Address })
            {
                info.ArgumentList.Add(arg);
            }
            // Without EnableRaisingEvents the Exited handler never fires, and a crashed site would
            // only be noticed after the 30 s wait.
            _process = new Process { StartInfo = info, EnableRaisingEvents = true };
            DataReceivedEventHandler collect = (sender, e) =>
            {
                // Null Data marks the end of a stream and carries no line.
                if (e.Data == null)
                {
                    return;
                }
                lock (_output)
                {
                    _output.AppendLine(e.Data);
                }
                if (e.Data.StartsWith("Support-site stand-in:"))
                {
                    started.TrySetResult(true);
                }
            };
            // Handlers are attached before Start so that no early line, including the ready line,
            // is missed.
            _process.OutputDataReceived += collect;
            _process.ErrorDataReceived += collect;
            _process.Exited += (sender, e) => started.TrySetResult(false);
            _process.Start();
            // DataReceived events fire only once the asynchronous reads are begun after Start.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Fails on a 30 s timeout or on an exit before the ready line; when Wait returns
            // false, Result is never read.
            if (!started.Task.Wait(TimeSpan.FromSeconds(30)) || !started.Task.Result)
            {
                // The child is killed before throwing, and everything it printed becomes the
                // exception text.
                Stop();
                lock (_output)
                {
                    throw new InvalidOperationException("The support-site stand-in did not start: " + _output);
                }
            }
        }

        public void Stop()
        {
            // Kill(true) also ends the process's own children, and WaitForExit returns only once
            // it is gone, before any following Start.
            if (_process != null && !_process.HasExited)
            {
                _process.Kill(true);
                _process.WaitForExit();
            }
            // Disposing and clearing even an already exited process makes Stop safe to call
            // repeatedly and lets Start assign a new one.
            _process?.Dispose();
            _process = null;
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(Folder, true);
        }
    }
}
