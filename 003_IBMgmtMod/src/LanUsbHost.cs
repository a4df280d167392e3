/*
 * Wraps WMI access to the host's USB network adapter that links to the BMC, found by matching two
 * PnP device-ID patterns. One lazily created instance caches the adapter's ManagementObject in
 * _networkDevice. RefreshNetworkDevice replaces that object, and when the adapter cannot be found
 * it removes and rescans matching devices with pnputil and tries to enable the PnP entity before
 * querying again. The status, enable and disable methods read the cached object, so they see the
 * state from the last refresh. The addressing methods look up the adapter's IP configuration by
 * its InterfaceIndex and confirm success by pinging the BMC through NetUtil.
 */
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Utility;
using System;
using System.IO;
using System.Management;
using System.Net;
using System.Threading;
using Evritra.Server.Honolulu.Common;


namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    [Serializable]
    public class LanUsbHost : IDisposable
    {
        /// <summary>
        /// Created once in GetSingleton under _sgtnLocker; the constructor is private, so
        /// GetSingleton is the only way to get an instance.
        /// </summary>
        private static LanUsbHost _singleton = null;
        private static object _sgtnLocker = new object();
        /// <summary>
        /// The cached Win32_NetworkAdapter or MSFT_NetworkAdapter object; null when no matching
        /// adapter was found at the last refresh. Its property values are a snapshot and only
        /// change when RefreshNetworkDevice reloads it.
        /// </summary>
        private ManagementObject _networkDevice = null;


        private LanUsbHost() { }

        /// <summary>
        /// Only releases the cached adapter object and sets it to null. The instance stays usable,
        /// and RefreshNetworkDevice calls this before every re-query.
        /// </summary>
        public void Dispose()
        {
            if (_networkDevice != null)
            {
                _networkDevice.Dispose();
                _networkDevice = null;
            }
        }

        /// <summary>
        /// A successful first query skips the pnputil and enable steps entirely. When the adapter
        /// is missing, there is exactly one recovery pass followed by one more query, and
        /// _networkDevice may still be null afterwards.
        /// </summary>
        public void RefreshNetworkDevice()
        {
            Dispose();
            _networkDevice = _getNetWorkDevice();
            if (_networkDevice == null)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Remove LanOverUsb device Then rescan the device.");
                // Without pnputil.exe in the system directory, the remove-and-rescan is skipped,
                // but the PnP enable attempt and the second query still run.
                if (!File.Exists(Environment.SystemDirectory + "\\pnputil.exe"))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("pnputil.exe not found in {0} on {1}", Environment.SystemDirectory, Environment.MachineName);
                }
                else
                {
                    using (PowerShell ps = new PowerShellLocal(null))
                    {
                        // Removes every PnP device whose DeviceID matches either pattern. The
                        // scan-devices command that follows makes Windows detect the device again,
                        // so a fresh driver binding can expose the network adapter.
                        string remove = $"Get-PnpDevice | Where-Object{{ $_.DeviceID -like '*VID_04B3&PID_4010*'" +
                            $"-or $_.DeviceID -like '*Vid_17EF&pid_b001*'}}  |ForEach {{ & {Environment.SystemDirectory}\\pnputil.exe /remove-device $_.DeviceID}}";
                        LoggerWacPlugin.GetSingleton().Logger.Info(remove);
                        ps.exec(remove, true);
                        string scan = $"& {Environment.SystemDirectory}\\pnputil.exe /scan-devices";
                        LoggerWacPlugin.GetSingleton().Logger.Info(scan);
                        ps.exec(scan, true);
                    }
                }
                // Runs even when pnputil was skipped or failed, giving a disabled PnP entity a
                // chance to come up before the final query.
                _activePnpEntityDevice();
                _networkDevice = _getNetWorkDevice();
            }
        }
        public bool IsNetworkDeviceInstalled()
        {
            try
            {
                // Any exception during the refresh is treated as "not installed" by clearing the
                // cache, so this method reports false instead of throwing.
                RefreshNetworkDevice();
            }
            catch (Exception)
            {
                _networkDevice = null;
            }

            return (_networkDevice != null);
        }
        /// <summary>
        /// Reads the cached object without refreshing. A null adapter gives false, and only
        /// NetConnectionStatus "2" gives true.
        /// </summary>
        public bool IsLanUsbHostEnabled()
        {
            try
            {
                if (_networkDevice != null)
                {
                    if (_networkDevice["NetConnectionStatus"].ToString() == "2")
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return false;
        }
        public bool EnableNetworkDevice()
        {
            try
            {
                if (_networkDevice != null)
                {
                    // i caps the loop: the first pass sets i to 1 and retries if the status is
                    // still not "2", and the second pass breaks with i at 2. Enable is therefore
                    // invoked at most twice.
                    int i = 0;
                    while (_networkDevice["NetConnectionStatus"].ToString() != "2")
                    {
                        ++i;
                        LoggerWacPlugin.GetSingleton().Logger.Info("Before Enable NetworkDevice: status code: {0}", _networkDevice["NetConnectionStatus"].ToString());
                        object ret = _networkDevice.InvokeMethod("Enable", null);
                        Thread.Sleep(2000);
                        // The refresh is needed because the cached object's properties are a
                        // snapshot and would still show the old status after Enable.
                        this.RefreshNetworkDevice();
                        LoggerWacPlugin.GetSingleton().Logger.Info("LanUsbHost: After EnableNetworkDevice, ret: {0}, status code: {1}",
                            ret.ToString(),
                            _networkDevice["NetConnectionStatus"].ToString());
                        if (i >= 2 || _networkDevice["NetConnectionStatus"].ToString() == "2")
                        {
                            break;
                        }
                    }
                    // After the loop, the result depends only on the refreshed status, not on the
                    // return value of the Enable calls.
                    if (_networkDevice["NetConnectionStatus"].ToString() == "2")
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return false;
        }

        public void DisableNetworkDevice()
        {
            try
            {
                // Nothing is done unless the cached adapter reports status "2". After Disable, the
                // cache is refreshed so that later status reads see the new state.
                if (_networkDevice != null && _networkDevice["NetConnectionStatus"].ToString() == "2")
                {
                    object ret = _networkDevice.InvokeMethod("Disable", null);
                    Thread.Sleep(2000);
                    this.RefreshNetworkDevice();
                    LoggerWacPlugin.GetSingleton().Logger.Info("LanUsbHost: After DisableNetworkDevice, ret: {0}, status code: {1}",
                        ret.ToString(),
                        _networkDevice["NetConnectionStatus"].ToString());
                }
            }
            catch (Exception e)
            {
                throw e;
            }

        }
        /// <summary>
        /// The timeout is passed to NetUtil.Ping in seconds; the default is 20.
        /// </summary>
        public bool Ping(String ip, int timeoutSeconds = 20)
        {
            return NetUtil.Ping(ip, timeoutSeconds);
        }

        /// <summary>
        /// Switches the adapter's IP configuration to DHCP and returns true only once the BMC
        /// answers a ping. It returns false when no adapter is cached, when a WMI call throws, or
        /// when both pings fail.
        /// </summary>
        public bool SetDHCP(String bmcIp)
        {
            try
            {
                using (ManagementClass objMC = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                {
                    using (ManagementObjectCollection objMOC = objMC.GetInstances())
                    {
                        if (_networkDevice == null)
                        {
                            return false;
                        }
                        string wql = "Win32_NetworkAdapterConfiguration";
                        // The adapter's configuration object is found by the InterfaceIndex of the
                        // cached adapter, which ties the settings change to that one interface.
                        string where = string.Format("InterfaceIndex = {0}", _networkDevice["InterfaceIndex"]);

                        using (ManagementObjectSearcher moReturn = new ManagementObjectSearcher(new SelectQuery(wql, where)))
                        {
                            foreach (ManagementObject mo in moReturn.Get())
                            {
                                try
                                {
                                    // After EnableDHCP, the BMC is pinged about 200 ms later, and
                                    // if that fails, pinged again after 2 more seconds. Each ping
                                    // may take up to 20 seconds, so one configuration object can
                                    // cost over 40 seconds.
                                    mo.InvokeMethod("EnableDHCP", null, null);
                                    Thread.Sleep(200);
                                    if (this.Ping(bmcIp, 20))
                                    {
                                        return true;
                                    }
                                    Thread.Sleep(2000);
                                    if (this.Ping(bmcIp, 20))
                                    {
                                        return true;
                                    }
                                }
                                catch
                                {
                                    return false;
                                }
                            }
                            moReturn.Dispose();
                        }
                        objMOC.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("LanUsbHost:SetDHCP, {0},{1}", e.Message, e.InnerException);
            }
            return false;
        }
        /// <summary>
        /// Gives the host interface a fixed address derived from the BMC's address, with the given
        /// subnet mask. Success means EnableStatic returned 0 and the BMC then answered a ping.
        /// </summary>
        public bool SetStaticIpAddress(String bmcIp, String subnetMask)
        {
            try
            {
                // The host address is derived before any WMI work. Because _getHostIP catches its
                // own errors, an unparsable bmcIp yields its fixed fallback address instead of an
                // exception.
                String ipAddress = this._getHostIP(bmcIp);
                using (ManagementClass objMC = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                {
                    using (ManagementObjectCollection objMOC = objMC.GetInstances())
                    {
                        if (_networkDevice == null)
                        {
                            return false;
                        }
                        string wql = "Win32_NetworkAdapterConfiguration";
                        string where = string.Format("InterfaceIndex = {0}", _networkDevice["InterfaceIndex"]);
                        using (ManagementObjectSearcher moReturn = new ManagementObjectSearcher(new SelectQuery(wql, where)))
                        {
                            foreach (ManagementObject mo in moReturn.Get())
                            {
                                // Configurations with IPEnabled false are skipped, so an adapter
                                // without IP binding makes this method return false.
                                if ((bool)mo["IPEnabled"])
                                {
                                    try
                                    {
                                        // DHCP is enabled first, and the static setting is then
                                        // applied on top of it in the same configuration object.
                                        mo.InvokeMethod("EnableDHCP", null, null);
                                        ManagementBaseObject setIP;
                                        ManagementBaseObject newIP = mo.GetMethodParameters("EnableStatic");
                                        // Set new IP address and subnet
                                        newIP["IPAddress"] = new string[] { ipAddress };
                                        newIP["SubnetMask"] = new string[] { subnetMask };
                                        setIP = mo.InvokeMethod("EnableStatic", newIP, null);
                                        // EnableStatic reports success through ReturnValue 0; any
                                        // other value skips the pings, and the loop moves on to
                                        // the next matching configuration.
                                        if (setIP != null && (uint)setIP.Properties["ReturnValue"].Value == 0)
                                        {
                                            Thread.Sleep(200);
                                            if (this.Ping(bmcIp, 20))
                                            {
                                                return true;
                                            }
                                            Thread.Sleep(2000);
                                            if (this.Ping(bmcIp, 20))
                                            {
                                                return true;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        return false;
                                    }
                                }
                            }
                            moReturn.Dispose();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("LanUsbHost:SetStaticIpAddress, {0},{1}", e.Message, e.InnerException);
            }
            return false;
        }

        private string _getHostIP(String bmcIp)
        {
            String ipAddress = "169.254.95.120";
            try
            {
                byte[] bmcIpBytes = IPAddress.Parse(bmcIp).GetAddressBytes();
                // The last octet 118 is a special case that jumps by two instead of adding one.
                if (bmcIpBytes[3] == 118)
                {
                    bmcIpBytes[3] = 120;
                }
                else
                {
                    int hostIp = bmcIpBytes[3] + 1;
                    // Sums of 255 or more restart at 2, so the result never becomes the .255
                    // address.
                    if (hostIp >= 255)
                    {
                        hostIp = 2;
                    }
                    bmcIpBytes[3] = (byte)hostIp;
                }
                ipAddress = new IPAddress(bmcIpBytes).ToString();
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("LanUsbHost:_getHostIP, {0},{1}", e.Message, e.InnerException);
            }
            return ipAddress;
        }
        /// <summary>
        /// Returns the first adapter whose PNPDeviceID contains either pattern, querying
        /// Win32_NetworkAdapter first and then MSFT_NetworkAdapter. The returned object is left
        /// undisposed because it becomes the cached _networkDevice, while objects that fail the
        /// check are disposed. It returns null when nothing matches or a query throws.
        /// </summary>
        private static ManagementObject _getNetWorkDevice()
        {
            String wqlClass = "Win32_NetworkAdapter";
            string wqlWhere = "(PNPDeviceID like '%VID_04B3&PID_4010%') or (PNPDeviceID like '%Vid_17EF&pid_b001%')";
            try
            {
                using (ManagementObjectSearcher moReturn = new ManagementObjectSearcher(
            new SelectQuery(wqlClass, wqlWhere)))
                {
                    foreach (ManagementObject mo in moReturn.Get())
                    {
                        // The WQL LIKE filter already selects these devices. This case-sensitive
                        // IndexOf re-check is what decides which object is returned.
                        if (mo["PNPDeviceID"].ToString().IndexOf("VID_04B3&PID_4010") > -1 ||
                            mo["PNPDeviceID"].ToString().IndexOf("Vid_17EF&pid_b001") > -1)
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Debug("Get Network Device, state {0}", mo["NetConnectionStatus"].ToString());
                            return mo;
                        }
                        mo.Dispose();
                    }
                }

                wqlClass = "MSFT_NetworkAdapter ";
                using (ManagementObjectSearcher moReturn = new ManagementObjectSearcher(
            new SelectQuery(wqlClass, wqlWhere)))
                {
                    foreach (ManagementObject mo in moReturn.Get())
                    {
                        if (mo["PNPDeviceID"].ToString().IndexOf("VID_04B3&PID_4010") > -1 ||
                            mo["PNPDeviceID"].ToString().IndexOf("Vid_17EF&pid_b001") > -1)
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Debug("Get Network Device, state {0}", mo["NetConnectionStatus"].ToString());
                            return mo;
                        }
                        mo.Dispose();
                    }
                }

                wqlClass = "MSFT_NetworkAdapter ";
                using (ManagementObjectSearcher moReturn = new ManagementObjectSearcher(
                new SelectQuery(wqlClass, wqlWhere)))
                {
                    foreach (ManagementObject mo in moReturn.Get())
                    {
                        if (mo["PNPDeviceID"].ToString().IndexOf("VID_04B3&PID_4010") > -1 ||
                            mo["PNPDeviceID"].ToString().IndexOf("Vid_17EF&pid_b001") > -1)
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Debug("Get Network Device, state {0}", mo["NetConnectionStatus"].ToString());
                            return mo;
                        }
                        mo.Dispose();
                    }
                }

            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Error("LanUsbHost:_getNetWorkDevice, {0},{1}", e.Message, e.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// find the USB device which is 
        /// VID_04B3&PID_4010 or Vid_17EF&pid_b001
        /// </summary>
        private static void _activePnpEntityDevice()
        {
            // Enables the first PnP entity that matches either pattern, then checks its error code
            // again. Only one matching entity is handled, and errors are logged instead of thrown.
            String wqlClass = "Win32_PnPEntity";
            string wqlWhere = "(DeviceID like '%VID_04B3&PID_4010%') or (DeviceID like '%Vid_17EF&pid_b001%')";

            try
            {
                using (ManagementObjectSearcher moReturn = new ManagementObjectSearcher(new SelectQuery(wqlClass, wqlWhere)))
                {
                    foreach (ManagementObject mo in moReturn.Get())
                    {
                        using (mo)
                        {
                            if (mo["DeviceID"].ToString().IndexOf("VID_04B3&PID_4010") > -1 ||
                                mo["DeviceID"].ToString().IndexOf("Vid_17EF&pid_b001") > -1)
                            {
                                LoggerWacPlugin.GetSingleton().Logger.Info("Get PnpEntity Device, state code {0}", mo["configManagerErrorCode"].ToString());
                                // https://docs.microsoft.com/zh-cn/windows/win32/cimwin32prov/disable-method-in-class-win32-pnpentity
                                // int : 22
                                object[] parameters = { false };
                                LoggerWacPlugin.GetSingleton().Logger.Info("Try to enable the PnpEntity Device.");
                                mo.InvokeMethod("Enable", parameters);
                                Thread.Sleep(2000);
                                // Get reloads the entity's properties from WMI, so the error code
                                // read next reflects the state after Enable.
                                mo.Get();

                                // If the entity reports error code 22 after the Enable attempt,
                                // Disable is called to return it to the state it was in.
                                if (mo["configManagerErrorCode"].ToString() == "22")
                                {
                                    LoggerWacPlugin.GetSingleton().Logger.Info("Rollback the PnpEntity Device to diabled state.");
                                    mo.InvokeMethod("Disable", parameters);
                                    Thread.Sleep(2000);
                                }

                                // Returns after the first matching entity, whether or not the
                                // enable took effect.
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Error("LanUsbHost:_activePnpEntityDevice, {0},{1}", e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// The lock makes sure only one instance is created. The first caller also pays for the
        /// initial RefreshNetworkDevice, including a possible pnputil rescan, while holding the
        /// lock.
        /// </summary>
        public static LanUsbHost GetSingleton()
        {
            lock (_sgtnLocker)
            {
                if (_singleton == null)
                {
                    _singleton = new LanUsbHost();
                    _singleton.RefreshNetworkDevice();
                }
                return _singleton;
            }
        }
    }
}
