/*
 * Builds one ProcessorModel for each CIM_Processor instance that a WBEM client returns. Clock
 * speeds, cores, family and slot are read from the processor itself, and the socket comes from its
 * paired identifying-info arrays. The manufacturer is first looked up among all CIM_Chip instances
 * by matching ElementName. Only if no chip matches does the code query the CIM_Realizes
 * associator. Chips and the class definition are fetched once before the loop and shared by every
 * processor, and any exception is logged before the processors collected so far are returned.
 */
using System;
using System.Collections.Generic;

using Wbem;
using Wbem.BaseDataTypes;

using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.IBMgmt.Mod.Models;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.CIM
{
    /// <summary>
    /// Get Processor information
    /// </summary>
    public class Processor
    {
        private const string CLASS_PROCESSOR = "CIM_Processor";
        /// <summary>
        /// These are used to look up the manufacturer when a chip's ElementName equals the
        /// processor's.
        /// </summary>
        private const string CLASS_CHIP = "CIM_Chip";

        /// <summary>
        /// Get Processor info
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        public static List<ProcessorModel> GetProcessor(WbemClient client)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("--start getting processors information.");
            // The list is created before the try so that whatever was added before an exception is
            // still returned.
            List<ProcessorModel> processors = new List<ProcessorModel>();
            try
            {
                CimInstanceList instances = client.EnumerateInstances(CLASS_PROCESSOR);
                if (instances == null || instances.Count == 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("GetProcessor gets no instance from class: " + CLASS_PROCESSOR);
                }

                // Chips are enumerated once and reused for every processor instead of being
                // queried again for each one.
                CimInstanceList chips = client.EnumerateInstances(CLASS_CHIP);
                if (chips == null || chips.Count == 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("GetProcessor gets no instance from class: " + CLASS_CHIP);
                }

                // The full class definition is used below to map the numeric Family code to text.
                CimClass classDefinition = client.GetClass(CLASS_PROCESSOR);

       
                CimPropertyArray IdentifyingDescriptions;
                CimPropertyArray OtherIdentifyingInfo;
                foreach (CimInstance instance in instances)
                {
                      
                    ProcessorModel p = new ProcessorModel();
                    
                    p.productVersion = CimUtil.getProperty(instance, "OtherFamilyDescription");
                    p.cores = Convert.ToInt32(CimUtil.getProperty(instance, "NumberOfEnabledCores"));
                    p.displayName = p.productVersion;
                    // CurrentClockSpeed is divided by 1000, so "2400" gives a speed of 2.4, while
                    // maxSpeedMHZ keeps the raw value.
                    p.speed = Convert.ToDouble(CimUtil.getProperty(instance, "CurrentClockSpeed")) / 1000;
                    p.maxSpeedMHZ = Convert.ToDouble(CimUtil.getProperty(instance, "MaxClockSpeed"));
                    //socket number: slotname
                    
                    string deviceId = CimUtil.getProperty(instance, "DeviceID");
                    // Empty defaults keep these fields non-null when the socket or manufacturer
                    // lookups find nothing; family is overwritten just below.
                    p.socket = "";
                    p.manufacturer = "";
                    p.family = "";
                    p.slot = CimUtil.getSlotFromPackageType(deviceId, "CPU");

                    string family = CimUtil.getProperty(instance, "Family");
                    p.family = CimUtil.getValueFromMapValue("Family", family, classDefinition);
                    

                    IdentifyingDescriptions = instance.Properties["IdentifyingDescriptions"] as CimPropertyArray;
                    OtherIdentifyingInfo = instance.Properties["OtherIdentifyingInfo"] as CimPropertyArray;
                    // The two arrays are parallel: the entry at index i of OtherIdentifyingInfo is
                    // described by the entry at index i of IdentifyingDescriptions.
                    if (IdentifyingDescriptions != null && OtherIdentifyingInfo != null)
                    {
                        for (int i = 0; i < IdentifyingDescriptions.ValueArray.Count; i++)
                        {
                            if (IdentifyingDescriptions.ValueArray[i].ToString().Equals("Socket", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // For example, descriptions ["Serial","Socket"] with info
                                // ["X","CPU 1"] give "CPU 1"; if the info array is shorter than
                                // i+1, the socket becomes null.
                                p.socket = OtherIdentifyingInfo.ValueArray.Count > i? OtherIdentifyingInfo.ValueArray[i] : null; 
                                break;
                            }
                        }
                    }


                    bool gotManufacturer = false;
                    string elementName = CimUtil.getProperty(instance, "ElementName");
                    // The chip match needs a non-empty ElementName and a chip list to search.
                    if(elementName != null && elementName != "" && chips != null)
                    {
                        foreach (CimInstance chip in chips)
                        {

                            // The first chip whose name matches, ignoring case, supplies the
                            // manufacturer.
                            if (elementName.Equals(CimUtil.getProperty(chip, "ElementName"), StringComparison.CurrentCultureIgnoreCase))
                            {
                                p.manufacturer = CimUtil.getProperty(chip, "Manufacturer");
                                gotManufacturer = true;
                                break;
                            }

                        }
                    }

                    //Get from associator
                    if (!gotManufacturer)
                    {
                        // Unlike the power supply lookup, this query has no inner try, so an
                        // exception here ends the loop through the outer catch.
                        AssociatorsWithInstanceNameOpSettings associatorOps = new AssociatorsWithInstanceNameOpSettings(instance.InstanceName);
                        associatorOps.AssocClass = "CIM_Realizes";
                        associatorOps.ResultClass = new CimName("CIM_Chip");
                        associatorOps.Role = "Dependent"; //instanceName is Dependent
                        associatorOps.ResultRole = "Antecedent";
                        CimInstancePathList associatedInstances = client.Associators(associatorOps);
                        if (associatedInstances != null && associatedInstances.Count > 0)
                        {
                            // Only the first associated chip is used.
                            CimInstance instanceChip = associatedInstances[0].Instance;
                            p.manufacturer = CimUtil.getProperty(instanceChip, "Manufacturer");
                        }
                    }
                    processors.Add(p);
                }

            }
            catch (Exception e)
            {
                // Both the message and the stack trace are logged, and the method still returns
                // the partial list.
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetProcessor: " + e.Message+e.StackTrace);
            }
            LoggerWacPlugin.GetSingleton().Logger.Info("end getting processors information.");
            return processors;
        }
    }
}
