/*
 * Tests of the app-data update path for the ServerTypes and InBandModules components, and the
 * parsing of ServerTypes.conf. _payload builds a zip laid out like the update payload:
 * ServerTypes.conf, a copy of AppDataCollection.ServerTypesConf with its version replaced, and
 * InBandModules.zip wrapping a given file as the module. The L13 tests put one payload's contents
 * into app data as the installed state, then check and install another payload through the shared
 * singletons. L14 parses a configuration through a fresh ServerTypes instance.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using Evritra.Server.Honolulu.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IBMgmt.Tests.Common
{
    [Collection(AppDataCollection.Name)]
    public class AppUpdateTests
    {
        /// <summary>
        /// The two assemblies serve only as module files with different file versions. The test
        /// expects 13.0.4.30916 to count as newer than 7.6.x, which holds when versions compare by
        /// number but not as text, where "13" sorts before "7".
        /// </summary>
        private static readonly string NewModule = typeof(JObject).Assembly.Location;     // file version 13.0.4.30916
        private static readonly string OldModule = typeof(PSObject).Assembly.Location;    // file version 7.6.x

        /// <summary>A zip of the given entries (name, file to store)</summary>
        private static string _zip(string path, params (string name, string file)[] entries)
        {
            // Create mode needs a path that does not exist yet, which is why each payload goes
            // into a new directory; with no entries the result is an empty but valid zip.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var e in entries)
                {
                    zip.CreateEntryFromFile(e.file, e.name);
                }
            }
            return path;
        }

        /// <summary>The update payload (Lxci4WacV2_Updates.zip): ServerTypes.conf of the given version and InBandModules.zip around the given module</summary>
        private static string _payload(string dir, string serverTypesVersion, string module)
        {
            string conf = Path.Combine(dir, "ServerTypes.conf");
            // DeepClone leaves the shared template unchanged for the other tests.
            var json = (JObject)AppDataCollection.ServerTypesConf.DeepClone();
            json["version"] = serverTypesVersion;
            File.WriteAllText(conf, json.ToString());
            // The module is stored under the name InBandModules.IBMgmtMod; Install.ps1 is only the
            // conf file renamed, since its content is never run here.
            string modules = _zip(Path.Combine(dir, "InBandModules.zip"), (InBandModules.IBMgmtMod, module), ("Install.ps1", conf));
            return _zip(Path.Combine(dir, AppUpdateAbstract.payloadName + ".zip"), ("ServerTypes.conf", conf), ("InBandModules.zip", modules));
        }

        [Fact]
        public void L13_ChecksAndInstallsTheBundledDataOfAnUpdateZip()
        {
            // installed: server types 3.0 and the modules of the older file version
            string installed = _payload(Packages.NewDir(), "3.0", OldModule);
            // Overwriting app data with the 3.0 payload's contents and reloading both singletons
            // makes the older version the installed one.
            ZipFile.ExtractToDirectory(installed, AppConfig.GetAppDataPath(), true);
            ServerTypes.GetSingleton().Load();
            InBandModules.GetSingleton().load();
            var updaters = new AppUpdateAbstract[] { ServerTypes.GetSingleton(), InBandModules.GetSingleton() };
            string update = _payload(Packages.NewDir(), "3.1", NewModule);

            // The checks run before the install, so installedVersion reports the old versions.
            var checks = updaters.Select(u => u.checkUpdate(update)).ToArray();
            var results = AppUpdateAbstract.installUpdates(update, AppRuntime.AppUpdateManual, updaters);

            Assert.Equal(new[] { "ServerTypes", "InBandModules" }, checks.Select(x => x.component));
            Assert.Equal(new[] { "3.0", System.Diagnostics.FileVersionInfo.GetVersionInfo(OldModule).FileVersion }, checks.Select(x => x.installedVersion));
            Assert.Equal(new[] { "3.1", "13.0.4.30916" }, checks.Select(x => x.availableUpdate.version));
            Assert.All(checks, x => Assert.Equal(AppUpdate.UpdateCheckResult.Success, x.availableUpdate.result));
            Assert.All(results, x => Assert.Equal(AppUpdate.UpdateResult.Success, x.result));
            Assert.True(File.Exists(update), "the caller's payload file is kept");
            Assert.Equal("3.1", ServerTypes.GetSingleton().Version);

            var info = InBandModules.GetSingleton().getInfo();
            Assert.Equal("13.0.4.30916", (string)info["version"]);
            // The reported size is that of the module file installed locally.
            Assert.Equal(new FileInfo(InBandModules.GetSingleton().LocalFilePath).Length, (long)info["size"]);
            Assert.Equal(new[] { InBandModules.IBMgmtMod, "Install.ps1" }, info["files"].Select(x => (string)x["fileName"]));
            // The first entry's hash equals that of NewModule's bytes, so the module is installed
            // unchanged.
            Assert.Equal(Packages.Hex(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(NewModule))), (string)info["files"][0]["sha256sum"]);
            var history = AppRuntime.GetSingleton().getUpdateHistory()["components"].Single(x => (string)x["name"] == InBandModules.GetSingleton().UpdateTitle);
            Assert.Equal(new[] { "13.0.4.30916", AppRuntime.AppUpdateManual }, new[] { (string)history["records"].Last["newVersion"], (string)history["records"].Last["method"] });
        }

        [Fact]
        public void L13_RefusesAnUpdateThatIsNotNewerOrNotInTheZip()
        {
            AppDataCollection.LoadServerTypes();
            string dir = Packages.NewDir();
            string same = _payload(dir, "3.1", NewModule);
            string empty = _zip(Path.Combine(dir, "empty.zip"));

            // LoadServerTypes leaves 3.1 installed, so a 3.1 payload offers no update, and
            // installing it is refused even though the versions are equal.
            Assert.Null(ServerTypes.GetSingleton().checkUpdate(same).availableUpdate.version);
            Assert.Contains("installed version is newer", Assert.Throws<Exception>(() => ServerTypes.GetSingleton().installUpdate(same, AppRuntime.AppUpdateManual, false)).Message);
            Assert.Contains("was not found", Assert.Throws<Exception>(() => ServerTypes.GetSingleton().installUpdate(empty, AppRuntime.AppUpdateManual, false)).Message);
            // Handing a plain conf file in place of a zip gives an Error result rather than an
            // exception.
            var notAZip = ServerTypes.GetSingleton().checkUpdate(AppDataCollection.LoadServerTypes().LocalFilePath);
            Assert.Equal(AppUpdate.UpdateCheckResult.Error, notAZip.availableUpdate.result);
            // installUpdates reports the missing file as an Error result instead of throwing as
            // installUpdate does.
            Assert.Equal(AppUpdate.UpdateResult.Error, AppUpdateAbstract.installUpdates(empty, AppRuntime.AppUpdateAuto, ServerTypes.GetSingleton()).Single().result);
        }

        [Fact]
        public void L14_ParsesServerTypesAndCompatibilityGroups()
        {
            string dir = Packages.NewDir();
            string conf = Path.Combine(dir, "ServerTypes.conf");
            File.WriteAllText(conf, AppDataCollection.ServerTypesConf.ToString());
            var types = new ServerTypes();

            types.RemoteLoad(conf);

            Assert.Equal("3.1", ServerTypes.ParseFile(conf).Item1);
            Assert.Equal(new[] { "7X05", "7X06", "7D2V" }, types.GetServerTypes().Select(x => x.MT));
            // The machine-type lookup ignores case: "7d2v" finds 7D2V.
            Assert.Equal("Evritra ThinkSystem SR650 V2", types.GetServerTypes(new[] { "7d2v" }).Single().Name);
            Assert.Equal("SR650", types.getCompatibilityGroup("7x06").name);
            Assert.Null(types.getCompatibilityGroup("7D2V"));
            // The asked-for type 7X06 comes first, ahead of 7X05, even though 7X05 comes first in
            // the type list; a type with no compatibility group gives only itself, and null gives
            // an empty result.
            Assert.Equal(new[] { "7X06", "7X05" }, types.GetCompatibleMTs(new[] { "7X06" }));
            Assert.Equal(new[] { "7D2V" }, types.GetCompatibleMTs(new[] { "7D2V" }));
            Assert.Empty(types.GetCompatibleMTs(null));

            File.WriteAllText(conf, "{ not json");
            // Malformed JSON and a missing file both raise InvalidServerTypesException.
            Assert.Throws<InvalidServerTypesException>(() => ServerTypes.ParseFile(conf));
            Assert.Throws<InvalidServerTypesException>(() => new ServerTypes().RemoteLoad(Path.Combine(dir, "missing.conf")));
        }
    }
}
