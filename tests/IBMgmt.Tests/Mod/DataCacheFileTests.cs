/*
 * Checks how DataCacheFile decides from cache files whether a collection is needed, whether a
 * finished one needs a retry, and which sections to report. Tests write section files with
 * DataCacheSection.SaveAsFile at the path that GetCacheFilePath gives each collection type, then
 * call the reader under test. Dispose deletes the AlertLog and Inventory files after every test,
 * so each test starts from the files it writes itself.
 */
using System;
using System.IO;
using System.Linq;
using Evritra.Server.Honolulu.IBMgmt.Mod;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IBMgmt.Tests.Mod
{
    // The cache files are the module's own, under its data folder: each test writes and removes the ones it uses.
    [Collection("Bmc")]
    public class DataCacheFileTests : IDisposable
    {
        /// <summary>
        /// Builds a section cached ageSeconds ago. A valid one has data and an empty message; an
        /// invalid one has null data and a failure message naming the section.
        /// </summary>
        private static DataCacheSection _section(DataCacheSectionName name, int ageSeconds, bool valid)
        {
            return new DataCacheSection
            {
                Title = name,
                CachedUtc = DateTime.UtcNow.AddSeconds(-ageSeconds),
                LxciVersion = "1.0",
                Data = valid ? new JArray("x") : null,
                Message = valid ? string.Empty : string.Format("Failed to collect the {0} IBMgmt data: timeout", name)
            };
        }

        private static void _write(DataCollectionType type, params DataCacheSection[] sections)
        {
            DataCacheSection.SaveAsFile(DataCacheFile.GetCacheFilePath(type), sections);
        }

        /// <summary>
        /// File.Delete does not throw when a test has already removed the file.
        /// </summary>
        public void Dispose()
        {
            File.Delete(DataCacheFile.GetCacheFilePath(DataCollectionType.AlertLog));
            File.Delete(DataCacheFile.GetCacheFilePath(DataCollectionType.Inventory));
        }

        [Fact]
        public void CollectionIsRequiredWhenASectionIsMissingInvalidOrOlderThanTheInterval()
        {
            _write(DataCollectionType.AlertLog, _section(DataCacheSectionName.AlertLog, 100, true));
            // Item1 tells whether a collection is required: a valid section 100 s old is still
            // fresh for a 3600 s interval.
            Assert.False(DataCacheFile.ReadCacheFile(DataCollectionType.AlertLog, 3600).Item1);
            // The same 100 s old section is stale for a 60 s interval, so collection is required.
            Assert.True(DataCacheFile.ReadCacheFile(DataCollectionType.AlertLog, 60).Item1);
            // A negative interval does not make even this section require a collection.
            Assert.False(DataCacheFile.ReadCacheFile(DataCollectionType.AlertLog, -1).Item1);
            // Item2 holds one JSON object per section, whose "title" is the section name.
            var data = (JArray)DataCacheFile.ReadCacheFile(DataCollectionType.AlertLog, 3600).Item2;
            Assert.Equal("AlertLog", data.Single()["title"].ToString());

            _write(DataCollectionType.AlertLog, _section(DataCacheSectionName.AlertLog, 0, false));
            // An invalid section requires a collection even when it was cached just now.
            Assert.True(DataCacheFile.ReadCacheFile(DataCollectionType.AlertLog, 3600).Item1);

            // Inventory is cached in nine sections; a missing one requires a collection, unless only others are asked for
            _write(DataCollectionType.Inventory, _section(DataCacheSectionName.Basic, 0, true), _section(DataCacheSectionName.Firmware, 0, true));
            Assert.True(DataCacheFile.ReadCacheFile(DataCollectionType.Inventory, 3600).Item1);
            Assert.False(DataCacheFile.ReadCacheFile(DataCollectionType.Inventory, 3600, new[] { "Firmware" }).Item1);

            File.Delete(DataCacheFile.GetCacheFilePath(DataCollectionType.AlertLog));
            // Without a cache file, a collection is required and no data is returned.
            var none = DataCacheFile.ReadCacheFile(DataCollectionType.AlertLog, 3600);
            Assert.True(none.Item1);
            Assert.Null(none.Item2);
        }

        [Fact]
        public void CacheCheckAfterACollectionAsksForARetryOnlyForRefreshedInvalidData()
        {
            // The collection is taken to have started 5 s ago, after the next section's cache
            // time.
            var started = DateTime.UtcNow.AddSeconds(-5);

            _write(DataCollectionType.AlertLog, _section(DataCacheSectionName.AlertLog, 100, true));
            // A valid section predating the start passes while it is younger than the 3600 s
            // interval.
            Assert.Equal(TaskResult.OK, DataCacheFile.CheckCacheValid(DataCollectionType.AlertLog, started, 3600));
            // With interval 0 the same valid but unrefreshed section is an error.
            Assert.Equal(TaskResult.Error, DataCacheFile.CheckCacheValid(DataCollectionType.AlertLog, started, 0));

            _write(DataCollectionType.AlertLog, _section(DataCacheSectionName.AlertLog, 0, false));
            // An invalid section written after the start asks for a retry rather than reporting an
            // error.
            Assert.Equal(TaskResult.NeedRetry, DataCacheFile.CheckCacheValid(DataCollectionType.AlertLog, started, 0));
            // cached to whole seconds: written in the second the collection started, it was refreshed
            var cachedUtc = DataCacheSection.LoadFromFile(DataCacheFile.GetCacheFilePath(DataCollectionType.AlertLog)).Single().CachedUtc;
            Assert.Equal(TaskResult.NeedRetry, DataCacheFile.CheckCacheValid(DataCollectionType.AlertLog, cachedUtc.AddMilliseconds(500), 0));
            // With a start of now and interval -1, the freshly written invalid section is an
            // error, not a retry.
            Assert.Equal(TaskResult.Error, DataCacheFile.CheckCacheValid(DataCollectionType.AlertLog, DateTime.UtcNow, -1));

            File.Delete(DataCacheFile.GetCacheFilePath(DataCollectionType.AlertLog));
            // A missing cache file is an error.
            Assert.Equal(TaskResult.Error, DataCacheFile.CheckCacheValid(DataCollectionType.AlertLog, DateTime.UtcNow, -1));
        }

        [Fact]
        public void StatusMessageNamesEachMissingOrInvalidSection()
        {
            _write(DataCollectionType.Inventory,
                _section(DataCacheSectionName.Basic, 0, true),
                _section(DataCacheSectionName.Firmware, 0, false));

            // Item1 is a summary line and Item2 holds one line per missing or invalid section.
            var status = DataCacheFile.GetStatusMessage(DataCollectionType.Inventory);

            // Basic is valid, Firmware is invalid and the other seven are missing, so 8 of the 9
            // sections are reported.
            Assert.Contains("8 of 9", status.Item1);
            Assert.Equal(8, status.Item2.Length);
            Assert.Contains("Firmware: Failed to collect the Firmware IBMgmt data: timeout", status.Item2);
            Assert.Contains("Processor: no data is cached.", status.Item2);
            // A valid section gets no line.
            Assert.DoesNotContain(status.Item2, x => x.StartsWith("Basic"));

            _write(DataCollectionType.AlertLog, _section(DataCacheSectionName.AlertLog, 0, true));
            // With the only section valid, the summary is empty.
            Assert.Equal(string.Empty, DataCacheFile.GetStatusMessage(DataCollectionType.AlertLog).Item1);
        }
    }
}
