/*
 * Turns the server's CIM_PhysicalMemory instances into MemoryModel records, skipping those whose
 * MemoryType is "11". For each module it copies identity fields, divides Capacity by 1024^3, and
 * pulls a speed figure out of Description. It sets speed either from MaxMemorySpeed or from a bus
 * width chosen by MemoryType together with the Speed property. A failure in one module's speed
 * handling is logged and the module is still added; a failure elsewhere ends the loop and returns
 * the modules gathered so far.
 */
using System;
using System.Collections.Generic;
using Wbem;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.IBMgmt.Mod.Models;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.CIM
{
    public static class Memory
    {
        /// <summary>
        /// return the memory information.
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        public static List<MemoryModel> GetMemory(WbemClient client)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("--start getting memories information.");

            var items = new List<MemoryModel>();

            try
            {
                var instances = client.EnumerateInstances("CIM_PhysicalMemory");
                // An empty result is only logged, and the method goes on to return an empty list.
                if (instances == null || instances.Count == 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(
                        "GetMemory gets no instance from class: CIM_PhysicalMemory");
                }

                var chips = client.EnumerateInstances("CIM_Chip");
                if (chips == null || chips.Count == 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(
                        "GetMemory gets no instance from class: CIM_Chip");
                }

                // Get Instances
                foreach (var instance in instances)
                {
                    var model = new MemoryModel();
                    var MemoryType = CimUtil.getProperty(instance, "MemoryType");
                    // Modules whose MemoryType is "11" are left out of the result entirely.
                    if (MemoryType.Equals("11"))
                    {
                        continue;
                    }

                    model.bankLabel = CimUtil.getProperty(instance, "BankLabel", "");
                    model.slot = CimUtil.getSlotFromPackageType(model.bankLabel, "Bank");

                    // 1024^3 = 1073741824 still fits in an int. Integer division drops the
                    // remainder, so 17179869184 becomes 16 and any Capacity below 1073741824
                    // becomes 0.
                    long factor = 1024 * 1024 * 1024;
                    model.capacity = Convert.ToInt64(CimUtil.getProperty(instance, "Capacity", "0")) / factor;
                    model.partNumber = CimUtil.getProperty(instance, "PartNumber", "");
                    model.serialNumber = CimUtil.getProperty(instance, "SerialNumber", "");
                    model.manufacturer = CimUtil.getProperty(instance, "Manufacturer", "");
                    model.model = CimUtil.getProperty(instance, "Model", "");
                    model.MemoryType = CimUtil.getProperty(instance, "MemoryType");
                    model.type = model.model;
                    var isSpeedInMHz = CimUtil.getProperty(instance, "IsSpeedInMhz");
                    var dataWidth = CimUtil.getProperty(instance, "DataWidth");
                    var description = CimUtil.getProperty(instance, "Description");

                    try
                    {
                        if (string.IsNullOrEmpty(description))
                        {
                            model.displayName = description;
                        }
                        else
                        {
                            model.displayName = description;
                            // Reads the number between the first comma and the first "MB": "DIMM,
                            // 2400 MB/s" gives indexes 4 and 11 and the trimmed text "2400". An
                            // unparsable number is silently ignored. If "MB" comes before the
                            // comma, Substring throws into the catch below and leaves both speed
                            // fields unset.
                            var idx1 = description.IndexOf(",");
                            var idx2 = description.IndexOf("MB");

                            if (idx1 >= 0 && idx2 > 0)
                            {
                                var str = description.Substring(idx1 + 1, idx2 - idx1 - 1).Trim();
                                try
                                {
                                    model.speedMBs = Convert.ToUInt64(str);
                                }
                                catch
                                {
                                }
                            }
                        }

                        // When IsSpeedInMhz is "true" in any letter case, MaxMemorySpeed is used
                        // directly.
                        if (isSpeedInMHz.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                        {
                            model.speed = Convert.ToUInt64(CimUtil.getProperty(instance, "MaxMemorySpeed", "0"));
                        }
                        else
                        {
                            // not SpeedInMHz, calculate speed from BusWidth
                            double busWidth = 1;

                            // Bus width starts at 1 and is raised to 2, 4 or 8 for the listed
                            // MemoryType codes; other codes keep 1.
                            switch (MemoryType)
                            {
                                case "20":
                                    busWidth = 2;
                                    break;
                                case "21":
                                    busWidth = 4;
                                    break;
                                case "24":
                                case "226":
                                    busWidth = 8;
                                    break;
                            }

                            var busSpeed = Convert.ToUInt64(
                                CimUtil.getProperty(instance, "Speed", "0"));

                            // busWidth * 1000 is divided by Speed and rounded to the nearest
                            // integer: MemoryType "24" with Speed "3" gives 8000 / 3 = 2666.67,
                            // stored as 2667. A zero Speed gives 0 instead of dividing.
                            model.speed = busSpeed > 0 ? Convert.ToUInt64(busWidth * 1000 / busSpeed) : 0;
                        }
                    }
                    catch (Exception e)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Info(
                            "Exception at GetMemory: " + e.Message + e.StackTrace);
                    }

                    // The model is added even when the speed block above failed, so partly filled
                    // records can appear in the list.
                    items.Add(model);
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Get memories failed. " + e.Message);
            }

            LoggerWacPlugin.GetSingleton().Logger.Info("end getting memories information.");
            return items;
        }
    }
}
