// Support-site stand-in: stands in for the vendor's support web site, which these machines can't reach. It answers
// what 001 asks of it: on support.vendor.example the ContentService SearchDrivers query of ESupport.cs (Catalog.cs),
// on download.vendor.example the files of the update packages it lists and the bundled-data update zip of
// AppUpdate.cs (servers/<payloadName>.zip), all from one folder. HTTPS on port 443 with the certificate setup.sh
// makes and this machine trusts; HTTP on port 80 too (ESupport tests its access to http://download.vendor.example).
// The host names reach it through this machine's hosts file (setup.sh), at 127.0.0.2 by default.
// Usage: SupportSite [--folder DIR] [--address 127.0.0.2] [--https-port 443] [--http-port 80] [--cert FILE] [--key FILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportSite
{
    public static class Program
    {
        public const string SearchPath = "/services/ContentService/SearchDrivers";
        public const string DownloadUrl = "https://download.vendor.example/";

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>
            {
                ["--folder"] = Path.Combine(AppContext.BaseDirectory, "sample"),
                ["--address"] = "127.0.0.2",
                ["--https-port"] = "443",
                ["--http-port"] = "80",
                ["--cert"] = "/etc/ibmgmt-support-site/site.crt",
                ["--key"] = "/etc/ibmgmt-support-site/site.key",
            };
            for (int i = 0; i < args.Length; i += 2)
            {
                if (!options.ContainsKey(args[i]) || i + 1 >= args.Length)
                {
                    Console.Error.WriteLine("Usage: SupportSite [--folder DIR] [--address 127.0.0.2] [--https-port 443] [--http-port 80] [--cert FILE] [--key FILE]");
                    return 2;
                }
                options[args[i]] = args[i + 1];
            }
            if (!File.Exists(options["--cert"]) || !File.Exists(options["--key"]))
            {
                Console.Error.WriteLine("No certificate {0} / key {1}: run stubs/SupportSite/setup.sh as root first", options["--cert"], options["--key"]);
                return 3;
            }

            string folder = Path.GetFullPath(options["--folder"]);
            var catalog = new Catalog(folder, DownloadUrl);
            var address = IPAddress.Parse(options["--address"]);
            int httpsPort = int.Parse(options["--https-port"]);
            var certificate = X509Certificate2.CreateFromPemFile(options["--cert"], options["--key"]);

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(address, httpsPort, listen =>
                {
                    listen.Protocols = HttpProtocols.Http1;
                    listen.UseHttps(certificate);
                });
                kestrel.Listen(address, int.Parse(options["--http-port"]), listen => listen.Protocols = HttpProtocols.Http1);
            });
            var app = builder.Build();
            app.Run(async context =>
            {
                if (HttpMethods.IsPost(context.Request.Method) && context.Request.Path.Equals(SearchPath, StringComparison.OrdinalIgnoreCase))
                {
                    string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                    JObject answer;
                    try
                    {
                        answer = catalog.Search(JObject.Parse(body));
                    }
                    catch (JsonException e)
                    {
                        answer = Catalog.Error("Invalid request: " + e.Message);
                    }
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsync(answer.ToString(Formatting.None));
                }
                else if (HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method))
                {
                    await Download(context, folder);
                }
                else
                {
                    context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                }
                Console.WriteLine("{0} {1}{2} -> {3}", context.Request.Method, context.Request.Host, context.Request.Path, context.Response.StatusCode);
            });
            app.Start();
            Console.WriteLine("Support-site stand-in: https://{0}:{1} and http://{0}:{2}, folder {3}", address, httpsPort, options["--http-port"], folder);
            app.WaitForShutdown();
            return 0;
        }

        // A file of the folder by its path under it; "/" answers a short page (what a browser or a connection test sees).
        private static async Task Download(HttpContext context, string folder)
        {
            string relative = Uri.UnescapeDataString(context.Request.Path.Value ?? "/").TrimStart('/');
            string path = Path.GetFullPath(Path.Combine(folder, relative));
            if (relative.Length == 0)
            {
                context.Response.ContentType = "text/plain";
                await context.Response.WriteAsync("Support site stand-in\n");
            }
            else if (path.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(path))
            {
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength = new FileInfo(path).Length;
                if (HttpMethods.IsGet(context.Request.Method))
                {
                    await context.Response.SendFileAsync(path);
                }
            }
            else
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
            }
        }
    }
}
