/*
 * Serializable record of one fan, with nullable slot and speed so that unset values stay null
 * rather than zero.
 */
using System;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    [Serializable]
    public class FansModel
    {
        public int? slots;
        public string name;
        public string description;
        public double? speed;
        public string status;
        public string healthState;
    }
}
