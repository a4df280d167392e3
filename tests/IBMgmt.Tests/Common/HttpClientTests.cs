using System;
using System.IO;
using System.Linq;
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
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Start();
            Task.Run(_serve);
        }

        // echoes the request as JSON; /file answers a file attachment; /missing answers 404
        private async Task _serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch (Exception) { return; }
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                byte[] answer;
                if (ctx.Request.Url.AbsolutePath == "/file")
                {
                    ctx.Response.AddHeader("Content-Disposition", "attachment; filename=data.bin");
                    answer = Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray();
                }
                else
                {
                    ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/missing" ? 404 : 201;
                    ctx.Response.AddHeader("X-Auth-Token", "token-1");
                    answer = Encoding.UTF8.GetBytes(new JObject
                    {
                        { "method", ctx.Request.HttpMethod },
                        { "path", ctx.Request.Url.AbsolutePath },
                        { "token", ctx.Request.Headers["X-Auth-Token"] },
                        { "contentType", ctx.Request.ContentType },
                        { "body", body },
                    }.ToString());
                }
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

            var r = client.DoJsonRequest(HttpClient.POST, "redfish/v1/SessionService/Sessions", new JObject { { "UserName", "u" } });

            Assert.Equal(201, r.StatusCode);
            Assert.Equal("token-1", r.Headers["X-Auth-Token"]);
            Assert.Equal("POST", (string)r.JObjectBody["method"]);
            Assert.Equal("/redfish/v1/SessionService/Sessions", (string)r.JObjectBody["path"]);
            Assert.Equal("abc", (string)r.JObjectBody["token"]);
            Assert.StartsWith("application/json", (string)r.JObjectBody["contentType"]);
            Assert.Equal("u", (string)JObject.Parse((string)r.JObjectBody["body"])["UserName"]);

            var missing = client.DoRequest(HttpClient.GET, "/missing");
            Assert.Equal(404, missing.StatusCode);
            Assert.Equal(HttpClient.GET, missing.Method);
        }

        [Fact]
        public void L12_DownloadsAFileAndFailsOnAnErrorStatus()
        {
            var client = new HttpClient { Host = "127.0.0.1", Port = _port };
            string dir = Directory.CreateTempSubdirectory().FullName;
            string path = Path.Combine(dir, "data.bin");

            long size = client.DownloadFile(client.GetFullUrl("/file"), path, 10000, false, true);

            Assert.Equal(100000, size);
            Assert.Equal(Enumerable.Range(0, 100000).Select(i => (byte)i), File.ReadAllBytes(path));
            Assert.Throws<WebException>(() => HttpClient.DownloadFileEx($"http://127.0.0.1:{_port}/missing", path, 10000, false));
        }

        [Fact]
        public void L12_ConnectionTestReportsReachableAndUnreachable()
        {
            Assert.Equal(string.Empty, HttpClient.TestConnection($"http://127.0.0.1:{_port}/missing", null, 5000, false));
            _listener.Stop();
            Assert.NotEmpty(HttpClient.TestConnection($"http://127.0.0.1:{_port}/", null, 5000, false));
        }

        [Fact]
        public void L12_ParsesTheFileOfAFormField()
        {
            string boundary = "----b0undary";
            byte[] content = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray();
            var ms = new MemoryStream();
            void write(string s) { var b = Encoding.ASCII.GetBytes(s); ms.Write(b, 0, b.Length); }
            write($"--{boundary}\r\nContent-Disposition: form-data; name=\"guid\"\r\n\r\n1234\r\n");
            write($"--{boundary}\r\nContent-Disposition: form-data; name=\"lxci_file\"; filename=\"pkg.zip\"\r\nContent-Type: application/zip\r\n\r\n");
            ms.Write(content, 0, content.Length);
            write($"\r\n--{boundary}--\r\n");

            ms.Position = 0;
            var file = HttpClient.ParseFormDataFile(ms, "lxci_file");
            Assert.Equal("pkg.zip", file.Item2);
            Assert.Equal(content, File.ReadAllBytes(file.Item1));

            ms.Position = 0;
            Assert.Throws<InvalidFormDataException>(() => HttpClient.ParseFormDataFile(ms, "other"));
            Assert.Throws<InvalidFormDataException>(() => HttpClient.ParseFormDataFile(new MemoryStream(Encoding.ASCII.GetBytes("no boundary")), "lxci_file"));
        }
    }
}
