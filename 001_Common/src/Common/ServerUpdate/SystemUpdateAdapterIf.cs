/*
 * Operations that server update code calls on a target system: opening a PowerShell remote
 * session, setting up a module for an update type, hooks before and after installation,
 * power-state tests, and package lookup by fix ID.
 */
using Evritra.Server.Honolulu.Common.Repository;
using System;

namespace Evritra.Server.Honolulu.Common.ServerUpdate
{
    public interface ISystemUpdateAdapter
    {
        PowerShellRemote GetPSSession(ServerUpdateState state = null);
        void InitIBModule(ServerUpdateState state, PowerShellRemote psr, UpdateType type);
        void PreInstallation(ServerUpdateState state);
        void PostInstallation(ServerUpdateState state);
        bool TestComputerPowerOn(ServerUpdateState state);
        bool TestComputerPowerOff(ServerUpdateState state);

        UpdatePackage[] GetUpdatePackagesByFixIDs(String[] ids);

    }
}
