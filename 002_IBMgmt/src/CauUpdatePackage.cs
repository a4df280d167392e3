/*
 * Holds one update's selection flag, CAU update info, installation state and descriptive fields.
 */
using Evritra.Server.Honolulu.Common;
using Microsoft.ClusterAwareUpdating;

namespace Evritra.Server.Honolulu.IBMgmt.CauPlugin
{
    public class CauUpdatePackage
    {
        public bool userSelect = false;
        public UpdateInfo cauUpdateInfo = null;
        public PsmUpdateTask.UpdateInstallationState state;

        /// <summary>
        /// Compares enum values: any state whose value is above Downloaded counts as finished.
        /// </summary>
        public bool isFinished()
        {
            return state > PsmUpdateTask.UpdateInstallationState.Downloaded;
        }

        public string component = string.Empty;
        public string fixId = string.Empty;
        public string updateTitle = string.Empty;
        public string updateDescription = string.Empty;
        public string[] updateFiles = new string[] { };
    }
}
