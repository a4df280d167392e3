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
                // The name is single-quoted with each ' doubled, so O'Brien becomes 'O''Brien'.
                // The value is read from Machine scope only.
                var rs = ps.exec(cmdLine, false, 1, null, null);
                // An empty result or a null first item both mean the variable is not set, and both
                // return null.
                if (!rs.Any()) return null;
                if (rs.FirstOrDefault() == null) return null;
                else return rs.First().ToString();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Format the objects as a text table of the given columns, for logging
        /// </summary>
        /// <param name="rows">the objects</param>
        /// <param name="columns">the member names to show</param>
        /// <returns>one line for the header, one for the separators and one for each object</returns>
        public static string FormatTable(this PSObject[] rows, params string[] columns)
        {
            var cells = rows.Select(r => columns.Select(c => PowerShell.ReadMemberValueString(r, c, string.Empty)).ToArray()).ToArray();
            // Each column is as wide as its longest cell or its header. With no rows,
            // DefaultIfEmpty keeps Max from throwing, so the header sets the width. For example,
            // "Name" (4) over "disk0" (5) gives 5.
            var widths = columns.Select((c, i) => Math.Max(c.Length, cells.Select(r => r[i].Length).DefaultIfEmpty(0).Max())).ToArray();
            var lines = new[] { columns, widths.Select(w => new string('-', w)).ToArray() }.Concat(cells)
                .Select(r => string.Join(" ", r.Select((v, i) => v.PadRight(widths[i]))).TrimEnd());
            return string.Join(Environment.NewLine, lines);
        }
    }
}
