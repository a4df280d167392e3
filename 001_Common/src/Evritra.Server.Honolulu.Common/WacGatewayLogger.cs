/*
 * Appends log lines to a single file and rotates that file into a timestamped sibling when it
 * grows too large. When a disk quota is set and the files together exceed it, the oldest rotated
 * file is deleted. Open must be called before anything is written, because _log writes nothing
 * while _mutex is null. Each public write method goes through log, which filters by LogLevel, and
 * then through _log. Under the mutex, _log creates the directory, rotates the file if needed,
 * formats the message and appends it. Errors raised inside _log are swallowed.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Utility;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class WacGatewayLogger : ILogger
    {
        /// <summary>
        /// A size cap in bytes on the active file that applies whether or not a quota is set.
        /// </summary>
        public static readonly long MAX_LOG_FILE_SIZE = 50000000;

        public LogLevel LogLevel { get; set; }

        public void setLogLevel(string logLevel)
        {
            this.LogLevel = EnumHelper.ParseString<LogLevel>(logLevel);
        }

        public void setLogLevel(LogLevel logLevel)
        {
            this.LogLevel = logLevel;
        }

        /// <summary>
        /// A total byte budget for the active and rotated files together; 0 or less turns off the
        /// quota checks.
        /// </summary>
        public long LogQuota {get; set; }

        private string _logFilePath = null;
        public string LogFilePath => _logFilePath;

        private Mutex _mutex = null;

        //
        // Summary:
        //     Initializes a new instance of the WacGatewayLogger.
        //
        // Parameters:
        //   logFilePath:
        //     The log file path.
        //
        //   defLogLevel:
        //     Default log level.
        public WacGatewayLogger(string logFilePath, LogLevel defLogLevel = LogLevel.Info, long logFileDiskQuota = 0)
        {
            _logFilePath = Path.GetFullPath(logFilePath);

            LogLevel = defLogLevel;

            this.LogQuota = logFileDiskQuota;
        }

        //
        // Summary:
        //     Opens this logger.
        public void Open(bool isProcSafeRequired = true)
        {
            // The named Global mutex is built from the log path, so every process that opens the
            // same file shares it; the unnamed mutex only serializes callers of this instance.
            _mutex = isProcSafeRequired ? new Mutex(false, $"Global\\{MiscUtil.TransformMutexName(this.LogFilePath)}") : new Mutex(false);
        }

        /// <summary>
        /// The process id is read once and written into every full-format line, so lines from
        /// processes sharing one file can be told apart.
        /// </summary>
        private static int _processId = System.Diagnostics.Process.GetCurrentProcess().Id;
        private void _log(Common.LogLevel level, bool briefMode, string msg, params object[] args)
        {
            try
            {
                // If Open was never called, the message is dropped without error.
                if (_mutex != null && _mutex.WaitOne())
                {
                    try
                    {
                        string logFilePath = this.LogFilePath;
                        string logDirPath = Path.GetDirectoryName(logFilePath);
                        if (!Directory.Exists(logDirPath))
                        {
                            Directory.CreateDirectory(logDirPath);
                        }

                        if (File.Exists(logFilePath))
                        {
                            long logFileSize = new FileInfo(logFilePath).Length;
                            // Example: with LogQuota 10,000,000, the file rotates once the active
                            // file passes 5,000,000 bytes (10,000,000 >> 1); with LogQuota 0, only
                            // the 50,000,000 cap applies. The check runs before the append, so the
                            // file can exceed the limit by one message.
                            if (logFileSize > MAX_LOG_FILE_SIZE || (this.LogQuota > 0 && logFileSize > (this.LogQuota >> 1)))
                            {
                                _splitLogFile();
                            }
                        }

                        // Formatting happens only when args are given, so a message with braces
                        // and no args is written as it is; a format error is caught below and the
                        // message is lost.
                        if (args != null && args.Length > 0)
                        {
                            msg = string.Format(msg, args);
                        }

                        using (StreamWriter sw = new StreamWriter(this.LogFilePath, true))
                        {
                            if (briefMode)
                            {
                                sw.WriteLine(msg);
                            }
                            else
                            {
                                // Each full-format line holds the UTC time in "u" format, then the
                                // upper-cased level padded to 5 characters, then the process id
                                // right-aligned in 6 characters.
                                sw.WriteLine($"{DateTime.UtcNow.ToString("u")} {level.ToString().ToUpper(),-5} {_processId,6}: {msg}");
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // This is only reached after WaitOne succeeded, and it releases the mutex
                        // even when the write failed.
                        _mutex.ReleaseMutex();
                    }
                }
            }
            catch(Exception)
            {
            }
        }

        private void log(Common.LogLevel level, bool briefMode, string msg, params object[] args)
        {
            // A message passes only when its level's enum value is not greater than the configured
            // LogLevel, so the order of LogLevel values decides which levels are kept.
            if (level <= this.LogLevel)
            {
                _log(level, briefMode, msg, args);
            }
        }

        //
        // Summary:
        //     Write a debug log.
        public void Debug(string msg, params object[] args) { log(LogLevel.Debug, false, msg, args); }

        //
        // Summary:
        //     Write an information log.
        public void Info(string msg, params object[] args) { log(LogLevel.Info, false, msg, args); }

        //
        // Summary:
        //     Write a warning log.
        public void Warn(string msg, params object[] args) { log(LogLevel.Warn, false, msg, args); }

        //
        // Summary:
        //     Write an error log.
        public void Error(string msg, params object[] args) { log(LogLevel.Error, false, msg, args); }

        /// <summary>
        /// Writes a single entry with one line per exception in the InnerException chain, numbered
        /// Err_Layer_1 outward; only the first line carries msg. A null args value keeps the built
        /// text from going through string.Format, because stack traces may contain braces.
        /// </summary>
        public void Error(string msg, Exception ex)
        {
            Exception ie = ex;
            if (ie == null)
            {
                log(LogLevel.Error, false, msg, null);
                return;
            }

            int layer = 1;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Err_Layer_1, msg: {msg}, oriMsg: {ie.Message}, stackTrace: {Environment.NewLine + ie.StackTrace}.");
            ie = ie.InnerException;
            while(ie != null)
            {
                sb.AppendLine($"Err_Layer_{++layer}, msg: {ie.Message}, stackTrace: {Environment.NewLine + ie.StackTrace}.");
                ie = ie.InnerException;
            }

            log(LogLevel.Error, false, sb.ToString(), null);
        }

        //
        // Summary:
        //     Write a fatal log.
        public void Fatal(string msg, params object[] args) { log(LogLevel.Fatal, false, msg, args); }

        public void write(LogLevel level, string msg, params object[] args) { log(level, false, msg, args); }

        public void debug_brief(string msg, params object[] args) { log(LogLevel.Debug, true, msg, args); }

        public void info_brief(string msg, params object[] args) { log(LogLevel.Info, true, msg, args); }

        public void warn_brief(string msg, params object[] args) { log(LogLevel.Warn, true, msg, args); }

        public void error_brief(string msg, params object[] args) { log(LogLevel.Error, true, msg, args); }

        public void fatal_brief(string msg, params object[] args) { log(LogLevel.Fatal, true, msg, args); }

        /// <summary>
        /// Renames the active file to name-yyyyMMddHHmmssZ.ext in the same directory, so the next
        /// write starts a new file. At most one old file is removed per rotation, and only when the
        /// total exceeds the quota and more than one file exists.
        /// </summary>
        private string _splitLogFile()
        {
            string splitFilePath = Path.Combine(Path.GetDirectoryName(this.LogFilePath),
                    $"{Path.GetFileNameWithoutExtension(this.LogFilePath)}-{DateTime.UtcNow.ToString("yyyyMMddHHmmssZ")}{Path.GetExtension(this.LogFilePath)}");
            Directory.Move(this.LogFilePath, splitFilePath);

            int logCount = 0;
            long logSize = GetTotalSize(out logCount);
            if (this.LogQuota > 0 && logSize > this.LogQuota && logCount > 1)
            {
                _removeOldest();
            }

            return splitFilePath;
        }

        public string[] FindLogFiles(bool sort = false)
        {
            var result = new System.Collections.Generic.List<string>();
            if (File.Exists(this.LogFilePath))
            {
                result.Add(this.LogFilePath);
            }

            // Rotated files are matched only in the log's own directory; the active file, when
            // present, is always the first entry of the result.
            string pattern = $"{Path.GetFileNameWithoutExtension(this.LogFilePath)}-*{Path.GetExtension(this.LogFilePath)}";
            var ss = Directory.EnumerateFiles(Path.GetDirectoryName(this.LogFilePath),
                    pattern, SearchOption.TopDirectoryOnly);
            if (ss != null && ss.Count() > 0)
            {
                if (sort)
                {
                    // With a fixed-width timestamp in the file names, name order puts the oldest
                    // rotated file first.
                    var array = ss.ToArray(); Array.Sort(array);
                    result.AddRange(array);
                }
                else
                {
                    result.AddRange(ss);
                }
            }

            return result.ToArray();
        }

        public long GetTotalSize(out int count)
        {
            var array = FindLogFiles();
            count = array.Length;
            // A file that disappears between listing and sizing counts as 0 bytes.
            return array.Aggregate(0L, (r, x) => r + (File.Exists(x) ? new FileInfo(x).Length : 0));
        }

        private bool _removeOldest()
        {
            // The active file is skipped, so the first sorted match is the oldest rotated file;
            // the method returns false when there is none.
            var file = FindLogFiles(true).FirstOrDefault(x => !this.LogFilePath.Equals(x, StringComparison.OrdinalIgnoreCase));
            if (file != null && File.Exists(file))
            {
                File.Delete(file);
                return true;
            }

            return false;
        }
    }
}
