using System;
using System.IO;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Utility;
using Xunit;

namespace IBMgmt.Tests.Common
{
    public class SysUtilTests
    {
        [Fact]
        public void L21_LocalFoldersAndTheSystemsProgramData()
        {
            string dir = Packages.NewDir(), copy = Path.Combine(dir, "copy"), byShell = Path.Combine(dir, "by shell");
            Directory.CreateDirectory(Path.Combine(dir, "src", "sub"));
            File.WriteAllText(Path.Combine(dir, "src", "a.txt"), "12345");
            File.WriteAllText(Path.Combine(dir, "src", "sub", "b.txt"), "123");

            SysUtil.CopyFolder(Path.Combine(dir, "src"), copy, true);
            using (var ps = new PowerShellLocal())
            {
                Assert.Equal(byShell, SysUtil.CreateDirectory(byShell, ps));
            }

            Assert.Equal(8, SysUtil.GetDirectorySize(copy));
            Assert.True(SysUtil.Exists(byShell) && SysUtil.IsDirectory(byShell) && SysUtil.IsFile(Path.Combine(copy, "sub", "b.txt")));
            Assert.False(SysUtil.Exists(Path.Combine(dir, "none")));
            Assert.Throws<DirectoryNotFoundException>(() => SysUtil.CopyFolder(Path.Combine(dir, "none"), copy, false));
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), SysUtil.GetProgramDataPath());
            // volumes, shares, machine type and OS come from WMI (Windows)
            Assert.Throws<PlatformNotSupportedException>(() => SysUtil.GetVolumeSizeFromPath(dir));
            Assert.Equal((string.Empty, string.Empty), (SysUtil.GetMachineType(), SysUtil.GetOsCaption()));
        }

        [Fact]
        public void L21_UncShareIsTheServerAndShareOfThePathConnectedWithMpr()
        {
            Assert.Throws<ArgumentNullException>(() => new UNCShare(@"\\server"));

            // Mpr.dll (Windows) connects the share: each shorter path down to the share is tried, then the first error thrown
            Assert.Throws<DllNotFoundException>(() => new UNCShare(@"\\server\share\cau\updates", "user", "password"));
            Assert.Throws<DllNotFoundException>(() => UNCShare.ConnectUNCShareAndCreateDirectories(@"\\server\share\cau\updates"));
        }
    }
}
