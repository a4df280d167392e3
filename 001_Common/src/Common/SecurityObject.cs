/*
 * Describes a local or directory user or group by SID, name and member list, and serializes it to
 * JSON. For groups, the constructor sets four privilege flags by matching fixed text patterns in
 * the SID string; users keep all flags false.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable()]
    public class SecurityObject : IJsonifiable
    {
        public enum SecurityObjectClass
        {
            Group = 0,
            User = 1
        }
        public string Sid { get; set; }
        public string Name { get; set; }
        public SecurityObjectClass Class { get; set; }
        /// <summary>
        /// Returns the live internal list, so callers add members through it directly.
        /// </summary>
        public List<string> Members { get { return _members; } }
        private List<string> _members = new List<string>();

        public bool IsLocalAdministrators = false;
        public bool IsDomainAdmins = false;
        public bool IsLocalUserOrGroup = false;
        public bool IsAdUserOrGroup = false;

        public SecurityObject(SecurityObjectClass soClass, string soName, string soSid)
        {
            Class = soClass;
            Name = soName;
            Sid = soSid;

            // Runs only at construction. Changing Sid or Class afterwards does not recompute the
            // public flag fields.
            _initPrivilege();
        }

        public JObject ToJSON(params object[] args)
        {
            return new JObject()
            {
                { "Sid", Sid },
                { "Name", Name },
                { "Class", EnumHelper.GetName(Class) },
                { "Members", new JArray(Members) },
                { "IsLocalAdministrators", IsLocalAdministrators },
                { "IsDomainAdmins", IsDomainAdmins },
                { "IsLocalUserOrGroup", IsLocalUserOrGroup },
                { "IsAdUserOrGroup", IsAdUserOrGroup },
            };
        }

        private void _initPrivilege()
        {
            if (Class == SecurityObjectClass.Group)
            {
                IsLocalAdministrators = TestLocalAdministrators(Sid);
                IsDomainAdmins = TestDomainAdmins(Sid);
                IsLocalUserOrGroup = TestLocalGroup(Sid);
                IsAdUserOrGroup = TestAdGroup(Sid);
            }
        }

        public static bool TestAdGroup(string sid)
        {
            // A plain string prefix test. A null sid throws NullReferenceException.
            return sid.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase);
        }

        public static bool TestDomainAdmins(string sid)
        {
            // Requires both the directory prefix and the "-512" suffix.
            return TestAdGroup(sid) && sid.EndsWith("-512", StringComparison.OrdinalIgnoreCase);
        }

        public static bool TestLocalGroup(string sid)
        {
            // Any SID without the directory prefix counts as local, including malformed text.
            return !TestAdGroup(sid);
        }

        public static bool TestLocalAdministrators(string sid)
        {
            // Matches one exact SID string, ignoring case.
            return sid.Equals("S-1-5-32-544", StringComparison.OrdinalIgnoreCase);
        }

    }
}
