/*
 * Drives Windows hosts through PowerShell. Each helper builds a command string, runs it through
 * exec on a caller-supplied PowerShell object (local or remote), and reads back PSObject results
 * or the captured Output text. Host power helpers combine ping and remote-session attempts into
 * polling loops for stop, restart and multi-host restart; they create a PowerShellLocal only when
 * the caller gives none and dispose only what they created. Cluster and storage helpers poll node,
 * role, job, pool and virtual-disk states to drain and resume a failover cluster node, and
 * BitLocker helpers decide whether the OS volume must be suspended. The remaining helpers register
 * scheduled tasks, gather hardware and server data as JSON, and ship update packages and an
 * in-band module archive to remote hosts; most waits are sleep-and-poll loops bounded by seconds
 * elapsed on the local clock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Repository;
using Evritra.Server.Honolulu.Common.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.Server.Honolulu.Common
{
	/// <summary>
	/// Serves as a container for static host, cluster, BitLocker and deployment helpers; only the
	/// nested data classes hold per-instance state.
	/// </summary>
	[Serializable]
    public class PowerShellHelper
    {
        /// <summary>
        /// Name of the in-band module archive. It is looked up in the local app data directory, and
        /// the same name is used for the copy placed in the remote ibmgmt directory, which is
        /// expanded there and then deleted.
        /// </summary>
        private static readonly string IBMODULE_ZIP = "InBandModules.zip";
        /// <summary>
        /// Entry inside the module archive whose size and MD5 hash are compared with the remote
        /// copy; a match means the remote module is current and the copy is skipped.
        /// </summary>
        private static readonly string IBMODULE_COMMON_DLL = "Evritra.Server.Honolulu.Common.dll";

        #region Utilities

        /// <summary>
        /// Doubles each single quote so the value can sit inside a single-quoted PowerShell
        /// literal: a'b becomes a''b, which the commands below wrap as 'a''b'. Null is returned as
        /// null, and string.Format then renders it as an empty literal ''.
        /// </summary>
        private static string EscapeSingleQuoted(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Reports whether the host answers a single Test-Connection probe run with -Quiet, which
        /// yields True or False. At least one probe is always sent. With the default toSeconds of 0
        /// that is the only try; otherwise it retries every 5 seconds until a probe succeeds or
        /// toSeconds have passed. Example: toSeconds 12 probes at roughly 0, 5, 10 and 15 seconds
        /// before giving up.
        /// </summary>
        public static bool ping(PowerShell ps, string ip, int toSeconds = 0)
        {
            var tsBegin = DateTime.Now;

            while (true)
            {
                try
                {
                    var r = ps.exec("Test-Connection -ComputerName '" + EscapeSingleQuoted(ip) + "' -TimeToLive 30 -Count 1 -Quiet", true);
                    // The reply is compared as text, so any casing of True counts; a null or empty
                    // result falls through to the timeout check.
                    if (r != null && r.Count > 0 && "True".Equals(r[0].ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    // An exception from exec is logged at debug level and treated as a failed
                    // probe, so the loop keeps trying until the timeout.
                    LoggerWacPlugin.GetSingleton().Logger.Debug("Failed to ping {0}: {1}\n{2}\n", ip, e.Message, e.StackTrace);
                }

                if (DateTime.Now.Subtract(tsBegin).TotalSeconds >= toSeconds)
                {
                    break;
                }

                System.Threading.Thread.Sleep(5000);
            }

            return false;
        }

        /// <summary>
        /// Sends Stop-Computer through a short-lived remote session, then waits up to toSeconds (30
        /// minutes by default) for the host to stop answering ping. A connection or command failure
        /// returns false at once, without waiting. The local shell both opens the remote session
        /// and runs the pings; it is disposed on every exit path only when this method created it,
        /// so a caller-supplied psFrom stays usable.
        /// </summary>
        public static bool StopComputer(string host, string user, string pass, PowerShell psFrom = null, int toSeconds = 1800)
        {
            var psLocal = psFrom != null ? psFrom : new PowerShellLocal();

            PowerShellRemote ps = null;
            try
            {
                ps = new PowerShellRemote(host, user, pass, psLocal);
                ps.exec("Stop-Computer -Force -Confirm:$false");
            }
            catch (Exception)
            {
                if (psFrom == null)
                    psLocal.Dispose();
                return false;
            }
            finally
            {
                // The remote session is disposed here, before any waiting, on both the success and
                // failure paths; the wait that follows uses only the local shell.
                if (ps != null)
                {
                    ps.Dispose();
                }
            }

            if (!waitUntilComputerPoweredOff(host, psLocal, toSeconds))
            {
                if (psFrom == null)
                    psLocal.Dispose();
                return false;
            }

            if (psFrom == null)
                psLocal.Dispose();
            return true;
        }

        /// <summary>
        /// Restarts one host and waits for it to go down and then come back, in two phases that
        /// share one toSeconds budget (an hour by default). Power-off detection uses ping alone,
        /// while power-on needs ping plus a new remote session with the same credentials. Returns
        /// false if the command fails or either phase times out, and disposes the local shell only
        /// when it was created here.
        /// </summary>
        public static bool RestartComputer(string host, string user, string pass, PowerShell psFrom = null, int toSeconds = 3600)
        {
            var psLocal = psFrom != null ? psFrom : new PowerShellLocal();

            PowerShellRemote ps = null;
            try
            {
                ps = new PowerShellRemote(host, user, pass, psLocal);
                ps.exec("Restart-Computer -Force -Confirm:$false");
            }
            catch (Exception)
            {
                if (psFrom == null)
                    psLocal.Dispose();
                return false;
            }
            finally
            {
                if (ps != null)
                {
                    ps.Dispose();
                }
            }

            // Start of the power-off phase; its duration is charged against the shared budget
            // below.
            var tsBegin = DateTime.Now;
            if (!waitUntilComputerPoweredOff(host, psLocal, toSeconds))
            {
                if (psFrom == null)
                    psLocal.Dispose();
                return false;
            }

            // Remaining budget for the power-on phase. Example: 3600 seconds minus a 200-second
            // power-off phase leaves 3400. When the first phase used the whole budget, the value
            // resets to a fresh 3600 instead of staying at zero or below.
            toSeconds -= (int)DateTime.Now.Subtract(tsBegin).TotalSeconds;
            if (toSeconds <= 0)
                toSeconds = 3600;

            if (!waitUntilComputerPoweredOn(host, user, pass, psLocal, toSeconds))
            {
                if (psFrom == null)
                    psLocal.Dispose();
                return false;
            }

            if (psFrom == null)
                psLocal.Dispose();
            return true;
        }

        /// <summary>
        /// Restarts several hosts, each given as (host, user, password), and returns a map from
        /// host to outcome. An empty string means the host went down and came back; any other value
        /// is an error or timeout message. Hosts are restarted one after another and then watched
        /// together in one polling loop. With issueRestartCmd false nothing is sent, and the loop
        /// only waits for restarts started elsewhere. With saveRestoreVM, running VMs are saved
        /// before the restart and started again once the host is back. Duplicate host names make
        /// the dictionary Add calls throw.
        /// </summary>
        public static Dictionary<string, string> RestartComputers(
            Tuple<string, string, string>[] osHosts,
            bool issueRestartCmd = true,
            PowerShell psFrom = null,
            int toSeconds = 3600,
            bool saveRestoreVM = true
            )
        {
            if (osHosts.Length == 0)
            {
                throw new ArgumentException("osHosts cannot be empty.");
            }
            // Accepted timeouts are 0, allowed only when restart commands are sent and meaning no
            // waiting, or at least 600 seconds. Negative values pass these checks and, like 0,
            // take the no-wait path at the end.
            if (!issueRestartCmd && toSeconds == 0)
            {
                throw new ArgumentException("issueRestartCmd must be true, or toSeconds must be greater than zero.");
            }
            if (toSeconds > 0 && toSeconds < 600)
            {
                throw new ArgumentException("toSeconds must be greater than or equivelent to 600 when it is designated.");
            }

            var restartResult = new Dictionary<string, string>();

            var psLocal = psFrom != null ? psFrom : new PowerShellLocal();

            // Maps each host to its phase: false while waiting for the host to go down, true once
            // it has been seen down. Hosts leave this map as soon as they have an entry in
            // restartResult.
            var waitingList = new Dictionary<string, bool>();
            // Host to the names of the VMs this method saved there, so that only those VMs are
            // started again after the restart.
            var savedVmBeforeRestart = new Dictionary<string, string[]>();

            foreach (var osHost in osHosts)
            {
                if (issueRestartCmd)
                {
                    PowerShellRemote ps = null;
                    // A failure while saving VMs is only logged. The host is still restarted, and
                    // because it has no saved entry, no VMs are started for it afterwards.
                    if (saveRestoreVM)
                    {
                        try
                        {
                            ps = new PowerShellRemote(osHost.Item1, osHost.Item2, osHost.Item3, psLocal);
                            var runningVms = getVM(ps, true);
                            if (runningVms != null && runningVms.Length > 0)
                            {
                                savedVmBeforeRestart.Add(osHost.Item1, runningVms);
                                saveVM(ps, runningVms);
                                LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Saved running VM '{0}' on {1}.", string.Join(",", runningVms), osHost.Item1));
                            }
                        }
                        catch (Exception e)
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Failed to save running VM on {0}, {1}. {2}", osHost.Item1, e.Message, e.StackTrace));
                        }
                        finally
                        {
                            if (ps != null)
                            {
                                try
                                {
                                    ps.Dispose();
                                }
                                catch (Exception)
                                {
                                    
                                }

                            }
                        }
                    }

                    // Up to three attempts per host. retry is advanced only in the catch block, so
                    // success leaves through break. After the third failure the last error message
                    // becomes the host's result, and the host never enters waitingList, so the
                    // wait loop ignores it.
                    for (int retry = 0; retry < 3; )
                    {
                        try
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Restart server {0}.", osHost.Item1));

                            ps = new PowerShellRemote(osHost.Item1, osHost.Item2, osHost.Item3, psLocal);
                            ps.exec("Restart-Computer -Force -Confirm:$false");

                            // wait remote host to stop
                            Thread.Sleep(3000);

                            // The host is registered for waiting only after the restart command
                            // ran without throwing.
                            waitingList.Add(osHost.Item1, false);

                            LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Server {0} is restarting.", osHost.Item1));

                            break;
                        }
                        catch (Exception e)
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Failed to restart server {0}, {1}. {2}", osHost.Item1, e.Message, e.StackTrace));

                            retry++;

                            if (retry >= 3)
                            {
                                restartResult.Add(osHost.Item1, e.Message);
                            }
                        }
                        finally
                        {
                            if (ps != null)
                            {
                                try
                                {
                                    ps.Dispose();
                                }
                                catch (Exception)
                                {
                                    
                                }
                                
                            }
                        }

                        // Reached only after a failed attempt, since success leaves through break,
                        // so failed attempts are spaced 10 seconds apart.
                        System.Threading.Thread.Sleep(10000);
                    }
                }
                else
                {
                    waitingList.Add(osHost.Item1, false);
                }
            }
            
            if (toSeconds > 0)
            {
                // Grace period for seeing a host go down: 600 seconds when toSeconds exceeds 900,
                // otherwise toSeconds minus 60 (700 gives 640, 600 gives 540). Once it has passed,
                // a host that still answers ping is treated as already down and moves on to the
                // power-on watch.
                int toSecondsPowerOff = toSeconds > 900 ? 600 : toSeconds - 60;

                var tsBegin = DateTime.Now;
                // Hosts that answered as powered on in the previous poll. A host counts as back
                // only after two consecutive positive polls about 10 seconds apart; a negative
                // poll in between drops it from this set, and the count starts over.
                var waitingListStopped = new HashSet<string>();
                do
                {
                    // Leaves early once every host has a result. The first pass also sleeps 10
                    // seconds before checking anything.
                    if (waitingList.Count == 0)
                    {
                        break;
                    }

                    System.Threading.Thread.Sleep(10000);

                    foreach (var osHost in osHosts)
                    {
                        if (!waitingList.ContainsKey(osHost.Item1))
                        {
                            continue;
                        }

                        if (waitingList[osHost.Item1])
                        {
                            // isComputerPoweredOn requires both a ping reply and a new remote
                            // session opened with this host's credentials.
                            if (isComputerPoweredOn(osHost.Item1, osHost.Item2, osHost.Item3, psLocal))
                            {
                                if (waitingListStopped.Contains(osHost.Item1))
                                {
                                    restartResult.Add(osHost.Item1, string.Empty);

                                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Server {0} is powered on.", osHost.Item1));

                                    // Starts the VMs saved before the restart. The continue
                                    // statements only move on to the next host. The host already
                                    // has its success result, so a restore failure is logged but
                                    // does not change the returned map.
                                    if (saveRestoreVM && savedVmBeforeRestart.ContainsKey(osHost.Item1))
                                    {
                                        PowerShellRemote ps = null;
                                        try
                                        {
                                            ps = new PowerShellRemote(osHost.Item1, osHost.Item2, osHost.Item3, psLocal);

                                            startVM(ps, savedVmBeforeRestart[osHost.Item1]);

                                            LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Restore VM '{0}' on {1}", String.Join(",", savedVmBeforeRestart[osHost.Item1]), osHost.Item1));
                                            continue;
                                        }
                                        catch (Exception e)
                                        {
                                            LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Failed to restore VM on {0}, {1}. {2}", osHost.Item1, e.Message, e.StackTrace));
                                            continue;
                                        }
                                        finally
                                        {
                                            if (ps != null)
                                            {
                                                try
                                                {
                                                    ps.Dispose();
                                                }
                                                catch (Exception)
                                                {

                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    waitingListStopped.Add(osHost.Item1);
                                }
                            }
                            else
                            {
                                if (waitingListStopped.Contains(osHost.Item1))
                                {
                                    waitingListStopped.Remove(osHost.Item1);
                                }
                            }
                        }
                        else
                        {
                            // While the grace period lasts, a host that still answers ping is
                            // skipped for this round. Once it stops answering, or the grace period
                            // runs out, it switches to the power-on phase.
                            if (!isComputerPoweredOff(osHost.Item1, psLocal))
                            {
                                if (DateTime.Now.Subtract(tsBegin).TotalSeconds <= toSecondsPowerOff)
                                {
                                    continue;
                                }
                            }

                            waitingList[osHost.Item1] = true;

                            LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Server {0} is powered off.", osHost.Item1));
                        }
                    }

                    // Removes every host that now has a result from waitingList, so neither later
                    // polls nor the final timeout pass see it again. Hosts whose restart command
                    // failed were never in waitingList, and FirstOrDefault returns null for them.
                    var hostAdded = restartResult.Keys;
                    foreach (var host in hostAdded)
                    {
                        string found = waitingList.Keys.FirstOrDefault(a => a.Equals(host));
                        if (found != null)
                        {
                            waitingList.Remove(found);
                        }
                    }
                }
                while (DateTime.Now.Subtract(tsBegin).TotalSeconds <= toSeconds);

                // Any host still waiting when toSeconds runs out gets a timeout message that names
                // that budget.
                foreach (var item in waitingList)
                {
                    restartResult.Add(item.Key, string.Format("Time out. Server {0} is not restarted in {1} seconds.", item.Key, toSeconds));

                    LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Time out for waiting server {0} to be restarted.", item.Key));
                }
            }
            else
            {
                // With no wait requested, each host whose restart command ran is reported as
                // successful straight away.
                foreach (var item in waitingList)
                {
                    restartResult.Add(item.Key, string.Empty);
                }
            }

            // The local shell is disposed only when this method created it.
            if (psFrom == null && psLocal != null)
            {
                psLocal.Dispose();
            }

            return restartResult;
        }

        /// <summary>
        /// Returns true when the host answers ping and a remote session can be opened with the
        /// given credentials. keepConnectionInSeconds asks for the host to stay reachable for that
        /// long: the ping-and-connect pair repeats every 10 seconds until the time since the start
        /// exceeds it. Example: 30 gives checks at about 0, 10, 20 and 30+ seconds, and a failed
        /// ping or connection at any of them returns false. Each session is disposed right after
        /// its check.
        /// </summary>
        public static bool isComputerPoweredOn(string host, string user, string pass, PowerShell psLocal = null, int keepConnectionInSeconds = 0)
        {
            var ps0 = psLocal != null ? psLocal : new PowerShellLocal();
            var tsBegin = DateTime.UtcNow;

            try
            {
                while (true)
                {
                    if (!ping(ps0, host))
                    {
                        break;
                    }

                    PowerShellRemote ps1 = null;
                    try
                    {
                        ps1 = new PowerShellRemote(host, user, pass, ps0);

                        if (DateTime.UtcNow.Subtract(tsBegin).TotalSeconds > keepConnectionInSeconds)
                        {
                            return true;
                        }

                        Thread.Sleep(10000);
                        continue;
                    }
                    catch (Exception)
                    {
                        // Any error while opening the session counts as not powered on; the
                        // exception does not propagate to the caller.
                        return false;
                    }
                    finally
                    {
                        if (ps1 != null)
                        {
                            ps1.Dispose();
                        }
                    }
                }

                return false;
            }
            finally
            {
                if (psLocal == null)
                    ps0.Dispose();
            }
        }

        /// <summary>
        /// Makes a single ping attempt, so the host counts as off as soon as one probe gets no
        /// reply; there is no retry window here.
        /// </summary>
        public static bool isComputerPoweredOff(string host, PowerShell psFrom = null)
        {
            var psLocal = psFrom != null ? psFrom : new PowerShellLocal();
            try
            {
                if (!ping(psLocal, host))
                {
                    return true;
                }
            }
            finally
            {
                if (psFrom == null)
                {
                    psLocal.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Shared poll for both directions, checking every 5 seconds. The state is tested before
        /// the timeout, so a host already in the wanted state returns true at once, and at least
        /// one check always runs, even with toSeconds 0. Credentials are used only by the power-on
        /// check, which is why waitUntilComputerPoweredOff passes null for them.
        /// </summary>
        private static bool waitUntilComputerPowerState(bool on, string host, string user, string pass, PowerShell psFrom, int toSeconds)
        {
            var psLocal = psFrom != null ? psFrom : new PowerShellLocal();
            try
            {
                var tsBegin = DateTime.Now;
                while (true)
                {
                    if ((on && isComputerPoweredOn(host, user, pass, psLocal)) || (!on && isComputerPoweredOff(host, psLocal)))
                    {
                        return true;
                    }
                    else if (DateTime.Now.Subtract(tsBegin).TotalSeconds >= toSeconds)
                    {
                        return false;
                    }

                    Thread.Sleep(5000);
                }
            }
            finally
            {
                if (psFrom == null)
                    psLocal.Dispose();
            }
        }

        public static bool waitUntilComputerPoweredOn(string host, string user, string pass, PowerShell psFrom = null, int toSeconds = 3600)
        {
            return waitUntilComputerPowerState(true, host, user, pass, psFrom, toSeconds);
        }

        public static bool waitUntilComputerPoweredOff(string host, PowerShell psFrom = null, int toSeconds = 1800)
        {
            return waitUntilComputerPowerState(false, host, null, null, psFrom, toSeconds);
        }

        /// <summary>
        /// Returns the VM names on the session's host, or null when exec returns null. With
        /// runningOnly, the format string places the filter between Get-VM and select, giving
        /// Get-VM | where State -eq 'Running' | select Name.
        /// </summary>
        public static string[] getVM(PowerShell psFrom, bool runningOnly = false)
        {
            var r = psFrom.exec(string.Format("Get-VM {0} | select Name", runningOnly ? "| where State -eq 'Running'" : string.Empty), true);

            if (r == null)
            {
                return null;
            }

            return r.Select(x => PowerShell.ReadMemberValueString(x, "Name")).ToArray();
        }

        /// <summary>
        /// Saves all listed VMs in one Save-VM call by turning the names into a PowerShell array of
        /// quoted strings; for example, a and b'c become -Name 'a','b''c'. A null or empty list
        /// runs nothing.
        /// </summary>
        public static void saveVM(PowerShell psFrom, string[] vms)
        {
            if (vms == null || vms.Length == 0)
            {
                return;
            }

            psFrom.exec(string.Format("Save-VM -Name {0}", string.Join(",", vms.Select(x => string.Format("'{0}'", EscapeSingleQuoted(x))).ToArray())), true);
        }

        /// <summary>
        /// Counterpart of saveVM with the same quoting. RestartComputers passes it the list it
        /// saved, so only those VMs are started.
        /// </summary>
        public static void startVM(PowerShell psFrom, string[] vms)
        {
            if (vms == null || vms.Length == 0)
            {
                return;
            }

            psFrom.exec(string.Format("Start-VM -Name {0}", string.Join(",", vms.Select(x => string.Format("'{0}'", EscapeSingleQuoted(x))).ToArray())), true);
        }

        /// <summary>
        /// Reads the BMC IPv4 address through the MICROSOFT_IPMI WMI class on the session's host
        /// and returns the trimmed text the script writes. If the first WMI query fails, the script
        /// disables and re-enables each PnP device whose name matches *IPMI*Device and queries
        /// again; a second failure stops the script with an error. When several IPMI objects exist,
        /// the first is used. The request bytes are sent as written, and the reply is printed as a
        /// dotted address from bytes 2 to 5 only when byte 0 is 0; otherwise nothing is written.
        /// </summary>
        public static string getBmcIpv4Address(PowerShell psFrom)
        {
            var ps1 = "$obj = $null; " +
                "try { $obj = Get-WmiObject -Namespace ROOT\\WMI -Class MICROSOFT_IPMI -ErrorAction Stop } " +
                "catch { Get-PnpDevice | Where-Object { $_.Name -like '*IPMI*Device' } | Disable-PnpDevice -Confirm:$false; Get-PnpDevice | Where-Object { $_.Name -like '*IPMI*Device' } | Enable-PnpDevice -Confirm:$false } " +
                "if (-not $obj) { $obj = Get-WmiObject -Namespace ROOT\\WMI -Class MICROSOFT_IPMI -ErrorAction Stop } " +
                "if ($obj -is [ARRAY]) { $oIPMI = $obj[0] } else { $oIPMI = $obj }" +
                "$oInputParam = $oIPMI.GetMethodParameters('RequestResponse'); $oInputParam['Command'] = 0x02; $oInputParam['Lun'] = 0x00; $oInputParam['NetworkFunction'] = 0x0c; $oInputParam['ResponderAddress'] = 0x20; " +
                "[byte[]]$dataContainer = @(0x1, 0x3, 0, 0); $oInputParam['RequestData'] = $dataContainer; $oInputParam['RequestDataSize'] = $dataContainer.length;" +
                "$oReturnVal = $oIPMI.InvokeMethod('RequestResponse', $oInputParam, $null); if ($oReturnVal.ResponseData[0] -eq 0) { $ip = '{0}.{1}.{2}.{3}' -f $oReturnVal.ResponseData[2], $oReturnVal.ResponseData[3], $oReturnVal.ResponseData[4], $oReturnVal.ResponseData[5]; $ip | Out-Default }";

            // The address is written with Out-Default, so it is read from the session's Output
            // rather than from the exec return value.
            psFrom.exec(ps1);

            return MiscUtil.trimEOL(psFrom.Output);
        }

        #endregion

        #region ScheduledTask

        /// <summary>
        /// Registers a task in the root task folder through up to three exec calls that share the
        /// PowerShell variables $action and $trigger, so they must run on the same session, in this
        /// order. With delaySeconds above zero the task fires once, that many seconds after the
        /// target's current time. Otherwise no trigger is attached, and the task only runs when
        /// started, for example through startScheduledTask. -Force replaces a task of the same
        /// name. Returns true or throws; it never returns false.
        /// </summary>
        public static bool CreateOnceScheduledTask(PowerShell psFrom, string taskName, string exePath, string argument, int delaySeconds, string userName, string userPass = null)
        {
            if (psFrom == null || String.IsNullOrEmpty(taskName) || String.IsNullOrEmpty(exePath))
            {
                throw new Exception("Invalid parameters.");
            }

            var cmd = string.Format("$action = New-ScheduledTaskAction -Execute '{0}' {1}",
                EscapeSingleQuoted(exePath),
                string.IsNullOrEmpty(argument) ? string.Empty : string.Format("-Argument '{0}'", EscapeSingleQuoted(argument)));

            psFrom.exec(cmd);

            if (delaySeconds > 0)
            {
                // The delay is added on the target's clock inside the command, so the run time
                // does not depend on the local machine's clock.
                cmd = string.Format("$trigger = New-ScheduledTaskTrigger -Once -At ([System.DateTime]::Now.AddSeconds({0}))", delaySeconds);
                psFrom.exec(cmd);
            }

            cmd = string.Format("Register-ScheduledTask -TaskPath \\ -TaskName '{0}' -Action $action {1} {2} {3} -Force",
                EscapeSingleQuoted(taskName),
                delaySeconds > 0 ? "-Trigger $trigger" : string.Empty,
                string.IsNullOrEmpty(userName) ? string.Empty : string.Format("-User '{0}'", EscapeSingleQuoted(userName)),
                string.IsNullOrEmpty(userPass) ? string.Empty : string.Format("-Password '{0}'", EscapeSingleQuoted(userPass)));
            psFrom.exec(cmd);

            return true;
        }

        /// <summary>
        /// Follows the same three-step pattern as CreateOnceScheduledTask but with a start-up
        /// trigger and the highest run level. The task runs as SYSTEM unless another user is given,
        /// and an empty user name leaves out -User entirely.
        /// </summary>
        public static bool createScheduledTaskOnStartup(PowerShell psFrom, string taskName, string exePath, string argument, string userName = "SYSTEM", string userPass = null)
        {
            if (psFrom == null || String.IsNullOrEmpty(taskName) || String.IsNullOrEmpty(exePath))
            {
                throw new Exception("Invalid parameters.");
            }

            var cmd = string.Format("$action = New-ScheduledTaskAction -Execute '{0}' {1}",
                EscapeSingleQuoted(exePath),
                string.IsNullOrEmpty(argument) ? string.Empty : string.Format("-Argument '{0}'", EscapeSingleQuoted(argument)));
            psFrom.exec(cmd);

            cmd = "$trigger = New-ScheduledTaskTrigger -AtStartup";
            psFrom.exec(cmd);

            cmd = string.Format("Register-ScheduledTask -TaskPath \\ -TaskName '{0}' -Action $action -Trigger $trigger {1} {2} -RunLevel Highest -Force",
                EscapeSingleQuoted(taskName),
                string.IsNullOrEmpty(userName) ? string.Empty : string.Format("-User '{0}'", EscapeSingleQuoted(userName)),
                string.IsNullOrEmpty(userPass) ? string.Empty : string.Format("-Password '{0}'", EscapeSingleQuoted(userPass)));
            psFrom.exec(cmd);

            return true;
        }

        /// <summary>
        /// Starts the task by name from the root folder. Errors from exec reach the caller;
        /// otherwise the result is true.
        /// </summary>
        public static bool startScheduledTask(PowerShell psFrom, string taskName)
        {
            if (psFrom == null || string.IsNullOrEmpty(taskName))
            {
                throw new Exception("Invalid arguments.");
            }

            var cmd = string.Format("Start-ScheduledTask -TaskPath \\ -TaskName '{0}'",
                EscapeSingleQuoted(taskName));

            psFrom.exec(cmd);

            return true;
        }

        /// <summary>
        /// Any error from Stop-ScheduledTask, such as a missing task, is swallowed, so the method
        /// returns true whenever the arguments pass the check.
        /// </summary>
        public static bool StopScheduledTask(PowerShell psFrom, string taskName)
        {
            if (psFrom == null || string.IsNullOrEmpty(taskName))
            {
                throw new Exception("Invalid arguments.");
            }

            var cmd = string.Format("Stop-ScheduledTask -TaskPath \\ -TaskName '{0}'", EscapeSingleQuoted(taskName));
            try
            {
                psFrom.exec(cmd);
            }
            catch (Exception)
            {
            }

            return true;
        }

        /// <summary>
        /// As in StopScheduledTask, any Unregister-ScheduledTask error is swallowed and true is
        /// returned. -Confirm:$false keeps the cmdlet from prompting inside the session.
        /// </summary>
        public static bool DeleteScheduledTask(PowerShell psFrom, string taskName)
        {
            if (psFrom == null || string.IsNullOrEmpty(taskName))
            {
                throw new Exception("Invalid arguments.");
            }

            string cmd = string.Format("Unregister-ScheduledTask -TaskPath \\ -TaskName '{0}' -Confirm:$false", EscapeSingleQuoted(taskName));
            try
            {
                psFrom.exec(cmd);
            }
            catch (Exception)
            {
            }

            return true;
        }
        #endregion

        #region StorageSpaceDirect

        #region BitLocker
        /// <summary>
        /// Lists the volume states a BitLocker volume can report. The methods below compare the
        /// VolumeStatus text against these names directly.
        /// </summary>
        public enum BitLockerVolumeStatus
        {
            FullyDecrypted,
            FullyEncrypted,
            EncryptionInProgress,
            DecryptionInProgress,
            Unknown,
        }

        /// <summary>
        /// Returns true only when a BitLocker feature is installed and Get-BitLockerVolume resolves
        /// as a command. An installed feature whose cmdlet is not yet available, or any error while
        /// looking the cmdlet up, returns false and logs the reason. An exception from the first
        /// feature query is not caught here and reaches the caller.
        /// </summary>
        public static bool IsInstallBitLocker(PowerShellRemote ps)
        {
            bool ret = true;

            string sCmdFeature = string.Format("Get-WindowsFeature -Name BitLocker* | Where-Object Installed");
            var featureResults = ps.exec(sCmdFeature);

            if (featureResults == null || featureResults.Count==0)
            {
                ret = false;
                return ret;
            }

            string sCmdFunc = string.Format("Get-Command -Name Get-BitLockerVolume");
            try
            {
                var funcResults = ps.exec(sCmdFunc);
                if (funcResults == null || funcResults.Count == 0)
                {
                    ret = false;
                    LoggerWacPlugin.GetSingleton().Logger.Debug(string.Format("BitLocker installed but not restart to take effect on Host {0}", ps.Host));
                }

            }
            catch (Exception e)
            {
                // Known error text for a cmdlet that is not loaded. It only selects the log
                // message; either way the result is false.
                var err = "The term 'Get-BitLockerVolume' is not recognized as the name of a cmdlet";
                if (e.Message.Contains(err))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("BitLocker installed but not restart to take effect on Host {0}: {1}", ps.Host, e.Message));
                }
                else
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("BitLocker installed but unknown error occurred on Host {0}: {1}", ps.Host, e.Message));
                }
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Returns null without running anything when VolumeType is null or empty; otherwise
        /// returns every BitLocker volume of that type.
        /// </summary>
        public static Collection<PSObject> GetBitLockInfoByVolumeType(PowerShellRemote ps, string VolumeType)
        {
            Collection<PSObject> results = null;
            if (String.IsNullOrEmpty(VolumeType))
            {
                return results;
            }

            string sCmd = string.Format("Get-BitLockerVolume | Where-Object VolumeType -eq '{0}'", EscapeSingleQuoted(VolumeType));
            results = ps.exec(sCmd);

            return results;
        }

        /// <summary>
        /// Looks up a single mount point such as C:. Null or empty input returns null without
        /// running a query.
        /// </summary>
        public static Collection<PSObject> GetBitLockInfoByMountPoint(PowerShellRemote ps, string mountPoint)
        {
            Collection<PSObject> results = null;
            if (String.IsNullOrEmpty(mountPoint))
            {
                return results;
            }

            string sCmd = string.Format("Get-BitLockerVolume -Mountpoint '{0}'", EscapeSingleQuoted(mountPoint));
            results = ps.exec(sCmd);

            return results;
        }

        public static Collection<PSObject> SuspendBitLockerByVolumeType(PowerShellRemote ps, string VolumeType="OperatingSystem")
        {
            // Doubled braces produce a literal script block in the command. -RebootCount 0 keeps
            // protection suspended across any number of restarts until Resume-BitLocker runs,
            // which ResumeBitLocker below does.
            string sCmd = string.Format("Get-BitLockerVolume | Where-Object {{ $_.VolumeType -eq '{0}' }} | Suspend-BitLocker -RebootCount 0", EscapeSingleQuoted(VolumeType));
            return ps.exec(sCmd);
        }

        public static Collection<PSObject> SuspendBitLockerByMountPoint(PowerShellRemote ps, string mountPoint)
        {
            string sCmd = string.Format("Suspend-BitLocker  -MountPoint '{0}' -RebootCount 0", EscapeSingleQuoted(mountPoint));
            return ps.exec(sCmd);
        }

        public static Collection<PSObject> ResumeBitLocker(PowerShellRemote ps, string VolumeType = "OperatingSystem")
        {
            string sCmd = string.Format("Get-BitLockerVolume | Where-Object {{ $_.VolumeType -eq '{0}' }} | Resume-BitLocker", EscapeSingleQuoted(VolumeType));
            return ps.exec(sCmd);
        }

        /// <summary>
        /// Suspends protection on OS volumes and checks the first returned volume. Success means
        /// ProtectionStatus Off while VolumeStatus is still FullyEncrypted: the data stays
        /// encrypted but protection is suspended. Any other combination, or no result at all, logs
        /// an error and returns false.
        /// </summary>
        public static bool SuspendBitlocker(PowerShellRemote ps)
        {
            Collection<PSObject> results = SuspendBitLockerByVolumeType(ps, "OperatingSystem");
            if (results == null || results.Count == 0)
            {
                LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Failed to suspended BitLocker on Host {0}.", ps.Host));
                return false;
            }

            string protectionStatus = results[0].Properties["ProtectionStatus"].Value.ToString();
            string volumeStatus = results[0].Properties["VolumeStatus"].Value.ToString();
            string mountPoint = results[0].Properties["MountPoint"].Value.ToString();

            if (protectionStatus == "Off" && volumeStatus == "FullyEncrypted")
            {
                LoggerWacPlugin.GetSingleton().Logger.Debug(string.Format("Success to suspended BitLocker on Host {0}.", ps.Host));
                return true;
            }
            else
            {
                string s = string.Format("Failed to suspend BitLocker with mountPoint {0}, volumeStatus {1}, protectionStatus {2} on Host {3}.", mountPoint, volumeStatus, protectionStatus, ps.Host);
                LoggerWacPlugin.GetSingleton().Logger.Error(s);
                return false;
            }

        }

        /// <summary>
        /// When called with only ps, C# picks this overload over the string one because it needs no
        /// default argument. It resumes protection on OS volumes and returns true whenever at least
        /// one volume object comes back, logging its status values without checking them.
        /// </summary>
        public static bool ResumeBitLocker(PowerShellRemote ps)
        {
            Collection<PSObject> results = ResumeBitLocker(ps, "OperatingSystem");
            if (results == null || results.Count == 0)
            {
                LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Failed to resume BitLocker on Host: {0}", ps.Host));
                return false;
            }

            string protectionStatus = results[0].Properties["ProtectionStatus"].Value.ToString();
            string volumeStatus = results[0].Properties["VolumeStatus"].Value.ToString();
            string mountPoint = results[0].Properties["MountPoint"].Value.ToString();

            LoggerWacPlugin.GetSingleton().Logger.Debug(string.Format("Success to resume BitLocker with mountPoint {0}, volumeStatus {1}, protectionStatus {2} on Host: {3}.", mountPoint, volumeStatus, protectionStatus, ps.Host));
            return true;
        }


        /// <summary>
        /// Polls one volume every 60 seconds. Returns true once it is fully encrypted with
        /// protection on and a key protector, or false once it is fully decrypted with protection
        /// off and no key protector. The timeout never drops below 600 seconds and sets the number
        /// of polls: 3600 gives 60 polls, while 300 is raised to 600 and gives 10. Running out of
        /// polls throws, and so does a status outside the four encrypt/decrypt states.
        /// </summary>
        public static bool WaitBitLockerVolumeProgressComplete(PowerShellRemote ps, string mountPoint, int timeoutInSeconds = 600)
        {
            bool isFullyEncrypted = false;
            bool isFullyDecrypted = false;
            int loopIntervalInSeconds = 60;

            int timeout = 600;      // 10 minutes
            if (timeoutInSeconds > timeout)
            {
                timeout = timeoutInSeconds;
            }

            int times = timeout / loopIntervalInSeconds;
            LoggerWacPlugin.GetSingleton().Logger.Info(String.Format("Start waiting for bitlocker volume {0} to fully encrypt or decrypt with timout set to {1} on Host {2}", mountPoint, timeout, ps.Host));

            ps.SetAutoReconnect(null);
            for (int i = 1; i <= times; ++i)
            {
                try
                {
                    Collection<PSObject> results = GetBitLockInfoByMountPoint(ps, mountPoint);
                    // A missing volume object is not fatal; the loop sleeps and retries, using up
                    // one of the allowed polls.
                    if (results == null || results.Count == 0)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Debug(String.Format("Failed retrieving bitlocker volume object with mountpoint {0} on Host {1}", mountPoint, ps.Host));
                        System.Threading.Thread.Sleep(loopIntervalInSeconds * 1000);
                        continue;
                    }
                    PSObject bitLockVolumeObj = results[0];
                    string volumeStatus = bitLockVolumeObj.Properties["VolumeStatus"].Value.ToString();
                    string protectionStatus = bitLockVolumeObj.Properties["ProtectionStatus"].Value.ToString();
                    int encryptionPercent = Convert.ToInt32(bitLockVolumeObj.Properties["EncryptionPercentage"].Value);
                    string keyProtector = bitLockVolumeObj.Properties["KeyProtector"].Value.ToString();

                    // Any non-empty KeyProtector text counts as having a protector, because
                    // splitting a non-empty string always yields at least one part; empty or null
                    // text counts as none.
                    bool hasValidTPMKeyProtector = (string.IsNullOrEmpty(keyProtector) ? 0 : keyProtector.Split(' ').Length) > 0;

                    LoggerWacPlugin.GetSingleton().Logger.Info(String.Format("Bitlocker volume {0} status is {1}, protection status {2} and encryption percentage at {3}% on Host {4}", mountPoint, volumeStatus, protectionStatus, encryptionPercent, ps.Host));

                    // The exception thrown here is caught by the catch below, logged and rethrown,
                    // so it ends the wait at once.
                    if (volumeStatus != "FullyEncrypted" && volumeStatus != "EncryptionInProgress" && volumeStatus != "FullyDecrypted" && volumeStatus != "DecryptionInProgress")
                    {
                        var err1 = String.Format("[WARNING] Volume {0} status {1} does not indicate an expected Encryption or Decryption to wait for on Host {2}. Aborting... ", mountPoint, volumeStatus, ps.Host);
                        LoggerWacPlugin.GetSingleton().Logger.Warn(err1);
                        throw new Exception(err1);
                    }

                    // Mixed combinations, such as FullyEncrypted with protection Off, match
                    // neither branch and keep polling until they settle or the polls run out.
                    if (volumeStatus == "FullyEncrypted" && protectionStatus == "On" && hasValidTPMKeyProtector == true)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Debug(String.Format("Bitlocker volume {0} is FullyEncrypted on Host {1}.", mountPoint, ps.Host));
                        isFullyEncrypted = true;
                        break;
                    }
                    else
                    {
                        if (volumeStatus == "FullyDecrypted" && protectionStatus == "Off" && hasValidTPMKeyProtector == false)
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Debug(String.Format("Bitlocker volume {0} is FullyDecrypted on Host {1}.", mountPoint, ps.Host));
                            isFullyDecrypted = true;
                            break;
                        }
                    }


                }
                catch (Exception e)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error(String.Format("Failed waiting for volume with {0} to fully encrypt or decrypt on Host {1}, ErrorMsg: {2}, StackTrace: {3}.", mountPoint, ps.Host, e.Message, e.StackTrace));
                    // Every failure, including a query error, is rethrown as a new Exception that
                    // carries only the message.
                    throw new Exception(e.Message);
                }

                // The loop sleeps after the last poll as well, so a timeout is reported a full
                // interval after the final check.
                System.Threading.Thread.Sleep(loopIntervalInSeconds * 1000);
            }

            if (isFullyEncrypted == false && isFullyDecrypted == false)
            {
                var err = String.Format("[WARNING] Timed out waiting for Bitlocker volume {0} to fully encrypt or decrypt on Host {1}.", mountPoint, ps.Host);
                LoggerWacPlugin.GetSingleton().Logger.Warn(err);
                throw new Exception(err);
            }

            return isFullyEncrypted;
        }

        /// <summary>
        /// Decides whether the first volume of the given type must be suspended. Protection in any
        /// state other than Off means yes. With protection Off, FullyEncrypted is already suspended
        /// and FullyDecrypted has nothing to protect, so both mean no. An encryption or decryption
        /// in progress is waited on for up to an hour and means yes only if it ends fully encrypted
        /// with protection on. Any other status throws. No matching volume, or one without a status
        /// or mount point, means no.
        /// </summary>
        public static bool IsSuspendBitLockerNeeded(PowerShellRemote ps, string VolumeType = "OperatingSystem")
        {
            LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Check BitLocker need to suspend or not from BitLocker info on Host {0}......", ps.Host));

            bool ret = false;
            Collection<PSObject> results = GetBitLockInfoByVolumeType(ps, VolumeType);

            if (results == null || results.Count == 0)
            {
                LoggerWacPlugin.GetSingleton().Logger.Debug(string.Format("No eligible OS volumes were found to suspend on Host {0}.", ps.Host));
                return ret;
            }

            PSObject volumeObj = results[0];

            // Checks that the status and mount point properties exist, and that the mount point is
            // not empty, before their values are read.
            if (volumeObj.Properties["VolumeStatus"] == null || volumeObj.Properties["MountPoint"] == null || String.IsNullOrEmpty(volumeObj.Properties["MountPoint"].Value.ToString()))
            {
                LoggerWacPlugin.GetSingleton().Logger.Debug(string.Format("No eligible OS volumes were found to suspend on Host {0}.", ps.Host));
                return ret;
            }

            string volumeStatus = volumeObj.Properties["VolumeStatus"].Value.ToString();
            string protectionStatus = volumeObj.Properties["ProtectionStatus"].Value.ToString();
            string mountPoint = volumeObj.Properties["MountPoint"].Value.ToString();

            if (protectionStatus == "Off")
            {
                LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Protection status on boot volume with MountPoint {0} is Off, checking encryption status on Host {1}.", mountPoint, ps.Host));

                if (volumeStatus == "FullyEncrypted")
                {
                    LoggerWacPlugin.GetSingleton().Logger.Debug(string.Format("Bitlocker boot volume with MountPoint {0} encryption status is {1}. Volume is already suspended on Host {2}.", mountPoint, volumeStatus, ps.Host));
                    return ret;
                }
                else if (volumeStatus == "EncryptionInProgress" || volumeStatus == "DecryptionInProgress")
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Bitlocker boot volume with MountPoint {0} status is: {1}. Waiting for boot Volume encryption or decryption to complete on Host {2} with timeout set to one hour.", mountPoint, volumeStatus, ps.Host));
                    // WaitBitLockerVolumeProgressComplete throws on timeout or on an unexpected
                    // status, and that exception passes through to the caller.
                    if (WaitBitLockerVolumeProgressComplete(ps, mountPoint, 3600) == true)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Debug(string.Format("Bitlocker boot volume with MountPoint {0} Encryption status after waiting for encryption is fullyEncrypted on Host {1}.", mountPoint, ps.Host));
                        ret = true;
                        return ret;
                    }
                    else
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Debug(string.Format("Bitlocker boot volume with MountPoint {0} Encryption status after waiting for encryption is fullyDecrypted on Host {1}. No need to suspend.", mountPoint, ps.Host));
                        return ret;
                    }
                }
                else if (volumeStatus == "FullyDecrypted")
                {
                    LoggerWacPlugin.GetSingleton().Logger.Debug(string.Format("Bitlocker boot volume with MountPoint {0} encryption status is fullyDecrypted on Host {1}. No need to suspend.", mountPoint, ps.Host));
                    return ret;
                }
                else
                {
                    var err2 = string.Format("Bitlocker boot volume with MountPoint {0} encryption status is Unknown on Host {1}", mountPoint, ps.Host);
                    LoggerWacPlugin.GetSingleton().Logger.Error(err2);
                    throw new Exception(err2);
                }
            }
            else
            {
                LoggerWacPlugin.GetSingleton().Logger.Debug(string.Format("Bitlocker boot volume with MountPoint {0} protectionStatus is {1} volumeStatus status is {2} on Host {3}. Need to suspend.", mountPoint, protectionStatus, volumeStatus, ps.Host));
                ret = true;
            }

            return ret;
        }

        #endregion //BitLocker


        #region ClusterNode
        /// <summary>
        /// Holds the name, domain and ID of a cluster. GetCluster fills them from the first
        /// Get-Cluster result and returns null when the query returns nothing. An empty cluster
        /// name queries the cluster that the session's host belongs to.
        /// </summary>
        [Serializable]
        public class Cluster
        {
            public string Name { get; set; }
            public string Domain { get; set; }
            public string Id { get; set; }

            public static Cluster GetCluster(PowerShell ps, string clusterName = null)
            {
                var psr = ps.exec(string.Format("Get-Cluster {0} | Select -Property Name,Domain,Id",
                    string.IsNullOrEmpty(clusterName) ? string.Empty : string.Format("-Name '{0}'", EscapeSingleQuoted(clusterName))), true);

                if (psr != null && psr.Count > 0)
                {
                    var psObj = psr[0];
                    return new Cluster()
                    {
                        Name = PowerShell.ReadMemberValueString(psObj, "Name"),
                        Domain = PowerShell.ReadMemberValueString(psObj, "Domain"),
                        Id = PowerShell.ReadMemberValueString(psObj, "Id"),
                    };
                }

                return null;
            }
        }

        /// <summary>
        /// Snapshot of one cluster node's name, state and drain status as text, together with
        /// static helpers that query and wait on them. The State_ and DrainStatus_ constants hold
        /// the exact strings the cmdlets report and are compared case-sensitively.
        /// </summary>
        [Serializable]
        public class ClusterNode
        {
            public static readonly string State_Up = "Up";
            public static readonly string State_Paused = "Paused";
            public static readonly string State_Joining = "Joining";

            public static readonly string DrainStatus_NotInitiated = "NotInitiated";
            public static readonly string DrainStatus_Completed = "Completed";
            public static readonly string DrainStatus_InProgress = "InProgress";
            public static readonly string DrainStatus_Failed = "Failed";

            public string Name { get; set; }
            public string State { get; set; }
            public string DrainStatus { get; set; }

            public ClusterNode(string name, string state, string drainStatus)
            {
                this.Name = name;
                this.State = state;
                this.DrainStatus = drainStatus;
            }

            public static ClusterNode[] GetClusterNodes(PowerShell ps, bool currentNodeOnly = false)
            {
                // With currentNodeOnly, the filter uses $env:computername as evaluated in the
                // session, so it selects the node the session runs on. Returns null when exec
                // does.
                var r = ps.exec(string.Format("Get-ClusterNode {0} | Select -Property Name,State,DrainStatus",
                    currentNodeOnly ? "-Name $env:computername" : string.Empty), true);

                if (r == null)
                {
                    return null;
                }

                return r.Select(x => new ClusterNode(
                    PowerShell.ReadMemberValueString(x, "Name"),
                    PowerShell.ReadMemberValueString(x, "State"),
                    PowerShell.ReadMemberValueString(x, "DrainStatus")
                    )).ToArray();
            }

            /// <summary>
            /// Polls every 3 seconds until every node's State is in state and every DrainStatus is
            /// in drainStatus; a null or empty array skips that test, and an empty node list
            /// passes. While time remains, a node in the Joining state or a failed query causes a
            /// wait and retry. Any other mismatch also retries until toSeconds have passed. With
            /// toSeconds 0 exactly one query runs, which is how IsClusterNodesSt gets a one-off
            /// check.
            /// </summary>
            public static bool WaitClusterNodesSt(PowerShell ps, string[] state, string[] drainStatus = null, bool currentNodeOnly = false, int toSeconds = 600)
            {
                var tsBegin = DateTime.Now;
                ClusterNode[] nodes = null;

                while (true)
                {
                    nodes = GetClusterNodes(ps, currentNodeOnly);
                    if (nodes != null)
                    {
                        if ((state == null || state.Length == 0 || nodes.All(x => state.Contains(x.State)))
                            && (drainStatus == null || drainStatus.Length == 0 || nodes.All(x => drainStatus.Contains(x.DrainStatus)))
                            )
                        {
                            return true;
                        }

                        if (state != null && state.Length > 0 && nodes.Any(x => State_Joining.Equals(x.State)) && DateTime.Now.Subtract(tsBegin).TotalSeconds < toSeconds)
                        {
                            Thread.Sleep(3000);
                            continue;
                        }
                    }
                    else if (DateTime.Now.Subtract(tsBegin).TotalSeconds < toSeconds)
                    {
                        Thread.Sleep(3000);
                        continue;
                    }

                    if (DateTime.Now.Subtract(tsBegin).TotalSeconds >= toSeconds)
                    {
                        break;
                    }

                    Thread.Sleep(3000);
                }

                return false;
            }

            public static bool IsClusterNodesSt(PowerShell ps, string[] state, string[] drainStatus = null, bool currentNodeOnly = false)
            {
                return WaitClusterNodesSt(ps, state, drainStatus, currentNodeOnly, 0);
            }

            /// <summary>
            /// Logs the node table. Any exception while querying or formatting is caught and logged
            /// instead of thrown.
            /// </summary>
            public static void LogClusterNodeStatus(PowerShell ps)
            {
                try
                {
                    var r = ps.exec("Get-ClusterNode | Select -Property Name,State,DrainStatus");
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Cluster nodes status:\n{0}", r.ToArray().FormatTable("Name", "State", "DrainStatus")));
                }
                catch (Exception e)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Failed to get cluster nodes {0}. {1}", e.Message, e.StackTrace));
                }
            }
        }

        /// <summary>
        /// Checks on cluster groups (roles) through Get-ClusterGroup.
        /// </summary>
        [Serializable]
        class ClusterRole
        {
            /// <summary>
            /// True when any cluster group is owned by the node the session runs on. The suspend
            /// wait needs this to be false after draining.
            /// </summary>
            public static bool IsRoleOnClusterNode(PowerShell ps)
            {
                var r = ps.exec("Get-ClusterGroup | Where {$_.OwnerNode -eq $env:computername}", true);
                return r != null && r.Count > 0;
            }

            public static bool IsRoleQueuedOnCluster(PowerShell ps, bool currentNode = true)
            {
                // Doubled braces keep the script block literal. With currentNode the filter
                // becomes { $_.OwnerNode -eq $env:computername -and $_.State -like '*Queued*' };
                // without it, { $_.State -like '*Queued*' } applies across the whole cluster. Any
                // state containing Queued matches.
                var r = ps.exec(string.Format("Get-ClusterGroup | Where {{ {0} $_.State -like '*Queued*' }}", currentNode ? "$_.OwnerNode -eq $env:computername -and" : string.Empty), true);
                return r != null && r.Count > 0;
            }

            public static void LogClusterRoleStatus(PowerShell ps)
            {
                try
                {
                    var r = ps.exec("Get-ClusterGroup | Select -Property Name,State,GroupType,OwnerNode");
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Cluster roles status:\n{0}", r.ToArray().FormatTable("Name", "State", "GroupType", "OwnerNode")));
                }
                catch (Exception e)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Failed to get cluster roles {0}. {1}", e.Message, e.StackTrace));
                }
            }
        }

        /// <summary>
        /// Name, state, progress and elapsed time of a storage job, all kept as text.
        /// </summary>
        [Serializable]
        class StorageJob
        {
            public string Name { get; set; }
            public string JobState { get; set; }
            public string PercentComplete { get; set; }
            public string ElapsedTime { get; set; }

            public StorageJob(string name, string jobstate, string percentComplete, string elapsedtime)
            {
                this.Name = name;
                this.JobState = jobstate;
                this.PercentComplete = percentComplete;
                this.ElapsedTime = elapsedtime;
            }

            public static StorageJob[] GetStorageJobs(PowerShell ps)
            {
                var r = ps.exec("Get-StorageJob | Select Name,JobState,PercentComplete,ElapsedTime", true);

                if (r == null)
                {
                    return null;
                }

                return r.Select(x => new StorageJob(
                    PowerShell.ReadMemberValueString(x, "Name"),
                    PowerShell.ReadMemberValueString(x, "JobState"),
                    PowerShell.ReadMemberValueString(x, "PercentComplete"),
                    PowerShell.ReadMemberValueString(x, "ElapsedTime")
                    )).ToArray();
            }

            /// <summary>
            /// True when any job's state is something other than Completed, compared without regard
            /// to case. A null job list counts as no jobs.
            /// </summary>
            public static bool hasStorageJobs(PowerShell ps)
            {
                var jobs = GetStorageJobs(ps);

                if (jobs != null)
                {
                    return jobs.Any(x => !x.JobState.Equals("Completed", StringComparison.OrdinalIgnoreCase));
                }

                return false;
            }

            /// <summary>
            /// Polls every 3 seconds and returns true as soon as hasStorageJobs reports an
            /// unfinished job, or false when none appears within toSeconds.
            /// </summary>
            public static bool WaitStorageJob(PowerShell ps, int toSeconds = 3600)
            {
                var tsBegin = DateTime.Now;

                while (true)
                {
                    if (hasStorageJobs(ps))
                    {
                        return true;
                    }

                    if (DateTime.Now.Subtract(tsBegin).TotalSeconds >= toSeconds)
                    {
                        break;
                    }

                    Thread.Sleep(3000);
                }

                return false;
            }

            public static void LogStorageJobStatus(PowerShell ps)
            {
                try
                {
                    var r = ps.exec("Get-StorageJob | Select -Property Name,JobState,PercentComplete,ElapsedTime");
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Storage jobs status:\n{0}", r.ToArray().FormatTable("Name", "JobState", "PercentComplete", "ElapsedTime")));
                }
                catch (Exception e)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Failed to get storage jobs {0}. {1}", e.Message, e.StackTrace));
                }
            }
        }

        /// <summary>
        /// Health and operational state of a storage pool as text, with constants for the values
        /// that are compared.
        /// </summary>
        [Serializable]
        public class StoragePool
        {
            public static readonly string HealthStatus_Healthy = "Healthy";
            public static readonly string HealthStatus_Warning = "Warning";
            public static readonly string HealthStatus_Unhealthy = "Unhealthy";
            public static readonly string HealthStatus_Unknown = "Unknown";

            public static readonly string OperationalStatus_OK = "OK";
            public static readonly string OperationalStatus_Degraded = "Degraded";
            public static readonly string OperationalStatus_ReadOnly = "Read-only";

            public string FriendlyName { get; set; }
            public string HealthStatus { get; set; }
            public string OperationalStatus { get; set; }

            public StoragePool(string friendlyName, string healthStatus, string operationalStatus)
            {
                this.FriendlyName = friendlyName;
                this.HealthStatus = healthStatus;
                this.OperationalStatus = operationalStatus;
            }

            private static StoragePool[] GetStoragePools(PowerShell ps)
            {
                // Reads only non-primordial pools of the subsystem whose model is Clustered
                // Windows Storage, so primordial pools and pools outside that subsystem never
                // affect the health checks.
                var r = ps.exec("Get-StorageSubSystem -Model \"Clustered Windows Storage\" | Get-StoragePool | Where {!$_.IsPrimordial} | Select -Property FriendlyName,HealthStatus,OperationalStatus,IsPrimordial,IsReadOnly", true);

                if (r == null)
                {
                    return null;
                }

                return r.Select(x => new StoragePool(
                    PowerShell.ReadMemberValueString(x, "FriendlyName"),
                    PowerShell.ReadMemberValueString(x, "HealthStatus"),
                    PowerShell.ReadMemberValueString(x, "OperationalStatus")
                    )).ToArray();
            }

            /// <summary>
            /// Returns true as soon as every pool's HealthStatus equals Healthy exactly, polling
            /// every 3 seconds. A null result and an empty pool list both count as healthy. With
            /// toSeconds 0, as in IsStoragePoolsHealthy, a single query decides.
            /// </summary>
            public static bool WaitStoragePoolsHealthy(PowerShell ps, int toSeconds = 3600)
            {
                var tsBegin = DateTime.Now;
                StoragePool[] states = null;

                while (true)
                {
                    states = GetStoragePools(ps);

                    if (states == null || states.All(x => HealthStatus_Healthy.Equals(x.HealthStatus)))
                    {
                        return true;
                    }

                    if (DateTime.Now.Subtract(tsBegin).TotalSeconds >= toSeconds)
                    {
                        break;
                    }

                    Thread.Sleep(3000);
                }

                return false;
            }

            public static bool IsStoragePoolsHealthy(PowerShell ps)
            {
                return WaitStoragePoolsHealthy(ps, 0);
            }

            public static void LogStoragePoolStatus(PowerShell ps)
            {
                try
                {
                    // Unlike the health check, this lists every pool Get-StoragePool returns,
                    // primordial ones included.
                    var r = ps.exec("Get-StoragePool | Select -Property FriendlyName,HealthStatus,OperationalStatus,IsPrimordial,IsReadOnly");
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Storage pools status:\n{0}", r.ToArray().FormatTable("FriendlyName", "HealthStatus", "OperationalStatus", "IsPrimordial", "IsReadOnly")));
                }
                catch (Exception e)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Failed to get storage pools {0}. {1}", e.Message, e.StackTrace));
                }
            }
        }

        /// <summary>
        /// Health and operational state of a virtual disk as text. Its health rules mirror
        /// StoragePool but cover every disk Get-VirtualDisk returns.
        /// </summary>
        [Serializable]
        public class VirtualDisk
        {
            public static readonly string HealthStatus_Healthy = "Healthy";
            public static readonly string HealthStatus_Warning = "Warning";
            public static readonly string HealthStatus_Unhealthy = "Unhealthy";
            public static readonly string HealthStatus_Information = "Information";
            public static readonly string HealthStatus_Unknown = "Unknown";

            public static readonly string OperationalStatus_OK = "OK";
            public static readonly string OperationalStatus_Suboptimal = "Suboptimal";
            public static readonly string OperationalStatus_InService = "In service";
            public static readonly string OperationalStatus_Incomplete = "Incomplete";
            public static readonly string OperationalStatus_Degraded = "Degraded";
            public static readonly string OperationalStatus_NoRedundancy = "No redundancy";
            public static readonly string OperationalStatus_Detached = "Detached";

            public string FriendlyName { get; set; }
            public string HealthStatus { get; set; }
            public string OperationalStatus { get; set; }

            public VirtualDisk(string friendlyName, string healthStatus, string operationalStatus)
            {
                this.FriendlyName = friendlyName;
                this.HealthStatus = healthStatus;
                this.OperationalStatus = operationalStatus;
            }

            private static VirtualDisk[] GetVirtualDisks(PowerShell ps)
            {
                var r = ps.exec("Get-VirtualDisk | Select -Property FriendlyName,HealthStatus,OperationalStatus", true);

                if (r == null)
                {
                    return null;
                }

                return r.Select(x => new VirtualDisk(
                    PowerShell.ReadMemberValueString(x, "FriendlyName"),
                    PowerShell.ReadMemberValueString(x, "HealthStatus"),
                    PowerShell.ReadMemberValueString(x, "OperationalStatus")
                    )).ToArray();
            }

            public static bool WaitVirtualDisksHealthy(PowerShell ps, int toSeconds = 3600)
            {
                var tsBegin = DateTime.Now;
                VirtualDisk[] states = null;

                while (true)
                {
                    states = GetVirtualDisks(ps);

                    // Same rule as for storage pools: null or empty results count as healthy, and
                    // only the exact string Healthy passes.
                    if (states == null || states.All(x => HealthStatus_Healthy.Equals(x.HealthStatus)))
                    {
                        return true;
                    }

                    if (DateTime.Now.Subtract(tsBegin).TotalSeconds >= toSeconds)
                    {
                        break;
                    }

                    Thread.Sleep(3000);
                }

                return false;
            }

            public static bool IsVirtualDisksHealthy(PowerShell ps)
            {
                return WaitVirtualDisksHealthy(ps, 0);
            }

            public static void LogVirtualDiskStatus(PowerShell ps)
            {
                try
                {
                    var r = ps.exec("Get-VirtualDisk | Select -Property FriendlyName,HealthStatus,OperationalStatus");
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Virtual disks status:\n{0}", r.ToArray().FormatTable("FriendlyName", "HealthStatus", "OperationalStatus")));
                }
                catch (Exception e)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Failed to get virtual disks {0}. {1}", e.Message, e.StackTrace));
                }
            }
        }
        #endregion // ClusterNode

        /// <summary>
        /// Drains and pauses the cluster node the session runs on. The first phase is bounded by
        /// the larger of toSeconds/4 and 3600 seconds. In it, the code repeatedly waits up to 300
        /// seconds for the cluster to be ready and then runs Suspend-ClusterNode -Drain -Wait,
        /// retrying 30 seconds later after an error. The second phase waits for the node to be
        /// paused with no roles, using whatever is left of toSeconds but at least 3600 seconds.
        /// Failures throw, cluster details are always dumped to the log, and a cluster service that
        /// is not running throws at once.
        /// </summary>
        public static void SuspendClusterNode(PowerShell ps, int toSeconds = 14400)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Start to suspend cluster node {0}.", ps.Host));
            if (IsClusterNode(ps))
            {
                try
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Wait cluster node {0} to be ready for suspending.", ps.Host));
                    // The default of 14400 gives 3600, because 14400/4 is not above 3600; 28800
                    // gives 7200.
                    int toSecondsReadyForSuspend = toSeconds / 4 > 3600 ? toSeconds / 4 : 3600;

                    var tsBegin = DateTime.Now;
                    string errorReason = null;
                    while (true)
                    {
                        // A node that is already suspended, for example by an earlier attempt,
                        // ends the first phase with no error.
                        if (_isClusterNodeSuspended(ps))
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Cluster node {0} is already suspended.", ps.Host));
                            errorReason = null;
                            break;
                        }

                        if (_waitClusterNodeReadyForSuspend(ps, 300))
                        {
                            try
                            {
                                LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("[{0}]: Suspend-ClusterNode -Drain -Wait -Confirm:$false", ps.Host));
                                ps.exec("Suspend-ClusterNode -Drain -Wait -Confirm:$false | Select -Property Name,State,DrainStatus | Out-Default");
                                LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("[{0}]: command result: {1}", ps.Host, ps.Output.trimEOL()));
                                errorReason = null;
                                break;
                            }
                            catch (Exception e)
                            {
                                // The error is kept so that a later timeout reports it instead of
                                // a plain Timeout.
                                errorReason = e.Message;
                                LoggerWacPlugin.GetSingleton().Logger.Warn(string.Format("[{0}]: Suspend-ClusterNode failed {1}. {2}", ps.Host, e.Message, e.StackTrace));
                            }
                        }

                        if (toSecondsReadyForSuspend - DateTime.Now.Subtract(tsBegin).TotalSeconds <= 0)
                        {
                            if (string.IsNullOrEmpty(errorReason))
                            {
                                errorReason = "Timeout";
                            }

                            LoggerWacPlugin.GetSingleton().Logger.Warn(string.Format("Try to suspend cluster node {0} failed, timeout in {1} seconds", ps.Host, toSecondsReadyForSuspend));
                            break;
                        }

                        Thread.Sleep(30000);
                    }

                    if (errorReason == null)
                    {
                        int secondsUsed = (int)DateTime.Now.Subtract(tsBegin).TotalSeconds;
                        // Example: toSeconds 14400 with 900 seconds used leaves 13500; with 13000
                        // used, the remainder of 1400 is raised to 3600.
                        int secondsLeft = toSeconds - secondsUsed > 3600 ? toSeconds - secondsUsed : 3600;
                        LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Wait cluster node {0} to be suspended.", ps.Host));
                        if (!_waitClusterNodeSuspended(ps, secondsLeft))
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Error(
                                string.Format("Failed to suspend the cluster node {0} in the duration {1} seconds. Please check cluster nodes, virtual disks, storage disks and jobs.",
                                ps.Host, Convert.ToInt64(DateTime.Now.Subtract(tsBegin).TotalSeconds).ToString())
                                );
                            throw new Exception(string.Format("Failed to suspend the cluster node {0} in the duration {1} seconds. Please check the state of cluster nodes, virtual disks and storage jobs, then try it again.",
                                ps.Host, Convert.ToInt64(DateTime.Now.Subtract(tsBegin).TotalSeconds).ToString())
                                );
                        }
                    }
                    else
                    {
                        // A closing period is added only when the error message lacks one, so the
                        // sentence that follows reads correctly.
                        LoggerWacPlugin.GetSingleton().Logger.Error(
                            string.Format("Failed to suspend the cluster node {0} in the duration {1} seconds. Error message: {2}{3} Please check the state of cluster nodes, virtual disks and storage jobs, then try it again.",
                            ps.Host, Convert.ToInt64(DateTime.Now.Subtract(tsBegin).TotalSeconds).ToString(), errorReason, errorReason.Trim().EndsWith(".") ? string.Empty : "."
                            ));

                        throw new Exception(string.Format("Failed to suspend the cluster node {0} in the duration {1} seconds. Please check the state of cluster nodes, virtual disks and storage jobs, then try it again.",
                            ps.Host, Convert.ToInt64(DateTime.Now.Subtract(tsBegin).TotalSeconds).ToString()));
                    }

                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Complete to suspend cluster node {0}.", ps.Host));
                }
                finally
                {
                    // Runs on success and on every exception, so the log always shows the cluster
                    // state after an attempt.
                    DumpClusterInformation(ps);
                }
            }
            else
            {
                // IsClusterNode returned false because the service is missing, stopped or not yet
                // Running; its state is logged before throwing.
                LogClusterServiceStatus(ps);
                throw new Exception(string.Format("The Cluster Service is not installed or stopped on the server: {0}", ps.Host));
            }
        }

        /// <summary>
        /// Brings the paused node the session runs on back into the cluster. It first waits up to
        /// 300 seconds for the cluster service and, if the service is not running, starts it and
        /// waits another 180. The first phase, bounded by the larger of toSeconds/4 and 1200
        /// seconds (7200 by default), waits for the node to be Paused and then runs
        /// Resume-ClusterNode -Failback Immediate. The second phase waits for the whole cluster and
        /// its storage to be healthy, using the remaining time but at least 14400 seconds.
        /// </summary>
        public static void ResumeClusterNode(PowerShell ps, int toSeconds = 28800)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Start to resume cluster node {0}.", ps.Host));

            bool isClusterServiceOn = _WaitClusterServiceOn(ps, 300);
            if (!isClusterServiceOn)
            {
                _startClusterService(ps);
                isClusterServiceOn = _WaitClusterServiceOn(ps, 180);
            }

            if (isClusterServiceOn)
            {
                try
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Wait cluster node {0} to be ready for resuming.", ps.Host));
                    int toSecondsReadyForResume = toSeconds / 4 > 1200 ? toSeconds / 4 : 1200;

                    var tsBegin = DateTime.Now;
                    string errorReason = null;
                    while (true)
                    {
                        // A node that is already Up skips the resume command and goes straight to
                        // the health wait.
                        if (ClusterNode.IsClusterNodesSt(ps, new string[] { ClusterNode.State_Up }, null, true))
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Cluster node {0} is already in up state.", ps.Host));
                            errorReason = null;
                            break;
                        }

                        if (ClusterNode.WaitClusterNodesSt(ps, new string[] { ClusterNode.State_Paused }, null, true, 300))
                        {
                            try
                            {
                                LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("[{0}]: Resume-ClusterNode -Failback Immediate", ps.Host));
                                ps.exec("Resume-ClusterNode -Failback Immediate | Select -Property Name,State,DrainStatus | Out-Default");
                                LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("[{0}]: command result: {1}", ps.Host, ps.Output.trimEOL()));
                                errorReason = null;
                                break;
                            }
                            catch (Exception e)
                            {
                                // Unlike suspend, a failed resume command ends the first phase
                                // immediately and leads to the exception below.
                                errorReason = e.Message;
                                LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("[{0}]: Resume-ClusterNode failed {1}. {2}", ps.Host, e.Message, e.StackTrace));
                                break;
                            }
                        }

                        if (toSecondsReadyForResume - DateTime.Now.Subtract(tsBegin).TotalSeconds <= 0)
                        {
                            if (string.IsNullOrEmpty(errorReason))
                            {
                                errorReason = "Timeout";
                            }

                            LoggerWacPlugin.GetSingleton().Logger.Warn(string.Format("Cluster node {0} is not ready for resume, timeout in {1} seconds.", ps.Host, toSecondsReadyForResume));
                            break;
                        }

                        Thread.Sleep(30000);
                    }

                    if (errorReason == null)
                    {
                        int secondsUsed = (int)DateTime.Now.Subtract(tsBegin).TotalSeconds;
                        // Example: 28800 with 1000 seconds used leaves 27800; with 20000 used, the
                        // remainder of 8800 is raised to 14400.
                        int secondsLeft = toSeconds - secondsUsed > 14400 ? toSeconds - secondsUsed : 14400;

                        LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Wait cluster node {0} to be resumed.", ps.Host));
                        if (!_waitClusterNodeResumed(ps, secondsLeft))
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Error(
                                string.Format("Failed to resume the cluster node {0} in the duration {1} seconds.",
                                ps.Host, Convert.ToInt64(DateTime.Now.Subtract(tsBegin).TotalSeconds).ToString())
                                );

                            throw new Exception(string.Format("Failed to resume the cluster node {0} in the duration {1} seconds. Please check the state of cluster nodes, virtual disks and storage jobs, then try it again.",
                                ps.Host, Convert.ToInt64(DateTime.Now.Subtract(tsBegin).TotalSeconds).ToString())
                                );
                        }
                    }
                    else
                    {
                        throw new Exception(string.Format("Failed to resume the cluster node {0} in the duration {1} seconds. Error message {2}{3} Please check the state of cluster nodes, virtual disks and storage jobs, then try it again.",
                            ps.Host, Convert.ToInt64(DateTime.Now.Subtract(tsBegin).TotalSeconds).ToString(),
                            errorReason, errorReason.Trim().EndsWith(".") ? string.Empty : "."
                            ));
                    }

                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Complete to resume cluster node {0}.", ps.Host));
                }
                finally
                {
                    DumpClusterInformation(ps);
                }
            }
            else
            {
                LogClusterServiceStatus(ps);
                throw new Exception(string.Format("The Cluster Service is not installed or stopped on the server: {0}", ps.Host));
            }
        }

        /// <summary>
        /// Returns an empty string when, within timeoutSeconds, all nodes are Up with drain status
        /// Completed or NotInitiated, no storage job is unfinished, and all virtual disks and pools
        /// are healthy. Otherwise it returns one newline-terminated line per check that failed in
        /// the last poll, each naming a command to inspect it, and dumps cluster details. Polls
        /// every 10 seconds.
        /// </summary>
        public static string CheckClusterReadiness(PowerShell ps, int timeoutSeconds = 60)
        {
            string errorMessage = string.Empty;

            var tsBegin = DateTime.UtcNow;

            while (true)
            {
                // All four checks run on every poll, so the failure message can report each one
                // separately.
                bool isAllNodeReady = ClusterNode.IsClusterNodesSt(ps, new string[] { ClusterNode.State_Up }, new string[] { ClusterNode.DrainStatus_Completed, ClusterNode.DrainStatus_NotInitiated });
                bool noStorageJobs = !StorageJob.hasStorageJobs(ps);
                bool isAllVirtualDisksHealth = VirtualDisk.IsVirtualDisksHealthy(ps);
                bool isAllStoragePoolsHealthy = StoragePool.IsStoragePoolsHealthy(ps);
                if (isAllNodeReady & noStorageJobs & isAllVirtualDisksHealth & isAllStoragePoolsHealthy)
                {
                    break;
                }

                if (DateTime.UtcNow.Subtract(tsBegin).TotalSeconds > timeoutSeconds)
                {
                    if (!isAllNodeReady)
                    {
                        errorMessage += "Not all cluster nodes in Up state or in correct DrainStatus. Check it with command: Get-ClusterNode | Select Name,State,DrainStatus\n";
                    }
                    if (!noStorageJobs)
                    {
                        errorMessage += "There is incompleted storage job. Check it with command: Get-StorageJob\n";
                    }
                    if (!isAllVirtualDisksHealth)
                    {
                        errorMessage += "There is virtual disk not in healthy state. Check it with command: Get-VirtualDisk\n";
                    }
                    if (!isAllStoragePoolsHealthy)
                    {
                        errorMessage += "There is storage pool not in healthy state. Check it with command: Get-StoragePool\n";
                    }

                    LoggerWacPlugin.GetSingleton().Logger.Error("Check cluster readiness failed.");
                    DumpClusterInformation(ps);
                    break;
                }

                Thread.Sleep(10000);

            }

            return errorMessage;
        }

        /// <summary>
        /// Waits for ClusSvc to be Running, polling every 3 seconds. It gives up at once when the
        /// service is not installed (empty result) or is Stopped with a start type that does not
        /// begin with Automatic. Other states, such as a stopped automatic service, keep polling
        /// until toSeconds. With 0 it is a single check, which IsClusterNode relies on.
        /// </summary>
        private static bool _WaitClusterServiceOn(PowerShell ps, int toSeconds = 600)
        {
            var tsBegin = DateTime.Now;
            Collection<PSObject> svc = null;
            while (true)
            {
                try
                {
                    // If this query throws, svc keeps the previous poll's result, and that result
                    // is evaluated again.
                    svc = ps.exec("Get-Service -Name 'ClusSvc' | Select -Property Name,Status,StartType,DisplayName");
                }
                catch (Exception e)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn("Get-Service -Name 'ClusSvc', {0}\n{1}", e.Message, e.StackTrace);
                }

                if (svc != null)
                {
                    if (svc.Count == 0)
                    {
                        // not installed
                        break;
                    }

                    var status = PowerShell.ReadMemberValueString(svc[0], "Status");
                    var startType = PowerShell.ReadMemberValueString(svc[0], "StartType");
                    if (status != null && startType != null)
                    {
                        if (status.Equals("Running"))
                        {
                            return true;
                        }
                        else if (status.Equals("Stopped") && !startType.StartsWith("Automatic"))
                        {
                            break;
                        }
                    }
                }

                if (DateTime.Now.Subtract(tsBegin).TotalSeconds >= toSeconds)
                {
                    break;
                }

                Thread.Sleep(3000);
            }

            return false;
        }

        /// <summary>
        /// Start errors are only logged; the caller's second wait on the service decides the
        /// outcome.
        /// </summary>
        private static void _startClusterService(PowerShell ps)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Try to start cluster service on {0}.", ps.Host));
            try
            {
                ps.exec("Start-Service -Name 'ClusSvc'");
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn(string.Format("Failed to start cluster service on {0}, {1}. {2}", ps.Host, e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// True only if ClusSvc is Running at this moment; it does not wait.
        /// </summary>
        public static bool IsClusterNode(PowerShell ps)
        {
            return _WaitClusterServiceOn(ps, 0);
        }

        public static bool IsS2DCluster(PowerShell ps)
        {
            // True when Get-ClusterS2D reports the Enabled state.
            var r = ps.exec("Get-ClusterS2D | ? State -eq 'Enabled'", true);
            return r != null && r.Count > 0;
        }

        public static bool IsDiskInMaintenanceMode(PowerShell ps)
        {
            // True when any physical disk reports the In Maintenance Mode operational status;
            // checked while waiting for a resume on S2D clusters.
            var r = ps.exec("Get-PhysicalDisk | ? OperationalStatus -eq 'In Maintenance Mode'", true);
            return r != null && r.Count > 0;
        }

        public static void LogClusterServiceStatus(PowerShell ps)
        {
            try
            {
                var r = ps.exec("Get-Service -Name 'ClusSvc' | Select -Property Name,Status,StartType,DisplayName");
                LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Cluster service on {0}:\n{1}", ps.Host, r.ToArray().FormatTable("Name", "Status", "StartType", "DisplayName")));
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Failed to get cluster service on {0}, {1}. {2}", ps.Host, e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Logs each physical disk's identity, media type, pool eligibility, status and usage. It
        /// is used around the maintenance-mode repair and in the cluster dump.
        /// </summary>
        public static void LogPhysicalDiskStatus(PowerShell ps)
        {
            try
            {
                var r = ps.exec("Get-PhysicalDisk | Select -Property FriendlyName,SerialNumber,MediaType,CanPool,OperationalStatus,HealthStatus,Usage");
                LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Physical disk status:\n{0}", r.ToArray().FormatTable("FriendlyName", "SerialNumber", "MediaType", "CanPool", "OperationalStatus", "HealthStatus", "Usage")));
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Failed to get physical disks on {0}, {1}. {2}", ps.Host, e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Checks cluster-wide readiness before draining: every node Up with drain NotInitiated or
        /// Completed, no unfinished storage job, healthy virtual disks and pools, and no queued
        /// role on this node. It rechecks every 30 seconds, so a 300-second limit allows up to
        /// about 11 polls, and it logs each flag on timeout.
        /// </summary>
        private static bool _waitClusterNodeReadyForSuspend(PowerShell ps, int toSeconds = 1200)
        {
            var tsBegin = DateTime.Now;

            while (true)
            {
                bool isAllNodeReady = ClusterNode.IsClusterNodesSt(ps, new string[] { ClusterNode.State_Up }, new string[] { ClusterNode.DrainStatus_NotInitiated, ClusterNode.DrainStatus_Completed });
                bool noStorageJobs = !StorageJob.hasStorageJobs(ps);
                bool isAllVirtualDisksHealth = VirtualDisk.IsVirtualDisksHealthy(ps);
                bool isAllStoragePoolsHealthy = StoragePool.IsStoragePoolsHealthy(ps);
                bool noRoleQueued = !ClusterRole.IsRoleQueuedOnCluster(ps);
                if (isAllNodeReady & noStorageJobs & isAllVirtualDisksHealth & isAllStoragePoolsHealthy & noRoleQueued)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Cluster node {0} is ready for suspend.", ps.Host));
                    return true;
                }

                if (DateTime.Now.Subtract(tsBegin).TotalSeconds >= toSeconds)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn(string.Format("Cluster node {0} is not ready for suspend in {1} seconds, with isAllNodeReady={2}, noStorageJobs={3}, isAllVirtualDisksHealth={4}, isAllStoragePoolsHealthy={5}, noRoleQueued={6}", ps.Host, toSeconds, isAllNodeReady, noStorageJobs, isAllVirtualDisksHealth, isAllStoragePoolsHealthy, noRoleQueued));
                    break;
                }

                Thread.Sleep(30000);
            }

            return false;
        }

        /// <summary>
        /// Waits for this node to be Paused with drain status NotInitiated or Completed and to own
        /// no cluster group. It first sleeps for the lesser of 60 seconds and toSeconds, then polls
        /// every 30 seconds. A drain status of Failed ends the wait with false at once. With
        /// toSeconds 0, as _isClusterNodeSuspended uses it, there is no initial sleep, one check
        /// decides, and no timeout line is logged.
        /// </summary>
        private static bool _waitClusterNodeSuspended(PowerShell ps, int toSeconds = 3600)
        {
            var tsBegin = DateTime.Now;

            Thread.Sleep((toSeconds > 60 ? 60 : toSeconds) * 1000);

            while (true)
            {
                // IsClusterNodesSt with a null state list checks drain status only, here for the
                // current node alone.
                if (ClusterNode.IsClusterNodesSt(ps, null, new string[] { ClusterNode.DrainStatus_Failed }, true))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Suspend cluster node {0} failed, drain status is Failed.", ps.Host));
                    break;
                }

                bool isNodePaused = ClusterNode.IsClusterNodesSt(ps, new string[] { ClusterNode.State_Paused }, new string[] { ClusterNode.DrainStatus_NotInitiated, ClusterNode.DrainStatus_Completed }, true);
                bool noRoleOnNode = !ClusterRole.IsRoleOnClusterNode(ps);
                if (isNodePaused && noRoleOnNode)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Suspend cluster node {0} successfully.", ps.Host));
                    return true;
                }

                if (DateTime.Now.Subtract(tsBegin).TotalSeconds >= toSeconds)
                {
                    if (toSeconds <= 0)
                        break;

                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Cluster node {0} is not suspended in {1} seconds, with isNodePaused={2}, noRoleOnNode={3}", ps.Host, toSeconds, isNodePaused, noRoleOnNode));
                    break;
                }

                Thread.Sleep(30000);
            }

            return false;
        }

        private static bool _isClusterNodeSuspended(PowerShell ps)
        {
            return _waitClusterNodeSuspended(ps, 0);
        }

        /// <summary>
        /// After a resume, waits for every node in the cluster, not just this one, to be Up with
        /// drain NotInitiated or Completed, with no unfinished storage job and with healthy virtual
        /// disks and pools. It sleeps for up to 300 seconds first, then polls every 30 seconds. A
        /// drain status of Failed on this node returns false immediately.
        /// </summary>
        public static bool _waitClusterNodeResumed(PowerShell ps, int toSeconds = 3600)
        {
            var tsBegin = DateTime.Now;

            Thread.Sleep((toSeconds > 300 ? 300 : toSeconds) * 1000);

            // Read once per call; set to true after the repair below, so the repair runs at most
            // once per call.
            bool isNotS2dCluster = !IsS2DCluster(ps); ////workaround for blocking

            while (true)
            {
                if (ClusterNode.IsClusterNodesSt(ps, null, new string[] { ClusterNode.DrainStatus_Failed }, true))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error(string.Format("Resume cluster node {0} failed, drain status is Failed.", ps.Host));
                    break;
                }

                bool isNodeUp = ClusterNode.IsClusterNodesSt(ps, new string[] { ClusterNode.State_Up }, new string[] { ClusterNode.DrainStatus_NotInitiated, ClusterNode.DrainStatus_Completed }, false);
                bool noStorageJobs = !StorageJob.hasStorageJobs(ps);
                bool isAllVirtualDisksHealth = VirtualDisk.IsVirtualDisksHealthy(ps);
                bool isAllStoragePoolsHealthy = StoragePool.IsStoragePoolsHealthy(ps);

                if (isNodeUp & noStorageJobs & isAllVirtualDisksHealth & isAllStoragePoolsHealthy)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Resume cluster node {0} successfully.", ps.Host));
                    return true;
                }

                if (DateTime.Now.Subtract(tsBegin).TotalSeconds >= toSeconds)
                {
                    if (toSeconds <= 0)
                        break;
                    var s = string.Format("Cluster node {0} is not resumed in {1} seconds, with isNodeUp={2}, noStorageJobs={3}, isAllVirtualDisksHealth={4}, isAllStoragePoolsHealthy={5}",
                        ps.Host, toSeconds, isNodeUp, noStorageJobs, isAllVirtualDisksHealth, isAllStoragePoolsHealthy);
                    LoggerWacPlugin.GetSingleton().Logger.Info(s);
                    break;
                }

                //workaround for blocking - start
                if (isNotS2dCluster==false)
                {
                    // On an S2D cluster where no role is queued anywhere but a disk is still in
                    // maintenance mode, storage maintenance mode is turned off for this node
                    // through Repair-ClusterS2D. Disk status is logged before and after.
                    if (!ClusterRole.IsRoleQueuedOnCluster(ps, false) && IsDiskInMaintenanceMode(ps))
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Info("No role in Queued state but some disks still in maintence mode, try to repair s2d cluster");
                        LoggerWacPlugin.GetSingleton().Logger.Info("Disk information before repairing s2d cluster");
                        PowerShellHelper.LogPhysicalDiskStatus(ps);
                        string cmd = "Repair-ClusterS2D -DisableStorageMaintenanceMode -Node $env:computername -Confirm:$false";
                        ps.exec(cmd, true);
                        isNotS2dCluster = true;
                        LoggerWacPlugin.GetSingleton().Logger.Info("Disk information after repairing s2d cluster");
                        PowerShellHelper.LogPhysicalDiskStatus(ps);
                    }
                }
                //workaround for blocking - end

                Thread.Sleep(30000);
            }

            return false;
        }

        /// <summary>
        /// Logs the service, node, role, storage job, pool, virtual disk and physical disk tables
        /// in that order, between start and end markers. Each logger catches its own errors and the
        /// outer catch covers anything else, so this never throws; that matters because it runs
        /// inside finally blocks.
        /// </summary>
        public static void DumpClusterInformation(PowerShell ps)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("Dump cluster information - start:");
            try
            {
                _DumpClusterInformation(ps);
            }
            catch (Exception)
            {
            }

            LoggerWacPlugin.GetSingleton().Logger.Info("Dump cluster information - end.");
        }

        private static void _DumpClusterInformation(PowerShell ps)
        {

            LogClusterServiceStatus(ps);
            PowerShellHelper.ClusterNode.LogClusterNodeStatus(ps);
            PowerShellHelper.ClusterRole.LogClusterRoleStatus(ps);
            PowerShellHelper.StorageJob.LogStorageJobStatus(ps);
            PowerShellHelper.StoragePool.LogStoragePoolStatus(ps);
            PowerShellHelper.VirtualDisk.LogVirtualDiskStatus(ps);
            PowerShellHelper.LogPhysicalDiskStatus(ps);
        }
        #endregion // StorageSpaceDirect

        #region IBMgmt
        /// <summary>
        /// Refresh inventory cache by calling Get-ServerData -DataType "Inventory"
        /// </summary>
        /// <param name="ps"></param>
        public static void RefreshInventoryCache(PowerShell ps)
        {
            // A null session logs a warning and returns; other failures are logged as well, so
            // this method never throws.
            if (ps == null)
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn("RefreshInventoryCache failed because ps is null");
                return;
            }
            LoggerWacPlugin.GetSingleton().Logger.Info("RefreshInventoryCache on {0} started.", ps.Host);
            try
            {
                // Called only for its side effect; the returned JSON is discarded.
                PowerShellHelper.GetServerData(ps, "Inventory");
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn("RefreshInventoryCache on {0} failed, {1}", ps.Host, e.Message);
            }
        }

        /// <summary>
        /// Get server data by calling Get-ServerData
        /// </summary>
        /// <param name="ps"></param>
        /// <param name="dataType">Data type.</param>
        /// <param name="intervalSec">Wait how long before calling the next.</param>
        /// <param name="timeoutSec">Timeout in seconds.</param>
        /// <returns></returns>
        public static JObject GetServerData(PowerShell ps, string dataType, int intervalSec = 0, int timeoutSec = 600)
        {
            JObject jObj = null;
            try
            {
                // Imports the data module from the ProgramData path on the session's host. The
                // finally block removes it again whatever happens.
                string cmdModule = "$curPath = Join-path -Path $env:ProgramData -ChildPath 'Evritra\\HonoluluExtension\\ibmgmt'; $modulePath = Join-path -Path $curPath -ChildPath 'Evritra.Server.Honolulu.IBMgmt.Mod.dll'; Import-Module $modulePath; ";
                ps.exec(cmdModule);

                // The JSON comes back through Out-Default into the session's Output. An empty
                // reply throws.
                string cmd = string.Format("$obj = Get-ServerData -DataType '{0}' -Interval {1} | Out-Default", EscapeSingleQuoted(dataType), intervalSec);
                LoggerWacPlugin.GetSingleton().Logger.Info("Get-ServerData -DataType {0} -Interval {1} on host {2}", dataType, intervalSec, ps.Host);
                ps.exec(cmd);
                var serverDataStr = ps.Output.trimEOL();

                if (string.IsNullOrEmpty(serverDataStr))
                {
                    var err = string.Format("Get-ServerData -DataType '{0}' on {1} failed, the return data is empty", dataType, ps.Host);
                    LoggerWacPlugin.GetSingleton().Logger.Warn("{0}, return value:\n{1}", err, serverDataStr);
                    throw new Exception(err);
                }

                jObj = JsonUtil.loadJObject(serverDataStr);

                var tsBegin = DateTime.UtcNow;

                // In this follow-up loop, a reply without isCollectRequired is treated as still
                // collecting, and a false value ends the loop with that reply as the result. A
                // non-empty message while still collecting throws. Otherwise the loop waits 10
                // seconds and asks again with -Interval -1 until timeoutSec passes; with the
                // default of 600, that is roughly 60 follow-up queries. If parsing yields null,
                // the loop ends and null is returned.
                while (jObj != null)
                {
                    bool isCollectRequired = jObj.Property("isCollectRequired") != null ? jObj["isCollectRequired"].ToObject<bool>() : true;
                    string err = jObj.Property("message") != null ? jObj["message"].ToString() : string.Empty;
                    if (!isCollectRequired)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Info("Get-ServerData -DataType {0} on {1} completed.", dataType, ps.Host);
                        break;
                    }
                    else if (!string.IsNullOrEmpty(err))
                    {
                        var errmsg = string.Format("Get-ServerData -DataType {0} on {1} failed with message {2}", dataType, ps.Host, err);
                        LoggerWacPlugin.GetSingleton().Logger.Warn(errmsg);
                        throw new Exception(errmsg);
                    }
                    else if (DateTime.UtcNow.Subtract(tsBegin).TotalSeconds > timeoutSec)
                    {
                        var errmsg = string.Format("Get-ServerData -DataType {0} on {1} timeout in {2} seconds", dataType, ps.Host, timeoutSec);
                        LoggerWacPlugin.GetSingleton().Logger.Warn(errmsg);
                        throw new Exception(errmsg);
                    }

                    System.Threading.Thread.Sleep(10000);

                    cmd = string.Format("$obj = Get-ServerData -DataType '{0}' -Interval {1} | Out-Default", EscapeSingleQuoted(dataType), -1);
                    ps.exec(cmd);
                    serverDataStr = ps.Output.trimEOL();

                    if (string.IsNullOrEmpty(serverDataStr))
                    {
                        var errmsg = string.Format("Get-ServerData -DataType '{0}' -Interval {1} on {2} failed, the return value is empty", dataType, -1, ps.Host);
                        LoggerWacPlugin.GetSingleton().Logger.Warn("{0}, return value:\n{1}", errmsg, serverDataStr);
                        throw new Exception(errmsg);
                    }

                    jObj = JsonUtil.loadJObject(serverDataStr);
                }
            }
            finally
            {
                try
                {
                    ps.exec("Remove-Module 'Evritra.Server.Honolulu.IBMgmt.Mod'");
                }
                catch (Exception e)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn(e.Message);
                }
            }

            LoggerWacPlugin.GetSingleton().Logger.Info("GetServerData {0} completed", dataType);

            return jObj;
        }

        /// <summary>
        /// Reads the product name, serial number, vendor and UUID from Win32_ComputerSystemProduct
        /// and returns them as JSON, together with machine type, model and the BMC address. Only
        /// the first CIM object is used, and a vendor outside the built-in list below, compared
        /// without regard to case, throws. A null query result returns null.
        /// </summary>
        public static JObject GetBasicHwInfo(PowerShell ps)
        {
            var results = ps.exec("Get-CimInstance Win32_ComputerSystemProduct | select Name,IdentifyingNumber,Vendor,UUID");

            if (results == null)
            {
                return null;
            }

            var psObj = results[0];

            string[] evritraVendorNames = { "evritra", "LNVO", "LVO", "LENO" };
            string vendor = PowerShell.ReadMemberValueString(psObj, "Vendor");
            if (!evritraVendorNames.Contains(vendor, StringComparer.OrdinalIgnoreCase))
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn("{0} is not a Evritra server, the vendor is {1}", ps.Host, vendor);
                throw new Exception("It's not a Evritra server");
            }

            var jsHwInfo = new JObject();

            string name = PowerShell.ReadMemberValueString(psObj, "Name");
            string serialNumber = PowerShell.ReadMemberValueString(psObj, "IdentifyingNumber");
            string uuid = PowerShell.ReadMemberValueString(psObj, "UUID");
            // Matches a bracketed part after the product name, as in Server -[ABCD1234]-. The
            // match is -[ABCD1234]-: Substring(2, 4) gives the type ABCD, the text from index 6 up
            // to ]- at index 10 gives the model 1234, and the text before -[, trimmed, gives
            // Server. The pattern needs at least five characters between the brackets.
            Regex model_re = new Regex(@"-\[(.{4}).+\]-");

            if (name != null && model_re.IsMatch(name))
            {
                var mtm = model_re.Match(name).Value;
                jsHwInfo.Add("machineType", mtm.Substring(2, 4));
                jsHwInfo.Add("machineModel", mtm.Substring(6, mtm.IndexOf("]-") - 6));
                jsHwInfo.Add("productName", name.Substring(0, name.IndexOf("-[")).Trim());
            }
            else
            {
                jsHwInfo.Add("productName", name);

                string skuNumber = null;

                // Without the bracketed form, type and model come from the system SKU: the first
                // four characters are the type and the rest the model, so ABCD1234 gives ABCD and
                // 1234. A missing SKU, or one shorter than four characters, throws.
                var results1 = ps.exec("Get-CimInstance -Namespace root\\wmi MS_SystemInformation | select SystemSKU");
                if (results1 != null)
                {
                    skuNumber = PowerShell.ReadMemberValueString(results1[0], "SystemSKU");
                }

                if (skuNumber != null && skuNumber.Length >= 4)
                {
                    jsHwInfo.Add("machineType", skuNumber.Substring(0, 4));
                    jsHwInfo.Add("machineModel", skuNumber.Substring(4));
                }
                else
                {
                    throw new Exception(string.Format("Cannot retrieve machine type and model from {0}", ps.Host));
                }

            }
            jsHwInfo.Add("serialNumber", serialNumber);
            jsHwInfo.Add("manufacturer", vendor);

            // Hyphens are removed from the UUID, and a missing UUID becomes an empty string.
            jsHwInfo.Add("uuid", string.IsNullOrEmpty(uuid) ? "" : uuid.Replace("-", ""));

            string bmcIp = "";
            // A failure to read the BMC address is only logged, leaving bmcIp empty in the result.
            try
            {
                bmcIp = PowerShellHelper.getBmcIpv4Address(ps);
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to get bmc ip address, {0}", e.Message);
            }

            jsHwInfo.Add("bmcIp", bmcIp);

            return jsHwInfo;
        }

        /// <summary>
        /// Resolves the requested package IDs against the local repository and stages their files
        /// under a temp folder named after the host and session. It then zips them, copies the zip
        /// to remoteUpdateRepositoryPath on the host, expands it there and deletes the remote zip.
        /// Child packages are folded into their parents, so each parent is written once, limited to
        /// its listed children. Returns the packages after that folding; when nothing matches, no
        /// file work happens and the empty array is returned.
        /// </summary>
        public static UpdatePackage[] CopySystemUpdatesToRemote(
                PowerShellRemote psRemote,
                string[] fixIDs,
                string remoteUpdateRepositoryPath,
                string localFilePath = null,
                Dictionary<string, List<string>> addMTsDic = null,
                string[] fixesIgnored = null,
                string[] deviceMTs = null
            )
        {
            LoggerWacPlugin.GetSingleton().Logger.Debug("CopySystemUpdatesToRemote FixIDs to install {0}.", fixIDs);
            LoggerWacPlugin.GetSingleton().Logger.Debug("CopySystemUpdatesToRemote remoteUpdateRepositoryPath {0}.", localFilePath);

            LoggerWacPlugin.GetSingleton().Logger.Debug("CopySystemUpdatesToRemote addMTsDic {0}.",
                (addMTsDic == null) ? null : string.Join("; ", addMTsDic.Select(m => m.Key + ": " + string.Join(",", m.Value))));

            LoggerWacPlugin.GetSingleton().Logger.Debug("CopySystemUpdatesToRemote fixesIgnored {0}.",
                (fixesIgnored == null) ? null : string.Join(",", fixesIgnored));
            LoggerWacPlugin.GetSingleton().Logger.Debug("CopySystemUpdatesToRemote deviceMTs {0}.",
                (deviceMTs == null) ? null : string.Join(",", deviceMTs));

            // A null localFilePath falls back to the repository singleton's local directory.
            if (localFilePath == null)
            {
                localFilePath = UpdatesRepository.GetSingleton().LocalUpdateRepositoryDirectory;
            }

            UpdatePackage[] updatePackages = UpdatesRepository.GetUpdatePackagesByFixIDs(fixIDs, localFilePath, true, fixesIgnored, deviceMTs);

            if (updatePackages.Length > 0)
            {
                string psTempPath = Path.Combine(AppConfig.GetAppTempPath(), psRemote.Host);
                string psTempSessionPath = Path.Combine(psTempPath, psRemote.SessionName);

                // The host's temp entry is registered with the app runtime for the duration of the
                // staging and copy, and is deleted once the remote zip has been removed.
                AppRuntime.GetSingleton().addTMP(psRemote.Host);
                LoggerWacPlugin.GetSingleton().Logger.Debug("Add temp {0}.", psRemote.Host);

                Directory.CreateDirectory(psTempSessionPath);

                // Maps each parent package ID, case-insensitively, to the IDs of its requested
                // children, so SaveUpdateFilesInDrumFormat can limit each parent to those
                // children. A parent with no entry is saved whole and logged as all.
                var microIdsDic = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var package in updatePackages)
                {
                    if (package.Parent != null)
                    {
                        if (!microIdsDic.ContainsKey(package.Parent.FixId))
                        {
                            microIdsDic.Add(package.Parent.FixId, new List<string>());
                        }
                        microIdsDic[package.Parent.FixId].Add(package.FixId);
                    }
                }

                // Replaces each child with its parent and drops repeats, so a parent requested
                // through several children is processed once.
                updatePackages = updatePackages.Select(x => x.Parent == null ? x : x.Parent).Distinct().ToArray();

                foreach (var package in updatePackages)
                {
                    // Extra machine types for this package, when the caller supplied any.
                    string[] mts = ((addMTsDic == null) || !addMTsDic.ContainsKey(package.FixId)) ? null : addMTsDic[package.FixId].ToArray();
                    string[] microIds = microIdsDic.ContainsKey(package.FixId) ? microIdsDic[package.FixId].ToArray() : null;
                    package.SaveUpdateFilesInDrumFormat(psTempSessionPath, mts, true, microIds);
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Update package: {0}, micro packages: {1}", package.FixId, microIds == null ? "all" : string.Join(",", microIds)));
                }

                // The zip is written next to the session folder rather than inside it, so
                // compressing session\* cannot include the archive itself.
                var psTempZipFileName = string.Format("{0}.zip", psRemote.SessionName);
                var psTempZipFilePath = Path.Combine(psTempPath, psTempZipFileName);
                string src = Path.Combine(psTempSessionPath, "*");
                psRemote.PSFrom.CompressArchive(psTempZipFilePath, true, src);

                if (File.Exists(psTempZipFilePath))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(String.Format("Compress Update Packages to {0} successfully, size is {1}", psTempZipFilePath, new FileInfo(psTempZipFilePath).Length));
                }
                else
                {
                    LoggerWacPlugin.GetSingleton().Logger.Error("Failed to compress Update Packages");
                }

                string remoteZipFile = Path.Combine(remoteUpdateRepositoryPath, psTempZipFileName);

                psRemote.CopyFileToRemote(psTempZipFilePath, remoteZipFile, 3, false);
                LoggerWacPlugin.GetSingleton().Logger.Info(String.Format("Copy update zip package to {0}", psRemote.Host));

                psRemote.ExpandArchive(remoteZipFile, remoteUpdateRepositoryPath);
                psRemote.RemoveFile(remoteZipFile);

                AppRuntime.GetSingleton().deleteTMP(psRemote.Host);
            }

            return updatePackages;
        }

        /// <summary>
        /// Check IB module and update if it's needed.
        /// </summary>
        /// <param name="psRemote"></param>
        public static void CheckIbModuleOnRemote(PowerShellRemote psRemote)
        {
            // A missing local archive only logs a warning, and nothing is copied.
            var ibModuleZipPath = Path.Combine(AppConfig.GetAppDataPath(), IBMODULE_ZIP);
            if (!File.Exists(ibModuleZipPath))
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn("Inband module {0} does not exist", ibModuleZipPath);
                return;
            }

            var remoteIbModuleDirPath = Path.Combine(AppConfig.GetAppDataPath(psRemote), "ibmgmt");
            if (!psRemote.IsDirectory(remoteIbModuleDirPath))
            {
                psRemote.CreateDirectory(remoteIbModuleDirPath);
            }

            var remoteCommonFilePath = Path.Combine(remoteIbModuleDirPath, IBMODULE_COMMON_DLL);
            // When the common DLL already exists on the remote host, the copy is skipped if any
            // process holds it open. It is also skipped if the DLL's size and MD5 hash equal those
            // of the same entry inside the local archive.
            if (psRemote.IsFile(remoteCommonFilePath))
            {
                var lockResult = psRemote.TestFileLocked(new string[] { remoteCommonFilePath });
                if (lockResult.Count(x => x.Value.Length > 0) > 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("File {0} on {1} is locked by other process, ignore the IB module copying", remoteCommonFilePath, psRemote.Host);
                    return;
                }
                // same file on local and remote
                var check1 = ZipUtil.GetOneFileInfoFromZip(ibModuleZipPath, IBMODULE_COMMON_DLL);
                if (check1 != null && check1.Item1 == psRemote.GetFileSize(remoteCommonFilePath) && check1.Item2.Equals(psRemote.GetFileHashMD5(remoteCommonFilePath), StringComparison.OrdinalIgnoreCase))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Debug("Same file {0} on local and {1}, ingore the IB module copying", IBMODULE_COMMON_DLL, psRemote.Host);
                    return;
                }
            }

            // Copy and expansion errors are swallowed, and the remote zip is removed whether or
            // not they succeed; an error from RemoveFile itself still reaches the caller.
            var remoteZipFile = Path.Combine(remoteIbModuleDirPath, IBMODULE_ZIP);
            try
            {
                psRemote.CopyFileToRemote(ibModuleZipPath, remoteZipFile, 2, false);
                psRemote.ExpandArchive(remoteZipFile, remoteIbModuleDirPath);
            }
            catch
            {
            }
            finally
            {
                psRemote.RemoveFile(remoteZipFile);
            }
        }
        #endregion // IBMgmt
    }
}
