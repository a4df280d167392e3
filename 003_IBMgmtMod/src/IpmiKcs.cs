/*
 * Talks to the server's BMC with IPMI requests sent through WMI, using one shared instance
 * obtained from GetSingleton. Each public method builds a request from a fixed template, appending
 * data with With, and sends it through _send, _sendChecked or _sendOk. These three differ in how a
 * nonzero completion code is treated: it is returned, thrown or turned into false. On top of the
 * standard requests, the class reads and sets the LAN over USB address and creates a temporary
 * administrator account with a fresh password. Vendor requests cover LAN over USB, CIM over HTTPS,
 * FFDC collection and an SFTP account, and a lock serializes all requests.
 */
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using System;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    /// <summary>
    /// IPMI over the KCS system interface of the BMC, through the Windows IPMI driver: each request is one call of
    /// RequestResponse on the WMI class root\WMI MICROSOFT_IPMI (as PowerShellHelper.getBmcIpv4Address does).
    /// The answer's ResponseData starts with the completion code.
    /// </summary>
    public class IpmiKcs
    {
        /// <summary>
        /// Immutable request template: With returns a new request with the extra data appended, so
        /// the shared static templates never change. A template built without data has an empty
        /// Data array.
        /// </summary>
        private sealed class IpmiRequest
        {
            public readonly byte NetFn;
            public readonly byte Command;
            public readonly byte[] Data;

            public IpmiRequest(byte netFn, byte command, params byte[] data)
            {
                NetFn = netFn;
                Command = command;
                Data = data;
            }

            public IpmiRequest With(params byte[] data)
            {
                return new IpmiRequest(NetFn, Command, Data.Concat(data).ToArray());
            }
        }

        #region IPMI requests

        /// <summary>
        /// Given as ResponderAddress on every request.
        /// </summary>
        private const byte BMC_ADDRESS = 0x20;
        private const byte CC_OK = 0x00;

        // Standard IPMI v2.0 requests
        private const byte NETFN_APP = 0x06;
        private const byte NETFN_TRANSPORT = 0x0C;
        private static readonly IpmiRequest GET_DEVICE_ID = new IpmiRequest(NETFN_APP, 0x01);
        private static readonly IpmiRequest GET_SYSTEM_GUID = new IpmiRequest(NETFN_APP, 0x37);
        private static readonly IpmiRequest SET_USER_ACCESS = new IpmiRequest(NETFN_APP, 0x43);
        private static readonly IpmiRequest GET_USER_ACCESS = new IpmiRequest(NETFN_APP, 0x44);
        private static readonly IpmiRequest SET_USER_NAME = new IpmiRequest(NETFN_APP, 0x45);
        private static readonly IpmiRequest GET_USER_NAME = new IpmiRequest(NETFN_APP, 0x46);
        private static readonly IpmiRequest SET_USER_PASSWORD = new IpmiRequest(NETFN_APP, 0x47);
        private static readonly IpmiRequest SET_LAN_CONFIG = new IpmiRequest(NETFN_TRANSPORT, 0x01);
        private static readonly IpmiRequest GET_LAN_CONFIG = new IpmiRequest(NETFN_TRANSPORT, 0x02);
        private const byte LAN_PARAM_IP_ADDRESS = 3;
        private const byte LAN_PARAM_IP_SOURCE = 4;
        private const byte LAN_PARAM_SUBNET_MASK = 6;
        private const byte IP_SOURCE_STATIC = 0x01;
        private const byte USER_PASSWORD_SET = 0x02;
        private const byte USER_ENABLE = 0x01;
        /// <summary>
        /// Combined with the channel number in the first data byte of Set User Access.
        /// </summary>
        private const byte USER_ACCESS_CHANGE_IPMI_MESSAGING = 0x90;
        private const byte PRIVILEGE_ADMINISTRATOR = 0x04;

        // The LAN channel of the BMC's LAN over USB interface, as PowerShellHelper.getBmcIpv4Address reads it
        private const byte USB_LAN_CHANNEL = 0x01;

        // Vendor (OEM) requests: the only vendor bytes this class sends. The answer of a get is { completion code, state }.
        private const byte NETFN_OEM = 0x3A;
        /// <summary>
        /// Each vendor template already carries its first data byte, and set requests append the
        /// wanted state with With.
        /// </summary>
        private static readonly IpmiRequest OEM_GET_LAN_OVER_USB = new IpmiRequest(NETFN_OEM, 0x10, 0x00);
        private static readonly IpmiRequest OEM_SET_LAN_OVER_USB = new IpmiRequest(NETFN_OEM, 0x10, 0x01);
        private static readonly IpmiRequest OEM_GET_CIM_OVER_HTTPS = new IpmiRequest(NETFN_OEM, 0x11, 0x00);
        private static readonly IpmiRequest OEM_SET_CIM_OVER_HTTPS = new IpmiRequest(NETFN_OEM, 0x11, 0x01);
        private static readonly IpmiRequest OEM_START_FFDC = new IpmiRequest(NETFN_OEM, 0x12, 0x01);
        private static readonly IpmiRequest OEM_GET_FFDC_STATUS = new IpmiRequest(NETFN_OEM, 0x12, 0x00);
        private static readonly IpmiRequest OEM_GET_SFTP_ACCOUNT = new IpmiRequest(NETFN_OEM, 0x13, 0x00);
        private const byte OEM_STATE_DISABLED = 0x00;
        private const byte OEM_STATE_ENABLED = 0x01;
        private const byte OEM_FFDC_COMPLETE = 0x02;
        private const int OEM_SFTP_FIELD_SIZE = 16;

        #endregion

        // The BMC temporary account and the LAN over USB addresses tried when none is set or the current one clashes
        private const string TEMPORARY_ACCOUNT_NAME = "LXCI4WACTEMP";
        /// <summary>
        /// Tried in this order, after any candidates the caller passes.
        /// </summary>
        private static readonly Tuple<string, string>[] USB_LAN_DEFAULT_ADDRESSES = new Tuple<string, string>[]
        {
            Tuple.Create("169.254.95.118", "255.255.255.0"),
            Tuple.Create("169.254.96.118", "255.255.255.0"),
            Tuple.Create("169.254.97.118", "255.255.255.0")
        };

        private static IpmiKcs _singleton = null;
        private static readonly object _sgtnLocker = new object();
        /// <summary>
        /// Held for the whole of a WMI request, so requests from different threads never overlap.
        /// </summary>
        private readonly object _requestLocker = new object();

        private IpmiKcs() { }

        /// <summary>
        /// Created lazily under a lock, so every caller shares one instance and therefore one
        /// request lock.
        /// </summary>
        public static IpmiKcs GetSingleton()
        {
            lock (_sgtnLocker)
            {
                if (_singleton == null)
                {
                    _singleton = new IpmiKcs();
                }
                return _singleton;
            }
        }

        /// <summary>
        /// Sends one request; returns ResponseData, whose first byte is the completion code
        /// </summary>
        private byte[] _send(IpmiRequest request)
        {
            lock (_requestLocker)
            {
                using (var ipmiClass = new ManagementClass(@"root\WMI", "MICROSOFT_IPMI", null))
                using (var instances = ipmiClass.GetInstances())
                {
                    // The first MICROSOFT_IPMI instance answers the request, because the method
                    // returns from inside the loop.
                    foreach (ManagementObject ipmi in instances)
                    {
                        using (ipmi)
                        {
                            ManagementBaseObject inParams = ipmi.GetMethodParameters("RequestResponse");
                            inParams["NetworkFunction"] = request.NetFn;
                            inParams["Command"] = request.Command;
                            // LUN 0 and the BMC address are used for every request, and the
                            // request bytes are passed together with their length.
                            inParams["Lun"] = (byte)0;
                            inParams["ResponderAddress"] = BMC_ADDRESS;
                            inParams["RequestData"] = request.Data;
                            inParams["RequestDataSize"] = (uint)request.Data.Length;
                            ManagementBaseObject outParams = ipmi.InvokeMethod("RequestResponse", inParams, null);
                            byte[] response = outParams["ResponseData"] as byte[];
                            // An empty response carries no completion code, so it is treated as an
                            // error rather than as a refused request.
                            if (response == null || response.Length == 0)
                            {
                                throw new Exception(string.Format("IPMI request NetFn 0x{0:X2} Cmd 0x{1:X2} got no response.", request.NetFn, request.Command));
                            }
                            LoggerWacPlugin.GetSingleton().Logger.Debug("IPMI NetFn 0x{0:X2} Cmd 0x{1:X2}: completion code 0x{2:X2}, {3} bytes.",
                                request.NetFn, request.Command, response[0], response.Length - 1);
                            return response;
                        }
                    }
                }
                // Reached only when WMI lists no instance at all.
                throw new Exception("There is no MICROSOFT_IPMI instance: the IPMI driver is not available.");
            }
        }

        /// <summary>
        /// Sends one request that must complete; returns the response data after the completion code
        /// </summary>
        private byte[] _sendChecked(IpmiRequest request)
        {
            // A missing driver or an empty response still throws from _send.
            byte[] response = _send(request);
            if (response[0] != CC_OK)
            {
                throw new Exception(string.Format("IPMI request NetFn 0x{0:X2} Cmd 0x{1:X2} failed, completion code 0x{2:X2}.",
                    request.NetFn, request.Command, response[0]));
            }
            // For example, the response 00 20 01 returns 20 01.
            return response.Skip(1).ToArray();
        }

        /// <summary>
        /// Only a nonzero completion code becomes false; exceptions from _send still propagate.
        /// </summary>
        private bool _sendOk(IpmiRequest request)
        {
            return _send(request)[0] == CC_OK;
        }

        public bool IsIpmiKcsEnabled(string name)
        {
            try
            {
                // After the completion code, Get Device ID gives the device id, the device
                // revision, the firmware major revision in its low seven bits and the minor
                // revision, which is printed in hex so its BCD digits read as decimal. Any
                // failure, including a response shorter than four bytes, is logged and answered
                // with false.
                byte[] deviceId = _sendChecked(GET_DEVICE_ID);
                LoggerWacPlugin.GetSingleton().Logger.Info("{0}: IPMI KCS answers, device id 0x{1:X2}, firmware {2}.{3:X2}.",
                    name, deviceId[0], deviceId[2] & 0x7F, deviceId[3]);
                return true;
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn("{0}: IPMI KCS is not available, {1}", name, e.Message);
                return false;
            }
        }

        /// <summary>
        /// The system GUID (IPMI Get System GUID, bytes least significant first) as "XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX"
        /// </summary>
        public string GetSystemUuid()
        {
            // The first 16 data bytes are reversed before formatting, so the last byte received
            // comes first: bytes 01 02 … 10 give "100F0E0D-0C0B-0A09-0807-060504030201".
            byte[] guid = _sendChecked(GET_SYSTEM_GUID).Take(16).Reverse().ToArray();
            string hex = string.Concat(guid.Select(b => b.ToString("X2")));
            return string.Join("-", hex.Substring(0, 8), hex.Substring(8, 4), hex.Substring(12, 4), hex.Substring(16, 4), hex.Substring(20, 12));
        }

        public bool IsLanOverUsbEnabled()
        {
            // Only the state OEM_STATE_ENABLED counts as enabled, and a nonzero completion code
            // throws.
            return _sendChecked(OEM_GET_LAN_OVER_USB)[0] == OEM_STATE_ENABLED;
        }

        public bool EnableLanOverUsb()
        {
            // Returns whether the BMC accepted the request; the state is not read back.
            return _sendOk(OEM_SET_LAN_OVER_USB.With(OEM_STATE_ENABLED));
        }

        public bool DisableLanOverUsb()
        {
            return _sendOk(OEM_SET_LAN_OVER_USB.With(OEM_STATE_DISABLED));
        }

        /// <summary>
        /// Request data is the LAN over USB channel, the parameter, then set and block selectors of
        /// 0.
        /// </summary>
        private string _getLanAddress(byte parameter)
        {
            // answer: parameter revision, then the four bytes of the address
            byte[] data = _sendChecked(GET_LAN_CONFIG.With(USB_LAN_CHANNEL, parameter, 0x00, 0x00));
            return new IPAddress(data.Skip(1).Take(4).ToArray()).ToString();
        }

        /// <summary>
        /// The BMC's LAN over USB address and mask; null when none is set
        /// </summary>
        public Tuple<string, string> GetUsbLanIpAddress()
        {
            string ip = _getLanAddress(LAN_PARAM_IP_ADDRESS);
            if (ip == IPAddress.Any.ToString())
            {
                return null;
            }
            return Tuple.Create(ip, _getLanAddress(LAN_PARAM_SUBNET_MASK));
        }

        /// <summary>
        /// Gives the BMC's LAN over USB the first address of the candidates, then of the defaults, whose subnet no other
        /// network of the host uses; returns the address set, or null when every one clashes or cannot be set
        /// </summary>
        public Tuple<string, string> SetUsbLanIpAddress(Tuple<string, string>[] candidates = null)
        {
            // Only IPv4 addresses of interfaces that are up, are not loopback and whose
            // description lacks "Remote NDIS" count as host networks for the clash check.
            var hostAddresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && x.Description.IndexOf("Remote NDIS", StringComparison.OrdinalIgnoreCase) < 0)
                .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(x => Tuple.Create(x.Address.ToString(), x.IPv4Mask.ToString()))
                .ToArray();

            Tuple<string, string> current = GetUsbLanIpAddress();
            foreach (var candidate in (candidates ?? new Tuple<string, string>[0]).Concat(USB_LAN_DEFAULT_ADDRESSES))
            {
                // A candidate is rejected when IsInOneSubnet matches it with any host address,
                // under either the candidate's mask or that host address's own mask.
                if (hostAddresses.Any(h => IPUtil.IsInOneSubnet(candidate.Item1, h.Item1, candidate.Item2) || IPUtil.IsInOneSubnet(candidate.Item1, h.Item1, h.Item2)))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("LanOverUsb IP {0}/{1} clashes with a host network.", candidate.Item1, candidate.Item2);
                    continue;
                }
                // A non-clashing candidate that the BMC already has is returned without any write,
                // while a clashing one is skipped even if it is current.
                if (current != null && current.Item1 == candidate.Item1 && current.Item2 == candidate.Item2)
                {
                    return current;
                }

                LoggerWacPlugin.GetSingleton().Logger.Info("Set LanOverUsb IP {0}/{1}.", candidate.Item1, candidate.Item2);
                // The address source is set to static, then the address, then the mask; && stops
                // at the first refused step and the next candidate is tried. On success the
                // address is read back from the BMC.
                if (_sendOk(SET_LAN_CONFIG.With(USB_LAN_CHANNEL, LAN_PARAM_IP_SOURCE, IP_SOURCE_STATIC))
                    && _sendOk(SET_LAN_CONFIG.With(USB_LAN_CHANNEL, LAN_PARAM_IP_ADDRESS).With(IPAddress.Parse(candidate.Item1).GetAddressBytes()))
                    && _sendOk(SET_LAN_CONFIG.With(USB_LAN_CHANNEL, LAN_PARAM_SUBNET_MASK).With(IPAddress.Parse(candidate.Item2).GetAddressBytes())))
                {
                    return GetUsbLanIpAddress();
                }
            }
            return null;
        }

        /// <summary>
        /// Sets up the BMC temporary account, an administrator in the first user slot that holds it or is free,
        /// with a new password; returns (user name, password, user id)
        /// </summary>
        public Tuple<string, string, int> GetBmcTemporaryAccount()
        {
            // Get User Access for user 1 on the LAN over USB channel: the low six bits of the
            // first data byte give the highest user id to scan.
            int maxUserId = _sendChecked(GET_USER_ACCESS.With(USB_LAN_CHANNEL, 0x01))[0] & 0x3F;
            int userId = 0;
            // Slot 1 is never used. A slot already named after the temporary account wins and ends
            // the scan; otherwise the first slot with an empty name is taken, and slots whose name
            // request fails are skipped.
            for (int id = 2; id <= maxUserId; id++)
            {
                byte[] response = _send(GET_USER_NAME.With((byte)id));
                if (response[0] != CC_OK)
                {
                    continue;
                }
                // Trailing NULs and spaces are trimmed before comparing, so an unused slot trims
                // to an empty name.
                string name = Encoding.ASCII.GetString(response, 1, response.Length - 1).TrimEnd('\0', ' ');
                if (name == TEMPORARY_ACCOUNT_NAME)
                {
                    userId = id;
                    break;
                }
                if (name.Length == 0 && userId == 0)
                {
                    userId = id;
                }
            }
            if (userId == 0)
            {
                throw new Exception("There is no free BMC user slot for the temporary account.");
            }

            // A new password is set on every call, so any earlier password of the account stops
            // working.
            string password = _newPassword(16);
            // Name, password, enable and access are sent in this order, and each must return
            // completion code 0 or the method throws at that step.
            _sendChecked(SET_USER_NAME.With((byte)userId).With(_fixedField(TEMPORARY_ACCOUNT_NAME, 16)));
            _sendChecked(SET_USER_PASSWORD.With((byte)userId, USER_PASSWORD_SET).With(_fixedField(password, 16)));
            _sendChecked(SET_USER_PASSWORD.With((byte)userId, USER_ENABLE));
            // Access is granted on the LAN over USB channel with administrator privilege.
            _sendChecked(SET_USER_ACCESS.With((byte)(USER_ACCESS_CHANGE_IPMI_MESSAGING | USB_LAN_CHANNEL), (byte)userId, PRIVILEGE_ADMINISTRATOR, 0x00));
            LoggerWacPlugin.GetSingleton().Logger.Info("BMC temporary account {0} is set in user slot {1}.", TEMPORARY_ACCOUNT_NAME, userId);
            return Tuple.Create(TEMPORARY_ACCOUNT_NAME, password, userId);
        }

        private static byte[] _fixedField(string text, int size)
        {
            byte[] field = new byte[size];
            // Text beyond size is cut and the remaining bytes stay zero, so "abc" with size 16
            // gives 61 62 63 followed by 13 zero bytes; non-ASCII characters become '?'.
            Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, size), field, 0);
            return field;
        }

        /// <summary>
        /// A random password that takes turns over upper case, lower case, digits and symbols
        /// </summary>
        private static string _newPassword(int length)
        {
            // The sets leave out I, O, l, 0 and 1. Position i uses set i % 4, so a 16-character
            // password has four characters of each set in upper, lower, digit, symbol order, each
            // picked with the cryptographic RandomNumberGenerator.
            string[] classes = { "ABCDEFGHJKLMNPQRSTUVWXYZ", "abcdefghijkmnopqrstuvwxyz", "23456789", "#%*+-=" };
            return new string(Enumerable.Range(0, length)
                .Select(i => classes[i % classes.Length][RandomNumberGenerator.GetInt32(classes[i % classes.Length].Length)]).ToArray());
        }

        public bool IsCimAccessControlSupported()
        {
            // Supported means the BMC answers the get with completion code 0; the returned state
            // itself is not examined.
            return _sendOk(OEM_GET_CIM_OVER_HTTPS);
        }

        public bool IsCimEnabled()
        {
            // Unlike IsCimAccessControlSupported, a nonzero completion code throws here.
            return _sendChecked(OEM_GET_CIM_OVER_HTTPS)[0] == OEM_STATE_ENABLED;
        }

        public bool EnableCim()
        {
            return _sendOk(OEM_SET_CIM_OVER_HTTPS.With(OEM_STATE_ENABLED));
        }

        public bool DisableCim()
        {
            return _sendOk(OEM_SET_CIM_OVER_HTTPS.With(OEM_STATE_DISABLED));
        }

        public void StartFfdcCollection()
        {
            // Throws when the BMC refuses to start; completion is then polled with
            // IsFfdcCollectionComplete.
            _sendChecked(OEM_START_FFDC);
        }

        public bool IsFfdcCollectionComplete()
        {
            // Any state other than OEM_FFDC_COMPLETE reads as false.
            return _sendChecked(OEM_GET_FFDC_STATUS)[0] == OEM_FFDC_COMPLETE;
        }

        /// <summary>
        /// The BMC's SFTP account for downloading service data: user name and password, each a NUL-padded field
        /// </summary>
        public Tuple<string, string> GetSftpDownloadAccount()
        {
            // The data after the completion code must hold two 16-byte fields, the user name
            // followed by the password, or GetString throws; only trailing NULs are trimmed.
            byte[] data = _sendChecked(OEM_GET_SFTP_ACCOUNT);
            return Tuple.Create(
                Encoding.ASCII.GetString(data, 0, OEM_SFTP_FIELD_SIZE).TrimEnd('\0'),
                Encoding.ASCII.GetString(data, OEM_SFTP_FIELD_SIZE, OEM_SFTP_FIELD_SIZE).TrimEnd('\0'));
        }
    }
}
