/*
 * PowerShell base cmdlet that takes LogDirectory and LogLevel parameters. When processing begins,
 * it may put a file logger on the shared LoggerWacPlugin singleton, then logs the chosen level
 * through that singleton. Derived cmdlets inherit this setup.
 */
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using System;
using System.IO;
using System.Management.Automation;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Cmdlet
{
    public class BaseCmdlet : PSCmdlet
    {
        /// <summary>
        /// Holds Info until the LogLevel parameter supplies another value.
        /// </summary>
        private LogLevel _logLevel = LogLevel.Info;

        /// <summary>
        /// Log Directory
        /// </summary>
        [Parameter]
        public virtual string LogDirectory { get; set; }

        /// <summary>
        /// LogLevel
        /// </summary>
        [Parameter]
        public virtual LogLevel LogLevel
        {
            get
            {
                return _logLevel;
            }
            set
            {
                _logLevel = value;
            }
        }

        protected override void BeginProcessing()
        {
            // With no directory, the singleton keeps whatever logger it already holds, and the
            // level message below still goes to that logger.
            if (!String.IsNullOrEmpty(LogDirectory))
            { 
                var logger = new WacGatewayLogger(Path.Combine(LogDirectory,"InBand.log"), LogLevel);
                logger.Open(true);
                Console.WriteLine(LogLevel);
                LoggerWacPlugin.GetSingleton().setLogger(logger);
            }
            LoggerWacPlugin.GetSingleton().Logger.Info("LogLevel: " + LogLevel.ToString());
        }
    }
}
