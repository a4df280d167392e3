using System;
namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    /// <summary>
    /// bootable is nullable, so null (not reported) stays distinct from false.
    /// </summary>
    [Serializable]
    public class StorageVolumeModel
    {
        /// <summary> Virtual disk name </summary>
        public string name;

        /// <summary> Was the volume was created default bootable? </summary>
        public bool? bootable;
    }
}
