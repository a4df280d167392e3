using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    /// <summary>
    /// The cache file of one data collection type: the sections IBMgmtTool collects (DataCacheSection), read by Get-ServerData.
    /// Callers hold the mutex of GetCacheFilePath around each call.
    /// </summary>
    public static class DataCacheFile
    {
        /// <summary>
        /// Inventory is read and checked as these nine sections, in this order, and ReadCacheFile
        /// returns them in the same order. _getSectionNames hands out this array itself, so callers
        /// must not change it.
        /// </summary>
        private static readonly DataCacheSectionName[] InventorySections = new DataCacheSectionName[]
        {
            DataCacheSectionName.Basic, DataCacheSectionName.Firmware, DataCacheSectionName.Processor,
            DataCacheSectionName.Memory, DataCacheSectionName.PciDevice, DataCacheSectionName.Raid,
            DataCacheSectionName.Psu, DataCacheSectionName.Fan, DataCacheSectionName.ActivationKey
        };

        public static string GetCacheFilePath(DataCollectionType dcType)
        {
            // The file is named after the lower-cased type; for example, Inventory gives
            // evritra.server.honolulu.ibmgmt.inventory.json.
            return Path.Combine(InBandModules.GetIBMgmtDataPath(),
                string.Format("evritra.server.honolulu.ibmgmt.{0}.json", EnumHelper.GetName(dcType).ToLowerInvariant()));
        }

        /// <summary>
        /// The sections a type is collected in: Inventory in nine, every other type in the section of its own name
        /// </summary>
        private static DataCacheSectionName[] _getSectionNames(DataCollectionType dcType)
        {
            if (dcType == DataCollectionType.Inventory)
            {
                return InventorySections;
            }
            // This needs a DataCacheSectionName with the same name as the type.
            return new DataCacheSectionName[] { EnumHelper.ParseString<DataCacheSectionName>(EnumHelper.GetName(dcType)) };
        }

        /// <summary>
        /// Reads the cached sections (all of the type, or the given ones).
        /// Item1: a collection is required, because a section is missing, holds no valid data, or is older than secondsInterval
        /// (a negative interval asks for no age); Item2: the cached sections as JSON (null when none is cached).
        /// </summary>
        public static Tuple<bool, JToken> ReadCacheFile(DataCollectionType dcType, long secondsInterval, string[] sections = null)
        {
            var names = sections == null ? _getSectionNames(dcType) : sections.Select(x => EnumHelper.ParseString<DataCacheSectionName>(x)).ToArray();
            var cached = DataCacheSection.LoadFromFile(GetCacheFilePath(dcType));
            // The time is taken once so every section is aged against the same instant.
            var now = DateTime.UtcNow;

            bool isCollectRequired = false;
            var found = new List<DataCacheSection>();
            foreach (var name in names)
            {
                // If the file holds the same title twice, the first one wins.
                var section = cached.FirstOrDefault(x => x.Title == name);
                // The age boundary is inclusive: with secondsInterval 300, a section cached 299 s
                // ago is fresh and one cached 300 s ago is not. An interval of 0 makes every
                // section stale.
                if (section == null || !section.IsDataValid || (secondsInterval >= 0 && now.Subtract(section.CachedUtc).TotalSeconds >= secondsInterval))
                {
                    isCollectRequired = true;
                }
                if (section != null)
                {
                    // Stale or invalid sections are still returned, so Item2 can hold data while
                    // Item1 is true. Duplicate names in sections give duplicate entries.
                    found.Add(section);
                }
            }

            LoggerWacPlugin.GetSingleton().Logger.Info("Cache of {0}: {1} of {2} sections cached, collection required: {3}.",
                EnumHelper.GetName(dcType), found.Count, names.Length, isCollectRequired);

            JToken data = found.Count == 0 ? null : new JArray(found.Select(x => x.ToJSON()));
            return Tuple.Create(isCollectRequired, data);
        }

        /// <summary>
        /// Checks the cache after a collection started at refreshTime with the given interval (negative: any age).
        /// Error: a section is missing or was not refreshed in the interval, or (negative interval) holds no valid data;
        /// NeedRetry: a refreshed section holds no valid data, so another client may collect it; OK otherwise.
        /// </summary>
        public static TaskResult CheckCacheValid(DataCollectionType dcType, DateTime refreshTime, int intervalSeconds)
        {
            var cached = DataCacheSection.LoadFromFile(GetCacheFilePath(dcType));
            var result = TaskResult.OK;
            // the sections are cached to whole seconds: so is the time they are compared with
            var since = refreshTime.ToUniversalTime().AddSeconds(-intervalSeconds);
            // For example, refreshTime 10:00:05.7 UTC with interval 60 gives since 09:59:05, so a
            // section stamped 09:59:05 counts as refreshed. ToUniversalTime treats an Unspecified
            // time as local.
            since = since.AddTicks(-(since.Ticks % TimeSpan.TicksPerSecond));

            foreach (var name in _getSectionNames(dcType))
            {
                var section = cached.FirstOrDefault(x => x.Title == name);
                // A missing or stale section returns Error at once, without checking the rest, so
                // it overrides a NeedRetry set by an earlier section.
                if (section == null || (intervalSeconds >= 0 && section.CachedUtc < since))
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn("Cache section {0} of {1} is missing or out of date.", name, EnumHelper.GetName(dcType));
                    return TaskResult.Error;
                }
                if (!section.IsDataValid)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn("Cache section {0} of {1} is not valid: {2}", name, EnumHelper.GetName(dcType), section.Message);
                    // Invalid sections do not stop the loop.
                    result = intervalSeconds >= 0 ? TaskResult.NeedRetry : TaskResult.Error;
                }
            }

            return result;
        }

        /// <summary>
        /// Item1: what is wrong with the cache of the type (empty when nothing); Item2: one line per section that is missing or not valid
        /// </summary>
        public static Tuple<string, string[]> GetStatusMessage(DataCollectionType dcType)
        {
            var cached = DataCacheSection.LoadFromFile(GetCacheFilePath(dcType));
            var names = _getSectionNames(dcType);
            var details = new List<string>();

            foreach (var name in names)
            {
                var section = cached.FirstOrDefault(x => x.Title == name);
                if (section == null)
                {
                    details.Add(string.Format("{0}: no data is cached.", name));
                }
                else if (!section.IsDataValid)
                {
                    details.Add(string.Format("{0}: {1}", name, string.IsNullOrEmpty(section.Message) ? "no data was collected." : section.Message));
                }
            }

            // For example, two failing Inventory sections give "The Inventory data is not
            // available: 2 of 9 sections failed."
            string message = details.Count == 0 ? string.Empty
                : string.Format("The {0} data is not available: {1} of {2} sections failed.", EnumHelper.GetName(dcType), details.Count, names.Length);
            return Tuple.Create(message, details.ToArray());
        }

        public static void AddOrUpdateCacheFile(DataCollectionType dcType, DataCacheSection section)
        {
            DataCacheSection.AddOrUpdate(GetCacheFilePath(dcType), section);
        }
    }
}
