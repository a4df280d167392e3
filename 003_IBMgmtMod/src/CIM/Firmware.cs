/*
 * Builds FirmwareModel records from CIM_SoftwareIdentity instances, either all of them on the
 * server or only those tied to one managed element. Both public entry points hand each instance to
 * GetFirmware(CimInstance). That method reads role, identifiers, version, build, release date,
 * type, status and classifications, and falls back to defaults where properties are missing.
 * GetFirmware(WbemClient) keeps only records that have a type, while GetSoftwareIdentities keeps
 * every record. Failures are logged and partial results are returned rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Wbem;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.IBMgmt.Mod.Models;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.CIM
{
    public class Firmware
    {
        private static readonly string CLASS_SOFTWAREIDENTITY = "CIM_SoftwareIdentity";

        /// <summary>
        /// return the firmware information.
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        public static List<FirmwareModel> GetFirmware(WbemClient client)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("--start getting firmwares information.");
            var items = new List<FirmwareModel>();

            try
            {
                var instances = client.EnumerateInstances(CLASS_SOFTWAREIDENTITY);
                // An empty result is only logged; the list then comes back empty, either because
                // the loop has nothing to do or, for a null collection, through the catch.
                if (instances == null || instances.Count == 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(
                        $"GetFirmware gets no instance from class: {CLASS_SOFTWAREIDENTITY}");
                }

                foreach (var instance in instances)
                {
                    var model = GetFirmware(instance);
                    // Records without a type are left out: those with an empty TargetTypes array,
                    // or those where conversion failed before the type was read.
                    if (!string.IsNullOrEmpty(model.type))
                    {
                        items.Add(model);
                    }
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info($"Exception at GetFirmware: {e.Message}{e.StackTrace}");
            }


            LoggerWacPlugin.GetSingleton().Logger.Info("end getting firmwares information.");

            return items;
        }

        /// <summary>
        /// Get Info of one CIM_SoftwareIdentity.
        /// </summary>
        /// <param name="f"></param>
        /// <returns></returns>
        public static FirmwareModel GetFirmware(CimInstance f)
        {
            var model = new FirmwareModel();

            try
            {
                model.role = CimUtil.getProperty(f, "SoftwareRole");
                // With no SoftwareRole the role defaults to "Primary" and becomes "Backup" when
                // any TargetTypes entry contains that word.
                if (model.role == null)
                {
                    model.role = "Primary";
                    var types = CimUtil.getValueArray(f, "TargetTypes");
                    foreach (var role in types)
                    {
                        if (role.Contains("Backup"))
                        {
                            model.role = "Backup";
                            break;
                        }
                    }
                }

                model.instanceID = CimUtil.getProperty(f, "InstanceID", "");
                model.build = CimUtil.getProperty(f, "BuildNumber");
                model.softwareID = CimUtil.getProperty(f, "SoftwareID", "");
                model.name = CimUtil.getProperty(f, "Description");

                var versionString = CimUtil.getProperty(f, "VersionString", "");
                // GetVersion keeps the part after the first '-', so "ABC1-2.10" gives "2.10"; the
                // hyphen check further down sets version the same way and also overwrites build.
                model.version = GetVersion(CimUtil.getProperty(f, "VersionString"));

                //
                // IMM1 sends EST but with incorrect time zone, making this false UTC.
                //          ex: 20140421122544.000000+000.  (64 Bit ASU quirk).
                // We cannot currently tell what the number should be, since the timezone is stripped
                // off in the DmtfTime conversion.
                //
                var dtimestamp = CimUtil.getProperty(f, "ReleaseDate", "");
                // All but the last four characters are kept and "+000" is appended:
                // "20140421122544.000000-300" becomes "20140421122544.000000+000". A value of four
                // characters or fewer leaves the date null.
                if(dtimestamp.Length > 4)
                {
                    dtimestamp = dtimestamp.Substring(0, dtimestamp.Length - 4) + "+000";
                    model.date = CimUtil.ParseDmtfTime(dtimestamp);
                }
                else
                {
                    model.date = null;
                }

                var valueType = f.Properties["TargetTypes"] as CimPropertyArray;
                // Type is the first TargetTypes entry, or null when the array is empty.
                model.type = valueType.ArraySize.ToInt() > 0  ? valueType.ValueArray[0].ToString() : null;

                var identityTypeResults = CimUtil.getValueArray(f, "IdentityInfoType");
                var infos = CimUtil.getValueArray(f, "IdentityInfoValue");
                var dict = new Dictionary<string, string>();
                // Pairs IdentityInfoType with IdentityInfoValue by index, up to the shorter list.
                // A repeated type makes Add throw, which ends the method through the outer catch
                // with all later fields unset.
                for(var i = 0; i < identityTypeResults.Count && i < infos.Count; i++)
                {
                    dict.Add(identityTypeResults[i].ToString(), infos[i].ToString());
                }

                if (dict.ContainsKey("SoftwareStatus"))
                {
                    // Status is set only when SoftwareStatus is present: "2" maps to "Active" and
                    // any other value to "Inactive".
                    model.status = dict["SoftwareStatus"] == "2" ? "Active" : "Inactive";
                }

                // When the SoftwareID property was empty, the SoftwareID identity entry is used
                // instead; a missing key throws and is caught, which leaves an empty string.
                if (string.IsNullOrEmpty(model.softwareID))
                {
                    try
                    {
                        model.softwareID = dict["SoftwareID"] == null ? "" : dict["SoftwareID"];
                    }
                    catch
                    {
                        model.softwareID = "";
                    }
                }

                // A hyphenated VersionString is split into build and version, overriding
                // BuildNumber: "ABC1-2.10" gives build "ABC1" and version "2.10". Parts after the
                // second are ignored.
                if (versionString.Contains("-"))
                {
                    string[] split = versionString.Split("-".ToCharArray());
                    if (split.Length > 1)
                    {
                        model.build = split[0];
                        model.version = split[1];
                    }
                }

                // Classifications have their own try, so a failure here only loses this field; the
                // values are joined with commas, as in "a,b".
                try
                {
                    var classifications = CimUtil.getValueArray(f, "Classifications");
                    var l = new List<string>();
                    foreach(var classification in classifications)
                    {
                        l.Add(classification);
                    }

                    model.classification = String.Join(",", l.ToArray());
                }
                catch (Exception e) 
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info($"Exception at GetFirmware Classifications: {e.Message}{e.StackTrace}");
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info($"Exception at GetFirmware instance: {e.Message}{e.StackTrace}");
            }

            return model;
        }

        private static string GetVersion(string v)
        {
            if (string.IsNullOrEmpty(v) || string.IsNullOrWhiteSpace(v))
            {
                return string.Empty;
            }
            string[] tokens = v.Split(new char[] {'-'});
            if (tokens.Length > 1)
            {
                return tokens[1];
            }

            return v;
        }

        /// <summary>
        /// Follows CIM_ElementSoftwareIdentity from inst, acting as Dependent, to the
        /// CIM_SoftwareIdentity instances on the Antecedent side, and converts each one. Unlike
        /// GetFirmware(WbemClient), it keeps records that have no type. A failure part way through
        /// returns the records read so far.
        /// </summary>
        public static List<FirmwareModel> GetSoftwareIdentities(WbemClient client, CimInstance inst)
        {
            var items = new List<FirmwareModel>();

            try
            {

                AssociatorsWithInstanceNameOpSettings settings = new AssociatorsWithInstanceNameOpSettings(inst.InstanceName);
                settings.AssocClass = new CimName("CIM_ElementSoftwareIdentity");
                settings.ResultClass = new CimName("CIM_SoftwareIdentity");
                settings.Role = "Dependent";
                settings.ResultRole = "Antecedent";

                foreach (CimInstancePath inst2 in client.Associators(settings))
                {
                    var model = GetFirmware(inst2.Instance);
                    items.Add(model);
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info($"Exception at GetSoftwareIndentities: {e.Message}{e.StackTrace}");
            }

            return items;
        }
    }
}
