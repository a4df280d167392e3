/*
 * Checks the local folder helpers on one temporary tree: a recursive copy of two levels, directory
 * creation through a local PowerShell session, and size, existence and type queries, including a
 * missing path.
 */
using System.IO;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Utility;
using Xunit;

namespace IBMgmt.Tests.Common
{
    public class SysUtilTests
    {
        [Fact]
        public void L21_LocalFoldersAreCopiedCreatedAndMeasured()
        {
            string dir = Packages.NewDir(), copy = Path.Combine(dir, "copy"), byShell = Path.Combine(dir, "by shell");
            Directory.CreateDirectory(Path.Combine(dir, "src", "sub"));
            File.WriteAllText(Path.Combine(dir, "src", "a.txt"), "12345");
            File.WriteAllText(Path.Combine(dir, "src", "sub", "b.txt"), "123");

            SysUtil.CopyFolder(Path.Combine(dir, "src"), copy, true);
            using (var ps = new PowerShellLocal())
            {
                // CreateDirectory returns the path it made, here one containing a space.
                Assert.Equal(byShell, SysUtil.CreateDirectory(byShell, ps));
            }

            // 8 bytes is 5 from a.txt plus 3 from sub/b.txt, so the size counts nested files.
            Assert.Equal(8, SysUtil.GetDirectorySize(copy));
            Assert.True(SysUtil.Exists(byShell) && SysUtil.IsDirectory(byShell) && SysUtil.IsFile(Path.Combine(copy, "sub", "b.txt")));
            Assert.False(SysUtil.Exists(Path.Combine(dir, "none")));
            // A missing source throws instead of producing an empty copy.
            Assert.Throws<DirectoryNotFoundException>(() => SysUtil.CopyFolder(Path.Combine(dir, "none"), copy, false));
        }
    }
}
