using System;

namespace Evritra.Server.Honolulu.Common
{
    /// <summary>
    /// Exception class for PowerShell command execution
    /// </summary>
    [Serializable]
    public class PowerShellException : Exception
    {
        string _cmdLine;
        string _oriMsg;
        /// <summary>
        /// The PowerShell command line to be executed
        /// </summary>
        public string CmdLine { get { return _cmdLine; } }
        /// <summary>
        /// The original error message
        /// </summary>
        public string OriginalMsg { get { return _oriMsg; } }
        /// <summary>
        /// Contstructor
        /// </summary>
        /// <param name="cmdLine">cmd executed</param>
        /// <param name="errMsg">the original error message</param>
        public PowerShellException(string cmdLine, string errMsg = null)
            : base($"Failed to execute PS command line: {cmdLine}{(errMsg == null ? string.Empty : Environment.NewLine)}{(errMsg == null ? string.Empty : errMsg)}")
        {
            // Kept separately so callers can read the command and raw error without parsing
            // Message.
            this._cmdLine = cmdLine;
            this._oriMsg = errMsg;
        }
    }

    /// <summary>
    /// Exception class for PowerShell connection
    /// </summary>
    [Serializable]
    public class PowerShellConnectionException : Exception
    {
        string _host;
        string _user;
        
        /// <summary>
        /// The host that PowerShell could not connect to
        /// </summary>
        public string Host { get { return _host; } }
        /// <summary>
        /// The user that used to connect to PowerShell
        /// </summary>
        public string User { get { return _user; } }
        /// <summary>
        /// Contstructor
        /// </summary>
        /// <param name="host">remote host to connect</param>
        /// <param name="user">user used to connect to remote host</param>
        /// <param name="ex">inner exception</param>
        public PowerShellConnectionException(string host, string user, Exception ex)
            : base($"Failed to connect to {host} with user \"{user}\"", ex)
        {
            this._host = host;
            this._user = user;
        }
    }

    /// <summary>
    /// Exception class for PowerShell connection
    /// </summary>
    [Serializable]
    public class PowerShellAccessDeniedException : Exception
    {
        string _host;
        string _user;

        /// <summary>
        /// The host that PowerShell could not access
        /// </summary>
        public string Host { get { return _host; } }
        /// <summary>
        /// The user that used to connect to PowerShell
        /// </summary>
        public string User { get { return _user; } }
        /// <summary>
        /// Contstructor
        /// </summary>
        /// <param name="host">remote host to connect</param>
        /// <param name="user">user used to connect to remote host</param>
        /// <param name="ex">inner exception</param>
        public PowerShellAccessDeniedException(string host, string user, Exception ex)
            : base($"Failed to access to {host} with user \"{user}\"", ex)
        {
            this._host = host;
            this._user = user;
        }
    }

    /// <summary>
    /// Exception class for PowerShell connection
    /// </summary>
    [Serializable]
    public class PowerShellConnectionLostException : Exception
    {
        string _host;
        string _sessionName;

        /// <summary>
        /// The host that lost connection
        /// </summary>
        public string Host { get { return _host; } }
        /// <summary>
        /// The session name
        /// </summary>
        public string SessionName { get { return _sessionName; } }
        /// <summary>
        /// Contstructor
        /// </summary>
        /// <param name="host">remote host</param>
        /// <param name="sessionName">session name</param>
        /// <param name="innerException">inner exception</param>
        public PowerShellConnectionLostException(string host, string sessionName, Exception innerException = null)
            : base($"The PowerShell connect to {host} on session \"{sessionName}\" was lost", innerException)
        {
            // Kept apart from the message so callers can match on host and session name directly.
            this._host = host;
            this._sessionName = sessionName;
        }
    }
}
