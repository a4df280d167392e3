/*
 * Wraps a PowerShell job object as a serializable snapshot of its Id, Name and State, read once in
 * the constructor and not changed afterwards. JobState names the states that count as finished,
 * and IsFinished checks the stored state against them ignoring case, so a caller polling a job
 * must build a new object from fresh output to see it progress.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class PowerShellJob
    {
        private int _id;
        private string _name;
        private string _state;

        [Serializable]
        public class JobState
        {
            public static readonly string Stopped = "Stopped";
            public static readonly string Failed = "Failed";
            public static readonly string Completed = "Completed";

            /// <summary>
            /// Any other state, including null, counts as not finished.
            /// </summary>
            static readonly string[] _finishedStates = { Stopped, Failed, Completed };
            public static bool IsFinished(string st)
            {
                return _finishedStates.Contains(st, StringComparer.OrdinalIgnoreCase);
            }
        }


        public int Id { get { return _id; } }
        public string Name { get { return _name; } }
        public string State { get { return _state; } }



        public bool IsFinished()
        {
            return JobState.IsFinished(_state);
        }

        /// <summary>
        /// Constrcutor from deserialized powershell object
        /// </summary>
        public PowerShellJob(PSObject psObj)
        {
            _id = PowerShell.ReadMemberValueInt(psObj, "Id", 0);
            _name = PowerShell.ReadMemberValueString(psObj, "Name", null);
            _state = PowerShell.ReadMemberValueString(psObj, "State", null);
        }

        public static PowerShellJob FromPSObject(Collection<PSObject> pso)
        {
            // Only the first object of the result is used; a null or empty result gives null
            // rather than a job.
            if (pso == null || pso.Count <= 0)
            {
                return null;
            }
            return new PowerShellJob(pso[0]);
        }
    }
}
