/*
 * Builds a ServerEventLogModel from the server's standard message log entries read over CIM, and
 * maps Common Event IDs to component names. GetEvents keeps the enumerated instances in a static
 * field shared across calls. It refreshes that field only when forced or when it is null or empty,
 * then filters entries by the Hidden flag and by InstanceID substrings chosen by the audit flag.
 * Each kept entry is filled from SystemGeneral identity, instance properties, the class's
 * Serviceable value map and the ServerTypes config. ServerAlert also calls GetComponentIdentifier,
 * so alerts and log entries get the same component text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.IBMgmt.Mod.Models;
using Wbem;
using Wbem.BaseDataTypes;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.CIM
{
    public class ServerEventLog
    {
        /// <summary>
        /// Static cache: entries enumerated through one client are returned for later calls with
        /// any client unless bForce is true or the cache is empty.
        /// </summary>
        private static CimInstanceList EventList;
        /// <summary>
        /// Keys are the two-letter codes at the 6th and 7th characters of a Common Event ID, and
        /// many codes share "Systems Management". Lookups index with ToUpper, so keys must stay
        /// upper case.
        /// </summary>
        private static readonly Dictionary<string, string> ComponentIDs = new Dictionary<string, string>
        {
            {"AA", "Canister/Appliance"},
            {"SB", "System board"},
            {"PU", "Processing"},
            {"MA", "Memory"},
            {"PW", "Power"},
            {"CA", "Cooling"},
            {"IO", "I/O connectivity"},
            {"SR", "Storage RAID"},
            {"SD", "Client Data Storage Device"},
            {"DA", "Display"},
            {"VD", "VPD"},
            {"DM", "Systems Management"},
            {"EM", "Systems Management"},
            {"CR", "Systems Management"},
            {"CN", "Systems Management"},
            {"SE", "Systems Management"},
            {"SS", "Systems Management"},
            {"CP", "Systems Management"},
            {"UP", "Systems Management"},
            {"BR", "Systems Management"},
            {"FC", "Systems Management"},
            {"RC", "Systems Management"},
            {"NM", "Systems Management"},
            {"FW", "Systems Management"},
            {"BT", "Systems Management"},
            {"WD", "Systems Management"},
            {"PR", "Systems Management"},
            {"CL", "Systems Management"},
            {"TR", "Time Reference"},
            {"HA", "Hypervisor"},
            {"OH", "OS/Hypervisor Interface"},
            {"OS", "OS"},
            {"DD", "Device Driver"},
            {"IU", "Interconnect (Utilities / Infrastructure)"},
            {"IF", "Interconnect (Fabric)"},
            {"IN", "Interconnect (Networking)"},
            {"II", "Interconnect (Interfaces)"},
            {"IM", "Interconnect (PCI Manager)"},
            {"IP", "Interconnect (PIE)"},
            {"EA", "Vendor Events"},
            {"UN", "Unknown"}
        };

        /// <summary>
        /// bAudit keeps only entries whose InstanceID contains "Audit"; otherwise every entry is
        /// kept except those containing "Platform". total always equals the count of objects, and
        /// any exception returns null.
        /// </summary>
        public static ServerEventLogModel GetEvents(WbemClient client, bool bAudit = false, bool bForce = false)
        {
            ServerEventLogModel Submission = new ServerEventLogModel();
            Submission.total = 0;
            List<ServerEventLogObjectModel> Items = new List<ServerEventLogObjectModel>();
            try
            {
                EnumerateInstancesOpSettings options = new EnumerateInstancesOpSettings(cimClass: "IBM_StandardMessageLogEntry")
                {
                    IncludeClassOrigin = false,
                    IncludeQualifiers = false,
                    LocalOnly = true
                };
                GetClassOpSettings opts = new GetClassOpSettings("IBM_StandardMessageLogEntry") { LocalOnly = false };
                // The class definition is fetched on every call, even when the cached list is
                // reused, because the Serviceable text mapping below needs it.
                CimClass theClass = client.GetClass(opts);

                // Example: a second call with bForce false and a non-empty cache skips enumeration
                // and rebuilds the model from the earlier instances.
                if ((EventList == null) || (bForce) || (EventList != null && EventList.Count == 0))
                    EventList = client.EnumerateInstances(options);

                // Enumerates once more when the cache is still null or empty. If it stays null,
                // the foreach throws and the method returns null.
                if (EventList == null || EventList.Count == 0)
                    EventList = client.EnumerateInstances(options);

                SystemGeneral systeminfo = new SystemGeneral(client);

                foreach (CimInstance instance in EventList)
                {
                    // Hidden is compared after ToLower, so "True" also hides an entry; a missing
                    // property defaults to "false" and the entry is kept.
                    if (CimUtil.getProperty(instance, "Hidden", "false").ToLower() == "true")
                        continue;
                    // An InstanceID containing neither substring is dropped in audit mode and kept
                    // otherwise.
                    if (bAudit && !CimUtil.getProperty(instance, "InstanceID", "").Contains("Audit"))
                        continue;
                    if (!bAudit && CimUtil.getProperty(instance, "InstanceID", "").Contains("Platform"))
                        continue;

                    ServerEventLogObjectModel EventObject = new ServerEventLogObjectModel();
                    EventObject.sourceID = systeminfo.uuid;
                    EventObject.systemTypeModelText = systeminfo.systemTypeModelText;
                    EventObject.systemSerialNumberText = systeminfo.serialNumber;
                    EventObject.systemName = systeminfo.serverName;
                    EventObject.systemText = EventObject.systemName;
                    EventObject.commonEventID = CimUtil.getProperty(instance, "CommonEventID", "");
                    EventObject.componentIdentifierText = GetComponentIdentifier(EventObject.commonEventID);
                    EventObject.componentID = "";
                    EventObject.bayText = "Not Available";
                    EventObject.chassisText = "Not Available";
                    // Negative or non-numeric Source values make Convert.ToUInt32 throw, which
                    // abandons the whole result, not just this entry.
                    EventObject.source = Convert.ToUInt32(CimUtil.getProperty(instance, "Source", "0"));
                    EventObject.eventSourceText = "Hardware";
                    EventObject.eventID = CimUtil.getProperty(instance, "EventID", "");
                    EventObject.fruSerialNumberText = "Not Available";
                    EventObject.msg = CimUtil.getProperty(instance, "Message", "");
                    EventObject.messageID = CimUtil.getProperty(instance, "MessageID", "");
                    EventObject.recordID = CimUtil.getProperty(instance, "RecordID", "0");
                    EventObject.sequenceID = Convert.ToUInt32(CimUtil.getProperty(instance, "EventSequenceNumber", "0"));

                    string timeStamp = CimUtil.getProperty(instance, "CreationTimeStamp");
                    EventObject.timeStamp = CimUtil.ParseDmtfTime(timeStamp);
                    EventObject.eventDate = EventObject.timeStamp;

                    EventObject.service = Convert.ToUInt32(CimUtil.getProperty(instance, "Serviceable", "0"));
                    // The map lookup uses the parsed number turned back into a string, so a raw
                    // "01" is looked up as "1".
                    EventObject.serviceabilityText = CimUtil.getValueFromMapValue("Serviceable", EventObject.service.ToString(), theClass);
                    // A PerceivedSeverity of "3" is stored as 300, and the scaled value is what
                    // getMappedSeverityText receives.
                    EventObject.severity = Convert.ToInt32(CimUtil.getProperty(instance, "PerceivedSeverity", "0")) * 100;
                    EventObject.severityText = CimUtil.getMappedSeverityText(EventObject.severity);

                    EventObject.systemFruNumberText = "Not Available";
                    // Placeholder only; it is replaced by the config-derived category below.
                    EventObject.systemTypeText = "Node";
                    EventObject.typeText = EventObject.componentIdentifierText;

                    EventObject.eventFlag = Convert.ToInt32(CimUtil.getProperty(instance, "EventFlag", "0"));
                    EventObject.userid = "";

                    string systemTypeText = "Node";
                    if (!String.IsNullOrEmpty(EventObject.systemTypeModelText))
                    {
                        string[] split = EventObject.systemTypeModelText.Split(new char[] { '-' });
                        if (split != null && split.Length > 0)
                        {
                            var machtype = split[0];
                            try
                            {
                                // Same lookup as for alerts: the config file is reparsed per entry
                                // and only the first machine-type match is checked. On failure the
                                // error is logged and "Node" is kept.
                                var st = ServerTypes.ParseFile(Path.Combine(InBandModules.GetIBMgmtAppPath(), ServerTypes.ConfigFileName))
                                    .Item2.Item2.Where(x => x.MT.Equals(machtype, StringComparison.OrdinalIgnoreCase)).ToArray();
                                if (st != null && st.Length > 0 && !String.IsNullOrEmpty(st[0].Category))
                                {
                                    systemTypeText = st[0].Category;
                                }
                            }
                            catch(Exception e)
                            {
                                LoggerWacPlugin.GetSingleton().Logger.Error("Failed to get server type info for MT {0}: {1}", machtype, e.Message);
                            }

                        }
                    }

                    EventObject.systemTypeText = systemTypeText;
                    EventObject.typeText = EventObject.componentIdentifierText;
                    EventObject.eventFlag = Convert.ToInt32(CimUtil.getProperty(instance, "EventFlag", "0"));
                    EventObject.userid = "";
                    Items.Add(EventObject);
                }
                // Set only after the loop finishes, so an exception part way through never returns
                // a partly filled model.
                Submission.total = Items.Count;
                Submission.objects = Items;
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info($"Exception at GetEvents: {ex.Message}, {ex.StackTrace}");
                return null;
            }
            return Submission;
        }

        /// <summary>
        /// Returns the mapped component text, or "Unknown" for a null, short or unmapped ID, or on
        /// any exception.
        /// </summary>
        public static string GetComponentIdentifier(string commonEventID)
        {
            // Per: https://pubs.vmware.com/vsphere-50/index.jsp?topic=%2Fcom.vmware.vsphere.monitoring.doc_50%2FGUID-6E09989A-9F3D-4920-9400-105865E80F26.html
            // Subcomponent is stored in 6th-7th character in Common Event ID string
            try
            {
                // Needs at least 7 characters. For "ABCDEMA0001", Substring(5, 2) takes "MA",
                // which maps to "Memory".
                if (!String.IsNullOrEmpty(commonEventID) && commonEventID.Length >= 7)
                {
                    string componentID = commonEventID.Substring(5, 2);
                    // The key check ignores case and indexing uses ToUpper, so "ma" also resolves
                    // to "Memory".
                    if (ComponentIDs.Keys.Contains<string>(componentID, StringComparer.OrdinalIgnoreCase))
                    {
                        return ComponentIDs[componentID.ToUpper()];
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged at Info, then execution falls through to return "Unknown".
                LoggerWacPlugin.GetSingleton().Logger.Info("Exection at GetComponentIdentifier: " + ex.Message);
            }

            return "Unknown";
        }
    }
}
