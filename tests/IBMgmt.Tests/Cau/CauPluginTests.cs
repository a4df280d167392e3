/*
 * Checks that the CAU plug-in is found and built the way CAU builds it, and how CreateUpdater
 * fails when the node session cannot be opened. Create finds the plug-in class by reflection,
 * turns "key=value" strings into the argument table and calls its constructor. Each test then
 * asserts the ErrorId and ErrorCategory of the ClusterUpdateException, and whether a further
 * ClusterUpdateException is wrapped inside it.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Threading;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.IBMgmt.CauPlugin;
using Microsoft.ClusterAwareUpdating;
using Xunit;

namespace IBMgmt.Tests.Cau
{
    // the plug-in logs through the process-wide LoggerWacPlugin: it runs apart from the other tests that use it, and gives it back
    [Collection(IBMgmt.Tests.Common.AppDataCollection.Name)]
    public class CauPluginTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so this captures the logger that
        /// was in place before that test's plug-in existed, and Dispose puts it back.
        /// </summary>
        private readonly ILogger _gatewayLogger = LoggerWacPlugin.GetSingleton().Logger;

        public void Dispose()
        {
            LoggerWacPlugin.GetSingleton().setLogger(_gatewayLogger);
        }

        // the plug-in as CAU creates it: the class marked [ClusterUpdatingPlugin] that implements IClusterUpdatingPlugin,
        // given the cluster, no credential, the plug-in arguments and a cancellation token
        private static IClusterUpdatingPlugin Create(params string[] arguments)
        {
            // Single throws when no class matches and also when two or more match, so a second
            // marked plug-in class in the assembly makes every test here fail.
            Type type = typeof(CauPlugin).Assembly.GetTypes().Single(t => typeof(IClusterUpdatingPlugin).IsAssignableFrom(t)
                && t.GetCustomAttribute<ClusterUpdatingPluginAttribute>() != null);
            Hashtable table = new Hashtable();
            // Split('=', 2) cuts at the first '=' only, so "RootFolderPath=C:\a=b" gives the key
            // "RootFolderPath" and the value "C:\a=b"; an argument without '=' gives one part, and
            // pair[1] throws.
            foreach (string[] pair in arguments.Select(a => a.Split('=', 2)))
            {
                // A repeated key keeps its last value.
                table[pair[0]] = pair[1];
            }
            return (IClusterUpdatingPlugin)Activator.CreateInstance(type, "cluster1", null, table, CancellationToken.None);
        }

        [Fact]
        public void C1_WacPluginFromItsArgumentsOpensASessionPerNode()
        {
            string root = Directory.CreateTempSubdirectory().FullName;
            using IClusterUpdatingPlugin plugin = Create("RootFolderPath=" + root, "UpdateType=WAC");
            Assert.Equal("Evritra.LXCI.CauPlugin", plugin.GetType().GetCustomAttribute<ClusterUpdatingPluginAttribute>().Name);

            // node sessions are PowerShell remoting (Windows): here the session cannot be opened
            var e = Assert.Throws<ClusterUpdateException>(() => plugin.CreateUpdater("node1", Guid.NewGuid()));
            Assert.Equal("PowershellSessionCreateFailed", e.ErrorId);
            Assert.Equal(ErrorCategory.OpenError, e.ErrorCategory);
            Assert.Contains("\"node1\"", e.Message);
            // The inner exception is not itself a ClusterUpdateException, which tells this session
            // failure apart from the missing-argument case below, where the same outer ErrorId
            // wraps one.
            Assert.IsNotType<ClusterUpdateException>(e.InnerException);
        }

        [Fact]
        public void C1_SbePluginNeedsTheMachineStageRootPath()
        {
            using IClusterUpdatingPlugin plugin = Create("UpdateType=SBE");

            // machine-scope environment variables exist only on Windows
            var e = Assert.Throws<ClusterUpdateException>(() => plugin.CreateUpdater("node1", Guid.NewGuid()));
            Assert.Equal("MissingEnvironmentVariable", e.ErrorId);
            Assert.Contains("SBEStageRootPath", e.Message);
        }

        [Fact]
        public void CreateUpdater_WithoutRootFolderPath_FailsOnTheMissingArgument()
        {
            using IClusterUpdatingPlugin plugin = Create("UpdateType=WAC");

            // Without RootFolderPath the outer error is still PowershellSessionCreateFailed, and
            // the actual cause is only found in its inner exception.
            var e = Assert.Throws<ClusterUpdateException>(() => plugin.CreateUpdater("node1", Guid.NewGuid()));
            Assert.Equal("PowershellSessionCreateFailed", e.ErrorId);
            var inner = Assert.IsType<ClusterUpdateException>(e.InnerException);
            Assert.Equal("MissingUpdateFolderPathArg", inner.ErrorId);
            Assert.Equal(ErrorCategory.InvalidArgument, inner.ErrorCategory);
        }
    }
}
