// Stand-in for Windows Server Cluster-Aware Updating (Microsoft.ClusterAwareUpdating.dll): an update of a node and
// the results reported for it.
using System;

namespace Microsoft.ClusterAwareUpdating
{
    public enum ResultCode
    {
        Succeeded,
        SucceededWithErrors,
        Failed
    }

    public record UpdateInfo(string NodeName, string UpdateId, string UpdateTitle, string UpdateDescription);

    public record UpdateStagingResult(UpdateInfo Update, ResultCode ResultCode, int ErrorCode, DateTime StagedTimeUtc);

    public record UpdateInstallResult(UpdateInfo Update, ResultCode ResultCode, int ErrorCode, bool RebootRequired, bool RebootPending,
        DateTime InstalledTimeUtc)
    {
        public UpdateInstallResult(string nodeName, string updateId, string updateTitle, string updateDescription, ResultCode resultCode,
            int errorCode, bool rebootRequired, bool rebootPending, DateTime installedTimeUtc)
            : this(new UpdateInfo(nodeName, updateId, updateTitle, updateDescription), resultCode, errorCode, rebootRequired, rebootPending, installedTimeUtc)
        {
        }
    }
}
