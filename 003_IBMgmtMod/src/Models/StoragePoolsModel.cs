using System;
using System.Collections.Generic;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    /// <summary>
    /// Used space is totalManagedSpace minus remainingSpace. For example, 1000 total minus 400
    /// remaining gives 600 used. Check both values for null first.
    /// </summary>
    [Serializable]
    public class StoragePoolsModel
    {
        #region [iBMC]

        /// <summary>Disk group name</summary>
        /// <example><![CDATA["DG21045"]]></example>
        public string name;

        /// <summary>RAID level</summary>
        public uint? raidLevel;

        /// <summary>Total disk capacity, in Byte.</summary>
        public UInt64? totalManagedSpace;

        /// <summary>Available capacity of the disk domain, in Byte</summary>
        public UInt64? remainingSpace;

        /// <summary>Physical disk drives that are included in the disk group.</summary>
        public List<RaidDrivesModel> diskDrives;

        /// <summary>Identifies the Virtual Disks associated with this DISK Domain.</summary>
        public List<StorageVolumeModel> storageVolumes;

        #endregion
    }
}
