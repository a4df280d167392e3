// Stand-in for Windows Server Cluster-Aware Updating (Microsoft.ClusterAwareUpdating.dll): the plug-in contract.
// CAU finds the class marked [ClusterUpdatingPlugin(name)] that implements IClusterUpdatingPlugin, creates it with
// (clusterName, credential, arguments, cancelToken) and asks it for one IClusterNodeUpdater per node.
using System;
using System.Threading.Tasks;

namespace Microsoft.ClusterAwareUpdating
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ClusterUpdatingPluginAttribute : Attribute
    {
        public ClusterUpdatingPluginAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public interface IClusterUpdatingPlugin : IDisposable
    {
        IClusterNodeUpdater CreateUpdater(string machineName, Guid runId);
    }

    public interface IClusterNodeUpdater : IDisposable
    {
        Task ScanAsync(IScanCallback scanCallback);

        Task StageAsync(IStageCallback stageCallback);

        Task InstallAsync(IInstallCallback installCallback);
    }
}
