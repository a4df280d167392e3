using System;
using System.Collections.Generic;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    /// <summary>
    /// Adds inventory lists to ServerBasicModel. The lists in the iBMC region start null, while
    /// drives and pciDevices start empty. drives holds object, so each item must be type-checked
    /// before use. expansionCards, addinCards and pciDevices all use PciDeviceModel.
    /// </summary>
    [Serializable]
    public class ServerInventoryModel : ServerBasicModel
    {
        #region [iBMC]

        /// <summary>
        /// The graphical Representation of Server Summary Information, List Each Firmware Information.
        /// </summary>
        public List<FirmwareModel> firmware;

        /// <summary>
        /// Used to Describe CPU Information.
        /// </summary>
        public List<ProcessorModel> processors;

        /// <summary>
        /// Display Detail Information For Memory Modules.
        /// </summary>
        public List<MemoryModel> memoryModules;

        /// <summary>
        /// The graphical Representation of Server Raid Card Information.
        /// </summary>
        public List<RaidSettingsModel> raidSettings;

        /// <summary>
        /// Store Expansion Cards Information..
        /// </summary>
        public List<PciDeviceModel> expansionCards;

        /// <summary>
        /// Display Information For Power Modules.
        /// </summary>
        public List<PowerSuppliesModel> powerSupplies;

        /// <summary>
        /// Display Information For Fans Modules.
        /// </summary>
        public List<FansModel> fans;

        /// <summary>
        /// Display Information For Add-In Cards.
        /// </summary>
        public List<PciDeviceModel> addinCards;

        /// <summary>
        /// Store Server License Activation Keys Information.
        /// </summary>
        public List<ActivationKeyModel> activationKeys;

        #endregion

        #region [Common] 

        /// <summary>
        /// Store Data Storage Information.
        /// </summary>
        public List<object> drives = new List<object>();

        /// <summary>
        /// Store Pcie Device Information.
        /// Use for export Asset csv.
        /// </summary>
        public List<PciDeviceModel> pciDevices = new List<PciDeviceModel>();

        #endregion
    }
}
