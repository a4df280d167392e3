/*
 * Serializable record of one memory module. slot and capacity are nullable, but speed and speedMBs
 * are plain ulong, so an unset speed reads as zero rather than null.
 */
using System;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    [Serializable]
    public class MemoryModel
    {
        public string serialNumber;
        public string displayName;
        public string model;
        public string partNumber;
        public int? slot;
        public string type;
        public ulong speed;
        public string manufacturer;
        public long? capacity;
        public ulong speedMBs;
        public string bankLabel;
        public string MemoryType;
        public string voltage;
    }
}
