/*
 * Serializable pair of nullable total output and input power readings.
 */
using System;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    [Serializable]
    public class TotalPowerModel
    {
        public double? totalOutputPower;
        public double? totalInputPower;
    }
}
