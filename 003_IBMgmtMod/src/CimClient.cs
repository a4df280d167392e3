/*
 * Wraps a WBEM/CIM connection behind the DataCollectionClient interface so that a caller logs in
 * once and then pulls server data as JSON. Login or login builds a WbemClient and probes it by
 * enumerating IBM_ComputerSystem instances, throwing when the probe finds nothing. The stored
 * _cimClient is shared by the data getters. Each getter hands that client to a CIM helper and
 * converts the result with JToken.FromObject, returning null while no client is held. Logoff drops
 * the reference, so the getters return null again until the next login.
 */
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.IBMgmt.Mod.CIM;
using Newtonsoft.Json.Linq;
using System;
using Wbem;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    public class CimClient : DataCollectionClient
    {
        /// <summary>
        /// Null until a login runs and again after Logoff; every getter that reads data checks it
        /// before use.
        /// </summary>
        private WbemClient _cimClient = null;
        public CimClient()
            : base()
        {
        }

        /// <summary>
        /// Overrides the base login with a fixed port and the root/cimv2 namespace, so only the
        /// address and credentials vary.
        /// </summary>
        public override void Login(string ipAddress, string username, string password)
        {
            // 5989 is the standard port for CIM over HTTPS.
            _cimClient = new WbemClient(ipAddress, 5989, username, password, "root/cimv2");

            // test cimClient connection state.
            if (testCimClientConnected(_cimClient))
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Successful login Cim server.");
            }
            else
            {
                string failedMessage = string.Format("Cim login failed.");
                LoggerWacPlugin.GetSingleton().Logger.Error(failedMessage);
                throw new Exception(failedMessage);
            }
        }

        /// <summary>
        /// Overload that lets the caller pick the port and namespace, with the namespace defaulting
        /// to root/cimv2; it uses the same probe and failure path as Login.
        /// </summary>
        public void login(string host, int port, string user, string pw, string space = "root/cimv2")
        {
            _cimClient = new WbemClient(host, port, user, pw, space);
            // test cimClient connection state.
            if (testCimClientConnected(_cimClient))
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Successful login Cim server.");
            }
            else
            {
                string failedMessage = string.Format("Cim login failed.");
                LoggerWacPlugin.GetSingleton().Logger.Error(failedMessage);
                throw new Exception(failedMessage);
            }
        }

        /// <summary>
        /// The connection counts as usable only when enumerating IBM_ComputerSystem returns at
        /// least one instance. A null client, a null list or an empty list all give false.
        /// Exceptions from EnumerateInstances are not caught here, so they reach the caller of
        /// Login.
        /// </summary>
        public bool testCimClientConnected(WbemClient client)
        {
            if (client == null)
                return false;
            CimInstanceList cinstanceList = client.EnumerateInstances("IBM_ComputerSystem");
            if (cinstanceList != null && cinstanceList.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only clears the reference; no disconnect call is made on the WbemClient.
        /// </summary>
        public override void Logoff()
        {
            // Destroy cimclient
            if (_cimClient != null)
            {
                _cimClient = null;
            }
        }

        /// <summary>
        /// Typical getter: inData is ignored, and the helper's return value is serialized with
        /// JToken.FromObject.
        /// </summary>
        public override JToken Atom_GetServerOverallHealthState(object inData)
        {
            if (_cimClient != null)
                return JToken.FromObject(ServerInventory.GetServerHealthState(_cimClient));

            return null;
        }

        public override JToken Atom_GetBasic(object inData)
        {
            if (_cimClient != null)
                return JToken.FromObject(ServerInventory.GetBaseServerInfo(_cimClient));

            return null;
        }

        public override JToken Atom_GetFirmware(object inData)
        {
            if (_cimClient != null)
                return JToken.FromObject(Firmware.GetFirmware(_cimClient));

            return null;
        }

        public override JToken Atom_GetProcessor(object inData)
        {
            if (_cimClient != null)
                return JToken.FromObject(Processor.GetProcessor(_cimClient));

            return null;
        }

        public override JToken Atom_GetMemory(object inData)
        {
            if (_cimClient != null)
                return JToken.FromObject(Memory.GetMemory(_cimClient));

            return null;
        }

        public override JToken Atom_GetRaid(object inData)
        {
            if (_cimClient != null)
                return JToken.FromObject(RaidSettings.GetAllRaidConfigurations(_cimClient));

            return null;
        }

        public override JToken Atom_GetPciDevice(object inData)
        {
            if (_cimClient != null)
                return JToken.FromObject(PciDevice.GetPCIDevice(_cimClient));

            return null;
        }


        public override JToken Atom_GetPsu(object inData)
        {
            if (_cimClient != null)
                return JToken.FromObject(PowerSupply.GetPowerSupply(_cimClient));

            return null;
        }

        public override JToken Atom_GetFan(object inData)
        {
            if (_cimClient != null)
                return JToken.FromObject(Fan.GetFan(_cimClient));

            return null;
        }

        public override JToken Atom_GetActivationKey(object inData)
        {
            if(_cimClient != null)
                return JToken.FromObject(ActivationKey.GetActivationKey(_cimClient));
            return null;
        }

        public override JToken Atom_GetAlertLog(object inData)
        {
            if (_cimClient != null)
                return JToken.FromObject(ServerAlert.GetAlerts(_cimClient));

            return null;
        }

        /// <summary>
        /// Uses the same helper as Atom_GetAuditLog; only the first flag differs (false here, true
        /// there), and the second flag is true in both.
        /// </summary>
        public override JToken Atom_GetEventLog(object inData)
        {
            if (_cimClient != null)
                return JToken.FromObject(ServerEventLog.GetEvents(_cimClient, false, true));

            return null;
        }

        public override JToken Atom_GetAuditLog(object inData)
        {
            if (_cimClient != null)
                return JToken.FromObject(ServerEventLog.GetEvents(_cimClient, true, true));

            return null;
        }

        public override JToken Atom_GetMetrics(object inData)
        {
            if (_cimClient != null)
                return JToken.FromObject(ServerMetrics.GetMetrics(_cimClient));

            return null;
        }

        /// <summary>
        /// Always returns null without touching the client, because remote control is not offered
        /// over CIM.
        /// </summary>
        public override JToken Atom_GetRemoteControl(object inData)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("CimClient not support RemoteControl.");
            return null;
        }

        /// <summary>
        /// Returns a state and filePath pair either way. Without a client, state stays "Start to
        /// collect" and filePath is null. With a client, the result is "Completed" plus the file
        /// name the helper returns. Exceptions from the helper propagate.
        /// </summary>
        public override JToken Atom_GetServiceData(object inData)
        {
            string state = "Start to collect";
            string fileName = null;
            if (_cimClient != null)
            {
                fileName = FFDC.CollectFFDCDataFileToServer(_cimClient);
                state = "Completed";
            }

            return new JObject()
            {
                { "state", state},
                { "filePath", fileName}
            };
        }
    }
}
