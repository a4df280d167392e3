// Stand-in for the Windows Server Cluster-Aware Updating host (Invoke-CauRun driving a plug-in): loads the plug-in
// assembly, finds the class marked [ClusterUpdatingPlugin] that implements IClusterUpdatingPlugin, creates it with
// (cluster name, credential, plug-in arguments, cancellation token), then scans, stages and installs one node
// through the plug-in's IClusterNodeUpdater, printing every report the plug-in makes.
// Usage: CauHost <plug-in.dll> <cluster> <node> [Key=Value ...]; CAU_USER and CAU_PASSWORD give the credential.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Reflection;
using System.Threading;
using Microsoft.ClusterAwareUpdating;

namespace CauHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3 || args.Skip(3).Any(a => !a.Contains('=')))
            {
                Console.Error.WriteLine("usage: CauHost <plug-in.dll> <cluster> <node> [Key=Value ...]");
                return 2;
            }
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
            Type type = assembly.GetTypes().First(t => typeof(IClusterUpdatingPlugin).IsAssignableFrom(t)
                && t.GetCustomAttribute<ClusterUpdatingPluginAttribute>() != null);
            Hashtable arguments = new Hashtable(StringComparer.OrdinalIgnoreCase);
            foreach (string arg in args.Skip(3))
            {
                arguments[arg.Substring(0, arg.IndexOf('='))] = arg.Substring(arg.IndexOf('=') + 1);
            }
            string user = Environment.GetEnvironmentVariable("CAU_USER");
            PSCredential credential = string.IsNullOrEmpty(user) ? null
                : new PSCredential(user, new NetworkCredential(user, Environment.GetEnvironmentVariable("CAU_PASSWORD")).SecurePassword);

            using CancellationTokenSource cancel = new CancellationTokenSource();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; cancel.Cancel(); };
            IClusterUpdatingPlugin plugin = (IClusterUpdatingPlugin)Activator.CreateInstance(type, args[1], credential, arguments, cancel.Token);
            try
            {
                Console.WriteLine($"Plug-in {type.GetCustomAttribute<ClusterUpdatingPluginAttribute>().Name} ({type.FullName}), cluster {args[1]}");
                foreach (DictionaryEntry entry in arguments)
                {
                    Console.WriteLine($"  {entry.Key} = {entry.Value}");
                }
                Reports reports = new Reports();
                Console.WriteLine($"CreateUpdater {args[2]}");
                // Unlike Cluster-Aware Updating, which drains and pauses each node in turn before
                // its update and restarts it when an update needs it, this host updates only the
                // named node, drains nothing and only prints RebootRequired.
                using (IClusterNodeUpdater updater = plugin.CreateUpdater(args[2], Guid.NewGuid()))
                {
                    updater.ScanAsync(reports).GetAwaiter().GetResult();
                    if (reports.Applicable > 0)
                    {
                        updater.StageAsync(reports).GetAwaiter().GetResult();
                        updater.InstallAsync(reports).GetAwaiter().GetResult();
                    }
                }
                Console.WriteLine($"Done: {reports.Applicable} applicable updates on {args[2]}");
                return 0;
            }
            catch (ClusterUpdateException e)
            {
                Console.WriteLine($"ClusterUpdateException {e.ErrorId} ({e.ErrorCategory}): {e.Message}");
                return 1;
            }
            finally
            {
                plugin.Dispose();
            }
        }

        private sealed class Reports : IScanCallback, IStageCallback, IInstallCallback
        {
            public int Applicable { get; private set; }

            public void ReportApplicableUpdate(UpdateInfo update)
            {
                Applicable++;
                Console.WriteLine($"Applicable: {update}");
            }

            public void ReportStagingResult(UpdateStagingResult result)
            {
                Console.WriteLine($"Staged: {result}");
            }

            public void ReportInstallResult(UpdateInstallResult result)
            {
                Console.WriteLine($"Installed: {result}");
            }

            public void WriteVerbose(string message)
            {
                Console.WriteLine($"Verbose: {message}");
            }
        }
    }
}
