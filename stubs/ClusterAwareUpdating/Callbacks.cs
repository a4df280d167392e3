// Stand-in for Windows Server Cluster-Aware Updating (Microsoft.ClusterAwareUpdating.dll): the callbacks through
// which a node updater reports its scan, staging and installation results to CAU.
namespace Microsoft.ClusterAwareUpdating
{
    public interface IScanCallback
    {
        void ReportApplicableUpdate(UpdateInfo update);
    }

    public interface IStageCallback
    {
        void ReportStagingResult(UpdateStagingResult result);
    }

    public interface IInstallCallback
    {
        void ReportInstallResult(UpdateInstallResult result);

        void WriteVerbose(string message);
    }
}
