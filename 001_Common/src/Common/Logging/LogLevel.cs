/*
 * Logging severity levels, declared from the most severe to the most verbose.
 */
namespace Evritra.Server.Honolulu.Common
{
    public enum LogLevel
    {
        Fatal,
        Error, 
        Warn, 
        Info,
        Debug
    }
}
