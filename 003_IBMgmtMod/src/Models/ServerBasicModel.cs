/*
 * Serializable server summary models. ServerBasicModel holds identity, addresses, slot and bay
 * counts, health, location and BMC network interfaces, and ServerLocationModel and BMCNic hold its
 * nested values. Several fields start with placeholder text or sentinel numbers, so a new instance
 * has values before any source fills it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    [Serializable]
    public class ServerBasicModel
    {
        #region [Common]

        public string id;
        public string type;

        /// <summary>
        /// Chassis type of the host system. See DMTF DSP0134.
        /// </summary>
        public string chassisType;

        /// <summary>
        /// Discover aggregate id(is generated from conviving UUID + Host Name)
        /// </summary>
        public string uuid;

        /// <summary>
        /// Role of resource.
        /// </summary>
        public string roleGroups;

        public string arch;
        public string description;
        /// <summary>
        /// Empty string rather than null, so string handling of a new instance needs no null check
        /// here.
        /// </summary>
        public string hostname = "";
        public string machineType;
        public string productName;

        public string macAddress;
        public string hostMacAddresses;
        public string[] ipv4Addresses;
        public string[] ipv6Addresses;

        public string serialuint;

        public string name;

        public uint? driveBays;

        public uint? memorySlots;

        public string subType;

        public uint? bladeState;

        public string userDefinedName;

        public uint[] slots;

        public uint[] subSlots;

        public string model;

        public bool? partitionEnabled;

        public bool? primary;

        public uint? processorSlots;
        public string manufacturer;

        public string FRU;

        public string contact;

        /// <summary>
        /// Starts as "Unknown", so health text is present before any data is assigned.
        /// </summary>
        public string overallHealthState = "Unknown";

        /// <summary>
        /// Starts at -1; being nullable, it can also be set to null.
        /// </summary>
        public int? complexID = -1;

        public uint? height;

        public bool? isRemotePresenceEnabled;

        public string serialNumber;

        /// <summary>
        /// Created with the instance, so its members can be assigned directly on a new server
        /// model.
        /// </summary>
        public ServerLocationModel location = new ServerLocationModel();

        public string accessState = "Online";

        public string ipAddress;

        public string mgmtProcIPaddress = "";

        public string formType;
        public string partNumber;
        public string powerState;
        public string fruSerialuint = "";
        public string userDescription = "";

        public string dataSource = "CIM";

        /// <summary>
        /// Non-nullable and starts at -1 until a value is assigned.
        /// </summary>
        public int partitionID = -1;

        public string releaseName = "";

        public bool isNeedSync;

        public string cachedTimeUTC;

        public IEnumerable<BMCNic> bmcNics;


        #endregion
    }

    [Serializable]
    public class ServerLocationModel
    {
        public string rack;

        /// <summary>
        /// Non-nullable, so an unset value reads as 0.
        /// </summary>
        public int lowestRackUnit;

        public string contact;

        public string location;

        public string room;
    }

    [Serializable]
    public class BMCNic
    {
        public string id;

        /// <summary>
        /// Each NIC keeps its own address lists, separate from the server-level ipv4Addresses and
        /// ipv6Addresses arrays.
        /// </summary>
        public IEnumerable<string> ipv4Addresses;

        public IEnumerable<string> ipv6Addresses;

        public string macAddress;
    }
}
