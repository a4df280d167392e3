using System;
using System.Collections.Generic;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    /// <summary>
    /// One RAID card. Its drives appear in diskDrives and also inside each storage pool, so walking
    /// both lists can visit a drive twice.
    /// </summary>
    [Serializable]
    public class RaidSettingsModel
    {
        #region [iBMC]

        /// <summary>Raid Card's device name.</summary>
        /// <example><![CDATA["RAID Card 1"]]></example>
        public string name;

        /// <summary>Raid Card's device uuid.</summary>
        /// <example><![CDATA["91000300-2003-2203-e000-600c0003006c-46000024-b0eee0bd-1"]]></example>
        public string uuid;

        /// <summary>Raid Card's device model.</summary>
        /// <example><![CDATA["RAID 930-8i 8GB Flash PCIe 12Gb Adapter"]]></example>
        public string model;

        /// <summary>Raid Card's description.</summary>
        public string description;

        /// <summary>Physical disk drives that are attached on current raid card.</summary>
        public List<RaidDrivesModel> diskDrives;

        /// <summary>Storage Pools that are bonded on disk drives.</summary>
        public List<StoragePoolsModel> storagePools;

        /// <summary>
        /// None of these lists is initialized, so each one is null until something fills it.
        /// </summary>
        public List<FirmwareModel> firmware;

        #endregion
    }
}
