/*
 * Keeps one process-wide logger that writes to a log file under the app log path, created lazily
 * and under a lock by GetSingleton. The constructor builds a WacGatewayLogger at Info level with a
 * quota of 1000000000, applies any level and quota saved in the app config entry "Logger", then
 * opens it. Setting the level or quota through this class also writes both values back to that
 * entry. After setLogger installs a logger of another type, the level and quota members throw,
 * because they need a WacGatewayLogger.
 */
using Evritra.Server.Honolulu.Common.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;

namespace Evritra.Server.Honolulu.Common.Logging
{
    // wrap the logger
    // by default, use WacGatewayLogger
    [Serializable]
    public class LoggerWacPlugin
    {
        private static readonly String _logfile = Path.Combine(AppConfig.GetAppLogPath(), "evritra.server.honolulu.log.txt");

        private static LoggerWacPlugin _singleton = null;


        private const String _confKeyName = "Logger";

        public void setLogLevel(LogLevel logLevel)
        {

            GetLoggerAsWacPluginLogger().setLogLevel(logLevel);
            // Runs after the level is applied, so the stored level matches the logger's own.
            _saveConfig4Logger();
            
        }

        public void setLogger(ILogger logger)
        {
            _logger = logger;
        }
     
        public long LogQuota
        {
            set
            {
                GetLoggerAsWacPluginLogger().LogQuota = value;
                _saveConfig4Logger();
            }
        }
    

        private void _saveConfig4Logger()
        {
            // Replaces the whole entry with both current values, so the quota is saved even when
            // only the level changed.
            AppConfig.GetSingleton().set(_confKeyName, new JObject()
            {
                {"level", GetLoggerAsWacPluginLogger().LogLevel.ToString()},
                {"quota", GetLoggerAsWacPluginLogger().LogQuota},
            }); 
        }

        private void _readConfig4Logger()
        {
            var value = AppConfig.GetSingleton().get(_confKeyName) as JObject;
            if (value != null)
            {
                // A missing key keeps the constructor default, and an invalid value is logged as
                // an error and also keeps it.
                String level = value.Property("level") != null ? value["level"].ToString() : null;
                if (level != null)
                {
                    try
                    {
                        GetLoggerAsWacPluginLogger().setLogLevel(level);
                    }catch(Exception)
                    {
                        _logger.Error("Invalid {1} configuration value: {0}", level, _confKeyName);
                    }
                }

                String quota = value.Property("quota") != null ? value["quota"].ToString() : null;
                if (quota != null)
                {
                    try
                    {
                        GetLoggerAsWacPluginLogger().LogQuota = Convert.ToInt64(quota);
                    }
                    catch (Exception)
                    {
                        _logger.Error("Invalid {1} configuration value: {0}", quota, _confKeyName);
                    }
                }

            }
        }

        private ILogger _logger;
        public ILogger Logger {
            get { return _logger; }
        }

        public LoggerWacPlugin()
        {
            WacGatewayLogger logger = new WacGatewayLogger(_logfile, LogLevel.Info, 1000000000);
            _logger = logger;
            // Runs before Open, so a saved level is already in effect when the file opens.
            _readConfig4Logger();
            logger.Open(false);
        }


        public WacGatewayLogger GetLoggerAsWacPluginLogger()
        {
            Debug.Assert(typeof(WacGatewayLogger) == _logger.GetType());
            // Needs an exact type match, so a subclass of WacGatewayLogger also throws.
            if (typeof(WacGatewayLogger) == _logger.GetType())
            {
                return _logger as WacGatewayLogger;
            }
            throw new Exception("Cannot retrieve the logger as WacGatewayLogger, current logger is a " + _logger.GetType().Name);
        }


        private static object _sgtnLocker = new Object();

        public static LoggerWacPlugin GetSingleton()
        {
            lock (_sgtnLocker)
            {
                // The lock makes concurrent first calls build only one instance.
                if (_singleton == null)
                {
                    _singleton = new LoggerWacPlugin();
                }
                return _singleton;
            }
        }
    }
}
