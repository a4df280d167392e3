/*
 * Static logging front end: each call fetches the LoggerWacPlugin singleton at call time and
 * forwards the message and arguments to the logger method of the matching level. It adds no
 * formatting or filtering of its own.
 */
using Evritra.Server.Honolulu.Common.Logging;
using System;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public static class PSLog
    {
        public static void debug(String msg, params object[] args)
        {
            LoggerWacPlugin.GetSingleton().Logger.Debug(msg, args);
        }

        public static void info(String msg, params object[] args)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info(msg, args);
        }

        public static void warn(String msg, params object[] args)
        {
            LoggerWacPlugin.GetSingleton().Logger.Warn(msg, args);
        }

        public static void error(String msg, params object[] args)
        {
            LoggerWacPlugin.GetSingleton().Logger.Error(msg, args);
        }

        public static void fatal(String msg, params object[] args)
        {
            LoggerWacPlugin.GetSingleton().Logger.Fatal(msg, args);
        }
    }
}
