/*
 * Exercises the ZipUtil helpers on one archive built from a temporary folder that holds a file, a
 * subfolder file and an empty folder. The archive is compressed and expanded, then files are added
 * with and without overwrite and extracted flat or by name. The test also reads one entry's size
 * and MD5 and checks the argument errors. Each step works on the archive as the previous one left
 * it, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Evritra.Server.Honolulu.Common.Utility;
using Xunit;

namespace IBMgmt.Tests.Common
{
    public class ZipUtilTests
    {
        [Fact]
        public void L19_ZipsAndUnzipsFilesAndFolders()
        {
            string src = Packages.NewDir(), work = Packages.NewDir();
            File.WriteAllText(Path.Combine(src, "a.txt"), "first");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "second");
            Directory.CreateDirectory(Path.Combine(src, "empty"));
            string zip = Path.Combine(work, "folder.zip");

            // The whole folder is archived, keeping "sub/b.txt" as a nested path that the expand
            // step restores.
            ZipUtil.CompressArchive(src, zip);
            ZipUtil.ExpandArchive(zip, Path.Combine(work, "expanded"));
            Assert.Equal("second", File.ReadAllText(Path.Combine(work, "expanded", "sub", "b.txt")));

            string c = Path.Combine(work, "c.txt"), a = Path.Combine(work, "a.txt");
            File.WriteAllText(c, "third");
            File.WriteAllText(a, "replaced");
            // With false, the existing entry a.txt keeps its old content "first", while the new
            // c.txt is still added.
            ZipUtil.addFilesToZipArchive(zip, false, c, a);
            Assert.Equal("first", _entry(zip, "a.txt"));
            // With true, an entry of the same name is replaced.
            ZipUtil.addFilesToZipArchive(zip, true, a);
            Assert.Equal(("replaced", "third"), (_entry(zip, "a.txt"), _entry(zip, "c.txt")));

            string flat = Directory.CreateDirectory(Path.Combine(work, "flat")).FullName;
            // Extraction flattens paths: "sub/b.txt" lands as b.txt in the target folder. The
            // returned list holds the bare names.
            Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, ZipUtil.extractZipArchive(zip, flat).OrderBy(x => x));
            Assert.Equal("second", File.ReadAllText(Path.Combine(flat, "b.txt")));

            string picked = Path.Combine(work, "picked.txt");
            // Each pair maps an entry name to a destination path. Names absent from the archive
            // are skipped, so only "c.txt" is returned.
            Assert.Equal(new[] { "c.txt" }, ZipUtil.extractFromZipArchive(zip, new KeyValuePair<string, string>("c.txt", picked), new KeyValuePair<string, string>("none.txt", a)));
            Assert.Equal("third", File.ReadAllText(picked));

            var info = ZipUtil.GetOneFileInfoFromZip(zip, "b.txt");
            // Item1 is the entry's length, 6 bytes for "second", and Item2 its MD5, equal to that
            // of the extracted copy.
            Assert.Equal((6L, MiscUtil.md5file(Path.Combine(flat, "b.txt"))), (info.Item1, info.Item2));
            Assert.Null(ZipUtil.GetOneFileInfoFromZip(zip, "none.txt"));

            Assert.Throws<FileNotFoundException>(() => ZipUtil.addFilesToZipArchive(zip, true, Path.Combine(work, "none.txt")));
            // Calling with no files at all is refused with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => ZipUtil.addFilesToZipArchive(zip, true));
            Assert.Throws<ArgumentException>(() => ZipUtil.GetOneFileInfoFromZip(Path.Combine(work, "none.zip"), "a.txt"));
        }

        /// <summary>
        /// Reads an entry's full text straight through ZipFile, so the checks above do not rely on
        /// ZipUtil's own readers.
        /// </summary>
        private static string _entry(string zip, string name)
        {
            using (var archive = ZipFile.OpenRead(zip))
            using (var reader = new StreamReader(archive.GetEntry(name).Open()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
