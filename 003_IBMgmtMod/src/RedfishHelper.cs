/*
 * Base for BMC tasks. _prepareBMC stores the rollback actions from BmcEnv and returns the internal
 * IP, and _rollbackBmc hands those stored actions back.
 */
using System;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    public class RedfishHelper
    {
        protected BmcAccess[] _rollbackBmcActions;

        protected string _prepareBMC()
        {
            var internalIP = string.Empty;
            var errorMessage = string.Empty;
            _rollbackBmcActions = BmcEnv.PrepareBMC(out internalIP, out errorMessage);
            // Success needs both an empty error message and a non-empty IP. Otherwise it throws,
            // even though the rollback actions are already stored.
            if (string.IsNullOrEmpty(errorMessage) && !string.IsNullOrEmpty(internalIP))
            {
                return internalIP;
            }
            throw new Exception(errorMessage);
        }

        protected void _rollbackBmc()
        {
            BmcEnv.RollbackBMC(_rollbackBmcActions);
        }
    }
}
