/*
 * Builds a list of enabled power supplies from the CIM_PowerSupply instances that a WBEM client
 * enumerates. The class definition is fetched with qualifiers so that numeric HealthState codes
 * can be turned into text. Each instance whose EnabledState is "2" gets its name, health and
 * output power read directly. SetManufactureInfo then follows the CIM_Realizes association to the
 * CIM_PhysicalPackage to fill in manufacturer, date, serial, part number, model and description.
 * Errors are logged rather than thrown, so callers always get a list back, which may be empty or
 * partial.
 */
using System;
using System.Collections.Generic;

using Wbem;
using Wbem.BaseDataTypes;

using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.IBMgmt.Mod.Models;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.CIM
{
    public class PowerSupply
    {
        /// <summary>
        /// The same class name is used for both enumeration and the class lookup, so the definition
        /// matches the instances being read.
        /// </summary>
        private static readonly string CLASS_POWERSUPPLY = "CIM_PowerSupply"; 

        /// <summary>
        /// Get power supply info
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        public static List<PowerSuppliesModel> GetPowerSupply(WbemClient client)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("--start getting power supplies information.");
            // The list is created outside the try so that if an exception occurs, the supplies
            // added before it are still returned after the error is logged.
            List<PowerSuppliesModel> Powersupplylist = new List<PowerSuppliesModel>();
            try
            {
                CimInstanceList instances = client.EnumerateInstances(CLASS_POWERSUPPLY);
                // An empty result is only logged; the method carries on and the loop below adds
                // nothing.
                if (instances == null || instances.Count == 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("GetPowerSupply gets no instance from class: " + CLASS_POWERSUPPLY);

                }

                // The class origin and qualifiers are requested, and LocalOnly is false so that
                // inherited properties are included in the definition.
                GetClassOpSettings _getClassOpSettings = new GetClassOpSettings(CLASS_POWERSUPPLY);
                _getClassOpSettings.IncludeClassOrigin = true;
                _getClassOpSettings.IncludeQualifiers = true;
                _getClassOpSettings.LocalOnly = false;

                // The definition is limited to HealthState, the only property that is mapped
                // through it below.
                _getClassOpSettings.PropertyList = new string[] { "HealthState" };

                //get class definition
                CimClass classDefinition = client.GetClass(_getClassOpSettings);
                // A missing definition is only logged, and the later HealthState mapping receives
                // null.
                if (classDefinition == null)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("GetPowerSupply could not get class: " + CLASS_POWERSUPPLY);

                }
                
             
              
                foreach (CimInstance instance in instances)
                {
                    PowerSuppliesModel supply = new PowerSuppliesModel();

                   
                    // Only instances whose EnabledState string is exactly "2" are added; all
                    // others are skipped entirely.
                    if (CimUtil.getProperty(instance, "EnabledState") == "2") //Enabled
                    {
                        supply.name = CimUtil.getProperty(instance, "ElementName");

                        //HealthState
                        string value = CimUtil.getProperty(instance, "HealthState");
                        // The raw numeric HealthState code is translated into its text using the
                        // class definition fetched above.
                        supply.healthState = CimUtil.getValueFromMapValue("HealthState", value, classDefinition);

                        //totalOutputPower
                        string wattage = CimUtil.getProperty(instance, "TotalOutputPower");
                        TotalPowerModel power = new TotalPowerModel();
                        // An empty or missing wattage leaves totalOutputPower at the model's
                        // default; for example, "750000" becomes 750.0.
                        if (!String.IsNullOrEmpty(wattage))
                        {
                            power.totalOutputPower = (Convert.ToDouble(wattage) / 1000.0);
                        }

                        // A power model is attached even when no wattage was read, so
                        // powerAllocation is set on every added supply.
                        supply.powerAllocation = power;

                        //Get from associator 
                        SetManufactureInfo(client, instance, ref supply);

                     

                        Powersupplylist.Add(supply);
                    }  //if (CimUtil.getProperty(instance, "EnabledState") == "2")
                } //foreach (CimInstance instance in instances)
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetPowerSupply: " + e.StackTrace);
            }
            LoggerWacPlugin.GetSingleton().Logger.Info("end getting power supplies information.");
            return Powersupplylist;
        }

        /// <summary>
        /// Goes from the power supply (Dependent) across CIM_Realizes to its CIM_PhysicalPackage
        /// (Antecedent) and copies the package's identity fields into p. Any failure is logged and
        /// p is left as it was, so GetPowerSupply still adds the supply without these fields.
        /// </summary>
        private static void SetManufactureInfo(WbemClient client, CimInstance instance, ref PowerSuppliesModel p)
        {
            //Get from associator
            try
            {
                AssociatorsWithInstanceNameOpSettings associatorOps = new AssociatorsWithInstanceNameOpSettings(instance.InstanceName);
                associatorOps.AssocClass = "CIM_Realizes";
                associatorOps.ResultClass = new CimName("CIM_PhysicalPackage");
                associatorOps.Role = "Dependent"; //instanceName is Dependent
                associatorOps.ResultRole = "Antecedent";
                CimInstancePathList associatedInstances = client.Associators(associatorOps);
                if (associatedInstances != null && associatedInstances.Count > 0)
                {
                    // If several packages are associated, only the first is used.
                    CimInstance physicalPackage = associatedInstances[0].Instance; //CIM_PhysicalPackage
                    p.manufacturer = CimUtil.getProperty(physicalPackage, "Manufacturer"); 
                    // ManufactureDate arrives as a DMTF datetime string and is converted by
                    // ParseDmtfTime.
                    p.manufactureDate = CimUtil.ParseDmtfTime(CimUtil.getProperty(physicalPackage, "ManufactureDate"));
                    p.serialNumber = CimUtil.getProperty(physicalPackage, "SerialNumber"); 

                    p.partNumber = CimUtil.getProperty(physicalPackage, "PartNumber"); 
                    p.model = CimUtil.getProperty(physicalPackage, "Model"); 
                    p.description = CimUtil.getProperty(physicalPackage, "Description");

                }
                else
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Exception at SetManufactureInfo Associators: Could not get associators.");
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at SetManufactureInfo: " + e.StackTrace);
            }
        } 
         
      
        
    }
}
