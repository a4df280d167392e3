/*
 * Tests the settings and runtime files in the app data folder. AppConfig values are written
 * through to a JSON file, and temporary files are registered with AppRuntime and removed when
 * expired or asked. It also checks that a ConfigFile leaves a file it cannot parse untouched, the
 * mutex-guarded FileUtility and XmlDocument helpers, and that the plugin logger honours its level.
 * These singletons and files are process-wide, hence the shared AppData collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Utility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IBMgmt.Tests.Common
{
    [Collection(AppDataCollection.Name)]
    public class SettingsTests
    {
        private static string _appFile(string name) => Path.Combine(AppConfig.GetAppDataPath(), name);

        [Fact]
        public void L2_KeepsSettingsAndTemporaryFilesInTheAppDataFolder()
        {
            // A unique key keeps this entry from clashing with others in the shared config file.
            string key = "test-" + Guid.NewGuid().ToString("N");
            AppConfig.GetSingleton().set(key, new JObject { ["level"] = 3 });
            Assert.Equal(3, (int)AppConfig.GetSingleton().get(key)["level"]);
            // The value is on disk right after set, with no separate save.
            Assert.Equal(3, (int)JObject.Parse(File.ReadAllText(_appFile("evritra.xci.wac.app-config.txt")))[key]["level"]);

            string expired = AppConfig.GetTempFileName(), kept = AppConfig.GetTempFileName(), folder = AppConfig.GetTempFileName();
            File.WriteAllText(expired, "x");
            File.WriteAllText(kept, "y");
            Directory.CreateDirectory(folder);
            // A lifetime of 0 makes this entry expired at once. The entries without a lifetime are
            // kept by the clean-up below.
            AppRuntime.GetSingleton().addTMP(Path.GetFileName(expired), null, 0);
            AppRuntime.GetSingleton().addTMP(Path.GetFileName(kept));
            AppRuntime.GetSingleton().addTMP(Path.GetFileName(folder));

            // Clean-up deletes the expired file and drops its entry from the registry, leaving the
            // others.
            AppRuntime.GetSingleton().cleanExpiredTMP();
            Assert.Equal((false, true), (File.Exists(expired), File.Exists(kept)));
            // deleteTMP removes a directory as well, together with its entry.
            AppRuntime.GetSingleton().deleteTMP(Path.GetFileName(folder));
            Assert.False(Directory.Exists(folder));
            var registry = (JObject)JObject.Parse(File.ReadAllText(_appFile("evritra.xci.wac.app-runtime.txt")))["TempFiles"];
            Assert.NotNull(registry[Path.GetFileName(kept)]);
            Assert.Null(registry[Path.GetFileName(expired)]);
            Assert.Null(registry[Path.GetFileName(folder)]);
        }

        /// <summary>
        /// Points ConfigFile at an arbitrary path. The path must be set before _load reads it.
        /// </summary>
        private class SettingsFile : ConfigFile
        {
            public SettingsFile(string path) { configFilePath = path; _load(); }
        }

        [Fact]
        public void L2_KeepsASettingsFileItCouldNotRead()
        {
            string path = Path.Combine(Packages.NewDir(), "settings.txt"), cut = "{ \"Logger\": { \"level\": \"Warn\" }, \"proxy\": {";
            File.WriteAllText(path, cut);
            // The JSON is cut off, and setting a key must not overwrite the file it could not
            // parse.
            new SettingsFile(path).set("key", 1);
            Assert.Equal(cut, File.ReadAllText(path));
        }

        [Fact]
        public void L2_ReadsAndWritesFilesUnderTheirPathMutex()
        {
            string dir = Packages.NewDir(), a = Path.Combine(dir, "a.xml"), b = Path.Combine(dir, "b.xml");
            FileUtility.WriteAllTextThreadSafe(a, "<root><item>1</item></root>");
            FileUtility.CopyFileThreadSafe(a, b);
            var doc = new XmlDocument().LoadXmlThreadSafe(b);
            doc.DocumentElement.AppendChild(doc.CreateElement("item")).InnerText = "2";
            doc.SaveXmlThreadSafe(b);

            Assert.Equal(new[] { "1", "2" }, new XmlDocument().LoadXmlThreadSafe(b).SelectNodes("//item").Cast<XmlNode>().Select(x => x.InnerText));
            // Without the overwrite flag, copying onto an existing file throws.
            Assert.Throws<IOException>(() => FileUtility.CopyFileThreadSafe(a, b));
            FileUtility.CopyFileThreadSafe(a, b, true);
            Assert.Equal("<root><item>1</item></root>", FileUtility.ReadAllTextThreadSafe(b));

            // two copies the other way round at the same time
            var copies = new[] { (a, b), (b, a) }.Select(x => System.Threading.Tasks.Task.Run(() =>
            {
                for (int i = 0; i < 500; i++)
                {
                    FileUtility.CopyFileThreadSafe(x.Item1, x.Item2, true);
                }
            })).ToArray();
            Assert.True(System.Threading.Tasks.Task.WaitAll(copies, TimeSpan.FromSeconds(60)), "the copies did not end");
        }

        [Fact]
        public void L1_PluginLoggerWritesTheGatewayLogAtTheConfiguredLevel()
        {
            var plugin = LoggerWacPlugin.GetSingleton();
            string mark = Guid.NewGuid().ToString("N");
            try
            {
                plugin.setLogLevel(LogLevel.Warn);
                // The level is also persisted in AppConfig under "Logger".
                Assert.Equal("Warn", (string)AppConfig.GetSingleton().get("Logger")["level"]);
                // Info is below Warn, so this line must not reach the log.
                PSLog.info("hidden {0}", mark);
                PSLog.warn("shown {0}", mark);
                // The fourth value is the one the log shows on its version line, checked below.
                GatewayStatus.GatewayStatusInstance.SetGatewayStatus("2.4", "b1", "Linux", mark, "1", "3.1", "13.0", "24.1");
                // The status is written after the level is back at Info, and the assertion below
                // finds it in the log.
                plugin.setLogLevel(LogLevel.Info);
                GatewayStatus.GatewayStatusInstance.WriteLogForGatewayStatus();
            }
            finally
            {
                // Restores the default level even when a step above throws.
                plugin.setLogLevel(LogLevel.Info);
            }

            string log = File.ReadAllText(plugin.GetLoggerAsWacPluginLogger().LogFilePath);
            Assert.Equal(Path.Combine(AppConfig.GetAppLogPath(), "evritra.server.honolulu.log.txt"), plugin.GetLoggerAsWacPluginLogger().LogFilePath);
            Assert.DoesNotContain("hidden " + mark, log);
            // The warning's line carries its level as "WARN".
            Assert.Contains("WARN", log.Split('\n').Single(l => l.Contains("shown " + mark)));
            Assert.Contains($"> LXCI version: {mark}", log);
        }
    }
}
