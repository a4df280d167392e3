/*
 * Serializable pair of a package and its post package, holding an id, name, version and status
 * flag for each. Clone copies all eight fields into a new instance.
 */
using System;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    [Serializable]
    public class PackageIgnoreErrorModel: ICloneable
    {
        public string packageId;
        public string packageName;
        public string packageVersion;
        public bool packageStatus;
        public string postPackageId;
        public string postPackageName;
        public string postPackageVersion;
        public bool postPackageStatus;

        /// <summary>
        /// Copies the fields one by one. The strings are immutable and the rest are bools, so the
        /// clone shares no mutable state with the source.
        /// </summary>
        public object Clone()
        {
            PackageIgnoreErrorModel model = new PackageIgnoreErrorModel
            {
                packageId = packageId,
                packageName = packageName,
                packageVersion = packageVersion,
                packageStatus = packageStatus,
                postPackageId = postPackageId,
                postPackageName = postPackageName,
                postPackageVersion = postPackageVersion,
                postPackageStatus = postPackageStatus
            };
            return model;
        }
    }
}
