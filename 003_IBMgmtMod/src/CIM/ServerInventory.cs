/*
 * Gathers a server's basic identity, network, location, power and health data and its full
 * hardware inventory over a WBEM/CIM client. GetBaseServerInfo fills one ServerBasicModel by
 * passing it by reference through a fixed series of helpers, each of which queries one CIM class
 * and sets a few fields; later helpers read or override what earlier ones wrote.
 * GetServerInventory copies that basic model into a ServerInventoryModel and then adds the
 * per-component lists from other collectors. Every query method catches its own exceptions and
 * logs them, so one failing CIM class leaves its fields at their earlier values rather than
 * stopping the whole collection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.IBMgmt.Mod.Models;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.CIM
{
    public static class ServerInventory
    {
        /// <summary>
        /// Builds the summary model by calling the helpers in an order that matters: chassis data
        /// comes first so the computer-system pass can fill model and serial number only where the
        /// chassis left them empty. The management controller runs before the location lookup so
        /// that the contact is already known. Host name is read before name is set from it.
        /// </summary>
        public static ServerBasicModel GetBaseServerInfo(Wbem.WbemClient client)
        {
            ServerBasicModel server = new ServerBasicModel();
            server.dataSource = "CIM";
            LoggerWacPlugin.GetSingleton().Logger.Info("--start getting base server information.");

            // The chassis pass sets productName, and the computer-system pass that follows
            // overwrites it whenever a CIM:ProductName entry is present.
            GetFromIBMChassis(ref server, client);
            GetFromIBMComputerSystem(ref server, client);
            GetRackServerPowerState(ref server, client);

            GetFromIBMManagementController(ref server, client);

            RetrieveIPAddresses(ref server, client);

            RetrieveMacAddresses(ref server, client);

            GetHostName(ref server, client);

            GetServerLocation(ref server, client);


            #region other unsupported fields
            server.isRemotePresenceEnabled = false;
            server.hostMacAddresses = "";
            // Replaces any name the management controller pass set, so the reported name is always
            // the DNS host name, or empty if none was found.
            server.name = server.hostname;
            // The chassis PackageType mapping can leave type empty, so this gives it a fixed
            // default.
            if (string.IsNullOrEmpty(server.type))
            {
                server.type = "Rack-Tower Server";
            }
            server.FRU = "None";
            server.userDescription = "";
            #endregion

            // Computed last and independently of the other fields, from the alert list.
            server.overallHealthState = GetServerHealthState(client);
            LoggerWacPlugin.GetSingleton().Logger.Info("end getting base server information.");
            return server;
        }

        /// <summary>
        /// Reduces the current alert list to one health string by taking the highest severity seen.
        /// An empty list returns "Normal" at once. Otherwise the maximum severity picks the result:
        /// 0 gives "Unknown", 300 or 400 give "Warning", 500, 600 or 700 give "Critical", and any
        /// other value gives "Information". For example, severities 300 and 600 give a maximum of
        /// 600 and so "Critical". Any exception is logged and yields "Unknown".
        /// </summary>
        public static string GetServerHealthState(Wbem.WbemClient client)
        {
            try
            {
                string healthState = "Normal";
                // Starts at 0, so a non-empty list whose alerts all have severity 0 or less ends
                // in the "Unknown" case.
                int maxSeverity = 0;

                List<ServerAlertModel> alerts = ServerAlert.GetAlerts(client);
                if ((alerts != null) && (alerts.Count == 0))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Get empty alerts.");
                    return healthState;
                }
                else
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Get alerts.");
                }
                foreach (ServerAlertModel item in alerts)
                {
                    if (item.severity > maxSeverity)
                    {
                        maxSeverity = item.severity;
                    }
                }

                switch (maxSeverity)
                {
                    case 0:
                        healthState = "Unknown";
                        break;
                    case 300:
                    case 400:
                        {
                            healthState = "Warning";
                            break;
                        }
                    case 500:
                    case 600:
                    case 700:
                        {
                            healthState = "Critical";
                            break;
                        }
                    default:
                        {
                            healthState = "Information";
                            break;
                        }
                }

                return healthState;
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetServerHealthState: " + ex.Message + ex.StackTrace);
            }

            return "Unknown";
        }

        /// <summary>
        /// Decides the management controller generation from the IBM:Architecture entry of
        /// IBM_ComputerSystem. A value starting with "XCC" gives XCC and one starting with "IMM"
        /// gives IMM2; any other value, a missing entry or an exception gives INVALID.
        /// </summary>
        public static ImmType GetImmType(Wbem.WbemClient client)
        {

            try
            {
                Wbem.CimInstanceList instanceList = client.EnumerateInstances("IBM_ComputerSystem");
                if ((instanceList == null) || (instanceList.Count == 0))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Get GetImmType function gets no instance from class: " + "IBM_ComputerSystem");
                }

                // Only the first instance that has both identifying arrays is examined, because of
                // the break after the inner loop.
                foreach (Wbem.CimInstance instance in instanceList)
                {
                    Wbem.CimValueList otherIdentifyingDescriptions = CimUtil.getValueArray(instance, "IdentifyingDescriptions");
                    Wbem.CimValueList otherIdentifyingInfos = CimUtil.getValueArray(instance, "OtherIdentifyingInfo");
                    if (otherIdentifyingDescriptions != null && otherIdentifyingInfos != null)
                    {
                        for (int i = 0; i < otherIdentifyingDescriptions.Count; i++)
                        {
                            // An error on one entry, such as an index missing from the info array,
                            // is swallowed so the remaining entries are still checked.
                            try
                            {
                                if (otherIdentifyingDescriptions[i].ToString().Equals("IBM:Architecture", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // Trimmed and upper-cased so the prefix test ignores case and
                                    // surrounding spaces, for example " xcc2 " matches XCC.
                                    string value = otherIdentifyingInfos[i].Trim().ToUpper();
                                    if (value.StartsWith("XCC"))
                                    {
                                        return ImmType.XCC;
                                    }
                                    else if (value.StartsWith("IMM"))
                                    {
                                        return ImmType.IMM2;
                                    }
                                    else
                                    {
                                        // An architecture value that matches neither prefix ends
                                        // the search, and the method returns INVALID.
                                        break;
                                    }
                                }

                            }
                            catch { }
                        }
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetImmType: " + ex.Message + ex.StackTrace);
            }

            return ImmType.INVALID;
        }

        /// <summary>
        /// Reads UUID, model, serial number and product name from the paired
        /// IdentifyingDescriptions and OtherIdentifyingInfo arrays of IBM_ComputerSystem. An entry
        /// in the first array names the meaning of the value at the same index in the second. Only
        /// the first instance that has both arrays is used.
        /// </summary>
        private static void GetFromIBMComputerSystem(ref ServerBasicModel server, Wbem.WbemClient client)
        {
            try
            {
                Wbem.CimInstanceList instanceList = client.EnumerateInstances("IBM_ComputerSystem");
                if ((instanceList == null) || (instanceList.Count == 0))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Get IBM_ComputerSystem instance return empty.");
                }

                foreach (Wbem.CimInstance instance in instanceList)
                {
                    Wbem.CimValueList otherIdentifyingDescriptions = CimUtil.getValueArray(instance, "IdentifyingDescriptions");
                    Wbem.CimValueList otherIdentifyingInfos = CimUtil.getValueArray(instance, "OtherIdentifyingInfo");

                    if (otherIdentifyingDescriptions != null && otherIdentifyingInfos != null)
                    {
                        for (int i = 0; i < otherIdentifyingDescriptions.Count; i++)
                        {
                            try
                            {
                                if (otherIdentifyingDescriptions[i].ToString().Equals("CIM:GUID", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // Every index read from the info array is bounds-checked, so a
                                    // shorter info array yields an empty value instead of an
                                    // exception.
                                    server.uuid = (i < otherIdentifyingInfos.Count) ? otherIdentifyingInfos[i].Trim().ToUpper() : "";
                                }
                                else if (otherIdentifyingDescriptions[i].ToString().Equals("CIM:Model:SerialNumber", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    string value = (i < otherIdentifyingInfos.Count) ? otherIdentifyingInfos[i].Trim().ToUpper() : "";
                                    if (!string.IsNullOrEmpty(value))
                                    {
                                        // The value is expected as two colon-separated parts. For
                                        // example "ABCD1234:S123" splits into "ABCD1234" and
                                        // "S123", giving model "1234" (the first four characters
                                        // dropped) and serial number "S123". Any other number of
                                        // parts is ignored.
                                        string[] modelAndSerialNumber = value.Split(":".ToCharArray());
                                        if (modelAndSerialNumber.Length == 2)
                                        {
                                            // Model and serial number are only filled when empty,
                                            // so values already taken from IBM_Chassis take
                                            // precedence.
                                            if (string.IsNullOrEmpty(server.model) && (modelAndSerialNumber[0].Length > 4))
                                            {
                                                server.model = modelAndSerialNumber[0].Substring(4);
                                            }
                                            if (string.IsNullOrEmpty(server.serialNumber))
                                            {
                                                server.serialNumber = modelAndSerialNumber[1];
                                            }
                                        }
                                    }
                                }
                                else if (otherIdentifyingDescriptions[i].ToString().Equals("CIM:ProductName", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // Removes leading and trailing spaces and colons from the
                                    // product name, and unlike the other entries keeps the
                                    // original case.
                                    server.productName = (i < otherIdentifyingInfos.Count) ? otherIdentifyingInfos[i].Trim(" :".ToCharArray()) : "";
                                }
                            }
                            catch { }

                        }
                        // Stops after the first instance that carried both arrays.
                        break;
                    }

                }
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetFromIBMComputerSystem: " + ex.Message + ex.StackTrace);
            }

        }

        /// <summary>
        /// Reads the first IBM_Chassis instance. It sets manufacturer, description, product name,
        /// part number and the model and machine type split, and fills the serial number only if it
        /// is still empty. It also maps the numeric PackageType and ChassisPackageType codes to
        /// text through the class definition.
        /// </summary>
        private static void GetFromIBMChassis(ref ServerBasicModel server, Wbem.WbemClient client)
        {
            try
            {
                Wbem.CimInstanceList instanceList = client.EnumerateInstances("IBM_Chassis");
                if ((instanceList == null) || (instanceList.Count == 0))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Get IBM_Chassis instance return empty.");
                }

                foreach (Wbem.CimInstance instance in instanceList)
                {
                    server.manufacturer = CimUtil.getProperty(instance, "Manufacturer", "");
                    server.description = CimUtil.getProperty(instance, "Description", "");
                    server.productName = CimUtil.getProperty(instance, "ElementName", "");
                    string value = CimUtil.getProperty(instance, "Model", "");
                    // The first four characters are the machine type and the rest the model, so
                    // "ABCD1234" gives machineType "ABCD" and model "1234". A value of four
                    // characters or fewer is used whole for both.
                    server.model = (value.Length > 4) ? value.Substring(4) : value;
                    server.machineType = (value.Length > 4) ? value.Substring(0, 4) : value;
                    if (string.IsNullOrEmpty(server.serialNumber))
                    {
                        server.serialNumber = CimUtil.getProperty(instance, "SerialNumber", "");
                    }
                    server.partNumber = CimUtil.getProperty(instance, "PartNumber", "");

                    // Defaults to "0" when the property is missing, and that code is then mapped
                    // like any other.
                    value = CimUtil.getProperty(instance, "PackageType", "0");
                    // The class is fetched with qualifiers and without LocalOnly, limited to the
                    // two package properties, so CimUtil.getValueFromMapValue has the metadata it
                    // needs to turn each code into its text.
                    Wbem.GetClassOpSettings options = new Wbem.GetClassOpSettings("IBM_Chassis");
                    options.IncludeClassOrigin = true;
                    options.IncludeQualifiers = true;
                    options.LocalOnly = false;
                    options.PropertyList = new string[2] { "PackageType", "ChassisPackageType" };
                    Wbem.CimClass CimClassInfo = client.GetClass(options);
                    server.type = CimUtil.getValueFromMapValue("PackageType", value, CimClassInfo);

                    value = CimUtil.getProperty(instance, "ChassisPackageType", "0");
                    server.formType = CimUtil.getValueFromMapValue("ChassisPackageType", value, CimClassInfo);
                    // Only the first chassis instance is used.
                    break;
                }
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetFromIBMChassis: " + ex.Message + ex.StackTrace);
            }

        }

        /// <summary>
        /// Walks every IBM_ManagementController instance. An instance whose EnabledState is "2"
        /// supplies the name, and every instance supplies the contact. When several instances
        /// exist, the last one seen decides both values. GetBaseServerInfo later replaces the name
        /// with the host name.
        /// </summary>
        private static void GetFromIBMManagementController(ref ServerBasicModel server, Wbem.WbemClient client)
        {
            try
            {
                Wbem.CimInstanceList instanceList = client.EnumerateInstances("IBM_ManagementController");
                if ((instanceList == null) || (instanceList.Count == 0))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Get IBM_ManagementController instance return empty.");
                }

                Wbem.GetClassOpSettings options = new Wbem.GetClassOpSettings("IBM_ManagementController");
                options.IncludeClassOrigin = true;
                options.IncludeQualifiers = true;
                options.LocalOnly = false;
                options.PropertyList = new string[1] { "HealthState" };
                Wbem.CimClass CimClassInfo = client.GetClass(options);

                foreach (Wbem.CimInstance instance in instanceList)
                {
                    if (CimUtil.getProperty(instance, "EnabledState") == "2")
                    {
                        var health = CimUtil.getProperty(instance, "HealthState");
                        server.name = CimUtil.getProperty(instance, "Name", "");
                    }
                    server.contact = CimUtil.getProperty(instance, "PrimaryOwnerContact", "");
                    // Copies the contact into the location model here, so it is set even when no
                    // CIM_Location instance exists.
                    server.location.contact = server.contact;
                }

            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetFromIBMManagementController: " + ex.Message + ex.StackTrace);
            }

        }

        /// <summary>
        /// Collects the addresses of enabled IP endpoints, with EnabledState "2", into separate
        /// IPv4 and IPv6 arrays, sorted by ProtocolIFType. Endpoints of any other type are skipped.
        /// IPv6 addresses are normalized through formatIpv6, which returns an empty string for
        /// unparsable input, so such an entry is added as "". The arrays are assigned only after
        /// the loop finishes, so an exception leaves the previous values in place.
        /// </summary>
        private static void RetrieveIPAddresses(ref ServerBasicModel server, Wbem.WbemClient client)
        {
            string className = "CIM_IPProtocolEndPoint";
            string enabledStateVar = "EnabledState";
            string enabledState = "2";
            string protocolIFTypeProperty = "ProtocolIFType";
            string ipv4 = "IPv4Address";
            string ipv6 = "IPv6Address";
            string ipv4Type = "4096";
            string ipv6Type = "4097";

            try
            {
                List<string> ipv4s = new List<string>();
                List<string> ipv6s = new List<string>();

                var instanceList = client.EnumerateInstances(className);

                if ((instanceList == null) || (instanceList.Count == 0))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Get CIM_IPProtocolEndPoint instance return empty.");
                }

                if ((instanceList == null) || (instanceList.Count == 0))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Retrive Ip addresses get no instance from class: {0}", className));
                }

                foreach (var instance in instanceList)
                {
                    string enabledStateValue = CimUtil.getProperty(instance, enabledStateVar);
                    if (enabledStateValue == enabledState) //Enabled
                    {
                        string ipType = CimUtil.getProperty(instance, protocolIFTypeProperty);
                        if (ipType == ipv4Type)
                        {
                            ipv4s.Add(CimUtil.getProperty(instance, ipv4, ""));
                        }
                        else if (ipType == ipv6Type)
                        {
                            ipv6s.Add(formatIpv6(CimUtil.getProperty(instance, ipv6, "")));
                        }
                    }
                }
                server.ipv4Addresses = ipv4s.ToArray();
                server.ipv6Addresses = ipv6s.ToArray();

            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at RetrieveIPAddresses: " + ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Builds a comma-separated list of the MAC addresses of enabled CIM_LanEndPoint instances.
        /// A 12-character value is split into colon-separated pairs. An 11-character value first
        /// gets a leading "0", for example "0A1B2C3D4E5" becomes "00A1B2C3D4E5" and then
        /// "00:A1:B2:C3:D4:E5". Values of any other length are kept unchanged.
        /// </summary>
        private static void RetrieveMacAddresses(ref ServerBasicModel server, Wbem.WbemClient client)
        {
            string className = "CIM_LanEndPoint";
            try
            {
                List<string> macaddrs = new List<string>();
                var instanceList = client.EnumerateInstances(className);

                if ((instanceList == null) || (instanceList.Count == 0))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Retrive mac addresses get no instance from class: {0}", className));
                }

                foreach (var instance in instanceList)
                {
                    if (CimUtil.getProperty(instance, "EnabledState") == "2") //Enabled
                    {
                        string macAddressVal = CimUtil.getProperty(instance, "MACAddress", "");
                        string macAddress = macAddressVal;
                        if (macAddressVal.Length == 11)
                        {
                            macAddressVal = "0" + macAddressVal;
                        }
                        if (macAddressVal.Length == 12)
                        {
                            macAddress = string.Format("{0}:{1}:{2}:{3}:{4}:{5}", macAddressVal.Substring(0, 2), macAddressVal.Substring(2, 2), macAddressVal.Substring(4, 2), macAddressVal.Substring(6, 2), macAddressVal.Substring(8, 2), macAddressVal.Substring(10, 2));
                        }
                        macaddrs.Add(macAddress);
                    }
                }
                // With no enabled endpoints, string.Join gives an empty string.
                server.macAddress = string.Join(",", macaddrs);

            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at RetrieveMacAddresses: " + ex.Message + ex.StackTrace);
            }

        }

        /// <summary>
        /// Fills rack position, room, rack and location text from the first CIM_Location instance.
        /// A missing UPosition defaults to "0". A non-numeric UPosition makes Convert.ToInt32
        /// throw, so the whole location pass is abandoned and only the exception is logged.
        /// </summary>
        private static void GetServerLocation(ref ServerBasicModel server, Wbem.WbemClient client)
        {
            try
            {
                Wbem.CimInstanceList instanceList = client.EnumerateInstances("CIM_Location");
                if ((instanceList == null) || (instanceList.Count == 0))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Retrive server location get no instance from class: {0}", "CIM_Location"));
                }

                foreach (Wbem.CimInstance instance in instanceList)
                {
                    server.location.lowestRackUnit = Convert.ToInt32(CimUtil.getProperty(instance, "UPosition", "0"));
                    server.location.room = CimUtil.getProperty(instance, "Room");
                    server.location.rack = CimUtil.getProperty(instance, "Rack");
                    server.location.location = CimUtil.getProperty(instance, "Location");
                    // Keeps a contact the management controller pass already placed on the
                    // location, and otherwise copies the server contact.
                    if (string.IsNullOrWhiteSpace(server.location.contact))
                    {
                        server.location.contact = server.contact; //we just map it.
                    }
                    break;
                }

            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetServerLocation: " + ex.Message + ex.StackTrace);
            }

        }

        /// <summary>
        /// Takes the PowerState code of the first CIM_AssociatedPowerManagementService instance,
        /// defaulting to "0", and maps it to its text through the class definition. The class is
        /// fetched before the loop, so a failing GetClass call also leaves powerState unset.
        /// </summary>
        private static void GetRackServerPowerState(ref ServerBasicModel server, Wbem.WbemClient client)
        {
            string className = "CIM_AssociatedPowerManagementService";
            try
            {
                Wbem.CimInstanceList instanceList = client.EnumerateInstances(className);
                if ((instanceList == null) || (instanceList.Count == 0))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Get power state function gets no instance from class: {0}", className));
                }

                Wbem.CimClass classDefinition = client.GetClass(className);
                foreach (Wbem.CimInstance instance in instanceList)
                {
                    var value = CimUtil.getProperty(instance, "PowerState", "0");
                    server.powerState = CimUtil.getValueFromMapValue("PowerState", value, classDefinition);
                    break;
                }
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetRackServerPowerState: " + ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// The host name comes from the first CIM_DNSProtocolEndpoint instance only. Because
        /// GetBaseServerInfo copies it into name, it also becomes the server's display name.
        /// </summary>
        private static void GetHostName(ref ServerBasicModel server, Wbem.WbemClient client)
        {
            string className = "CIM_DNSProtocolEndpoint";
            try
            {
                Wbem.CimInstanceList instanceList = client.EnumerateInstances(className);
                if ((instanceList == null) || (instanceList.Count == 0))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("GetHostName gets no instance from class: {0}", "CIM_DNSProtocolEndpoint"));
                }

                foreach (Wbem.CimInstance instance in instanceList)
                {
                    server.hostname = CimUtil.getProperty(instance, "Hostname", "");
                    break;
                }

            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetHostName: " + ex.Message + ex.StackTrace);
            }

        }

        private static void OutputInstance(Wbem.WbemClient client, string className)
        {
            var instanceList = client.EnumerateInstances(className);
        }


        /// <summary>
        /// Rewrites an IPv6 address as eight colon-separated hexadecimal groups. With bFullFormat
        /// every group is four digits, and otherwise leading zeros are removed from each group. The
        /// "::" shorthand is never used, so "fe80::1" becomes "fe80:0:0:0:0:0:0:1", or
        /// "fe80:0000:0000:0000:0000:0000:0000:0001" in full format. Input that does not parse, or
        /// that parses as IPv4, returns an empty string.
        /// </summary>
        public static string formatIpv6(string ip, bool bFullFormat = false)
        {
            try
            {
                IPAddress ipAddr;
                bool bV6 = IPAddress.TryParse(ip, out ipAddr);
                string retIp = "";
                if (bV6 && ipAddr.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    var bytes = ipAddr.GetAddressBytes();
                    // Each group is two bytes printed as lowercase hex, so the 16 address bytes
                    // always produce exactly eight four-digit groups.
                    var fullFormat = string.Format("{0:x2}{1:x2}:" +
                                "{2:x2}{3:x2}:" +
                                "{4:x2}{5:x2}:" +
                                "{6:x2}{7:x2}:" +
                                "{8:x2}{9:x2}:" +
                                "{10:x2}{11:x2}:" +
                                "{12:x2}{13:x2}:" +
                                "{14:x2}{15:x2}",
                                        bytes[0], bytes[1], bytes[2], bytes[3], bytes[4], bytes[5],
                                        bytes[6], bytes[7], bytes[8], bytes[9], bytes[10], bytes[11],
                                        bytes[12], bytes[13], bytes[14], bytes[15]);
                    if (bFullFormat)
                    {
                        return fullFormat;
                    }

                    foreach (var seg in fullFormat.Split(":".ToCharArray()))
                    {
                        var retSeg = seg.TrimStart("0".ToCharArray());
                        // A group of all zeros trims to empty and is written as "0", so no group
                        // is ever empty and the final TrimEnd removes only the one trailing colon.
                        if (string.IsNullOrEmpty(retSeg))
                        {
                            retSeg = "0";
                        }
                        retIp += retSeg + ":";
                    }
                    retIp = retIp.TrimEnd(":".ToCharArray());
                }

                return retIp;
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at formatIpv6: " + ex.Message + ex.StackTrace);
            }
            return "";

        }

        /// <summary>
        /// Replaces the caller's inventory with a new object built from the basic server info, then
        /// attaches each component list in turn. The JToken round trip copies the basic fields into
        /// the inventory model by matching property names. If a later collector throws, the
        /// inventory keeps the fields already assigned, the remaining lists are left unset and the
        /// exception is only logged.
        /// </summary>
        public static void GetServerInventory(ref ServerInventoryModel inventory, Wbem.WbemClient client)
        {
            try
            {
                inventory = JToken.FromObject(GetBaseServerInfo(client)).ToObject<ServerInventoryModel>();
                inventory.processors = Processor.GetProcessor(client);
                inventory.firmware = Firmware.GetFirmware(client);
                inventory.memoryModules = Memory.GetMemory(client);
                inventory.fans = Fan.GetFan(client);
                inventory.powerSupplies = PowerSupply.GetPowerSupply(client);
                inventory.raidSettings = RaidSettings.GetAllRaidConfigurations(client);
                inventory.pciDevices = PciDevice.GetPCIDevice(client);

                List<PciDeviceModel> addinCards = new List<PciDeviceModel>();
                if (inventory.pciDevices != null)
                {
                    // Add-in cards are the PCI devices flagged isAddOnCard, so they are a subset
                    // of pciDevices rather than a separate query. When the device list is null the
                    // list stays empty.
                    addinCards = inventory.pciDevices.FindAll(delegate (PciDeviceModel device)
                    {
                        return device.isAddOnCard;
                    });
                }
                inventory.addinCards = addinCards;
                inventory.expansionCards = new List<PciDeviceModel>(); //not support CIM
                inventory.activationKeys = ActivationKey.GetActivationKey(client);
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetServerInventory: " + ex.Message + ex.StackTrace);
            }
        }
    }
}
