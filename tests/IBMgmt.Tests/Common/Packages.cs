/*
 * Test helpers that write update packages, upload bodies and shared configuration into folders.
 * Packages writes each package's metadata next to a small ASCII payload, with checksum fields
 * computed from that payload unless a caller passes a value that will not match. Rollup writes its
 * micro packages first and then an index pointing at their inventories. AppDataCollection defines
 * the xUnit collection for tests that share the app data folder, and resets or loads the
 * repository folder and server types singleton those tests use.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Repository;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IBMgmt.Tests.Common
{
    /// <summary>
    /// Writes update packages as the vendor ships them: the legacy XML metadata, or the JSON index, inventory and
    /// signature files (with "micro" packages for a roll-up), each with its payload.
    /// </summary>
    internal static class Packages
    {
        /// <summary>
        /// Each call creates a new, uniquely named temporary folder.
        /// </summary>
        public static string NewDir() => Directory.CreateTempSubdirectory("ibmgmt").FullName;

        /// <summary>
        /// Checksums are written in lowercase hex.
        /// </summary>
        public static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

        /// <summary>A multipart/form-data body as a browser uploads a file</summary>
        public static MemoryStream Multipart(string field, string fileName, byte[] content)
        {
            var ms = new MemoryStream();
            // Headers are written as ASCII and the content as raw bytes between the header block
            // and the closing boundary. The caller's Content-Type must name the same boundary
            // string.
            void write(string s) { var b = Encoding.ASCII.GetBytes(s); ms.Write(b, 0, b.Length); }
            write($"--b0undary\r\nContent-Disposition: form-data; name=\"{field}\"; filename=\"{fileName}\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            ms.Write(content, 0, content.Length);
            write("\r\n--b0undary--\r\n");
            // The stream is rewound so a reader starts at the first byte of the body.
            ms.Position = 0;
            return ms;
        }

        /// <summary>A legacy package: fixId.xml and its payload fixId.exe, checked by the MD5 in the metadata unless crc is given.</summary>
        public static string Xml(string dir, string fixId, string mt, string version, string category = "XCC", int type = 1,
            string crc = null, string[] preReq = null, string[] driverFiles = null, int os = 0, int crcType = 1, int reboot = 3)
        {
            // The payload text depends only on fixId, so each package gets its own checksum.
            byte[] payload = Encoding.ASCII.GetBytes($"payload of {fixId}");
            File.WriteAllBytes(Path.Combine(dir, fixId + ".exe"), payload);
            // p writes one string property, and a writes an array property with one VALUE per
            // item.
            string p(string n, object v) => $"<PROPERTY NAME=\"{n}\" TYPE=\"string\"><VALUE>{v}</VALUE></PROPERTY>";
            string a(string n, params string[] v) => $"<PROPERTY.ARRAY NAME=\"{n}\"><VALUE.ARRAY>{string.Concat(v.Select(x => $"<VALUE>{x}</VALUE>"))}</VALUE.ARRAY></PROPERTY.ARRAY>";
            // size is the payload length in kilobytes rounded up: "payload of X" is 12 bytes, and
            // 12 / 1024 + 1 = 1. buildNumber drops the dots, so "1.20" becomes "B120". preReq and
            // driverFiles are written only when they are given.
            string xml = "<?xml version=\"1.0\"?><INSTANCE CLASSNAME=\"Evritra_SoftwareUpdate\">" +
                p("Name", $"Evritra {category} Update For Windows") + p("SoftwareElementID", "BUIL") + p("Version", version) +
                p("buildNumber", "B" + version.Replace(".", "")) + p("releaseDate", "2024-03-01T00:00:00Z") + p("type", type) +
                p("category", category) + p("severity", 2) + p("rebootRequired", reboot) + p("payload", fixId + ".exe") +
                p("size", payload.Length / 1024 + 1) + p("crcType", crcType) + p("crc", crc ?? Hex(MD5.HashData(payload))) +
                a("applicableMachineTypes", $"Evritra ThinkSystem SR650-[{mt}]-") + a("orderedMachineTypeList", mt) +
                a("orderedOSList", os.ToString()) + a("orderedOSArchitectureList", "0") +
                (driverFiles == null ? "" : a("driverFiles", driverFiles)) + (preReq == null ? "" : a("preReq", preReq)) +
                "</INSTANCE>";
            string path = Path.Combine(dir, fixId + ".xml");
            File.WriteAllText(path, xml);
            return path;
        }

        /// <summary>A JSON package: fixId_index.json, _inventory.json, _signature.json and fixId.bin.</summary>
        public static string Json(string dir, string fixId, string mt, string version, string[] softwareIds, string[] preReq = null,
            string payloadSha256 = null, JArray microUpdates = null)
        {
            byte[] payload = Encoding.ASCII.GetBytes($"payload of {fixId}");
            // Version joins the build form and the plain version, so "2.10" becomes "B210-2.10".
            // Updates defaults to one entry naming this package's inventory and signature files; a
            // roll-up passes its own list instead.
            var index = new JObject
            {
                ["Oem"] = new JObject
                {
                    ["Description"] = $"Evritra update {fixId} For Windows",
                    ["Version"] = $"B{version.Replace(".", "")}-{version}",
                    ["ReleaseDate"] = "2024-05-01",
                    ["ApplicableMachineTypes"] = new JArray(mt),
                },
                ["Updates"] = microUpdates ?? new JArray(new JObject { ["Inventory"] = fixId + "_inventory.json", ["AuthenticitySignature"] = fixId + "_signature.json" }),
            };
            string indexPath = Path.Combine(dir, fixId + "_index.json");
            File.WriteAllText(indexPath, index.ToString());
            // A roll-up index has no payload, inventory or signature of its own.
            if (microUpdates != null)
            {
                return indexPath;
            }

            File.WriteAllBytes(Path.Combine(dir, fixId + ".bin"), payload);
            // Each software ID gets one inventory entry at the package version, and a null preReq
            // gives an empty Prerequisites array.
            var inventory = new JObject
            {
                ["ReleaseDate"] = "2024-05-02",
                ["Oem"] = new JObject { ["ActivationMethod"] = "No Reboot", ["Prerequisites"] = new JArray((preReq ?? new string[0]).Select(x => new JObject { ["FixId"] = x })) },
                ["Payload"] = fixId + ".bin",
                ["Inventory"] = new JArray(softwareIds.Select(x => new JObject { ["SoftwareId"] = x, ["Version"] = version })),
            };
            // The exact text is kept so that the signature hashes the same UTF-8 bytes that
            // WriteAllText stores.
            string inventoryText = inventory.ToString();
            File.WriteAllText(Path.Combine(dir, fixId + "_inventory.json"), inventoryText);
            // SizeBytes and Sha-256 come from the data unless sha256 is given. Only the payload
            // entry accepts a caller value, so the inventory hash always matches.
            JObject sign(string file, byte[] data, string sha256) => new JObject
            {
                [file] = new JArray(new JObject { ["Fingerprint"] = "f", ["UID"] = "u", ["Signature"] = "s", ["Oem"] = new JObject { ["SizeBytes"] = data.Length, ["Sha-256"] = sha256 ?? Hex(SHA256.HashData(data)) } }),
            };
            var signature = new JObject
            {
                ["AuthenticitySignature"] = new JArray(sign(fixId + ".bin", payload, payloadSha256), sign(fixId + "_inventory.json", Encoding.UTF8.GetBytes(inventoryText), null)),
            };
            File.WriteAllText(Path.Combine(dir, fixId + "_signature.json"), signature.ToString());
            return indexPath;
        }

        /// <summary>A roll-up JSON package whose micro packages (firmware, one software ID each) are in its "micro" folder.</summary>
        public static string Rollup(string dir, string fixId, string mt, string version, params string[] microFixIds)
        {
            // Micro packages go into a "micro" subfolder, and the roll-up index stays in dir.
            string micro = Directory.CreateDirectory(Path.Combine(dir, "micro")).FullName;
            foreach (string m in microFixIds)
            {
                // The software ID comes from the third underscore-separated part of each micro fix
                // ID, so "a_b_xcc_c" gives "XCC-SE01-x". A micro fix ID with fewer than three
                // parts makes the index throw.
                Json(micro, m, mt, version, new[] { $"{m.Split('_')[2].ToUpper()}-SE01-x" });
            }
            // Passing null for softwareIds is fine here, because Json returns before reading it
            // when microUpdates is given.
            return Json(dir, fixId, mt, version, null, microUpdates: new JArray(microFixIds.Select(m => new JObject { ["Inventory"] = m + "_inventory.json" })));
        }
    }

    /// <summary>
    /// The application data folder (AppConfig) is the same for all tests of the process: the tests that use its repository,
    /// server types or modules catalogue are in this collection, so that they do not run at the same time.
    /// </summary>
    [CollectionDefinition(Name)]
    public class AppDataCollection
    {
        /// <summary>
        /// Test classes join the collection by this name through the Collection attribute.
        /// </summary>
        public const string Name = "AppData";

        /// <summary>The repository folder of UpdatesRepository, emptied</summary>
        public static string EmptyRepository()
        {
            // The whole folder is deleted recursively and recreated. Directory.Delete throws if
            // the folder does not exist yet.
            string dir = UpdatesRepository.GetSingleton().LocalUpdateRepositoryDirectory;
            Directory.Delete(dir, true);
            return Directory.CreateDirectory(dir).FullName;
        }

        /// <summary>
        /// Two MTs share a name and platform, the last entry has no MT, and the compatibility group
        /// derives 7X06 from 7X05.
        /// </summary>
        public static readonly JObject ServerTypesConf = new JObject
        {
            ["version"] = "3.1",
            ["serverTypes"] = new JArray(
                new JObject { ["MT"] = "7X05", ["Name"] = "Evritra ThinkSystem SR650", ["Platform"] = "Purley" },
                new JObject { ["MT"] = "7X06", ["Name"] = "Evritra ThinkSystem SR650", ["Platform"] = "Purley" },
                new JObject { ["MT"] = "7D2V", ["Name"] = "Evritra ThinkSystem SR650 V2", ["Platform"] = "Whitley" },
                new JObject { ["Name"] = "entry without MT" }),
            ["compatibilityGroup"] = new JArray(new JObject { ["name"] = "SR650", ["gpServer"] = new JArray("7X05"), ["derivedServer"] = new JArray("7X06") }),
        };

        /// <summary>The server types file in the application data folder, loaded by the ServerTypes singleton</summary>
        public static ServerTypes LoadServerTypes()
        {
            // The file goes to the path a fresh ServerTypes reports. The singleton is then
            // reloaded so it reads the new content.
            File.WriteAllText(new ServerTypes().LocalFilePath, ServerTypesConf.ToString());
            ServerTypes.GetSingleton().Load();
            return ServerTypes.GetSingleton();
        }
    }
}
