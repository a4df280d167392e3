/*
 * Checks that UpdatePackage.ParseFromFile turns metadata files on disk into package objects. Each
 * test writes its metadata, and often a payload, into a fresh directory from Packages.NewDir, then
 * parses the returned path. The tests cover the XML (Legacy) and JSON (Labrador) flavors, a rollup
 * whose micro updates point back to it, the fix-ID rules that reject or normalise a package, and
 * filtering by operating system. They also check that a payload or inventory file failing its
 * checksum is moved into the repository's quarantine folder under the same directory.
 */
using System;
using System.IO;
using System.Linq;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Repository;
using Evritra.Server.Honolulu.Common.Utility;
using Xunit;

namespace IBMgmt.Tests.Common
{
    public class UpdatePackageTests
    {
        /// <summary>
        /// Both fix IDs are reused across tests, and the second package names the first as its
        /// prerequisite.
        /// </summary>
        private const string XccFix = "lnvgy_fw_xcc_tgbt42a-2.10_anyos_noarch";
        private const string NicFix = "lnvgy_fw_nic_bcm-1.5_anyos_noarch";

        [Fact]
        public void L6_ParsesTheLegacyXmlMetadata()
        {
            string dir = Packages.NewDir();
            // The machine type is passed in lower case; the asserts below expect it upper-cased.
            // The driver file entry "xcc-#2.10" is split at "-#" into a name and a version.
            string meta = Packages.Xml(dir, XccFix, "7x05", "2.10", preReq: new[] { "lnvgy_fw_uefi_ive1-3.0_anyos_noarch" }, driverFiles: new[] { "xcc-#2.10" });

            var up = UpdatePackage.ParseFromFile(meta);

            Assert.Equal(UpdatePackageFlavor.Legacy, up.Flavor);
            Assert.Equal(XccFix, up.FixId);
            Assert.Equal("Evritra XCC Update", up.Component);
            Assert.Equal(("2.10", "B210", "XCC"), (up.Version, up.Build, up.Category));
            Assert.Equal(UpdatePackage.TypeOptions.NosFirmware, up.Type);
            Assert.Equal(UpdatePackage.SeverityOptions.Suggested, up.Severity);
            Assert.True(up.IsRebootRequired);
            Assert.Null(up.SoftwareElementID);
            Assert.Equal(new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc), up.DateTimeUtc);
            // "7x05" comes back as "7X05" in ApplicableMTs and as the first item of the only
            // MtOsArch tuple. That tuple's OS and architecture are "NONE" because the package is
            // anyos/noarch.
            Assert.Equal(new[] { "7X05" }, up.ApplicableMTs);
            Assert.Equal(Tuple.Create("7X05", "NONE", "NONE"), Assert.Single(up.MtOsArch));
            Assert.Equal(new[] { "lnvgy_fw_uefi_ive1-3.0_anyos_noarch" }, up.PreReq);
            Assert.Equal(("xcc", "2.10"), (up.DriverFiles[0].name, up.DriverFiles[0].version));
            // The order is XML metadata first, then the payload found beside it.
            Assert.Equal(new[] { UpdateFileType.XmlMetadata, UpdateFileType.Payload }, up.UpdateFilesFound.Select(x => x.FileType));
            Assert.True(up.MetadataAndPayloadExist());
        }

        [Fact]
        public void L6_ParsesTheJsonMetadataAndARollupOfMicroPackages()
        {
            string dir = Packages.NewDir();
            // Here the machine type is embedded in a product string as "[7x05]". It is extracted
            // from the brackets and upper-cased to "7X05".
            string meta = Packages.Json(dir, NicFix, "Evritra ThinkSystem SR650-[7x05]-", "1.5", new[] { "NIC-BCM5720-1" }, preReq: new[] { XccFix });

            var up = UpdatePackage.ParseFromFile(meta);

            Assert.Equal(UpdatePackageFlavor.Labrador, up.Flavor);
            Assert.Equal(NicFix, up.FixId);
            // With no component name in this metadata, the component is built from the fix ID.
            Assert.Equal($"Evritra update {NicFix}", up.Component);
            Assert.Equal(("1.5", "B15", "NIC"), (up.Version, up.Build, up.Category));
            Assert.Equal(UpdatePackage.TypeOptions.NosFirmware, up.Type);
            Assert.False(up.IsRebootRequired);
            Assert.Equal(new DateTime(2024, 5, 2, 0, 0, 0, DateTimeKind.Utc), up.DateTimeUtc);
            Assert.Equal(new[] { XccFix }, up.PreReq);
            Assert.Equal(new[] { "7X05" }, up.ApplicableMTs);
            Assert.Equal(1UL, up.PayloadSize);
            // The entry "NIC-BCM5720-1" gives the driver name "BCM5720". Its version is the
            // package's "1.5", not the trailing "1", and its OS is "NONE".
            Assert.Equal(("BCM5720", "1.5", "NONE"), (up.DriverFiles[0].name, up.DriverFiles[0].version, up.DriverFiles[0].os));
            // A JSON package is found as four files: the index, the payload, the inventory JSON
            // and the signature, in that order.
            Assert.Equal(new[] { UpdateFileType.IndexMetadata, UpdateFileType.Payload, UpdateFileType.InventoryMetadata, UpdateFileType.SignatureMetadata },
                up.UpdateFilesFound.Select(x => x.FileType));
            Assert.True(up.MetadataAndPayloadExist());

            // The rollup's metadata lists two child fix IDs; the two children are written into the
            // same directory.
            string rollup = Packages.Rollup(dir, "lnvgy_fw_rollup_sr650-1.0_anyos_noarch", "7X05", "2.0", "lnvgy_fw_uefi_a-2.0_anyos_noarch", "lnvgy_fw_lxpm_b-2.0_anyos_noarch");
            var parent = UpdatePackage.ParseFromFile(rollup);

            Assert.Equal(new[] { "lnvgy_fw_uefi_a-2.0_anyos_noarch", "lnvgy_fw_lxpm_b-2.0_anyos_noarch" }, parent.MicroUpdates.Select(x => x.FixId));
            // Every micro update's Parent is the same rollup instance, not a copy.
            Assert.All(parent.MicroUpdates, m => Assert.Same(parent, m.Parent));
            // Each child's component is the upper-cased third token of its fix ID, e.g.
            // "lnvgy_fw_uefi_a-2.0..." gives "UEFI".
            Assert.Equal(new[] { "UEFI", "LXPM" }, parent.MicroUpdates.Select(x => x.Component));
            // The rollup's category equals that of its first child, UEFI.
            Assert.Equal("UEFI", parent.Category);
            Assert.Equal(2UL, parent.PayloadSize);
            Assert.True(parent.MetadataAndPayloadExist());
            // The rollup itself has only an index file, yet MetadataAndPayloadExist is true for
            // it.
            Assert.Equal(new[] { UpdateFileType.IndexMetadata }, parent.UpdateFilesFound.Select(x => x.FileType));
        }

        [Fact]
        public void L6_FixIdRulesDecideWhichPackagesAreSupported()
        {
            string dir = Packages.NewDir();
            string notAFix = Packages.Xml(dir, "my_update", "7X05", "1.0");
            string linuxDriver = Packages.Xml(dir, "lnvgy_dd_nic_bcm-1.0_linux_x86-64", "7X05", "1.0");
            string upperCase = Packages.Xml(dir, "LNVGY_FW_UEFI_IVE1-3.0_ANYOS_NOARCH", "7X05", "3.0");

            // A name without the fix-ID pattern throws UpdateNotSupportException, and the
            // exception carries the rejected ID in FixID.
            Assert.Equal("my_update", Assert.Throws<UpdateNotSupportException>(() => UpdatePackage.ParseFromFile(notAFix)).FixID);
            // A Linux driver package (dd, linux, x86-64) is rejected even though its name has the
            // fix-ID pattern.
            Assert.Throws<UpdateNotSupportException>(() => UpdatePackage.ParseFromFile(linuxDriver));
            // Passing false, true as the extra arguments lets the same rejected file parse,
            // keeping its name as FixId.
            Assert.Equal("my_update", UpdatePackage.ParseFromFile(notAFix, false, true).FixId);
            // An upper-case fix ID is stored lower-cased.
            Assert.Equal("lnvgy_fw_uefi_ive1-3.0_anyos_noarch", UpdatePackage.ParseFromFile(upperCase).FixId);
            Assert.Throws<FileNotFoundException>(() => UpdatePackage.ParseFromFile(Path.Combine(dir, "gone.xml")));

            string[] fixes = { XccFix, "lnvgy_dd_nic_bcm-1.0_windows_x86-64", "lnvgy_dd_nic_bcm-1.0_linux_x86-64", "lnvgy_fw_uefi_x-1_linux_noarch", "bad" };
            // For Windows, the anyos firmware and the Windows driver are kept. The Linux driver,
            // the linux-only firmware and the malformed "bad" are dropped.
            Assert.Equal(new[] { XccFix, "lnvgy_dd_nic_bcm-1.0_windows_x86-64" }, FixID.FilterSystemUpdatesByOS(UpdatePackage.OperatingSystemOptions.OsWindows, fixes));
            // For Linux, the anyos and linux firmware are kept, but the Linux driver is still
            // dropped, matching its rejection by ParseFromFile above.
            Assert.Equal(new[] { XccFix, "lnvgy_fw_uefi_x-1_linux_noarch" }, FixID.FilterSystemUpdatesByOS(UpdatePackage.OperatingSystemOptions.OsLinux, fixes));
            // A vendor prefix before the fix ID, joined by "-", picks the vendor-specific
            // component name.
            Assert.Equal("Broadcom Network Adapter/Device Driver", FixID.GetFormattedComponent(new FixID("brcm-lnvgy_dd_nic_bcm-1.0_windows_x86-64")));
        }

        [Fact]
        public void L6_PayloadAndInventoryFailingTheirChecksAreQuarantined()
        {
            string dir = Packages.NewDir();
            // The quarantine folder is expected inside the package directory itself.
            string quarantine = Path.Combine(dir, UpdatesRepository.QuarantineDirectoryName);

            // A crc that does not match the payload marks it missing and moves the ".exe" into
            // quarantine, so MetadataAndPayloadExist turns false.
            var badMd5 = UpdatePackage.ParseFromFile(Packages.Xml(dir, XccFix, "7X05", "2.10", crc: "0123456789abcdef0123456789abcdef"));
            Assert.False(badMd5.PayloadExist);
            Assert.False(badMd5.MetadataAndPayloadExist());
            Assert.True(File.Exists(Path.Combine(quarantine, XccFix + ".exe")));

            // a CRC-32 in the metadata is written with its bytes reversed
            string crcFix = "lnvgy_fw_uefi_ive1-3.0_anyos_noarch";
            File.WriteAllText(Path.Combine(dir, crcFix + ".exe"), $"payload of {crcFix}");
            string crc = MiscUtil.crc32Reverse(MiscUtil.crc32file(Path.Combine(dir, crcFix + ".exe")));
            // crcType 2 selects the CRC-32 check, so the reversed CRC of the written payload
            // passes.
            Assert.True(UpdatePackage.ParseFromFile(Packages.Xml(dir, crcFix, "7X05", "3.0", crc: crc, crcType: 2)).PayloadExist);

            // An all-zero SHA-256 fails against the JSON package's payload, which is then
            // quarantined with its ".bin" name.
            var badSha = UpdatePackage.ParseFromFile(Packages.Json(dir, NicFix, "7X05", "1.5", new[] { "NIC-BCM5720-1" }, payloadSha256: new string('0', 64)));
            Assert.False(badSha.PayloadExist);
            Assert.True(File.Exists(Path.Combine(quarantine, NicFix + ".bin")));

            string lxpm = "lnvgy_fw_lxpm_b-2.0_anyos_noarch";
            Packages.Json(dir, lxpm, "7X05", "2.0", new[] { "LXPM-B-1" });
            // Appending a single space changes the inventory file so its check fails. Parsing then
            // throws instead of returning a package, and the inventory is quarantined.
            File.AppendAllText(Path.Combine(dir, lxpm + "_inventory.json"), " ");
            Assert.Contains("Cannot find inventory json", Assert.ThrowsAny<Exception>(() => UpdatePackage.ParseFromFile(Path.Combine(dir, lxpm + "_index.json"))).Message);
            Assert.True(File.Exists(Path.Combine(quarantine, lxpm + "_inventory.json")));
        }
    }
}
