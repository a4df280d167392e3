/*
 * Serializable flat record of one server alert. It carries display texts, the raise date, system
 * and FRU identifiers, and numeric severity, service and class codes.
 */
using System;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    [Serializable]
    public class ServerAlertModel
    {
        public string uuid;
        public string severityText;

        public string serviceabilityText;

        /// <summary>
        /// Nullable, so an alert without a raise date keeps null.
        /// </summary>
        public DateTime? raisedDate;

        public string systemName;
        public string msg;
        public string systemTypeText;

        public string[] groupName;

        public string chassisText;

        /// <summary>
        /// Starts at 0 rather than null, so a new alert has a flag value even when none is
        /// assigned.
        /// </summary>
        public int? eventFlag = 0;

        public string bayText;
        public string sourceID;
        public string systemSerialNumberText;
        public string systemTypeModelText;
        public string systemFruNumberText;
        public string fruSerialNumberText;
        public string eventSourceText;
        public string typeText;
        public string eventID;
        public int severity;

        public uint service;
        public int eventClass;
        public string componentIdentifierText;
        public string msgID;
        public string commonEventID;

        public string alertID;
    }
}
