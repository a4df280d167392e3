using System;
using System.IO;
using System.Linq;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.IBMgmt.Mod;
using Newtonsoft.Json.Linq;
using Xunit;
using static Evritra.Server.Honolulu.IBMgmt.Mod.DataCacheSectionName;

namespace IBMgmt.Tests.Mod
{
    // Each collection type as the tool runs it (interval 0: collect now), over Redfish and, where CimClient has it,
    // over CIM-XML, against the BMC stand-in; the values come from stubs/Bmc/server.json. Caching a section needs the
    // mutex ACL (Windows): here each section stays in the client's memory.
    [Collection("Bmc")]
    public class DataCollectionTests
    {
        private static DataCollectionClient _client(bool cim)
        {
            var client = DataCollectionClient.GetClientInstanceTest(BmcFixture.Address, BmcFixture.User, BmcFixture.Password, cim);
            // The cim flag picks the protocol: each must give its exact client type.
            Assert.IsType(cim ? typeof(CimClient) : typeof(RedfishClient), client);
            return client;
        }

        // The type's call refreshes its one section; then its Atom_ call returns the section's data.
        private static JToken _collect(bool cim, DataCacheSectionName section, Func<DataCollectionClient, DataCacheSectionName[]> type, Func<DataCollectionClient, JToken> atom)
        {
            var client = _client(cim);
            Assert.Equal(new[] { section }, type(client));
            return atom(client);
        }

        private static string[] _values(JToken items, string name)
        {
            // A missing field reads as null, as the Redfish DIMM display names do.
            return items.Select(x => (string)x[name]).ToArray();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void M1_InventoryCollectsTheNineSectionsOfTheServer(bool cim)
        {
            var client = _client(cim);

            // Interval 0 collects every section, returned in this order.
            Assert.Equal(new[] { Basic, Firmware, Processor, Memory, PciDevice, Raid, Psu, Fan, ActivationKey }, client.Inventory(0));
            var basic = client.Atom_GetBasic(null);
            Assert.Equal(new[] { "J30012AB", "7X06", "4C0A6F3E8D2B11EC9A7D3868DD123456" }, new[] { "serialNumber", "machineType", "uuid" }.Select(x => (string)basic[x]));
            Assert.Equal(new[] { "TGBT54F", "TGBT50Q", "TGE128M", "PDL116B" }, _values(client.Atom_GetFirmware(null), "build"));
            Assert.Equal(new[] { "20", "20" }, _values(client.Atom_GetProcessor(null), "cores"));
            var memory = client.Atom_GetMemory(null);
            Assert.Equal(new[] { "1A2B3C01", "1A2B3C02" }, _values(memory, "serialNumber"));
            // a DIMM's CIM description is its display name (Redfish has none); the NIC's CIM ports have no vNIC entry
            Assert.Equal(cim ? new[] { "32GB DDR4 RDIMM, 23466 MB/s", "32GB DDR4 RDIMM, 23466 MB/s" } : new string[2], _values(memory, "displayName"));
            Assert.Contains("Evritra RAID 930-8i 2GB Flash Adapter", _values(client.Atom_GetPciDevice(null), "name"));
            // the RAID adapter's drives (over CIM-XML the last has no physical media, so no serial number) and the M.2 drive,
            // whose CIM block size is its capacity times 1024^3 / 1000^2
            var raid = client.Atom_GetRaid(null);
            // Drives are joined per adapter, so an empty serial number leaves a trailing comma.
            Assert.Equal(new[] { "WFJ0AB01,WFJ0AB02,WFJ0AB03," + (cim ? "" : "WFJ0AB04"), "21052E3A1B01" }, raid.Select(x => string.Join(",", _values(x["diskDrives"], "serialNumber"))));
            // Over Redfish the value is 512. Over CIM-XML it is 128000 × 1024^3 = 137438953472000.
            Assert.Equal(cim ? 128000UL * 1024 * 1024 * 1024 : 512UL, (ulong)raid[1]["diskDrives"][0]["blockSize"]);
            Assert.Equal(new[] { "A1DB9C0001", "A1DB9C0002" }, _values(client.Atom_GetPsu(null), "serialNumber"));
            // A fan reading 0 is still listed.
            Assert.Equal(new[] { "6000", "6100", "0" }, _values(client.Atom_GetFan(null), "speed"));
            Assert.Equal(new[] { "32796", "32792" }, _values(client.Atom_GetActivationKey(null), "keyFeatureType"));
        }

        // The tool passes the sections it has collected in its run (IBMClient._ExecuteTask): they are left out.
        [Fact]
        public void T1_SectionsTheToolCollectedInItsRunAreNotCollectedAgain()
        {
            // The passed sections are left out and the rest keep the inventory order.
            Assert.Equal(new[] { Processor, Memory, PciDevice, Raid, Psu, Fan, ActivationKey }, _client(false).Inventory(0, new[] { Basic, Firmware }));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void M2_AlertLogCollectsTheActiveAlerts(bool cim)
        {
            var alerts = _collect(cim, DataCacheSectionName.AlertLog, x => x.AlertLog(0), x => x.Atom_GetAlertLog(null));
            Assert.Equal(new[] { "Power supply 2 has lost input.", "Sensor Fan 3 Tach has transitioned to critical from a less severe state." }, _values(alerts, "msg"));
            Assert.Equal(new[] { "Warning", "Critical" }, _values(alerts, "severityText"));
        }

        // Over CIM-XML the event log holds the audit entries too; the hidden entry (103) is left out of both.
        [Theory]
        [InlineData(false, false, "101,102,104")]
        [InlineData(true, false, "101,102,104,201,202,203")]
        [InlineData(false, true, "201,202,203")]
        [InlineData(true, true, "201,202,203")]
        public void M3_M4_EventLogAndAuditLogCollectTheirEntries(bool cim, bool audit, string sequence)
        {
            var events = audit ? _collect(cim, DataCacheSectionName.AuditLog, x => x.AuditLog(0), x => x.Atom_GetAuditLog(null))
                : _collect(cim, DataCacheSectionName.EventLog, x => x.EventLog(0), x => x.Atom_GetEventLog(null));
            // Sequence ids are listed in order, without the hidden entry 103.
            Assert.Equal(sequence, string.Join(",", _values(events["objects"], "sequenceID")));
            // The total counts only the returned entries.
            Assert.Equal(sequence.Split(',').Length, (int)events["total"]);
            Assert.Equal(audit ? "Remote login successful for user USERID from WEB at IP address 127.0.0.1." : "Host power has been turned on.",
                (string)events["objects"][0]["msg"]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void M5_MetricsCollectsThePowerAndInletTemperatureHistory(bool cim)
        {
            var metrics = _collect(cim, DataCacheSectionName.Metrics, x => x.Metrics(0), x => x.Atom_GetMetrics(null));
            // Each history holds four samples.
            Assert.Equal(new[] { "215", "232", "228", "240" }, _values(metrics["overallPowerConsumption"], "metricValue"));
            Assert.Equal(new[] { "120", "131", "127", "138" }, _values(metrics["cpuPowerConsumption"], "metricValue"));
            Assert.Equal(new[] { "18", "19", "19", "21" }, _values(metrics["memoryPowerConsumption"], "metricValue"));
            Assert.Equal(new[] { "22", "23", "23", "24" }, _values(metrics["overallAirTemperature"], "metricValue"));
        }

        // The BMC exports its service data as a task, polled every 10 s, then offers the file to download.
        [Fact]
        public void M6_ServiceDataDownloadsTheBmcExportIntoTheServiceDataFolder()
        {
            // This test runs over Redfish only.
            var client = _client(false);
            // Only files written from just before the call count, so older exports in the folder
            // are ignored.
            var started = DateTime.UtcNow.AddSeconds(-1);

            Assert.Equal(new[] { DataCacheSectionName.ServiceData }, client.ServiceData(0));
            // The file name carries the machine type and serial number from the basic data.
            var files = new DirectoryInfo(InBandModules.GetIBMgmtServiceDataPath()).GetFiles("7X06_J30012AB_xcc_*.tzz")
                .Where(x => x.LastWriteTimeUtc >= started).ToArray();
            try
            {
                Assert.NotEmpty(files);
                Assert.All(files, x => Assert.True(x.Length > 0));
            }
            finally
            {
                // The downloaded exports are removed even when an assert fails.
                Array.ForEach(files, x => x.Delete());
            }
        }

        [Fact]
        public void M7_RemoteControlGetsAOneTimeConsoleUrl()
        {
            var url = _collect(false, DataCacheSectionName.RemoteControl, x => x.RemoteControl(0), x => x.Atom_GetRemoteControl(null));
            // The URL carries a 40 hex digit token and asks for a single-use remote session.
            Assert.Matches("^https://127.0.0.1/#/login\\?[0-9a-f]{40}&context=remote&mode=single$", (string)url);
        }

        // CIMUSER may log in over CIM-XML only (its AccountTypes in server.json).
        [Fact]
        public void ABmcRefusingTheRedfishLoginIsReadOverCimAndOneRefusingBothGivesNoClient()
        {
            // Without the cim flag the factory tries Redfish first; this user is refused there and
            // read over CIM-XML.
            var client = DataCollectionClient.GetClientInstanceTest(BmcFixture.Address, "CIMUSER", BmcFixture.Password);
            Assert.IsType<CimClient>(client);
            Assert.Equal("J30012AB", (string)client.Atom_GetBasic(null)["serialNumber"]);

            // A password both protocols refuse gives no client.
            Assert.Null(DataCollectionClient.GetClientInstanceTest(BmcFixture.Address, BmcFixture.User, "wrong"));
            var redfish = new RedfishClient();
            // A refused Redfish login throws a plain Exception carrying the HTTP status.
            Assert.Equal("Redfish login failed: 401, Unauthorized", Assert.Throws<Exception>(() => redfish.Login(BmcFixture.Address, BmcFixture.User, "wrong")).Message);
        }
    }
}
