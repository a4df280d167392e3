/*
 * Status values for a server update, declared in order from Pending through Done.
 */
namespace Evritra.Server.Honolulu.Common
{
    public enum UpdateStatus
    {
        Pending,
        Running,
        RestartCommandIssued,
        PowerOffDetected,
        StageRestarted,
        Finalizing,
        Done
    }
}
