/*
 * Writes log lines to a Windows event log by running PowerShell commands through a supplied
 * session. The constructor connects and prepares the log: if the named log exists, it registers
 * the event source when missing and marks the writer ready. Otherwise WriteEvtLog does nothing for
 * the life of the object. Failures inside init and WriteEvtLog are caught, either warned through
 * the given logger or swallowed, so they are not thrown to the caller.
 */
using System;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Utility;

namespace Evritra.Server.Honolulu.IBMgmt.CauPlugin
{
    public class WinEvtLog
    {
        private const string EVT_LOGNAME = "Microsoft-ServerManagementExperience";
        private const string EVT_SOURCE = "Evritra.LXCI.CauPlugin";
        private const int EVT_ID = 10001;

        private PowerShell _ps = null;
        private bool m_bEvtLogPrepared = false;
        ILogger _logger;

        public WinEvtLog(PowerShell ps, ILogger logger)
        {
            _ps = ps;
            _logger = logger;
            m_bEvtLogPrepared = false;
            init();
        }

        private void init()
        {
            // Without a session the writer stays unprepared, so every later write is skipped.
            if (_ps == null)
                return;

            try
            {
                _ps.connect();
                if (_ps.IsConnected)
                {
                    // Doubled braces become literal braces for the PowerShell filter block.
                    // Non-empty output after trimming line ends means the named log exists.
                    _ps.exec(string.Format("Get-EventLog -List | where {{$_.Log -eq '{0}'}} | out-default", EVT_LOGNAME), false);
                    if (!string.IsNullOrEmpty(MiscUtil.trimEOL(_ps.Output)))
                    {
                        // The source is registered only when SourceExists reports it absent, so
                        // repeated runs do not try to create it twice.
                        _ps.exec(
                            string.Format("if(!([System.Diagnostics.EventLog]::SourceExists('{0}'))) {{ New-EventLog -LogName '{1}' -Source '{0}' }}",
                             EVT_SOURCE, EVT_LOGNAME
                             ), false);
                        m_bEvtLogPrepared = true;
                    }
                    else
                    {
                        _logger.Warn(string.Format("LogName {0} does not exists, failed to initialize WinEvtLog.", EVT_LOGNAME));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(string.Format("WinEvtLog.init failed: {0}. {1}", ex.Message, ex.StackTrace));
            }
        }

        public void WriteEvtLog(string msg, LogLevel level)
        {
            if (!m_bEvtLogPrepared)
                return;

            try
            {
                // The connection is checked on every write, so a dropped session simply skips the
                // entry.
                if (this._ps != null && this._ps.IsConnected)
                {
                    string msgType = "Information";
                    // Debug and Info both map to Information, and any level not listed also falls
                    // back to Information.
                    switch (level)
                    {
                        case LogLevel.Info:
                        case LogLevel.Debug:
                            msgType = "Information";
                            break;
                        case LogLevel.Warn:
                            msgType = "Warning";
                            break;
                        case LogLevel.Error:
                            msgType = "Error";
                            break;
                        default:
                            msgType = "Information";
                            break;
                    }

                    // The message sits inside single quotes, so the apostrophe and the four
                    // typographic single-quote characters, which PowerShell also treats as quotes,
                    // are doubled. For example, can't becomes can''t.
                    string s1 = string.Format(
                        "Write-EventLog -LogName '{0}' -Source '{1}' -EventId {2} -Category 0 -EntryType {3} -Message '{4}' ",
                        EVT_LOGNAME, EVT_SOURCE, EVT_ID, msgType,
                        msg.Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
                           .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B"));
                    this._ps.exec(s1, false);
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
