/*
 * Builds the request data that the shared update flow needs for a cluster-aware update. The host
 * name and the force flag come from the options, the server id is fixed to "cau", and no OS
 * credential is offered or demanded.
 */
using System;
using Evritra.Server.Honolulu.IBMgmt.CauPlugin;

namespace Evritra.Server.Honolulu.Common.ServerUpdate
{
    public class CauUpdateRequestData : SystemUpdateRequestData
    {
        /// <summary>
        /// The private constructor makes Create the only way to get an instance, so the host check
        /// always runs.
        /// </summary>
        private CauUpdateRequestData()
        {
        }

        public static CauUpdateRequestData Create(ICauUpdateOptions options)
        {
            CauUpdateRequestData crd = new CauUpdateRequestData();
            // A null or empty machine name is rejected before any field is set.
            if (string.IsNullOrEmpty(options.MachineName))
            {
                throw new ArgumentNullException("Initial CauUpdateRequestData failed, the osHostName cannot be null");
            }
            crd.osHost = new OSInfo() { hostname = options.MachineName };
            crd.serverUuid = "cau";
            crd.taskData = new TaskData()
            {
                forceUpdate = options.Force
            };
            return crd;
        }

        public override bool osCredentialProvided
        {
            get
            { return false; }
        }

        public override bool osCredentialRequired
        {
            get
            { return false; }
        }
    }
}
