/*
 * Tests recipe handling on top of SystemUpdateTests' repository and inventory: which collections
 * apply to a server and each component's compliance, verification of recipes against package
 * metadata, choice of best recipes for machine types, and rendering of long lists on several
 * threads. _recipe builds each UpdateCollection from the JSON shape the gateway receives.
 */
using System;
using System.Linq;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Repository;
using Evritra.Server.Honolulu.Common.ServerUpdate;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IBMgmt.Tests.Common
{
    [Collection(AppDataCollection.Name)]
    public class UpdateCollectionTests
    {
        private const string Xcc = "lnvgy_fw_xcc_tgbt42a-2.10_anyos_noarch";
        private const string Uefi = "lnvgy_fw_uefi_ive1-3.0_anyos_noarch";
        private const string NicFw = "lnvgy_fw_nic_bcm-1.5_anyos_noarch";
        private const string NicDd = "brcm-lnvgy_dd_nic_bcm-2.0_windows_x86-64";
        /// <summary>
        /// A fixId that no package in the repository has.
        /// </summary>
        private const string Missing = "lnvgy_fw_bmc_none-1_anyos_noarch";
        /// <summary>
        /// A driver for a device that the inventory lacks.
        /// </summary>
        private const string Chipset = "intc-lnvgy_dd_chipset_c620-10.1_windows_x86-64";

        /// <summary>A best recipe as the gateway receives it, for the given machine types, on Windows 2022</summary>
        private static UpdateCollection _recipe(string name, string[] mts, params (string component, string[] fixes)[] components)
        {
            // ToObject deserialises through Newtonsoft, so these property names must match
            // UpdateCollection's JSON mapping.
            return new JObject
            {
                ["name"] = name, ["version"] = "24.1",
                ["definitions"] = new JArray(new JObject
                {
                    ["machineTypes"] = new JArray(mts), ["OS"] = new JArray("Windows 2022"), ["fixesIgnored"] = new JArray("lnvgy_fw_lxpm"),
                    ["components"] = new JArray(components.Select(c => new JObject { ["component"] = c.component, ["fixes"] = new JArray(c.fixes) })),
                }),
            }.ToObject<UpdateCollection>();
        }

        [Fact]
        public void L9_RendersTheApplicableCollectionsOfAServer()
        {
            SystemUpdateTests.FillRepository();
            string uuid = Guid.NewGuid().ToString("N");
            IbSystemUpdate.RefreshInstalledFirmwareDriverCache(new JArray(SystemUpdateTests.Inventory(uuid)));
            // a chipset driver none of whose files the server has: not offered
            Packages.Json(UpdatesRepository.GetSingleton().LocalUpdateRepositoryDirectory, Chipset, "7X05", "10.1", new[] { "DRVWN_ialpss2_8086-A0E8-17AA-0000-12" });
            // 7X06 is the machine type the inventory reports, while the packages are made for
            // 7X05.
            var recipe = _recipe("SR650 best recipe", new[] { "7X05", "7X06" },
                ("XCC (Primary)", new[] { Xcc }), ("UEFI (Primary)", new[] { Uefi }), ("Broadcom 5720", new[] { NicFw, NicDd }), ("Intel Chipset", new[] { Chipset }));

            var result = UpdateCollection.GetApplicableUpdateCollections(new[] { recipe }, new[] { uuid }, "Windows");

            var server = Assert.Single((JArray)result["servers"]);
            Assert.Equal(uuid, (string)server["uuid"]);
            var collection = Assert.Single((JArray)server["applicableCollections"]);
            Assert.Equal("SR650 best recipe", (string)collection["collectionName"]);
            // XCC 2.00 below 2.10 is not compliant and UEFI 3.10 above 3.0 is. The NIC's empty
            // build renders as "1.0" without parentheses, and Chipset gets no row.
            Assert.Equal(new[]
            {
                "XCC (Primary) " + Xcc + " False 2.00 (B2.00) 2.10 (B210)",
                "UEFI (Primary) " + Uefi + " True 3.10 (B3.10) 3.0 (B30)",
                "Broadcom 5720 " + NicFw + " False 1.0 1.5/1.5",
                "Broadcom 5720 " + NicFw + " False 1.0 1.5/1.5",
                "Broadcom 5720 " + NicDd + " False 1.0 2.0/2.0",
            }, collection["components"].Select(c => string.Join(" ", c["componentName"], c["fixID"], c["complianceStatus"], c["installedVersion"], c["targetVersion"])));
            Assert.Equal(new[] { "lnvgy_fw_lxpm" }, collection["fixesIgnored"].ToObject<string[]>());
            // Updates still include Chipset, which has no row in components.
            Assert.Equal(new[] { NicDd, Chipset, NicFw, Uefi, Xcc }, result["updates"].Select(x => (string)x["fixId"]).OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal("", (string)result["message"]);
        }

        [Fact]
        public void L9_VerifiesCollectionsAndListsBestRecipesForMachineTypes()
        {
            SystemUpdateTests.FillRepository();
            // Xcc's metadata lists only 7X05, so 7D2V is reported; Missing has no package.
            var sr650 = _recipe("SR650", new[] { "7X05", "7D2V" }, ("XCC (Primary)", new[] { Xcc, Missing }));
            var other = _recipe("SR630", new[] { "7X01" }, ("UEFI (Primary)", new[] { Uefi }));

            var invalid = UpdateCollection.VerifyUpdateCollections(new[] { sr650, other });

            Assert.Equal(new[]
            {
                $"SR650 {Xcc} The machine types are not included in the update metadata: 7D2V",
                $"SR650 {Missing} Invalid fix ID or the update package was not found",
                $"SR630 {Uefi} The machine types are not included in the update metadata: 7X01",
            }, invalid.Select(x => $"{x["collectionName"]} {x["fixID"]} {x["message"]}"));

            // Only SR650 covers 7X05, and its updates hold just Xcc because Missing has no
            // package.
            var recipes = UpdateCollection.GetBestRecipes(new[] { sr650, other }, new[] { "7X05" });
            Assert.Equal("SR650", (string)Assert.Single((JArray)recipes["collections"])["name"]);
            Assert.Equal(Xcc, (string)Assert.Single((JArray)recipes["updates"])["fixId"]);
        }

        private class Unrenderable : IJsonifiable
        {
            /// <summary>
            /// Throws on rendering so that a failure on a worker thread can be observed.
            /// </summary>
            public JObject ToJSON(params object[] args) => throw new InvalidOperationException("cannot be rendered");
        }

        [Fact]
        public void L9_RendersALongListInOrderOnSeveralThreads()
        {
            var updates = Enumerable.Range(0, 40).Select(i => new UpdateCollection.Calibration { fixId = "fix" + i, driverFiles = new SystemUpdate.DriverFile[0] }).ToArray();
            // The output order must equal the input order even though items are rendered on
            // several threads.
            Assert.Equal(updates.Select(x => x.fixId), JsonHelper.ToJArray(updates, 4, 1).Select(x => (string)x["fixId"]));

            var failing = new IJsonifiable[] { new Unrenderable() }.Concat(updates).ToArray();
            // One failing item makes the whole call throw AggregateException.
            Assert.Throws<AggregateException>(() => JsonHelper.ToJArray(failing, 4, 1));
        }
    }
}
