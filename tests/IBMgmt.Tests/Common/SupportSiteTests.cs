/*
 * Runs the download, catalogue, internet-access, proxy and online data-update jobs against the
 * local support site, writing the packages each test needs into the fixture's Folder first. _xml
 * and _json write the two package layouts the site serves, and each test gets an empty repository
 * from _newDir. The tests use different machine types (7X05, 7D2V, 7Z70), so a package one test
 * writes does not enter another test's result. The offline test stops the site and starts it again
 * in finally, because the fixture is shared by the tests that follow.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Net;
using Evritra.Server.Honolulu.Common.Repository;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IBMgmt.Tests.Common
{
    /// <summary>
    /// The jobs that reach the vendor's support site (ESupport, HttpProxy/InternetAccess, AppUpdate online), against
    /// the support-site stand-in on packages these tests put in its folder. In the AppData collection: the update
    /// installs the application data folder's ServerTypes.conf, which the tests of that collection share. The tests share
    /// the site's folder: only the catalogue test puts packages for machine type 7X05 in it.
    /// </summary>
    [Collection("AppData")]
    public class SupportSiteTests : IClassFixture<SupportSiteFixture>
    {
        private readonly SupportSiteFixture _site;

        public SupportSiteTests(SupportSiteFixture site)
        {
            _site = site;
        }

        /// <summary>
        /// Each call makes a new empty directory, so a repository never holds another test's
        /// downloads; these directories are not deleted.
        /// </summary>
        private static string _newDir() => Directory.CreateTempSubdirectory("repo").FullName;

        /// <summary>A legacy package in the site's folder: fixId.xml and its payload fixId.exe, for Windows on the machine type</summary>
        private string _xml(string fixId, string mt, string version, params string[] preReq)
        {
            // The payload named in the XML's payload property; its text is only a marker.
            File.WriteAllText(Path.Combine(_site.Folder, fixId + ".exe"), $"payload of {fixId}");
            // p writes a string property and a writes an array property; values go in unescaped,
            // so they must not contain XML special characters.
            string p(string n, object v) => $"<PROPERTY NAME=\"{n}\" TYPE=\"string\"><VALUE>{v}</VALUE></PROPERTY>";
            string a(string n, params string[] v) => $"<PROPERTY.ARRAY NAME=\"{n}\"><VALUE.ARRAY>{string.Concat(v.Select(x => $"<VALUE>{x}</VALUE>"))}</VALUE.ARRAY></PROPERTY.ARRAY>";
            // Name uses the third "_"-separated part of fixId:
            // "lnvgy_fw_xcc_l10a01-1.00_anyos_noarch" gives "xcc". The preReq array is written
            // only when prerequisites are given.
            File.WriteAllText(Path.Combine(_site.Folder, fixId + ".xml"), "<?xml version=\"1.0\"?><INSTANCE CLASSNAME=\"Evritra_SoftwareUpdate\">" +
                p("Name", $"Evritra {fixId.Split('_')[2]} Update For Windows") + p("SoftwareElementID", "BUIL") + p("Version", version) +
                p("buildNumber", "B1") + p("releaseDate", "2024-03-01T00:00:00Z") + p("type", 1) + p("category", "XCC") + p("severity", 2) +
                p("rebootRequired", 3) + p("payload", fixId + ".exe") + p("size", 1) +
                a("applicableMachineTypes", $"Evritra ThinkSystem-[{mt}]-") + a("orderedMachineTypeList", mt) + a("orderedOSList", "0") +
                a("orderedOSArchitectureList", "0") + (preReq.Length == 0 ? "" : a("preReq", preReq)) + "</INSTANCE>");
            return fixId;
        }

        /// <summary>A JSON package in the site's folder (index, inventory, signature, payload fixId.bin); its signature declares the payload's size plus sizeError</summary>
        private string _json(string fixId, string mt, string version, int sizeError = 0)
        {
            // The bytes are kept so that the signature below hashes exactly what was written.
            byte[] payload = Encoding.ASCII.GetBytes($"payload of {fixId}");
            File.WriteAllBytes(Path.Combine(_site.Folder, fixId + ".bin"), payload);
            File.WriteAllText(Path.Combine(_site.Folder, fixId + "_index.json"), new JObject
            {
                ["Oem"] = new JObject { ["Description"] = $"Evritra {fixId} For Windows", ["Version"] = $"B1-{version}", ["ReleaseDate"] = "2024-05-01", ["ApplicableMachineTypes"] = new JArray(mt) },
                ["Updates"] = new JArray(new JObject { ["Inventory"] = fixId + "_inventory.json", ["AuthenticitySignature"] = fixId + "_signature.json" }),
            }.ToString());
            // The inventory text is built once because the signature hashes its UTF-8 bytes, and
            // WriteAllText writes UTF-8 without a BOM, so the hash matches the file.
            string inventory = new JObject
            {
                ["ReleaseDate"] = "2024-05-02",
                ["Oem"] = new JObject { ["ActivationMethod"] = "No Reboot" },
                ["Payload"] = fixId + ".bin",
                ["Inventory"] = new JArray(new JObject { ["SoftwareId"] = "UEFI-SE01-x", ["Version"] = version }),
            }.ToString();
            File.WriteAllText(Path.Combine(_site.Folder, fixId + "_inventory.json"), inventory);
            // Declares the size as the length plus error and an uppercase hex SHA-256. For the
            // corrupt test's 49-byte payload with sizeError 1, the declared size is 50 while the
            // hash stays correct, so only the size check can reject it.
            JObject sign(string file, byte[] data, int error) => new JObject
            {
                [file] = new JArray(new JObject { ["Oem"] = new JObject { ["SizeBytes"] = data.Length + error, ["Sha-256"] = Convert.ToHexString(SHA256.HashData(data)) } }),
            };
            File.WriteAllText(Path.Combine(_site.Folder, fixId + "_signature.json"), new JObject
            {
                ["AuthenticitySignature"] = new JArray(sign(fixId + ".bin", payload, sizeError), sign(fixId + "_inventory.json", Encoding.UTF8.GetBytes(inventory), 0)),
            }.ToString());
            return fixId;
        }

        /// <summary>
        /// The ordinal sort makes the assertions independent of the order in which the API returns
        /// packages.
        /// </summary>
        private static string[] _fixIds(UpdatePackage[] packages) => packages.Select(x => x.FixId).OrderBy(x => x, StringComparer.Ordinal).ToArray();

        [Fact]
        public void L10_RefreshesTheCatalogueAndDownloadsUpdatesWithTheirPrerequisitesIntoTheRepository()
        {
            // Three 7X05 packages, two XML and one JSON, plus a 7D2V package that the 7X05 refresh
            // must skip; uefi names xcc as its prerequisite.
            string xcc = _xml("lnvgy_fw_xcc_l10a01-1.00_anyos_noarch", "7X05", "1.00");
            string uefi = _xml("lnvgy_fw_uefi_l10b01-2.00_anyos_32-64", "7X05", "2.00", xcc);
            string lxpm = _json("lnvgy_fw_lxpm_l10c01-3.00_anyos_noarch", "7X05", "3.00");
            _xml("lnvgy_fw_xcc_l10d01-1.00_anyos_noarch", "7D2V", "1.00");
            string repo = _newDir();

            var refreshed = ESupport.RefreshSystemUpdateCatalog(new[] { "7X05" }, UpdatePackage.OperatingSystemOptions.OsWindows, repo);

            // The first item lists every 7X05 fixId added, and the second is expected to be empty.
            Assert.Equal(new[] { lxpm, uefi, xcc }, refreshed.Item1.OrderBy(x => x, StringComparer.Ordinal));
            Assert.Empty(refreshed.Item2);
            var catalogue = UpdatesRepository.GetUpdatePackages(null, null, repo);
            Assert.Equal(new[] { lxpm, uefi, xcc }, _fixIds(catalogue));
            // The refresh stores only metadata, so no payload is in the repository yet.
            Assert.All(catalogue, x => Assert.False(x.PayloadExist));

            // Asking for uefi alone must also bring xcc through its preReq; lxpm is fetched
            // without prerequisites.
            var withPrerequisites = ESupport.DownloadSystemUpdateAndPrerequisites(new[] { uefi }, repo);
            var downloaded = ESupport.DownloadSystemUpdate(new[] { lxpm }, repo);

            Assert.Equal(new[] { uefi, xcc }, _fixIds(withPrerequisites));
            Assert.Equal(new[] { lxpm }, _fixIds(downloaded));
            Assert.All(UpdatesRepository.GetUpdatePackages(null, null, repo), x => Assert.True(x.PayloadExist, x.FixId));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_site.Folder, lxpm + ".bin")), File.ReadAllBytes(Path.Combine(repo, lxpm + ".bin")));
        }

        [Fact]
        public void L11_InternetAccessTestsReportTheSiteReachableAndADeadProxyUnreachable()
        {
            // Port 0 makes the OS pick a free port, which is released at once so that a proxy on
            // it refuses connections.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            ushort deadPort = (ushort)((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            // Returns, per module name, each URL that module uses mapped to whether it was
            // reached.
            var access = InternetAccess.TestModuleInternetConnections(new[] { typeof(ESupport), typeof(AppUpdateAbstract) });

            Assert.Equal(new[] { "https://support.vendor.example", "http://download.vendor.example" }, access[ESupport.ModuleName].Keys);
            Assert.Equal(new[] { "https://download.vendor.example" }, access[AppUpdateAbstract.ModuleName].Keys);
            // While the site runs, every URL of both modules must be reachable.
            Assert.All(access.Values.SelectMany(x => x), x => Assert.True(x.Value, x.Key));
            // a test without proxy does not go through the saved one
            var saved = HttpProxy.GetSingleton();
            (bool enabled, string host, ushort port) = (saved.Enabled, saved.Host, saved.Port);
            (saved.Enabled, saved.Host, saved.Port) = (true, "127.0.0.1", deadPort);
            // Persists the dead proxy so that the call below runs with it saved; finally restores
            // and saves the three old values whatever the assertion does.
            saved.Save();
            try
            {
                // An empty string means the connection succeeded.
                Assert.Equal(string.Empty, HttpProxy.Test(false, null, 0, null, null));
            }
            finally
            {
                (saved.Enabled, saved.Host, saved.Port) = (enabled, host, port);
                saved.Save();
            }
            Assert.Equal(string.Empty, HttpProxy.TestInternetConnection(AppUpdateAbstract.OnlinePayloadUrl));
            // Through the dead proxy, a non-empty message reports the failure.
            Assert.NotEmpty(HttpProxy.Test(true, "127.0.0.1", deadPort, "user", "password", null, 5000));
        }

        [Fact]
        public void L13_ChecksAndInstallsTheBundledDataUpdateDownloadedFromTheSite()
        {
            string dir = _newDir();
            string conf = Path.Combine(dir, "ServerTypes.conf");
            File.WriteAllText(conf, new JObject { ["version"] = "99.1", ["serverTypes"] = new JArray(), ["compatibilityGroup"] = new JArray() }.ToString());
            // The zipped data file goes under servers/ in the site folder, named after
            // payloadName, where the online update fetches it.
            string servers = Directory.CreateDirectory(Path.Combine(_site.Folder, "servers")).FullName;
            using (var zip = ZipFile.Open(Path.Combine(servers, AppUpdateAbstract.payloadName + ".zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(conf, "ServerTypes.conf");
            }
            var updater = new ServerTypes();
            // The currently installed copy (or null) is kept so that finally can put it back,
            // since the other AppData tests share this file.
            byte[] installed = File.Exists(updater.LocalFilePath) ? File.ReadAllBytes(updater.LocalFilePath) : null;

            try
            {
                var check = AppUpdateAbstract.checkUpdates(updater).Single();
                var result = AppUpdateAbstract.installUpdates(null, AppRuntime.AppUpdateManual, updater).Single();

                Assert.Equal(AppUpdate.UpdateCheckResult.Success, check.availableUpdate.result);
                Assert.Equal("99.1", check.availableUpdate.version);
                Assert.Equal(AppUpdate.UpdateResult.Success, result.result);
                // Reading the installed file back proves that the archive's ServerTypes.conf was
                // unpacked into LocalFilePath.
                Assert.Equal("99.1", ServerTypes.ParseFile(updater.LocalFilePath).Item1);
            }
            finally
            {
                // With no earlier file, the installed one is removed; otherwise the old bytes go
                // back and the singleton reloads so it no longer holds 99.1 in memory.
                if (installed == null)
                {
                    File.Delete(updater.LocalFilePath);
                }
                else
                {
                    File.WriteAllBytes(updater.LocalFilePath, installed);
                    ServerTypes.GetSingleton().Load();
                }
            }
        }

        [Fact]
        public void L10_AFixIdTheSiteDoesNotKnowIsNotDownloaded()
        {
            string unknown = "lnvgy_fw_xcc_l10x01-9.99_anyos_noarch";
            string repo = _newDir();

            // A plain download returns nothing for an id the site lacks, while the prerequisites
            // variant throws and names that id.
            Assert.Empty(ESupport.DownloadSystemUpdate(new[] { unknown }, repo));
            var e = Assert.Throws<SystemUpdateDownloadException>(() => ESupport.DownloadSystemUpdateAndPrerequisites(new[] { unknown }, repo));
            Assert.Equal(new[] { unknown }, e.FixIDs);
        }

        [Fact]
        public void L10_APayloadWhoseSizeDoesNotMatchTheCatalogueIsNotKept()
        {
            string corrupt = _json("lnvgy_fw_lxpm_l10e01-3.00_anyos_noarch", "7Z70", "3.00", sizeError: 1);
            string repo = _newDir();

            // it retried for ever while a payload failed: fail instead of hanging
            var download = System.Threading.Tasks.Task.Run(() => ESupport.DownloadSystemUpdateAndPrerequisites(new[] { corrupt }, repo));

            Assert.True(((IAsyncResult)download).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(60)), "the download does not end");
            // Exception is the task's AggregateException; it is null if the call returned, which
            // makes IsType fail.
            var e = Assert.IsType<SystemUpdateDownloadException>(download.Exception?.InnerException);
            Assert.Equal(new[] { corrupt }, e.FixIDs);
            // Neither the repository nor its interim folder may keep the rejected payload.
            Assert.False(File.Exists(Path.Combine(repo, corrupt + ".bin")));
            Assert.False(File.Exists(Path.Combine(repo, "interim", corrupt + ".bin")));
        }

        [Fact]
        public void L10_L11_L13_WithoutInternetAccessTheTestsReportUnreachableAndNothingIsDownloaded()
        {
            // Written while the site still runs, but it can never be fetched once the site is
            // stopped.
            string xcc = _xml("lnvgy_fw_xcc_l10n01-1.00_anyos_noarch", "7Z70", "1.00");
            string repo = _newDir();
            _site.Stop();
            try
            {
                Assert.All(ESupport.TestInternetAccess(), x => Assert.False(x.Value, x.Key));
                Assert.NotEmpty(HttpProxy.Test(false, null, 0, null, null, null, 5000));
                var e = Assert.Throws<NoInternetAccessException>(() => ESupport.DownloadSystemUpdateAndPrerequisites(new[] { xcc }, repo));
                // Both ESupport URLs are reported as unreachable, in the same order that
                // TestInternetAccess checks them.
                Assert.Equal(new[] { "https://support.vendor.example", "http://download.vendor.example" }, e.URIs);
                // Assert.Throws<Exception> demands exactly the base type, so the refresh must
                // throw a plain Exception with this prefix.
                Assert.StartsWith("Failed to connect to Evritra E-Support", Assert.Throws<Exception>(() => ESupport.RefreshSystemUpdateCatalog(new[] { "7X05" }, "Windows", repo)).Message);
                Assert.ThrowsAny<Exception>(() => AppUpdateAbstract.checkUpdates(new ServerTypes()));
                Assert.Empty(Directory.GetFiles(repo));
            }
            finally
            {
                // Restarted for the tests that follow, which share the fixture; Start throws if
                // the site does not come back.
                _site.Start();
            }
        }
    }
}
