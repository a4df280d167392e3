/*
 * Tests UpdatesRepository against package folders written by Packages. It covers queries by
 * machine type, operating system and excluded fix-id prefixes, and resolving prerequisites and the
 * micro packages of a rollup. It also covers exporting to a zip, importing a multipart upload, and
 * backing up, restoring and copying packages with XML and JSON metadata. Server types and the app
 * repository are process-wide, hence the shared AppData collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Net;
using Evritra.Server.Honolulu.Common.Repository;
using Evritra.Server.Honolulu.Common.Utility;
using Xunit;

namespace IBMgmt.Tests.Common
{
    [Collection(AppDataCollection.Name)]
    public class RepositoryTests
    {
        /// <summary>
        /// Xcc names Uefi as its prerequisite in _folder, so queries that include prerequisites
        /// return both.
        /// </summary>
        private const string Xcc = "lnvgy_fw_xcc_tgbt42a-2.10_anyos_noarch";
        private const string Uefi = "lnvgy_fw_uefi_ive1-3.0_anyos_noarch";
        private const string Nic = "lnvgy_fw_nic_bcm-1.5_anyos_noarch";
        /// <summary>
        /// Rollup is the macro package. MicroUefi is a micro package inside it, addressed as
        /// "Rollup/MicroUefi".
        /// </summary>
        private const string Rollup = "lnvgy_fw_rollup_sr650-1.0_anyos_noarch";
        private const string MicroUefi = "lnvgy_fw_uefi_a-2.0_anyos_noarch";

        /// <summary>XCC (needs UEFI) and UEFI for the SR650 7X05 in XML, a NIC package in JSON for the SR650 V2 7D2V</summary>
        private static string _folder()
        {
            string dir = Packages.NewDir();
            Packages.Xml(dir, Xcc, "7X05", "2.10", preReq: new[] { Uefi });
            Packages.Xml(dir, Uefi, "7X05", "3.0", category: "UEFI");
            Packages.Json(dir, Nic, "7D2V", "1.5", new[] { "NIC-BCM5720-1" });
            // An XML file that is no package metadata. Every query below returns only the three
            // packages, so it must be skipped.
            File.WriteAllText(Path.Combine(dir, "notes.xml"), "<notes/>");
            return dir;
        }

        [Fact]
        public void L7_QueriesPackagesAndTheirPrerequisites()
        {
            // Compatibility groups come from the loaded server types. Without them 7X06 would
            // match nothing.
            AppDataCollection.LoadServerTypes();
            string dir = _folder();

            // 7X06 is in the compatibility group of 7X05
            Assert.Equal(new[] { Uefi, Xcc }, UpdatesRepository.GetUpdatePackages(new[] { "7X06" }, null, dir).Select(x => x.FixId).OrderBy(x => x));
            // The fourth argument excludes fix ids by prefix, which removes Xcc and Uefi and
            // leaves Nic.
            Assert.Equal(new[] { Nic }, UpdatesRepository.GetUpdatePackages(null, null, dir, new[] { "lnvgy_fw_xcc", "lnvgy_fw_uefi" }).Select(x => x.FixId));
            // Nic fits 7D2V but not the WS2022 filter, so nothing matches.
            Assert.Empty(UpdatesRepository.GetUpdatePackages(new[] { "7D2V" }, new[] { UpdatePackage.OperatingSystemOptions.WS2022 }, dir));

            // Item1 lists the requested package before its prerequisites. Item2 lists the
            // requested ids that could not be found.
            var found = UpdatesRepository.PickupUpdatesAndPrerequisites(new[] { Xcc, "lnvgy_fw_bmc_none-1_anyos_noarch" }, null, dir);
            Assert.Equal(new[] { Xcc, Uefi }, found.Item1.Select(x => x.FixId));
            Assert.Equal(new[] { "lnvgy_fw_bmc_none-1_anyos_noarch" }, found.Item2);
            // False leaves out prerequisites. In the next call, true with the 7D2V filter drops
            // Xcc, which is for 7X05.
            Assert.Equal(new[] { Xcc }, UpdatesRepository.GetUpdatePackagesByFixIDs(new[] { Xcc }, dir, false).Select(x => x.FixId));
            Assert.Empty(UpdatesRepository.GetUpdatePackagesByFixIDs(new[] { Xcc }, dir, true, null, new[] { "7D2V" }));
            Assert.Equal(new[] { "lnvgy_fw_bmc_none-1_anyos_noarch" },
                UpdatesRepository.DetectSystemUpdatesNotFound(found.Item1, new[] { "lnvgy_fw_bmc_none-1_anyos_noarch" }));
        }

        [Fact]
        public void L7_FindsMicroPackagesByMacroAndMicroFixIds()
        {
            string dir = Packages.NewDir();
            var parent = UpdatePackage.ParseFromFile(Packages.Rollup(dir, Rollup, "7X05", "2.0", MicroUefi, "lnvgy_fw_lxpm_b-2.0_anyos_noarch"));

            // The first call resolves "macro/micro" ids from the folder. The second resolves them
            // from the parent's micro packages, with no folder, and reports the unknown "other" in
            // Item2.
            var fromRepository = UpdatesRepository.PickupUpdatesAndPrerequisites(new[] { $"{Rollup}/{MicroUefi}" }, null, dir);
            var fromCandidates = UpdatesRepository.PickupUpdatesAndPrerequisites(new[] { $"{Rollup}/{MicroUefi}", $"{Rollup}/other" }, parent.MicroUpdates.ToArray());

            Assert.Equal(MicroUefi, Assert.Single(fromRepository.Item1).FixId);
            Assert.Equal(MicroUefi, Assert.Single(fromCandidates.Item1).FixId);
            Assert.Equal(new[] { $"{Rollup}/other" }, fromCandidates.Item2);
        }

        [Fact]
        public void L7_ExportsThePackagesOfTheGivenFolder()
        {
            // Starts from an empty shared app repository so the export is not affected by files
            // left by earlier tests.
            AppDataCollection.EmptyRepository();
            string dir = _folder();

            var exported = UpdatesRepository.ExportSystemUpdates(new[] { Xcc, Nic }, dir);

            Assert.NotNull(exported);
            using (var zip = ZipFile.OpenRead(exported.Item1))
            {
                // Nic is requested too, but the zip holds only Xcc and its prerequisite Uefi, each
                // as metadata plus payload.
                Assert.Equal(new[] { Uefi + ".exe", Uefi + ".xml", Xcc + ".exe", Xcc + ".xml" }, zip.Entries.Select(x => x.Name).OrderBy(x => x));
            }
            // Item2 maps each fix id to its files, metadata first.
            Assert.Equal(new[] { Xcc + ".xml", Xcc + ".exe" }, exported.Item2[Xcc]);
        }

        [Fact]
        public void L7_ImportsAnUploadedZipIntoTheGivenFolder()
        {
            string src = _folder(), dst = Packages.NewDir(), zip = Path.Combine(Packages.NewDir(), "updates.zip");
            // Removing the stray file leaves only package files in the uploaded zip.
            File.Delete(Path.Combine(src, "notes.xml"));
            ZipUtil.CompressArchive(src, zip);

            var imported = UpdatesRepository.ImportSystemUpdates(Packages.Multipart(UpdatesRepository.UploadPayloadName, "updates.zip", File.ReadAllBytes(zip)), dst);

            Assert.Equal(new[] { Nic, Uefi, Xcc }, imported.Select(x => x.FixId).OrderBy(x => x));
            // Reading from dst with prerequisites returns Uefi too, so the import kept the
            // dependency links.
            Assert.Equal(new[] { Xcc, Uefi }, UpdatesRepository.GetUpdatePackagesByFixIDs(new[] { Xcc }, dst).Select(x => x.FixId));
            // JSON metadata is named "<fixId>_index.json". The check confirms its payload was
            // imported alongside it.
            Assert.True(UpdatePackage.ParseFromFile(Path.Combine(dst, Nic + "_index.json")).MetadataAndPayloadExist());

            // an upload cut off inside the file is no upload
            var cut = Packages.Multipart(UpdatesRepository.UploadPayloadName, "updates.zip", File.ReadAllBytes(zip));
            // Dropping the last 100 bytes cuts the form inside the file part, and the import
            // rejects it with InvalidFormDataException.
            cut.SetLength(cut.Length - 100);
            Assert.Throws<InvalidFormDataException>(() => UpdatesRepository.ImportSystemUpdates(cut, Packages.NewDir()));
        }

        [Fact]
        public void L7_BacksUpRestoresAndCopiesBothMetadataForms()
        {
            AppDataCollection.LoadServerTypes();
            string src = _folder(), backup = Packages.NewDir(), restored = Packages.NewDir(), copied = Packages.NewDir();
            Packages.Rollup(src, Rollup, "7X05", "2.0", MicroUefi);
            // The job lets the backup report progress, which is checked below.
            var job = Job.newJob("backup", "BackupSystemUpdates", null, null, null);

            var saved = UpdatesRepository.BackupSystemUpdates(backup, null, null, null, src, job);

            Assert.Equal(new[] { Nic, Rollup, Uefi, Xcc }, saved.Item1.Select(x => x.FixId).OrderBy(x => x));
            // Every saved package points at the backup folder, not the source.
            Assert.All(saved.Item1, x => Assert.Equal(backup, x.UpdateDirPath));
            Assert.Equal(MicroUefi, Assert.Single(saved.Item1.Single(x => x.FixId == Rollup).MicroUpdates).FixId);
            Assert.Equal(99, job.Progress); // a job shows 100 only once it has finished

            // Restores only the requested Xcc plus its prerequisite, and reports the unknown id
            // separately.
            var back = UpdatesRepository.RestoreSystemUpdates(backup, null, null, new[] { Xcc, "lnvgy_fw_bmc_none-1_anyos_noarch" }, restored);
            Assert.Equal(new[] { Xcc, Uefi }, back.Item1.Select(x => x.FixId));
            Assert.Equal(new[] { "lnvgy_fw_bmc_none-1_anyos_noarch" }, back.Item2);

            var copy = UpdatesRepository.CopySystemUpdates(src, copied, new[] { Uefi, Nic }, null, null,
                new Dictionary<string, List<string>> { { Uefi, new List<string> { "7d2v" } }, { Nic, new List<string> { "7X05" } } });
            Assert.Equal(new[] { "7X05", "7D2V" }, copy.Item1.Single(x => x.FixId == Uefi).ApplicableMTs);
            Assert.Equal(new[] { "7D2V", "7X05" }, copy.Item1.Single(x => x.FixId == Nic).ApplicableMTs);
            // The copied XML metadata itself is rewritten to name the added 7D2V type.
            Assert.Contains("Evritra ThinkSystem SR650 V2-[7D2V]-", File.ReadAllText(Path.Combine(copied, Uefi + ".xml")));
        }
    }
}
