using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Xunit;

namespace IBMgmt.Tests.Mod
{
    // The tests of the BMC, the cache files and the process file: one at a time, with the BMC stand-in running, apart
    // from the other tests (see the logger below).
    [CollectionDefinition("Bmc", DisableParallelization = true)]
    public class BmcCollection : ICollectionFixture<BmcFixture>
    {
    }

    // Starts the BMC stand-in (stubs/Bmc, built with the tests) on 127.0.0.1, ports 443 and 5989 as the module fixes
    // them, and stops it after the collection. Another test run on this machine may hold the ports for a while.
    public sealed class BmcFixture : IDisposable
    {
        public const string Address = "127.0.0.1";
        public const string User = "USERID";
        public const string Password = "PASSW0RD";
        /// <summary>
        /// Both ports must be free before the start and must answer after it.
        /// </summary>
        private static readonly int[] Ports = { 443, 5989 };
        private readonly Process _process;
        /// <summary>
        /// This collects stdout and stderr together so a failed start can show them.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();

        public BmcFixture()
        {
            // The module logs through the WAC logger; the CAU plug-in tests in this process leave the plug-in's own
            // (CauPlugin.CreateUpdater sets it): the module's comes back for these tests.
            if (!(LoggerWacPlugin.GetSingleton().Logger is WacGatewayLogger))
            {
                LoggerWacPlugin.GetSingleton().setLogger(new LoggerWacPlugin().Logger);
            }

            // <repo>/tests/IBMgmt.Tests/bin/<configuration>/<framework>/ -> <repo>/stubs/Bmc/bin/<configuration>/<framework>/
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var root = output;
            // Walks up from the test output folder to the one holding IBMgmt.sln. If none is
            // found, the path below is relative and the existence check fails with the build hint.
            while (root != null && !File.Exists(Path.Combine(root.FullName, "IBMgmt.sln")))
            {
                root = root.Parent;
            }
            string dll = Path.Combine(root?.FullName ?? "", "stubs", "Bmc", "bin", output.Parent.Name, output.Name, "Bmc.dll");
            if (!File.Exists(dll))
            {
                throw new FileNotFoundException("The BMC stand-in is not built (dotnet build IBMgmt.sln): " + dll);
            }

            // Waits up to 90 s, polling every 500 ms, for another holder to release the ports.
            var free = DateTime.UtcNow.AddSeconds(90);
            while (Ports.Any(_answers))
            {
                if (DateTime.UtcNow > free)
                {
                    throw new InvalidOperationException(string.Format("The BMC stand-in cannot start: {0} port {1} is in use by another program (another test run?)",
                        Address, string.Join(" or ", Ports.Where(_answers))));
                }
                Thread.Sleep(500);
            }

            var listening = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _process = new Process { StartInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                ArgumentList = { dll },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            }, EnableRaisingEvents = true };
            DataReceivedEventHandler keep = (sender, e) =>
            {
                // Output and error lines arrive on separate threads.
                lock (_output)
                {
                    _output.AppendLine(e.Data);
                }
                if (e.Data != null && e.Data.StartsWith("BMC stand-in:"))
                {
                    listening.TrySetResult(true);
                }
            };
            _process.OutputDataReceived += keep;
            _process.ErrorDataReceived += keep;
            // If the process exits before that line, the wait ends at once with false instead of
            // running the full 60 s.
            _process.Exited += (sender, e) => listening.TrySetResult(false);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // The start fails on no ready line within 60 s, on an early exit, or when a port still
            // does not answer.
            if (!listening.Task.Wait(TimeSpan.FromSeconds(60)) || !listening.Task.Result || !Ports.All(_answers))
            {
                // A constructor that throws leaves no fixture for xUnit to dispose, so the process
                // is stopped here first.
                Dispose();
                throw new InvalidOperationException("The BMC stand-in did not start:\n" + _output);
            }
        }

        /// <summary>
        /// A port answers when a TCP connect completes within 2 s. A refused connect faults the
        /// task, and Wait throws AggregateException.
        /// </summary>
        private static bool _answers(int port)
        {
            using (var client = new TcpClient())
            {
                try
                {
                    return client.ConnectAsync(Address, port).Wait(2000);
                }
                catch (AggregateException)
                {
                    return false;
                }
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                // Kills the whole process tree.
                _process.Kill(true);
            }
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
