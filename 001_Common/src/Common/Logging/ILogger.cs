/*
 * Declares a logging contract: the current LogLevel plus one method per severity taking a format
 * string and arguments, and an exception overload of Error.
 */
using System;

namespace Evritra.Server.Honolulu.Common.Logging
{
    public interface ILogger
    {
        LogLevel LogLevel { get; }

        void Debug(string msg, params object[] args);

        void Info(string msg, params object[] args);

        void Warn(string msg, params object[] args);

        void Error(string msg, params object[] args);

        void Error(string msg, Exception ex);

        void Fatal(string msg, params object[] args);
    }
}
