/*
 * Tests how a server inventory's installed firmware and drivers are matched against repository
 * packages. Inventory builds the JSON one server reports and FillRepository fills the shared
 * repository; UpdateCollectionTests uses both. RefreshInstalledFirmwareDriverCache stores the
 * parsed inventory per uuid, which GetApplicableSystemUpdates and the GetMT and GetOS getters then
 * read. Fresh GUIDs keep each test's cache entries apart, and the AppData collection keeps these
 * tests from running in parallel with others using the same data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Repository;
using Evritra.Server.Honolulu.Common.ServerUpdate;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IBMgmt.Tests.Common
{
    [Collection(AppDataCollection.Name)]
    public class SystemUpdateTests
    {
        /// <summary>
        /// The version in each id matches the version FillRepository gives that package.
        /// </summary>
        private const string Xcc = "lnvgy_fw_xcc_tgbt42a-2.10_anyos_noarch";
        private const string Uefi = "lnvgy_fw_uefi_ive1-3.0_anyos_noarch";
        private const string NicFw = "lnvgy_fw_nic_bcm-1.5_anyos_noarch";
        private const string NicDd = "brcm-lnvgy_dd_nic_bcm-2.0_windows_x86-64";

        /// <summary>The inventory a BMC check reports for a server: XCC, UEFI, a NIC in two slots (listed twice for slot 1) and its driver</summary>
        internal static JObject Inventory(string uuid)
        {
            // The build is "b" plus the version, so XCC 2.00 gets build "b2.00", which later
            // renders as "(B2.00)".
            JObject fw(string type, string version) => new JObject { ["type"] = type, ["version"] = version, ["build"] = "b" + version, ["date"] = "2023-01-01" };
            // Every device has the same FRU serial, so only the slot tells the entries apart.
            JObject pci(string slot) => new JObject
            {
                ["name"] = "Broadcom 5720", ["slotNumber"] = slot, ["fruSerialNumber"] = "FRU1",
                ["firmware"] = new JArray(new JObject { ["version"] = "1.0", ["build"] = "", ["softwareID"] = "BCM5720", ["date"] = "2023-01-01", ["classification"] = "10" }),
            };
            return new JObject
            {
                ["uuid"] = uuid, ["mt"] = "7X06", ["os"] = "Windows Server 2022 Datacenter",
                ["firmwareInventory"] = new JObject { ["firmware"] = new JArray(fw("UEFI", "3.10"), fw("XCC", "2.00")), ["pciDevices"] = new JArray(pci("1"), pci("1"), pci("2")) },
                ["driverInventory"] = new JObject
                {
                    ["infDriverList"] = new JArray(),
                    ["deviceDriverList"] = new JArray(new JObject
                    {
                        ["component"] = "Broadcom NetXtreme", ["deviceID"] = @"PCI\VEN_14E4&DEV_165F&SUBSYS_432117AA",
                        ["softwareIDs"] = new JArray(new JObject { ["file"] = "b57nd60a.sys", ["version"] = "1.0" }),
                    }),
                },
            };
        }

        /// <summary>In the repository: XCC 2.10 (XML), UEFI 3.0 (JSON), NIC firmware 1.5 (JSON) and NIC driver 2.0 (JSON)</summary>
        internal static void FillRepository()
        {
            // The repository is emptied before writing, so every call ends with the same four
            // packages.
            AppDataCollection.LoadServerTypes();
            string repo = AppDataCollection.EmptyRepository();
            Packages.Xml(repo, Xcc, "7X05", "2.10");
            Packages.Json(repo, Uefi, "7X05", "3.0", new[] { "UEFI-IVE1-x" });
            // NIC-BCM5720-10 carries the inventory's softwareID BCM5720 and classification 10.
            Packages.Json(repo, NicFw, "7X05", "1.5", new[] { "NIC-BCM5720-10" });
            Packages.Json(repo, NicDd, "7X05", "2.0", new[] { "DRVWN_b57nd60a_14E4-165F-17AA-4321-12" });
        }

        [Fact]
        public void L8_MatchesInstalledComponentsToRepositoryPackages()
        {
            FillRepository();
            string uuid = Guid.NewGuid().ToString("N");
            IbSystemUpdate.RefreshInstalledFirmwareDriverCache(new JArray(Inventory(uuid)));

            var servers = new Dictionary<string, InstalledSystemUpdate.ServerInstalledCache> { { uuid, InstalledSystemUpdate.GetCacheThreadSafe(uuid) } };
            // The second item holds packages newer than the installed version and the third holds
            // the others: XCC 2.00 with 2.10 goes to the second, UEFI 3.10 with 3.0 to the third.
            var result = SystemUpdate.GetApplicableSystemUpdates(servers, UpdatePackage.OperatingSystemOptions.OsWindows)[uuid];

            string ids(UpdatePackage[] ups) => string.Join(",", ups.Select(x => x.FixId));
            // Three NIC entries with slot 1 repeated give two NIC rows, both matched to NicFw, and
            // the driver row comes from deviceDriverList.
            Assert.Equal(new[]
            {
                ("XCC (Primary)", Xcc, ""),
                ("UEFI (Primary)", "", Uefi),
                ("Broadcom 5720", NicFw, ""),
                ("Broadcom 5720", NicFw, ""),
                ("Broadcom NetXtreme", NicDd, ""),
            }, result.Select(x => (x.Item1.Component, ids(x.Item2), ids(x.Item3))));
            Assert.Equal("7X06", InstalledSystemUpdate.GetMT(uuid));
            // The OS text "Windows Server 2022 Datacenter" maps to WS2022.
            Assert.Equal(UpdatePackage.OperatingSystemOptions.WS2022, InstalledSystemUpdate.GetOS(uuid));

            // a device (slot and FRU serial number) listed again under another name counts once
            var renamed = Inventory(uuid);
            renamed["firmwareInventory"]["pciDevices"][1]["name"] = "Broadcom 5720 Port 2";
            // Renaming the second slot-1 entry still yields two rows, not three.
            Assert.Equal(2, IbSystemUpdate.RefreshInstalledFirmwareDriverCache(new JArray(renamed))[uuid].Count(x => x.Component.StartsWith("Broadcom 5720")));
        }

        [Fact]
        public void L8_CachesServersRefreshedAtOnce()
        {
            var uuids = Enumerable.Range(0, 20000).Select(x => Guid.NewGuid().ToString("N")).ToArray();
            // 20000 concurrent SetCache calls must lose no entry, since each one is read back
            // afterwards.
            System.Threading.Tasks.Parallel.ForEach(uuids, uuid => InstalledSystemUpdate.SetCache(uuid, null, "7X06"));
            Assert.All(uuids, uuid => Assert.Equal("7X06", InstalledSystemUpdate.GetMT(uuid)));
        }

        [Fact]
        public void L8_MatchingRules()
        {
            var pci = new SystemUpdate.HardwareID(@"PCI\VEN_14E4&DEV_165F&SUBSYS_432117AA");
            // The subsystem part "432117AA" is split and reordered into 17AA then 4321.
            Assert.Equal("14E4-165F-17AA-4321", pci.hardwareID);
            // "0000" in the third argument matches the device's 4321 while "1234" does not, and a
            // different second field "1660" fails.
            Assert.True(pci.IsMatch(new SystemUpdate.HardwareID("14E4", "165F", "0000", "17AA")));
            Assert.False(pci.IsMatch(new SystemUpdate.HardwareID("14E4", "165F", "1234", "17AA")));
            Assert.False(pci.IsMatch(new SystemUpdate.HardwareID("14E4", "1660", "4321", "17AA")));

            // Same stem with a different case matches across .inf and .sys, a prefixed id matches
            // its tail, and .dll against .sys does not.
            Assert.True(SystemUpdate.DriverFile.SoftwareIdComparison("b57nd60a.inf", "B57ND60A.sys"));
            Assert.True(SystemUpdate.DriverFile.SoftwareIdComparison("amd-lnvgy_chipset", "chipset"));
            Assert.False(SystemUpdate.DriverFile.SoftwareIdComparison("b57nd60a.dll", "b57nd60a.sys"));

            var xcc = new InstalledSystemUpdate { Component = "XCC (Backup)", Category = "XCC", Type = UpdatePackage.TypeOptions.NosFirmware, Version = "2.10", Build = "tgbt42a" };
            var up = UpdatePackage.ParseFromFile(Packages.Xml(Packages.NewDir(), Xcc, "7X05", "2.10"));
            // An installed 2.10 against package 2.10 is Inapplicable; lowering it to 2.01 makes
            // the package Applicable.
            Assert.Equal(MatchResult.Inapplicable, SystemUpdate.MatchSystemUpdate(xcc, up));
            xcc.Version = "2.01";
            Assert.Equal(MatchResult.Applicable, SystemUpdate.MatchSystemUpdate(xcc, up));
            // The build is uppercased in the installed text, and the target takes build B210 from
            // the package.
            Assert.Equal(Tuple.Create("2.01 (TGBT42A)", "2.10 (B210)"), SystemUpdate.GetMatchedInstalledTargetVersion(xcc, up));
            xcc.Type = UpdatePackage.TypeOptions.Driver;
            // A Driver component against a firmware package is Invalid rather than Inapplicable.
            Assert.Equal(MatchResult.Invalid, SystemUpdate.MatchSystemUpdate(xcc, up));
        }
    }
}
