/*
 * Reads fans from the server's CIM_Fan instances and turns each one whose EnabledState is "2" into
 * a FansModel. GetFan fetches the class definition once. CimUtil uses that definition to turn raw
 * HealthState and OperationalStatus codes into text. GetFanSlots pulls a slot number out of
 * DeviceID. Errors are logged and the fans gathered so far are returned, so the result is never
 * null.
 */
using System;
using System.Collections.Generic;
using Wbem;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.IBMgmt.Mod.Models;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.CIM
{
    public class Fan
    {
        private static readonly string CLASS_FAN = "CIM_Fan";

        /// <summary>
        /// return the fan information.
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        public static List<FansModel> GetFan(WbemClient client)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("--start getting fans information.");

            var items = new List<FansModel>();
            try
            {
                var instances = client.EnumerateInstances(CLASS_FAN);
                // With no instances the method returns an empty list at once, and the class lookup
                // is skipped.
                if (instances == null || instances.Count <= 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(
                        $"Get fans gets no instance from class: {CLASS_FAN}");
                    LoggerWacPlugin.GetSingleton().Logger.Info("end getting fans information.");
                    return items;
                }

                // Class metadata, qualifiers included, is requested for just the two properties
                // whose codes are translated below.
                var getClassOp = new GetClassOpSettings(CLASS_FAN)
                {
                    IncludeClassOrigin = true,
                    IncludeQualifiers = true,
                    LocalOnly = false,
                    PropertyList = new string[]{"HealthState","OperationalStatus"}
                };

                var cls = client.GetClass(getClassOp);

                // Get Instances
                foreach (var instance in instances)
                {
                    AssociatorsWithInstanceNameOpSettings settings =
                        new AssociatorsWithInstanceNameOpSettings(instance.InstanceName);
                    settings.ResultClass = new CimName("CIM_NumericSensor");

                    var model = new FansModel();
                    // Only instances with EnabledState "2" are reported; all others are dropped
                    // without logging.
                    if (CimUtil.getProperty(instance, "EnabledState") == "2")
                    {
                        model.name = CimUtil.getProperty(instance, "ElementName");
                        var healthState = CimUtil.getProperty(instance, "HealthState");
                        model.healthState = CimUtil.getValueFromMapValue("HealthState", healthState, cls);
                        var opStatus = CimUtil.getValueArray(instance, "OperationalStatus");
                        // The healthState variable is reused for the status code: only the first
                        // OperationalStatus entry counts, and an empty or missing array is mapped
                        // as code "0".
                        if (opStatus != null && opStatus.Count > 0)
                        {
                            healthState = opStatus[0];
                        }
                        else
                        {
                            healthState = "0";
                        }

                        model.status = CimUtil.getValueFromMapValue("OperationalStatus", healthState, cls);
                        model.description = CimUtil.getProperty(instance, "Description");
                        var speed = CimUtil.getProperty(instance, "DesiredSpeed");
                        if (!string.IsNullOrEmpty(speed) && !string.IsNullOrWhiteSpace(speed))
                        {
                            model.speed = Convert.ToDouble(speed);
                        }

                        var deviceid = CimUtil.getProperty(instance, "DeviceID");
                        model.slots = GetFanSlots(deviceid);

                        items.Add(model);
                    }
                }
            }catch(Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info($"Exception at GetFan: {e.Message}{e.StackTrace}");
            }

            LoggerWacPlugin.GetSingleton().Logger.Info("end getting fans information.");
            return items;
        }

        /// <summary>
        /// Returns the second part of a colon-separated DeviceID as an integer when the id has
        /// exactly four parts and the last is "Fan": "a:3:b:Fan" gives 3. Any other shape, an empty
        /// or non-numeric second part, or a null id gives null. The inner catch covers a bad number
        /// and the outer one a null deviceid.
        /// </summary>
        private static int? GetFanSlots(string deviceid)
        {
            int? retVal = null;
            try
            {
                string[] tokens = deviceid.Split(':');
                if (tokens.Length == 4 && tokens[3].CompareTo("Fan") == 0)
                {
                    string slotstr = tokens[1];
                    if (!string.IsNullOrEmpty(slotstr))
                    {
                        try
                        {
                            retVal = Convert.ToInt32(slotstr);
                        }
                        catch (Exception e)
                        {
                            LoggerWacPlugin.GetSingleton().Logger.Info($"Exception at Get Fan Slots convert to int: {e.Message}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info($"Exception at Get Fan Slots: {e.Message}");
            }

            return retVal;
        }
    }
}
