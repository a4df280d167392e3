/*
 * Holds the HTTP proxy settings, stores them in the application config under one key, and builds a
 * WebProxy from them. The shared instance from GetSingleton loads its settings on first use, and
 * Save writes them back. The password is kept encrypted in memory and is encrypted in another form
 * for storage. Both saving and loading clear the cached proxy, so getWebProxy rebuilds it from the
 * current values.
 */
using Evritra.Server.Honolulu.Common.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Net;

namespace Evritra.Server.Honolulu.Common.Net
{
    [Serializable]
    public class HttpProxy
    {
        /// <summary>
        /// Encrypted form of the password. The Password getter decrypts it on every read.
        /// </summary>
        private byte[] _password;
        private String _testUrl;

        private IWebProxy _webProxy = null;

        public String Host { get; set; }
        public UInt16 Port { get; set; }
        public String Username { get; set; }
        public String Password
        {
            get => _password != null ? Security.decryptSimpleString(_password) : null;
            set => _password = (value == null ? null : Security.encryptSimpleStringInMemory(value));
        }

        private static readonly String DefTestUrl = "https://support.vendor.example";
        public String TestUrl
        {
            get => string.IsNullOrEmpty(_testUrl) ? DefTestUrl : _testUrl;
            // Null or empty input stores the default URL, so the getter never returns an empty
            // value.
            set => _testUrl = string.IsNullOrEmpty(value) ? DefTestUrl : value;
        }

        public Boolean Enabled { get; set; }

        public void Save()
        {
            _saveConfig();
        }

        private const String _confKeyName = "HttpProxy";

        private void _saveConfig()
        {
            AppConfig.GetSingleton().set(_confKeyName, new JObject()
                {
                {"Host", Host},
                {"Port", Port},
                {"Username", Username},
                {"Password", Security.encryptSimpleStringForPersistence(Password)},
                {"TestUrl", TestUrl},
                {"Enabled", Enabled},
            });
            // Drops the cached proxy so getWebProxy rebuilds it with the saved values.
            _webProxy = null;
        }

        private void _readConfig()
        {
            // A missing key or missing properties fall back to defaults: no host, port 80, no
            // credentials, the default test URL, and disabled.
            var value = AppConfig.GetSingleton().get(_confKeyName) as JObject;
            Host = value != null && value.Property("Host") != null ? value["Host"].ToString() : null;
            Port = value != null && value.Property("Port") != null ? value["Port"].ToObject<UInt16>() : (UInt16)80;
            Username = value != null && value.Property("Username") != null ? value["Username"].ToString() : null;
            // The stored password uses the persistence encryption. Decrypting it here and
            // assigning it through Password re-encrypts it for memory.
            Password = value != null && value.Property("Password") != null ? Security.decryptSimpleString(value["Password"].ToString()) : null;
            TestUrl = value != null && value.Property("TestUrl") != null ? value["TestUrl"].ToString() : null;
            Enabled = value != null && value.Property("Enabled") != null ? value["Enabled"].ToObject<Boolean>() : false;
            _webProxy = null;
        }

        public static String Test(Boolean enabled, String host, UInt16 port, String username, String password, String testUrl = null, int timeout = 0)
        {
            // Only a null testUrl selects the default. An empty string is passed on as it is.
            String url = testUrl != null ? testUrl : DefTestUrl;

            WebProxy proxy = null;

            // use proxy
            if (enabled && !String.IsNullOrEmpty(host))
            {
                proxy = new WebProxy(host, port);
                if (!String.IsNullOrEmpty(username))
                {
                    proxy.Credentials = new NetworkCredential(username, password);
                }
            }

            // proxy == null means testing the connection without proxy setting
            return HttpClient.TestConnection(url, proxy, timeout, true);
        }

        public IWebProxy getWebProxy()
        {
            if (Enabled)
            {
                // The proxy is built once while enabled and reused until a save or a load clears
                // it.
                if (_webProxy == null)
                {
                    _webProxy = new WebProxy(Host, Port);
                    if (!String.IsNullOrEmpty(Username))
                    {
                        _webProxy.Credentials = new NetworkCredential(Username, Password);
                    }
                }
            }

            return _webProxy;
        }

        public static String TestInternetConnection(String urlString, int timeout = 0)
        {
            // Tests with the shared instance's current settings, reading each property through
            // GetSingleton.
            return Test(GetSingleton().Enabled, GetSingleton().Host, GetSingleton().Port,
                GetSingleton().Username, GetSingleton().Password, urlString, timeout);
        }

        #region singleton

        static HttpProxy _singleton = null;
        static Object _sgtnLocker = new Object();

        public static HttpProxy GetSingleton()
        {
            // The lock makes concurrent first calls create and load only one instance.
            lock (_sgtnLocker)
            {
                if (_singleton == null)
                {
                    _singleton = new HttpProxy();
                    _singleton._readConfig();
                }
                return _singleton;
            }
        }


        /// <summary>
        /// Instances built directly do not read the config. Only GetSingleton loads it.
        /// </summary>
        public HttpProxy()
        {

        }

        #endregion
    }
}
