/*
 * Builds the list of PCIe device models by querying a WBEM/CIM server through WbemClient. It
 * enumerates IBM_PCIDevice instances and visits them in ascending bus/device/function order. For
 * each device it follows CIM association chains to the card or physical package that realizes it,
 * then to its slot, port controller and network ports. The private helpers wrap Associators and
 * AssociatorNames calls and log failures instead of throwing, so a failed lookup shows up as null
 * or an empty list and the device is still reported with fewer fields. Port numbers come from
 * state carried from one device to the next, so processing order matters. After the loop, one M.2
 * RAID adapter entry and any cards named "PHY Card" are appended.
 */
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.IBMgmt.Mod.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Wbem;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.CIM
{
    /// <summary>
    /// Abstraction for ASU SDK CIM class to get pcie device information.
    /// </summary>
    public class PciDevice
    {
        /** Property name mapping */
        /// <summary>obect name</summary>
        private static readonly String PROP_PCIDEV_NAME = "ElementName";

        /// <summary>object description</summary>
        private static readonly String PROP_PCIDEV_DESC = "Description";

        /// <summary>vendor ID</summary>
        private static readonly String PROP_PCIDEV_VEN = "VendorID";

        /// <summary>device ID</summary>
        private static readonly String PROP_PCIDEV_DEV = "PCIDeviceID";

        /// <summary>sub vendor ID</summary>
        private static readonly String PROP_PCIDEV_SUBVEN = "SubsystemVendorID";

        /// <summary>sub system ID</summary>
        private static readonly String PROP_PCIDEV_SUBSYS = "SubsystemID";

        /// <summary>revision ID</summary>
        private static readonly String PROP_PCIDEV_REV = "RevisionID";

        /// <summary>class code</summary>
        private static readonly String PROP_PCIDEV_CLASS_CODE = "ClassCode";

        /// <summary>card name</summary>
        private static readonly String PROP_CARD_NAME = "Name";

        /// <summary>card tag</summary>
        private static readonly String PROP_CARD_TAG = "Tag";

        /// <summary>card tag prefix for UUID</summary>
        private static readonly String PROP_CARD_TAG_UUID = "UUID-";

        /// <summary>card manufacturer</summary>
        private static readonly String PROP_CARD_MFG = "Manufacturer";

        /// <summary>card SKU</summary>
        private static readonly String PROP_CARD_SKU = "SKU";

        /// <summary>card P/N</summary>
        private static readonly String PROP_CARD_PN = "PartNumber";

        /// <summary>card S/N</summary>
        private static readonly String PROP_CARD_SN = "SerialNumber";

        /// <summary>card agentless</summary>
        private static readonly String PROP_CARD_OPSTAT = "OperationalStatus";

        /// <summary>card location</summary>
        private static readonly String PROP_CARD_LOCATION = "Location";

        /// <summary>slot number</summary>
        private static readonly String PROP_SLOT_NUM = "Number";

        /// <summary>slot tag (physical label)</summary>
        private static readonly String PROP_SLOT_TAG = "Tag";

        /// <summary>slot hot-plug support</summary>
        private static readonly String PROP_SLOT_HOTPLG = "SupportsHotPlug";

        /// <summary>slot FOD unique ID (filename)</summary>
        private static readonly String PROP_PCIDEV_FODID = "FoDUniqueID";

        /// <summary>card operational status value for agentless discovery</summary>
        private static readonly int CARD_OP_AGENTLESS = 32768;

        /// <summary>card location value for onboard card</summary>
        private static readonly String ONBOARD_CARD = "Onboard";

        /// <summary>
        /// Get a list of PCIe devices information.
        /// </summary>
        /// <param name="client">WBEM client</param>
        /// <returns>a list of PCIe devices information</returns>
        public static List<PciDeviceModel> GetPCIDevice(WbemClient client)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("--start getting pci devices information.");
            List<PciDeviceModel> result = new List<PciDeviceModel>();
            // Holds the DeviceID of every port controller already bound to a device. When several
            // PCI functions are realized through the same card, each function then claims a
            // different controller from the card's list instead of all taking the first.
            List<string> addedPortControllers = new List<string>();
            try
            {
                // Both classes are enumerated once up front. portControllers is scanned for every
                // device later to pick a class label, separately from the association walk.
                CimInstanceList devices = client.EnumerateInstances("IBM_PCIDevice");
                CimInstanceList portControllers = client.EnumerateInstances("IBM_PortController");

                // Only proceed with information in this class
                if ((devices == null) || (devices.Count == 0))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("GetPCIDevice gets no instance from class: IBM_PCIDevice");
                    // Returning null here gives the caller null rather than an empty list, and the
                    // M.2 and PHY card lookups at the end of the method are not reached.
                    return null;
                }

                // Cursor state shared across loop iterations. curPhysicalSlot and curBDF0 remember
                // the previous port-bearing device, curPort is the last port number handed out,
                // portOffset counts built-in port groups, and lastBDF is the key of the device
                // just processed.
                int curPhysicalSlot = 0;
                int curBDF0 = 0;
                int curPort = 0;
                int portOffset = 0;
                int lastBDF = 0;

                // getNextDevice returns the device with the smallest bus/device/function key above
                // lastBDF. The loop therefore visits devices in ascending key order whatever order
                // the server enumerated them in, and ends when it returns null.
                CimInstance device = getNextDevice(devices, lastBDF);
                while (device != null)
                {
                    // slot number mapping
                    CimInstance addOnCard = getAssociatIns(client, device,
                            "CIM_Realizes", "CIM_Card", "Dependent", "Antecedent");
                    CimInstanceNamePath addOnCardPath = getAssociatName(client, device.InstanceName,
                            "CIM_Realizes", "CIM_Card", "Dependent", "Antecedent");

                    CimInstance physicalPackage = null;
                    CimInstance slot = null;

                    // Missing properties default to "0". A non-numeric value makes Convert throw,
                    // and the outer catch then stops processing all remaining devices.
                    int busNumber = Convert.ToInt32(CimUtil.getProperty(device, "BusNumber", "0"));
                    int deviceNumber = Convert.ToInt32(CimUtil.getProperty(device, "DeviceNumber", "0"));
                    int functionNumber = Convert.ToInt32(CimUtil.getProperty(device, "FunctionNumber", "0"));
                    // Packs the address into one key with bus shifted 16 bits and device shifted
                    // 8. For example, bus 0x3B, device 0x02 and function 1 give 0x3B0201. This is
                    // the same key getNextDevice compares.
                    lastBDF = (busNumber << 16) | (deviceNumber << 8) | functionNumber;

                    // Add-on cards are linked to a CIM_Slot through CIM_CardInSlot. Devices with
                    // no card are instead checked for a CIM_PhysicalPackage that realizes them,
                    // which later marks them as built-in.
                    if (addOnCard != null)
                    {
                        // find slot(physical package) from pcie card
                        slot = getAssociatIns(client, addOnCardPath.InstanceName,
                                "CIM_CardInSlot", "CIM_Slot", "Dependent", "Antecedent");
                    }
                    else
                    {
                        // find slot(physical package) directly from pcie device (built-in device)
                        physicalPackage = getAssociatIns(client, device,
                                "CIM_Realizes", "CIM_PhysicalPackage", "Dependent", "Antecedent");
                    }

                    // firmware
                    List<FirmwareModel> firmwareInfos = Firmware.GetSoftwareIdentities(client, device);

                    // These stay null unless a port controller with at least one network port is
                    // found. A non-null portCtrl is what later triggers port numbering and the
                    // physical/logical port build.
                    CimInstance portCtrl = null;
                    CimInstanceList netPorts = null;
                    CimInstanceNamePathList netPortPaths = null;
                    // Port lookups start from whichever package realizes the device: the card path
                    // when there is a card, otherwise the physical package path.
                    if (addOnCard != null || physicalPackage != null)
                    {
                        CimInstanceNamePath phyPkgInsPath = null;
                        if (addOnCard != null)
                        {
                            phyPkgInsPath = addOnCardPath;
                        }
                        else
                        {
                            // Re-queries the same CIM_Realizes link by name because the earlier
                            // call kept only the instance, and the controller query needs a path.
                            phyPkgInsPath = getAssociatName(client, device.InstanceName,
                                                "CIM_Realizes", "CIM_PhysicalPackage", "Dependent", "Antecedent");
                        }
                        // Get port related info
                        if (phyPkgInsPath != null)
                        {
                            // Here the direction is reversed: the package is the Antecedent and
                            // the port controllers it realizes are the Dependents. Instances and
                            // paths are fetched in two calls so the chosen controller's path can
                            // be found by DeviceID.
                            CimInstanceList portControllerList = getAssociatInsList(client, phyPkgInsPath.InstanceName,
                                    "CIM_Realizes", "CIM_PortController", "Antecedent", "Dependent");
                            CimInstanceNamePathList portControllerPathList = getAssociatNamesList(client, phyPkgInsPath.InstanceName,
                                   "CIM_Realizes", "CIM_PortController", "Antecedent", "Dependent");
                            if (portControllerList != null)
                            {
                                string controllerId = string.Empty;
                                // Takes the first controller whose DeviceID no earlier device has
                                // claimed, and records it. For example, a card realizing
                                // controllers A and B gives A to the first of its functions
                                // processed and B to the next.
                                foreach (var portCont in portControllerList)
                                {
                                    controllerId = CimUtil.getProperty(portCont, "DeviceID");
                                    if (!addedPortControllers.Contains(controllerId))
                                    {
                                        portCtrl = portCont;
                                        addedPortControllers.Add(controllerId);
                                        break;
                                    }
                                }

                                // Matches the chosen DeviceID against the path list to get the
                                // instance name needed for the CIM_ControlledBy query.
                                CimInstanceNamePath portNamePath = CimUtil.getInsNameFromKey(portControllerPathList, "DeviceID", controllerId);

                                // portCtrl is null when every controller in the list was already
                                // claimed; the device then gets no ports.
                                if (portCtrl != null)
                                {
                                    // Follows CIM_ControlledBy from the controller (Antecedent) to
                                    // its CIM_NetworkPort instances (Dependent). Paths are fetched
                                    // alongside so each port's connector can be queried by name
                                    // later.
                                    netPorts = getAssociatInsList(client, portNamePath.InstanceName,
                                            "CIM_ControlledBy", "CIM_NetworkPort", "Antecedent", "Dependent");
                                    netPortPaths = getAssociatNamesList(client, portNamePath.InstanceName,
                                            "CIM_ControlledBy", "CIM_NetworkPort", "Antecedent", "Dependent");
                                    // Not a adapter card network port device:
                                    //  For a network device which is not a dedicated network card, ex a onboard raid adapter which provides network device,
                                    //  it can have CIM_PortController defined, but with no CIM_NetworkPort, ignore it since no needs to show platform information on ports right now. 
                                    if (netPorts == null || netPorts.Count == 0)
                                    {
                                        // Clearing both makes the device skip port numbering
                                        // entirely. Its controller ID stays in
                                        // addedPortControllers, so no later device will take that
                                        // controller.
                                        netPorts = null;
                                        portCtrl = null;
                                    }
                                }
                            }
                        }

                    }

                    // Bus and device without the function; for example, bus 0x1A and device 0x00
                    // give 0x1A00. All functions of one device share this value, which built-in
                    // port numbering uses to keep them in one port group.
                    int adapterNumber = (busNumber << 8) | deviceNumber;

                    PciDeviceModel pci = new PciDeviceModel();
                    // The Description becomes the display name, with "Adapter" used when it is
                    // empty. For off-board add-on cards it is replaced by the card's Name below.
                    String name = CimUtil.getProperty(device, PROP_PCIDEV_DESC);

                    pci.name = string.IsNullOrEmpty(name) ? "Adapter" : name;
                    pci.firmware = firmwareInfos;
                    pci.elementName = CimUtil.getProperty(device, PROP_PCIDEV_NAME);
                    pci.fodUniqueID = CimUtil.getProperty(device, PROP_PCIDEV_FODID);
                    // IDs are read as decimal integers and stored as uppercase hex without leading
                    // zeros; for example, "4660" becomes "1234" and "10" becomes "A". The revision
                    // goes through Int16, so values above 32767 make Convert throw.
                    pci.vpdID = Convert.ToInt32(CimUtil.getProperty(device, PROP_PCIDEV_VEN, "0")).ToString("X");
                    pci.posID = Convert.ToInt32(CimUtil.getProperty(device, PROP_PCIDEV_DEV, "0")).ToString("X");
                    pci.pciSubVendorID = Convert.ToInt32(CimUtil.getProperty(device, PROP_PCIDEV_SUBVEN, "0")).ToString("X");
                    pci.pciSubID = Convert.ToInt32(CimUtil.getProperty(device, PROP_PCIDEV_SUBSYS, "0")).ToString("X");
                    pci.pciRevision = Convert.ToInt16(CimUtil.getProperty(device, PROP_PCIDEV_REV, "0")).ToString("X");

                    // The class label comes from any IBM_PortController whose parsed DeviceID
                    // matches this device's in both parts. The loop does not stop on a match, so
                    // the last matching controller decides. With no match, @class is left unset.
                    string[] deviceVendorInfo = CimUtil.parseDeviceID(CimUtil.getProperty(device, "DeviceID"));
                    if(deviceVendorInfo != null && deviceVendorInfo.Length == 2)
                    {
                        foreach (CimInstance controller in portControllers)
                        {
                            string[] controllerVendorInfo = CimUtil.parseDeviceID(CimUtil.getProperty(controller, "DeviceID"));
                            if(controllerVendorInfo != null &&
                                controllerVendorInfo.Length == 2 &&
                                controllerVendorInfo[0] == deviceVendorInfo[0] &&
                                controllerVendorInfo[1] == deviceVendorInfo[1])
                            {
                                string otherControllerType = CimUtil.getProperty(controller, "OtherControllerType");
                                // OtherControllerType text takes precedence. Otherwise the
                                // controllerType code is mapped, and codes other than 2, 3 and 4,
                                // including a missing value, are labelled as a generic peripheral.
                                if (!string.IsNullOrEmpty(otherControllerType))
                                {
                                    pci.@class = otherControllerType;
                                } else
                                {
                                    switch (CimUtil.getProperty(controller, "controllerType"))
                                    {
                                        case ("2"):
                                            pci.@class = "Ethernet";
                                            break;
                                        case ("3"):
                                            pci.@class = "Infini Band";
                                            break;
                                        case ("4"):
                                            pci.@class = "Fiber Channel";
                                            break;
                                        default:
                                            pci.@class = "Generic system peripheral";
                                            break;
                                    }
                                }
                            }
                        }
                    }

                    pci.pciBusNumber = busNumber;
                    pci.pciDeviceNumber = deviceNumber;
                    pci.pciFunctionNumber = functionNumber;

                    // -1 marks "no slot number". It stays -1 for built-in devices, onboard cards,
                    // cards without a slot, and slot numbers that fail to convert.
                    int slotnum = -1;
                    if (addOnCard != null)
                    {
                        // Agentless support is read from the card when one exists, otherwise from
                        // the physical package. Devices with neither keep the model's default.
                        pci.agentless = getAgentlessSupport(addOnCard);
                        //1. Check if card is onboard card first
                        bool isOnboardCard = false;
                        // If reading Location fails, the error is logged and the card is treated
                        // as not onboard.
                        try
                        {
                            isOnboardCard = ONBOARD_CARD.Equals(CimUtil.getProperty(addOnCard, PROP_CARD_LOCATION), StringComparison.CurrentCultureIgnoreCase);
                        }
                        catch (Exception e)
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetPCIDevice: " + e.StackTrace);
                        }

                        //Not onboard card
                        if (!isOnboardCard)
                        {
                            // Only off-board cards get card-level identity (name, UUID,
                            // manufacturer, SKU, part and serial number) and slot data. Onboard
                            // cards keep the device's Description as their name.
                            pci.isAddOnCard = true;
                            pci.name = CimUtil.getProperty(addOnCard, PROP_CARD_NAME);
                            try
                            {
                                // If reading the UUID property throws, the UUID is taken from a
                                // Tag of the form "UUID-<value>"; for example, "UUID-AB12" yields
                                // "AB12". A tag without that prefix leaves uuid unset.
                                pci.uuid = CimUtil.getProperty(addOnCard, "UUID");
                            }
                            catch (Exception e)
                            {
                                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetPCIDevice: " + e.StackTrace);

                                //Compatible with old setups
                                string tag = CimUtil.getProperty(addOnCard, PROP_CARD_TAG);
                                if (tag.StartsWith(PROP_CARD_TAG_UUID))
                                {
                                    pci.uuid = tag.Substring(PROP_CARD_TAG_UUID.Length);
                                }
                            }
                            pci.manufacturer = CimUtil.getProperty(addOnCard, PROP_CARD_MFG);
                            pci.sku = CimUtil.getProperty(addOnCard, PROP_CARD_SKU);
                            pci.partNumber = CimUtil.getProperty(addOnCard, PROP_CARD_PN);
                            pci.fruSerialNumber = CimUtil.getProperty(addOnCard, PROP_CARD_SN);

                            if (slot != null)
                            {
                                try
                                {
                                    // Slot Number defaults to "0" when absent and is narrowed to
                                    // Int16. A conversion failure resets slotnum to -1, so port
                                    // numbering sees no slot.
                                    slotnum = Convert.ToInt16(CimUtil.getProperty(slot, PROP_SLOT_NUM, "0"));
                                }
                                catch (Exception e)
                                {
                                    slotnum = -1;
                                    LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetPCIDevice: " + e.StackTrace);
                                }
                                pci.slotNumber = slotnum;
                                // The slot's Tag is used as the slot's display name.
                                pci.slotName = CimUtil.getProperty(slot, PROP_SLOT_TAG);
                                // Convert.ToBoolean accepts "true" or "false" in any case. Any
                                // other text throws, and the outer catch then ends the device
                                // loop.
                                pci.slotSupportsHotPlug = Convert.ToBoolean(CimUtil.getProperty(slot, PROP_SLOT_HOTPLG, "false"));
                            }
                        }
                    }
                    //Add a check for builtin device
                    else if (physicalPackage != null)
                    {
                        // Built-in devices found through a CIM_PhysicalPackage only get the
                        // agentless flag; they have no slot or card identity.
                        pci.agentless = getAgentlessSupport(physicalPackage);
                    }

                    // Port numbers come from the cursor state, so this block depends on devices
                    // arriving in ascending key order from getNextDevice.
                    if (portCtrl != null)
                    {
                        if (addOnCard != null)
                        {
                            // Card ports are numbered in blocks of 8 per slot. A device in slot 3
                            // that follows a different slot starts at (3-1)*8+1 = 17, and the next
                            // port-bearing device in the same slot gets 18.
                            if (curPhysicalSlot == slotnum)
                            {
                                curPort++;
                            }
                            else
                            {
                                curPort = (slotnum - 1) * 8 + 1;
                            }
                        }
                        else
                        {
                            // Built-in ports are numbered in blocks of 16 in discovery order: the
                            // first group starts at 1, the second at 17, the third at 33. Another
                            // function with the same bus/device value continues the current block
                            // with curPort+1.
                            if (curBDF0 == adapterNumber)
                            {
                                //This is to distinguish BCM57800 with ConnectX-3 Pro
                                curPort++;
                            }
                            else
                            {
                                curPort = portOffset++ * 16 + 1;
                            }
                        }
                        // Saved after every port-bearing device so the next one can tell whether
                        // it shares the slot or the bus/device pair.
                        curBDF0 = adapterNumber;
                        curPhysicalSlot = slotnum;

                        // Physical ports are keyed by the connector's PortIndex, so several
                        // network ports that resolve to the same index become logical ports under
                        // one physical port. Every physical port built for this device gets the
                        // same portNumber, curPort.
                        Dictionary<int, PhysicalPortModel> physicalPorts = new Dictionary<int, PhysicalPortModel>();
                        int phyPortIndex = 0;
                        // phyPortIndex is declared outside the loop. When a network port has no
                        // path or no connector, it reuses the previous port's index (0 for the
                        // first) and is grouped with it.
                        int? netPortNumber = 0;
                        foreach (CimInstance netPort in netPorts)
                        {
                            CimInstance physicalConnector = null;
                            // The class name is lowercased once so the suffix checks below match
                            // regardless of case.
                            String netPortClass = netPort.ClassName.ToString().ToLower();
                            string devId = CimUtil.getProperty(netPort, "DeviceID");
                            var netPortPath = CimUtil.getInsNameFromKey(netPortPaths, "DeviceID", devId);

                            try
                            {
                                // A missing path is turned into an exception so the same catch
                                // logs it as a failed connector lookup.
                                if (netPortPath == null)
                                    throw new Exception(string.Format("Failed to get portNamePath."));
                                physicalConnector = getAssociatIns(client, netPortPath.InstanceName, "CIM_Realizes", "CIM_PhysicalConnector", "Dependent", "Antecedent");
                                if (physicalConnector != null)
                                {
                                    phyPortIndex = Convert.ToInt32(CimUtil.getProperty(physicalConnector, "PortIndex", "0"));
                                }
                            }
                            catch(Exception e)
                            {
                                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetPCIDevice: " + e.StackTrace);
                            }
                            PhysicalPortModel port = new PhysicalPortModel();
                            // Only the first network port seen for an index creates the physical
                            // port, so its speed, status and port type are the ones kept.
                            if (physicalPorts.Count == 0 || !physicalPorts.ContainsKey(phyPortIndex))
                            {
                                port.portNumber = curPort;
                                port.physicalPortIndex = phyPortIndex;
                                if (netPortClass.EndsWith("_ethernetport"))
                                {
                                    try
                                    {
                                        // Speed and status are read only for Ethernet port
                                        // classes. A failure leaves them unset without dropping
                                        // the port.
                                        port.speed = Convert.ToUInt64(CimUtil.getProperty(netPort, "Speed", "0"));
                                        port.status = CimUtil.getProperty(netPort, "Status");
                                    }
                                    catch(Exception e)
                                    {
                                        LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetPCIDevice: " + e.StackTrace);
                                    }
                                }
                                // The port type is the controller's ControllerType value,
                                // translated through the CIM_PortController class definition by
                                // getPortType. It is null if that lookup fails.
                                port.portType = getPortType(client, portCtrl, "ControllerType", new CimName("CIM_PortController"));
                                port.logicalPorts = new List<LogicalPortModel>();
                                physicalPorts.Add(phyPortIndex, port);
                            }

                            // do not account for partitions (yet)
                            LogicalPortModel logicalPort = new LogicalPortModel();
                            // PortNumber, defaulting to 0, is used as both the logical port number
                            // and its index.
                            netPortNumber = Convert.ToInt32(CimUtil.getProperty(netPort, "PortNumber", "0"));
                            logicalPort.portNumber = netPortNumber;
                            logicalPort.logicalPortIndex = netPortNumber;

                            //callout-4627 the network device card should display the MAC addr instead of WWN/WWPN/GUID/ID
                            logicalPort.addresses = CimUtil.getValueArray(netPort, "NetworkAddresses") == null ? "" : CimUtil.getValueArray(netPort, "NetworkAddresses")[0];

                            // callout-4115: Enable vNIC flag on all fExpress enabled network device
                            Dictionary<string, string> _propertyMap = CimUtil.getStringArrayPairProperty(netPort, "IdentifyingDescriptions", "OtherIdentifyingInfo");
                            // vNIC is set only when pairing IdentifyingDescriptions with
                            // OtherIdentifyingInfo yields a "vNIC" entry equal to "1".
                            if (_propertyMap.ContainsKey("vNIC") && !string.IsNullOrEmpty(_propertyMap["vNIC"])
                                && _propertyMap["vNIC"].Equals("1"))
                            {
                                logicalPort.vNIC = true;
                            }

                            // Known port class suffixes map directly. Any other class falls back
                            // to translating LinkTechnology through the CIM_NetworkPort class
                            // definition.
                            if (netPortClass.EndsWith("_fcport"))
                            {
                                logicalPort.portType = "FC";
                            }
                            else if (netPortClass.EndsWith("_ibport"))
                            {
                                logicalPort.portType = "IB";
                            }
                            else if (netPortClass.EndsWith("_ethernetport"))
                            {
                                logicalPort.portType = "ETHERNET";
                            }
                            else
                            {
                                logicalPort.portType = getPortType(client, netPort, "LinkTechnology", new CimName("CIM_NetworkPort"));
                            }
                            if (physicalPorts.ContainsKey(phyPortIndex))
                            {
                                physicalPorts[phyPortIndex].logicalPorts.Add(logicalPort);
                            }
                        }
                        PortInfoModel portInfo = new PortInfoModel();
                        // Flattens the dictionary into the list the model exposes.
                        portInfo.physicalPorts = physicalPorts.Values.ToList();
                        pci.portInfo = portInfo;
                    }
                    // Devices without ports get an empty PortInfoModel, so portInfo is non-null
                    // for every device added in this loop.
                    if (pci.portInfo == null)
                    {
                        pci.portInfo = new PortInfoModel();
                    }
                    // FRU mirrors the card SKU, so it is filled only for off-board add-on cards.
                    // productName takes the final name, after any card-name override.
                    pci.FRU = pci.sku;
                    pci.productName = pci.name;
                    // Update to pci obj
                    result.Add(pci);
                    // Advances the cursor using this device's key; the loop ends when no larger
                    // key remains.
                    device = getNextDevice(devices, lastBDF);
                } // Loop for each PCIe device
            }
            catch (Exception e)
            {
                // Any exception ends the whole device loop. Devices already added stay in the
                // result, and the M.2 and PHY entries are still appended.
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetPCIDevice: " + e.StackTrace);
            }
            // The M.2 adapter and PHY cards are fetched independently of IBM_PCIDevice and
            // appended after the PCI devices. A null M.2 result adds nothing.
            PciDeviceModel m2Card = getSingleM2Card(client);
            if (m2Card != null)
            {
                result.Add(m2Card);
            }
            List<PciDeviceModel> phyCards = getPHYCardInfo(client);
            LoggerWacPlugin.GetSingleton().Logger.Info("end getting pci devices information.");
            // Concat keeps PCI devices first, then the optional M.2 entry, then the PHY cards.
            return result.Concat(phyCards).ToList();
        }

        /// <summary>
        /// Get next device to process
        /// </summary>
        /// <returns>next instance of CIM_PCIDevice to process, null if end of devices</returns>
        private static CimInstance getNextDevice(CimInstanceList devices, int lastBDF)
        {
            // The starting bound lies above any key whose three parts each fit in 8 bits. Only
            // keys strictly between lastBDF and the current best qualify.
            const int UINT24_MAX = 0x00FFFFFF;
            int nextBDF0 = UINT24_MAX;
            CimInstance theDevice = null;
            try
            {
                // Each call scans the full list and picks the smallest key greater than lastBDF,
                // one step of a selection sort, so the caller's loop does one scan per device.
                // With keys 0x010000, 0x3B0000 and 0x3B0001 and lastBDF 0x010000, this returns the
                // 0x3B0000 device. For equal keys, only the first in enumeration order can be
                // picked, since later ones fail the strict comparison.
                foreach (CimInstance device in devices)
                {
                    int bdf0 = (Convert.ToInt32(CimUtil.getProperty(device, "BusNumber", "0")) << 16) |
                            (Convert.ToInt32(CimUtil.getProperty(device, "DeviceNumber", "0")) << 8) |
                            (Convert.ToInt32(CimUtil.getProperty(device, "FunctionNumber", "0")));
                    if (bdf0 > lastBDF && bdf0 < nextBDF0)
                    {
                        nextBDF0 = bdf0;
                        theDevice = device;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception stops the scan and returns the best candidate found so far. If
                // there is none, null ends the caller's loop.
                LoggerWacPlugin.GetSingleton().Logger.Info("Get next Devcie failed. " + e.Message);
            }
            return theDevice;
        }

        /// <summary>
        /// Get first associated instance
        /// </summary>
        /// <param name="client">WBEM client connection to the BMC</param>
        /// <param name="instance">instance name</param>
        /// <param name="AssocClass">CIM class of desired association</param>
        /// <param name="ResultClass">result class of object</param>
        /// <param name="Role">role in parent object</param>
        /// <param name="ResultRole">role in child object</param>
        /// <returns>associated instance</returns>
        private static CimInstance getAssociatIns(WbemClient client, CimInstance instance,
                string AssocClass, string ResultClass, string Role, string ResultRole)
        {
            CimInstance result = null;
            try
            {
                // getAssociatInsList returns an empty list rather than null on failure, so this
                // yields the first associator in server order, or null when there are none.
                CimInstanceList outList = getAssociatInsList(client, instance, AssocClass, ResultClass, Role, ResultRole);
                if (outList != null && outList.Count > 0)
                {
                    result = outList[0];
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Get Associat Ins failed. " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Get first associated instance
        /// </summary>
        /// <param name="client">WBEM client connection to the BMC</param>
        /// <param name="instanceName">instance name</param>
        /// <param name="AssocClass">CIM class of desired association</param>
        /// <param name="ResultClass">result class of object</param>
        /// <param name="Role">role in parent object</param>
        /// <param name="ResultRole">role in child object</param>
        /// <returns>associated instance</returns>
        private static CimInstance getAssociatIns(WbemClient client, CimInstanceName instanceName,
                string AssocClass, string ResultClass, string Role, string ResultRole)
        {
            CimInstance result = null;
            try
            {
                // Same as the instance overload, but starts from an instance name, for callers
                // that only hold a path from an AssociatorNames query.
                CimInstanceList outList = getAssociatInsList(client, instanceName, AssocClass, ResultClass, Role, ResultRole);
                if (outList != null && outList.Count > 0)
                {
                    result = outList[0];
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Get Associat Ins2 failed. " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Get associated instance list
        /// </summary>
        /// <param name="client">WBEM client connection to the BMC</param>
        /// <param name="instance">instance name</param>
        /// <param name="AssocClass">CIM class of desired association</param>
        /// <param name="ResultClass">result class of object</param>
        /// <param name="Role">role in parent object</param>
        /// <param name="ResultRole">role in child object</param>
        /// <returns>associated instance list</returns>
        private static CimInstanceList getAssociatInsList(WbemClient client, CimInstance instance,
                string AssocClass, string ResultClass, string Role, string ResultRole)
        {
            // Starts from an empty list so callers get an empty list, not null, when the query
            // returns nothing or fails. An exception midway leaves whatever instances were added
            // before it.
            CimInstanceList result = new CimInstanceList();
            try
            {
                // Role names the side the source object plays in the association, and ResultRole
                // the side of the returned objects. For example, Dependent/Antecedent on
                // CIM_Realizes goes from a device to what realizes it.
                AssociatorsWithInstanceNameOpSettings containmentSettings = new AssociatorsWithInstanceNameOpSettings(instance.InstanceName);
                containmentSettings.AssocClass = new CimName(AssocClass);
                containmentSettings.ResultClass = new CimName(ResultClass);
                containmentSettings.Role = Role;
                containmentSettings.ResultRole = ResultRole;
                containmentSettings.IncludeClassOrigin = true;

                CimInstancePathList outList = client.Associators(containmentSettings);
                if ((outList != null) && (outList.Count > 0))
                {
                    for (int i = 0; i < outList.Count; i++)
                    {
                        // Each associator comes back as a path-plus-instance pair; only the
                        // instance is kept.
                        result.Add(outList[i].Instance);
                    }
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Get Associat Ins list failed. " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Get associated instance list
        /// </summary>
        /// <param name="client">WBEM client connection to the BMC</param>
        /// <param name="instanceName">instance name</param>
        /// <param name="AssocClass">CIM class of desired association</param>
        /// <param name="ResultClass">result class of object</param>
        /// <param name="Role">role in parent object</param>
        /// <param name="ResultRole">role in child object</param>
        /// <returns>associated instance list</returns>
        private static CimInstanceList getAssociatInsList(WbemClient client, CimInstanceName instanceName,
                string AssocClass, string ResultClass, string Role, string ResultRole)
        {
            CimInstanceList result = new CimInstanceList();
            try
            {
                // Same query as the instance overload, built directly from the given instance
                // name.
                AssociatorsWithInstanceNameOpSettings containmentSettings = new AssociatorsWithInstanceNameOpSettings(instanceName);
                containmentSettings.AssocClass = new CimName(AssocClass);
                containmentSettings.ResultClass = new CimName(ResultClass);
                containmentSettings.Role = Role;
                containmentSettings.ResultRole = ResultRole;
                containmentSettings.IncludeClassOrigin = true;

                CimInstancePathList outList = client.Associators(containmentSettings);
                if ((outList != null) && (outList.Count > 0))
                {
                    for (int i = 0; i < outList.Count; i++)
                    {
                        result.Add(outList[i].Instance);
                    }
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Get Associat Ins list2 failed. " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Get associated instance Namelist
        /// </summary>
        /// <param name="client">WBEM client connection to the BMC</param>
        /// <param name="instanceName">instance name</param>
        /// <param name="AssocClass">CIM class of desired association</param>
        /// <param name="ResultClass">result class of object</param>
        /// <param name="Role">role in parent object</param>
        /// <param name="ResultRole">role in child object</param>
        /// <returns>associated instance Namelist</returns>
        private static CimInstanceNamePathList getAssociatNamesList(WbemClient client, CimInstanceName instanceName,
                string AssocClass, string ResultClass, string Role, string ResultRole)
        {
            try
            {
                // Unlike the instance-list helpers, this returns the client's result as is on
                // success and null on failure. Class origin is not requested because only names
                // come back.
                AssociatorNamesWithInstanceNameOpSettings containmentSettings = new AssociatorNamesWithInstanceNameOpSettings(instanceName);
                containmentSettings.AssocClass = new CimName(AssocClass);
                containmentSettings.ResultClass = new CimName(ResultClass);
                containmentSettings.Role = Role;
                containmentSettings.ResultRole = ResultRole;
                return client.AssociatorNames(containmentSettings);
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Get Associat name list failed. " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Get first associated instance name
        /// </summary>
        /// <param name="client">WBEM client connection to the BMC</param>
        /// <param name="instanceName">instance name</param>
        /// <param name="AssocClass">CIM class of desired association</param>
        /// <param name="ResultClass">result class of object</param>
        /// <param name="Role">role in parent object</param>
        /// <param name="ResultRole">role in child object</param>
        /// <returns>associated instance name</returns>
        private static CimInstanceNamePath getAssociatName(WbemClient client, CimInstanceName instanceName,
                string AssocClass, string ResultClass, string Role, string ResultRole)
        {
            // Returns the first name in the list, or null when the lookup failed or found nothing.
            CimInstanceNamePathList outNameList = getAssociatNamesList(client, instanceName, AssocClass, ResultClass, Role, ResultRole);
            if (outNameList != null && outNameList.Count > 0)
            {
                return outNameList[0];
            }
            return null;
        }

        /// <summary>
        /// Check if a package supports agentless discovery
        /// </summary>
        /// <param name="pkg">package (CIM_Card or CIM_PhysicalPackage)</param>
        /// <returns>true if targeted package supports agentless discovery</returns>
        private static bool getAgentlessSupport(CimInstance pkg)
        {
            try
            {
                // Returns true as soon as any OperationalStatus entry equals CARD_OP_AGENTLESS. A
                // missing array, a non-numeric entry or any other exception yields false.
                foreach (String val in CimUtil.getValueArray(pkg, PROP_CARD_OPSTAT))
                {
                    if (Convert.ToInt32(val) == CARD_OP_AGENTLESS)
                    {
                        return true;
                    }
                }
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Get port type from enum defined in CIM description
        /// </summary>
        /// <param name="client">WBEM client connection to the BMC</param>
        /// <param name="instance">instance of port</param>
        /// <param name="property">property of the port type</param>
        /// <param name="name">className of the instance</param>
        /// <returns>port type in string</returns>
        private static String getPortType(WbemClient client, CimInstance instance, String property, CimName name = null)
        {
            try
            {
                // With no class name given, the instance's own class is used; every caller here
                // passes a base class explicitly.
                if (name == null)
                {
                    name = instance.ClassName;
                }

                // Fetches the class with qualifiers and inherited properties, restricted to the
                // one property. getValueFromMapValue then uses that definition to turn the
                // instance's raw value into text. Any failure returns null.
                var getClassOpSettings = new GetClassOpSettings(name);
                getClassOpSettings.IncludeClassOrigin = true;
                getClassOpSettings.IncludeQualifiers = true;
                getClassOpSettings.LocalOnly = false;
                getClassOpSettings.PropertyList = new String[] { property };

                CimClass cls = client.GetClass(getClassOpSettings);
                String value = CimUtil.getProperty(instance, property);
                return CimUtil.getValueFromMapValue(property, value, cls);
            }
            catch
            {

            }
            return null;
        }

        /// <summary>
        /// Builds a model for the first IBM_SDRaidAdapter instance only, marked as an add-on card
        /// with no slot number. Firmware is read from the IBM_SDRaidPortController whose UUID
        /// equals the adapter's, and stays unset if none matches. Returns null when no adapter
        /// exists. If an exception occurs after the model was created, the partly filled model is
        /// returned.
        /// </summary>
        public static PciDeviceModel getSingleM2Card(WbemClient client)
        {
            PciDeviceModel pci = null;
            try
            {
                CimInstanceList arCardInsList = client.EnumerateInstances("IBM_SDRaidAdapter");
                if (arCardInsList == null || arCardInsList.Count == 0)
                {
                    return null;
                }

                CimInstanceList arPciDevInsList = client.EnumerateInstances("IBM_SDRaidPortController");
                foreach (CimInstance arObj in arCardInsList)
                {
                    pci = new PciDeviceModel();
                    pci.isAddOnCard = true;
                    pci.name = CimUtil.getProperty(arObj, "Name");
                    pci.productName = pci.name;
                    pci.serialNumber = CimUtil.getProperty(arObj, "SerialNumber");
                    pci.partNumber = CimUtil.getProperty(arObj, "PartNumber");
                    pci.manufacturer = CimUtil.getProperty(arObj, "Manufacturer");
                    pci.elementName = CimUtil.getProperty(arObj, "ElementName");
                    pci.FRU = CimUtil.getProperty(arObj, "SKU");
                    pci.uuid = CimUtil.getProperty(arObj, "UUID");
                    pci.slotNumber = null;
                    foreach (CimInstance device in arPciDevInsList)
                    {
                        if (pci.uuid == CimUtil.getProperty(device, "UUID"))
                        {
                            pci.firmware = Firmware.GetSoftwareIdentities(client, device);
                            break;
                        }
                    }
                    break; // only one M.2 card
                }
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Exception at getSingleM2Card: {0}", ex.StackTrace));
            }
            return pci;
        }

        /// <summary>
        /// Collects every CIM_Card whose Name is exactly "PHY Card" (case-sensitive) into an add-on
        /// card model with no slot, no PCI addresses and an empty firmware list. ElementName goes
        /// to device, while elementName repeats the name. An exception stops the scan and returns
        /// the cards gathered so far; the result is never null.
        /// </summary>
        public static List<PciDeviceModel> getPHYCardInfo(WbemClient client)
        {
            List<PciDeviceModel> pcilist = new List<PciDeviceModel>();
            try
            {
                CimInstanceList cardInsList = client.EnumerateInstances("CIM_Card");
                foreach (CimInstance card in cardInsList)
                {
                    string name = CimUtil.getProperty(card, "Name");
                    if (!string.IsNullOrEmpty(name) && name.Equals("PHY Card"))
                    {
                        PciDeviceModel pci = new PciDeviceModel();
                        pci.manufacturer = CimUtil.getProperty(card, PROP_CARD_MFG);
                        pci.FRU = CimUtil.getProperty(card, PROP_CARD_SKU);
                        pci.serialNumber = CimUtil.getProperty(card, PROP_CARD_SN);
                        pci.partNumber = CimUtil.getProperty(card, PROP_CARD_PN);
                        pci.name = name;
                        pci.productName = name;
                        pci.slotNumber = null;
                        pci.device = CimUtil.getProperty(card, PROP_PCIDEV_NAME);
                        pci.elementName = name;
                        pci.isAddOnCard = true;
                        pci.firmware = new List<FirmwareModel>();
                        pcilist.Add(pci);
                    }
                }
            }
            catch(Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("Exception at getPHYCardInfo: {0}", ex.StackTrace));
            }

            return pcilist;
        }
    }
}
