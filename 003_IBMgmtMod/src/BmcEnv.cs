/*
 * Prepares, and later undoes, host-side access to a BMC over a USB network link, using the IpmiKcs
 * and LanUsbHost singletons. PrepareBMC runs a fixed sequence and stops at the first failure:
 * check IPMI KCS, enable LanOverUsb, get or configure the BMC's USB LAN address, wait for and
 * enable the host's USB network device, then make the BMC address reachable. Each setting it
 * switches on is appended to a list of BmcAccess values, and that list is returned even when a
 * later step fails, with the reason in errMsg. RollbackBMC takes such a list and tries to switch
 * each entry off again, returning the entries it handled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Evritra.Server.Honolulu.Common.Logging;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    public class BmcEnv
    {
        /// <summary>
        /// Callers must check errMsg rather than the return value to tell success from failure:
        /// every failure is caught and turned into errMsg, and the returned array only records what
        /// was changed before the failure. bmcip stays empty unless every step up to the final
        /// reachability check has passed.
        /// </summary>
        public static BmcAccess[] PrepareBMC(out string bmcip, out string errMsg)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("Checking IPMI KCS.");
            List<BmcAccess> changes = new List<BmcAccess>();
            bmcip = string.Empty;
            errMsg = string.Empty;

            try
            {

                // The executing assembly's name is passed along with the KCS check. If the check
                // fails, nothing has been changed yet, so the returned array is empty.
                if (!IpmiKcs.GetSingleton().IsIpmiKcsEnabled(Assembly.GetExecutingAssembly().GetName().Name))
                {
                    errMsg = "IPMI KCS is not available, need to enable it manually.";
                    LoggerWacPlugin.GetSingleton().Logger.Error(errMsg);
                    throw new Exception(errMsg);
                }

                LoggerWacPlugin.GetSingleton().Logger.Info("IPMI KCS is available.");

                LoggerWacPlugin.GetSingleton().Logger.Info("Checking LanOverUsb.");
                // current and maxSeconds are shared by the two wait loops below, and each loop
                // resets them before it starts.
                DateTime current = DateTime.UtcNow;
                int maxSeconds = 0;
                //check enabled status of LanOverUsb
                if (!IpmiKcs.GetSingleton().IsLanOverUsbEnabled())
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("LanOverUsb is not available, try to enable it.");
                    // enable it first
                    if (IpmiKcs.GetSingleton().EnableLanOverUsb())
                    {
                        // wait for 120 seconds until usb lan is available
                        maxSeconds = 120;
                        current = DateTime.UtcNow;
                        do
                        {
                            // The sleep comes before the status check, so the first check runs
                            // about 3 seconds after enabling. Checks then repeat every 3 seconds
                            // until the status turns on or more than 120 seconds have passed since
                            // current.
                            System.Threading.Thread.Sleep(3000);
                            if (IpmiKcs.GetSingleton().IsLanOverUsbEnabled())
                            {
                                changes.Add(BmcAccess.LanUsb);
                                LoggerWacPlugin.GetSingleton().Logger.Info("Enable LanOverUsb successfully.");
                                break;
                            }
                            else
                            {
                                DateTime end = DateTime.UtcNow;
                                TimeSpan ts = end.Subtract(current);
                                if (ts.TotalSeconds > maxSeconds)
                                {
                                    // LanUsb is recorded before the timeout is thrown, so the
                                    // returned list still lets RollbackBMC try to disable a
                                    // LanOverUsb that may have been half enabled.
                                    changes.Add(BmcAccess.LanUsb);
                                    errMsg = "Failed to enable LanOverUsb - timeout.";
                                    LoggerWacPlugin.GetSingleton().Logger.Error(errMsg);
                                    throw new Exception(errMsg);
                                }
                            }
                        }
                        while (true);
                    }
                    else
                    {
                        errMsg = "Failed to enable LanOverUsb.";
                        LoggerWacPlugin.GetSingleton().Logger.Error(errMsg);
                        throw new Exception(errMsg);
                    }
                }

                LoggerWacPlugin.GetSingleton().Logger.Info("LanOverUsb is available.");

                LoggerWacPlugin.GetSingleton().Logger.Info("Checking LanOverUsb IP.");
                // get bmc lan usb ip address/mask
                Tuple<string, string> ipAddress = IpmiKcs.GetSingleton().GetUsbLanIpAddress();
                // if empty, config a default one
                if (ipAddress == null || ipAddress.Item1 == null)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("LanOverUsb IP is invalid, try to configure it.");
                    // With no argument, SetUsbLanIpAddress is asked to configure an address
                    // itself. A null tuple or a null Item1 in the result counts as failure.
                    ipAddress = IpmiKcs.GetSingleton().SetUsbLanIpAddress();
                    if (ipAddress == null || ipAddress.Item1 == null)
                    {
                        errMsg = "Failed to configure LanOverUsb IP.";
                        LoggerWacPlugin.GetSingleton().Logger.Error(errMsg);
                        throw new Exception(errMsg);
                    }
                }
                else
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Check if the current LanOverUsb IP is valid.");
                    // The address already present is passed in as the only candidate, and whatever
                    // comes back replaces ipAddress. Both branches therefore end with an address
                    // produced by SetUsbLanIpAddress.
                    ipAddress = IpmiKcs.GetSingleton().SetUsbLanIpAddress(new Tuple<string, string>[] { ipAddress });
                    if (ipAddress == null || ipAddress.Item1 == null)
                    {
                        errMsg = "Failed to configure LanOverUsb IP.";
                        LoggerWacPlugin.GetSingleton().Logger.Error(errMsg);
                        throw new Exception(errMsg);
                    }
                }

                LoggerWacPlugin.GetSingleton().Logger.Info("LanOverUsb IP {0}, mask {1}.", ipAddress.Item1, ipAddress.Item2);
                LoggerWacPlugin.GetSingleton().Logger.Info("Checking the USB Remote NDIS Network Device.");

                // Polls for up to 30 seconds, about once per second. Each IsNetworkDeviceInstalled
                // call re-queries WMI and may run a pnputil remove-and-rescan, so a single
                // iteration can take longer than the sleep alone.
                current = DateTime.UtcNow;
                maxSeconds = 30;
                while (!LanUsbHost.GetSingleton().IsNetworkDeviceInstalled())
                {
                    DateTime end = DateTime.UtcNow;
                    TimeSpan ts = end.Subtract(current);
                    if (ts.TotalSeconds > maxSeconds)
                    {
                        errMsg = "There is no USB Remote NDIS Network Device, make sure the Driver is correctly installed.";
                        LoggerWacPlugin.GetSingleton().Logger.Error(errMsg);
                        throw new Exception(errMsg);
                    }
                    System.Threading.Thread.Sleep(1000);
                }

                // IsLanUsbHostEnabled reads the adapter object cached by the last
                // IsNetworkDeviceInstalled call in the loop above, so this step must come after
                // that loop.
                if (!LanUsbHost.GetSingleton().IsLanUsbHostEnabled())
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("USB Remote NDIS Network Device is not available, try to enable it.");
                    if (!LanUsbHost.GetSingleton().EnableNetworkDevice())
                    {
                        errMsg = "Failed to enable the USB Remote NDIS Network Device, make sure the Driver is correctly installed.";
                        LoggerWacPlugin.GetSingleton().Logger.Error(errMsg);
                        throw new Exception(errMsg);
                    }
                    else
                    {
                        // Only recorded when this call did the enabling. An adapter that was
                        // already enabled is left out, so rollback will not disable it.
                        changes.Add(BmcAccess.NetworkDevice);
                        LoggerWacPlugin.GetSingleton().Logger.Info("USB Remote NDIS Network Device is enabled.");
                    }
                }

                LoggerWacPlugin.GetSingleton().Logger.Info("USB Remote NDIS Network Device is available.");
                bmcip = ipAddress.Item1;
                string subnetMask = ipAddress.Item2;
                // Short-circuit order: if the BMC already answers a ping, nothing is changed;
                // otherwise DHCP is tried, and only if that also fails is a static host address
                // set. Each setter returns true only after its own ping succeeds.
                if (!LanUsbHost.GetSingleton().Ping(bmcip) && !LanUsbHost.GetSingleton().SetDHCP(bmcip) &&
                    !LanUsbHost.GetSingleton().SetStaticIpAddress(bmcip, subnetMask))
                {
                    // Reached only when the ping, DHCP and the static address all failed. After a
                    // 2-second pause, one last ping with a 60-second timeout decides whether to
                    // give up.
                    System.Threading.Thread.Sleep(2000);
                    if (!LanUsbHost.GetSingleton().Ping(bmcip, 60))
                    {
                        errMsg = "Failed to set IP Address for USB Remote NDIS Network Device, make sure the Driver is correctly installed.";
                        LoggerWacPlugin.GetSingleton().Logger.Error(errMsg);
                        throw new Exception(errMsg);
                    }
                }

                LoggerWacPlugin.GetSingleton().Logger.Info("LanOverUsb is connectable.");
            }
            catch (Exception e)
            {
                // The message has already been logged at each throw site, so here it is only
                // copied into errMsg; changes keeps whatever was added before the failure.
                errMsg = e.Message;
            }
            return changes.ToArray();
        }

        /// <summary>
        /// Entries are undone independently and in the given order. A null or empty input returns
        /// an empty array at once. The result lists the entries that were undone, or that needed no
        /// action.
        /// </summary>
        public static BmcAccess[] RollbackBMC(BmcAccess[] bmcAccesses)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("Checking IPMI KCS.");
            List<BmcAccess> changes = new List<BmcAccess>();

            if (bmcAccesses == null || bmcAccesses.Length == 0)
            {
                return changes.ToArray();
            }

            foreach (BmcAccess access in bmcAccesses)
            {
                // The try sits inside the loop, so an exception on one entry is logged and the
                // remaining entries are still rolled back.
                try
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Rollback BMC access: {0}", access);

                    switch (access)
                    {
                        case BmcAccess.LanUsb:
                            // When the disable call returns false, the entry is only logged and
                            // left out of the result.
                            if (IpmiKcs.GetSingleton().DisableLanOverUsb())
                            {
                                LoggerWacPlugin.GetSingleton().Logger.Info("LanOverUsb is disabled successfully.");
                                changes.Add(access);
                            }
                            else
                            {
                                LoggerWacPlugin.GetSingleton().Logger.Info("Failed to disable LanOverUsb.");
                            }
                            break;
                        case BmcAccess.Cim:
                            if (IpmiKcs.GetSingleton().DisableCim())
                            {
                                LoggerWacPlugin.GetSingleton().Logger.Info("Cim is disabled successfully.");
                                changes.Add(access);
                            }
                            else
                            {
                                LoggerWacPlugin.GetSingleton().Logger.Info("Failed to disable Cim.");
                            }
                            break;
                        case BmcAccess.NetworkDevice:
                            // DisableNetworkDevice returns nothing and only acts when the cached
                            // adapter reports status 2. This entry is therefore counted as undone
                            // unless the call throws.
                            LanUsbHost.GetSingleton().DisableNetworkDevice();
                            LoggerWacPlugin.GetSingleton().Logger.Info("USB Remote NDIS Network Device is disabled successfully.");
                            changes.Add(access);
                            break;
                        default:
                            // BmcAccess values without a case need no undo step here and are
                            // reported as handled.
                            changes.Add(access);
                            break;
                    }
                }
                catch (Exception e)
                {
                    // An entry that threw is left out of the returned array, so the caller can
                    // compare input and output to find what is still changed.
                    LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to rollback BMC change: {0}, {1}. \n{2}", access, e.Message, e.StackTrace);
                }
            }

            return changes.ToArray();
        }
    }
}
