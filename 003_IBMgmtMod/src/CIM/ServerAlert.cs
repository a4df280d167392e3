/*
 * Reads the asserted-event instances from a CIM server through a WbemClient and turns each one
 * into a ServerAlertModel. GetAlerts first fetches the class definition, which later maps
 * Serviceable codes to text, and builds a SystemGeneral on the same client for the system's
 * identity fields. For each instance it copies the message fields, parses the DMTF indication time
 * and scales the severity. It takes the component text from ServerEventLog.GetComponentIdentifier
 * and the system category from the ServerTypes config file. Any exception outside the category
 * lookup discards the whole list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.IBMgmt.Mod.Models;
using Renci.SshNet.Messages;
using Wbem;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.CIM
{
    public class ServerAlert
    {
        /// <summary>
        /// Returns an empty list when the enumeration yields nothing, and null when any step
        /// outside the per-instance category lookup throws, so callers must handle both.
        /// </summary>
        public static List<ServerAlertModel> GetAlerts(WbemClient client)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info($"GetAlerts start.");
            List<ServerAlertModel> alerts = new List<ServerAlertModel>();
            try
            {
                EnumerateInstancesOpSettings options = new EnumerateInstancesOpSettings(cimClass: "IBM_AssertedEvent")
                {
                    IncludeClassOrigin = true,
                    IncludeQualifiers = true,
                    LocalOnly = false
                };
                // The class definition is passed to getValueFromMapValue below to turn the raw
                // Serviceable code into text.
                GetClassOpSettings opts = new GetClassOpSettings("IBM_AssertedEvent") { LocalOnly = false };
                CimClass theClass = client.GetClass(opts);
                CimInstanceList instances = client.EnumerateInstances(options);
                SystemGeneral systeminfo = new SystemGeneral(client);
                string uuid = systeminfo.uuid;

                if (instances != null && instances.Count > 0)
                {
                    foreach (CimInstance instance in instances)
                    {
                        ServerAlertModel alert = new ServerAlertModel();                     
                        // In some cases UUID from server info fails to initialize
                        if (uuid == "") {
                            string sysname = CimUtil.getProperty(instance, "SystemName");
                            if (sysname.StartsWith("Management Controller UUID-")) {
                                string[] values = sysname.Split("-".ToCharArray());
                                if (values.Length == 2) {
                                    // If the tail is not exactly 32 characters, or there are extra
                                    // hyphens, uuid stays empty and the next instance tries again.
                                    uuid = values[1].Length == 32 ? values[1] : "";
                                }
                            }
                        }
                        alert.uuid = uuid;
                        alert.systemTypeModelText = systeminfo.systemTypeModelText;
                        alert.systemSerialNumberText = systeminfo.serialNumber;
                        alert.bayText = "Not Available";
                        alert.chassisText = "Not Available";

                        alert.componentIdentifierText = "";
                        string CommonEventID = CimUtil.getProperty(instance, "CommonEventID", "");
                        // Overwrites the empty placeholder above; an ID that is too short or
                        // unmapped yields "Unknown".
                        alert.componentIdentifierText = ServerEventLog.GetComponentIdentifier(CommonEventID);

                        alert.commonEventID = CommonEventID;
                        alert.eventClass = 0;
                        alert.eventID = CimUtil.getProperty(instance, "EventID", "");
                        alert.eventSourceText = "Hardware";
                        alert.fruSerialNumberText = "Not Available";
                        alert.groupName = new string[] { "Not Available" };

                        alert.msg = CimUtil.getProperty(instance, "Message", "");
                        alert.msgID = CimUtil.getProperty(instance, "MessageID", "");

                        string timeStamp = CimUtil.getProperty(instance, "IndicationTime");
                        alert.raisedDate = CimUtil.ParseDmtfTime(timeStamp);

                        alert.serviceabilityText = CimUtil.getValueFromMapValue("Serviceable", CimUtil.getProperty(instance, "Serviceable", "0"), theClass);
                        // A non-numeric value makes Convert.ToInt32 throw into the outer catch,
                        // which drops every alert. A value of "2" becomes 200 before it is mapped
                        // to text.
                        alert.severity = Convert.ToInt32((CimUtil.getProperty(instance, "PerceivedSeverity", "0"))) * 100;
                        alert.severityText = CimUtil.getMappedSeverityText(alert.severity);
                        alert.sourceID = alert.uuid;
                        alert.systemFruNumberText = "Not Available";
                        alert.systemName = systeminfo.serverName;
                        string systemTypeText = "Node";
                        if (!String.IsNullOrEmpty(alert.systemTypeModelText))
                        {
                            // The machine type is the text before the first hyphen; a value with
                            // no hyphen is used whole.
                            string[] split = alert.systemTypeModelText.Split(new char[] { '-' });
                            if (split != null && split.Length > 0)
                            {
                                var machtype = split[0];
                                try
                                {
                                    // The config file is parsed once per instance. Only the first
                                    // matching entry is checked, so if its Category is empty the
                                    // text stays "Node" even when a later match has one.
                                    var st = ServerTypes.ParseFile(Path.Combine(InBandModules.GetIBMgmtAppPath(), ServerTypes.ConfigFileName))
                                        .Item2.Item2.Where(x => x.MT.Equals(machtype, StringComparison.OrdinalIgnoreCase)).ToArray();
                                    if (st != null && st.Length > 0 && !String.IsNullOrEmpty(st[0].Category))
                                    {
                                        systemTypeText = st[0].Category;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A lookup failure is logged and leaves "Node", rather than
                                    // aborting the alert.
                                    LoggerWacPlugin.GetSingleton().Logger.Error("Failed to get server type info for MT {0}: {1}", machtype, e.Message);
                                }
                            }
                        }
                        alert.systemTypeText = systemTypeText;
                        alert.typeText = alert.componentIdentifierText;
                        // As with severity, a non-numeric EventFlag throws and discards the whole
                        // result.
                        alert.eventFlag = Convert.ToInt32(CimUtil.getProperty(instance, "EventFlag", "0"));

                        alert.alertID = CimUtil.getProperty(instance, "IndicationIdentifier", "");
                        alerts.Add(alert);
                    }
                } else
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info($"IBM_AssertedEvent return empty.");
                }

            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info($"Exception at GetAlerts: {ex.Message}, {ex.StackTrace}");
                // null tells the caller the query failed, as distinct from an empty list.
                return null;
            }
            LoggerWacPlugin.GetSingleton().Logger.Info($"GetAlerts finished.");
            return alerts;
        }

    }
}
