using System;
using System.Linq;
using System.Management.Automation;
using System.Security;
using System.Text.Json;

namespace Evritra.Server.Honolulu.Common
{
    /// <summary>
    /// Extension methods for PowerShell
    /// </summary>
    public static class PowerShellBaseExtension
    {
        /// <summary>
        /// Get OS environment variabl on lcoal machine
        /// </summary>
        /// <param name="variableName">variable name</param>
        /// <returns>the value of environment variable</returns>
        public static string GetEnvironmentFromLocalMachine(this PowerShell ps, string variableName)
        {
            // Validation
            if (ps == null) throw new ArgumentNullException("PowerShellBase cannot be null");
            if (string.IsNullOrEmpty(variableName)) throw new ArgumentNullException("variableName cannot be null");
            // Implementation
            string cmdLine = $@"[System.Environment]::GetEnvironmentVariable('{variableName.Replace("'", "''")}', ""Machine"")";
            try
            {
                var rs = ps.exec(cmdLine, false, 1, null, null);
                if (!rs.Any()) return null;
                if (rs.FirstOrDefault() == null) return null;
                else return rs.First().ToString();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
