using System;
using System.IO;
using System.Linq;
using Evritra.Server.Honolulu.Common;
using Xunit;

namespace IBMgmt.Tests.Common
{
    public class LoggingTests
    {
        [Fact]
        public void L1_LoggerSplitsItsFileAndKeepsItsQuota()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // A quota of 400 bytes against lines of about 96 bytes.
            var logger = new WacGatewayLogger(Path.Combine(dir, "quota.log.txt"), LogLevel.Info, 400);
            logger.Open(false);

            // lines of about 96 bytes: the file is split once it passes half of the quota,
            // and the oldest split file goes once all of them pass the quota
            for (int round = 0; round < 3; round++)
            {
                for (int i = 0; i < 3; i++)
                {
                    logger.Info(new string('x', 60));
                }
                System.Threading.Thread.Sleep(1100);
            }

            var files = logger.FindLogFiles(true);
            Assert.Equal(2, files.Length);
            Assert.Contains(logger.LogFilePath, files);
            // 9 lines written in three rounds of 3. The oldest split file, one round, was removed.
            Assert.Equal(9 - 3, files.Sum(f => File.ReadAllLines(f).Length));
        }
    }
}
