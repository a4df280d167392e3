/*
 * Reads power and temperature samples for a server from CIM_BaseMetricValue instances over a WBEM
 * client and returns them in a BasicMetricsModel. GetMetrics enumerates the instances through
 * GetAllMetrics. CollectUsefulMetrics then routes each instance by its MetricDefinitionId into one
 * of four lists, converting it with MapCimMetricToModel. Next the lists are sorted by timestamp
 * and the air temperature list is filtered; sorting runs first so the filtered list keeps
 * ascending order. Failures along the way are caught and logged at Info level rather than thrown
 * to the caller.
 */
using Evritra.Server.Honolulu.Common.Logging;
using System;
using System.Collections.Generic;
using Evritra.Server.Honolulu.IBMgmt.Mod.Models;
using Wbem;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.CIM
{
    #region Class: ServerMetric
    /// <summary>
    /// This class encapsulates the retrieval of basic metrics info from
    /// CIM_BaseMetricValue via the CIM provider
    /// </summary>
    public class ServerMetrics
    {
        #region CONSTANT

        private const string CimBaseMetricValueClassName = "CIM_BaseMetricValue";

        /// <summary>
        /// The value of this property decides which list a sample belongs to.
        /// </summary>
        private const string CimPropertyMetricDefinitionId = "MetricDefinitionId";
        private const string CimPropertyMetricValue = "MetricValue";
        private const string CimPropertyTimeStamp = "TimeStamp";

        /// <summary>
        /// These ids are matched exactly by the string switch in CollectUsefulMetrics, so a sample
        /// with any other id is dropped.
        /// </summary>
        private const string AverageSystemInputPowerId = "DMTF:AvgSystemInputPower";
        private const string AverageCpuPowerId = "IBM:AvgCPUSubsystemPower";
        private const string AverageMemoryPowerId = "IBM:AvgMemorySubsystemPower";
        private const string InletAirTemperatureId = "IBM:InletAirTemp";

        #endregion

        /// <summary>
        /// A model is returned even when the provider call fails, holding whatever samples were
        /// collected before the failure.
        /// </summary>
        public static BasicMetricsModel GetMetrics(WbemClient client)
        {
            BasicMetricsModel result = new BasicMetricsModel();
            try
            {
                CimInstanceList allMetrics = GetAllMetrics(client);
                // This only logs: processing continues, and CollectUsefulMetrics skips a null
                // list, so the result simply gets no samples.
                if (allMetrics == null || allMetrics.Count == 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(
                        string.Format("Get metrics failed. Get {0} instances return empty.", CimBaseMetricValueClassName));
                }

                CollectUsefulMetrics(allMetrics, result);

                // Sorting must come before RemoveInvalidMetrics, which copies the remaining
                // samples into a new list in their current order.
                SortMetricsByTimeAsc(result);

                RemoveInvalidMetrics(result);
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Get metrics failed. " + ex.Message);
            }
            LoggerWacPlugin.GetSingleton().Logger.Info("Get metrics finished.");
            return result;
        }

        private static CimInstanceList GetAllMetrics(WbemClient client)
        {
            try
            {
                // The PropertyList limits each returned instance to the three properties read
                // later, so the provider does not send the rest.
                return client.EnumerateInstances(new EnumerateInstancesOpSettings(CimBaseMetricValueClassName)
                {
                    PropertyList = new string[]{
                        CimPropertyMetricValue,
                        CimPropertyTimeStamp,
                        CimPropertyMetricDefinitionId
                    }
                });
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Get all metrics failed. " + ex.Message);
            }

            // Null tells the caller the call failed, which is different from an empty list when
            // the provider has no instances.
            return null;
        }

        private static void CollectUsefulMetrics(CimInstanceList allMetrics, BasicMetricsModel result)
        {
            if (allMetrics != null && result != null)
            {
                foreach (CimInstance metric in allMetrics)
                {
                    // Each instance goes into at most one list, and ids other than the four
                    // constants fall to the default branch and are ignored.
                    switch (CimUtil.getProperty(metric, CimPropertyMetricDefinitionId))
                    {
                        case AverageSystemInputPowerId:
                            AddMetricTo(metric, result.overallPowerConsumption);
                            break;
                        case AverageCpuPowerId:
                            AddMetricTo(metric, result.cpuPowerConsumption);
                            break;
                        case AverageMemoryPowerId:
                            AddMetricTo(metric, result.memoryPowerConsumption);
                            break;
                        case InletAirTemperatureId:
                            AddMetricTo(metric, result.overallAirTemperature);
                            break;
                        default:
                            break;
                    }
                }
                // These checks only report, per list, whether it got any samples; all four
                // outcomes go to the Info level, warnings included, and nothing here changes the
                // result.
                if (result.overallPowerConsumption != null && result.overallPowerConsumption.Count > 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Info: Get overall power consumption successed.");
                }
                else 
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Warning: Get overall power consumption failed.");
                }
                if (result.cpuPowerConsumption != null && result.cpuPowerConsumption.Count > 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Info: Get cpu power consumption successed.");
                } else
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Warning: Get cpu power consumption failed.");
                }
                if (result.memoryPowerConsumption != null && result.memoryPowerConsumption.Count > 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Info: Get mempry power consumption successed.");
                } else
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Warning: Get mempry power consumption failed.");
                }
                if (result.overallAirTemperature != null && result.overallAirTemperature.Count > 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Info: Get overall air temperature successed.");
                }
                else
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Warning: Get overall air temperature failed.");
                }
            }
        }

        private static void AddMetricTo(CimInstance metric, List<MetricModel> list)
        {
            // A sample that fails to map yields null and is skipped, so one bad instance does not
            // stop the others from being added.
            if (metric != null && list != null)
            {
                MetricModel item = MapCimMetricToModel(metric);
                if (item != null)
                {
                    list.Add(item);
                }
            }
        }

        private static MetricModel MapCimMetricToModel(CimInstance metric)
        {
            try
            {
                // ParseDmtfTime returns a nullable DateTime, so a sample may carry no timestamp.
                DateTime? timeStamp = CimUtil.ParseDmtfTime(CimUtil.getProperty(metric, CimPropertyTimeStamp));
                double value = Convert.ToDouble(CimUtil.getProperty(metric, CimPropertyMetricValue, "0"));

                return new MetricModel(timeStamp, value);
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Map cim metric to model failed. " + ex.StackTrace);
            }
            return null;
        }

        private static void SortMetricsByTimeAsc(BasicMetricsModel result)
        {
            try
            {
                // Nullable.Compare puts a null timestamp before any value, so samples at 10:05,
                // null and 10:00 end up as null, 10:00, 10:05. List.Sort is not stable, so samples
                // with equal timestamps may swap places.
                Comparison<MetricModel> comparer = (MetricModel a, MetricModel b) =>
                {
                    return Nullable.Compare(a.timeStamp, b.timeStamp);
                };

                // One try covers all four sorts, so an exception in one list leaves the lists
                // after it unsorted.
                result.overallPowerConsumption.Sort(comparer);
                result.cpuPowerConsumption.Sort(comparer);
                result.memoryPowerConsumption.Sort(comparer);
                result.overallAirTemperature.Sort(comparer);

            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("SortMetricsByTimeAsc failed. " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Removes the air temperature metrics that fail the IsValid test.
        /// </summary>
        private static void RemoveInvalidMetrics(BasicMetricsModel result)
        {
            try
            {
                List<MetricModel> validMetrics = new List<MetricModel>();
                // The power lists are left untouched. The kept samples are gathered in a new list
                // and assigned only at the end, so an exception midway leaves the original list
                // intact.
                foreach (var metric in result.overallAirTemperature)
                {
                    if (metric.IsValid())
                    {
                        validMetrics.Add(metric);
                    }
                }
                result.overallAirTemperature = validMetrics;
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("RemoveInvalidMetrics failed. " + ex.StackTrace);
            }
        }
    }
    #endregion //Class: ServerMetric
}
