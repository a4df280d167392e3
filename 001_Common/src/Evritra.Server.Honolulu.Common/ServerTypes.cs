/*
 * Loads a JSON file that maps server types to descriptive entries and compatibility groups, keeps
 * the parsed arrays in memory, and answers lookups from them. Load makes sure the local file
 * exists by installing the initial update payload, parses it, then tries one more update and
 * reparse whose failure is ignored. replaceLocalFile copies a new file in place and reloads the
 * local singleton, while RemoteLoad fills a separate remote singleton from a given path without
 * touching updates or the version. The static lockers are shared by every instance: _cfLocker
 * serializes file reads and writes, and _loadingLocker guards each instance's _isLoading flag.
 */
using Evritra.Server.Honolulu.Common.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class SystemTypeEntry : IJsonifiable
    {
        public string MT { get; set; }
        public string Name { get; set; }
        public string Vendor { get; set; }
        public string Category { get; set; }
        public string CategoryB { get; set; }
        public string ServerType { get; set; }
        public string Platform { get; set; }

        public JObject ToJSON(params object[] args)
        {
            return new JObject
            {
                { "mt", MT },
                { "name", Name },
                { "vendor", Vendor },
                { "category", Category },
                { "categoryB", CategoryB },
                { "serverType", ServerType },
                { "platform", Platform }
            };
        }
    }
    
    [Serializable]
    public class CompatibilityGroup : IJsonifiable
    {
        public string name { get; set; }
        public string[] gpServer { get; set; }
        public string[] derivedServer { get; set; }

        public JObject ToJSON(params object[] args)
        {
            return new JObject
            {
                { "name", name },
                { "gpServer", new JArray(gpServer) },
                { "derivedServer", new JArray(derivedServer) }
            };
        }

        /// <summary>
        /// Starting with empty arrays lets ToJSON and the Contains calls in getCompatibilityGroup
        /// run on a group built without setting them.
        /// </summary>
        public CompatibilityGroup()
        {
            gpServer = new string[] { };
            derivedServer = new string[] { };
        }
    }

    [Serializable]
    public class ServerTypes : AppUpdateAbstract
    {
        private static readonly object _cfLocker = new object();
        private static readonly object _loadingLocker = new object();
        public static readonly string ConfigFileName = "ServerTypes.conf";
        private SystemTypeEntry[] _valueEntries;
        private CompatibilityGroup[] _valueGroups;
        /// <summary>
        /// Per instance: a Load or RemoteLoad that finds it set returns at once, without loading
        /// anything and without an error.
        /// </summary>
        private bool _isLoading = false;

        public void Load()
        {
            // Records whether this call set _isLoading, so the finally block clears only a flag
            // this call owns and leaves one held by a concurrent call alone.
            bool loading = false;
            try
            {
                lock (_loadingLocker)
                {
                    if (_isLoading) return;
                    _isLoading = loading = true;
                }
                lock (_cfLocker)
                {
                    // Without a local file the first parse would have nothing to read; if this
                    // install fails, the error reaches the outer catch, is logged as fatal and
                    // rethrown.
                    if (!File.Exists(LocalFilePath))
                    {
                        installUpdate(InitUpdatesPayload, AppRuntime.AppUpdateAuto, true);
                    }
                    // get initial local file data
                    var parsedData    = parse(LocalFilePath);
                    _version          = parsedData.Item1;
                    var convertedData = parsedData.Item2 as Tuple<CompatibilityGroup[], SystemTypeEntry[]>;
                    _valueGroups      = convertedData.Item1;
                    _valueEntries     = convertedData.Item2;
                    // Any error from this second update or reparse is discarded, and because the
                    // fields are assigned only after parse returns, they keep the values from the
                    // first parse.
                    try
                    {
                        installUpdate(InitUpdatesPayload, AppRuntime.AppUpdateAuto, true);  // initial try will not cause any error if failed
                        parsedData        = parse(LocalFilePath);   // if failed, must catch up
                        _version          = parsedData.Item1;
                        convertedData     = parsedData.Item2 as Tuple<CompatibilityGroup[], SystemTypeEntry[]>;
                        _valueGroups      = convertedData.Item1;
                        _valueEntries     = convertedData.Item2;
                    }
                    catch (Exception ex0) { }
                }
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Fatal("Error while loading server support configuration file \"{0}\": {1}\n{2}", LocalFilePath, ex.Message, ex.StackTrace);
                throw;
            }
            finally
            {
                lock (_loadingLocker)
                {
                    if (loading) _isLoading = false;
                }
            }
        }

        public CompatibilityGroup getCompatibilityGroup(string mt)
        {
            // Returns the first group, in file order, that lists mt in gpServer or derivedServer,
            // ignoring case; a null mt or groups not yet loaded give null.
            int i = -1;
            if (_valueGroups != null && mt != null)
            {
                i = Array.FindIndex(_valueGroups,
                    x =>
                    x.derivedServer.Contains(mt, StringComparer.OrdinalIgnoreCase) ||
                    x.gpServer.Contains(mt, StringComparer.OrdinalIgnoreCase)
                    );
            }
            if (i != -1) return _valueGroups[i];

            return null;
        }

        /// <summary>
        /// Starts from the input names and adds every member of each matching group, keeping input
        /// order first. Union and Distinct use the default case-sensitive comparison, so for input
        /// ["A"] and a group with gpServer ["a","B"] and derivedServer ["C"] the result is
        /// ["A","a","B","C"]. Null or empty names, including ones in the input, are dropped at the
        /// end.
        /// </summary>
        public String[] GetCompatibleMTs(string[] mts)
        {
            if (mts == null || mts.Length == 0) return new string[]{};

            IEnumerable<string> candidates = new List<String>(mts);
            foreach (var mt in mts)
            {
                CompatibilityGroup group = getCompatibilityGroup(mt);
                if (group != null)
                    candidates = candidates.Union(group.gpServer.Concat(group.derivedServer));
            }

            return candidates.Where(x => !String.IsNullOrEmpty(x)).Distinct().ToArray();
        }

        /// <summary>
        /// Filters entries by MT ignoring case; with no filter it returns the stored array itself,
        /// not a copy, and with nothing loaded it returns an empty array.
        /// </summary>
        public SystemTypeEntry[] GetServerTypes(string[] mts = null)
        {
            if (_valueEntries != null && _valueEntries.Length > 0)
            {
                if (mts != null && mts.Length > 0)
                    return _valueEntries.Where(x => mts.Contains(x.MT, StringComparer.OrdinalIgnoreCase)).ToArray();
                else
                    return _valueEntries;
            }

            return new SystemTypeEntry[] { };
        }

        //
        // Version
        //
        public override string UpdateComponentName { get { return Path.GetFileNameWithoutExtension(ConfigFileName); } }
        public override string UpdateTitle { get { return "Evritra Server Types Mapping File"; } }
        public override string LocalFilePath { get { return Path.Combine(AppConfig.GetAppDataPath(), ConfigFileName); } }
        /// <summary>
        /// Wraps ParseFile's typed result as Object for the update base class; Load and RemoteLoad
        /// cast Item2 back to the group and entry tuple.
        /// </summary>
        public override Tuple<String, Object> parse(string filePath)
        {
            var result = ParseFile(filePath);
            return Tuple.Create(result.Item1, (Object)result.Item2);
        }
        /// <summary>
        /// The copy and the reload run under separate locks, and _cfLocker is released before Load
        /// takes it again. Only the local singleton is reloaded; if a Load is already running on
        /// it, this reload returns at once because of _isLoading.
        /// </summary>
        public override void replaceLocalFile(string srcFilePath)
        {
            lock (_cfLocker)
            {
                File.Copy(srcFilePath, LocalFilePath, true);
            }
            lock (_sgtnLocker)
            {
                if (_singleton != null)
                {
                    _singleton.Load();
                }
            }
        }

        /// <summary>
        /// Load file content in configFilePath and set its value to propeties.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static Tuple <String, Tuple <CompatibilityGroup[], SystemTypeEntry[]>> ParseFile(string filePath)
        {
            // The StreamReader is created outside the try, so a missing file throws its own
            // exception, while any error reading or parsing the JSON is replaced by
            // InvalidServerTypesException carrying the path.
            string version        = null;
            JArray jcg            = null;
            JArray jst            = null;
            using (var reader = new StreamReader(filePath))
            {
                try
                {
                    var json = JsonUtil.loadJObject(reader.ReadToEnd());
                    version    = JsonUtil.getStringValue (json, "version");
                    jst        = JsonUtil.getJArrayValue (json, "serverTypes");
                    jcg        = JsonUtil.getJArrayValue (json, "compatibilityGroup");
                }
                catch (Exception ex)
                {
                    throw new InvalidServerTypesException(filePath);
                }
            }

            CompatibilityGroup[] groups = null;
            if (jcg != null) {
                // Elements that are not objects are dropped, a missing gpServer or derivedServer
                // becomes an empty array, and every member is turned into a string with ToString.
                groups = jcg.Select(x =>
                    {
                        if (x is JObject)
                            return new CompatibilityGroup
                            {
                                name = JsonUtil.getStringValue(x, "name"),
                                gpServer = (JsonUtil.getJArrayValue(x, "gpServer") ?? new JArray()).Select(y => y.ToString()).ToArray(),
                                derivedServer = (JsonUtil.getJArrayValue(x, "derivedServer") ?? new JArray()).Select(y => y.ToString()).ToArray()
                            };

                        return null;
                    }
                ).Where(x => x != null).ToArray();
            }
            else { 
                groups = new CompatibilityGroup[] { };
            }

            SystemTypeEntry[] entries = null;
            if (jst != null)
            {
                // Entries without an "MT" property are dropped and other missing properties become
                // null; for example {"MT":"x1","Vendor":"V"} gives MT "x1", Vendor "V" and null
                // elsewhere. Properties are read under capitalized names, while ToJSON writes
                // lowercase keys.
                entries = jst.Select(
                    x =>
                    {
                        var obj = x as JObject;
                        if (obj != null && obj.Property("MT") != null)
                        {
                            return new SystemTypeEntry
                            {
                                MT = obj["MT"].ToString(),
                                Name = obj.Property("Name") != null ? obj["Name"].ToString() : null,
                                Vendor = obj.Property("Vendor") != null ? obj["Vendor"].ToString() : null,
                                Category = obj.Property("Category") != null ? obj["Category"].ToString() : null,
                                CategoryB = obj.Property("CategoryB") != null ? obj["CategoryB"].ToString() : null,
                                ServerType = obj.Property("ServerType") != null ? obj["ServerType"].ToString() : null,
                                Platform = obj.Property("Platform") != null ? obj["Platform"].ToString() : null
                            };
                        }
                        return null;
                    }).Where(x => x != null).ToArray();
            }
            else {
                entries = new SystemTypeEntry[] { };
            }

            // Version may be null when the file has no "version" value; missing arrays have
            // already been replaced by empty ones.
            return Tuple.Create(version, Tuple.Create(groups, entries));
        }
        //
        // singleton
        //
        private static ServerTypes _singleton = null;
        private static readonly object _sgtnLocker = new object();
        /// <summary>
        /// The instance is created and loaded inside the lock, so concurrent first callers wait
        /// until loading has finished.
        /// </summary>
        public static ServerTypes GetSingleton()
        {
            lock (_sgtnLocker)
            {
                if (_singleton == null)
                {
                    _singleton = new ServerTypes();
                    _singleton.Load();
                }
                return _singleton;
            }
        }
        //
        // Remote Server Configuration File
        //
        public void RemoteLoad(string path)
        {
            bool loading = false;
            try
            {
                lock (_loadingLocker)
                {
                    if (_isLoading) return;
                    _isLoading = loading = true;
                }
                lock (_cfLocker)
                {
                    if (!File.Exists(path))
                        throw new InvalidServerTypesException(path);
                    var parsedData    = parse(path);
                    var convertedData = parsedData.Item2 as Tuple<CompatibilityGroup[], SystemTypeEntry[]>;
                    _valueGroups      = convertedData.Item1;
                    _valueEntries     = convertedData.Item2; 
                }
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Fatal("Error while loading remote server support configuration file \"{0}\": {1}\n{2}", path, ex.Message, ex.StackTrace);
                throw;
            }
            finally
            {
                lock (_loadingLocker)
                {
                    if (loading) _isLoading = false;
                }
            }
        }

        private static ServerTypes _remoteSingleton = null;
        private static readonly object _remoteSgtnLocker = new object();
        /// <summary>
        /// The path is used only by the call that creates the instance; later calls return that
        /// same instance whatever path they pass.
        /// </summary>
        public static ServerTypes GetRemoteSingleton(string path)
        {
            lock (_remoteSgtnLocker)
            {
                if (_remoteSingleton == null)
                {
                    _remoteSingleton = new ServerTypes();
                    _remoteSingleton.RemoteLoad(path);
                }
                return _remoteSingleton;
            }
        }
    }


    [Serializable]
    public class InvalidServerTypesException : Exception
    {
        public InvalidServerTypesException(string filepath) : base(string.Format("Invalid server types configuration: {0}", filepath)) { }
    }
}
