// Stand-in for Windows Server Cluster-Aware Updating (Microsoft.ClusterAwareUpdating.dll): the exception a plug-in
// throws to fail a CAU run, with the error id and PowerShell error category CAU reports for it.
using System;
using System.Management.Automation;

namespace Microsoft.ClusterAwareUpdating
{
    public class ClusterUpdateException : Exception
    {
        public ClusterUpdateException(string message, string errorId, ErrorCategory errorCategory)
            : this(message, errorId, errorCategory, null)
        {
        }

        public ClusterUpdateException(string message, string errorId, ErrorCategory errorCategory, Exception innerException)
            : base(message, innerException)
        {
            ErrorId = errorId;
            ErrorCategory = errorCategory;
        }

        public string ErrorId { get; }
        public ErrorCategory ErrorCategory { get; }
    }
}
