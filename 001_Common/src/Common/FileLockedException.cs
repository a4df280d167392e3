/*
 * Defines three serializable exceptions that carry extra context alongside the message: the locked
 * file path and an optional host, the fix IDs tied to a failed update download, and the URIs tied
 * to a lack of internet access.
 */
using System;

namespace Evritra.Server.Honolulu.Common {
    [Serializable]
    public class FileLockedException : Exception {
        private string _filePath;
        public string FilePath{
            get=>_filePath;
        }

        private string _host;
        public string Host{
            get=>_host;
        }

        /// <summary>
        /// The host part is added only when host is non-empty: filePath "a.txt" with host "srv1"
        /// gives `The file "a.txt" on srv1 is being locked`, while a null host gives `The file
        /// "a.txt" is being locked`.
        /// </summary>
        public FileLockedException(string filePath, string host = null) : base($"The file \"{filePath}\"{(string.IsNullOrEmpty(host) ? string.Empty : $" on {host}")} is being locked") {
            _filePath = filePath;
            _host = host;
        }
    }

    [Serializable]
    public class SystemUpdateDownloadException : Exception {
        private string[] _fixIDs;
        public string[] FixIDs{
            get => _fixIDs;
        }

        public SystemUpdateDownloadException(string message,string[] fixIDs = null) : base(message) {
            _fixIDs = fixIDs;
        }
    }

    [Serializable]
    public class NoInternetAccessException : Exception {
        private string[] _URIs;
        public string[] URIs{
            get => _URIs;
        }

        /// <summary>
        /// Uses the default Exception message, with URIs as the only context.
        /// </summary>
        public NoInternetAccessException(string[] URIs = null) {
            _URIs = URIs;
        }

        public NoInternetAccessException(string message, string[] URIs = null) : base(message) {
            _URIs = URIs;
        }
    }
}
