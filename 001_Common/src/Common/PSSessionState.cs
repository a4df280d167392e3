/*
 * Serializable set of states for a PowerShell remote session.
 */
using System;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public enum PSSessionState
    {
        Disconnected,
        Opened,
        Closed,
        Broken
    }
}
