/*
 * Serializable holder of a one-week default tolerance, counted in minutes.
 */
using System;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    [Serializable]
    public class ConfigModel
    {
        /// <summary>
        /// 60 × 24 × 7 = 10080 minutes.
        /// </summary>
        public const int DefaultTolerantMinutes = 60 * 24 * 7;
    }
}
