/*
 * Carries the component list of a system update request on top of ServerRequestData, and builds an
 * array of such requests from JSON. While doing so it copies OS passwords from a separate array
 * onto the matching servers. Its two computed properties read only that component list and
 * base-class flags.
 */
using Evritra.Server.Honolulu.Common.Repository;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class SystemUpdateRequestData : ServerRequestData
    {
        [Serializable]
        public class Component
        {
            public string component { get; set; }
            public string fixId { get; set; }
            public bool brDefined { get; set; }
            public bool userSelect { get; set; }
        }

        public TaskData taskData { get; set; }
        /// <summary>
        /// True when any component name contains uefi in any letter case; a null list or null names
        /// count as no match.
        /// </summary>
        public bool isContainUefi => taskData.components != null && taskData.components.Any(x => x.component != null && x.component.ToLower().Contains("uefi"));

        [Serializable]
        public class TaskData
        {
            public List<Component> components = new List<Component>();
            public string[] fixesIgnored { get; set; }
            public bool forceUpdate { get; set; }
        }

        public static SystemUpdateRequestData[] loadFromJArray(JArray reqData, JArray jaSensitiveData = null)
        {
            List<SystemUpdateRequestData> buffer = reqData.ToObject<List<SystemUpdateRequestData>>();
            if (jaSensitiveData != null)
            {
                foreach (JObject joSensitiveData in jaSensitiveData)
                {
                    // Every request whose serverUuid equals the entry's serverUuid, ignoring case,
                    // gets the password. If two entries share a uuid, the later one wins.
                    ServerRequestData[] requestDatasToUpdate = buffer.Where(x => x.serverUuid.Equals(joSensitiveData["serverUuid"].ToString(), StringComparison.OrdinalIgnoreCase)).ToArray();
                    foreach (ServerRequestData requestData in requestDatasToUpdate)
                        requestData.osHost.password = joSensitiveData["osPassword"].ToString();
                }
            }

            return buffer.ToArray();
        }

        public override bool osCredentialRequired
        {
            get
            {
                // Out-of-band requests without VM migration need OS credentials only when some
                // component's fixId passes FixID.IsDriver; all other requests always need them.
                if (isInBand == false && vmMigration == false)
                {
                    return taskData.components != null ? taskData.components.Any(x => FixID.IsDriver(x.fixId)) : false;
                }
                return true;
            }
        }
    }
}
