using System;
using System.Linq;
using System.Net;

namespace Evritra.Server.Honolulu.Common
{
    public static class IPUtil
    {
        /// <summary>
        /// Convert an IPv4 prefix length to its subnet mask, e.g. 24 to "255.255.255.0"
        /// </summary>
        public static string ConvertLenToMaskIPv4(int prefixLength)
        {
            uint mask = prefixLength <= 0 ? 0 : (prefixLength >= 32 ? uint.MaxValue : uint.MaxValue << (32 - prefixLength));
            return string.Join(".", new[] { 24, 16, 8, 0 }.Select(shift => (mask >> shift) & 0xFF));
        }

        /// <summary>
        /// Whether two IPv4 addresses are in the same subnet of the mask
        /// </summary>
        public static bool IsInOneSubnet(string ip, string gatewayIp, string mask)
        {
            IPAddress a, b, m;
            if (!IPAddress.TryParse(ip, out a) || !IPAddress.TryParse(gatewayIp, out b) || !IPAddress.TryParse(mask, out m)
                || a.AddressFamily != b.AddressFamily || a.AddressFamily != m.AddressFamily)
            {
                return false;
            }
            byte[] ab = a.GetAddressBytes(), bb = b.GetAddressBytes(), mb = m.GetAddressBytes();
            return Enumerable.Range(0, ab.Length).All(i => (ab[i] & mb[i]) == (bb[i] & mb[i]));
        }
    }
}
