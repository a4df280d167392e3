/*
 * Serializable firmware entry. Every string field defaults to an empty string and relatedItem
 * starts as an empty list, so only date is null until fields are assigned.
 */
using System;
using System.Collections.Generic;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    [Serializable]
    public class FirmwareModel
    {
        public string softwareID = "";
        public string role = "";
        public string build = "";
        public DateTime? date;
        public string name = "";
        public string type = "";
        public string version = "";
        public string status = "";
        public string instanceID = "";
        public string classification = "";
        public List<string> relatedItem = new List<string>();
    }
}
