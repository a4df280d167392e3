/*
 * Serializable shapes for a set of server event log entries. ServerEventLogModel pairs a total
 * count with a list of ServerEventLogObjectModel records. Each record is a flat set of event
 * texts, identifiers, dates and numeric codes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    [Serializable]
    public class ServerEventLogModel
    {
        /// <summary>
        /// Stored separately from objects, so nothing here keeps it equal to objects.Count.
        /// </summary>
        public int total;
        public List<ServerEventLogObjectModel> objects;
    }

    [Serializable]
    public class ServerEventLogObjectModel
    {
        public string bayText;
        public string chassisText;
        public string commonEventID;
        public string componentID;
        public string componentIdentifierText;
        /// <summary>
        /// Nullable, like timeStamp, so a missing date stays null.
        /// </summary>
        public DateTime? eventDate;
        public int eventFlag;
        public string eventID;
        public string eventSourceText;
        public string fruSerialNumberText;
        public string messageID;
        public string msg;
        public string recordID;
        public uint sequenceID;
        public uint service;
        public string serviceabilityText;
        public int severity;
        public string severityText;
        public uint source;
        public string sourceID;
        public string systemFruNumberText;
        public string systemName;
        public string systemSerialNumberText;
        public string systemText;
        public string systemTypeModelText;
        public string systemTypeText;
        public DateTime? timeStamp;
        public string typeText;
        public string userid;
    }
}
