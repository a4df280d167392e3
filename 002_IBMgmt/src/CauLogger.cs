/*
 * Appends formatted lines to a per-machine file under the application log folder and, once
 * enabled, mirrors each line to the Windows Event Log through WinEvtLog. Every write method goes
 * through _log, which filters by level, formats only when arguments are supplied, then writes to
 * both sinks under one lock. SetLevel sets both the threshold and the machine name used in the
 * file name and line prefix, so it should run before logging starts. Until then lines go to a file
 * whose machine part is empty.
 */
using System;
using System.IO;
using System.Text;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;

namespace Evritra.Server.Honolulu.IBMgmt.CauPlugin
{
    public class CauLogger : ILogger
    {
        private LogLevel m_level = LogLevel.Info;
        private string m_machine = string.Empty;
        private object m_lock = new object();
        private WinEvtLog m_evtLog;
        
        public string LogFolder = AppConfig.GetAppLogPath(null);

        /// <summary>
        /// Log level
        /// </summary>
        public LogLevel LogLevel
        {
            get
            {
                return m_level;
            }
        }
        /// <summary>
        /// Enable logging to Windows Event Log
        /// </summary>
        /// <param name="ps"></param>
        public void EnableEvtLog(PowerShell ps)
        {
            // WinEvtLog's constructor can log warnings through this logger while m_evtLog is still
            // unset, so those warnings reach only the file. The Info call after the assignment
            // reaches both sinks.
            m_evtLog = new WinEvtLog(ps, this);
            Info("WinEvtLog is enabled.");
        }

        public void SetLevel(LogLevel logLevel, string machine)
        {
            SetLevel(logLevel);
            m_machine = machine;
        }

        private void SetLevel(LogLevel level)
        {
            m_level = level;
        }

        public void Debug(string msg, params object[] args)
        {
            _log(msg, LogLevel.Debug, args);
        }

        public void Info(string msg, params object[] args)
        {
            _log(msg, LogLevel.Info, args);
        }

        public void Warn(string msg, params object[] args)
        {
            _log(msg, LogLevel.Warn, args);
        }

        public void Error(string msg, params object[] args)
        {
            _log(msg, LogLevel.Error, args);
        }

        private void _log(string msg, LogLevel level = LogLevel.Info, params object[] args)
        {
            // A message is dropped when its level value is greater than the configured one, so the
            // order of the LogLevel enum decides which levels pass.
            if (m_level < level)
                return;

            // Skipping string.Format when there are no arguments keeps literal braces in pre-built
            // text, such as exception messages, from being read as format items.
            if (args.Length < 1)
            {
                // just do nothing to 'msg' if 'params arg' is empty
            }
            else {
                // update 'msg' if 'params arg' is NOT empty
                msg = string.Format(msg, args);
            }

            // The lock stops concurrent callers from interleaving file appends and event-log
            // writes.
            lock (m_lock)
            {
                _recordLogToFile(msg, m_machine, level);
                if (m_evtLog != null) {
                    m_evtLog.WriteEvtLog(msg, level);
                }
            }
        }

        private void _recordLogToFile(string msg, string machine, LogLevel level)
        {
            try
            {
                // Any file error, including a failure to create the folder, is swallowed, so
                // logging to disk never throws to the caller.
                if (!System.IO.Directory.Exists(LogFolder))
                    System.IO.Directory.CreateDirectory(LogFolder);

                var fileName = Path.Combine(LogFolder, "lenovocau_" + machine + ".log");
                using (var sw = new StreamWriter(fileName, true))
                {
                    // Each line holds the UTC time in sortable "u" form, the machine, the level
                    // padded to five characters, then the message.
                    var s = string.Format("{0} - {1} - {2,-5} - {3}", DateTime.UtcNow.ToString("u"), machine, level.ToString(), msg);
                    sw.WriteLine(s);
                }
            }
            catch (Exception) { }

        }

        public void Fatal(string msg, params object[] args)
        {
            // Fatal has no level of its own and is recorded as Error.
            _log(msg, LogLevel.Error, args);
        }

        public void Error(string msg, Exception ex)
        {
            if (ex == null)
            {
                _log(msg, LogLevel.Error);
            }
            else
            {
                // Each exception in the InnerException chain becomes one numbered line. Layer 1
                // carries both the caller's message and the exception's message, while deeper
                // layers carry only their own message and stack trace.
                int ExceptionTreeDepth = 1;
                var sb = new StringBuilder();
                sb.AppendLine(string.Format("Err_Layer_{0}, msg: {1}, oriMsg: {2}, stackTrace: {3}.", 
                    ExceptionTreeDepth, msg, ex.Message, Environment.NewLine + ex.StackTrace));
                Exception innerException = ex.InnerException;
                while (innerException != null)
                {
                    sb.AppendLine(string.Format("Err_Layer_{0}, msg: {1}, stackTrace: {2}.",
                        ++ExceptionTreeDepth, innerException.Message, Environment.NewLine + innerException.StackTrace));

                    innerException = innerException.InnerException;
                }
                 
                _log(sb.ToString(), LogLevel.Error);
            }
        }
    }
}
