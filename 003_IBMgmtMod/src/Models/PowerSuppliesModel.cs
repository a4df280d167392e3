/*
 * Serializable description of one power supply: identity, health, model details and a power
 * allocation, plus two values taken from OEM data.
 */
using System;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    [Serializable]
    public class PowerSuppliesModel
    {
        #region [iBMC]

        public string name;
        public TotalPowerModel powerAllocation;
        public string partNumber;
        public string serialNumber;
        public string manufacturer;
        public string healthState;
        public string model;
        public string description;
        public string manufacturerId; // OEM ManufacturerId
        /// <summary>
        /// Nullable, so a missing date stays null instead of DateTime.MinValue.
        /// </summary>
        public DateTime? manufactureDate; // OEM ManufactureDate

        #endregion
    }
}
