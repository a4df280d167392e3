/*
 * Runs a loopback HttpListener that echoes each request as JSON, and drives the project's
 * HttpClient against it to check request building and response parsing. The constructor picks a
 * free port, starts listening and runs the serve loop in the background. Dispose closes the
 * listener, which ends that loop. One test checks method, path, headers, JSON body and status
 * codes. The other checks cookie and attachment-name parsing of the /export answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Evritra.Server.Honolulu.Common.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IBMgmt.Tests.Common
{
    public class HttpClientTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly int _port;

        public HttpClientTests()
        {
            // Binding to port 0 lets the system choose a free port. The probe is then stopped so
            // the HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Start();
            Task.Run(_serve);
        }

        // echoes the request as JSON; /missing answers 404
        private async Task _serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once Dispose closes the listener, and returning ends the
                // background loop.
                try { ctx = await _listener.GetContextAsync(); } catch (Exception) { return; }
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                // Every path except /missing answers 201 rather than 200, so the test knows the
                // status came from this server.
                ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/missing" ? 404 : 201;
                ctx.Response.AddHeader("X-Auth-Token", "token-1");
                if (ctx.Request.Url.AbsolutePath == "/export")
                {
                    // "flag" has no '=' and session is sent twice. The test expects flag to be
                    // dropped, id to keep its trailing "==", and the later session value to win.
                    foreach (string cookie in new[] { "flag", "id=YWJjZA==; Path=/", "session=old", "session=new" })
                        ctx.Response.Headers.Add("Set-Cookie", cookie);
                    // The quoted filename is followed by another parameter. The parsed FileName
                    // must be just ffdc.tgz, without quotes.
                    ctx.Response.AddHeader("Content-Disposition", "attachment; filename=\"ffdc.tgz\"; size=2");
                }
                byte[] answer = Encoding.UTF8.GetBytes(new JObject
                {
                    { "method", ctx.Request.HttpMethod },
                    { "path", ctx.Request.Url.AbsolutePath },
                    { "token", ctx.Request.Headers["X-Auth-Token"] },
                    { "contentType", ctx.Request.ContentType },
                    { "body", body },
                }.ToString());
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        [Fact]
        public void L12_JsonRequestWithHeadersAndResponse()
        {
            var client = new HttpClient { Host = "127.0.0.1", Port = _port, Https = false };
            client.SetHeader("X-Auth-Token", "abc");

            // The path has no leading slash, and the echoed path shows the client adds one.
            var r = client.DoJsonRequest(HttpClient.POST, "redfish/v1/SessionService/Sessions", new JObject { { "UserName", "u" } });

            Assert.Equal(201, r.StatusCode);
            Assert.Equal("token-1", r.Headers["X-Auth-Token"]);
            Assert.Equal("POST", (string)r.JObjectBody["method"]);
            Assert.Equal("/redfish/v1/SessionService/Sessions", (string)r.JObjectBody["path"]);
            Assert.Equal("abc", (string)r.JObjectBody["token"]);
            Assert.StartsWith("application/json", (string)r.JObjectBody["contentType"]);
            Assert.Equal("u", (string)JObject.Parse((string)r.JObjectBody["body"])["UserName"]);

            // A 404 comes back as a response with its status code rather than as an exception.
            var missing = client.DoRequest(HttpClient.GET, "/missing");
            Assert.Equal(404, missing.StatusCode);
            Assert.Equal(HttpClient.GET, missing.Method);
        }

        [Fact]
        public void L12_CookiesAndAttachmentNameOfAResponse()
        {
            var r = new HttpClient { Host = "127.0.0.1", Port = _port, Https = false }.DoRequest(HttpClient.GET, "/export");

            Assert.Equal("YWJjZA==", r.GetCookieValue("id"));
            Assert.Equal(new Dictionary<string, string> { { "id", "YWJjZA==" }, { "session", "new" } }, r.Cookies);
            Assert.Equal("ffdc.tgz", r.FileName);
        }
    }
}
