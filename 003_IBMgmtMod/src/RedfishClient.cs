/*
 * Collects server inventory, health, logs and service data from a management controller over its
 * Redfish REST interface and turns the JSON replies into the program's model objects. Each public
 * Atom_Get method sends requests through the one RedfishConnection the client holds. It follows
 * @odata.id links from collection Members down to the single resources and returns the built model
 * or list as a JToken, or null when the entry request fails. Login has to run first, because every
 * request goes through the connection it opens. The inherited BasicSysInfo and PciDevices caches
 * are filled on first need and reused: basic data feeds the server-type check and the log
 * builders, and PCI data feeds RAID firmware matching. Fan and service-data collection branch on
 * whether isV4Server reports a V4 machine.
 */
using Evritra.Server.Honolulu.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Evritra.Server.Honolulu.IBMgmt.Mod.Models;
using System.Collections;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Net;
using System.IO;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    /// <summary>
    /// Redfish implementation of the DataCollectionClient operations. All state is the connection
    /// plus the caches inherited from the base class, so one instance serves one controller
    /// session.
    /// </summary>
    public class RedfishClient : DataCollectionClient
    {
        /// <summary>
        /// Single connection shared by every method here. Each GET, POST and PATCH, and the file
        /// download, goes through it, so its login state decides whether any collection can
        /// succeed.
        /// </summary>
        private RedfishConnection _connection = new RedfishConnection();
        public RedfishClient() : base() { }

        /// <summary>
        /// Exposes the same connection object the client uses, so callers share its login session
        /// instead of opening a second one.
        /// </summary>
        public RedfishConnection Connection
        {
            get { return _connection; }
        }

        /// <summary>
        /// Delegates to the connection, which keeps the session that all later requests rely on;
        /// call this before any Atom_Get method.
        /// </summary>
        public override void Login(string ipAddress, string username, string password)
        {
            _connection.login(ipAddress, username, password);
        }

        /// <summary>
        /// Ends the connection's session; requests made after this go through a connection that is
        /// no longer logged in.
        /// </summary>
        public override void Logoff()
        {
            _connection.logoff();
        }
        
        /// <summary>
        /// Looks up the machine type in the server-type configuration and answers true only when
        /// the first matching entry's CategoryB contains "V4". Every failure, including a null
        /// BasicSysInfo that makes ToObject throw, is logged and yields false. No result is kept
        /// between calls, so each read repeats the type lookup.
        /// </summary>
        public bool isV4Server
        {
            get
            {
                string machineType = null;
                try
                {
                    // Fills the inherited basic-info cache on first use; later reads of this
                    // property and the log builders reuse it without another round of requests.
                    if (BasicSysInfo == null)
                    {
                        BasicSysInfo = Atom_GetBasic();
                    }
                    machineType = BasicSysInfo.ToObject<ServerBasicModel>().machineType;
                    // The type table comes from a config file in the app path, read through
                    // ServerTypes.GetRemoteSingleton, and is queried with a one-element array
                    // holding this machine type.
                    ServerTypes mT = ServerTypes.GetRemoteSingleton(Path.Combine(InBandModules.GetIBMgmtAppPath(), ServerTypes.ConfigFileName));
                    SystemTypeEntry[] serverTypes = mT.GetServerTypes(new string[] { machineType });
                    // Only the first returned entry is checked, and the test is a substring match,
                    // so a CategoryB of "V4" or any longer text containing "V4" counts as a V4
                    // server.
                    if (serverTypes != null && serverTypes.Length > 0 && !String.IsNullOrEmpty(serverTypes[0].CategoryB) && serverTypes[0].CategoryB.Contains("V4"))
                    {
                        return true;
                    }
                }
                catch(Exception e)
                {
                    // The machine type may still be null here if the failure came before it was
                    // read, and the message then shows it blank.
                    LoggerWacPlugin.GetSingleton().Logger.Error(String.Format("Failed to get server type info for MT {0}: {1}", machineType, (e.Message)));
                }
                return false;
            }
        }

        /// <summary>
        /// Compatible V3 and V4
        /// </summary>
        /// <param name="serverBasic"></param>
        /// <returns></returns>
        private bool _getServerSystemInfo(ref ServerBasicModel serverBasic)
        {
            bool bRet = false;
            // Reads the system resource and copies its identity and state fields into the shared
            // model. It returns true only on HTTP 200, so Atom_GetBasic stops at the first failing
            // step. The model is passed by ref and filled in place, so later steps can read and
            // overwrite what this one wrote.
            HttpResponseHelper resp = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/Systems/1");
            if (resp.StatusCode == (int)HttpStatusCode.OK)
            {
                var jBody = resp.JObjectBody;
                // The type is fixed text rather than read from the response, so every server
                // collected this way is reported as the same kind.
                serverBasic.type = "Rack-Tower Server";
                // Dashes are stripped and letters upper-cased, so a UUID such as "1a2b-3c4d"
                // becomes "1A2B3C4D"; other code, such as the alert and event logs, uses this form
                // as the source id.
                serverBasic.uuid = JsonUtil.getStringValue(jBody, "UUID").Replace("-", "").ToUpper();
                serverBasic.machineType = JsonUtil.getStringValue(jBody, "SubModel");
                serverBasic.manufacturer = JsonUtil.getStringValue(jBody, "Manufacturer");
                serverBasic.hostname = JsonUtil.getStringValue(jBody, "HostName");
                serverBasic.powerState = JsonUtil.getStringValue(jBody, "PowerState");
                serverBasic.productName = JsonUtil.getStringValue(jBody, "Model");
                serverBasic.serialNumber = JsonUtil.getStringValue(jBody, "SerialNumber");
                //SKU-7X03 
                //Remove first 4 letters 
                String mModel = JsonUtil.getStringValue(jBody, "SKU");
                // Drops the first four characters only when the SKU is longer than four:
                // "ABCDEFGH" gives "EFGH", while a SKU of four or fewer characters is kept whole.
                serverBasic.model = mModel.Length > 4 ? mModel.Substring(4) : mModel;
                // Health is read from the nested Status object, which is the same source
                // Atom_GetServerOverallHealthState uses.
                serverBasic.overallHealthState = JsonUtil.getStringValue(jBody, "Status", "Health");
                bRet = true;
            }
            return bRet;
        }

        /// <summary>
        /// Lightweight health query that reads only Status.Health from the system resource. It
        /// returns the text "Unknown" when the request is not HTTP 200, so callers always get a
        /// string token rather than null.
        /// </summary>
        public override JToken Atom_GetServerOverallHealthState(object inData = null)
        {
            String overallHealthState = "Unknown";
            HttpResponseHelper resp = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/Systems/1");
            if (resp.StatusCode == (int)HttpStatusCode.OK)
            {
                var jBody = resp.JObjectBody;
                overallHealthState = JsonUtil.getStringValue(jBody, "Status", "Health");
            }
            return JToken.FromObject(overallHealthState);
        }

        /// <summary>
        /// Compatible V3 and V4
        /// </summary>
        /// <param name="serverBasic"></param>
        /// <returns></returns>
        private bool _getServerChassisInfo(ref ServerBasicModel serverBasic)
        {
            bool bRet = false;
            // Reads the chassis resource for location, FRU, slot and chassis type and adds them to
            // the model the system step started. It returns true only on HTTP 200.
            HttpResponseHelper resp = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/Chassis/1");
            if (resp.StatusCode == (int)HttpStatusCode.OK)
            {
                var jBody = resp.JsonBody as JContainer;
                // The manufacturer from the system resource wins; the chassis value is used only
                // when the system step left it empty.
                if (String.IsNullOrEmpty(serverBasic.manufacturer))
                {
                    serverBasic.manufacturer = JsonUtil.getStringValue(jBody, "Manufacturer");
                }
                serverBasic.name = JsonUtil.getStringValue(jBody, "Location", "PostalAddress", "Name");
                serverBasic.FRU = JsonUtil.getStringValue(jBody, "Oem", "Evritra", "FruPartNumber");
                // Every contact's ContactName is gathered and joined with ";", so two contacts "A"
                // and "B" give "A;B". When Location has no Contacts array, the contact field keeps
                // its previous value.
                JArray jContacts = JsonUtil.getJArrayValue(JsonUtil.getJObjectValue(jBody, "Location"), "Contacts");
                if (jContacts != null)
                {
                    List<string> strContacts = new List<string>();
                    foreach (JObject contact in jContacts)
                    {
                        strContacts.Add(JsonUtil.getStringValue(contact, "ContactName"));
                    }
                    serverBasic.location.contact = String.Join(";", strContacts);
                }
                // -1 is passed as the default so that a missing ordinal can be told apart from
                // slot 0; it then becomes a null slots array, while any other value becomes a
                // one-element array.
                int intSlot = JsonUtil.getIntValue(jBody, new string[] { "Location", "PartLocation", "LocationOrdinalValue" }, -1);
                serverBasic.slots = (intSlot == -1) ? null : new uint[]{ (uint)intSlot };
                serverBasic.location.location = JsonUtil.getStringValue(jBody, "Location", "PostalAddress", "Location");
                // The rack offset defaults to 0 when absent, so a missing value and an offset of 0
                // look the same to callers.
                serverBasic.location.lowestRackUnit = JsonUtil.getIntValue(jBody, new string[] { "Location", "Placement", "RackOffset" }, 0);
                serverBasic.location.rack = JsonUtil.getStringValue(jBody, new string[] { "Location", "Placement", "Rack" });
                serverBasic.location.room = JsonUtil.getStringValue(jBody, "Location", "PostalAddress", "Room");
                serverBasic.chassisType = JsonUtil.getStringValue(jBody, "ChassisType");
                bRet = true;
            }
            return bRet;
        }

        /// <summary>
        /// Compatible V3 and V4
        /// </summary>
        /// <param name="serverBasic"></param>
        /// <returns></returns>
        private bool _getServerManagerInfo(ref ServerBasicModel serverBasic)
        {
            //Get ServerBasic / remotePresence 
            bool bRet = false;
            // Reads the manager resource and then its remote-control, network-protocol and
            // Ethernet-interface resources, in that order. A non-200 on the manager or
            // network-protocol request returns false at once. True is set only after at least one
            // Ethernet interface has been listed.
            HttpResponseHelper resp = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/Managers/1");
            if (resp.StatusCode == (int)HttpStatusCode.OK)
            {
                var jBody = resp.JObjectBody;
                serverBasic.releaseName = JsonUtil.getStringValue(jBody, "Oem", "Evritra", "release_name");
                // The remote-control request reuses resp. Its failure does not fail the whole
                // step; it only leaves isRemotePresenceEnabled at its previous value.
                resp = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/Managers/1/Oem/Evritra/RemoteControl");
                bool isEnabled = false;
                // ServiceEnabled is parsed as text, so "true" or "True" enables it. Any value
                // Boolean.TryParse rejects leaves the field unchanged rather than setting false.
                if (resp.StatusCode == (int)HttpStatusCode.OK &&
                    Boolean.TryParse(JsonUtil.getStringValue(resp.JObjectBody, "ServiceEnabled").ToString(), out isEnabled))
                {
                    serverBasic.isRemotePresenceEnabled = isEnabled;
                }
            }
            else
            {
                // Failing here leaves the model partly filled by the earlier steps, but
                // Atom_GetBasic discards it because the chain needs all three steps to succeed.
                return bRet;
            }

            //Get hostName, IP Address, MAC Address
            resp = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/Managers/1/NetworkProtocol");

            if (resp.StatusCode == (int)HttpStatusCode.OK)
            {
                // This overwrites the hostname the system step read, so the manager's
                // network-protocol HostName is the one kept.
                serverBasic.hostname = JsonUtil.getStringValue(resp.JObjectBody, "HostName");
            }
            else
            {
                return bRet;
            }

            resp = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/Managers/1/EthernetInterfaces");
            if (resp.StatusCode == (int)HttpStatusCode.OK)
            {
                // Collects each member's @odata.id link. An empty Members list skips the interface
                // loop and leaves bRet false, which makes the whole basic query return null.
                IEnumerable<string> ethernetInterfaces = resp.JObjectBody.SelectToken("Members").Values<string>("@odata.id");
                if (ethernetInterfaces != null && ethernetInterfaces.Any())
                {
                    List<BMCNic> nics = new List<BMCNic>();
                    foreach (string member in ethernetInterfaces)
                    {
                        BMCNic nic = new BMCNic();
                        List<string> ipv4Addrs = new List<string>();
                        List<string> ipv6Addrs = new List<string>();
                        // A member whose own GET fails is still added as a NIC, with empty address
                        // lists and no id or MAC, so the NIC count always matches the member
                        // count.
                        resp = _connection.DoJsonRequest(HttpClient.GET, member);
                        if (resp.StatusCode == (int)HttpStatusCode.OK)
                        {
                            nic.id = JsonUtil.getStringValue(resp.JObjectBody, "Id");
                            nic.macAddress = JsonUtil.getStringValue(resp.JObjectBody, "MACAddress").ToUpper();

                            JArray arrJNetAddrs = JsonUtil.getJArrayValue(resp.JObjectBody, "IPv4Addresses");
                            if (arrJNetAddrs != null && arrJNetAddrs.Count > 0)
                            {
                                foreach (JObject oAddress in arrJNetAddrs)
                                {
                                    // Address entries that are missing or only whitespace are
                                    // skipped, so placeholder entries without a real address do
                                    // not appear in the lists.
                                    if (oAddress["Address"] != null && !String.IsNullOrWhiteSpace(oAddress["Address"].ToString()))
                                    {
                                        ipv4Addrs.Add(oAddress["Address"].ToString());
                                    }
                                }
                            }

                            arrJNetAddrs = JsonUtil.getJArrayValue(resp.JObjectBody, "IPv6Addresses");
                            if (arrJNetAddrs != null && arrJNetAddrs.Count > 0)
                            {
                                foreach (JObject oAddress in arrJNetAddrs)
                                {
                                    if (oAddress["Address"] != null && !String.IsNullOrWhiteSpace(oAddress["Address"].ToString()))
                                    {
                                        ipv6Addrs.Add(oAddress["Address"].ToString());
                                    }
                                }
                            }
                        }
                        nic.ipv4Addresses = ipv4Addrs;
                        nic.ipv6Addresses = ipv6Addrs;
                        nics.Add(nic);
                    }
                    serverBasic.bmcNics = nics;
                    // MACs are comma-joined in member order, and the IPv4 and IPv6 lists are
                    // flattened across all NICs; one NIC with two IPv4 addresses and another with
                    // one gives a three-element ipv4Addresses array.
                    serverBasic.macAddress = String.Join(",", nics.Select(m => m.macAddress));
                    serverBasic.ipv4Addresses = nics.SelectMany(m => m.ipv4Addresses).ToArray();
                    serverBasic.ipv6Addresses = nics.SelectMany(m => m.ipv6Addresses).ToArray();
                    bRet = true;
                }
            }
            return bRet;
        }
        /// <summary>
        /// Builds the basic server model from three chained steps: system, then chassis, then
        /// manager. Evaluation short-circuits, so a failure skips the later requests. Only a fully
        /// successful chain is serialized; any failure returns null, which the callers that cache
        /// BasicSysInfo must tolerate.
        /// </summary>
        public override JToken Atom_GetBasic(object inData = null)
        {
            ServerBasicModel serverBasic = new ServerBasicModel();
            serverBasic.dataSource = "Redfish";
            // Order matters: the chassis step only fills the manufacturer when the system step
            // left it empty, and the manager step overwrites the hostname the system step set.
            if (_getServerSystemInfo(ref serverBasic) &&
                _getServerChassisInfo(ref serverBasic) &&
                _getServerManagerInfo(ref serverBasic))
            {
                return JToken.FromObject(serverBasic);
            }
            return null;
        }

        /// <summary>
        /// Builds the controller-level firmware list. It probes a fixed list of inventory ids one
        /// by one, skipping any that fail or are Absent, and then adds PSOC entries found in the
        /// inventory collection. It returns null when no entry was gathered.
        /// </summary>
        public override JToken Atom_GetFirmware(object inData = null)
        {
            List<FirmwareModel> ret = new List<FirmwareModel>();

            // BMC's enum as known mapping
            String[] enumOfBmcFwIds = { "BMC-Primary", "BMC-Backup", "UEFI", "LXPM", "LXPMLinuxDriver", "LXPMWindowsDriver", "LXUM", "HPM-FPGA", "SCM-FPGA" };
            // The ids array and the two arrays below are parallel and indexed together by i, so
            // each must keep the same length and order; adding an id means adding its name and
            // type at the same position.
            String[] bmcFwNames = { "XCC", "XCC-Backup", "UEFI", "LXPM", "LXPM Linux Drivers", "LXPM Windows Drivers", "LXUM", "HPM-FPGA", "SCM-FPGA" };
            String[] bmcFwTypes = { "XCC", "XCC-Backup", "UEFI", "LXPM", "DRVLN", "DRVWN", "LXUM", "HPM-FPGA", "SCM-FPGA" };

            // The inventory collection is fetched before the per-id probes but is read only
            // afterwards, for the PSOC lookup.
            HttpResponseHelper resp = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/UpdateService/FirmwareInventory");

            for (int i = 0; i < enumOfBmcFwIds.Length; i++)
            {
                string urlBmcFwInventory = String.Format("{0}{1}", "/redfish/v1/UpdateService/FirmwareInventory/", enumOfBmcFwIds[i]);
                HttpResponseHelper hrh = _connection.DoJsonRequest(HttpClient.GET, urlBmcFwInventory);
                if (hrh.StatusCode == (int)HttpStatusCode.OK)
                {
                    JObject jBody = hrh.JObjectBody;

                    // Entries whose Status.State is Absent, compared without regard to case, are
                    // skipped so that missing components do not appear.
                    if (JsonUtil.getStringValue(jBody, "Status", "State").ToUpper() == "Absent".ToUpper())
                    {
                        continue;
                    }

                    FirmwareModel fw = new FirmwareModel();
                    // A SoftwareId with exactly three dash-separated parts is split into the
                    // software id (the middle part) and a classification (the last part); any
                    // other shape keeps the whole string as the id.
                    string[] sidArray = JsonUtil.getStringValue(jBody, "SoftwareId").Split('-');
                    string classification = "";

                    if (sidArray.Length == 3)
                    {
                        fw.softwareID = sidArray[1];
                        // The classification is parsed as hexadecimal when it contains "0x",
                        // otherwise as decimal, and is stored as decimal text: "0x1A" becomes "26"
                        // and "12" stays "12". A part that is not a number throws.
                        fw.classification = Convert.ToInt32(sidArray[2], sidArray[2].Contains("0x") ? 16 : 10).ToString();
                        classification = sidArray[1];
                    }
                    else
                    {
                        fw.softwareID = JsonUtil.getStringValue(jBody, "SoftwareId");
                    }

                    fw.date = JsonUtil.getJTimeValue(jBody, "ReleaseDate", true);
                    // Role is chosen from the probed URL, so among the listed ids only the one
                    // containing "backup" is marked Backup and every other entry is Primary.
                    fw.role = urlBmcFwInventory.ToLower().Contains("backup") ? "Backup" : "Primary";
                    fw.name = bmcFwNames[i];
                    fw.type = bmcFwTypes[i];
                    fw.status = JsonUtil.getStringValue(jBody, "Status", "State");

                    string fwVersion = JsonUtil.getStringValue(jBody, "Version");
                    // Version "ABC1-2.30" splits into two parts, giving version "2.30" and build =
                    // classification + "ABC1"; with no three-part SoftwareId the classification
                    // prefix is empty.
                    var strArray = fwVersion.Split(new char[] { '-' });
                    if (strArray != null && strArray.Length == 2)
                    {
                        fw.version = strArray[1];
                        fw.build = String.Format("{0}{1}", classification, strArray[0]);
                    }
                    else if ((fwVersion != null) && (fwVersion.LastIndexOf('-') == 3))
                    {
                        // Reached when there are more than two dash parts but the last dash sits
                        // at index 3: "A-B-1.0" gives version "1.0" and build classification +
                        // "A-B".
                        fw.version = fwVersion.Substring(4);
                        fw.build = String.Format("{0}{1}", classification, fwVersion.Substring(0, 3));
                    }
                    else
                    {
                        // Any other version layout is kept whole, with no build value.
                        fw.version = JsonUtil.getStringValue(jBody, "Version");
                    }
                    ret.Add(fw);
                }
            }

            if (resp.StatusCode == (int)HttpStatusCode.OK)
            {
                // Picks inventory members whose link contains PSOC but not PENDING, both compared
                // ignoring case, so staged images are left out and only current PSOC firmware is
                // added.
                IEnumerable<string> vids = resp.JObjectBody.SelectToken("Members").Values<string>("@odata.id").Where(id => id.IndexOf("PSOC", StringComparison.OrdinalIgnoreCase) >= 0 && id.IndexOf("PENDING", StringComparison.OrdinalIgnoreCase) < 0);
                // V4: need get psoc from firmwareinventory
                foreach (string vid in vids)
                {
                    FirmwareModel fw = GetFirmwareFromRedfish(vid);
                    if (fw != null)
                    {
                        ret.Add(fw);
                    }
                }
            }

            // Returning null rather than an empty array lets callers treat "no firmware read" the
            // same as a failed query.
            return ret.Count > 0 ? JToken.FromObject(ret) : null;
        }

        /// <summary>
        /// Finds the BIOS attribute that sets enabled cores per CPU and lists its allowed values.
        /// It walks the registry collection, then the first BiosAttributeRegistry member, then the
        /// first Location Uri of that registry, then its attribute entries. Any break in the chain
        /// returns null. totalCoreNumber replaces values whose display name starts with "All".
        /// </summary>
        private ProcessorModel.CoreSetting _getCpuCoreSetting(int totalCoreNumber)
        {
            //Get CpuCoreSetting
            HttpResponseHelper response = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/Registries");
            if (response != null && response.StatusCode == (int)HttpStatusCode.OK)
            {
                JArray members = JsonUtil.getJArrayValue(response.JsonBody, "Members");
                // response is cleared after each step so that the next step runs only when a new
                // request was actually made; if no registry member matches, it stays null and the
                // chain ends.
                response = null;
                if (members != null)
                {
                    foreach (JToken member in members)
                    {
                        String url = JsonUtil.getStringValue(member, "@odata.id");
                        // The match is a prefix test, so the first member whose link starts with
                        // the BiosAttributeRegistry path is used and any later ones are ignored.
                        if (url.StartsWith("/redfish/v1/Registries/BiosAttributeRegistry"))
                        {
                            response = _connection.DoJsonRequest(HttpClient.GET, url);
                            break;
                        }
                    }
                }
            }

            if (response != null && response.StatusCode == (int)HttpStatusCode.OK)
            {
                JArray locations = JsonUtil.getJArrayValue(response.JsonBody, "Location");
                response = null;
                if (locations != null)
                {
                    // Only the first Location entry is followed; its Uri points at the document
                    // that holds RegistryEntries.Attributes.
                    string uri = JsonUtil.getStringValue(locations[0], "Uri");
                    response = _connection.DoJsonRequest(HttpClient.GET, uri);
                }
            }
            else
            {
                // This also logs when the registry collection itself failed or had no matching
                // member, since response is null in both cases.
                LoggerWacPlugin.GetSingleton().Logger.Error("Failed to get correct response from url /redfish/v1/Registries/BiosAttributeRegistry");
            }

            if (response != null && response.StatusCode == (int)HttpStatusCode.OK)
            {
                // The attribute list is read from RegistryEntries.Attributes, and the first entry
                // whose name matches either known core attribute decides the result.
                JArray entries = JsonUtil.getJArrayValue(response.JsonBody, "RegistryEntries", "Attributes");
                //Get the Enabled_cores
                if (entries != null)
                {
                    foreach (JObject entry in entries)
                    {
                        String strName = JsonUtil.getStringValue(entry, "AttributeName");
                        if (!String.IsNullOrEmpty(strName))
                        {
                            // Both attribute names are accepted, compared ignoring case, and
                            // whichever one appears first in the list is used and stored as
                            // attributeName, so SetCpuCore can later write back under the same
                            // name.
                            if (strName.Equals("Processors_CoresinCPUPackage", StringComparison.OrdinalIgnoreCase) ||
                                strName.Equals("Processors_NumberofEnabledCPUCoresPerSocket", StringComparison.OrdinalIgnoreCase)) //bios2: "Processors_NumberofEnabledCPUCoresPerSocket", "Bios3": "Processors_CoresinCPUPackage"
                            {
                                ProcessorModel.CoreSetting coreSetting = new ProcessorModel.CoreSetting();
                                coreSetting.attributeName = strName;
                                List<ProcessorModel.CoreValuePair> coreValues = new List<ProcessorModel.CoreValuePair>();
                                foreach (JObject valueObj in JsonUtil.getJArrayValue(entry, "Value"))
                                {
                                    ProcessorModel.CoreValuePair coreValue = new ProcessorModel.CoreValuePair();
                                    coreValue.valueName = JsonUtil.getStringValue(valueObj, "ValueName");
                                    coreValue.valueDisplayName = JsonUtil.getStringValue(valueObj, "ValueDisplayName");
                                    // A display name starting with "All" is replaced by the core
                                    // count the caller passed, so it can be compared with the
                                    // numeric options; with 16 cores, "All" becomes "16".
                                    if (coreValue.valueDisplayName.StartsWith("All"))
                                    {
                                        coreValue.valueDisplayName = totalCoreNumber.ToString();
                                    }
                                    int iCoreNum = -1;
                                    // Only the text before the first space is parsed, so "8 Cores"
                                    // gives 8. When parsing fails, TryParse sets the result to 0,
                                    // not -1, so non-numeric labels get coreNumber 0.
                                    int.TryParse(coreValue.valueDisplayName.Split(' ')[0], out iCoreNum);
                                    coreValue.coreNumber = iCoreNum;
                                    // Values are de-duplicated by core count, keeping the first:
                                    // with 16 cores, "All" (16) followed by "16 Cores" keeps only
                                    // the "All" entry.
                                    if (!coreValues.Exists(x => x.coreNumber == coreValue.coreNumber))
                                    {
                                        coreValues.Add(coreValue);
                                    }
                                }
                                coreSetting.coreValues = coreValues;
                                // Returns on the first matching attribute, so any later entry with
                                // the other name is never read.
                                return coreSetting;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Lists the CPUs of system 1, skipping Absent entries, entries with zero TotalCores and
        /// processors typed GPU. One core-setting lookup is done with the smallest core count among
        /// the kept CPUs. Returns null when the processor collection fails or no CPU is kept.
        /// </summary>
        public override JToken Atom_GetProcessor(object inData = null)
        {
            //Get the least enabled core count 
            List<ProcessorModel> featuredCpus = new List<ProcessorModel>();
            // Compatible V3 and V4
            HttpResponseHelper resp = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/Systems/1");
            //Get core setting information
            //Get CPU list
            resp = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/Systems/1/Processors");
            if (resp.StatusCode == (int)HttpStatusCode.OK)
            {
                JArray members = JsonUtil.getJArrayValue(resp.JsonBody, "Members");
                if (members != null)
                {
                    foreach (JToken member in members)
                    {
                        String cpuUrl = JsonUtil.getStringValue(member, "@odata.id");
                        HttpResponseHelper cpuResp = _connection.DoJsonRequest(HttpClient.GET, cpuUrl);
                        if (cpuResp.StatusCode == (int)HttpStatusCode.OK)
                        {
                            JObject jBody = cpuResp.JObjectBody;
                            // The Absent check runs before the model is built; the zero-core and
                            // GPU checks follow once TotalCores and ProcessorType have been read.
                            if (JsonUtil.getStringValue(jBody, "Status", "State").ToUpper() == "Absent".ToUpper())
                            {
                                //Skip CPUs whose state is Absent or whose core number is 0
                                continue;
                            }
                            ProcessorModel cpu = new ProcessorModel();
                            cpu.productVersion = JsonUtil.getStringValue(jBody, "Model");
                            cpu.cores = JsonUtil.getIntValue(jBody, new string[] { "TotalCores" }, 0);
                            string type = JsonUtil.getStringValue(jBody, "ProcessorType");
                            // Zero cores can also mean TotalCores was missing, since 0 is its
                            // default, so such entries are logged with their full JSON and
                            // skipped.
                            if (cpu.cores == 0 || "GPU".Equals(type, StringComparison.OrdinalIgnoreCase))
                            {
                                LoggerWacPlugin.GetSingleton().Logger.Warn("It is not a valid CPU, skip it.\n{0}", JsonConvert.SerializeObject(jBody, Newtonsoft.Json.Formatting.Indented));
                                continue;
                            }
                            cpu.enabledCores = JsonUtil.getIntValue(jBody, new string[] { "TotalEnabledCores" }, 0);
                            cpu.displayName = cpu.productVersion;
                            cpu.slot = JsonUtil.getIntValue(jBody, new string[] { "Id" }, 0);
                            cpu.socket = JsonUtil.getStringValue(jBody, "Socket");
                            // The family number from the Oem section defaults to the Unknown enum
                            // value and is turned into a family by
                            // ValueMapping.getProcessorFamily.
                            int family = JsonUtil.getIntValue(jBody, new string[] { "Oem", "Evritra", "ProcessorFamily" }, (int)ProcessorModel.ProcessorFamilyEnum.Unknown);
                            cpu.family = ValueMapping.getProcessorFamily(family);
                            // Clock speed is read in MHz and divided by 1000.0, so 2400 becomes
                            // 2.4; MaxSpeedMHz stays in MHz.
                            cpu.speed = JsonUtil.getIntValue(jBody, new string[] { "Oem", "Evritra", "CurrentClockSpeedMHz" }, 0) / 1000.0;
                            cpu.maxSpeedMHZ = JsonUtil.getIntValue(jBody, new string[] { "MaxSpeedMHz" }, 0);
                            cpu.manufacturer = JsonUtil.getStringValue(jBody, "Manufacturer");
                            featuredCpus.Add(cpu);
                        }
                    }
                    if (featuredCpus.Count > 0)
                    {
                        // The smallest core count across CPUs is used, so on a machine with 16-
                        // and 24-core parts the "All" option maps to 16.
                        int minCores = featuredCpus.Min(x => x.cores ?? 0);
                        ProcessorModel.CoreSetting cpuCoreSetting = _getCpuCoreSetting(minCores);
                        foreach (ProcessorModel cpu in featuredCpus)
                        {
                            // Every CPU gets the same CoreSetting object, not a copy, and it may
                            // be null when the BIOS registry chain failed.
                            cpu.coreSetting = cpuCoreSetting;
                        }
                    }
                    return featuredCpus.Count > 0 ? JToken.FromObject(featuredCpus) : null;
                }
            }
            return null;
        }

        /// <summary>
        /// Lists the populated memory modules of system 1, following each member link and skipping
        /// modules whose state is Absent. Returns null when the collection fails or no module is
        /// read.
        /// </summary>
        public override JToken Atom_GetMemory(object inData = null)
        {
            List<MemoryModel> memories = new List<MemoryModel>();
            // Compatible V3 and V4
            HttpResponseHelper resp = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/Systems/1");
            resp = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/Systems/1/Memory");
            if (resp.StatusCode == (int)HttpStatusCode.OK)
            {
                JArray members = JsonUtil.getJArrayValue(resp.JsonBody, "Members");
                if (members != null)
                {
                    foreach (JToken member in members)
                    {
                        String memoryUrl = JsonUtil.getStringValue(member, "@odata.id");
                        HttpResponseHelper memoryResp = _connection.DoJsonRequest(HttpClient.GET, memoryUrl);
                        if (memoryResp.StatusCode == (int)HttpStatusCode.OK)
                        {
                            JObject jBody = memoryResp.JObjectBody;
                            if (JsonUtil.getStringValue(jBody, "Status", "State").ToUpper() == "Absent".ToUpper())
                            {
                                continue;
                            }
                            MemoryModel memory = new MemoryModel();
                            memory.serialNumber = JsonUtil.getStringValue(jBody, "SerialNumber");
                            memory.model = JsonUtil.getStringValue(jBody, "MemoryDeviceType");
                            memory.type = memory.model;
                            memory.partNumber = JsonUtil.getStringValue(jBody, "PartNumber");
                            // The slot is set only when MemoryLocation.Slot exists, so a missing
                            // value leaves the model's slot at its default instead of 0.
                            JToken jSlot = JsonUtil.getJTokenValue(jBody, new string[] { "MemoryLocation", "Slot" });
                            if (jSlot != null)
                            {
                                memory.slot = jSlot.ToObject<int>();
                            }

                            JArray arrJAllowedSpeedsMHz = JsonUtil.getJArrayValue(jBody, "AllowedSpeedsMHz");
                            if (arrJAllowedSpeedsMHz != null && arrJAllowedSpeedsMHz.Count > 0)
                            {
                                long iAllowedSpeedsMHz = arrJAllowedSpeedsMHz[0].ToObject<long>();
                                // Only the first allowed speed is used, and negative values become
                                // 0 so the unsigned conversion cannot overflow.
                                memory.speed = iAllowedSpeedsMHz < 0 ? 0 : Convert.ToUInt32(iAllowedSpeedsMHz);
                            }
                            memory.manufacturer = JsonUtil.getStringValue(jBody, "Manufacturer");
                            // CapacityMiB is divided by 1024 with integer division, giving whole
                            // GiB: 32768 becomes 32, and anything under 1024 becomes 0.
                            memory.capacity = (Int64)JsonUtil.getLongValue(jBody, new string[] { "CapacityMiB" }, 0) / 1024;
                            memories.Add(memory);
                        }
                    }
                    return memories.Count > 0 ? JToken.FromObject(memories) : null;
                }
            }
            return null;
        }
        /// <summary>
        /// Selects the inventory entries that belong to one PCI device or card id and reads each of
        /// them into a FirmwareModel. Non-bundle entries are preferred; bundle entries are used
        /// only when no non-bundle entry matches. A null link list gives an empty list.
        /// </summary>
        private List<FirmwareModel> _getPcieFirmwares(JArray firmwareLinks, string id)
        {
            List<FirmwareModel> firmwares = new List<FirmwareModel>();
            if (firmwareLinks != null)
            {
                List<string> vids = firmwareLinks.Select(obj => JsonUtil.getStringValue(obj, "@odata.id")).ToList();
                // The last URL segment is lower-cased, cut at its last dot and stripped of
                // "pciedevice_", then compared with id ignoring case: ".../PCIeDevice_Slot_1.1"
                // reduces to "slot_1" and matches id "Slot_1".
                List<string> filteredVids = vids.Select(vid =>
                {
                    string virtualIdLastPart = vid.Split('/').Last().ToLower();
                    string withoutSuffixId = virtualIdLastPart.Substring(0, virtualIdLastPart.Contains('.') ? virtualIdLastPart.LastIndexOf('.') : virtualIdLastPart.Length).Replace("pciedevice_", "");
                    return new { Vid = vid, LastPart = virtualIdLastPart, IdWithoutPrefix = withoutSuffixId };
                }).Where(v => !v.LastPart.Contains("bundle") && v.IdWithoutPrefix.Equals(id, StringComparison.OrdinalIgnoreCase)).Select(v => v.Vid).ToList();
                // Second pass with the same key but keeping only entries whose last segment
                // contains "bundle", so bundled images are used only when a device has nothing
                // else.
                if (filteredVids.Count == 0)
                {
                    filteredVids = vids.Select(vid =>
                    {
                        string virtualIdLastPart = vid.Split('/').Last().ToLower();
                        string withoutSuffixId = virtualIdLastPart.Substring(0, virtualIdLastPart.Contains('.') ? virtualIdLastPart.LastIndexOf('.') : virtualIdLastPart.Length).Replace("pciedevice_", "");
                        return new { Vid = vid, LastPart = virtualIdLastPart, IdWithoutPrefix = withoutSuffixId };
                    }).Where(v => v.LastPart.Contains("bundle") && v.IdWithoutPrefix.Equals(id, StringComparison.OrdinalIgnoreCase)).Select(v => v.Vid).ToList();
                }
                foreach (string vid in filteredVids)
                {
                    HttpResponseHelper firmwareResp = _connection.DoJsonRequest(HttpClient.GET, vid);
                    if (firmwareResp.StatusCode == (int)HttpStatusCode.OK)
                    {
                        JObject jFirmwareBody = firmwareResp.JObjectBody;
                        FirmwareModel firmware = new FirmwareModel();
                        // Same three-part SoftwareId rule as in Atom_GetFirmware: middle part
                        // becomes the software id and the last part a decimal classification,
                        // parsed as hex when it contains "0x".
                        string[] sidArray = JsonUtil.getStringValue(jFirmwareBody, "SoftwareId").Split('-');
                        if (sidArray.Length == 3)
                        {
                            firmware.softwareID = sidArray[1];
                            firmware.classification = Convert.ToInt32(sidArray[2], sidArray[2].Contains("0x") ? 16 : 10).ToString();
                        }
                        else
                        {
                            firmware.softwareID = JsonUtil.getStringValue(jFirmwareBody, "SoftwareId");
                        }
                        // The "Firmware:DEVICE-" prefix is removed from the name when present;
                        // names without it are kept as they are.
                        firmware.name = JsonUtil.getStringValue(jFirmwareBody, "Name").Replace("Firmware:DEVICE-", "");
                        firmware.date = JsonUtil.getJTimeValue(jFirmwareBody, "ReleaseDate", true);
                        firmware.status = JsonUtil.getStringValue(jFirmwareBody, "Status", "State");
                        firmware.version = JsonUtil.getStringValue(jFirmwareBody, "Version");

                        firmwares.Add(firmware);
                    }
                }
            }

            return firmwares;
        }

        /// <summary>
        /// Builds the PCI and card list by walking each chassis. Chassis typed "card" become one
        /// "Other Hardware" entry. Rack, stand-alone and blade chassis are walked through
        /// PCIeDevices, then PCIeFunctions, with one model per function. Both the chassis
        /// collection and the firmware inventory must return 200 or nothing is collected; an empty
        /// result returns null.
        /// </summary>
        public override JToken Atom_GetPciDevice(object inData = null)
        {
            List<PciDeviceModel> pciDevices = new List<PciDeviceModel>();
            // Chassis types whose PCIe devices are walked, matched ignoring case; chassis of any
            // other type, except "card", are skipped.
            List<string> pciDevicesArray = new List<string>() { "RackMount", "StandAlone", "Blade", "Rack Mount Chassis" };
            // Compatible V3 and V4
            HttpResponseHelper chassisResp = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/Chassis");

            //Get DeviceName DeviceInfoString ProductName FRU pciBusNumber pciDeviceNumber pciFunctionNumber pciRevision pciSubID pciSubVendorID posID vpdID
            //Get PCI Device' DevicesModel and OtherHardware items
            HttpResponseHelper fwResp = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/UpdateService/FirmwareInventory");
            // The firmware inventory is needed because every device entry gets its firmware list
            // from it, so its failure stops the whole query, not just the firmware fields.
            if (fwResp.StatusCode == (int)HttpStatusCode.OK && chassisResp.StatusCode == (int)HttpStatusCode.OK)
            {
                JArray members = JsonUtil.getJArrayValue(chassisResp.JsonBody, "Members");
                if (members != null)
                {
                    foreach (JToken member in members)
                    {
                        string vUrl = JsonUtil.getStringValue(member, "@odata.id");
                        HttpResponseHelper vResp = _connection.DoJsonRequest(HttpClient.GET, vUrl);
                        if (vResp.StatusCode == (int)HttpStatusCode.OK)
                        {
                            JObject jBody = vResp.JObjectBody;

                            if (jBody != null)
                            {
                                // The inventory's Members array is read once per chassis and
                                // handed to _getPcieFirmwares for matching by device id.
                                JArray fwMembers = JsonUtil.getJArrayValue(fwResp.JsonBody, "Members");
                                string chassisType = JsonUtil.getStringValue(jBody, "ChassisType");
                                //Other card.
                                if (String.Equals(chassisType, "card", StringComparison.OrdinalIgnoreCase))
                                {
                                    // A card chassis gives one entry with no PCI addressing or
                                    // port data; its firmware is matched on the chassis Id.
                                    PciDeviceModel pciDevice = new PciDeviceModel();
                                    // Spaces in the chassis Id become underscores before matching,
                                    // so "Card 1" is compared as "card_1" against the reduced
                                    // inventory ids.
                                    string id = JsonUtil.getStringValue(jBody, "Id").Replace(' ', '_');
                                    pciDevice.manufacturer = JsonUtil.getStringValue(jBody, "Manufacturer");
                                    pciDevice.partNumber = JsonUtil.getStringValue(jBody, "PartNumber");
                                    pciDevice.fruSerialNumber = JsonUtil.getStringValue(jBody, "SerialNumber");
                                    pciDevice.name = JsonUtil.getStringValue(jBody, "Name");
                                    pciDevice.type = "Other Hardware";
                                    pciDevice.firmware = _getPcieFirmwares(fwMembers, id);

                                    pciDevices.Add(pciDevice);
                                }
                                //pcie*adapter
                                else if (pciDevicesArray.Contains(chassisType, StringComparer.OrdinalIgnoreCase))
                                {
                                    // The chassis' PCIeDevices link is followed; a failed request
                                    // just skips this chassis.
                                    string uri = JsonUtil.getStringValue(jBody, "PCIeDevices", "@odata.id");

                                    HttpResponseHelper pciResp = _connection.DoJsonRequest(HttpClient.GET, uri);
                                    if (pciResp.StatusCode == (int)HttpStatusCode.OK)
                                    {
                                        JArray pciMembers = JsonUtil.getJArrayValue(pciResp.JsonBody, "Members");
                                        if (pciMembers != null)
                                        {
                                            foreach (JToken pciMember in pciMembers)
                                            {
                                                string pciUrl = JsonUtil.getStringValue(pciMember, "@odata.id");

                                                HttpResponseHelper pciDeviceResp = _connection.DoJsonRequest(HttpClient.GET,
                                                                                    pciUrl);
                                                if (pciDeviceResp.StatusCode == (int)HttpStatusCode.OK)
                                                {
                                                    JObject JsonBodyDevices = pciDeviceResp.JObjectBody;
                                                    string strPciFunctionUrl = JsonUtil.getStringValue(JsonBodyDevices, "PCIeFunctions", "@odata.id");
                                                    // Each device's PCIeFunctions collection is read,
                                                    // and every function found becomes its own
                                                    // PciDeviceModel.
                                                    HttpResponseHelper resq = _connection.DoJsonRequest(HttpClient.GET, strPciFunctionUrl);
                                                    if (resq.StatusCode == (int)HttpStatusCode.OK)
                                                    {
                                                        JArray strPciFunctionArray = JsonUtil.getJArrayValue(resq.JObjectBody, "Members");
                                                        if (strPciFunctionArray != null)
                                                        {
                                                            foreach (JToken strPciFunction in strPciFunctionArray)
                                                            {
                                                                string strPciFunctionValueUrl = JsonUtil.getStringValue(strPciFunction, "@odata.id");
                                                                HttpResponseHelper pcieResponse = _connection.DoJsonRequest(HttpClient.GET,
                                                                                                                strPciFunctionValueUrl);
                                                                if (pcieResponse.StatusCode == (int)HttpStatusCode.OK)
                                                                {
                                                                    JObject jBottomBody = pcieResponse.JObjectBody;
                                                                    // Device-level fields such as SKU, part number,
                                                                    // serial and slot are copied into every function's
                                                                    // model, so a device with two functions appears
                                                                    // twice with the same device data and different
                                                                    // function data.
                                                                    PciDeviceModel pciDevice = new PciDeviceModel();
                                                                    string pciDeviceId = JsonUtil.getStringValue(JsonBodyDevices, "Id");
                                                                    // Devices whose Id contains "ob", ignoring case, are
                                                                    // marked as not add-on cards; every other Id counts
                                                                    // as an add-on card.
                                                                    pciDevice.isAddOnCard = !pciDeviceId.ToLower().Contains("ob");
                                                                    pciDevice.sku = JsonUtil.getStringValue(JsonBodyDevices, "SKU");
                                                                    // FRU is set to the SKU; the device resource
                                                                    // supplies no separate FRU value here.
                                                                    pciDevice.FRU = pciDevice.sku;
                                                                    pciDevice.manufacturer = JsonUtil.getStringValue(JsonBodyDevices, "Manufacturer");
                                                                    pciDevice.partNumber = JsonUtil.getStringValue(JsonBodyDevices, "PartNumber");
                                                                    pciDevice.fruSerialNumber = JsonUtil.getStringValue(JsonBodyDevices, "SerialNumber");
                                                                    pciDevice.slotNumber = JsonUtil.getIntValue(JsonBodyDevices,
                                                                        new string[] { "Slot", "Location", "PartLocation", "LocationOrdinalValue" }, 0);
                                                                    pciDevice.slotName = JsonUtil.getStringValue(JsonBodyDevices,
                                                                        new string[] { "Slot", "Location", "Info" });

                                                                    // When the function links to a storage controller,
                                                                    // the first controller's first identifier
                                                                    // DurableName becomes the device uuid. Atom_GetRaid
                                                                    // matches RAID controllers to these entries by this
                                                                    // uuid to find their firmware.
                                                                    JArray aStorageControllers = JsonUtil.getJArrayValue(jBottomBody, "Links", "StorageControllers");
                                                                    if (aStorageControllers != null && aStorageControllers.Count > 0)
                                                                    {
                                                                        string strStorageControllersUrl = JsonUtil.getStringValue(aStorageControllers[0], "@odata.id");

                                                                        HttpResponseHelper Resq = _connection.DoJsonRequest(HttpClient.GET,
                                                                                                        strStorageControllersUrl);
                                                                        if (Resq.StatusCode == (int)HttpStatusCode.OK)
                                                                        {
                                                                            JArray strStorageControllers = JsonUtil.getJArrayValue(Resq.JsonBody, "StorageControllers");
                                                                            if (strStorageControllers != null && strStorageControllers.Count > 0)
                                                                            {
                                                                                JArray aIdentifiers = JsonUtil.getJArrayValue(strStorageControllers[0], "Identifiers");
                                                                                if (aIdentifiers != null && aIdentifiers.Count > 0)
                                                                                {
                                                                                    pciDevice.uuid = JsonUtil.getStringValue(aIdentifiers[0], "DurableName");
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                    pciDevice.pciFunctionNumber = JsonUtil.getIntValue(jBottomBody, new string[] { "FunctionId" }, 0);
                                                                    string strName = JsonUtil.getStringValue(jBottomBody, "Name");

                                                                    // Bus and device numbers are taken from the end of
                                                                    // the function Name, so only names longer than nine
                                                                    // characters are parsed; shorter names leave the
                                                                    // product name, display name and PCI address unset.
                                                                    if (strName != null && !String.IsNullOrEmpty(strName) && strName.Length > 9)
                                                                    {
                                                                        // TrimEnd with an empty char array removes trailing
                                                                        // whitespace, so the last space found below is the
                                                                        // separator before the final section and not a
                                                                        // trailing blank.
                                                                        String tempName = strName.TrimEnd(new char[] { });
                                                                        // trim last one section
                                                                        //Get trimEnd first and then remove last one section.
                                                                        int num = tempName.LastIndexOf(' ');
                                                                        String newName = tempName.Substring(0, num);
                                                                        // The product name is the function name up to its
                                                                        // last space; when that leftover is just "Adapter",
                                                                        // the device's own Name is used instead.
                                                                        pciDevice.productName = newName == "Adapter" ? JsonUtil.getStringValue(JsonBodyDevices, "Name") : newName;
                                                                        pciDevice.name = pciDevice.productName;
                                                                        // The characters at Length-8 and Length-5 are read
                                                                        // as two-digit hex: a name ending "1a:02.00" gives
                                                                        // bus 0x1a = 26 and device 0x02 = 2.
                                                                        pciDevice.pciBusNumber = Convert.ToInt32(strName.Substring(strName.Length - 8, 2), 16);
                                                                        pciDevice.pciDeviceNumber = Convert.ToInt32(strName.Substring(strName.Length - 5, 2), 16);
                                                                    }
                                                                    // The hex ids keep their digits but drop the "0x"
                                                                    // prefix, so "0x1234" is stored as "1234".
                                                                    pciDevice.posID = JsonUtil.getStringValue(jBottomBody, "DeviceId").Replace("0x", "");
                                                                    pciDevice.vpdID = JsonUtil.getStringValue(jBottomBody, "VendorId").Replace("0x", "");
                                                                    pciDevice.pciSubID = JsonUtil.getStringValue(jBottomBody, "SubsystemId").Replace("0x", "");
                                                                    pciDevice.pciSubVendorID = JsonUtil.getStringValue(jBottomBody, "SubsystemVendorId").Replace("0x", "");
                                                                    pciDevice.pciRevision = JsonUtil.getStringValue(jBottomBody, "RevisionId").Replace("0x", "");
                                                                    pciDevice.@class = JsonUtil.getStringValue(jBottomBody, "DeviceClass");
                                                                    JArray aNetworkDeviceFunctions = JsonUtil.getJArrayValue(jBottomBody, "Links", "NetworkDeviceFunctions");
                                                                    PortInfoModel pim = new PortInfoModel();
                                                                    List<PhysicalPortModel> phyPorts = new List<PhysicalPortModel>();
                                                                    if (aNetworkDeviceFunctions != null)
                                                                    {
                                                                        foreach (JToken networkDevice in aNetworkDeviceFunctions)
                                                                        {
                                                                            string strNetworkDevice = JsonUtil.getStringValue(networkDevice, "@odata.id");
                                                                            if (!strNetworkDevice.Equals(""))
                                                                            {

                                                                                HttpResponseHelper res = _connection.DoJsonRequest(HttpClient.GET, strNetworkDevice);
                                                                                if (res.StatusCode == (int)HttpStatusCode.OK)
                                                                                {
                                                                                    JObject networkBody = res.JObjectBody;

                                                                                    // The network function's PCIeFunction link ends in a
                                                                                    // segment whose part after the last dot is compared
                                                                                    // numerically with this function's FunctionId; ports
                                                                                    // of other functions are skipped, so each function
                                                                                    // model keeps only its own ports.
                                                                                    string[] array = JsonUtil.getStringValue(networkBody, "Links", "PCIeFunction", "@odata.id").Split('/');
                                                                                    if (array.Length > 0)
                                                                                    {
                                                                                        string[] _array = array[array.Length - 1].Split('.');
                                                                                        if (_array.Length > 0 && pciDevice.pciFunctionNumber != Convert.ToDouble(_array[_array.Length - 1])) continue;
                                                                                    }

                                                                                    // A network function Id of the form "1.2" means
                                                                                    // physical port 1, logical port 2; Ids that do not
                                                                                    // split into exactly two parts are ignored.
                                                                                    string[] idArray = JsonUtil.getStringValue(networkBody, "Id").Split('.');
                                                                                    if (idArray.Length == 2)
                                                                                    {
                                                                                        LogicalPortModel lpModel = new LogicalPortModel();
                                                                                        // The MAC address is stored without colons, so
                                                                                        // "AA:BB:CC:DD:EE:FF" becomes "AABBCCDDEEFF".
                                                                                        lpModel.addresses = JsonUtil.getStringValue(networkBody, "Ethernet", "MACAddress").Replace(":", "");
                                                                                        //Keep all logical ports even if they have the same index.
                                                                                        lpModel.logicalPortIndex = Convert.ToInt32(idArray[1]);

                                                                                        lpModel.portNumber = lpModel.logicalPortIndex;

                                                                                        lpModel.portType = JsonUtil.getStringValue(networkBody, "NetDevFuncType");

                                                                                        // Logical ports are grouped under their physical
                                                                                        // port index; the first logical port seen for an
                                                                                        // index creates the physical port, and later ones
                                                                                        // are appended to it.
                                                                                        PhysicalPortModel ppModel = phyPorts.Find(temp => temp.physicalPortIndex == Convert.ToInt32(idArray[0]));
                                                                                        if (ppModel == null)
                                                                                        {
                                                                                            ppModel = new PhysicalPortModel();
                                                                                            List<LogicalPortModel> logicalPortModels = new List<LogicalPortModel>();
                                                                                            ppModel.portType = JsonUtil.getStringValue(networkBody, "NetDevFuncType");
                                                                                            ppModel.physicalPortIndex = Convert.ToInt32(idArray[0]);

                                                                                            ppModel.portNumber = ppModel.physicalPortIndex;

                                                                                            logicalPortModels.Add(lpModel);
                                                                                            ppModel.logicalPorts = logicalPortModels;
                                                                                            phyPorts.Add(ppModel);
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            ppModel.logicalPorts.Add(lpModel);
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                    pim.physicalPorts = phyPorts;
                                                                    pciDevice.portInfo = pim;
                                                                    // Firmware is matched on the device Id, not the
                                                                    // function, so all functions of one device get the
                                                                    // same firmware list.
                                                                    pciDevice.firmware = _getPcieFirmwares(fwMembers, pciDeviceId);

                                                                    pciDevices.Add(pciDevice);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Returns null rather than an empty array when no chassis yielded an entry.
            return pciDevices.Count > 0 ? JToken.FromObject(pciDevices) : null;
        }

        /// <summary>
        /// Builds one RAID settings model per storage member that has at least one controller. Each
        /// model combines the first controller's identity, its drives and its storage pools.
        /// Firmware is copied from the PCI device whose storage uuid equals the controller's
        /// DurableName. Returns an empty array when Members exists but no controller is found, and
        /// null when the storage collection fails.
        /// </summary>
        public override JToken Atom_GetRaid(object inData = null)
        {
            List<RaidSettingsModel> list = new List<RaidSettingsModel>();
            //Save the RaidSetting information, include name description uuid model

            // Compatible V3 and V4
            HttpResponseHelper response = _connection.DoJsonRequest(HttpClient.GET, "redfish/v1/Systems/1");


            //Save RaidDisk by DurableName
            response = _connection.DoJsonRequest(HttpClient.GET, "redfish/v1/Systems/1/Storage");
            if (response.StatusCode == (int)HttpStatusCode.OK)
            {
                JArray members = JsonUtil.getJArrayValue(response.JsonBody, "Members");
                if (members != null)
                {
                    foreach (JToken member in members)
                    {
                        String memberUrl = JsonUtil.getStringValue(member, "@odata.id");
                        HttpResponseHelper memberResp = _connection.DoJsonRequest(HttpClient.GET, memberUrl);
                        if (memberResp.StatusCode == (int)HttpStatusCode.OK)
                        {
                            List<RaidDrivesModel> raidDrivesModels = new List<RaidDrivesModel>();
                            JArray controllers = JsonUtil.getJArrayValue(memberResp.JsonBody, "StorageControllers");
                            if (controllers != null && controllers.Count > 0)
                            {
                                // Only the first controller of each storage member is described;
                                // any further controllers are ignored.
                                JObject jController = (JObject)controllers[0];
                                RaidSettingsModel raidSettings = new RaidSettingsModel();
                                raidSettings.name = JsonUtil.getStringValue(jController, "Name");
                                raidSettings.description = raidSettings.name;
                                raidSettings.model = JsonUtil.getStringValue(jController, "Model");
                                JArray Identifiers = JsonUtil.getJArrayValue(jController, "Identifiers");
                                if (Identifiers != null && Identifiers.Count >= 1)
                                    raidSettings.uuid = JsonUtil.getStringValue(Identifiers[0], "DurableName");
                                // The storage member's Drives links are handed to _getDrives,
                                // which reads each drive and attaches its firmware.
                                JToken drives = JsonUtil.getJArrayValue(memberResp.JsonBody, "Drives");
                                raidDrivesModels = _getDrives(drives);

                                List<StoragePoolsModel> storagePoolsModels = new List<StoragePoolsModel>();
                                // The storage-pool collection link is followed, and each pool
                                // member is read through _getStoragePool; a failed request leaves
                                // the pool list empty.
                                string strStoragePoolsUrl = JsonUtil.getStringValue(memberResp.JsonBody, "StoragePools", "@odata.id");
                                var resp = _connection.DoJsonRequest(HttpClient.GET, strStoragePoolsUrl);
                                if (resp.StatusCode == (int)HttpStatusCode.OK)
                                {
                                    JArray jStoragePools = JsonUtil.getJArrayValue(resp.JsonBody, "Members");
                                    if (jStoragePools != null)
                                    {
                                        foreach (JToken jStoragePool in jStoragePools)
                                        {
                                            string strStoragePoolUrl = JsonUtil.getStringValue(jStoragePool, "@odata.id");

                                            storagePoolsModels.Add(_getStoragePool(strStoragePoolUrl));
                                        }
                                    }
                                }
                                // Firmware matching is attempted only when the controller reported
                                // a DurableName, since comparing an empty uuid could match
                                // unrelated devices.
                                if (raidSettings.uuid != "" && raidSettings.uuid != null)
                                {
                                    // The PCI list is collected once and cached in the inherited
                                    // PciDevices, so a second RAID query or controller reuses it;
                                    // a null PCI result leaves the firmware unset.
                                    if (PciDevices == null) PciDevices = Atom_GetPciDevice();
                                    PciDeviceModel pciDevice = PciDevices?.ToObject<List<PciDeviceModel>>()
                                                                    .Find(device => device.uuid == raidSettings.uuid);
                                    if (pciDevice != null)
                                    {
                                        raidSettings.firmware = pciDevice.firmware;
                                    }
                                }
                                raidSettings.storagePools = storagePoolsModels;
                                raidSettings.diskDrives = raidDrivesModels;
                                list.Add(raidSettings);
                            }
                        }
                    }
                    // The list is returned even when empty, which tells callers the storage
                    // collection was readable but had no controllers.
                    return JToken.FromObject(list);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads one storage pool: its name, allocated capacity, the drives listed under each
        /// capacity source and, when the pool links allocated volumes, each volume's name, bootable
        /// flag and RAID level. A failed pool request returns a model with only default values,
        /// which the caller still adds.
        /// </summary>
        private StoragePoolsModel _getStoragePool(string storagePoolId)
        {
            StoragePoolsModel storagePoolsModel = new StoragePoolsModel();
            HttpResponseHelper storageItemsResp = _connection.DoJsonRequest(HttpClient.GET, storagePoolId);
            if (storageItemsResp.StatusCode == (int)HttpStatusCode.OK)
            {
                List<StorageVolumeModel> storageVolumesModels = new List<StorageVolumeModel>();
                storagePoolsModel.name = JsonUtil.getStringValue(storageItemsResp.JsonBody, "Name");
                // Total managed space is the pool's Capacity.Data.AllocatedBytes, defaulting to 0
                // when absent.
                storagePoolsModel.totalManagedSpace = JsonUtil.getLongValue(storageItemsResp.JsonBody, new string[] { "Capacity", "Data", "AllocatedBytes" }, 0);

                //Save RaidDisk by Provide ResourceName 
                JArray capacitySources = JsonUtil.getJArrayValue(storageItemsResp.JsonBody, "CapacitySources");

                if (capacitySources != null)
                {
                    foreach (JToken source in capacitySources)
                    {
                        String providingDrivesUrl = JsonUtil.getStringValue(source, "ProvidingDrives", "@odata.id");

                        // This request goes through DoRequest, unlike the others, and its JsonBody
                        // is read the same way to get the drive Members.
                        HttpResponseHelper item = _connection.DoRequest(HttpClient.GET, providingDrivesUrl);
                        if (item.StatusCode == (int)HttpStatusCode.OK)
                        {
                            JToken driveItems = JsonUtil.getJArrayValue(item.JsonBody, "Members");
                            storagePoolsModel.diskDrives = _getDrives(driveItems);
                        }
                    }
                }
                string strAllocatedVolumes = JsonUtil.getStringValue(storageItemsResp.JsonBody, "AllocatedVolumes", "@odata.id");
                // The volume walk runs only when the pool has an AllocatedVolumes link; without
                // one, storageVolumes stays unset rather than empty.
                if (strAllocatedVolumes != "")  //uncompatible V4
                {
                    var res = _connection.DoJsonRequest(HttpClient.GET, strAllocatedVolumes);
                    if (res.StatusCode == (int)HttpStatusCode.OK)
                    {
                        JArray jVolumes = JsonUtil.getJArrayValue(res.JsonBody, "Members");
                        if (jVolumes != null)
                        {
                            foreach (JToken jVolume in jVolumes)
                            {
                                string strVolumeUrl = JsonUtil.getStringValue(jVolume, "@odata.id");

                                HttpResponseHelper volumeResp = _connection.DoJsonRequest(HttpClient.GET, strVolumeUrl);
                                if (volumeResp.StatusCode == (int)HttpStatusCode.OK)
                                {
                                    StorageVolumeModel storageVolumesModel = new StorageVolumeModel();
                                    storageVolumesModel.name = JsonUtil.getStringValue(volumeResp.JsonBody, "Name");
                                    string bootable = JsonUtil.getStringValue(volumeResp.JsonBody, "Oem", "Evritra", "Bootable");
                                    if (bootable != "")
                                    {
                                        // The flag is converted with Convert.ToBoolean, so "true"
                                        // or "True" set it; an empty value leaves bootable at its
                                        // default.
                                        storageVolumesModel.bootable = Convert.ToBoolean(bootable);
                                    }
                                    storageVolumesModels.Add(storageVolumesModel);
                                    string strRaidLevel = JsonUtil.getStringValue(volumeResp.JsonBody, "RAIDType");
                                    if (strRaidLevel.StartsWith("RAID"))
                                    {
                                        // The number after "RAID" becomes the level: "RAID5" gives
                                        // 5 and "RAID10" gives 10. Each volume overwrites it, so
                                        // the pool keeps the level of its last volume whose type
                                        // starts with "RAID".
                                        storagePoolsModel.raidLevel = Convert.ToUInt16(strRaidLevel.Substring(4));
                                    }
                                }
                            }
                        }
                    }
                    storagePoolsModel.storageVolumes = storageVolumesModels;
                }
            }
            return storagePoolsModel;
        }

        /// <summary>
        /// Reads each linked drive into a RaidDrivesModel and attaches firmware from the disk
        /// firmware inventory whose RelatedItem list contains that drive's URL. A null link list
        /// gives an empty result.
        /// </summary>
        private List<RaidDrivesModel> _getDrives(JToken driveItems)
        {
            List<RaidDrivesModel> list = new List<RaidDrivesModel>();
            // The disk firmware inventory is fetched again on each call, before the drives are
            // read, so the firmware match uses one consistent list per call.
            List<FirmwareModel> diskFirmware = _getDiskFirmware();
            if (driveItems != null)
            {
                foreach (JToken driveItem in driveItems)
                {
                    String drivesURL = JsonUtil.getStringValue(driveItem, "@odata.id");
                    //Get detail disk information
                    var respond = _connection.DoJsonRequest(HttpClient.GET, drivesURL);
                    if (respond.StatusCode == (int)HttpStatusCode.OK)
                    {
                        JToken jDiskBody = respond.JsonBody;
                        string strSerialNumber = JsonUtil.getStringValue(jDiskBody, "SerialNumber");

                        RaidDrivesModel raidModel = new RaidDrivesModel();
                        // A drive's firmware is the one whose RelatedItem links include this drive
                        // URL exactly; if several match, the last one in inventory order wins.
                        if (diskFirmware.Count > 0)
                        {
                            foreach (FirmwareModel firmware in diskFirmware)
                            {
                                if (firmware.relatedItem.Count > 0)
                                {
                                    foreach (string vid in firmware.relatedItem)
                                    {
                                        if (vid == drivesURL)
                                            raidModel.firmware = firmware;
                                    }
                                }
                            }
                        }
                        raidModel.serialNumber = strSerialNumber;
                        JArray idArray = JsonUtil.getJArrayValue(jDiskBody, "Identifiers");
                        if (idArray != null)
                        {
                            // Only the first identifier is read; its DurableName becomes the drive
                            // uuid.
                            JObject idObject = (JObject)idArray[0];
                            raidModel.uuid = JsonUtil.getStringValue(idObject, "DurableName");
                        }
                        string strDiskName = JsonUtil.getStringValue(jDiskBody, "PhysicalLocation", "PartLocation", "ServiceLabel");
                        // Drives whose service label starts with "M.2" are named by
                        // PhysicalLocation.Info instead of the label.
                        raidModel.name = strDiskName.StartsWith("M.2") ? JsonUtil.getStringValue(jDiskBody, "PhysicalLocation", "Info") : strDiskName;
                        raidModel.description = JsonUtil.getStringValue(jDiskBody, "Model");

                        // The bay comes from the location ordinal and defaults to 0, so a missing
                        // value cannot be told apart from bay 0.
                        raidModel.bay = Convert.ToUInt16(JsonUtil.getIntValue(jDiskBody, new string[] { "PhysicalLocation", "PartLocation", "LocationOrdinalValue" }, 0));

                        raidModel.interfaceType = JsonUtil.getStringValue(jDiskBody, "Protocol");
                        raidModel.blockSize = Convert.ToUInt64(JsonUtil.getIntValue(jDiskBody, new string[] { "BlockSizeBytes" }, 0));
                        raidModel.capacity = JsonUtil.getLongValue(jDiskBody, new string[] { "CapacityBytes" }, 0);
                        // The block count is computed only with a non-zero block size:
                        // 480103981056 bytes / 512 gives 937703088 blocks.
                        if (raidModel.blockSize != 0)
                            raidModel.numberOfBlocks = raidModel.capacity / raidModel.blockSize;

                        int remainingLife = JsonUtil.getIntValue(jDiskBody, new string[] { "PredictedMediaLifeLeftPercent" }, 0);
                        // A reading of 0 is treated as "not reported" and leaves remainingLife
                        // unset, so a drive truly at 0 percent looks the same as one without the
                        // field.
                        if (remainingLife != 0)
                        {
                            raidModel.remainingLife = remainingLife;
                        }

                        raidModel.diskState = JsonUtil.getStringValue(jDiskBody, "Oem", "Evritra", "DriveStatus");
                        raidModel.partNumber = JsonUtil.getStringValue(jDiskBody, "PartNumber");
                        raidModel.mediaType = JsonUtil.getStringValue(jDiskBody, "MediaType");
                        raidModel.manufacturer = JsonUtil.getStringValue(jDiskBody, "Manufacturer");

                        raidModel.healthState = JsonUtil.getStringValue(jDiskBody, "Status", "Health");
                        raidModel.FRU = JsonUtil.getStringValue(jDiskBody, "SKU");

                        list.Add(raidModel);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Lists firmware inventory entries whose link contains "Disk" or "drive_bay", ignoring
        /// case, as disk firmware models. Their RelatedItem links let _getDrives attach each image
        /// to the drive it belongs to. Returns an empty list when the inventory cannot be read.
        /// </summary>
        private List<FirmwareModel> _getDiskFirmware()
        {
            //Get Firmware
            var resp = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/UpdateService/FirmwareInventory");
            List<FirmwareModel> firmwareModels = new List<FirmwareModel>();
            if (resp.StatusCode == (int)HttpStatusCode.OK)
            {
                JArray members = JsonUtil.getJArrayValue(resp.JsonBody, "Members");
                if (members != null)
                {
                    foreach (JToken member in members)
                    {
                        String memberUrl = JsonUtil.getStringValue(member, "@odata.id");
                        if (memberUrl.IndexOf("Disk", StringComparison.OrdinalIgnoreCase) >= 0
                            || memberUrl.IndexOf("drive_bay", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            var res = _connection.DoJsonRequest(HttpClient.GET, memberUrl);
                            if (res.StatusCode == (int)HttpStatusCode.OK)
                            {
                                JToken jFirmwareBody = res.JsonBody;
                                FirmwareModel firmwareModel = new FirmwareModel();
                                JArray relateUrl = JsonUtil.getJArrayValue(jFirmwareBody, "RelatedItem");
                                if (relateUrl != null)
                                {
                                    foreach (JObject relateUrlId in relateUrl)
                                    {
                                        firmwareModel.relatedItem.Add(JsonUtil.getStringValue(relateUrlId, "@odata.id"));
                                    }
                                }
                                // Disk firmware gets the fixed build "0", type "Firmware" and
                                // classification "10", whatever the inventory says.
                                firmwareModel.build = "0";

                                // The software id is shortened by _getSidString, which drops a
                                // fixed five-character prefix and trailing dash parts.
                                firmwareModel.softwareID = _getSidString(JsonUtil.getStringValue(jFirmwareBody, "SoftwareId"));

                                firmwareModel.date = JsonUtil.getJTimeValue(jFirmwareBody, "ReleaseDate", true);
                                firmwareModel.type = "Firmware";
                                firmwareModel.version = JsonUtil.getStringValue(jFirmwareBody, "Version");
                                string name = JsonUtil.getStringValue(jFirmwareBody, "Name");
                                // A dashed name keeps only its second and third parts: "A-B-C-D"
                                // gives "B-C", "A-B" gives "B", and a name with no dash is kept
                                // whole.
                                if (name.Contains("-"))
                                {
                                    string[] array = name.Split('-');
                                    StringBuilder sb = new StringBuilder();
                                    if (array != null && array.Length > 1)
                                    {
                                        sb.Append(array[1]);
                                    }
                                    if (array != null && array.Length > 2)
                                    {
                                        sb.Append("-").Append(array[2]);
                                    }
                                    firmwareModel.name = sb.ToString();
                                }
                                else
                                {
                                    firmwareModel.name = name;
                                }
                                firmwareModel.classification = "10";

                                string diskState = JsonUtil.getStringValue(jFirmwareBody, "Status", "State");
                                // Enabled maps to "Active" and StandbyOffline to "Pending"; any
                                // other state is passed through unchanged.
                                if ("Enabled".Equals(diskState))
                                {
                                    firmwareModel.status = "Active";
                                }
                                else if ("StandbyOffline".Equals(diskState))
                                {
                                    firmwareModel.status = "Pending";
                                }
                                else
                                {
                                    firmwareModel.status = diskState;
                                }
                                firmwareModels.Add(firmwareModel);
                            }
                        }
                    }
                }
            }
            return firmwareModels;
        }

        /// <summary>
        /// Reads every firmware inventory member and returns those whose software id equals
        /// softwareId. A null or empty softwareId returns them all. A failed or empty inventory
        /// gives an empty list, never null.
        /// </summary>
        public List<FirmwareModel> getFirmwares(String softwareId)
        {
            List<FirmwareModel> firmwares = new List<FirmwareModel>();
            HttpResponseHelper resp = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/UpdateService/FirmwareInventory");
            if (resp.StatusCode != (int)HttpStatusCode.OK)
            {
                return firmwares;
            }

            JArray members = JsonUtil.getJArrayValue(resp.JsonBody, "Members");
            if (members == null)
            {
                return firmwares;
            }

            foreach (JToken member in members)
            {
                String memberUrl = JsonUtil.getStringValue(member, "@odata.id");
                FirmwareModel firmware = GetFirmwareFromRedfish(memberUrl);
                if (firmware != null)
                {
                    // The comparison is exact and case-sensitive against the id that
                    // GetFirmwareFromRedfish derived, not the raw SoftwareId.
                    if (String.IsNullOrEmpty(softwareId) || firmware.softwareID == softwareId)
                    {
                        firmwares.Add(firmware);
                    }
                }
                else
                {
                    firmwares.Add(firmware);
                }
            }
            return firmwares;
        }

        /// <summary>
        /// Reads one inventory entry into a FirmwareModel, deriving its software id and name from
        /// the SoftwareId prefix. DEVICE ids keep their second dash part. STOREXP ids are typed
        /// PSoC and named after the first related item that reports a name.
        /// </summary>
        private FirmwareModel GetFirmwareFromRedfish(String id)
        {
            FirmwareModel firmwareModel = new FirmwareModel();
            HttpResponseHelper resp = _connection.DoJsonRequest(HttpClient.GET, id);
            if (resp.StatusCode != (int)HttpStatusCode.OK)
            {
                // On a failed request this returns a new, empty model rather than null, so callers
                // receive an entry with default fields.
                return firmwareModel;
            }

            JToken jFirmwareBody = resp.JsonBody;
            JArray relateUrl = JsonUtil.getJArrayValue(jFirmwareBody, "RelatedItem");
            if (relateUrl != null)
            {
                foreach (JObject relateUrlId in relateUrl)
                {
                    firmwareModel.relatedItem.Add(JsonUtil.getStringValue(relateUrlId, "@odata.id"));
                }
            }
            firmwareModel.build = "0";

            firmwareModel.date = JsonUtil.getJTimeValue(jFirmwareBody, "ReleaseDate", true);
            firmwareModel.type = "Firmware";
            firmwareModel.version = JsonUtil.getStringValue(jFirmwareBody, "Version");
            string name = JsonUtil.getStringValue(jFirmwareBody, "Name");
            // Same name rule as in _getDiskFirmware: the second and third dash parts are kept,
            // "A-B-C-D" becoming "B-C".
            if (name.Contains("-"))
            {
                string[] nameArray = name.Split('-');
                StringBuilder sb = new StringBuilder();
                if (nameArray != null && nameArray.Length > 1)
                {
                    sb.Append(nameArray[1]);
                }
                if (nameArray != null && nameArray.Length > 2)
                {
                    sb.Append("-").Append(nameArray[2]);
                }
                firmwareModel.name = sb.ToString();
            }
            else
            {
                firmwareModel.name = name;
            }

            string sidStr = JsonUtil.getStringValue(jFirmwareBody, "SoftwareId");
            // Prefix tests ignore case; "DEVICE-X-Y" gives software id "X", and a DEVICE id with
            // no dash gives an empty string. Ids with any other prefix leave softwareID unset.
            if (!String.IsNullOrEmpty(sidStr) && sidStr.StartsWith("DEVICE", StringComparison.OrdinalIgnoreCase))
            {
                string[] sidArray = sidStr.Split('-');
                firmwareModel.softwareID = sidArray.Length > 1 ? sidArray[1] : String.Empty;
            }
            else if (!String.IsNullOrEmpty(sidStr) && sidStr.StartsWith("STOREXP", StringComparison.OrdinalIgnoreCase))
            {
                // STOREXP ids take their second dash part as the software id; the name is cleared
                // so that it can be filled from a related item below.
                string[] sidArray = sidStr.Split('-');
                firmwareModel.softwareID = sidArray[1];
                firmwareModel.type = "PSoC";
                firmwareModel.name = "";
                if (firmwareModel.relatedItem != null && firmwareModel.relatedItem.Count > 0)
                {
                    // Related items are fetched in order, stopping at the first that returns a
                    // non-empty Name, so the PSoC is named after the component it belongs to.
                    for (int rt = 0; rt < firmwareModel.relatedItem.Count; rt++)
                    {
                        String slotUrl = firmwareModel.relatedItem[rt];
                        HttpResponseHelper relatedResp = _connection.DoJsonRequest(HttpClient.GET, slotUrl);
                        if (relatedResp.StatusCode == (int)HttpStatusCode.OK)
                        {
                            firmwareModel.name = JsonUtil.getStringValue(relatedResp.JsonBody, "Name");
                            if (firmwareModel.name != null && firmwareModel.name != "") break;
                        }
                    }
                }
                // When no related item supplied a name, the fixed name "PSoC" is used so the entry
                // never has a blank name.
                if (firmwareModel.name == null || firmwareModel.name == "") firmwareModel.name = "PSoC";
            }
            // Classification is always "10" and build always "0" for entries read here, whatever
            // the SoftwareId held.
            firmwareModel.classification = "10";

            string state = JsonUtil.getStringValue(jFirmwareBody, "Status", "State");
            if ("Enabled".Equals(state))
            {
                firmwareModel.status = "Active";
            }
            else if ("StandbyOffline".Equals(state))
            {
                firmwareModel.status = "Pending";
            }
            else
            {
                firmwareModel.status = state;
            }

            return firmwareModel;
        }


        /// <summary>
        /// Drops the first five characters, then splits the rest on dashes. One to three parts
        /// return the first part; more than three return all but the last two, joined again with
        /// dashes. "ABCDE1234-5" gives "1234", "ABCDEaa-bb-cc-dd" gives "aa-bb", and ids of five
        /// characters or fewer are returned whole.
        /// </summary>
        private string _getSidString(string softwareId)
        {
            if (softwareId.Length > 5)
            {
                string[] sidArray = softwareId.Substring(5).Split('-');
                if (sidArray == null)
                {
                    return softwareId;
                }
                else if (sidArray.Length >= 1 && sidArray.Length <= 3)
                {
                    return sidArray[0];
                }
                else if (sidArray.Length > 3)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < sidArray.Length - 2; i++)
                    {
                        sb.Append(sidArray[i]);
                        if (i < sidArray.Length - 3)
                        {
                            sb.Append("-");
                        }
                    }
                    return sb.ToString();
                }
            }
            return softwareId;
        }

        /// <summary>
        /// Lists power supplies from chassis 1's Power resource, skipping entries without a serial
        /// number. Returns an empty array when the resource lacks a PowerSupplies array, and null
        /// when the request fails.
        /// </summary>
        public override JToken Atom_GetPsu(object inData = null)
        {
            List<PowerSuppliesModel> list = new List<PowerSuppliesModel>();
            // Compatible V3 and V4
            var response = _connection.DoJsonRequest(HttpClient.GET, "redfish/v1/Chassis/1/Power");
            if (response.StatusCode == (int)HttpStatusCode.OK)
            {
                JArray PowerSupplies = JsonUtil.getJArrayValue(response.JsonBody, "PowerSupplies");
                if (PowerSupplies != null)
                {
                    foreach (JObject psu in PowerSupplies)
                    {
                        string serialNumber = JsonUtil.getStringValue(psu, "SerialNumber");
                        // A missing or empty SerialNumber is taken as an empty bay, so that entry
                        // is left out.
                        if (serialNumber == null || serialNumber == "") continue;
                        PowerSuppliesModel powerSupplies = new PowerSuppliesModel();
                        string strPowerIndex = JsonUtil.getStringValue(psu, "Location", "PartLocation", "LocationOrdinalValue");
                        // The name is built from the location ordinal, "2" giving "Power Supply
                        // 2"; with no ordinal the name is empty.
                        powerSupplies.name = strPowerIndex == "" ? "" : "Power Supply " + strPowerIndex;
                        TotalPowerModel totalPowerModel = new TotalPowerModel();
                        // PowerCapacityWatts is read as an int and widened to double, defaulting
                        // to 0 when absent.
                        totalPowerModel.totalOutputPower = Convert.ToDouble(JsonUtil.getIntValue(psu, new string[] { "PowerCapacityWatts" }, 0));
                        powerSupplies.powerAllocation = totalPowerModel;
                        powerSupplies.partNumber = JsonUtil.getStringValue(psu, "PartNumber");
                        powerSupplies.serialNumber = JsonUtil.getStringValue(psu, "SerialNumber");
                        powerSupplies.manufacturer = JsonUtil.getStringValue(psu, "Manufacturer");

                        powerSupplies.healthState = JsonUtil.getStringValue(psu, "Status", "Health");

                        powerSupplies.description = JsonUtil.getStringValue(psu, "Name");

                        list.Add(powerSupplies);
                    }
                }
                return JToken.FromObject(list);
            }
            return null;
        }
        /// <summary>
        /// Lists fans from chassis 1's Thermal resource, skipping Absent ones. Name and slot come
        /// from different fields on V3 and V4 servers. Without a Fans array, including when the
        /// request failed, it returns null.
        /// </summary>
        public override JToken Atom_GetFan(object inData = null)
        {
            List<FansModel> list = new List<FansModel>();
            var response = _connection.DoJsonRequest(HttpClient.GET, "redfish/v1/Chassis/1/Thermal");
            // The status code is not checked; a failed request is recognised only when its body
            // has no Fans array.
            JArray Fans = JsonUtil.getJArrayValue(response.JsonBody, "Fans");

            if (Fans != null)
            {
                foreach (JObject jFan in Fans)
                {
                    string status = JsonUtil.getStringValue(jFan, "Status", "State");
                    // This Absent test is case-sensitive, unlike the upper-cased checks used for
                    // firmware, CPUs and memory.
                    if (status == "Absent")
                    {
                        continue;
                    }
                    FansModel fansModel = new FansModel();
                    fansModel.speed = JsonUtil.getIntValue(jFan, new string[] { "Reading" }, 0);
                    // isV4Server is read for every fan, and each read repeats the server-type
                    // lookup described there.
                    if (!isV4Server)
                    {
                        fansModel.name = JsonUtil.getStringValue(jFan, "FanName");
                        string strSlot = JsonUtil.getStringValue(jFan, new string[] { "Oem", "Evritra", "Location", "Info" });
                        if (strSlot != null)
                        {
                            var strArr = strSlot.Split(new char[] { ' ' });
                            // On V3 the slot is parsed from Location.Info text of the exact form
                            // "Slot <n>": "Slot 3" gives 3, and any other text leaves slots unset.
                            if (strArr.Length == 2 && strArr[0] == "Slot")
                            {
                                fansModel.slots = Convert.ToInt32(strArr[1]);
                            }
                        }
                    }
                    else
                    {
                        // On V4 the name comes from Name and the slot from
                        // Location.PartLocation.Slot, defaulting to 0.
                        fansModel.name = JsonUtil.getStringValue(jFan, "Name");
                        fansModel.slots = JsonUtil.getIntValue(jFan, new string[] { "Location", "PartLocation", "Slot" }, 0);
                    }
                        // The description is the physical context, a space, and the fan name, for
                        // example "SystemBoard Fan 1".
                        fansModel.description = JsonUtil.getStringValue(jFan, "PhysicalContext") + " " + fansModel.name;

                    fansModel.status = status;

                    fansModel.healthState = JsonUtil.getStringValue(jFan, "Status", "Health");

                    list.Add(fansModel);
                }
                return JToken.FromObject(list);
            }
            return null;
        }
        /// <summary>
        /// Reads activation keys from the standard license service. If that service answers with a
        /// Members array, its list is returned, even when empty. Otherwise the manager's Oem FoD
        /// key collection is used. A failed request there throws, while a reply without Members
        /// returns null.
        /// </summary>
        public override JToken Atom_GetActivationKey(object inData = null)
        {
            List<ActivationKeyModel> list = new List<ActivationKeyModel>();
            HttpResponseHelper response = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/LicenseService/Licenses");
            if (response.StatusCode == (int)HttpStatusCode.OK)
            {
                JArray members = JsonUtil.getJArrayValue(response.JsonBody, "Members");
                if (members != null)
                {
                    foreach (JObject member in members)
                    {
                        string memberUrl = JsonUtil.getStringValue(member, "@odata.id");
                        if (memberUrl != "")
                        {
                            var res = _connection.DoJsonRequest(HttpClient.GET, memberUrl);
                            if (res.StatusCode == (int)HttpStatusCode.OK)
                            {
                                ActivationKeyModel activationKeyModel = new ActivationKeyModel();
                                JContainer jBody = res.JsonBody as JContainer;


                                activationKeyModel.description = JsonUtil.getStringValue(jBody, "Name");
                                // Only the exact state "Enabled" counts as "Valid"; any other or
                                // missing state becomes "Invalid".
                                activationKeyModel.keyStatus = "Enabled".Equals(JsonUtil.getStringValue(jBody, "Status", "State")) ? "Valid" : "Invalid";
                                activationKeyModel.keyFeatureType = JsonUtil.getIntValue(jBody, new string[] { "Oem", "Evritra", "DescTypeCode" }, 0);
                                string expirationDate = JsonUtil.getStringValue(jBody, "ExpirationDate");
                                // An expiration date that Convert.ToDateTime cannot parse, such as
                                // an empty string, leaves keyExpirationDate null instead of
                                // failing the whole list.
                                try
                                {
                                    activationKeyModel.keyExpirationDate = Convert.ToDateTime(expirationDate);
                                }
                                catch
                                {
                                    activationKeyModel.keyExpirationDate = null;
                                }
                                activationKeyModel.keyUseRemaining = JsonUtil.getIntValue(jBody, new string[] { "RemainingUseCount" }, 0);
                                List<KeyIdentiferModel> keyIdentiferModels = new List<KeyIdentiferModel>();
                                JArray keyIdentities = JsonUtil.getJArrayValue(jBody, new string[] { "Oem", "Evritra", "IdTypes" });

                                if (keyIdentities != null)
                                {
                                    // Each listed id type becomes its own identifier entry, and
                                    // every entry carries the same EntitlementId; two id types
                                    // give two entries with the same identifier.
                                    foreach (var keyIdentity in keyIdentities)
                                    {
                                        string keyIdentityStr = (string)keyIdentity;

                                        KeyIdentiferModel keyIdentifierModel = new KeyIdentiferModel();
                                        keyIdentifierModel.keyIdentifierType = keyIdentityStr;
                                        keyIdentifierModel.keyIdentifier = JsonUtil.getStringValue(jBody, "EntitlementId");
                                        keyIdentiferModels.Add(keyIdentifierModel);
                                    }
                                }
                                activationKeyModel.keyIdentiferList = keyIdentiferModels;

                                list.Add(activationKeyModel);
                            }
                        }
                    }
                    // Returning here means the fallback is never tried once the license service
                    // has answered with a Members array.
                    return JToken.FromObject(list);
                }
            }

            // Fall back to the FoD keys of the manager
            response = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/Managers/1/Oem/Evritra/FoD/Keys");
            // The fallback reads different field names, such as Description, Expires, UseLimit,
            // UseCount and Identifier, and copies Status as given instead of mapping it to Valid
            // or Invalid.
            if (response.StatusCode == (int)HttpStatusCode.OK)
            {
                JArray members = JsonUtil.getJArrayValue(response.JsonBody, "Members");
                if (members != null)
                {
                    foreach (JObject member in members)
                    {
                        string memberUrl = JsonUtil.getStringValue(member, "@odata.id");
                        if (memberUrl != "")
                        {
                            var res = _connection.DoJsonRequest(HttpClient.GET, memberUrl);
                            if (res.StatusCode == (int)HttpStatusCode.OK)
                            {
                                ActivationKeyModel activationKeyModel = new ActivationKeyModel();
                                JContainer jBody = res.JsonBody as JContainer;
                                activationKeyModel.description = JsonUtil.getStringValue(jBody, "Description");
                                activationKeyModel.keyStatus = JsonUtil.getStringValue(jBody, "Status");
                                activationKeyModel.keyFeatureType = JsonUtil.getIntValue(jBody, new string[] { "DescTypeCode" }, 0);

                                string expirationDate = JsonUtil.getStringValue(jBody, "Expires");
                                try
                                {
                                    activationKeyModel.keyExpirationDate = Convert.ToDateTime(expirationDate);
                                }
                                catch
                                {
                                    activationKeyModel.keyExpirationDate = null;
                                }

                                activationKeyModel.keyUseLimit = JsonUtil.getIntValue(jBody, new string[] { "UseLimit" }, 0);
                                activationKeyModel.keyUseCount = JsonUtil.getIntValue(jBody, new string[] { "UseCount" }, 0);
                                List<KeyIdentiferModel> keyIdentiferModels = new List<KeyIdentiferModel>();
                                JArray keyIdentities = JsonUtil.getJArrayValue(jBody, new string[] { "IdTypes" });

                                if (keyIdentities != null)
                                {
                                    foreach (var keyIdentity in keyIdentities)
                                    {
                                        string keyIdentityStr = (string)keyIdentity;

                                        KeyIdentiferModel keyIdentifierModel = new KeyIdentiferModel();
                                        keyIdentifierModel.keyIdentifierType = keyIdentityStr;
                                        keyIdentifierModel.keyIdentifier = JsonUtil.getStringValue(jBody, "Identifier");
                                        keyIdentiferModels.Add(keyIdentifierModel);
                                    }
                                }
                                activationKeyModel.keyIdentiferList = keyIdentiferModels;

                                list.Add(activationKeyModel);
                            }
                        }
                    }
                    return JToken.FromObject(list);
                }
            }
            else
            {
                // Unlike the other collectors, a failed fallback request throws with the URL and
                // status code instead of returning null.
                throw new Exception(string.Format("Request url {0} failed, return code: {1}", "/redfish/v1/Managers/1/Oem/Evritra/FoD/Keys", response.StatusCode.ToString()));
            }

            return null;
        }
        /// <summary>
        /// Builds alert entries from system 1's ActiveLog entries, tagging each with identity
        /// fields from the cached basic info. The basic info must be available: if Atom_GetBasic
        /// returns null, the ToObject call below throws.
        /// </summary>
        public override JToken Atom_GetAlertLog(object inData = null)
        {
            List<ServerAlertModel> list = new List<ServerAlertModel>();
            if (BasicSysInfo == null)
            {
                BasicSysInfo = Atom_GetBasic();
            }
            ServerBasicModel serverBasic = BasicSysInfo.ToObject<ServerBasicModel>();

            _connection.DoJsonRequest(HttpClient.GET, "redfish/v1/Systems/1/LogServices/ActiveLog");

            var response = _connection.DoJsonRequest(HttpClient.GET, "redfish/v1/Systems/1/LogServices/ActiveLog/Entries");

            if (response.StatusCode == (int)HttpStatusCode.OK)
            {
                JArray jMembers = JsonUtil.getJArrayValue(response.JsonBody, "Members");
                if (jMembers != null)
                {
                    foreach (JToken jMember in jMembers)
                    {
                        ServerAlertModel logModel = new ServerAlertModel();
                        logModel.uuid = serverBasic.uuid;
                        // The raw Severity text is first mapped by mapSeverityText, and the
                        // numeric severity is then derived from that mapped text, so the two
                        // always agree.
                        logModel.severityText = JsonUtil.mapSeverityText(JsonUtil.getStringValue(jMember, "Severity"));
                        logModel.severity = JsonUtil.getSeverityFromText(logModel.severityText);

                        DateTime tempEventDate;
                        if (DateTime.TryParse(JsonUtil.getStringValue(jMember, "Created"), out tempEventDate))
                        {
                            // The parsed Created time is converted to UTC using the host's current
                            // time zone and then marked as Utc; entries whose date does not parse
                            // keep the default raisedDate.
                            logModel.raisedDate = DateTime.SpecifyKind(TimeZone.CurrentTimeZone.ToUniversalTime(tempEventDate), DateTimeKind.Utc);
                        }
                        logModel.systemName = serverBasic.hostname;
                        logModel.msg = JsonUtil.getStringValue(jMember, "Message");

                        logModel.systemTypeText = serverBasic.chassisType;
                        logModel.groupName = new string[] { "Not Available" };
                        // Fields the log entry cannot supply are filled with the fixed text "Not
                        // Available" so that display code always has a value.
                        logModel.chassisText = logModel.bayText = logModel.systemFruNumberText = logModel.fruSerialNumberText = "Not Available";

                        logModel.sourceID = serverBasic.uuid;
                        logModel.systemSerialNumberText = serverBasic.serialNumber;
                        // The type-model text is machine type and model joined by a dash, for
                        // example "ABCD-123" from machine type "ABCD" and model "123".
                        logModel.systemTypeModelText = serverBasic.machineType + "-" + serverBasic.model;
                        logModel.eventSourceText = "Hardware";
                        logModel.typeText = JsonUtil.getStringValue(jMember, new string[] { "Oem", "Evritra", "Source" });

                        logModel.eventID = JsonUtil.getStringValue(jMember, "EventId");
                        logModel.commonEventID = JsonUtil.getStringValue(jMember, new string[] { "Oem", "Evritra", "CommonEventID" });
                        logModel.serviceabilityText = JsonUtil.getStringValue(jMember, new string[] { "Oem", "Evritra", "Serviceable" });
                        logModel.service = JsonUtil.mapService(logModel.serviceabilityText);
                        logModel.componentIdentifierText = logModel.typeText;
                        logModel.msgID = JsonUtil.getStringValue(jMember, "OemLogEntryCode");
                        logModel.eventFlag = JsonUtil.getIntValue(jMember, new string[] { "Oem", "Evritra", "EventFlag" }, 0);
                        // The numeric Id is read as an int, defaulting to 0, and stored as its
                        // decimal text.
                        logModel.alertID = JsonUtil.getIntValue(jMember, new string[] { "Id" }, 0).ToString();
                        list.Add(logModel);
                    }
                    return JToken.FromObject(list);
                }
            }
            return null;
        }
        /// <summary>
        /// Requests a remote console token through the action target named in the remote-control
        /// resource and returns the full console login URL that carries the token. Returns null
        /// when the resource, the action target or the token is missing.
        /// </summary>
        public override JToken Atom_GetRemoteControl(object inData = null)
        {
            // Compatible V3 and V4
            var response = _connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/Managers/1/Oem/Evritra/RemoteControl");
            if (response.StatusCode == (int)HttpStatusCode.OK)
            {
                string tokenUrl = JsonUtil.getStringValue(response.JsonBody, "Actions", "#EvritraRemoteControlService.GetRemoteConsoleToken", "target");
                if (tokenUrl != "")
                {
                    JObject input = new JObject();
                    // The token action is posted with an empty JSON object; its status code is not
                    // checked, only whether a Token came back.
                    HttpResponseHelper tokenResp = _connection.DoJsonRequest(HttpClient.POST, tokenUrl, input);
                    string token = JsonUtil.getStringValue(tokenResp.JsonBody, "Token");

                    if (token != "")
                    {
                        // The token is placed in the URL fragment together with context and mode
                        // parameters, and GetFullUrl turns the fragment into the full address
                        // returned to the caller.
                        string url = $"#/login?{token}&context=remote&mode=single";
                        return _connection.GetFullUrl(url);
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Platform event log; uses the default "Platform" type of _getStandardLog.
        /// </summary>
        public override JToken Atom_GetEventLog(object inData = null)
        {
            return JToken.FromObject(_getStandardLog(_connection));
        }

        /// <summary>
        /// Audit log; the same discovery path as the event log, with "Audit" passed through to
        /// select the audit entries.
        /// </summary>
        public override JToken Atom_GetAuditLog(object inData = null)
        {
            return JToken.FromObject(_getStandardLog(_connection, "Audit"));
        }

        /// <summary>
        /// Finds the system's log service and reads one batch of platform or audit entries. The
        /// first LogServices member whose link contains StandardLog or PlatformLog decides the
        /// path: StandardLog goes to _getPlatformAndAuditLogPurley and PlatformLog to
        /// _getPlatformAndAuditLogWhitleyAmd. The model is always returned, with total equal to the
        /// number of entries read, 0 on any failure.
        /// </summary>
        private ServerEventLogModel _getStandardLog(RedfishConnection client, String type = "Platform")
        {
            if (BasicSysInfo == null)
            {
                BasicSysInfo = Atom_GetBasic();
            }
            ServerBasicModel serverBasic = BasicSysInfo.ToObject<ServerBasicModel>();

            ServerEventLogModel eventLogModel = new ServerEventLogModel();
            eventLogModel.objects = new List<ServerEventLogObjectModel>();
            eventLogModel.total = 0;
            // Compatible V3 and V4
            HttpResponseHelper resp = client.DoJsonRequest(HttpClient.GET, "/redfish/v1/Systems/1/LogServices");
            if (resp.StatusCode == (int)HttpStatusCode.OK)
            {
                JArray members = JsonUtil.getJTokenValue(resp.JsonBody, new[] { "Members" }) as JArray;
                if (members != null)
                {
                    foreach (JObject member in members)
                    {
                        String memberUrl = JsonUtil.getStringValue(member, "@odata.id");
                        // The loop stops at the first recognised member, so a service listing both
                        // StandardLog and PlatformLog is read through whichever appears first.
                        if (memberUrl != null && memberUrl.Contains("StandardLog"))
                        {
                            List<ServerEventLogObjectModel> stdEventLogList = _getPlatformAndAuditLogPurley(client, memberUrl, serverBasic, type);

                            eventLogModel.objects.AddRange(stdEventLogList);
                            break;
                        }
                        else if (memberUrl != null && memberUrl.Contains("PlatformLog"))
                        {
                            List<ServerEventLogObjectModel> stdEventLogList = _getPlatformAndAuditLogWhitleyAmd(client, memberUrl, serverBasic, type);

                            eventLogModel.objects.AddRange(stdEventLogList);
                            break;
                        }
                    }
                }
            }

            // total is set from the collected objects, not from a server-reported count, so it
            // equals the size of the one batch read.
            eventLogModel.total = eventLogModel.objects.Count;
            return eventLogModel;
        }

        /// <summary>
        /// Reads entries from a PlatformLog or AuditLog service with one POST to its
        /// sequence-number action. The service's first sequence number is the starting point, and
        /// up to 1024 entries are requested. The "Audit" type swaps both the service URL and the
        /// default action target to the AuditLog paths.
        /// </summary>
        private List<ServerEventLogObjectModel> _getPlatformAndAuditLogWhitleyAmd(RedfishConnection client, string url, ServerBasicModel basicSysInfo, String type = "Platform")
        {
            List<ServerEventLogObjectModel> list = new List<ServerEventLogObjectModel>();
            string target = "redfish/v1/Systems/1/LogServices/PlatformLog/Actions/Oem/EvritraLogService.GetLogEntriesBySequenceNumber";
            string firstSeqNumKey = "FirstSeqNum";
            if (type == "Audit")
            {
                // For audit the discovered PlatformLog URL passed in is ignored and replaced by
                // the AuditLog service URL.
                url = "/redfish/v1/Systems/1/LogServices/AuditLog";
                target = "redfish/v1/Systems/1/LogServices/AuditLog/Actions/Oem/EvritraLogService.GetLogEntriesBySequenceNumber";
            }
            var resp = client.DoJsonRequest(HttpClient.GET, url);
            if (resp.StatusCode == (int)HttpStatusCode.OK)
            {
                UInt64 firstNumber = 0;
                // A missing FirstSeqNum starts the read at sequence 0.
                var oFirstEventSequenceNumber = JsonUtil.getJValue(resp.JsonBody, new string[] { "Oem", "Evritra", firstSeqNumKey });
                if (oFirstEventSequenceNumber != null)
                {
                    firstNumber = oFirstEventSequenceNumber.ToObject<UInt64>();
                }

                // An action target advertised by the service replaces the built-in default path,
                // which is used only when the service lists none.
                var value = JsonUtil.getJValue(resp.JsonBody, new string[] { "Actions", "Oem", "#EvritraLogService.GetLogEntriesBySequenceNumber", "target" });
                if (value != null)
                {
                    target = value.ToObject<string>();
                }

                JObject jPostBody = new JObject();
                // One request of 1024 entries starting at the first sequence number; entries past
                // the first 1024 are not fetched.
                jPostBody.Add("NumberOfEntries", 1024);
                jPostBody.Add("FirstEventSequenceNumber", firstNumber);

                HttpResponseHelper response = client.DoJsonRequest(HttpClient.POST, target, jPostBody);
                if (response.StatusCode == (int)HttpStatusCode.OK)
                {
                    list = _parseEventModel(JsonUtil.getJTokenValue(response.JsonBody, new string[] { "LogEntries", "Members" }) as JArray, basicSysInfo);
                }
            }

            return list;
        }

        /// <summary>
        /// Reads a StandardLog service that holds both platform and audit entries, telling them
        /// apart by a LogType field in the POST body. Each type has its own first sequence number
        /// in the service's Oem data. Up to 1024 entries are requested through the advertised
        /// action target or the built-in default.
        /// </summary>
        private List<ServerEventLogObjectModel> _getPlatformAndAuditLogPurley(RedfishConnection client, string url, ServerBasicModel basicSysInfo, String type = "Platform")
        {
            List<ServerEventLogObjectModel> list = new List<ServerEventLogObjectModel>();

            var resp = _connection.DoJsonRequest(HttpClient.GET, url);
            if (resp.StatusCode == (int)HttpStatusCode.OK)
            {
                UInt64 platformFirstSeqNum = 0;
                UInt64 auditFirstSeqNum = 0;
                string target = "redfish/v1/Systems/1/LogServices/StandardLog/Actions/Oem/EvritraLogService.GetLogEntriesBySequenceNumber";
                // Both first sequence numbers are read up front and default to 0; only the one
                // matching the requested type is sent.
                platformFirstSeqNum = JsonUtil.getLongValue(resp.JsonBody, new string[] { "Oem", "Evritra", "PlatformFirstSeqNum" }, 0);
                auditFirstSeqNum = JsonUtil.getLongValue(resp.JsonBody, new string[] { "Oem", "Evritra", "AuditFirstSeqNum" }, 0);

                string tempUri = JsonUtil.getStringValue(resp.JsonBody, new string[] { "Actions", "Oem", "#EvritraLogService.GetLogEntriesBySequenceNumber", "target" }, null);
                if (!string.IsNullOrEmpty(tempUri))
                {
                    target = tempUri;
                }

                JObject jPostBody = new JObject();
                jPostBody.Add("NumberOfEntries", 1024);
                // type is compared ignoring case; a type other than platform or audit sends a body
                // with only NumberOfEntries.
                if (type.ToLower() == "platform")
                {
                    jPostBody.Add("FirstEventSequenceNumber", platformFirstSeqNum);
                    // The LogType strings are sent exactly as written; the service matches them as
                    // given.
                    jPostBody.Add("LogType", "StardandLogEntry-Platform");
                }
                else if (type.ToLower() == "audit")
                {
                    jPostBody.Add("FirstEventSequenceNumber", auditFirstSeqNum);
                    jPostBody.Add("LogType", "StardandLogEntry-Audit");
                }
                var response = _connection.DoJsonRequest(HttpClient.POST, target, jPostBody);
                if (response.StatusCode == (int)HttpStatusCode.OK)
                {
                    list = _parseEventModel(JsonUtil.getJTokenValue(response.JsonBody, new string[] { "LogEntries", "Members" }) as JArray, basicSysInfo);
                }
            }
            return list;
        }

        /// <summary>
        /// Turns log entries into event models, skipping entries flagged hidden and entries whose
        /// hidden flag cannot be read. System identity fields come from the basic info passed in. A
        /// null array gives an empty list.
        /// </summary>
        private static List<ServerEventLogObjectModel> _parseEventModel(JArray members, ServerBasicModel basicSysInfo)
        {
            List<ServerEventLogObjectModel> list = new List<ServerEventLogObjectModel>();
            if (members != null)
            {
                bool hidden = false;
                foreach (JObject member in members)
                {
                    try
                    {
                        // A hidden flag that throws while being read is logged and its entry
                        // skipped, so one malformed entry does not stop the rest.
                        hidden = JsonUtil.getBoolValue(member, new string[] { "Oem", "Evritra", "Hidden" }, false, true);
                    }
                    catch (Exception e)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to get Oem\\Evritra\\Hidden, {0}", e.Message);
                        continue;
                    }

                    if (!hidden)
                    {
                        ServerEventLogObjectModel ssModel = new ServerEventLogObjectModel();
                        var jAdditionalData = JsonUtil.getJTokenValue(member, new string[] { "Oem", "Evritra" });
                        ssModel.commonEventID = JsonUtil.getStringValue(jAdditionalData, "CommonEventID");
                        ssModel.componentIdentifierText = JsonUtil.getStringValue(jAdditionalData, "Source");
                        DateTime tempVar;
                        if (DateTime.TryParse(JsonUtil.getStringValue(member, "Created"), out tempVar))
                        {
                            // Created is parsed, converted to UTC with the host's time zone and
                            // marked Utc; timeStamp then copies eventDate, so both stay at their
                            // defaults when parsing fails.
                            ssModel.eventDate = DateTime.SpecifyKind(TimeZone.CurrentTimeZone.ToUniversalTime(tempVar), DateTimeKind.Utc);
                        }
                        ssModel.timeStamp = ssModel.eventDate;
                        ssModel.eventFlag = JsonUtil.getIntValue(jAdditionalData, new string[] { "EventFlag" }, 0);
                        ssModel.eventID = JsonUtil.getStringValue(member, "EventId");
                        ssModel.eventSourceText = "Hardware";
                        ssModel.fruSerialNumberText = "Not Available";
                        ssModel.messageID = JsonUtil.getStringValue(jAdditionalData, "EvritraMessageID");
                        ssModel.msg = JsonUtil.getStringValue(member, "Message");
                        ssModel.recordID = "";
                        // EventSequenceNumber is read as an int and cast to UInt32, so a negative
                        // value would wrap to a large unsigned number.
                        ssModel.sequenceID = (UInt32)JsonUtil.getIntValue(jAdditionalData, new string[] { "EventSequenceNumber" }, 0);
                        ssModel.serviceabilityText = JsonUtil.getStringValue(jAdditionalData, "Serviceable");
                        ssModel.severityText = JsonUtil.mapSeverityText(JsonUtil.getStringValue(member, "Severity"));
                        ssModel.severity = JsonUtil.getSeverityFromText(ssModel.severityText);
                        ssModel.service = JsonUtil.mapService(ssModel.serviceabilityText);
                        ssModel.sourceID = basicSysInfo.uuid;
                        ssModel.systemFruNumberText = "Not Available";
                        ssModel.systemName = basicSysInfo.hostname;
                        ssModel.systemSerialNumberText = basicSysInfo.serialNumber;
                        ssModel.systemText = ssModel.systemName;
                        ssModel.systemTypeModelText = basicSysInfo.machineType + "-" + basicSysInfo.model;
                        ssModel.systemTypeText = basicSysInfo.chassisType;
                        ssModel.typeText = JsonUtil.getStringValue(jAdditionalData, "Source");
                        list.Add(ssModel);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Collects average power and inlet temperature series from the system's Oem metrics
        /// resources. Power readings of MAX_POWER_VALUE or more and temperatures of 200 or more are
        /// dropped. A failed request just leaves that series empty, so the model is always
        /// returned.
        /// </summary>
        public override JToken Atom_GetMetrics(object inData = null)
        {
            BasicMetricsModel metrics = new BasicMetricsModel();
            // Compatible V3 and V4
            var response = _connection.DoJsonRequest(HttpClient.GET, "redfish/v1/Systems/1/Oem/Evritra/Metrics");
            //power
            var res = _connection.DoJsonRequest(HttpClient.GET, "redfish/v1/Systems/1/Oem/Evritra/Metrics/SystemInputPower");
            metrics.overallPowerConsumption = _getMetric(res, MAX_POWER_VALUE);
            var resCpu = _connection.DoJsonRequest(HttpClient.GET, "redfish/v1/Systems/1/Oem/Evritra/Metrics/CPUSubsystemPower");
            metrics.cpuPowerConsumption = _getMetric(resCpu, MAX_POWER_VALUE);
            var resMem = _connection.DoJsonRequest(HttpClient.GET, "redfish/v1/Systems/1/Oem/Evritra/Metrics/MemorySubsystemPower");
            metrics.memoryPowerConsumption = _getMetric(resMem, MAX_POWER_VALUE);
            var resTemp = _connection.DoJsonRequest(HttpClient.GET, "redfish/v1/Systems/1/Oem/Evritra/Metrics/InletAirTemp");
            metrics.overallAirTemperature = _getMetric(resTemp, 200);
            return JToken.FromObject(metrics);
        }

        /// <summary>
        /// Keeps only metric entries whose MetricType is "Avg", pairing each timestamp with its
        /// value. With limitMaxValue -1 nothing is filtered; otherwise values at or above the limit
        /// are dropped, so with a limit of 200 a reading of 199 stays and 200 is dropped.
        /// </summary>
        private static List<MetricModel> _getMetric(HttpResponseHelper response, int limitMaxValue = -1)
        {
            List<MetricModel> list = new List<MetricModel>();
            if (response.StatusCode == (int)HttpStatusCode.OK)
            {
                JArray metricValues = JsonUtil.getJArrayValue(response.JObjectBody, "Container");

                if (metricValues != null)
                {
                    foreach (JObject metric in metricValues)
                    {
                        if (JsonUtil.getStringValue(metric, "MetricType") == "Avg")
                        {
                            DateTime? time = JsonUtil.getJTimeValue(metric, "TimestampWithTZ", true);

                            int value = JsonUtil.getIntValue(metric, new string[] { "MetricValue" }, 0);
                            if (limitMaxValue == -1 || value < limitMaxValue)
                            {
                                MetricModel temp = new MetricModel(time, value);
                                list.Add(temp);
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Starts a processor-dump service data export and polls its task every 10 seconds until it
        /// reports Completed or the timeout passes, then downloads the file into the service data
        /// folder. Returns the local file path, or null when the export request fails or returns no
        /// task link. Throws when the task never yields a download path.
        /// </summary>
        private string _getFFDClog()
        {
            string filePath = null;
            bool bGet = false;
            int cost = 0;
            int step = 10;
            // Polling sleeps before each check, so cost grows 10, 20, ...; the loop runs while
            // cost is at most 900, giving up to 91 checks and about 910 seconds.
            int timeout = 900;    // seconds, 15m
            string downloadUrl = "";
            // Compatible V3 and V4
            string outFolder = InBandModules.GetIBMgmtServiceDataPath();

            JObject input = new JObject();
            input.Add("DataCollectionType", "ProcessorDump");
            input.Add("InitializationNeeded", true);

            var data = _connection.DoJsonRequest(HttpClient.GET, "redfish/v1/Managers/1");
            data = _connection.DoJsonRequest(HttpClient.GET, "redfish/v1/Managers/1/Oem/Evritra/ServiceData");

            // Both 200 and 202 are accepted, since the export may start as an asynchronous task
            // whose @odata.id is polled below.
            var response = _connection.DoJsonRequest(HttpClient.POST, "redfish/v1/Managers/1/Oem/Evritra/ServiceData/Actions/EvritraServiceData.ExportFFDCData", input);
            if (response.StatusCode == (int)HttpStatusCode.OK || response.StatusCode == (int)HttpStatusCode.Accepted)
            {
                string downloadTaskUrl = JsonUtil.getStringValue(response.JsonBody, "@odata.id");
                if (downloadTaskUrl != "")
                {
                    do
                    {
                        System.Threading.Thread.Sleep(step * 1000);
                        cost += step;
                        var resp = _connection.DoJsonRequest(HttpClient.GET, downloadTaskUrl);

                        if (resp.StatusCode == (int)HttpStatusCode.OK
                            && JsonUtil.getStringValue(resp.JsonBody, "TaskState") == "Completed")
                        {
                            // The download path is read from the task's Oem
                            // FFDCForDownloading.Path once TaskState is exactly "Completed".
                            downloadUrl = JsonUtil.getStringValue(resp.JsonBody, new[] { "Oem", "Evritra", "FFDCForDownloading", "Path" }, "");
                            bGet = true;
                            LoggerWacPlugin.GetSingleton().Logger.Info("Collect service data Uri: {0}", downloadUrl);
                        }
                    } while (!bGet && cost <= timeout);

                    if (bGet && !String.IsNullOrEmpty(downloadUrl))
                    {
                        // The local file name is the last segment of the download path, placed in
                        // the service data folder.
                        string fileName = System.IO.Path.GetFileName(downloadUrl);

                        filePath = System.IO.Path.Combine(outFolder, fileName);
                        _connection.DownloadFile(_connection.GetFullUrl(downloadUrl), filePath, 600000, false, true);
                    }
                    else
                    {
                        // Reached both when the task timed out and when it completed without a
                        // path, so the message is the same for both cases.
                        throw new Exception("ServiceData is generated, but there is no downloading url");
                    }
                }
            }
            return filePath;
        }

        private string _getFFDClogByV4()
        {
            string filePath = null;
            bool bGet = false;
            int cost = 0;
            int step = 10;
            int timeout = 900;    // seconds, 15m
            string downloadUrl = "";
            // Compatible V3 and V4
            string outFolder = InBandModules.GetIBMgmtServiceDataPath();

            JObject input = new JObject();
            input.Add("DiagnosticDataType", "Manager");

            var data = _connection.DoJsonRequest(HttpClient.GET, "redfish/v1/Systems/1/");
            data = _connection.DoJsonRequest(HttpClient.GET, "redfish/v1/Systems/1/LogServices/DiagnosticLog");

            var response = _connection.DoJsonRequest(HttpClient.POST, "/redfish/v1/Systems/1/LogServices/DiagnosticLog/Actions/LogService.CollectDiagnosticData", input);
            if (response.StatusCode == (int)HttpStatusCode.OK || response.StatusCode == (int)HttpStatusCode.Accepted)
            {
                string taskMonitor = JsonUtil.getStringValue(response.JsonBody, "@odata.id");
                // Both the task monitor and the Location link must be present; without either, no
                // polling happens and null is returned.
                string downloadTaskUrl = JsonUtil.getStringValue(response.JsonBody, "Location");
                if (taskMonitor != "" && downloadTaskUrl != "")
                {
                    do
                    {
                        System.Threading.Thread.Sleep(step * 1000);
                        cost += step;
                        var taskResp = _connection.DoJsonRequest(HttpClient.GET, taskMonitor);

                        if (taskResp.StatusCode == (int)HttpStatusCode.OK
                            && JsonUtil.getStringValue(taskResp.JsonBody, "TaskState") == "Completed")
                        {
                            // The download path is taken from the Location resource, not from the
                            // task, once the task reports Completed.
                            var resp = _connection.DoJsonRequest(HttpClient.GET, downloadTaskUrl);
                            if (resp.StatusCode != (int)HttpStatusCode.OK && resp.StatusCode != (int)HttpStatusCode.Accepted)
                            {
                                // A failed Location read ends polling at once, and the throw below
                                // then reports the missing download URL.
                                break;
                            }
                            downloadUrl = JsonUtil.getStringValue(resp.JsonBody, "AdditionalDataURI");
                            bGet = true;
                            LoggerWacPlugin.GetSingleton().Logger.Info("Collect service data Uri: {0}", downloadUrl);
                        }
                    } while (!bGet && cost <= timeout);

                    if (bGet && !String.IsNullOrEmpty(downloadUrl))
                    {
                        string fileName = System.IO.Path.GetFileName(downloadUrl);

                        filePath = System.IO.Path.Combine(outFolder, fileName);
                        _connection.DownloadFile(_connection.GetFullUrl(downloadUrl), filePath, 600000, false, true);
                    }
                    else
                    {
                        throw new Exception("ServiceData is generated, but there is no downloading url");
                    }
                }
            }
            return filePath;
        }

        /// <summary>
        /// Collects service data through the V4 or V3 path and reports the result as a state and
        /// filePath object. Without a logged-in connection no request is made and the state stays
        /// "Start to collect" with a null path. Exceptions from the collectors are not caught here.
        /// </summary>
        public override JToken Atom_GetServiceData(object inData = null)
        {
            String state = "Start to collect";
            String filePath = null;
            if (_connection != null && _connection.IsLogined)
            {
                if (isV4Server)
                {
                    filePath = _getFFDClogByV4();
                }
                else
                {
                    filePath = _getFFDClog();
                }
                // Only a non-empty path counts as Completed; a null path from a failed export
                // request is reported as Failed.
                state = String.IsNullOrEmpty(filePath) ? "Failed" : "Completed";
            }
            else
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Not login. Failed to collect service data.");
            }
            return new JObject() { { "state", state }, { "filePath", filePath } };
        }

        /// <summary>
        /// Upper bound for power metric values; readings at or above it are discarded by
        /// _getMetric.
        /// </summary>
        static readonly int MAX_POWER_VALUE = 10000;

        /// <summary>
        /// Reads IsUefiPowerOnPasswordSet from the BIOS resource's Oem section. On failure it
        /// returns an error description instead, so the caller gets a string in both cases and has
        /// to tell the flag value from an error message.
        /// </summary>
        public string TestUefiPowerOnPassword()
        {
            HttpResponseHelper resp = _connection.DoJsonRequest(HttpClient.GET, "redfish/v1/Systems/1/Bios");
            if (resp != null && resp.StatusCode == (int)HttpStatusCode.OK)
            {
                return JsonUtil.getStringValue(JsonUtil.getJObjectValue(JsonUtil.getJObjectValue(resp.JsonBody, "Oem"), "Evritra"), "IsUefiPowerOnPasswordSet");
            }
            else
            {
                string msg = string.Empty;
                if (resp == null)
                {
                    msg = "http response is null";
                }
                else
                {
                    // The message combines the status code with the first extended error message
                    // from the reply body, which may be empty.
                    msg = string.Format("http return code: {0}, error message: {1}", resp.StatusCode, _getResponseErrorMessage(resp.JsonBody));
                }
                return msg;
            }
        }

        /// <summary>
        /// Writes one BIOS attribute into the pending BIOS settings with PATCH, for example
        /// {"Attributes":{"Processors_CoresinCPUPackage":"&lt;valueName&gt;"}}. The attribute and
        /// value names are expected to come from the CoreSetting that _getCpuCoreSetting returned.
        /// An empty string means success; any non-200 reply returns a status and error text.
        /// </summary>
        public string SetCpuCore(string attributeName, string valueName)
        {
            JObject jSetBody = new JObject()
            {
                {"Attributes",new JObject(){{attributeName,valueName}}}
            };
            HttpResponseHelper resp = _connection.DoJsonRequest(HttpClient.PATCH, "/redfish/v1/Systems/1/Bios/Pending", jSetBody);
            if (resp != null && resp.StatusCode == (int)HttpStatusCode.OK)
            {
                return string.Empty;
            }
            else
            {
                string msg = string.Empty;
                if (resp == null)
                {
                    msg = "http response is null";
                }
                else
                {
                    msg = string.Format("http return code: {0}, error message: {1}", resp.StatusCode, _getResponseErrorMessage(resp.JsonBody));
                }
                return msg;
            }
        }

        private string _getResponseErrorMessage(JToken jBody)
        {
            string errMsg = string.Empty;
            if (jBody == null)
            {
                return errMsg;
            }

            JArray jExtend = JsonUtil.getJArrayValue(jBody, new string[] { "error", "@Message.ExtendedInfo" });
            if (jExtend == null || jExtend.Count == 0)
            {
                return errMsg;
            }

            errMsg = JsonUtil.getStringValue(jExtend.First, "Message");

            return errMsg;
        }
    }
}
