/*
 * Changes a CPU core setting through the BMC's Redfish interface and reports the outcome as a
 * string. setCpuCore gets the BMC address from the inherited _prepareBMC, obtains a temporary
 * account over IPMI KCS, logs a new RedfishClient in with it and forwards the attribute and value.
 * _rollbackBmc runs in the finally block, whether the steps succeeded or threw.
 */
using Evritra.Server.Honolulu.Common.Logging;
using System;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    public class CpuCoreTune : RedfishHelper
    {
        /// <summary>
        /// Returns an empty string on success and a "Failed to set CPU core, ..." message
        /// otherwise. Exceptions thrown inside the try block, including a missing account or a
        /// failed login, become that message instead of escaping.
        /// </summary>
        public string setCpuCore(string attributeName, string valueName)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("Set cpu core: attributeName={0}, valueName={1}", attributeName, valueName);
            string message = string.Empty;
            try
            {
                string bmcIpAddress = _prepareBMC();

                LoggerWacPlugin.GetSingleton().Logger.Info("Retrieving BMC temporary account.");
                Tuple<string, string, int> bmcAccount = IpmiKcs.GetSingleton().GetBmcTemporaryAccount();
                // Only the user name and password must be non-null; the int item is not checked.
                if (bmcAccount == null || bmcAccount.Item1 == null || bmcAccount.Item2 == null)
                {
                    throw new Exception("Failed to get BMC temporary account.");
                }

                RedfishClient redfishClient = new RedfishClient();
                LoggerWacPlugin.GetSingleton().Logger.Info("Testing Redfish connection.");
                redfishClient.Login(bmcIpAddress, bmcAccount.Item1, bmcAccount.Item2);
                LoggerWacPlugin.GetSingleton().Logger.Info("Establish Redfish connection to BMC successfully.");
                message = redfishClient.SetCpuCore(attributeName, valueName);
                // A null or empty reply from SetCpuCore is taken as success.
                if (string.IsNullOrEmpty(message))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Set cpu core completed successfully.");
                }
                else
                {
                    message = String.Format("Failed to set CPU core, {0}", message);
                    LoggerWacPlugin.GetSingleton().Logger.Error(message);
                }
            }
            catch (Exception e)
            {
                message = String.Format("Failed to set CPU core, {0}", e.Message);
                LoggerWacPlugin.GetSingleton().Logger.Error(message);
            }
            finally
            {
                _rollbackBmc();
            }

            return message;
        }
    }
}
