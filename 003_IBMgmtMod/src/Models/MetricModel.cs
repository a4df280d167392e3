/*
 * Holds time-stamped metric samples. BasicMetricsModel groups four series: overall, CPU and memory
 * power, and air temperature. Each MetricModel pairs an optional timestamp with a value that
 * IsValid screens.
 */
using System;
using System.Collections.Generic;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    [Serializable]
    public class BasicMetricsModel
    {
        public List<MetricModel> overallPowerConsumption;
        public List<MetricModel> cpuPowerConsumption;
        public List<MetricModel> memoryPowerConsumption;
        public List<MetricModel> overallAirTemperature;
        /// <summary>
        /// Each series starts as an empty list, so callers can append to it without a null check.
        /// </summary>
        public BasicMetricsModel()
        {
            this.overallPowerConsumption = new List<MetricModel>();
            this.cpuPowerConsumption = new List<MetricModel>();
            this.memoryPowerConsumption = new List<MetricModel>();
            this.overallAirTemperature = new List<MetricModel>();
        }
    }


    public class MetricModel
    {
        public double metricValue;
        public DateTime? timeStamp;
        public MetricModel(DateTime? time, double value)
        {
            this.timeStamp = time;
            this.metricValue = value;
        }
        /// <summary>
        /// A value is valid only below 65535 (UInt16.MaxValue). For example, 65535 returns false,
        /// while negative values pass.
        /// </summary>
        public bool IsValid()
        {
            return this.metricValue < UInt16.MaxValue;
        }

    }
}
