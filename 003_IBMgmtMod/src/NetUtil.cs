/*
 * Waits until a host answers ICMP echo or a time limit passes, returning true on the first
 * successful reply; each outcome is logged through the plug-in logger singleton.
 */
using Evritra.Server.Honolulu.Common.Logging;
using System;
using System.Net.NetworkInformation;
using System.Threading;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    public static class NetUtil
    {
        /// <summary>
        /// Pings the address once a second until it answers or timeoutSeconds have passed
        /// </summary>
        public static bool Ping(string ip, int timeoutSeconds)
        {
            DateTime start = DateTime.UtcNow;
            using (var ping = new Ping())
            {
                // do-while: at least one try is made even when timeoutSeconds is zero or negative.
                do
                {
                    try
                    {
                        // A try can take 1 s plus the 1 s sleep, so a silent host with
                        // timeoutSeconds 5 gets three tries, ending near 6 s.
                        if (ping.Send(ip, 1000).Status == IPStatus.Success)
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Debug("Ping {0} succeeded.", ip);
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Debug("Ping {0} failed, {1}", ip, e.Message);
                    }
                    Thread.Sleep(1000);
                }
                while (DateTime.UtcNow.Subtract(start).TotalSeconds < timeoutSeconds);
            }

            LoggerWacPlugin.GetSingleton().Logger.Info("Ping {0}: no answer in {1} seconds.", ip, timeoutSeconds);
            return false;
        }
    }
}
