/*
 * Wraps an HTTPS client for a Redfish service. login posts the credentials to the session
 * collection, stores the returned token and Location as headers along with the session Id, and
 * sets IsLogined. Every call goes through DoJsonRequest, which retries on 503, logs status and
 * bodies with passwords masked, and returns a response helper instead of throwing. Dispose calls
 * logoff, which deletes the session at the stored Location.
 */
using System;
using System.Collections.Generic;

using System.Linq;

using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Net;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    public class RedfishConnection : HttpClient, IDisposable
    {
        /// <summary>
        /// Number of extra attempts after a 503. With 1, a request is sent at most twice.
        /// </summary>
        private const int RetryCount = 1;
        private const int RetryInterval = 5000; // retry interval 5s
        private string _sessionId;

        public bool IsLogined { get; set; }

        public string SessionID
        {
            get {
                return _sessionId;
            }
        }
        public RedfishConnection()
        {
            this.InitClient();
        }

        /// <summary>
        /// A failed login is swallowed here, so callers must check IsLogined before using the
        /// connection.
        /// </summary>
        public RedfishConnection(string host, string userName, string password)
        {
            this.InitClient();
            try
            {
                this.login(host, userName, password);
            }
            catch
            {
                this.IsLogined = false;
            }
        }

        private void InitClient()
        {
            this.IsLogined = false;
            this.Port = 443;
            this.Https = true;
        }   

        public void login(string host, string userName, string password)
        {
            this.Host = host;
            // Cleared first so that a failed login never leaves an earlier true value in place.
            this.IsLogined = false;

            JObject request = new JObject { { "UserName", userName }, { "Password", password } };
            var r = DoJsonRequest(POST, "redfish/v1/SessionService/Sessions", request, retryTimes: RetryCount);
            // Only 201 Created counts as success. A 200 or any other code falls through to the
            // throw.
            if (r.StatusCode == 201)
            {
                // The token authenticates later requests, and Location is kept because logoff
                // sends DELETE to it.
                this.SetHeader("X-Auth-Token", r.Headers["X-Auth-Token"]);
                this.SetHeader("Location", r.Headers["Location"]);

                this._sessionId = ((JObject)r.JsonBody)["Id"].ToString();
                IsLogined = true;
                LoggerWacPlugin.GetSingleton().Logger.Info("Successful login redfish server.");
                return;
            }
            string message = string.Format("Redfish login failed: {0}, {1}", r.StatusCode, r.StatusDescription);
            LoggerWacPlugin.GetSingleton().Logger.Error(message);
            throw new Exception(message);
        }

        /// <summary>
        /// Sends the request once. While the status stays 503, it sleeps for retryInterval and
        /// resends, up to retryTimes more times. For example, with the defaults, a 503 followed by
        /// a 200 waits about 5 s and returns the 200. Retries are skipped when retryTimes or
        /// retryInterval is zero or less.
        /// </summary>
        public HttpResponseHelper DoJsonRequest(string method, string url, JContainer jbody = null, int retryTimes = RetryCount, int retryInterval = RetryInterval,
            int timeout = 60000, RequestPreAction requestPreAction=null, bool bInternetAccess = false)
        {
            try
            {
                int times = retryTimes;
                var response = base.DoJsonRequest(method, url, jbody, timeout, requestPreAction, bInternetAccess);              
                LoggerWacPlugin.GetSingleton().Logger.Debug("Request:" + method + " " + url);
                LoggerWacPlugin.GetSingleton().Logger.Debug("RequestBody:" + (jbody == null ? string.Empty : MaskSecrets(jbody)));
                if (retryTimes > 0 && retryInterval > 0 && response.StatusCode == 503)
                {
                    while (retryTimes > 0 && response.StatusCode == 503)
                    {
                        retryTimes--;
                        Thread.Sleep(retryInterval);
                        response = base.DoJsonRequest(method, url, jbody, timeout, requestPreAction, bInternetAccess);
                        LoggerWacPlugin.GetSingleton().Logger.Info($"{response.StatusCode}, {response.StatusDescription}, retry: {times - retryTimes}");
                    }
                }
                // Non-success codes are always logged at Info, but success codes are logged only
                // when the log level is Debug.
                if (response.StatusCode != 201 && response.StatusCode != 200)
                {
                    var msg = "ReturnCode:" + response.StatusCode + ", Url: " + url;
                    LoggerWacPlugin.GetSingleton().Logger.Info(msg);
                }
                else
                {
                    if(LoggerWacPlugin.GetSingleton().Logger.LogLevel == LogLevel.Debug)
                    {
                        var msg = "ReturnCode:" + response.StatusCode + ", Url: " + url;
                        LoggerWacPlugin.GetSingleton().Logger.Info(msg);
                    }                    
                }

                LoggerWacPlugin.GetSingleton().Logger.Debug("ReturnBody:" + response.Body.ToString());
                return response;
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Error("Request Exception Message: {0}, {1}", url, e.Message);
                LoggerWacPlugin.GetSingleton().Logger.Error("Request Exception Stack: {0}", e.StackTrace);
            }
            // Reached only after an exception. The caller gets a helper built with nulls instead
            // of the exception, so it must detect the failure from the returned object.
            return new HttpResponseHelper(null, method, url, null);
        }

        /// <summary>
        /// Deep-clones the body and replaces the value of every Password property, matched in any
        /// case and at any depth, with asterisks. The caller's object is left unchanged.
        /// </summary>
        private static string MaskSecrets(JContainer body)
        {
            JContainer copy = (JContainer)body.DeepClone();
            foreach (JProperty property in copy.Descendants().OfType<JProperty>()
                .Where(p => string.Equals(p.Name, "Password", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                property.Value = "******";
            }
            return copy.ToString();
        }

        public void logoff()
        {
            // Does nothing when not logged in, so calling Dispose after logoff sends no second
            // DELETE.
            if (IsLogined)
            {
                DoJsonRequest(DELETE, this.Headers["Location"]);
                this.IsLogined = false;
            }
        }

        public void Dispose()
        {
            this.logoff();
        }
    }
}
