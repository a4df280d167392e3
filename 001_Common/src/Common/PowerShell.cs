/*
 * Wraps a PowerShell session behind an abstract exec method and builds file, registry, network,
 * identity and hardware queries on top of it by composing PowerShell command text. Subclasses
 * supply exec, getOutput and connection handling. Each helper sends one or more commands through
 * exec, then reads either the returned PSObject rows through the static ReadMemberValue* helpers,
 * or the text in Output, which it trims or scans with regular expressions. Many helpers call
 * TestPath first, so one public call can cost several round trips. TestFileLocked and RunExe set
 * session variables in one exec and read them in later ones, so they need a session whose state
 * persists between calls.
 */
using Newtonsoft.Json;
using Evritra.Server.Honolulu.Common.Logging;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Security;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Management.Automation.Language;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Net;

using System.Security.Principal;
using System.Linq;

namespace Evritra.Server.Honolulu.Common
{
    /// <summary>
    /// Abstract base for a PowerShell session. It holds no connection itself; exec and getOutput
    /// are left to subclasses, and the virtual connection, host and runspace members default to
    /// doing nothing or returning null.
    /// </summary>
    [Serializable]
    public abstract class PowerShell : IDisposable
    {
        public enum AuthenticationMechanism
        {
            Default = 0,
            /// <summary>
            /// Takes the value 1, following Default.
            /// </summary>
            CredSSP
        }

        /// <summary>
        /// Set once by the constructor, which rejects null, so methods here log through it without
        /// further checks.
        /// </summary>
        protected ILogger _logger;
        /// <summary>
        /// Runs one command string. Callers pass bIgnoreErrors as true where failure is an expected
        /// outcome, such as Test-Path, Get-ADUser or Resolve-DnsName, and several of them treat a
        /// null result as failure. IsAdUser passes argsForRemoteOnly values that its script reads
        /// as $args[0] and $args[1].
        /// </summary>
        public abstract Collection<PSObject> exec(string cmd, bool bIgnoreErrors = false, int nrAttempts = 1, PSExecDelegate cbOnException = null, string argsForRemoteOnly = null);
        /// <summary>
        /// Backs the Output property. Helpers that pipe to Out-Default read Output right after
        /// exec, so it must hold the text of the most recent command.
        /// </summary>
        protected abstract string getOutput();

        /// <summary>
        /// Default no-ops; subclasses that hold a real connection override them.
        /// </summary>
        public virtual void connect() { }
        public virtual void disconnect() { }

        /// <summary>
        /// Null unless overridden; TestFileLocked writes Host into its debug log line.
        /// </summary>
        public virtual string Host { get { return null; }  }
        public virtual string Username { get { return null; }  }

        public virtual Runspace getRunspace() { return null; }

        /// <summary>
        /// Only subclasses assign this field; IsConnected is true only when the reported state
        /// equals Opened.
        /// </summary>
        protected PSSessionState _sessionState;
        public virtual PSSessionState SessionState { get { return _sessionState; }  }
        public virtual bool IsConnected { get { return SessionState == PSSessionState.Opened;} }

        protected bool _credSSPAuthed;

        protected readonly object _execLocker = new object();
        public delegate void PSExecDelegate(Exception ex);

        public string Output { get { return getOutput(); } }
        /// <summary>
        /// Starts as en-US and is exposed read-only through LocaleId; subclasses can change the
        /// protected field.
        /// </summary>
        protected string _localeId = "en-US";
        public string LocaleId { get { return _localeId; } }
        public PowerShell(ILogger _logger)
        {
            if (_logger == null)
                throw new System.ArgumentNullException("Parameter _logger cannot be null");
            this._logger = _logger;
        }
        /// <summary>
        /// Nothing is released at this level; subclasses that own a session override it.
        /// </summary>
        public virtual void Dispose() { }

        public virtual void ReconnectCredSSP() { }
        public virtual void RestartComputer()
        {
            exec("Restart-Computer -Force -Confirm:$false");
        }
        /// <summary>
        /// Compares the printed text, with trailing CR and LF removed, case-insensitively against
        /// True. Errors are ignored, so any other output, including none, gives false instead of an
        /// exception.
        /// </summary>
        public virtual bool TestPath(string path)
        {
            exec(string.Format("Test-Path {0} | out-default", QuoteLiteral(path)), true/*ignoreErrors*/);
            return string.Compare(Output.TrimEnd(new char[] { '\r', '\n' }), "True", true) == 0;
        }
        public virtual string GetContent(string path)
        {
            // Returns the text printed through Out-Default, or null when exec throws. When the
            // path is not a leaf, the script prints nothing and the result is whatever Output
            // holds for an empty run.
            try
            {
                exec(string.Format("if((Test-Path {0} -PathType Leaf)) {{ Get-Content -Path {0} | Out-Default }}", QuoteLiteral(path)));
                return Output;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// A missing path costs one call and returns false, and any exception from the Get-Item
        /// call also gives false. Unlike TestPath, the trim here also removes spaces and tabs.
        /// </summary>
        public virtual bool IsFile(string path)
        {
            if (this.TestPath(path))
            {
                try
                {
                    exec(string.Format("(Get-Item {0}) -is [System.IO.FileInfo] | out-default", QuoteLiteral(path)));
                    return string.Compare(Output.Trim(new char[] { '\r', '\n', ' ', '\t' }), "True", true) == 0;
                }
                catch (Exception) { }
            }
            return false;
        }
        /// <summary>
        /// Same steps as IsFile, but tests for a DirectoryInfo instead of a FileInfo.
        /// </summary>
        public virtual bool IsDirectory(string path)
        {
            if (this.TestPath(path))
            {
                try
                {
                    exec(string.Format("(Get-Item {0}) -is [System.IO.DirectoryInfo] | out-default", QuoteLiteral(path)));
                    return string.Compare(Output.Trim(new char[] { '\r', '\n', ' ', '\t' }), "True", true) == 0;
                }
                catch (Exception) { }
            }
            return false;
        }
        /// <summary>
        /// Skips New-Item when anything already exists at the path, whether a file or a directory.
        /// </summary>
        public virtual void CreateDirectory(string path)
        {
            if (!this.TestPath(path))
                exec(string.Format("New-Item -Path {0} -ItemType Directory -Force -Confirm:$false", QuoteLiteral(path)));
        }
        /// <summary>
        /// Removes the whole tree without prompting; a missing path is a silent no-op.
        /// </summary>
        public virtual void RemoveDirectory(string path)
        {
            if (TestPath(path))
                exec(string.Format("Remove-Item {0} -Recurse -Force -Confirm:$false", QuoteLiteral(path)));
        }
        /// <summary>
        /// With no exclusions, every child is removed in one pipeline. Otherwise names are listed
        /// first and each remaining child is removed by its own exec, so n children cost up to n+2
        /// calls. Exclusions are whole names compared case-insensitively, not wildcards: with
        /// {"logs"}, a child named Logs is kept and logs.txt is removed.
        /// </summary>
        public virtual void ClearDirectory(string path, string[] excludePatterns = null)
        {
            if (TestPath(path))
            {
                if (excludePatterns == null || excludePatterns.Length == 0)
                {
                    exec(string.Format("Get-ChildItem {0} | Remove-Item -force -recurse -Confirm:$false", QuoteLiteral(path)));
                    return;
                }
                var clicResult = exec(string.Format("Get-ChildItem {0} | Select -Property Name", QuoteLiteral(path)));
                if (clicResult != null && clicResult.Count > 0)
                {
                    foreach (PSObject psObject in clicResult)
                    {
                        string itemName = ReadMemberValueString(psObject, "Name");
                        if (!excludePatterns.Any(x => x.Equals(itemName, StringComparison.OrdinalIgnoreCase)))
                            exec(string.Format("Remove-Item {0} -force -recurse -Confirm:$false", QuoteLiteral(System.IO.Path.Combine(path, itemName))));
                    }
                }
            }
        }
        public virtual void MoveFile(string srcFilePath, string destFilePath)
        {
            if (TestPath(srcFilePath))
                exec(string.Format("Move-Item -Path {0} -Destination {1} -Force -Confirm:$false", QuoteLiteral(srcFilePath), QuoteLiteral(destFilePath)));
        }
        /// <summary>
        /// A null excludePattern removes the path recursively. Otherwise the patterns act as file
        /// extensions: blank entries are dropped and a dot is added when missing, so {"log", "
        /// .tmp"} becomes {".log", ".tmp"}. If no entry is left, nothing happens. Otherwise the
        /// file is removed without -Recurse, but only when its extension is not listed or it has no
        /// extension.
        /// </summary>
        public virtual void RemoveFile(string fileFullPath, string[] excludePattern = null)
        {
            if (TestPath(fileFullPath))
            {
                if (excludePattern == null)
                {
                    exec(string.Format("Remove-Item {0} -Recurse -Force -Confirm:$false", QuoteLiteral(fileFullPath)));
                    return;
                }
                else
                {
                    string[] exts = excludePattern.Where(x => !String.IsNullOrEmpty(x) && !String.IsNullOrWhiteSpace(x))
                        .Select(x => (x.Trim()[0] == '.' ? x.Trim() : ("." + x.Trim())))
                        .ToArray();
                    if (exts == null || exts.Length == 0)
                        return;
                    string fileExt = System.IO.Path.GetExtension(fileFullPath);
                    if ((exts.Count(x => fileExt.Equals(x, StringComparison.OrdinalIgnoreCase)) <= 0) || String.IsNullOrEmpty(fileExt))
                        exec(string.Format("Remove-Item {0} -Force -Confirm:$false", QuoteLiteral(fileFullPath)));
                }
            }
        }
        /// <summary>
        /// Throws when no files are given or when any file is missing, and the message lists the
        /// missing paths joined by commas. Each file costs one TestPath call. With overwrite false
        /// and an existing archive the suffix is " -Update", which adds to the archive; every other
        /// combination gives " -Force", which rebuilds it.
        /// </summary>
        public virtual void CompressArchive(string archiveFilePath, bool overwrite, params string[] filesPath)
        {
            if (filesPath == null || filesPath.Length == 0)
                throw new ArgumentNullException("files");
            string[] nonExistedFiles = filesPath.Where(x => !TestPath(x)).ToArray();
            if (nonExistedFiles.Length > 0)
                throw new System.IO.FileNotFoundException(string.Join(",", nonExistedFiles));
            exec(string.Format("Compress-Archive -Path {0} -DestinationPath {1}{2}",
                string.Join(", ", filesPath.Select(QuoteLiteral)), QuoteLiteral(archiveFilePath),
                (!overwrite && TestPath(archiveFilePath) ? " -Update" : " -Force")));
        }
        /// <summary>
        /// -Force lets extracted entries replace files that already exist in the destination.
        /// </summary>
        public virtual void ExpandArchive(string archiveFilePath, string destinationDirPath)
        {
            exec(string.Format("Expand-Archive -Path {0} -DestinationPath {1} -Force",
                QuoteLiteral(archiveFilePath), QuoteLiteral(destinationDirPath)));
        }
        /// <summary>
        /// Skips creation when the key exists; TestPath and New-Item work on registry provider
        /// paths such as HKLM:\ the same way they work on file paths.
        /// </summary>
        public virtual void CreateRegPath(string path)
        {
            if (!TestPath(path))
                exec(string.Format("New-Item -Path {0} -ItemType Registry -Force -Confirm:$false | out-default", QuoteLiteral(path)));
        }
        /// <summary>
        /// Accepts only DWORD or STRING, in any case, and creates the key when needed. The current
        /// value is found by scanning the text of Get-ItemProperty for a "name : value" line, with
        /// valueName placed into the pattern as given. A missing value is created with
        /// New-ItemProperty and -PropertyType; an existing one is overwritten with
        /// Set-ItemProperty. STRING data is single-quoted, while DWORD data is passed as its
        /// ToString text.
        /// </summary>
        public virtual T SetRegValue<T>(string path, string valueName, T valueData, string valueType)
        {
            if (!(new string[] { "DWORD", "STRING" }).Contains(valueType.ToUpper()))
                throw new Exception(string.Format("Registry Data type is not supported: {0}", valueType));
            if (!TestPath(path))
                CreateRegPath(path);

            object curValue = null;
            var reCurrentValue = new Regex(string.Format(@"\s*{0}\s*:\s*(.+)\s*$", valueName));
            exec("Get-ItemProperty -Path " + QuoteLiteral(path) + " | out-default");
            foreach (string line in Output.Split(new char[] { '\n' }))
            {
                MatchCollection matches = reCurrentValue.Matches(line);
                if (matches.Count > 0)
                {
                    if (valueType.Equals("STRING", StringComparison.OrdinalIgnoreCase))
                    {
                        curValue = matches[0].Groups[1].Value;
                        break;
                    }
                    else if (valueType.Equals("DWORD", StringComparison.OrdinalIgnoreCase))
                    {
                        // Splitting only on '\n' leaves a '\r' inside the captured group.
                        // NumberStyles.Any allows trailing white space, so that '\r' does not
                        // break the parse.
                        curValue = Int32.Parse(matches[0].Groups[1].Value, NumberStyles.Any);
                        break;
                    }
                }
            }


            string valDesired = (valueData.GetType().FullName.Equals("System.String") ? (valueData as string) : valueData.ToString());
            string sCmd = string.Format("{0} -Path {1} -Name {2} -Value {3}{4}",
                (curValue == null ? "New-ItemProperty" : "Set-ItemProperty"),
                QuoteLiteral(path), QuoteLiteral(valueName),
                (valueType.Equals("STRING", StringComparison.OrdinalIgnoreCase) ? QuoteLiteral(valDesired) : valDesired),
                (curValue == null ? string.Format(" -PropertyType {0}", valueType) : string.Empty));
            exec(sCmd);

            // Returns the previous value when one was found, otherwise -1 cast to T. For example,
            // with fDenyTSConnections currently 1, EnableRDP's call sends Set-ItemProperty with
            // -Value 0 and returns 1.
            return (T)((valueType.Equals("DWORD", StringComparison.OrdinalIgnoreCase) && (curValue == null)) || curValue == null ? (object)-1 : curValue);
        }
        /// <summary>
        /// Reads the Value of the WSMan client TrustedHosts item from the first result row and
        /// splits it on commas. The host is appended with -Concatenate only when the list has
        /// neither a '*' entry nor an exact, case-sensitive match for host, so repeated calls add
        /// it once.
        /// </summary>
        public virtual void AddTrustedHost(string host)
        {
            string[] currentTrustedHosts = ReadMemberValueString(exec("Get-Item WSMan:\\localhost\\Client\\TrustedHosts | select -Property Name, Value")[0], "Value", string.Empty)
                .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (!currentTrustedHosts.Contains("*") && !currentTrustedHosts.Contains(host))
                exec(string.Format("Set-Item WSMan:\\localhost\\Client\\TrustedHosts -Concatenate -Force -Confirm:$false -Value {0}", QuoteLiteral(host)));
        }
        public virtual void EnableCredSSPServer()
        {
            exec("Enable-WSManCredSSP Server -Force");
        }
        public virtual void EnableCredSSPClient(string domainName)
        {
            exec(string.Format("Enable-WSManCredSSP -Role Client -Force -DelegateComputer {0}", QuoteLiteral(domainName)));
            // Errors are ignored and the result is not read.
            exec("Get-WSManCredSSP", true);
            if (domainName.StartsWith("*."))
                domainName = domainName.Substring(2);
            var credSSPMechPath = @"HKLM:\SOFTWARE\Policies\Microsoft\Windows\CredentialsDelegation";
            if (!TestPath(credSSPMechPath))
                CreateRegPath(credSSPMechPath);
            exec(string.Format("Get-ItemProperty -Path \"{0}\" | out-default", credSSPMechPath));
            string settingValue = null;
            // The group captures a single digit followed only by white space, so a multi-digit or
            // non-numeric value leaves settingValue null and leads to New-ItemProperty.
            var reSettingValue = new Regex(@"\s*AllowFreshCredentialsWhenNTLMOnly\s*:\s*(\d)\s*$");
            foreach (string line in Output.Split(new char[] { '\n' }))
            {
                MatchCollection matches = reSettingValue.Matches(line);
                if (matches.Count > 0)
                {
                    settingValue = matches[0].Groups[1].Value;
                    break;
                }
            }
            if (settingValue == null)
                exec(string.Format("New-ItemProperty -Path \"{0}\" -Name \"AllowFreshCredentialsWhenNTLMOnly\" -Value 1 -PropertyType DWORD", credSSPMechPath));
            else if (String.Compare(settingValue, "0", true) == 0)
                exec(string.Format("Set-ItemProperty -Path \"{0}\" -Name \"AllowFreshCredentialsWhenNTLMOnly\" -Value 1", credSSPMechPath));

            exec(string.Format("Get-ItemProperty -Path \"{0}\" | out-default", credSSPMechPath));
            settingValue = null;
            reSettingValue = new Regex(@"\s*ConcatenateDefaults_AllowFreshNTLMOnly\s*:\s*(\d)\s*$");
            foreach (string line in Output.Split(new char[] { '\n' }))
            {
                MatchCollection matches = reSettingValue.Matches(line);
                if (matches.Count > 0)
                {
                    settingValue = matches[0].Groups[1].Value;
                    break;
                }
            }
            if (settingValue == null)
                exec(string.Format("New-ItemProperty -Path \"{0}\" -Name \"ConcatenateDefaults_AllowFreshNTLMOnly\" -Value 1 -PropertyType DWORD", credSSPMechPath));
            else if (String.Compare(settingValue, "0", true) == 0)
                exec(string.Format("Set-ItemProperty -Path \"{0}\" -Name \"ConcatenateDefaults_AllowFreshNTLMOnly\" -Value 1", credSSPMechPath));

            // The subkey path is built by string concatenation for TestPath and by Path.Combine
            // elsewhere; on Windows both give the same backslash-joined path.
            if (!TestPath(credSSPMechPath + "\\AllowFreshCredentialsWhenNTLMOnly"))
                CreateRegPath(System.IO.Path.Combine(credSSPMechPath, "AllowFreshCredentialsWhenNTLMOnly"));
            exec(string.Format("Get-ItemProperty -Path \"{0}\" | out-default", System.IO.Path.Combine(credSSPMechPath, "AllowFreshCredentialsWhenNTLMOnly")));
            settingValue = null;
            // (.*) accepts any text, including an empty value, so an existing s2d entry is always
            // rewritten with Set-ItemProperty.
            reSettingValue = new Regex(@"\s*s2d\s*:\s*(.*)\s*$");
            foreach (string line in Output.Split(new char[] { '\n' }))
            {
                MatchCollection matches = reSettingValue.Matches(line);
                if (matches.Count > 0)
                {
                    settingValue = matches[0].Groups[1].Value;
                    break;
                }
            }
            if (settingValue == null)
                exec(string.Format("New-ItemProperty -Path \"{0}\" -Name \"s2d\" -Value {1} -PropertyType String",
                    System.IO.Path.Combine(credSSPMechPath, "AllowFreshCredentialsWhenNTLMOnly"), QuoteLiteral(string.Format(@"wsman/*.{0}", domainName))));
            else
            {
                exec(string.Format("Set-ItemProperty -Path \"{0}\" -Name \"s2d\" -Value {1}",
                    System.IO.Path.Combine(credSSPMechPath, "AllowFreshCredentialsWhenNTLMOnly"), QuoteLiteral(string.Format(@"wsman/*.{0}", domainName))));
            }
        }
        /// <summary>
        /// Through SetRegValue, fDenyTSConnections 0 allows remote desktop connections and
        /// UserAuthentication 0 turns off Network Level Authentication on the RDP-Tcp listener;
        /// either value is created if absent. The built-in Remote Desktop firewall rule group is
        /// then enabled.
        /// </summary>
        public virtual void EnableRDP()
        {
            SetRegValue(@"HKLM:\System\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections", 0, "DWORD");
            SetRegValue(@"HKLM:\System\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp", "UserAuthentication", 0, "DWORD");
            exec(string.Format("Enable-NetFirewallRule -DisplayGroup \"Remote Desktop\""));
        }
        public virtual void EnableSddcManagement()
        {
            // Errors are ignored, so a resource type that is already registered does not stop the
            // caller.
            exec("Add-ClusterResourceType -Name \"SDDC Management\" -dll \"$env:SystemRoot\\Cluster\\sddcres.dll\" -DisplayName \"SDDC Management\"", true);
        }

        /// <summary>
        /// One CIM query, shared by GetHostname and GetDomain; each of them calls it separately.
        /// </summary>
        protected virtual Collection<PSObject> _getCimComputerSystem()
        {
            return exec("Get-CimInstance -ClassName Win32_ComputerSystem | Select -Property DNSHostName, PartOfDomain, Domain, Name");
        }

        public virtual string GetHostname()
        {
            // Uses the first row; an empty or null result throws instead of returning null.
            return _getCimComputerSystem()[0].Members["DNSHostName"].Value.ToString();
        }
        /// <summary>
        /// Returns null for a workgroup machine, and also when PartOfDomain cannot be read as a
        /// boolean.
        /// </summary>
        public virtual string GetDomain()
        {
            var clicResult = _getCimComputerSystem();
            if (ReadMemberValueBool(clicResult[0], "PartOfDomain", false))
                return clicResult[0].Members["Domain"].Value.ToString();
            return null;
        }
        /// <summary>
        /// Makes two CIM round trips. Host node1 in domain corp gives node1.corp, and a workgroup
        /// host gives null.
        /// </summary>
        public virtual string GetFQDN()
        {
            string hostName = GetHostname(), domain = GetDomain();
            if (String.IsNullOrEmpty(hostName) || String.IsNullOrEmpty(domain))
                return null;
            return String.Format("{0}.{1}", hostName, domain);
        }

        public virtual string GetPSVersion()
        {
            Collection<PSObject> psVersionResult = exec("$PSVersionTable.PSVersion | Select -Property Major, Minor, Build, Revision");
            if (psVersionResult != null && psVersionResult.Count > 0)
            {
                return string.Format("{0}.{1}.{2}.{3}", ReadMemberValueInt(psVersionResult[0], "Major", 0),
                    ReadMemberValueInt(psVersionResult[0], "Minor", 0),
                    ReadMemberValueInt(psVersionResult[0], "Build", 0),
                    ReadMemberValueInt(psVersionResult[0], "Revision", 0));
            }
            return "0";
        }

        /// <summary>
        /// Environment lookups print through Out-Default with errors ignored; trailing line breaks,
        /// tabs and spaces are trimmed from Output.
        /// </summary>
        public virtual string GetComputerName()
        {
            exec("$env:computername | Out-Default", true);
            return Output.TrimEnd(new char[] { '\r', '\n', '\t', ' ' });
        }

        public virtual string GetProgramDataPath()
        {
            exec("$env:ProgramData | Out-Default", true);
            return Output.TrimEnd(new char[] { '\r', '\n', '\t', ' ' });
        }
        public virtual string GetTempPath()
        {
            exec("$env:Temp | Out-Default", true);
            return Output.TrimEnd(new char[] { '\r', '\n', '\t', ' ' });
        }
        /// <summary>
        /// First tries Get-ADUser with the SID and a $credential variable, passed as remote-only
        /// arguments; a non-null result means an AD user. Otherwise the second script returns true
        /// only when the SID matches no local account and the session's USERDOMAIN differs from
        /// COMPUTERNAME. A null result or text that does not parse as a boolean counts as false.
        /// </summary>
        public bool IsAdUser(SecurityObject user)
        {
            if (user == null) return false;
            if (exec(@"Get-ADUser -Credential $args[0] -Identity $args[1]", true, 1, null, string.Format(@"$credential, {0}", user.Sid)) == null)
            {
                var clicResult = exec(@"$localUser = Get-LocalUser -SID $args[0] -ErrorAction SilentlyContinue; ($null -eq $localUser) -and ($env:USERDOMAIN -ne $env:COMPUTERNAME)", true, 1, null, user.Sid);
                bool isNonLocalUser;
                try
                {
                    isNonLocalUser = bool.Parse(clicResult[0].ToString());
                }
                catch
                {
                    isNonLocalUser = false;
                }
                return isNonLocalUser;
            }
            else
                return true;
        }
        public SecurityObject GetCurrentUser()
        {
            // WHOAMI /USER /FO CSV /NH prints one quoted line with the name first and the SID
            // second, so parts[1] with its quotes trimmed is the SID. Name is rebuilt from
            // USERDOMAIN and USERNAME. A null result gives null.
            var clicResult = exec(@"$user = WHOAMI /USER /FO CSV /NH; $parts = $user.Split(','); New-Object -TypeName PSObject -Property @{ Name='{0}\{1}' -f $env:USERDOMAIN, $env:USERNAME; SID=$parts[1].Trim('""'); }", true);
            if (clicResult == null) return null;

            return new SecurityObject(SecurityObject.SecurityObjectClass.User,
                ReadMemberValueString(clicResult[0], "Name"),
                ReadMemberValueString(clicResult[0], "SID"));
        }
        public SecurityObject[] GetCurrentGroups()
        {
            // Each CSV line has the group name in the first column and the SID in the third, and
            // becomes a Group object; a null result gives an empty array.
            var clicResult = exec(@"WHOAMI /GROUPS /FO CSV /NH | ForEach-Object { $parts = $_.Split(','); New-Object -TypeName PSObject -Property @{ Name=$parts[0].Trim('""'); SID=$parts[2].Trim('""'); } }", true);
            if (clicResult == null) return new SecurityObject[0];

            return clicResult.Select(g => new SecurityObject(SecurityObject.SecurityObjectClass.Group,
                            ReadMemberValueString(g, "Name"),
                            ReadMemberValueString(g, "SID")))
                            .ToArray();
        }
        /// <summary>
        /// Outside a cluster node, only the groups are returned. On a node, the current user is
        /// added only when no group is marked IsAdUserOrGroup, and it is flagged as AD or local
        /// according to IsAdUser.
        /// </summary>
        public SecurityObject[] GetCurrentUserSecurityObjects(bool isClusterNode = true)
        {
            var objs = GetCurrentGroups().ToList();
            if (!isClusterNode)
                return objs.ToArray();
            if (!objs.Any(g => g.IsAdUserOrGroup))
            {
                var user = GetCurrentUser();
                if (user != null)
                {
                    if (IsAdUser(user)) user.IsAdUserOrGroup = true;
                    else user.IsLocalUserOrGroup = true;
                    objs.Add(user);
                }
            }
            return objs.ToArray();
        }
        /// <summary>
        /// Runs two exec calls in a fixed order. The first stores the quoted paths in the session
        /// variable $filesToTest, and the second reads it to find processes with a loaded module
        /// whose FileName matches, ignoring case. Each input path maps to the distinct process IDs
        /// found for it, and a path no process has loaded maps to an empty array. Input paths that
        /// differ only in case make ToDictionary throw, because the keys ignore case.
        /// </summary>
        public virtual Dictionary<string, long[]> TestFileLocked(string[] fileFullPaths)
        {
            _logger.Debug("Testing if the files are locked on {0}: \n\t{1}", Host, string.Join("\n\t", fileFullPaths));
            var dict = fileFullPaths.ToDictionary(x => x, y => new List<long>(), StringComparer.OrdinalIgnoreCase);
            exec(string.Format("$filesToTest=@({0})", string.Join(", ", fileFullPaths.Select(QuoteLiteral))));
            var clicResult = exec("Get-Process | ? { ($_.Modules | ? { ([System.Diagnostics.ProcessModule]$_).FileName -iin $filesToTest }).Count -gt 0 } | select -Property Id, ProcessName -ExpandProperty Modules | ? { $_.FileName -iin $filesToTest } | select -Property Id, ProcessName, FileName");
            if (clicResult != null && clicResult.Count > 0)
            {
                foreach (PSObject psObject in clicResult)
                {
                    var name = ReadMemberValueString(psObject, "FileName");
                    var id = ReadMemberValueLong(psObject, "Id");
                    if (dict.Keys.Contains(name, StringComparer.OrdinalIgnoreCase) && !dict[name].Contains(id))
                        dict[name].Add(id);
                }
            }
            return dict.ToDictionary(x => x.Key, y => y.Value.ToArray());
        }

        /// <summary>
        /// Both versions default to "0" when the file is missing or no row comes back, and a row
        /// lacking a property gives null for it. Item1 is the product version and Item2 the file
        /// version.
        /// </summary>
        protected virtual Tuple<string, string> GetExecutableVersions(string filePath)
        {
            if (String.IsNullOrEmpty(filePath))
                throw new ArgumentNullException("GetExecutableVersions: filePath could not be null or empty");
            string sProductVersion = "0", sFileVersion = "0";
            if (TestPath(filePath))
            {
                var clicResult = exec(string.Format("(Get-Item {0}).VersionInfo | Select -Property FileVersion, ProductVersion", QuoteLiteral(filePath)));
                if (clicResult != null && clicResult.Count > 0)
                {
                    sProductVersion = ReadMemberValueString(clicResult[0], "ProductVersion");
                    sFileVersion = ReadMemberValueString(clicResult[0], "FileVersion");
                }
            }
            return Tuple.Create<string, string>(sProductVersion, sFileVersion);
        }
        public virtual string GetExecutableProductVersion(string filePath)
        {
            return GetExecutableVersions(filePath).Item1;
        }
        public virtual string GetExecutableFileVersion(string filePath)
        {
            return GetExecutableVersions(filePath).Item2;
        }
        /// <summary>
        /// Returns -1 when the path is not a file or no row comes back, and 0 when Length cannot be
        /// read as a long.
        /// </summary>
        public virtual long GetFileSize(string filepath)
        {
            if (IsFile(filepath))
            {
                Collection<PSObject> clicResult = exec(string.Format("Get-Item {0} | Select -Property Length", QuoteLiteral(filepath)));
                if (clicResult != null && clicResult.Count > 0)
                    return ReadMemberValueLong(clicResult[0], "Length", 0L);
            }
            return -1;
        }
        /// <summary>
        /// Returns the first processor row where both counts are positive. A missing count reads as
        /// 0 and disqualifies its row, and the result is null when no row qualifies or exec returns
        /// nothing.
        /// </summary>
        public virtual Tuple<int, int> GetCpuCore()
        {
            Collection<PSObject> clicResult = exec("Get-WmiObject win32_processor | select NumberOfCores,NumberOfEnabledCore");

            if (clicResult != null && clicResult.Count > 0)
                return clicResult.Select(x => Tuple.Create<int, int>(ReadMemberValueInt(x, "NumberOfCores"), ReadMemberValueInt(x, "NumberOfEnabledCore"))).FirstOrDefault(y => y.Item1 > 0 && y.Item2 > 0);

            return null;
        }
        /// <summary>
        /// Drives a System.Diagnostics.Process object built inside the session, one exec per step,
        /// so each step depends on session variables surviving between calls. The tick-based
        /// variable name keeps each call's variables apart.
        /// </summary>
        public virtual Tuple<int, string> RunExe(string exeFilename, string arguments)
        {
            int rtnCode = 0;
            string sError = null;
            try
            {
                string sProcVarName = string.Format("procWinRM{0}", DateTime.UtcNow.Ticks.ToString());
                exec(string.Format("${0} = New-Object System.Diagnostics.Process", sProcVarName));
                exec(string.Format("${0}.StartInfo.WindowStyle = \"Hidden\"", sProcVarName));
                exec(string.Format("${0}.StartInfo.RedirectStandardError = $true", sProcVarName));
                exec(string.Format("${0}.StartInfo.RedirectStandardOutput = $true", sProcVarName));
                exec(string.Format("${0}.StartInfo.UseShellExecute = $false", sProcVarName));
                exec(string.Format("${0}.StartInfo.FileName  = {1}", sProcVarName, QuoteLiteral(exeFilename)));
                exec(string.Format("${0}.StartInfo.Arguments = {1}", sProcVarName, QuoteLiteral(arguments)));
                exec(string.Format("${0}.Start()", sProcVarName));
                // Both streams start reading asynchronously before WaitForExit, so a child that
                // fills its redirected pipe cannot block the wait.
                exec(string.Format("${0}out = ${0}.StandardOutput.ReadToEndAsync()", sProcVarName));
                exec(string.Format("${0}err = ${0}.StandardError.ReadToEndAsync()", sProcVarName));
                exec(string.Format("${0}.WaitForExit()", sProcVarName));
                exec(string.Format("${0}.ExitCode | Out-Default", sProcVarName));
                // The exit code is the first printed line. Exit code 3 gives (3, stdout + "\n" +
                // stderr), and exit code 0 gives (0, null). Any exception, including a parse
                // failure here, gives -1 with the exception message.
                rtnCode = Int32.Parse(Output.Split(new char[] { '\n' })[0]);
                if (rtnCode != 0)
                {
                    exec(string.Format("${0}out.Result | Out-Default", sProcVarName));
                    string sOutput = Output;
                    exec(string.Format("${0}err.Result | Out-Default", sProcVarName));
                    string sErrOutput = Output;
                    sError = string.Format("{0}\n{1}", sOutput, sErrOutput);
                }
            }
            catch (Exception ex)
            {
                rtnCode = -1;
                sError = ex.Message;
            }
            return Tuple.Create<int, string>(rtnCode, sError);
        }

        /// <summary>
        /// Sends one echo request per attempt with errors ignored, and returns true on the first
        /// non-empty reply. With the default toSeconds of 0, only one attempt is made. Otherwise
        /// attempts repeat every 5 seconds until the elapsed time reaches toSeconds: a toSeconds of
        /// 12 allows attempts near 0, 5, 10 and 15 seconds, ignoring how long each attempt takes.
        /// </summary>
        public virtual bool Ping(string ip, int toSeconds = 0)
        {
            DateTime dtStart = DateTime.Now;
            do
            {
                try
                {
                    Collection<PSObject> clicResult = exec(string.Format("Test-Connection -ComputerName {0} -TimeToLive 30 -Count 1", QuoteLiteral(ip)), true/*ignoreErrors*/);
                    if (clicResult != null && clicResult.Count > 0)
                        return true;
                }
                catch (Exception ex)
                {
                    _logger.Debug("Failed to ping {0}: {1}", ip, ex.ToString());
                }

                if (DateTime.Now.Subtract(dtStart).TotalSeconds >= toSeconds)
                    break;
                System.Threading.Thread.Sleep(5 * 1000);
            } while (true);

            return false;
        }

        /// <summary>
        /// Returns the MD5 hash as lower-case hex, or an empty string when the file is missing or
        /// no hash row comes back.
        /// </summary>
        public virtual string GetFileHashMD5(string filePath)
        {
            if (String.IsNullOrEmpty(filePath))
                throw new ArgumentNullException("GetExecutableVersions: filePath could not be null or empty");
            if (TestPath(filePath))
            {
                Collection<PSObject> clicResult = exec(string.Format(@"Get-FileHash {0} -Algorithm MD5 | Select -Property Hash", QuoteLiteral(filePath)));
                if (clicResult != null && clicResult.Count > 0)
                    return ReadMemberValueString(clicResult[0], "Hash", string.Empty).ToLower();
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns null for an empty name or a null exec result. Otherwise it returns one entry per
        /// returned row, with null for any row that lacks IPAddress.
        /// </summary>
        public virtual string[] GetHostIPv4Addresses(string hostName)
        {
            if (String.IsNullOrEmpty(hostName))
                return null;
            Collection<PSObject> clicResult = exec(string.Format("Resolve-DnsName -Name {0} -Type A", QuoteLiteral(hostName)), true);
            if (clicResult != null)
                return clicResult.Select(x => ReadMemberValueString(x, "IPAddress")).ToArray();
            return null;
        }
        /// <summary>
        /// Queries all addresses and all routes on every call, dropping loopback, link-local and
        /// unspecified entries, then keeps only addresses whose InterfaceAlias equals nicAlias,
        /// ignoring case. For each kept address, the gateway is the next hop of the first route in
        /// ascending RouteMetric order that has the same alias and lies in the same subnet
        /// according to IPUtil.IsInOneSubnet. When no route matches, DefaultGateway stays null.
        /// </summary>
        public virtual NetAdapter.IPv4Address[] GetIPv4Address(string nicAlias)
        {
            Collection<PSObject> clicResultAddrs = exec(@"Get-NetIPAddress | ? { ($_.IPAddress -Ne ""::1"") -and ($_.IPAddress -Ne ""127.0.0.1"") -and ($_.IPAddress.SubString(0,6) -Ne ""fe80::"") } | Select InterfaceAlias, IPAddress, PrefixLength");
            Collection<PSObject> clicResultGateways = exec(@"Get-NetRoute | ? { ($_.NextHop -Ne ""::"") -and ($_.NextHop -Ne ""0.0.0.0"") -and ($_.NextHop.SubString(0,6) -Ne ""fe80::"") } | Sort-Object RouteMetric | select InterfaceAlias, DestinationPrefix, NextHop");
            var addrs = new List<NetAdapter.IPv4Address>();
            foreach (PSObject psObject in clicResultAddrs)
            {
                var ip = ReadMemberValueString(psObject, "IPAddress");
                var mask = IPUtil.ConvertLenToMaskIPv4(ReadMemberValueInt(psObject, "PrefixLength"));
                string gateway = null;
                if (nicAlias.Equals(ReadMemberValueString(psObject, "InterfaceAlias"), StringComparison.OrdinalIgnoreCase))
                {
                    foreach (PSObject gwPso in clicResultGateways)
                    {
                        string gwIP = ReadMemberValueString(gwPso, "NextHop");
                        if (nicAlias.Equals(ReadMemberValueString(gwPso, "InterfaceAlias"), StringComparison.OrdinalIgnoreCase) &&
                            IPUtil.IsInOneSubnet(ip, gwIP, mask))
                        {
                            gateway = gwIP;
                            break;
                        }
                    }

                    addrs.Add(new NetAdapter.IPv4Address { IPv4Addr = ip, SubnetMask = mask, DefaultGateway = gateway });
                }
            }
            return addrs.ToArray();
        }

        public PSObject psoNics { get; set; }
        /// <summary>
        /// Each adapter triggers its own GetIPv4Address call, so n adapters cost 1 + 2n exec calls.
        /// PnPDeviceID is upper-cased, with an empty string when it is missing. List.Sort orders
        /// the result by NetAdapter's own comparison.
        /// </summary>
        public virtual NetAdapter[] GetNetAdapters()
        {
            var retAdapters = new List<NetAdapter>();
            Collection<PSObject> clicResultNics =
                exec(@"Get-NetAdapter | Select -Property Name, Status, MediaConnectionState, InterfaceAlias, InterfaceIndex, Speed, InterfaceDescription, PnPDeviceID");
            if (clicResultNics != null && clicResultNics.Count > 0)
            {
                foreach (PSObject psObject in clicResultNics)
                {
                    NetAdapter nic = new NetAdapter();
                    nic.Name = ReadMemberValueString(psObject, "Name");
                    nic.Status = ReadMemberValueString(psObject, "Status");
                    nic.MediaConnectionState = ReadMemberValueString(psObject, "MediaConnectionState");
                    nic.InterfaceAlias = ReadMemberValueString(psObject, "InterfaceAlias");
                    nic.InterfaceIndex = ReadMemberValueInt(psObject, "InterfaceIndex", 0);
                    nic.Speed = ReadMemberValueLong(psObject, "Speed", 0L);
                    nic.InterfaceDescription = ReadMemberValueString(psObject, "InterfaceDescription");
                    nic.PnPDeviceID = ReadMemberValueString(psObject, "PnPDeviceID", string.Empty).ToUpper();
                    nic.IPv4Addresses.AddRange(GetIPv4Address(nic.InterfaceAlias));
                    retAdapters.Add(nic);
                }
            }
            retAdapters.Sort();
            return retAdapters.ToArray();
        }
        public virtual void DisableNetAdapter(string nicName)
        {
            exec(string.Format("Disable-NetAdapter -Name {0} -Confirm:$false", QuoteLiteral(nicName)));
        }
        public virtual void EnableNetAdapter(string nicName)
        {
            exec(string.Format("Enable-NetAdapter -Name {0} -Confirm:$false", QuoteLiteral(nicName)));
        }

        /// <summary>
        /// Adds one entry per address in the Duplicate state, so an adapter with two such addresses
        /// appears twice.
        /// </summary>
        public string[] GetDuplicateAdapterName()
        {
            var retAdapters = new List<string>();

            Collection<PSObject> clicResultDuplicateIps =
                exec(string.Format(@"Get-NetIPAddress | where -Property ""AddressState"" -EQ ""Duplicate"" "));
            foreach (PSObject psObject in clicResultDuplicateIps)
            {
                retAdapters.Add(ReadMemberValueString(psObject, "InterfaceAlias"));
            }

            return retAdapters.ToArray();
        }
        /// <summary>
        /// Reads the vendor from Win32_ComputerSystemProduct and maps known aliases to the
        /// canonical manufacturer string. A machine type is sought only for that manufacturer,
        /// first from the product Name through the pattern below. A second query to
        /// MS_SystemInformation runs only while either value is empty. It fills the manufacturer
        /// only when the first query gave none, then tries SystemProductName the same way, and then
        /// the first four characters of SystemSKU.
        /// </summary>
        public virtual Tuple<string, string> GetManufacturerMachineType()
        {
            string sManufacturer = null, sMachineType = null;
        

            Collection<PSObject> clicResult = exec("Get-CimInstance -ClassName Win32_ComputerSystemProduct | Select -Property Vendor, Name, PSComputerName");
            if (clicResult != null && clicResult.Count > 0)
            {
                sManufacturer = ReadMemberValueString(clicResult[0], "Vendor");
                if (_evritraManufacturerNames.Contains<string>(sManufacturer, StringComparer.OrdinalIgnoreCase))
                    sManufacturer = EvritraCanonicalManufacturer;
                if (sManufacturer != null && EvritraCanonicalManufacturer.Equals(sManufacturer))
                {
                    string sName = ReadMemberValueString(clicResult[0], "Name");
                    if (!String.IsNullOrEmpty(sName))
                    {
                        var matches = _reEvritraMT.Matches(sName);
                        if (matches != null && matches.Count > 0)
                            sMachineType = matches[0].Groups[1].Value;
                    }
                }
            }
            if (String.IsNullOrEmpty(sManufacturer) || String.IsNullOrEmpty(sMachineType))
            {
                clicResult = exec("Get-CimInstance -Namespace root\\wmi MS_SystemInformation | Select -Property SystemManufacturer, SystemProductName, SystemSKU");
                if (clicResult != null && clicResult.Count > 0)
                {
                    if (String.IsNullOrEmpty(sManufacturer))
                    {
                        sManufacturer = ReadMemberValueString(clicResult[0], "SystemManufacturer");
                        if (_evritraManufacturerNames.Contains<string>(sManufacturer, StringComparer.OrdinalIgnoreCase))
                            sManufacturer = EvritraCanonicalManufacturer;
                    }
                    if (sManufacturer != null && EvritraCanonicalManufacturer.Equals(sManufacturer))
                    {
                        if (String.IsNullOrEmpty(sMachineType))
                        {
                            string sName = ReadMemberValueString(clicResult[0], "SystemProductName");
                            if (!String.IsNullOrEmpty(sName))
                            {
                                var matches = _reEvritraMT.Matches(sName);
                                if (matches != null && matches.Count > 0)
                                    sMachineType = matches[0].Groups[1].Value;
                            }
                        }
                        if (String.IsNullOrEmpty(sMachineType))
                        {
                            var machineTypeSKU = ReadMemberValueString(clicResult[0], "SystemSKU");
                            if (!string.IsNullOrEmpty(machineTypeSKU) && machineTypeSKU.Length >= 4)
                                sMachineType = machineTypeSKU.Substring(0, 4);
                        }
                    }
                }
            }

            return Tuple.Create<string, string>(sManufacturer, sMachineType);
        }

        private static readonly string EvritraCanonicalManufacturer = "Evritra";
        /// <summary>
        /// Vendor strings that match an entry here, ignoring case, are replaced by the canonical
        /// name.
        /// </summary>
        private static readonly string[] _evritraManufacturerNames = new string[] { "evritra", "LNVO", "LVO", "LENO" };
        /// <summary>
        /// Captures four letters, digits or commas right after "-[", and needs a "]-" later on; for
        /// "Model-[AB12xyz]-" it captures AB12.
        /// </summary>
        private static readonly Regex _reEvritraMT = new Regex(@"\-\[([a-z,A-Z,0-9]{4}).*\]\-");
        /// <summary>
        /// Null becomes ''. EscapeSingleQuotedStringContent doubles embedded single quotes, so it's
        /// becomes 'it''s', and the value cannot end the literal early.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return "'" + CodeGeneration.EscapeSingleQuotedStringContent(value ?? string.Empty) + "'";
        }
        /// <summary>
        /// Member names match case-sensitively. The value text is split on spaces, tabs, commas and
        /// semicolons, with empty pieces dropped, so "a, b;c" gives {a, b, c}. Any exception, such
        /// as one from a null value, returns defValue.
        /// </summary>
        public static string[] ReadMemberValueStringArray(PSObject pso, string memberName, string[] defValue = null)
        {
            try
            {
                if (pso != null && pso.Members.Any(x => x.Name.Equals(memberName)) &&
                    pso.Members[memberName] != null)
                {
                    return pso.Members[memberName].Value.ToString()
                        .Split(new char[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            catch (Exception)
            { }
            return defValue;
        }
        /// <summary>
        /// Returns defValue when the object, the member or its value is null, or when no member has
        /// that exact name.
        /// </summary>
        public static string ReadMemberValueString(PSObject pso, string memberName, string defValue = null)
        {
            try
            {
                if (pso != null && pso.Members.Any(x => x.Name.Equals(memberName)) &&
                    pso.Members[memberName] != null && pso.Members[memberName].Value != null)
                    return pso.Members[memberName].Value.ToString();
            }
            catch (Exception)
            { }
            return defValue;
        }
        /// <summary>
        /// Uses Boolean.Parse, so only True or False text in any case parses; a value such as "1"
        /// falls back to defValue.
        /// </summary>
        public static bool ReadMemberValueBool(PSObject pso, string memberName, bool defValue = false)
        {
            try
            {
                if (pso != null && pso.Members.Any(x => x.Name.Equals(memberName)) &&
                    pso.Members[memberName] != null &&
                    pso.Members[memberName].Value != null)
                    return Boolean.Parse(pso.Members[memberName].Value.ToString());
            }
            catch (Exception)
            { }
            return defValue;
        }
        /// <summary>
        /// Parses the value's text form; text that is not an integer, or a number outside Int32
        /// range, returns defValue.
        /// </summary>
        public static int ReadMemberValueInt(PSObject pso, string memberName, int defValue = 0)
        {
            try
            {
                if (pso != null && pso.Members.Any(x => x.Name.Equals(memberName)) &&
                    pso.Members[memberName] != null &&
                    pso.Members[memberName].Value != null)
                    return Int32.Parse(pso.Members[memberName].Value.ToString());
            }
            catch (Exception)
            { }
            return defValue;
        }
        /// <summary>
        /// Works like the Int reader but with Int64 range, which Speed and Length values need.
        /// </summary>
        public static long ReadMemberValueLong(PSObject pso, string memberName, long defValue = 0L)
        {
            try
            {
                if (pso != null && pso.Members.Any(x => x.Name.Equals(memberName)) &&
                    pso.Members[memberName] != null &&
                    pso.Members[memberName].Value != null)
                    return Int64.Parse(pso.Members[memberName].Value.ToString());
            }
            catch (Exception)
            { }
            return defValue;
        }
        /// <summary>
        /// There is no null check on the value here, so a null value throws inside the try and
        /// falls back like a parse failure: to defValue when one is given, otherwise to the current
        /// local time.
        /// </summary>
        public static DateTime ReadMemberValueDateTime(PSObject pso, string memberName, DateTime? defValue = null)
        {

            try
            {
                if (pso != null && pso.Members.Any(x => x.Name.Equals(memberName)) &&
                    pso.Members[memberName] != null)
                    return DateTime.Parse(pso.Members[memberName].Value.ToString());
            }
            catch (Exception)
            { }
            if (defValue != null) return (DateTime)defValue;
            return DateTime.Now;
        }
        /// <summary>
        /// Matches st against the PSSessionState names, ignoring case, so "opened" gives Opened. A
        /// null, empty or unknown value returns defValue when bQuiet is set; otherwise it logs a
        /// warning and throws InvalidPowerShellStateException.
        /// </summary>
        public static PSSessionState ParseSessionState(string st, PSSessionState defValue = PSSessionState.Disconnected, bool bQuiet = false)
        {
            if (!string.IsNullOrEmpty(st))
            {
                var values = Enum.GetValues(typeof(PSSessionState));
                foreach (var e in values)
                {
                    if (e.ToString().Equals(st, System.StringComparison.OrdinalIgnoreCase))
                        return (PSSessionState)e;
                }
            }
            if (bQuiet) return defValue;
            PSLog.warn("Unknown PowerShell session state value: {0}", st);
            throw new InvalidPowerShellStateException(st);
        }

        /// <summary>
        /// Logs one debug line per member of each object, giving its name, value and value type
        /// name.
        /// </summary>
        public static void dump(Collection<PSObject> psObjects)
        {
            foreach (PSObject psObj in psObjects)
            {
                var members = psObj.Members;
                foreach (var member in members)
                {
                    PSLog.debug("" + member.Name + ": " + member.Value + ", - " + member.TypeNameOfValue, true);
                }
            }
        }
    }
}
