using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
namespace Evritra.Server.Honolulu.Common.ServerUpdate
{

    /// <summary>
    /// Two PCI entries match when both their slotNumber and fruSerialNumber texts are equal. A
    /// missing property counts as an empty string.
    /// </summary>
    [Serializable]
    class JPciCompare: IEqualityComparer<JToken>
    {

        /// <summary>
        /// comparing the slotnumber and fru_serail_number of the Jtoken
        /// </summary>
        /// <param name="x"> up coming x jtoken object</param>
        /// <param name="y"> comparison y jtoken object</param>
        public bool Equals(JToken x, JToken y)
        {
            // Both tokens must be JObjects. Any other token gives null here, and the Property call
            // then throws.
            JObject xObject = x as JObject;
            JObject yObject = y as JObject;
            string fru_serialx = (xObject.Property("fruSerialNumber") != null) ? xObject["fruSerialNumber"].ToString() : String.Empty;
            string fru_serialy = (yObject.Property("fruSerialNumber") != null) ? yObject["fruSerialNumber"].ToString() : String.Empty;

            string slotNumberx = (xObject.Property("slotNumber") != null) ? xObject["slotNumber"].ToString() : String.Empty;
            string slotNumbery = (yObject.Property("slotNumber") != null) ? yObject["slotNumber"].ToString() : String.Empty;

            return (slotNumberx.Equals(slotNumbery) && fru_serialx.Equals(fru_serialy));
        }

        /// <summary>
        /// fecthing the slotnumber property, which equal Jtokens share
        /// </summary>
        public int GetHashCode(JToken jt)
        {
            // Hashing only slotNumber stays consistent with Equals, because equal entries always
            // share a slot. Entries that differ only by serial number share a hash.
            JObject jtObject = jt as JObject;
            if (jtObject.Property("slotNumber") == null)
            {
                return String.Empty.GetHashCode(); // as Equals reads a missing slot number
            }
            else
            {
                return jtObject["slotNumber"].ToString().GetHashCode();
            }
        }
    }
}
