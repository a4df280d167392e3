/*
 * Reads the BMC's activation keys over CIM into ActivationKeyModel objects. It enumerates the
 * instances of the key class, then fetches the class with its qualifiers once, so that
 * CimUtil.getValueFromMapValue can turn the numeric key status and identifier types into text.
 * Each instance's properties are copied into a model, the remaining use count is derived, and
 * identifier types and values are paired by index.
 */
using System;
using System.Collections.Generic;
using Wbem;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.IBMgmt.Mod.Models;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.CIM
{
    /// <summary>
    /// Feature-on-demand activation keys of the BMC over CIM (the Redfish side is RedfishClient.Atom_GetActivationKey)
    /// </summary>
    public static class ActivationKey
    {
        private static readonly string CLASS_ACTIVATIONKEY = "IBM_ActivationKey";

        private const string PROP_ID = "InstanceID";
        private const string PROP_DESCRIPTION = "Description";
        private const string PROP_STATUS = "KeyStatus";
        private const string PROP_FEATURE_TYPE = "FeatureType";
        private const string PROP_EXPIRATION = "ExpirationDate";
        private const string PROP_USE_LIMIT = "UseLimit";
        private const string PROP_USE_COUNT = "UseCount";
        private const string PROP_ID_TYPES = "IdentifierTypes";
        private const string PROP_IDS = "Identifiers";

        /// <summary>
        /// return the activation keys.
        /// </summary>
        public static List<ActivationKeyModel> GetActivationKey(WbemClient client)
        {
            LoggerWacPlugin.GetSingleton().Logger.Info("--start getting activation keys information.");
            var items = new List<ActivationKeyModel>();

            try
            {
                var instances = client.EnumerateInstances(CLASS_ACTIVATIONKEY);
                // With no instances the method returns before fetching the class, and the caller
                // gets an empty list, not null.
                if (instances == null || instances.Count == 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info($"GetActivationKey gets no instance from class: {CLASS_ACTIVATIONKEY}");
                    return items;
                }

                // Only the two mapped properties are requested, with qualifiers, because their
                // ValueMap and Values qualifiers are all the mapping needs.
                var cls = client.GetClass(new GetClassOpSettings(CLASS_ACTIVATIONKEY)
                {
                    IncludeQualifiers = true,
                    LocalOnly = false,
                    PropertyList = new string[] { PROP_STATUS, PROP_ID_TYPES }
                });

                foreach (var instance in instances)
                {
                    var model = new ActivationKeyModel();
                    model.uuid = CimUtil.getProperty(instance, PROP_ID, "");
                    model.description = CimUtil.getProperty(instance, PROP_DESCRIPTION, "");
                    model.keyStatus = CimUtil.getValueFromMapValue(PROP_STATUS, CimUtil.getProperty(instance, PROP_STATUS), cls);
                    // Convert.ToInt32 throws on text that is not a number; the catch below then
                    // ends the loop, and the models added so far are still returned.
                    model.keyFeatureType = Convert.ToInt32(CimUtil.getProperty(instance, PROP_FEATURE_TYPE, "0"));
                    model.keyExpirationDate = CimUtil.ParseDmtfTime(CimUtil.getProperty(instance, PROP_EXPIRATION));
                    model.keyUseLimit = Convert.ToInt32(CimUtil.getProperty(instance, PROP_USE_LIMIT, "0"));
                    model.keyUseCount = Convert.ToInt32(CimUtil.getProperty(instance, PROP_USE_COUNT, "0"));
                    // A limit of zero or less gives zero remaining; otherwise it is limit minus
                    // count, never below zero. Limit 5 with count 2 gives 3; with count 7 it gives
                    // 0.
                    model.keyUseRemaining = model.keyUseLimit > 0 ? Math.Max(0, (int)model.keyUseLimit - (int)model.keyUseCount) : 0;

                    model.keyIdentiferList = new List<KeyIdentiferModel>();
                    var types = CimUtil.getValueArray(instance, PROP_ID_TYPES);
                    var ids = CimUtil.getValueArray(instance, PROP_IDS);
                    // Pairs by index up to the shorter array: three types and two identifiers give
                    // two entries. If either array is absent the list stays empty.
                    for (int i = 0; types != null && ids != null && i < types.Count && i < ids.Count; i++)
                    {
                        model.keyIdentiferList.Add(new KeyIdentiferModel
                        {
                            keyIdentifierType = CimUtil.getValueFromMapValue(PROP_ID_TYPES, types[i], cls),
                            keyIdentifier = ids[i]
                        });
                    }

                    items.Add(model);
                }
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so the method returns the models built
                // before it.
                LoggerWacPlugin.GetSingleton().Logger.Info($"Exception at GetActivationKey: {e.Message}{e.StackTrace}");
            }

            LoggerWacPlugin.GetSingleton().Logger.Info("end getting activation keys information.");
            return items;
        }
    }
}
