/*
 * Holds the record of one installed update and writes it to JSON. It also keeps a process-wide
 * cache of installed updates for each server, keyed by server UUID with case ignored. SetCache
 * creates a per-UUID lock object on first use, then merges the new data into that server's entry
 * while holding the lock. GetCacheThreadSafe and the GetMT/GetOS/GetOsCaption readers take the
 * same lock, and return null or empty for a UUID that was never cached. Driver and non-driver
 * updates are replaced separately, then the merged list is sorted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Evritra.Server.Honolulu.Common.Repository;
using Evritra.Server.Honolulu.Common.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class InstalledSystemUpdate : SystemUpdate, IJsonifiable
    {
        /// <summary>
        /// The parsed value is only relabelled as UTC, not converted. A null or unparsable string
        /// is caught and falls back to MiscUtil.EpochUTC.
        /// </summary>
        public override void setDateTime(string date)
        {

            try
            {
                _dateTimeUtc = DateTime.SpecifyKind(DateTime.Parse(date), DateTimeKind.Utc);
            }
            catch (Exception)
            {
                _dateTimeUtc = MiscUtil.EpochUTC;
            }
        }

        public string softwareID { get; set; }

        public string classification { get; set; }

        public SystemUpdate.HardwareID hardwareID { get; set; }

        /// <summary>
        /// Args are ignored. A null hardwareID or DriverFiles becomes JSON null. The "u" format
        /// gives the pattern "yyyy-MM-dd HH:mm:ssZ".
        /// </summary>
        public JObject ToJSON(params object[] args)
        {
            return new JObject()
            {
                { "component", Component },
                { "hardwareID", hardwareID==null?null:hardwareID.hardwareID},
                { "type", Type },
                { "category", Category },
                { "version", Version },
                { "build", Build },
                { "dateUtc", DateTimeUtc.ToString("u")},
                { "softwareID", softwareID },
                { "classification", classification },
                { "driverFiles", DriverFiles != null ? new JArray(DriverFiles.Select(x => x.ToJSON())):null },
            };
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone and the original share reference
        /// fields such as hardwareID and DriverFiles.
        /// </summary>
        public InstalledSystemUpdate Clone()
        {
            return this.MemberwiseClone() as InstalledSystemUpdate;
        }

        /// <summary>
        /// Guards only the creation of per-UUID lock objects, so two threads seeing a new UUID end
        /// up with one shared lock.
        /// </summary>
        private static object _cacheLocker = new object();
        /// <summary>
        /// Lock objects are added but never removed, so each UUID keeps its lock for the life of
        /// the process.
        /// </summary>
        private static ConcurrentDictionary<string, object> _cacheUuidLocker = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private static ConcurrentDictionary<string, ServerInstalledCache> _installedCache = new ConcurrentDictionary<string, ServerInstalledCache>(StringComparer.OrdinalIgnoreCase);

        public class ServerInstalledCache : IJsonifiable
        {
            public string mt { get; set; }
            public string hostOS { get; set; }
            public string hostOsCaption { get; set; }
            private List<InstalledSystemUpdate> _installed = new List<InstalledSystemUpdate>();
            public List<InstalledSystemUpdate> Installed { get { return _installed; } internal set { _installed = value; } }

            public JObject ToJSON(params object[] args)
            {
                // The server UUID must be passed as the first argument, because the entry itself
                // does not store it.
                string uuid = args != null && args.Length > 0 ? args[0] as string : null;
                if (uuid == null)
                    throw new ArgumentNullException("ServerInstalledCache.ToJSON(string) requires a string argument");
                return new JObject()
                {
                    { "uuid", uuid },
                    { "mt", mt },
                    { "os", hostOS },
                    { "osCaption", hostOsCaption },
                    { "installed", new JArray(this.Installed.Select(c => c.ToJSON())) },
                };
            }
        }

        /// <summary>
        /// Returns empty when no entry exists. It can return null if the entry was created only
        /// from installed updates and mt was never set.
        /// </summary>
        public static string GetMT(string serverUUID)
        {
            ServerInstalledCache cache = GetCacheThreadSafe(serverUUID);
            if (cache != null)
            {
                return cache.mt;
            }

            return string.Empty;
        }

        public static string GetOS(string serverUUID)
        {
            ServerInstalledCache cache = GetCacheThreadSafe(serverUUID);
            if (cache != null)
            {
                return cache.hostOS;
            }

            return string.Empty;
        }

        public static string GetOsCaption(string serverUUID)
        {
            ServerInstalledCache cache = GetCacheThreadSafe(serverUUID);
            if (cache != null)
            {
                return cache.hostOsCaption;
            }

            return string.Empty;
        }

        public static void SetCache(string serverUUID, InstalledSystemUpdate[] installed, string serverMT = null, string hostOS = null, string hostOsCaption = null)
        {
            // With no metadata and no updates there is nothing to store, so no entry or lock is
            // created. Metadata alone still creates or updates an entry.
            if (string.IsNullOrEmpty(serverMT) && string.IsNullOrEmpty(hostOS) && string.IsNullOrEmpty(hostOsCaption))
            {
                if (installed == null || installed.Length == 0)
                    return;
            }

            ServerInstalledCache cache = null;

            // Checks again under the global lock so a concurrent caller's lock object is not
            // overwritten.
            if (!_cacheUuidLocker.ContainsKey(serverUUID))
            {
                lock (_cacheLocker)
                {
                    if (!_cacheUuidLocker.ContainsKey(serverUUID))
                    {
                        _cacheUuidLocker[serverUUID] = new object();
                    }
                }
            }

            lock (_cacheUuidLocker[serverUUID])
            {
                if (_installedCache.ContainsKey(serverUUID))
                {
                    cache = _installedCache[serverUUID];
                }
                else
                {
                    cache = new ServerInstalledCache();
                    _installedCache.TryAdd(serverUUID, cache);
                }

                // Null or empty arguments leave the previously cached values unchanged.
                if (!string.IsNullOrEmpty(serverMT))
                    cache.mt = serverMT;
                if (!string.IsNullOrEmpty(hostOS))
                    cache.hostOS = hostOS;
                if (!string.IsNullOrEmpty(hostOsCaption))
                    cache.hostOsCaption = hostOsCaption;

                if (installed != null && installed.Length != 0)
                {
                    //select driver group and sort it separately
                    var groups = installed.GroupBy(m => UpdatePackage.TypeOptions.Driver.Equals(m.Type, StringComparison.OrdinalIgnoreCase));
                    // g1 holds the driver updates and g2 the rest. FirstOrDefault gives null when
                    // a group is absent.
                    var g1 = groups.FirstOrDefault(m => m.Key).AsEnumerable();
                    var g2 = groups.FirstOrDefault(m => !m.Key).AsEnumerable();

                    var query = Enumerable.Empty<InstalledSystemUpdate>();
                    // Each half is replaced only when the new batch contains it. For example, a
                    // batch with only non-driver updates keeps the cached drivers and replaces
                    // every cached non-driver. Union also drops entries the type's equality treats
                    // as duplicates.
                    if (g1 != null && g1.Count() != 0)
                        query = query.Union(g1);
                    else
                        query = query.Union(cache.Installed.Where(x => x.Type.Equals(UpdatePackage.TypeOptions.Driver, StringComparison.OrdinalIgnoreCase)));

                    if (g2 != null && g2.Count() != 0)
                        query = query.Union(g2);
                    else
                        query = query.Union(cache.Installed.Where(x => !x.Type.Equals(UpdatePackage.TypeOptions.Driver, StringComparison.OrdinalIgnoreCase)));

                    // Each entry is wrapped with its Component, Category and Type keys for
                    // ComponentSorter. The sorted result becomes a new list, so a list a reader
                    // already holds stays as it was.
                    var sortable = query.Select(x => new ComponentSorter<InstalledSystemUpdate>(x.Component, x.Category, x.Type, x)).ToArray();
                    cache.Installed = ComponentSorter<InstalledSystemUpdate>.Sort(sortable).ToList();
                }
            }
        }

        /// <summary>
        /// Returns the shared cache entry itself, so callers see later changes to it. It returns
        /// null without locking when the UUID has never been cached.
        /// </summary>
        public static ServerInstalledCache GetCacheThreadSafe(string serverUUID)
        {
            if (!_cacheUuidLocker.ContainsKey(serverUUID))
                return null;

            lock (_cacheUuidLocker[serverUUID])
            {
                return _installedCache.ContainsKey(serverUUID) ? _installedCache[serverUUID] : null;
            }
        }
    }
}
