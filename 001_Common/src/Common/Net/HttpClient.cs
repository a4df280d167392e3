/*
 * Sends HTTP requests, downloads files, and extracts one uploaded file from a multipart/form-data
 * body, all on top of System.Net.Http. For each request, _createClient builds a new handler and
 * client, _createRequest builds the message, and _send or _download sends it synchronously, then
 * disposes the client and the request. The instance methods resolve relative URLs against Host,
 * Port and Https and add the shared Headers dictionary. The static methods take the URL as given
 * and send no extra headers. ParseFormDataFile reads the body through the nested buffered reader,
 * which takes header lines and raw file bytes from the same stream in turn.
 */
using Evritra.Server.Honolulu.Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Evritra.Server.Honolulu.Common.Net
{
    /// <summary>
    /// HTTP client of the project: a request returns an HttpResponseHelper.
    /// A request to the Internet (bInternetAccess) goes through the configured HttpProxy and validates the server certificate;
    /// any other request (e.g. to a BMC, whose certificate is self-signed) goes directly and accepts the server certificate.
    /// </summary>
    public class HttpClient
    {
        public const string GET = "GET";
        public const string POST = "POST";
        public const string PATCH = "PATCH";
        public const string DELETE = "DELETE";

        private const int DefaultTimeout = 60000;

        public string Host { get; set; }

        public int Port { get; set; }

        public bool Https { get; set; }

        /// <summary>
        /// Names compare case-insensitively, so setting "content-type" after "Content-Type"
        /// replaces the same entry instead of adding a second header.
        /// </summary>
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void SetHeader(string name, string value)
        {
            Headers[name] = value;
        }

        public string GetFullUrl(string url)
        {
            if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                return url;
            }
            var baseUri = new UriBuilder(Https ? "https" : "http", Host, Port > 0 ? Port : -1).Uri;
            return new Uri(baseUri, url.TrimStart('/')).ToString();
        }

        public HttpResponseHelper DoJsonRequest(string method, string url, JContainer jbody = null, int timeout = DefaultTimeout,
            RequestPreAction requestPreAction = null, bool bInternetAccess = false)
        {
            // The content type stays "application/json" even with a null body, so _createRequest
            // still adds the JSON Accept header.
            return DoRequest(method, url, jbody == null ? null : jbody.ToString(Formatting.None), "application/json", timeout, requestPreAction, bInternetAccess);
        }

        public HttpResponseHelper DoRequest(string method, string url, string body = null, string contentType = null, int timeout = DefaultTimeout,
            RequestPreAction requestPreAction = null, bool bInternetAccess = false)
        {
            return _send(method, GetFullUrl(url), body, contentType, timeout, Headers, requestPreAction, bInternetAccess, null);
        }

        /// <summary>
        /// Download a file with this client's headers.
        /// </summary>
        /// <returns>the number of bytes written</returns>
        public long DownloadFile(string url, string filePath, int timeout = DefaultTimeout, bool bInternetAccess = false, bool bOverwrite = true)
        {
            return _download(GetFullUrl(url), filePath, timeout, Headers, bInternetAccess, bOverwrite);
        }

        public static HttpResponseHelper RequestUrl(string method, string url, string body = null, string contentType = null, int timeout = DefaultTimeout)
        {
            // No Host is applied here, so the URL must already be absolute; it is sent as an
            // Internet request with no extra headers.
            return _send(method, url, body, contentType, timeout, null, null, true, null);
        }

        /// <summary>
        /// Download a file from the Internet.
        /// </summary>
        /// <returns>the number of bytes written</returns>
        public static long DownloadFileEx(string url, string filePath, int timeout = 10 * DefaultTimeout, bool bInternetAccess = true)
        {
            // The default timeout is ten times DefaultTimeout, 600000 ms, and an existing file at
            // filePath is always overwritten.
            return _download(url, filePath, timeout, null, bInternetAccess, true);
        }

        /// <summary>
        /// Test whether the URL answers, through the proxy when one is given.
        /// </summary>
        /// <returns>String.Empty when the server answered, else the error message</returns>
        public static string TestConnection(string url, IWebProxy proxy, int timeout = 0, bool bInternetAccess = true)
        {
            // Any failure, including a timeout, is caught; the caller gets the inner exception's
            // message when there is one, else the exception's own.
            try
            {
                // no proxy given: none (an empty WebProxy bypasses every address), not the configured one
                using (_send(GET, url, null, null, timeout > 0 ? timeout : DefaultTimeout, null, null, bInternetAccess, proxy ?? new WebProxy()).Response)
                {
                    // The response is disposed at once; the connection counts as working whenever
                    // Send returns, whatever the status code.
                    return String.Empty;
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn("Connection test to {0} failed: {1}", url, e.Message);
                return (e.InnerException ?? e).Message;
            }
        }

        /// <summary>
        /// An Internet request with no proxy given uses the configured one. Any other request keeps
        /// the proxy it was given, which is null from every caller except TestConnection, and
        /// accepts any server certificate.
        /// </summary>
        private static System.Net.Http.HttpClient _createClient(int timeout, bool bInternetAccess, IWebProxy proxy)
        {
            var handler = new HttpClientHandler();
            if (bInternetAccess)
            {
                proxy = proxy ?? HttpProxy.GetSingleton().getWebProxy();
            }
            else
            {
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }
            // With a null proxy UseProxy is false, so the request goes directly instead of through
            // a system default proxy.
            handler.UseProxy = proxy != null;
            handler.Proxy = proxy;
            // A timeout of zero or less falls back to DefaultTimeout, 60000 ms.
            return new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeout > 0 ? timeout : DefaultTimeout) };
        }

        private static HttpRequestMessage _createRequest(string method, string url, string body, string contentType, IDictionary<string, string> headers,
            RequestPreAction requestPreAction)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // Added without validation, so values that the typed header classes would
                    // reject are still sent as given.
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            if (body != null)
            {
                // StringContent first sets a text/plain type with a UTF-8 charset, which the next
                // line replaces. The final Content-Type therefore carries a charset only if
                // contentType names one, and it is "text/plain" when contentType is null.
                request.Content = new StringContent(body, Encoding.UTF8);
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType ?? "text/plain");
            }
            // Checked even when there is no body, so a JSON GET still sends Accept:
            // application/json.
            if (contentType != null && contentType.Contains("json"))
            {
                request.Headers.Accept.ParseAdd("application/json");
            }
            // Invoked last and by reference, so the action sees the final headers and body and may
            // replace the whole request message.
            requestPreAction?.Invoke(ref request);
            return request;
        }

        private static HttpResponseHelper _send(string method, string url, string body, string contentType, int timeout, IDictionary<string, string> headers,
            RequestPreAction requestPreAction, bool bInternetAccess, IWebProxy proxy)
        {
            using (var client = _createClient(timeout, bInternetAccess, proxy))
            using (var request = _createRequest(method, url, body, contentType, headers, requestPreAction))
            {
                // Send without a completion option reads the whole body before returning, so the
                // response remains usable after the client and the request are disposed.
                return new HttpResponseHelper(client.Send(request), method, url);
            }
        }

        private static long _download(string url, string filePath, int timeout, IDictionary<string, string> headers, bool bInternetAccess, bool bOverwrite)
        {
            using (var client = _createClient(timeout, bInternetAccess, null))
            using (var request = _createRequest(GET, url, null, null, headers, null))
            using (var response = client.Send(request, HttpCompletionOption.ResponseHeadersRead))
            {
                // Checked before the file is opened, so a failed download leaves any existing file
                // at filePath untouched.
                if (!response.IsSuccessStatusCode)
                {
                    throw new WebException(string.Format("Failed to download {0}: {1} {2}", url, (int)response.StatusCode, response.StatusCode));
                }
                // Without bOverwrite, CreateNew throws an IOException when filePath already
                // exists.
                using (var file = new FileStream(filePath, bOverwrite ? FileMode.Create : FileMode.CreateNew))
                {
                    new HttpResponseHelper(response, GET, url, file);
                    // The length is read after the helper has been given the stream and before the
                    // stream is closed.
                    return file.Length;
                }
            }
        }

        /// <summary>
        /// Save the file of a form field from a multipart/form-data body into a temporary file.
        /// </summary>
        /// <param name="httpStream">the body, starting with its boundary line</param>
        /// <param name="formName">the name of the form field that holds the file</param>
        /// <returns>the temporary file path and the file name the client gave</returns>
        public static Tuple<string, string> ParseFormDataFile(Stream httpStream, string formName)
        {
            var reader = new _FormDataReader(httpStream);
            // The first line must be the boundary line, such as "--abc".
            string boundaryLine = reader.ReadLine();
            if (string.IsNullOrEmpty(boundaryLine) || !boundaryLine.StartsWith("--"))
            {
                throw new InvalidFormDataException("The multipart/form-data body does not start with a boundary.");
            }
            // The CRLF before each later boundary belongs to the delimiter, so a part's data ends
            // without it. With the boundary line "--abc" the delimiter is "\r\n--abc", 7 bytes.
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n" + boundaryLine);

            while (true)
            {
                var entry = new HttpRequestBodyEntry() { type = HttpRequestBodyEntry.DataType_String };
                // Reads the part's header lines up to the blank line that ends them, or to the end
                // of the stream, where ReadLine returns null.
                for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                {
                    if (line.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: a line ending in form-data; name="upload"; filename="fw.bin"
                        // gives the name "upload" and the filename "fw.bin".
                        entry.name = _headerParameter(line, "name");
                        entry.filename = _headerParameter(line, "filename");
                    }
                }

                // The field name compares case-insensitively, and a part counts as the file only
                // if it has a filename parameter, even an empty one.
                bool found = formName.Equals(entry.name, StringComparison.OrdinalIgnoreCase) && entry.filename != null;
                if (found)
                {
                    entry.type = HttpRequestBodyEntry.DataType_File;
                    entry.data = AppConfig.GetTempFileName();
                }
                bool closed;
                // Parts that are not the file are copied to Stream.Null, which discards their
                // bytes while moving the reader past them.
                using (Stream output = found ? new FileStream(entry.data, FileMode.Create) : Stream.Null)
                {
                    closed = reader.CopyUntil(delimiter, output);
                }
                if (found)
                {
                    if (!closed)
                    {
                        // A body that ends inside the file leaves no partial temporary file
                        // behind.
                        File.Delete(entry.data);
                        throw new InvalidFormDataException(string.Format("The multipart/form-data body ends inside the file {0}.", formName));
                    }
                    // Path.GetFileName drops any directory part that the client put in the
                    // filename.
                    return Tuple.Create(entry.data, Path.GetFileName(entry.filename));
                }
                // after a delimiter comes "--" at the end of the body, else the line break before the next part's headers
                if (!closed || (reader.ReadLine() ?? "--").StartsWith("--"))
                {
                    throw new InvalidFormDataException(string.Format("The multipart/form-data body has no file named {0}.", formName));
                }
            }
        }

        private static string _headerParameter(string header, string name)
        {
            // A parameter must follow the start of the header or a semicolon, so a lookup of
            // "name" does not match inside "filename". The value runs to the next quote or
            // semicolon, and the quotes are optional.
            var match = System.Text.RegularExpressions.Regex.Match(header, "(?:^|;)\\s*" + name + "=\"?([^\";]*)\"?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Keeps unread bytes in _buffer between _start and _end, so that ReadLine and CopyUntil
        /// can alternate on one stream without losing bytes that were read ahead.
        /// </summary>
        private class _FormDataReader
        {
            private readonly Stream _stream;
            private readonly byte[] _buffer = new byte[81920];
            private int _start = 0;
            private int _end = 0;

            public _FormDataReader(Stream stream)
            {
                _stream = stream;
            }

            private bool _fill()
            {
                // Moves the unread bytes to the front so that the whole free tail can be filled.
                if (_start > 0)
                {
                    Array.Copy(_buffer, _start, _buffer, 0, _end - _start);
                    _end -= _start;
                    _start = 0;
                }
                // After compaction _end equals the buffer length only when all 81920 bytes are
                // unread; then nothing is read and false is returned, just as at the end of the
                // stream.
                int n = _end < _buffer.Length ? _stream.Read(_buffer, _end, _buffer.Length - _end) : 0;
                _end += n;
                return n > 0;
            }

            public string ReadLine()
            {
                var line = new List<byte>();
                while (true)
                {
                    if (_start == _end && !_fill())
                    {
                        // At the end of the stream the partial line is returned, or null when no
                        // byte was left.
                        return line.Count > 0 ? Encoding.UTF8.GetString(line.ToArray()) : null;
                    }
                    byte b = _buffer[_start++];
                    if (b == '\n')
                    {
                        // The whole line is decoded at once, so multibyte UTF-8 characters are
                        // never split.
                        return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
                    }
                    line.Add(b);
                }
            }

            /// <summary>
            /// Copy the bytes up to the delimiter into the output and skip the delimiter.
            /// </summary>
            /// <returns>false when the stream ended before the delimiter</returns>
            public bool CopyUntil(byte[] delimiter, Stream output)
            {
                while (true)
                {
                    int index = _buffer.AsSpan(_start, _end - _start).IndexOf(delimiter);
                    if (index >= 0)
                    {
                        output.Write(_buffer, _start, index);
                        _start += index + delimiter.Length;
                        return true;
                    }
                    // Bytes before the last delimiter.Length - 1 cannot start a delimiter, so they
                    // are written; the rest are kept in case a delimiter is split across two
                    // reads. Example: 100 unread bytes and the 7-byte delimiter write 94 bytes and
                    // keep 6.
                    int safe = Math.Max(0, _end - _start - delimiter.Length + 1);
                    output.Write(_buffer, _start, safe);
                    _start += safe;
                    if (!_fill())
                    {
                        // At the end of the stream the kept tail is data, not a delimiter, so it
                        // is written before returning false.
                        output.Write(_buffer, _start, _end - _start);
                        _start = _end;
                        return false;
                    }
                }
            }
        }
    }
}
