/*
 * Reads the firmware list from the BMC over Redfish: it prepares the BMC to get its internal
 * address, obtains a temporary BMC account, logs in with it and asks the Redfish client for the
 * firmware, passing softwareId on.
 */
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Utility;
using Evritra.Server.Honolulu.IBMgmt.Mod.Models;
using Evritra.Server.Honolulu.Common;
using System;
using System.Collections.Generic;
using System.Security;
using Renci.SshNet;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
	public class FirmwareHelper : RedfishHelper
	{
		#region GET All firmware list
		public List<FirmwareModel> getFirmwares(string softwareId = "")
		{
			var result = new List<FirmwareModel>();

			ILogger _logger = LoggerWacPlugin.GetSingleton().Logger;

			try
			{
				
				var internalIP = _prepareBMC();

				_logger.Info("Retrieving BMC temporary account.");

				// Get bmc temp account
				var bmcTempAccount = IpmiKcs.GetSingleton().GetBmcTemporaryAccount();
				// If either part of the account is missing, the call aborts before any Redfish
				// request.
				if (bmcTempAccount == null || bmcTempAccount.Item1 == null || bmcTempAccount.Item2 == null)
				{
					throw new Exception("Failed to get BMC temporary account.");
				}

				var rc = new RedfishClient();

				_logger.Info("Testing Redfish connection.");

				// Test BMC account
				rc.Login(internalIP, bmcTempAccount.Item1, bmcTempAccount.Item2);

				_logger.Info("Establish Redfish connection to BMC successfully.");


				result = rc.getFirmwares(softwareId);

			}
			catch (Exception ex)
			{
				// Failures are only logged, so callers get an empty list rather than an exception.
				_logger.Error(string.Format("Failed to get fw list, {0}", ex.Message));
			}
			finally
			{
				// Called on every path, including when _prepareBMC itself threw.
				_rollbackBmc();
			}

			return result;
		}


		#endregion
	}
}
