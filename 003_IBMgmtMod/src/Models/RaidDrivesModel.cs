using System;
using System.Xml.Serialization;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    /// <summary>
    /// One physical drive. The same type is listed under a RAID card and again under each storage
    /// pool, so one drive can show up in both lists.
    /// </summary>
    [Serializable]
    public class RaidDrivesModel
    {
        #region [iBMC]

        /// <summary>Drive's name.</summary>
        /// <example><![CDATA["Drive /c0/e252/s2 [WD WD10JFCX-68N6GN0]"]]></example>
        public string name;

        /// <summary>Drive's description.</summary>
        /// <example><![CDATA["Physical disk"]]></example>
        public string description;

        /// <summary>Hard disk drive uuid.</summary>
        /// <example
        ///     ><![CDATA["91002103-b003-ee03-e000-000000000000-46000024-b0eee0bd-1"]]></example
        /// >
        public string uuid;

        /// <summary>Hard disk drive serial number.</summary>
        /// <example><![CDATA["WD-WX91AB150R3K"]]></example>
        public string serialNumber;

        /// <summary>The physical chassis slot hosting this very disk drive.</summary>
        /// <example><![CDATA[2]]></example>
        public uint? bay;

        /// <summary>
        ///     Disk Interface type.<para />The valid Values supported are: "unknown", "ssa", "spi", "fibre", "sbp2", "sata", "hdc",
        ///     "scsi", "nvme", "scm", "sas-multib't".
        /// </summary>
        /// <example><![CDATA["SATA"]]></example>
        public string interfaceType;

        /// <summary> Disk drive's capacity, measured in Byte. </summary>
        /// <example><![CDATA[1000215216128]]></example>
        public UInt64 capacity;

        /// <summary>
        ///     Disk drive's state.<para />
        ///     There are many states, such as:
        ///     "Online, Cached, Offline, Failed, Rebuild, HotSpare, Unconfigured Good, Unconfigured Bad, Missing, JBOD, Copyback,
        ///     Critical, Degraded, Partial Degraded, Failed"
        /// </summary>
        /// <example><![CDATA["Unconfigured Good"]]></example>
        public string diskState;

        /// <summary>Hard disk drive Part number.</summary>
        /// <example><![CDATA["18JT034"]]></example>
        public string partNumber;

        /// <summary>Number of logical blocks in a device, Used to indicate the size of the STORAGE VOLUME.</summary>
        /// <example><![CDATA[1953506646]]></example>
        public UInt64? numberOfBlocks;

        /// <summary>Represents the representation of a logical block on the device.</summary>
        /// <example><![CDATA[512]]></example>
        public UInt64? blockSize;

        /// <summary>
        ///     Disk drive's media type.The Hard Disk Drive Media Types are: "HDD", "SSD", "SMR", "SMR-APPEND" or "WRM".<para />E.g
        ///     StoragePool."SMR-APPEND" is used for SMR disks in their append mode.
        /// </summary>
        /// <example><![CDATA["HDD"]]></example>
        public string mediaType;

        /// <summary>Hard disk drive Manufacturer.</summary>
        /// <example><![CDATA["WD"]]></example>
        public string manufacturer;

        /// <summary>
        ///     A string indicating the health of the physical disk drive.<para />The valid Values supported are: “Unknown”,
        ///     “OK”,” Minor Failure”,” Major Failure” or “Critical Failure”.
        /// </summary>
        public string healthState;

        /// <summary> A value between 0 % and 100 % indicating the remaining life expectancy </summary>
        public int? remainingLife;

        /// <summary>Hard disk drive FRU Number.</summary>
        /// <example><![CDATA["WD-WX91AB150R3K"]]></example>
        public string FRU;

        /// <summary>
        /// These are private, so XmlSerializer skips them because it handles only public members.
        /// </summary>
        private bool? foreign;
        private bool? primary;

        /// <summary> Disk drive's power state. </summary>
        /// <example><![CDATA["PoweredOn"]]></example>
        public string powerState;

        /// <summary>
        /// A drive holds a single firmware entry, while a RAID card holds a list.
        /// </summary>
        public FirmwareModel firmware;

        #endregion
    }
}
