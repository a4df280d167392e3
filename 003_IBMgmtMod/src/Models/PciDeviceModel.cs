/*
 * Serializable description of a PCI device, nested in levels: a device holds firmware entries and
 * port info, port info lists physical ports, and each physical port lists logical ports. Bus,
 * device and function numbers are nullable doubles, so absent values stay null.
 */
using System;
using System.Collections.Generic;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    [Serializable]
    public class PciDeviceModel
    {
        public List<FirmwareModel> firmware;
        public bool slotSupportsHotPlug;
        public string pciRevision;
        public double? pciBusNumber;
        public double? pciDeviceNumber;
        public int? slotNumber;
        public double? pciFunctionNumber;
        public string deviceClass;
        public string manufacturer;
        public string elementName;
        public PortInfoModel portInfo;
        public string partNumber;
        public string fruSerialNumber;
        public string slotName;
        public double? speed;
        public string fodUniqueID;
        public string pciSubVendorID;
        public string pciSubID;
        public string FRU;
        public string posID;
        public string vpdID;
        /// <summary>
        /// The @ prefix lets the field use the C# keyword class as its name, so its member name is
        /// plain class.
        /// </summary>
        public string @class;
        public bool agentless;
        public string uuid;
        public string sku;
        public string serialNumber;
        public string name;
        public string productName;
        public string cardName;
        public bool isAddOnCard;
        public string subVendor;
        public string vendor;
        public string subClass;
        public string device;
        public string subDevice;
        public string type;
    }

    /// <summary>
    /// Wraps the physical port list, which stays null until it is assigned because it has no
    /// initializer.
    /// </summary>
    public class PortInfoModel
    {
        public List<PhysicalPortModel> physicalPorts;
    }

    public class PhysicalPortModel
    {
        public string portType;
        public List<LogicalPortModel> logicalPorts;
        public int? physicalPortIndex;
        public int? portNumber;
        public ulong? speed;
        public string status;
    }

    /// <summary>
    /// A logical port's addresses are held as one string, and vNIC is a plain flag that defaults to
    /// false.
    /// </summary>
    public class LogicalPortModel
    {
        public string portType;
        public int? logicalPortIndex;
        public string addresses;
        public bool vNIC;
        public int? portNumber;
    }
}
