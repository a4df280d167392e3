using Evritra.Server.Honolulu.Common.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Evritra.Server.Honolulu.Common.Net
{
    [Serializable]
    public class HttpResponseHelper
    {
        /// <summary>
        /// Wrap the response message with HttpResponseHelper.
        /// </summary>
        /// <param name="webResponse">The response message of WebClient</param>
        /// <param name="method"></param>
        /// <param name="URL">The URL of the request</param>
        /// <param name="outStream">Stream to contain the body of the response. It may be a fill stream, e.g. MemoryStream</param>
        public HttpResponseHelper(HttpResponseMessage webResponse, String method, String URL, Stream outStream = null)
        {
            // These are set before the null check, so Method and RequestURI are valid even without
            // a response.
            this._method = method;
            this._requestURL = URL;

            this._webResponse = webResponse;
            if (webResponse is null)
                return;

            // Only the headers are used here, so this does not depend on the body being loaded.
            _filename = _getFileName();

            // The body is consumed in the constructor; afterwards it cannot be read again from
            // Response.Content.
            _loadResponse(webResponse, outStream);
        }

        private String _method;
        private String _requestURL;
        private HttpResponseMessage _webResponse;
        // content of response body in byte array
        private Byte[] _rawBody;
        // content of response body in string
        private String _body;
        // content of the response body in JToken if the it is a valid JSON
        private JToken _jsonBody;
        // file name of attachment
        private String _filename;

       
        public String Method
        {
            get { return _method; }
        }

        public String RequestURI
        {
            get { return _requestURL; }
        }

        public int StatusCode
        {
            // 0 means there was no response.
            get { return (_webResponse != null ? (int)_webResponse.StatusCode : 0); }
        }

        public String StatusDescription
        {
            // This is the name of the enum value (e.g. "NotFound"), not the server's reason
            // phrase.
            get { return (_webResponse != null ? _webResponse.StatusCode.ToString() : String.Empty); }
        }


        public String FileName
        {
            get { return _filename; }
        }

        /// <summary>
        /// File content in byte array.
        /// </summary>
        public Byte[] RawBody
        {
            get { return _rawBody; }
        }  


        /// <summary>
        /// Returns the value of the first of the names present. Lookups are case-sensitive, because
        /// Headers uses the default comparer.
        /// </summary>
        public String GetHeader(params String[] headerNames)
        {
            if (_webResponse is null) 
                return null;

            String headerValue = null;

            if (headerNames is null)
                return null;

            // optimization for single name case
            if (headerNames.Count() == 1)
            {
                // A single null name throws an ArgumentNullException; an empty array returns null.
                Headers.TryGetValue(headerNames.FirstOrDefault(), out headerValue);
            }
            else
            {
                // Headers builds a new dictionary on every access, so each name tried rebuilds it.
                foreach(var name in headerNames)
                {
                    Headers.TryGetValue(name, out headerValue);
                    if (headerValue != null)
                    {
                        break;
                    }
                }
            }

            return headerValue;
        }

        /// <summary>
        /// Response headers thhat is a combination of Response.Headers and Response.Content.Headers.
        /// </summary>
        public Dictionary<String, String> Headers
        {
            get
            {
                if (_webResponse == null)
                {
                    return null;
                }
                
                // Each name appears in only one of the two collections, so the keys do not
                // collide. Multiple values become one string joined with ", ".
                return _webResponse.Headers.Union(_webResponse.Content.Headers).
                    ToDictionary(k => k.Key.ToString(), v => String.Join(", ", v.Value));
            }
        }


        public Cookie GetCookie(String cookieName)
        {
            if (_webResponse != null)
            {
                IEnumerable<String> values;
                // Set-Cookie is read from the raw headers, one value per cookie, not from the
                // joined string in Headers.
                _webResponse.Headers.TryGetValues("Set-Cookie", out values);

                if (values is null) return null;

                foreach (string item in values)
                {
                    // Only the part before the first ';' (name=value) is used, so attributes are
                    // ignored. The split is at the first '=', so the value may itself contain '='.
                    String[] parts = item.Split(';')[0].Split('=', 2);
                    if (parts.Length < 2) continue; // no name=value: ignored, as a client does
                    // The Cookie constructor throws a CookieException for an invalid name, e.g. an
                    // empty one.
                    Cookie _cookie = new Cookie(parts[0], parts[1]);
                    // The name matches case-insensitively and the first match wins, whereas
                    // Cookies keeps the last one.
                    if (String.Compare(_cookie.Name, cookieName, true) == 0)
                    {
                        return _cookie;
                    }
                }
            }

            return null;

        }

        /// <summary>
        /// Get the value of a cookie
        /// </summary>
        /// <param name="cookieName">cookie name </param>
        /// <returns>value of the cookie. null when no cookie of the specific name</returns>
        public String GetCookieValue(String cookieName)
        {
            var cookie = GetCookie(cookieName);
            return cookie != null ? cookie.Value : null;
        }

        /// <summary>
        /// Get the cookies
        /// </summary>
        public Dictionary<String, String> Cookies
        {
            get
            {
                if (_webResponse == null)
                {
                    return null;
                }

                IEnumerable<String> values;
                _webResponse.Headers.TryGetValues("Set-Cookie", out values);
                if (values is null) return null;

                Dictionary<string, string> cookies = new Dictionary<string, string>();
                foreach (string item in values)
                {
                    String[] parts = item.Split(';')[0].Split('=', 2);
                    if (parts.Length < 2) continue; // no name=value: ignored, as a client does
                    cookies[parts[0]] = parts[1]; // a later cookie of the same name replaces the earlier one
                }
                return cookies;

            }
        }

        /// <summary>
        /// Get the body in string format of the response.
        /// The body is decompressed from gzip or deflate format
        /// </summary>
        public String Body
        {
            get
            {
                // Empty when there was no response or when the body was written to an outStream.
                return _body ?? String.Empty;
            }
        }

        /// <summary>
        /// Get the body in JToken format of the response.
        /// When the response is a valid JSON, JsonBody = loadJToken(Body), otherwise it is null
        /// </summary>
        public JToken JsonBody
        {
            get
            {
                // Null when the body is not JSON or was written to an outStream.
                return _jsonBody;
            }
        }

        /// <summary>
        /// Get the body in JObject format..
        /// When the response is a valid JSON object, JObjectBody contains the body
        /// When the response is a valid JSON array, JObjectBody is null
        /// </summary>
        public JObject JObjectBody {
            get { return _jsonBody as JObject; }
        }

        /// <summary>
        /// When the response is a valid JSON array, JsonArrayBody contains the body
        /// When the response is a valid JSON JObject, JsonArrayBody is null
        /// </summary>
        public JArray JArrayBody
        {
            get { return _jsonBody as JArray; }
        }

        /// <summary>
        /// Get the original WebResponse object
        /// </summary>
        public HttpResponseMessage Response
        {
            get
            {
                return _webResponse;
            }
        }

        /// <summary>
        /// Get the request URI messge for the response.
        /// When the request contains a redirection, the URI messge is amended.
        /// When the URI contains escape characters, the URI message raw content is recovered.
        /// To get uri messge which is transfered to the media service, 
        /// <code> 
        /// String URI = response.ResponseURI.GetComponents(UriComponents.Scheme | UriComponents.Host
        ///              | UriComponents.Port | UriComponents.PathAndQuery, UriFormat.Unescaped);
        /// </code>
        /// </summary>
        public Uri ResponseURI
        {
            get
            {
                // After redirects, the request message carries the final URI.
                return (_webResponse != null ? _webResponse.RequestMessage.RequestUri : null);
            }
        }

        public delegate void FuncWriter(String msg, params object[] args);

        /// <summary>
        /// Dump the response
        /// </summary>
        /// <param name="writer">A FuncWriter</param>
        public void Dump(FuncWriter writer = null)
        {
            // Without a writer, the output goes to the debug log.
            if (writer == null) writer = LoggerWacPlugin.GetSingleton().Logger.Debug;

            try
            {
                writer("----------------------------------------------------------------------------");
                writer(String.Format("{0} {1}", this.Method, this.RequestURI));
                writer("----------------------------------------------------------------------------");
                writer(String.Format("{0} - {1}", this.StatusCode, this.StatusDescription));
                writer("--------Body--------");
                writer(this.Body);
                if (this.Cookies != null)
                {
                    writer("--------Cookies--------");
                    foreach (var p in this.Cookies)
                    {
                        writer(String.Format("{0} = {1}", p.Key, p.Value));
                    }
                }
                if (this.Headers != null)
                {
                    writer("--------Headers--------");
                    foreach (var p in this.Headers)
                    {
                        writer(String.Format("{0} = {1}", p.Key, p.Value));
                    }
                }
            }
            catch (Exception)
            {
                // No response
            }

        }

        #region private



        /// <summary>
        /// Load the contents of a WebResponse object.
        /// </summary>
        /// <param name="webResponse"></param>
        /// <param name="outStream">When outStream is null(default, the response is read into memory, otherwise it flushes to this stream)</param>
        private void _loadResponse(HttpResponseMessage webResponse, Stream outStream = null)
        {
            var content = webResponse.Content;
            var stream = content.ReadAsStreamAsync().GetAwaiter().GetResult();
            if (stream is null) return;

            try
            {
                // Only one encoding layer is decoded, and gzip is checked before deflate.
                if (content.Headers.ContentEncoding.Select(x=>x.ToLower()).Contains("gzip"))
                    stream = new GZipStream(stream, CompressionMode.Decompress);
                else if (content.Headers.ContentEncoding.Select(x => x.ToLower()).Contains("deflate"))
                    stream = new DeflateStream(stream, CompressionMode.Decompress);

                // With an outStream, RawBody, Body and JsonBody stay unset.
                if (outStream != null)
                {
                    stream.CopyTo(outStream);
                    return;
                }

                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    // The raw bytes are taken first; the stream is then rewound so it can be read
                    // again as text.
                    _rawBody = ms.ToArray();

                    ms.Seek(0, SeekOrigin.Begin);
                    // StreamReader takes the encoding from a BOM, else UTF-8; the charset header
                    // is not consulted.
                    using (StreamReader reader = new StreamReader(ms))
                    {
                        _body = reader.ReadToEnd();
                    }
                }
               
                // trying to parse the body as JSON
                try
                {
                    // When parsing fails, JsonBody stays null.
                    _jsonBody = JsonUtil.loadJToken(Body);
                }
                catch (Exception) { }
                
            }
            finally
            {
                // Closing a GZip or Deflate wrapper also closes the content stream under it.
                stream.Close();
                stream.Dispose();
            }            
        }

        private String _getFileName()
        {
            // Several spellings are tried because Headers lookups are case-sensitive.
            String strHeader = GetHeader("Content-Disposition", "ContentDisposition", "contentDisposition");
            if (strHeader != null)
            {
                // This matches only a lowercase "attachment;"; "inline" or other casings give
                // null. The name ends at a quote or ';'.
                string r = @"attachment;\s*filename=\s*""?([^"";]+)";
                var regex = new Regex(r);
                var matches = regex.Matches(strHeader);
                return matches != null && matches.Count > 0 ? matches[0].Groups[1].Value : null;
            }

            return null;
       
        }

        #endregion
    }
}
