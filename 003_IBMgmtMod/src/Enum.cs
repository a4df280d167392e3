/*
 * Enumerations shared across the module: task results and states, controller data collection
 * kinds, firmware update phases, data cache section names and BMC access kinds.
 */
namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    public enum TaskResult
    {
        OK,     // Completed & Success
        Error,  // Failed or Exception
        Warning, // Warning should not be used
        NeedRetry
    }

    public enum TaskState
    {
        Pending,
        Exception,
        Failed,
        Completed
    }

    /// <summary>
    /// XCC/BMC data collection type
    /// </summary>
    public enum DataCollectionType
    {
        RemoteControl,
        AlertLog,
        Inventory,
        EventLog,
        AuditLog,
        Metrics,
        ServiceData
    }
    /// <summary>
    /// Server Firmware Update phase
    /// </summary>
    public enum OverallFirmwareUpdatePhase
    {
        ComparePending,
        CompareRunning,
        CompareComplete,

        FlashPending,
        FlashRunning,
        FlashComplete
    }

    /// <summary>
    /// Several member names match DataCollectionType, but their numbers do not, because Inventory
    /// is absent here: Metrics is 5 there and 4 here, so casting between the two picks the wrong
    /// member.
    /// </summary>
    public enum DataCacheSectionName
    {
        RemoteControl,
        AlertLog,
        EventLog,
        AuditLog,
        Metrics,
        ServiceData,
        Basic,
        Firmware,
        Processor,
        Memory,
        PciDevice,
        Raid,
        Psu,
        Fan,
        ActivationKey
    }

    public enum BmcAccess
    {
        LanUsb,
        Cim,
        NetworkDevice
    }
}
