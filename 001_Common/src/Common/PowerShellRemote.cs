/*
 * Keeps a named PowerShell remoting session open on another host and runs commands in it through a
 * second `PowerShell` object, `psFrom`, which is a new `PowerShellLocal` when none is given.
 * `connect` stores `$computerName`, `$credential`, `$pso` and a session variable named after
 * `SessionName` in psFrom's runspace. `exec` and the copy methods then refer to those variables by
 * name, so `connect` (run by the constructors) must come first, and everything has to go through
 * the same `psFrom`. `exec` wraps each command in `Invoke-Command`. On failure it checks the
 * session state, reconnects if the session is no longer open, optionally runs a callback, waits
 * and retries. Files move with `Copy-Item -ToSession`/`-FromSession`, and `.exe` files travel
 * zipped and are expanded on the remote side.
 */
using Evritra.Server.Honolulu.Common.Logging;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class PowerShellRemote : PowerShell
    {
        public PowerShell PSFrom
        {
            get
            {
                return _psFrom;
            }
        }

        public override string Host
        {
            get { return _host; }
        }

        /// <summary>
        /// Order of precedence: the explicit user name first, then the credential's user, then the
        /// local process user when neither was given.
        /// </summary>
        public override string Username
        {
            get
            {
                if (!String.IsNullOrEmpty(_username))
                {
                    return _username;
                }
                else if (_psCredential != null)
                {
                    return _psCredential.UserName;
                }
                else
                {
                    return Environment.UserName;
                }
            }
        }

        public string Password
        {
            // Returns the result of passing the stored bytes to `Security.decryptSimpleString` on
            // every read.
            get { return Security.decryptSimpleString(_password); }
        }

        public AuthenticationMechanism Authentication
        {
            get
            {
                return _authentication;
            }
        }

        public string SessionName
        {
            get
            {
                return _sessionName;
            }
        }

        /// <summary>
        /// The callback runs inside `exec` after a successful automatic reconnect. Calling this
        /// with no argument clears it, the same as `ResetAutoReconnect`.
        /// </summary>
        public void SetAutoReconnect(PSRemoteAutoReconnectCallback callbackOnAutoReconnected = null)
        {
            _callbackOnAutoReconnected = callbackOnAutoReconnected;
        }

        public void ResetAutoReconnect()
        {
            _callbackOnAutoReconnected = null;
        }

        /// <summary>
        /// Used both as the PSSession name and as the name of the PowerShell variable that holds
        /// it. It is a fixed prefix plus a non-negative integer, so it forms a plain variable name.
        /// Each instance picks its own value.
        /// </summary>
        private string _sessionName = string.Format("LXCI{0}", new Random(Guid.NewGuid().GetHashCode()).Next());

        private PowerShell _psFrom;
        /// <summary>
        /// True only when this instance created `psFrom` itself. `Dispose` disposes `psFrom` only
        /// in that case, and leaves a caller's instance alone.
        /// </summary>
        private bool _bOwnPS;

        private string _host;

        private string _username;
        private byte[] _password;
        private PSCredential _psCredential;

        private AuthenticationMechanism _authentication;

        private PSRemoteAutoReconnectCallback _callbackOnAutoReconnected;

        /// <summary>
        /// 尽量使用PowerShellLocal作为psFrom，不然会要求被打包的模块有一个特定名字的Host，否则ps里一些异常会不显示
        /// 从打包过的插件中调用local的powershell需要该类型
        /// </summary>
        public PowerShellRemote(
            string host,
            string username,
            string password,
            PowerShell psFrom = null,
            ILogger _logger = null,
            AuthenticationMechanism authentication = AuthenticationMechanism.Default
        ) : base(_logger ?? LoggerWacPlugin.GetSingleton().Logger)
        {
            // Passes the possibly null logger on to `PowerShellLocal`, which falls back to the
            // singleton logger itself.
            _psFrom = (psFrom == null) ? new PowerShellLocal(_logger) : psFrom;
            _bOwnPS = psFrom == null;

            _host = host;

            _username = username;
            _password = Security.encryptSimpleStringInMemory( password );

            _authentication = authentication;

            // The constructor connects immediately. A connection failure escapes the constructor
            // as `PowerShellConnectionException` or `PowerShellAccessDeniedException`.
            connect();
        }

        /// <summary>
        /// 尽量使用PowerShellLocal作为psFrom，不然会要求被打包的模块有一个特定名字的Host，否则ps里一些异常会不显示
        /// 从打包过的插件中调用local的powershell需要该类型
        /// </summary>
        public PowerShellRemote(
            string host,
            PSCredential pscred,
            PowerShell psFrom = null,
            ILogger logger = null,
            AuthenticationMechanism authentication = AuthenticationMechanism.Default
        ) : base(logger ?? LoggerWacPlugin.GetSingleton().Logger)
        {
            _psFrom = (psFrom == null) ? new PowerShellLocal(logger) : psFrom;
            _bOwnPS = psFrom == null;

            _host = host;

            _psCredential = pscred;
            _authentication = authentication;
            connect();
        }

        public override void Dispose()
        {
            if (_psFrom != null)
            {
                // Removing the session runs through `psFrom`, so it has to happen before an owned
                // `psFrom` is disposed.
                disconnect();

                if (_bOwnPS)
                {
                    _psFrom.Dispose();
                    _psFrom = null;
                }
            }
            base.Dispose();
        }

        /// <summary>
        /// Replaces the current session with one using CredSSP authentication. It reuses
        /// `$computerName` from `connect`, so it only works after `connect` has run. Once it
        /// succeeds it does nothing more until `connect` or `disconnect` clears `_credSSPAuthed`.
        /// It rebuilds `$credential` the same way `connect` does. With neither a credential nor a
        /// user name, the `-Credential` part is left out and the current identity is used.
        /// </summary>
        public override void ReconnectCredSSP()
        {
            if (!_credSSPAuthed)
            {
                string credential = "-Credential $credential";
                if (_psCredential != null)
                {
                    Runspace rs = _psFrom.getRunspace();
                    if (rs != null)
                    {
                        // The `PSCredential` object is placed into the runspace directly, so no
                        // password text goes into a script.
                        rs.SessionStateProxy.SetVariable("credential", _psCredential);
                    }
                }
                else if (!String.IsNullOrEmpty(_username))
                {
                    // Single quotes are doubled so the value stays a literal inside a PowerShell
                    // single-quoted string. For example, `a'b` becomes `'a''b'`.
                    _psFrom.exec(string.Format("$user = '{0}'", _username.Replace("'", "''")));
                    _psFrom.exec(string.Format("$pass = ConvertTo-SecureString –String '{0}' –AsPlainText -Force", Password.Replace("'", "''")));
                    _psFrom.exec("$credential = New-Object –TypeName System.Management.Automation.PSCredential –ArgumentList $user, $pass");
                }
                else
                {
                    credential = string.Empty;
                }

                EnableCredSSPServer();

                // remove it first
                _psFrom.exec(string.Format("Remove-PSSession -Session ${0}", SessionName), true);

                // create a new one
                _psFrom.exec(
                    string.Format("$pso = New-PSSessionOption -Culture {0} -UICulture {1}", _localeId, _localeId)
                );
                // Passes `onAccessDenied` as the exception callback, so an access-denied failure
                // leaves straight away as `PowerShellAccessDeniedException`.
                _psFrom.exec(
                    string.Format("${0} = New-PSSession -Name \"{0}\" -ComputerName $computerName {1} -SessionOption $pso -Authentication CredSSP",
                        SessionName,
                        credential
                    ),
                    false,
                    1,
                    this.onAccessDenied
                );

                // Recording CredSSP here makes every later `connect` call run this method again
                // after building the basic session.
                _authentication = AuthenticationMechanism.CredSSP;
                _credSSPAuthed = true;
            }
        }

        /// <summary>
        /// Matches on the English error text only. Any other message returns normally, and the
        /// caller carries on with its own retry or wrapping.
        /// </summary>
        private void onAccessDenied(Exception ex)
        {
            if (ex.Message != null && ex.Message.Contains("Access is denied."))
            {
                throw new PowerShellAccessDeniedException(Host, Username, ex);
            }
        }

        /// <summary>
        /// Does nothing while `IsConnected` reports a live session. Otherwise it picks one of three
        /// branches: stored credential object, user name and password, or current identity. Each
        /// branch sets `$computerName`, removes any session of the same name, creates `$pso` with
        /// the locale from `_localeId`, and creates the session. On any failure it disconnects and
        /// throws, passing access-denied through unchanged and wrapping everything else in
        /// `PowerShellConnectionException`.
        /// </summary>
        public override void connect()
        {
            if (!IsConnected)
            {
                // The state is marked closed before setup, so a half-built session never counts as
                // open.
                _sessionState = PSSessionState.Closed;
                _credSSPAuthed = false;

                if (_psCredential != null)
                {
                    try
                    {
                        Runspace rs = _psFrom.getRunspace();
                        if (rs != null)
                        {
                            rs.SessionStateProxy.SetVariable("credential", _psCredential);
                        }

                        // A null host becomes an empty string, and quotes are doubled the same way
                        // as for user names.
                        _psFrom.exec(
                            string.Format("$computerName = '{0}'", (_host ?? string.Empty).Replace("'", "''"))
                        );

                        // remove it first
                        _psFrom.exec(string.Format("Remove-PSSession -Name \"{0}\" -Confirm:$false -ErrorAction: SilentlyContinue", SessionName));

                        // create a new one
                        _psFrom.exec(
                            string.Format("$pso = New-PSSessionOption -Culture {0} -UICulture {1}", _localeId, _localeId)
                        );
                        _psFrom.exec(
                            string.Format("${0} = New-PSSession -Name \"{0}\" -ComputerName $computerName -Credential $credential -SessionOption $pso",
                                SessionName
                            ),
                            false,
                            1,
                            this.onAccessDenied
                        );

                        // The state becomes open only after `New-PSSession` succeeded.
                        _sessionState = PSSessionState.Opened;

                        // For CredSSP a normal session is built first and then replaced by
                        // `ReconnectCredSSP`.
                        if (Authentication == AuthenticationMechanism.CredSSP)
                        {
                            ReconnectCredSSP();
                        }
                    }
                    catch (Exception ex)
                    {
                        disconnect();
                        
                        PSLog.error("Failed to connect to {0} with pscredential \"{1}\": {2}\n{3}\n", 
                            Host,
                            Username,
                            ex.Message,
                            ex.StackTrace
                        );

                        // Keeping access-denied as its own type lets callers tell rejected
                        // credentials apart from other connection failures.
                        throw ex is PowerShellAccessDeniedException ? ex : new PowerShellConnectionException(Host, Username, ex);
                    }
                }
                else if (!String.IsNullOrEmpty(_username))
                {
                    try
                    {
                        _psFrom.exec(
                            string.Format("$computerName = '{0}'", (_host ?? string.Empty).Replace("'", "''"))
                        );
                        _psFrom.exec(string.Format("$user = '{0}'", _username.Replace("'", "''")));
                        // The password is read back as plain text and placed in the script as a
                        // quoted literal, which `ConvertTo-SecureString` then turns into a secure
                        // string in psFrom's runspace.
                        _psFrom.exec(string.Format("$pass = ConvertTo-SecureString –String '{0}' –AsPlainText -Force", Password.Replace("'", "''")));
                        _psFrom.exec("$credential = New-Object –TypeName System.Management.Automation.PSCredential –ArgumentList $user, $pass");

                        // remove it first
                        _psFrom.exec(string.Format("Remove-PSSession -Name \"{0}\" -Confirm:$false -ErrorAction: SilentlyContinue", SessionName));

                        // create a new one
                        _psFrom.exec(
                            string.Format("$pso = New-PSSessionOption -Culture {0} -UICulture {1}", _localeId, _localeId)
                        );
                        _psFrom.exec(
                            string.Format("${0} = New-PSSession -Name \"{0}\" -ComputerName $computerName -Credential $credential -SessionOption $pso",
                                SessionName
                            ),
                            false,
                            1,
                            this.onAccessDenied
                        );

                        _sessionState = PSSessionState.Opened;

                        if (Authentication == AuthenticationMechanism.CredSSP)
                        {
                            ReconnectCredSSP();
                        }
                    }
                    catch (Exception ex)
                    {
                        disconnect();
                        
                        _logger.Error("Failed to connect to {0} with user \"{1}\": {2}\n{3}\n",
                            Host,
                            Username,
                            ex.Message,
                            ex.StackTrace
                        );

                        throw ex is PowerShellAccessDeniedException ? ex : new PowerShellConnectionException(Host, Username, ex);
                    }
                }
                else
                {
                    // No credential at all: `New-PSSession` runs without `-Credential`, under the
                    // identity of the process behind `psFrom`.
                    try
                    {
                        _psFrom.exec(
                            string.Format("$computerName = '{0}'", (_host ?? string.Empty).Replace("'", "''"))
                        );

                        // remove it first
                        _psFrom.exec(string.Format("Remove-PSSession -Name \"{0}\" -Confirm:$false -ErrorAction: SilentlyContinue", SessionName));

                        // create a new one
                        _psFrom.exec(
                            string.Format("$pso = New-PSSessionOption -Culture {0} -UICulture {1}", _localeId, _localeId)
                        );
                        _psFrom.exec(
                            string.Format("${0} = New-PSSession -Name \"{0}\" -ComputerName $computerName -SessionOption $pso",
                                SessionName
                            ),
                            false,
                            1,
                            this.onAccessDenied
                        );

                        _sessionState = PSSessionState.Opened;

                        if (Authentication == AuthenticationMechanism.CredSSP)
                        {
                            ReconnectCredSSP();
                        }
                    }
                    catch (Exception ex)
                    {
                        disconnect();
                        
                        _logger.Error("Failed to connect to {0} with user \"{1}\": {2}\n{3}\n",
                            Host,
                            Username,
                            ex.Message,
                            ex.StackTrace
                        );

                        throw ex is PowerShellAccessDeniedException ? ex : new PowerShellConnectionException(Host, Username, ex);
                    }
                }

                // Runs inside the remote session through this class's `exec`, so remote cmdlets do
                // not stop for confirmation. Every failed branch has already thrown, so this line
                // runs only after a successful connect.
                exec("$ConfirmPreference = \"None\"");
            }
        }

        /// <summary>
        /// The result of removing the session is ignored. The state becomes closed and the CredSSP
        /// flag is reset in every case, so the next `connect` rebuilds everything.
        /// </summary>
        public override void disconnect()
        {
            try
            {
                _psFrom.exec(string.Format("Remove-PSSession -Name \"{0}\"", SessionName), true);
            }
            catch(Exception) { }

            _sessionState = PSSessionState.Closed;
            _credSSPAuthed = false;
        }

        /// <summary>
        /// Each command is embedded inside `{ }` of an `Invoke-Command` script block, so `cmdline`
        /// must be valid inside a script block. `argsForRemoteOnly` is pasted as raw text after
        /// `-ArgumentList`.
        /// </summary>
        public override Collection<PSObject> exec(
            string cmdline,
            bool bIgnoreErrors = false,
            int nrAttempts = 1,
            PSExecDelegate cbOnException = null,
            string argsForRemoteOnly = null
        )
        {
            lock (_execLocker)
            {
                string strConnectionError = null;
                while (true)
                {
                    try
                    {
                        Collection<PSObject> pResults = null;
                        if (argsForRemoteOnly == null)
                        {
                            pResults = _psFrom.exec(
                                string.Format("Invoke-Command -Session ${0} -ScriptBlock {{ {1} }}", SessionName, cmdline)
                                );
                        }
                        else
                        {
                            pResults = _psFrom.exec(
                                string.Format("Invoke-Command -Session ${0} -ScriptBlock {{ {1} }} -ArgumentList {2}", SessionName, cmdline, argsForRemoteOnly)
                                );
                        }
                        return pResults;
                    }
                    catch (Exception ex)
                    {
                        // Called once for each failed attempt. An exception from the callback
                        // leaves `exec` without any reconnect or retry.
                        if(cbOnException != null)
                        {
                            cbOnException(ex);
                        }

                        _logger.Error("Error while excuting the PowerShell command: {0}\n{1}\n{2}",
                            cmdline,
                            ex.Message,
                            ex.StackTrace
                        );

                        PowerShellException pex = ex as PowerShellException;
                        if (pex != null)
                        {
                            // The original error text becomes the message of the final exception,
                            // unless a later step replaces it.
                            strConnectionError = pex.OriginalMsg;
                        }

                        try
                        {
                            // Probes the session by reading its `State`. An empty result counts as
                            // closed, and an unreadable state string falls back to disconnected.
                            // If the probe itself throws, the state becomes broken and the error
                            // message says the session was lost.
                            Collection<PSObject> pResults = _psFrom.exec(
                                string.Format("${0} | Select -Property State, Availability", SessionName),
                                bIgnoreErrors
                            );
                            _sessionState = (pResults != null && pResults.Count > 0) ? ParseSessionState(
                                ReadMemberValueString(pResults[0], "State", string.Empty),
                                PSSessionState.Disconnected,
                                true) : PSSessionState.Closed;
                        }
                        catch (Exception)
                        {
                            _sessionState = PSSessionState.Broken;
                            strConnectionError = string.Format("The PowerShell session {0} to {1} was lost", SessionName, Host);
                            _logger.Error(
                                "The PowerShell session {0} to {1} was lost: {2}\n{3}",
                                SessionName,
                                Host,
                                ex.Message,
                                ex.StackTrace
                            );
                        }
                    }

                    // Reconnects only when the state recorded above is not open. A command that
                    // failed on a still-open session is just retried.
                    if (!_isConnected)
                    {
                        _logger.Info("Trying to create PowerShell session to {0} ...", Host);
                        try
                        {
                            connect();
                            try
                            {
                                if (_callbackOnAutoReconnected != null)
                                {
                                    _callbackOnAutoReconnected();
                                }
                                // After a successful reconnect the loop retries at once, without
                                // waiting and without using up one of the `nrAttempts`.
                                continue;
                            }
                            catch (Exception ex3)
                            {
                                strConnectionError = string.Format("Failed to execute the PowerShell session creation callback function: {0}", ex3.Message);
                                _logger.Error(strConnectionError);
                                // A failing callback ends the loop immediately, whatever attempts
                                // remain.
                                break;
                            }
                        }
                        catch (Exception ex2)
                        {
                            strConnectionError = string.Format("Failed to connect to {0}: {1}", Host, ex2.Message);
                            _logger.Error(
                                "Failed to connect to {0}: {1}\n{2}",
                                Host,
                                ex2.Message,
                                ex2.StackTrace
                            );
                        }
                    }

                    // With `nrAttempts` = 3 and a session that stays open, the command runs up to
                    // three times with 10-second pauses. If the session is down and reconnecting
                    // fails, each pause is 60 seconds instead.
                    if (--nrAttempts <= 0)
                    {
                        break;
                    }

                    Thread.Sleep(_isConnected ? 10000 : 60000);
                }

                // With `bIgnoreErrors` set, all failures end in a null result. Otherwise the
                // exception message is the last error recorded, which can be null.
                if (!bIgnoreErrors)
                {
                    throw new PowerShellException(cmdline, strConnectionError);
                }
            }

            return null;
        }

        protected override string getOutput()
        {
            // Remote commands run through `psFrom`, so their host output is whatever `psFrom`
            // captured on its last successful run.
            return _psFrom.Output;
        }

        /// <summary>
        /// Needs both an open recorded state and a successful `GetPSVersion` call. Any exception
        /// from that call counts as not connected. Each read therefore does real work rather than
        /// just checking a flag.
        /// </summary>
        public override bool IsConnected
        {
            get
            {
                if (_isConnected)
                {
                    try
                    {
                        GetPSVersion();
                        return true;
                    }
                    catch (Exception)
                    {
                        // nothing
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Checks only the recorded state and makes no call.
        /// </summary>
        private bool _isConnected
        {
            get { return SessionState == PSSessionState.Opened; }
        }

        /// <summary>
        /// Only selects the single-run `exec` overload below.
        /// </summary>
        public enum ThrowErrors { FIRST_THROW }

        /// <summary>
        /// Run the command in the remote session once and throw its first error as it is, without reconnecting or retrying
        /// </summary>
        public Collection<PSObject> exec(string cmdline, bool bIgnoreErrors, ThrowErrors throwerrors)
        {
            // Holds the same lock as the retrying `exec`, so the two never interleave on `psFrom`.
            lock (_execLocker)
            {
                return _psFrom.exec(string.Format("Invoke-Command -Session ${0} -ScriptBlock {{ {1} }}", SessionName, cmdline), bIgnoreErrors);
            }
        }

        public enum ON_COPYTO_REMOTE_SESSION_FILE_EXISTS { RemoveExisted }

        /// <summary>
        /// With `RemoveExisted`, an existing remote file is deleted first, so the size or checksum
        /// skip in the other overload never applies. This path always uses one attempt.
        /// </summary>
        public void CopyFileToRemote(string fromFileAbsolutePath, string toFileAbsolutePath, ON_COPYTO_REMOTE_SESSION_FILE_EXISTS onExists, bool compareChecksum)
        {
            if (onExists == ON_COPYTO_REMOTE_SESSION_FILE_EXISTS.RemoveExisted && IsFile(toFileAbsolutePath))
            {
                RemoveFile(toFileAbsolutePath);
            }
            CopyFileToRemote(fromFileAbsolutePath, toFileAbsolutePath, 1, compareChecksum);
        }

        /// <summary>
        /// Checks that the local source exists and is a file, works out the remote target, and
        /// skips the copy when the existing target matches. It sends `.exe` files as a zip archive
        /// and everything else directly with `Copy-Item -ToSession`.
        /// </summary>
        public void CopyFileToRemote(string fromFileAbsolutePath, string toFileAbsolutePath, int nrAttempts = 1, bool compareChecksum = false)
        {
            if (!_psFrom.TestPath(fromFileAbsolutePath)) throw new FileNotFoundException(string.Format("File not found: {0}", fromFileAbsolutePath), fromFileAbsolutePath);
            if (!_psFrom.IsFile(fromFileAbsolutePath)) throw new ArgumentException(string.Format("File required: {0}", fromFileAbsolutePath));

            string toDirAbsolutePath;
            string toDestAbsolutePath;
            if (IsDirectory(toFileAbsolutePath))
            {
                // A directory target keeps the source file name. For example, `D:\a\tool.txt`
                // copied to the directory `C:\dst` lands at `C:\dst\tool.txt`.
                toDirAbsolutePath = toFileAbsolutePath;
                toDestAbsolutePath = Path.Combine(toDirAbsolutePath, Path.GetFileName(fromFileAbsolutePath));
            }
            else
            {
                toDirAbsolutePath = Path.GetDirectoryName(toFileAbsolutePath);
                toDestAbsolutePath = toFileAbsolutePath;
            }

            // Creates the remote parent directory when it is missing, so `Copy-Item` has somewhere
            // to write.
            if (!TestPath(toDirAbsolutePath)) CreateDirectory(toDirAbsolutePath);

            _logger.Info("Copying file to {0}: {1}", Host, Path.GetFileName(fromFileAbsolutePath));

            try
            {
                if (TestPath(toDestAbsolutePath))
                {
                    // `&&` binds tighter than `||`, so this reads as (checksum requested and MD5
                    // values equal ignoring case) or (no checksum requested and sizes equal).
                    // Without checksums, a changed file of the same size is treated as already
                    // copied.
                    if (compareChecksum && GetFileHashMD5(toDestAbsolutePath).Equals(_psFrom.GetFileHashMD5(fromFileAbsolutePath), StringComparison.OrdinalIgnoreCase)
                        || !compareChecksum && GetFileSize(toDestAbsolutePath) == _psFrom.GetFileSize(fromFileAbsolutePath))
                    {
                        _logger.Info(string.Format("Ignored copying {0}", Path.GetFileName(fromFileAbsolutePath)));
                        return;
                    }
                }

                string ext = Path.GetExtension(toDestAbsolutePath);
                if ((ext != null) && ".exe".Equals(ext, StringComparison.OrdinalIgnoreCase))
                {
                    // The archive lives in psFrom's temp folder and is named after the source
                    // file, so `tool.exe` becomes `tool.exe.zip`. The remote copy gets the same
                    // name inside the target directory.
                    string archivePath = Path.Combine(_psFrom.GetTempPath(), string.Format("{0}.zip", Path.GetFileName(fromFileAbsolutePath)));

                    string archiveRemoteName = Path.Combine(toDirAbsolutePath, Path.GetFileName(archivePath));

                    // A named mutex derived from the source path makes concurrent copies of the
                    // same file wait their turn, since they would share the same temp archive
                    // name. `WaitOne` has no timeout.
                    Mutex fileMutex = new Mutex(false, Evritra.Server.Honolulu.Common.Utility.MiscUtil.TransformMutexName(fromFileAbsolutePath));
                    fileMutex.WaitOne();
                    try
                    {
                        // Removes a leftover archive so that `CompressArchive` starts from a fresh
                        // file.
                        if (_psFrom.TestPath(archivePath))
                        {
                            _psFrom.RemoveFile(archivePath);
                        }

                        _psFrom.CompressArchive(archivePath, true, new string[] { fromFileAbsolutePath });
                        _logger.Debug("The file was successfully archived");
                        
                        _psFrom.exec(
                            string.Format("Copy-Item -Path '{0}' -Destination '{1}' -ToSession ${2} -Force -Confirm:$false",
                                archivePath.Replace("'", "''"),
                                archiveRemoteName.Replace("'", "''"),
                                SessionName
                                ),
                            false,
                            nrAttempts);

                        _logger.Debug("The file was successfully copied to {0}: {1}", Host, Path.GetFileName(archiveRemoteName));

                        // The archive expands into the target directory under the source file's
                        // own name, which is why a rename can follow.
                        ExpandArchive(archiveRemoteName, toDirAbsolutePath);
                        _logger.Debug("The file was successfully extracted");

                        if(!Path.GetFileName(fromFileAbsolutePath).Equals(Path.GetFileName(toDestAbsolutePath), StringComparison.OrdinalIgnoreCase))
                        {
                            MoveFile(
                                Path.Combine(toDirAbsolutePath, Path.GetFileName(fromFileAbsolutePath)),
                                toDestAbsolutePath
                            );
                            _logger.Debug("The file was successfully renamed");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Copy file from to {0} failed. ", Host, ex.Message);
                        _logger.Error(ex.StackTrace);
                        throw;
                    }
                    finally
                    {
                        // Cleanup errors are ignored so that the mutex is always released.
                        // Releasing it after cleanup means the next waiter finds no leftover
                        // archive.
                        try
                        {
                            RemoveFile(archiveRemoteName);
                            _psFrom.RemoveFile(archivePath);
                        }
                        catch (Exception) { }

                        fileMutex.ReleaseMutex();
                        fileMutex.Dispose();
                    }
                }
                else
                {
                    // `nrAttempts` goes to `psFrom.exec`, so retries happen there, not in this
                    // class's reconnecting `exec`.
                    _psFrom.exec(
                        string.Format("Copy-Item -Path '{0}' -Destination '{1}' -ToSession ${2} -Force -Confirm:$false",
                            fromFileAbsolutePath.Replace("'", "''"),
                            toDestAbsolutePath.Replace("'", "''"),
                            SessionName
                            ),
                        false,
                        nrAttempts);
                    _logger.Debug("The file was successfully copied to {0}: {1}", Host, Path.GetFileName(fromFileAbsolutePath));
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error while copying file {0}: {1}\n{2}", Path.GetFileName(fromFileAbsolutePath), ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// A local path ending in `\` or `/` is treated as a directory. Anything else is treated as
        /// a file path whose parent directory is created locally if needed. A null remote path
        /// becomes an empty string.
        /// </summary>
        public void CopyFileFromRemote(string localFileAbsolutePath, string remoteFileAbsolutePath)
        {
            string localDirAbsolutePath = (
                localFileAbsolutePath.EndsWith("\\")
                    || localFileAbsolutePath.EndsWith("/"))
                ? localFileAbsolutePath
                : Path.GetDirectoryName(localFileAbsolutePath);

            if (!_psFrom.TestPath(localDirAbsolutePath)) _psFrom.CreateDirectory(localDirAbsolutePath);

            _psFrom.exec(
                    string.Format("Copy-Item -Path '{0}' -Destination '{1}' -FromSession ${2} -Force -Confirm:$false",
                        (remoteFileAbsolutePath ?? string.Empty).Replace("'", "''"),
                        localFileAbsolutePath.Replace("'", "''"),
                        SessionName
                        ),
                    false,
                    2  // mostly reserved for some jamming
            );
        }
    }
}
