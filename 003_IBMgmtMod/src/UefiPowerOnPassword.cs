/*
 * Runs the UEFI power-on password test through the BMC. It prepares the BMC, gets a temporary
 * account over IpmiKcs, logs in with RedfishClient and parses the returned text as a bool. Any
 * failure is logged and yields false, and the BMC is rolled back in every case.
 */
using Evritra.Server.Honolulu.Common.Logging;
using System;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
	/// <summary>
	/// UEFI Power-On Password
	/// </summary>
	internal class UefiPowerOnPassword : RedfishHelper
	{
		public bool testUefiPowerOnPassword()
		{
			LoggerWacPlugin.GetSingleton().Logger.Info("Test UefiPowerOnPassword.");
			string resultMessage = string.Empty;
			bool result = false;

			try
			{
				string internalIP = _prepareBMC();

				LoggerWacPlugin.GetSingleton().Logger.Info("Retrieving BMC temporary account.");
				Tuple<string, string, int> bmcAccount = IpmiKcs.GetSingleton().GetBmcTemporaryAccount();
				// Item1 and Item2 are passed to Login after the host, and Item3 is not used here.
				if (bmcAccount == null || bmcAccount.Item1 == null || bmcAccount.Item2 == null)
				{
					throw new Exception("Failed to get BMC temporary account.");
				}

				RedfishClient client = new RedfishClient();
				LoggerWacPlugin.GetSingleton().Logger.Info("Testing Redfish connection.");
				client.Login(internalIP, bmcAccount.Item1, bmcAccount.Item2);
				LoggerWacPlugin.GetSingleton().Logger.Info("Establish Redfish connection to BMC successfully.");

				resultMessage = client.TestUefiPowerOnPassword();
				try
				{
					// Text other than "true" or "false" (case-insensitive, surrounding whitespace
					// allowed) is treated as an error message and rethrown.
					result = bool.Parse(resultMessage);
					LoggerWacPlugin.GetSingleton().Logger.Info("Test UefiPowerOnPassword completed successfully.");
				}
				catch
				{
					throw new Exception(resultMessage);
				}
			}
			catch (Exception e)
			{
				resultMessage = $"Failed to test UefiPowerOnPassword: {e.Message}";
				LoggerWacPlugin.GetSingleton().Logger.Error(resultMessage);
			}
			finally
			{
				_rollbackBmc();
			}

			return result;
		}
	}
}
