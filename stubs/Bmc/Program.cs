// BMC stand-in: stands in for the baseboard management controller (BMC) of an Evritra server, which these
// machines lack. It serves what 003_IBMgmtMod reads from a BMC, answered from one data file (server.json):
// Redfish over HTTPS (Redfish.cs, port 443) and CIM-XML over HTTPS (Cim.cs, port 5989), with a self-signed
// certificate made at start.
// Usage: Bmc [--data FILE] [--address 127.0.0.1] [--redfish-port 443] [--cim-port 5989]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Bmc
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>
            {
                ["--data"] = Path.Combine(AppContext.BaseDirectory, "server.json"),
                ["--address"] = "127.0.0.1",
                ["--redfish-port"] = "443",
                ["--cim-port"] = "5989",
            };
            for (int i = 0; i < args.Length; i += 2)
            {
                if (!options.ContainsKey(args[i]) || i + 1 >= args.Length)
                {
                    Console.Error.WriteLine("Usage: Bmc [--data FILE] [--address 127.0.0.1] [--redfish-port 443] [--cim-port 5989]");
                    return 2;
                }
                options[args[i]] = args[i + 1];
            }

            JsonObject data = JsonNode.Parse(File.ReadAllText(options["--data"])).AsObject();
            var address = IPAddress.Parse(options["--address"]);
            int redfishPort = int.Parse(options["--redfish-port"]);
            int cimPort = int.Parse(options["--cim-port"]);
            var redfish = new Redfish(data);
            var cim = new Cim(data);

            X509Certificate2 certificate = CreateCertificate(address);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(address, redfishPort, listen => Https(listen, certificate));
                kestrel.Listen(address, cimPort, listen => Https(listen, certificate));
            });
            var app = builder.Build();
            app.Run(async context =>
            {
                if (context.Connection.LocalPort == cimPort)
                {
                    await cim.Handle(context);
                }
                else
                {
                    await redfish.Handle(context);
                }
                Console.WriteLine("{0} {1} {2} -> {3}", context.Connection.LocalPort, context.Request.Method, context.Request.Path, context.Response.StatusCode);
            });
            // the line is written once both ports listen: a binding that fails ends the program before it
            app.Start();
            Console.WriteLine("BMC stand-in: Redfish https://{0}:{1}/redfish/v1, CIM-XML https://{0}:{2}/cimom, data {3}", address, redfishPort, cimPort, options["--data"]);
            app.WaitForShutdown();
            return 0;
        }

        // The user names and passwords of the data file's accounts whose AccountTypes name the interface.
        internal static List<(string User, string Password)> Accounts(JsonObject data, string accountType)
        {
            return data["accounts"].AsArray().Where(a => a["AccountTypes"].AsArray().Any(t => (string)t == accountType))
                .Select(a => ((string)a["UserName"], (string)a["Password"])).ToList();
        }

        // HTTP/1.1 as a BMC speaks it (header names keep their spelling, e.g. X-Auth-Token).
        private static void Https(ListenOptions listen, X509Certificate2 certificate)
        {
            listen.Protocols = HttpProtocols.Http1;
            listen.UseHttps(certificate);
        }

        private static X509Certificate2 CreateCertificate(IPAddress address)
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + address, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(address);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }
    }
}
