/*
 * Holds a serializable description of one network adapter: its identity, link state, speed and the
 * IPv4 addresses bound to it. Adapters sort by PnPDeviceID, then by InterfaceDescription, both
 * compared ignoring case.
 */
using System;
using System.Collections.Generic;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class NetAdapter : IComparable<NetAdapter>
    {
        /// <summary>
        /// Created with the instance and exposed without a setter, so callers add addresses to this
        /// list rather than replace it.
        /// </summary>
        private List<IPv4Address> _ipv4Addresses = new List<IPv4Address>();

        public string Name { get; set; }
        public string Status { get; set; }
        public string MediaConnectionState { get; set; }
        public string InterfaceAlias { get; set; }
        public int InterfaceIndex { get; set; }
        public long Speed { get; set; }
        public string InterfaceDescription { get; set; }
        public string PnPDeviceID { get; set; }
        public List<IPv4Address> IPv4Addresses { get { return _ipv4Addresses; } }

        [Serializable]
        public class IPv4Address
        {
            public string IPv4Addr { get; set; }
            public string SubnetMask { get; set; }
            public string DefaultGateway { get; set; }

        }

        public int CompareTo(NetAdapter other)
        {
            int result = string.Compare(this.PnPDeviceID, other.PnPDeviceID, true);
            // Description only breaks ties, so two adapters whose device IDs differ only in case
            // compare by description.
            if (result == 0)
            {
                result = string.Compare(this.InterfaceDescription, other.InterfaceDescription, true);
            }
            return result;
        }


    }
}
