/*
 * Parameterless callback type, named for automatic reconnection of a PowerShell remote session.
 */
namespace Evritra.Server.Honolulu.Common
{
    public delegate void PSRemoteAutoReconnectCallback();
}
