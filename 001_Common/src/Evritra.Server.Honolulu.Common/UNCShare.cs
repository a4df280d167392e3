/*
 * Opens a Windows network connection to the server\share root of a UNC path through the Mpr.dll
 * WNet functions, optionally with explicit credentials, and cancels it again on Dispose. The
 * constructor cuts any path down to its first two segments, connects, and stores that root only
 * after success, so Dispose acts only on a connection that was actually made.
 * ConnectUNCShareAndCreateDirectories builds on the constructor: it retries with shorter paths
 * until an attempt connects, then creates the full directory tree over that connection and hands
 * the open share back to the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Evritra.Server.Honolulu.Common.Logging;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class UNCShare : IDisposable
    {
        /// <summary>
        /// Both backslash and forward slash act as separators, so "\\srv\share" and "//srv/share"
        /// split into the same segments.
        /// </summary>
        private static char[] Separators = new char[] { '\\', '/' };

        /// <summary>
        /// Holds the connected "\\server\share" root; null or empty means there is no connection
        /// for Dispose to cancel.
        /// </summary>
        private string _uncShare;

        public string SharePath => _uncShare;

        public UNCShare(string uncSharePath, string userName = null, string password = null)
        {
            // RemoveEmptyEntries drops the empty pieces produced by the leading slashes, so
            // "\\srv\share\a" splits into srv, share and a.
            string[] subPaths = uncSharePath.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            // With fewer than two segments there is no server and share pair to connect to.
            if (subPaths.Length < 2)
            {
                throw new ArgumentNullException("uncShare");
            }

            // Only the first two segments are kept and Path.Combine joins them with a backslash,
            // so "\\srv\share\a\b" becomes "\\srv\share".
            string uncShare = string.Format(@"\\{0}", Path.Combine(subPaths.Take(2).ToArray()));
            WNetNative.NETRESOURCE resource = new WNetNative.NETRESOURCE()
            {
                dwType = WNetNative.RESOURCETYPE_DISK,
                lpRemoteName = uncShare,
            };
            // For the pstool.exe doesn't handle the contention on IPC$ while a share connection is existed.
            int retCode = WNetNative.WNetUseConnection(IntPtr.Zero, resource,
                string.IsNullOrEmpty(userName) ? null : password, string.IsNullOrEmpty(userName) ? null : userName,
                0, null, null, null);
            // A credential conflict means the machine already holds a connection to that server
            // under other credentials; the retry passes no user or password so the existing
            // session is used instead.
            if (retCode == WNetNative.ERROR_SESSION_CREDENTIAL_CONFLICT && !string.IsNullOrEmpty(userName))
            {
                retCode = WNetNative.WNetUseConnection(IntPtr.Zero, resource, null, null, 0, null, null, null);
            }

            if (retCode != WNetNative.NO_ERROR)
            {
                // Win32Exception carries the WNet return code together with its system message
                // text.
                throw new Win32Exception(retCode);
            }

            // Assigned only after a successful connect, so a constructor that throws leaves
            // nothing for Dispose to cancel.
            _uncShare = uncShare;
        }

        public void Dispose()
        {
            if (!string.IsNullOrEmpty(_uncShare))
            {
                // fForce false means the connection is not closed if files on it are still open;
                // the field is cleared regardless of the return value, so later Dispose calls do
                // nothing.
                WNetNative.WNetCancelConnection2(_uncShare, WNetNative.CONNECT_UPDATE_PROFILE, false);
                _uncShare = null;
            }
        }

        /// Connects to an UNC share with credential and creates subfolders by the reversed order until succeeded at least one
        public static UNCShare ConnectUNCShareAndCreateDirectories(string uncShare, string userName = null, string password = null)
        {
            UNCShare share = null;
            Exception ex = null;
            string[] subPaths = uncShare.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            // Starts with every segment of the path and removes one trailing segment after each
            // failed attempt.
            int tryLayers = subPaths.Length;
            while (true)
            {
                string dir = string.Format(@"\\{0}", Path.Combine(subPaths.Take(tryLayers).ToArray()));
                try
                {
                    share = new UNCShare(dir, userName, password);
                }
                catch (Exception e)
                {
                    // Failures are logged at Info level because a shorter path may still succeed.
                    LoggerWacPlugin.GetSingleton().Logger.Info("Error while connecting \"{0}\": {1}\n{2}", dir, e.Message, e.StackTrace);
                    // Only the first failure, from the longest path, is kept for rethrowing.
                    if (ex == null)
                    {
                        ex = e;
                    }

                    // Stops on UnauthorizedAccessException or once the path is down to server and
                    // share; for "\\srv\share\a\b" that allows attempts with 4, 3 and 2 segments.
                    if (e is UnauthorizedAccessException || tryLayers <= 2)
                    {
                        break;
                    }

                    tryLayers--;
                    continue;
                }

                break;
            }

            if (share != null)
            {
                // Directory.CreateDirectory creates every missing level of the full requested path
                // over the connection that was just opened.
                if (!Directory.Exists(uncShare))
                {
                    Directory.CreateDirectory(uncShare);
                }
            }
            else
            {
                if (ex != null)
                {
                    // Rethrows the first failure once no attempt produced a connection.
                    throw ex;
                }
            }

            // The caller owns the returned share and has to dispose it to cancel the connection.
            return share;
        }

        /// <summary>
        /// P/Invoke declarations and Win32 constants for the Mpr.dll network connection functions
        /// used by UNCShare.
        /// </summary>
        [Serializable]
        internal class WNetNative
        {
            internal const int RESOURCE_CONNECTED = 0x00000001; //Enumerates currently connected resources.
            internal const int RESOURCE_GLOBALNET = 0x00000002; //Enumerates all resources on the network.
            internal const int RESOURCE_REMEMBERED = 0x00000003;//Enumerates remembered (persistent) connections.

            internal const int RESOURCETYPE_ANY = 0x00000000; //All resources.
            internal const int RESOURCETYPE_DISK = 0x00000001; //Disk resources.
            internal const int RESOURCETYPE_PRINT = 0x00000002;//Print resources[SPOOLER].

            internal const int RESOURCEDISPLAYTYPE_GENERIC = 0x00000000;//The icon representing the network in general, or any computer on the network.
            internal const int RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001; //A domain.
            internal const int RESOURCEDISPLAYTYPE_SERVER = 0x00000002; //A server.
            internal const int RESOURCEDISPLAYTYPE_SHARE = 0x00000003; //A share point.
            internal const int RESOURCEDISPLAYTYPE_FILE = 0x00000004; //A file.
            internal const int RESOURCEDISPLAYTYPE_GROUP = 0x00000005; //A group of some type.

            internal const int RESOURCEUSAGE_CONNECTABLE = 0x00000001;
            internal const int RESOURCEUSAGE_CONTAINER = 0x00000002;

            internal const int CONNECT_INTERACTIVE = 0x00000008;
            internal const int CONNECT_PROMPT = 0x00000010;
            internal const int CONNECT_REDIRECT = 0x00000080;
            internal const int CONNECT_UPDATE_PROFILE = 0x00000001;
            internal const int CONNECT_COMMANDLINE = 0x00000800;
            internal const int CONNECT_CMD_SAVECRED = 0x00001000;
            internal const int CONNECT_LOCALDRIVE = 0x00000100;

            internal const int NO_ERROR = 0;

            internal const int ERROR_ACCESS_DENIED = 5;
            internal const int ERROR_ALREADY_ASSIGNED = 85;
            internal const int ERROR_BAD_DEVICE = 1200;
            internal const int ERROR_BAD_NET_NAME = 67;
            internal const int ERROR_BAD_PROVIDER = 1204;
            internal const int ERROR_CANCELLED = 1223;
            internal const int ERROR_EXTENDED_ERROR = 1208;
            internal const int ERROR_INVALID_ADDRESS = 487;
            internal const int ERROR_INVALID_PARAMETER = 87;
            internal const int ERROR_INVALID_PASSWORD = 1216;
            internal const int ERROR_MORE_DATA = 234;
            internal const int ERROR_NO_MORE_ITEMS = 259;
            internal const int ERROR_NO_NET_OR_BAD_PATH = 1203;
            internal const int ERROR_NO_NETWORK = 1222;

            internal const int ERROR_BAD_PROFILE = 1206;
            internal const int ERROR_CANNOT_OPEN_PROFILE = 1205;
            internal const int ERROR_DEVICE_IN_USE = 2404;
            internal const int ERROR_NOT_CONNECTED = 2250;
            internal const int ERROR_OPEN_FILES = 2401;
            internal const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;

            //Specifies information about a network resource. 
            [StructLayout(LayoutKind.Sequential)]
            internal class NETRESOURCE
            {
                /// <summary>
                /// Sequential layout maps these fields in declaration order onto the native
                /// NETRESOURCE struct, so the order must not change.
                /// </summary>
                public int dwScope = 0;
                public int dwType = 0;
                public int dwDisplayType = 0;
                public int dwUsage = 0;
                /// <summary>
                /// An empty local name asks WNet to connect without redirecting a local drive
                /// letter.
                /// </summary>
                public string lpLocalName = string.Empty;
                public string lpRemoteName = string.Empty;
                public string lpComment = string.Empty;
                public string lpProvider = string.Empty;
            }

            /// <summary>
            /// No CharSet is given, so strings are marshalled as ANSI and the ANSI entry point is
            /// bound; the password argument comes before the user name, matching the native
            /// signature.
            /// </summary>
            [DllImport("Mpr.dll", EntryPoint = "WNetUseConnection")]
            internal static extern int WNetUseConnection(
                IntPtr hwndOwner, 
                NETRESOURCE lpNetResource, 
                string lpPassword, 
                string lpUserID, 
                int dwFlags,
                string lpAccessName, 
                string lpBufferSize, 
                string lpResult
                ); 

            /// <summary>
            /// lpName takes the remote "\\server\share" name that was passed to WNetUseConnection.
            /// </summary>
            [DllImport("Mpr.dll", EntryPoint = "WNetCancelConnection2")]
            internal static extern int WNetCancelConnection2(
                string lpName, 
                int dwFlags, 
                bool fForce);
        }
    }
}
