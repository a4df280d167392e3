/*
 * Models update collections, each a set of definitions that tie machine types and OS values to
 * components and their fix IDs, and turns them into JSON for callers. Three static entry points
 * share one pattern: gather fix IDs from the definitions, look them up in UpdatesRepository, try
 * ESupport.DownloadSystemUpdate for those not found, then query the repository again.
 * VerifyUpdateCollections reports fix IDs that are missing or that lack machine types.
 * GetBestRecipes lists collections and their packages. GetApplicableUpdateCollections matches each
 * cached server's installed updates against the packages and renders, per server and collection,
 * which components are compliant and which fix applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Repository;
using Evritra.Server.Honolulu.Common.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.Server.Honolulu.Common
{
    /// <summary>
    /// A collection carries a name, an optional version, its definitions and per-server download
    /// errors. Its ToJSON can narrow the definitions it emits to a set of machine types.
    /// </summary>
    [Serializable]
    public class UpdateCollection : IJsonifiable
    {
        /// <summary>
        /// Keywords act as a filter in GetApplicableUpdateCollections: an installed entry counts
        /// for this component only if its Component text contains every keyword, ignoring case.
        /// With no keywords, every installed entry counts.
        /// </summary>
        [Serializable]
        public class Component
        {
            public string component { set; get; }

            public string[] keywords { set; get; }
            public string[] fixes { set; get; }

            /// <summary>
            /// Writes component and fixes every time; keywords are added only when there is at
            /// least one.
            /// </summary>
            public JObject ToJSON(params object[] args)
            {
                var jResult = new JObject()
                {
                    { "component", component },
                    { "fixes", new JArray(fixes) }
                };
                if (keywords != null && keywords.Length > 0)
                {
                    jResult["keywords"] = new JArray(keywords);
                }
                return jResult;
            }
        }

        /// <summary>
        /// Driver file versions for one fix ID. GetApplicableUpdateCollections copies these
        /// versions into the matching driver files of the repository packages and passes them to
        /// the whole-package match.
        /// </summary>
        [Serializable]
        public class Calibration : IJsonifiable
        {
            public string fixId { set; get; }
            public SystemUpdate.DriverFile[] driverFiles { set; get; }
            /// <summary>
            /// driverFiles must be non-null here, because the query enumerates it.
            /// </summary>
            public JObject ToJSON(params object[] args)
            {
                return new JObject()
                {
                    { "fixId", fixId },
                    { "driverFiles", new JArray(from x in driverFiles select x.ToJSON()) },
                };
            }
        }

        /// <summary>
        /// One variant of a collection, chosen for a server when its machineTypes contain the
        /// server's machine type and its OS list overlaps the OS values that apply to that server.
        /// </summary>
        [Serializable]
        public class Definition : IJsonifiable
        {
            public string[] machineTypes { set; get; }
            public string[] OS { set; get; }
            public UpdateCollection.Component[] components { set; get; }//the components are delivered by the update collection packages.
            public UpdateCollection.Calibration[] updatesCalibration { set; get; }
            public string[] descriptions { set; get; }
            public string[] fixesIgnored { set; get; }

            /// <summary>
            /// machineTypes, OS and components are always written, with components set to null when
            /// absent. updatesCalibration, descriptions and fixesIgnored appear only when
            /// non-empty.
            /// </summary>
            public JObject ToJSON(params object[] args)
            {
                var jResult = new JObject()
                {
                    { "machineTypes", new JArray(machineTypes) },
                    { "OS", new JArray(OS) },
                    { "components", this.components != null ? new JArray(from x in components select x.ToJSON()) : null }
                };

                if (this.updatesCalibration != null && this.updatesCalibration.Length > 0)
                {
                    jResult["updatesCalibration"] = JsonHelper.ToJArray(this.updatesCalibration);
                }

                if (this.descriptions != null && this.descriptions.Length > 0)
                { 
                    jResult["descriptions"] = new JArray(descriptions); 
                }
                if (this.fixesIgnored != null && this.fixesIgnored.Length > 0)
                {
                    jResult["fixesIgnored"] = new JArray(fixesIgnored);
                }
                return jResult;
            }
        }

        /// <summary>
        /// The result for one collection on one server: the components chosen and sorted for
        /// display, plus fixesIgnored copied from the definition that matched.
        /// </summary>
        [Serializable]
        public class RenderedCollection : IJsonifiable
        {
            /// <summary>
            /// Pairs one installed entry with the fix ID offered for it and a compliance flag. The
            /// installed and target versions are computed only when the component is first
            /// serialized.
            /// </summary>
            [Serializable]
            public class RenderedComponent : IJsonifiable
            {
                /// <summary>
                /// Null means the versions are not yet computed. After the first ToJSON both hold
                /// strings, so later calls skip the repository lookup.
                /// </summary>
                private string installedVersion;
                private string targetVersion;

                public string componentName { set; get; }
                public InstalledSystemUpdate installed { set; get; }
                public string fixID { set; get; }
                public bool complianceStatus { set; get; }
                public JObject ToJSON(params object[] args)
                {
                    // Both fields are set to empty before the lookup. If the lookup throws, the
                    // next call finds non-null values and emits empty versions instead of
                    // retrying.
                    if (this.installedVersion == null || this.targetVersion == null) // get installedVersion, targetVersion
                    {
                        this.installedVersion = String.Empty;
                        this.targetVersion = String.Empty;
                        // fixID is passed as stored. For components built in
                        // GetApplicableUpdateCollections it may be empty or take the parent/child
                        // form.
                        var updates = UpdatesRepository.GetUpdatePackagesByFixIDs(new[] { this.fixID });
                        if (updates == null || updates.Length == 0)
                        {
                            throw new Exception($"Cannot find {this.fixID} in update repository");
                        }
                        // When several packages match, only the first is used to derive the
                        // version pair.
                        var update = updates[0];

                        // Item1 of the returned pair becomes installedVersion and Item2 becomes
                        // targetVersion.
                        var versionPair = SystemUpdate.GetMatchedInstalledTargetVersion(this.installed, update);
                        this.installedVersion = versionPair.Item1;
                        this.targetVersion = versionPair.Item2;
                    }
                    return new JObject()
                    {
                        { "componentName", componentName },
                        { "installed", installed != null ? installed.ToJSON() : null },
                        { "fixID", fixID },
                        { "complianceStatus", complianceStatus },
                        { "installedVersion", installedVersion },
                        { "targetVersion", targetVersion }
                    };
                }
            }

            public string collectionName { set; get; }
            public RenderedCollection.RenderedComponent[] components { set; get; }

            public string[] fixesIgnored { set; get; }

            /// <summary>
            /// collectionName is always written; components and fixesIgnored are written as null
            /// when absent, not omitted.
            /// </summary>
            public JObject ToJSON(params object[] args)
            {
                var jResult = new JObject()
                {
                    { "collectionName", collectionName }
                };
                jResult.Add("components", components != null ? JsonHelper.ToJArray(components) : null);
                jResult.Add("fixesIgnored", fixesIgnored != null ? new JArray(fixesIgnored) : null);
                return jResult;
            }
        }

        /// <summary>
        /// GetApplicableUpdateCollections uses name, compared case-sensitively, to keep only one
        /// copy of each collection in its output.
        /// </summary>
        public string name { set; get; }
        public string version { set; get; }
        public Definition[] definitions { set; get; }

        /// <summary>
        /// In GetApplicableUpdateCollections this is set on a per-server copy when some of the
        /// definition's fix IDs could not be downloaded: a header line followed by those IDs.
        /// </summary>
        public string[] errors { get; set; }

        //Record the BR release date which can be used to show "Published" on UI (Retrieve Updates).
        private DateTime _releaseDateUTC;
        /// <summary>
        /// Stays DateTime.MinValue until setReleaseDate parses a value.
        /// </summary>
        public DateTime releaseDateUTC 
        { 
            get
            {
                return this._releaseDateUTC;
            }
        }

        /// <summary>
        /// Parses with the invariant culture and AdjustToUniversal, so an input carrying an offset
        /// is shifted to UTC, and the result is marked as Utc. Unparsable or null input is logged
        /// as a warning and leaves the previous value unchanged.
        /// </summary>
        public void setReleaseDate(string utc)
        { 
            try
            {
                this._releaseDateUTC = DateTime.SpecifyKind(DateTime.Parse(utc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal), DateTimeKind.Utc);
            }
            catch (Exception e) 
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn(String.Format("Failure at setReleaseDate: {0}. {1}", utc, e.Message));
            }
        }

        /// <summary>
        /// machineTypes is non-null only when the args array itself is a string[], which happens
        /// when a string[] is passed directly as the params array. In every other case the filter
        /// is off and all definitions are written.
        /// </summary>
        public JObject ToJSON(params object[] args)
        {
            var machineTypes = args as string[];
            var jResult = new JObject()
            {
                { "name", name }
            };
            // The "u" format writes universal sortable time ending in Z. A date never set appears
            // as DateTime.MinValue.
            jResult.Add("releaseDateUTC", this.releaseDateUTC.ToString("u"));
            // A definition is kept when there is no filter or it shares at least one machine type
            // with it, ignoring case. Example: filter ["ab"] keeps a definition listing ["AB",
            // "CD"].
            jResult.Add("definitions", definitions == null ? null : new JArray(this.definitions.Where(x=> 
                    (machineTypes == null || machineTypes.Length == 0 || 
                    x.machineTypes.Intersect(machineTypes, StringComparer.OrdinalIgnoreCase).Count() > 0)).Select(x => x.ToJSON())));
            jResult.Add("errors", this.errors != null ? new JArray(errors) : null);

            // version is omitted when null or empty.
            if (!String.IsNullOrEmpty(version))
            {
                jResult["version"] = version;
            }
            return jResult;
        }

        /// <summary>
        /// Returns one JSON entry per problem found, so an empty array means every fix ID was found
        /// and covers all the definition's machine types. definitions, components and fixes must
        /// all be non-null, since they are enumerated without checks.
        /// </summary>
        public static JArray VerifyUpdateCollections(UpdateCollection[] collectionCandidates)
        {

            // Flattens all definitions, then their components, then their fix IDs. String Union is
            // case-sensitive, so IDs that differ only in case stay separate. The lookup below
            // compares ignoring case.
            var fixIDsFromCollections = collectionCandidates.Aggregate(new Definition[0], (r, c) => r = r.Union(c.definitions).ToArray())
                                                            .Aggregate(new UpdateCollection.Component[0], (r, d) => r = r.Union(d.components).ToArray())
                                                            .Aggregate(new string[0], (r, c) => r = r.Union(c.fixes).ToArray())
                                                            .Distinct()
                                                            .ToArray();
            var updates = UpdatesRepository.GetUpdatePackagesByFixIDs(fixIDsFromCollections);
            var fixIDsFound = updates.Select(x => x.FixId);
            // A fix ID needs downloading when no repository package has it as FixId, compared
            // ignoring case.
            var fixIDsToDownload = fixIDsFromCollections.Where(x => !fixIDsFound.Contains(x, StringComparer.OrdinalIgnoreCase)).ToArray();

            if (fixIDsToDownload != null && fixIDsToDownload.Length > 0)
            {
                try
                {
                    // The result is discarded and any exception is swallowed. The checks below
                    // query the repository again for each fix ID rather than reuse the earlier
                    // result.
                    var downloaded = ESupport.DownloadSystemUpdate(fixIDsToDownload);
                }
                catch (Exception e)
                {
                }
            }

            // Each entry holds the collection name, the definition's machine types, the fix ID and
            // a message.
            var invalidFixIDs = new List<Tuple<string, string[], string, string>>();

            foreach (var collection in collectionCandidates)
            {                                
                foreach (var definition in collection.definitions)
                {
                    foreach (var component in definition.components)
                    {
                        foreach (var fixID in component.fixes)
                        {
                            // Only the first package returned for a fix ID is checked against the
                            // machine types.
                            var candidates = UpdatesRepository.GetUpdatePackagesByFixIDs(new[] { fixID });
                            if (candidates.Length == 0)
                            {
                                invalidFixIDs.Add(Tuple.Create(collection.name, definition.machineTypes, fixID, "Invalid fix ID or the update package was not found"));
                                continue;
                            }

                            // Collects the definition's machine types that have no entry in the
                            // package's MtOsArch, whose Item1 is compared as the machine type.
                            // Example: definition [A, B] and a package listing only A yields [B].
                            // Each fix gets one entry per definition, naming all missing types.
                            var mtsNoSupportOS = (from x in definition.machineTypes
                                                    let candidateMachineTypes = (from y in candidates[0].MtOsArch
                                                                                where y.Item1.Equals(x, StringComparison.OrdinalIgnoreCase)
                                                                                select y.Item2)
                                                                                    .ToArray()
                                                where candidateMachineTypes.Length == 0
                                                select x).ToArray();
                            if (mtsNoSupportOS.Length > 0)
                            {
                                invalidFixIDs.Add(Tuple.Create(collection.name, definition.machineTypes, fixID, $"The machine types are not included in the update metadata: {String.Join(", ", mtsNoSupportOS)}"));
                            }
                        }
                    }
                }
            }
            return new JArray(from x in invalidFixIDs select new JObject()
            {
                { "collectionName", x.Item1 },
                { "machineTypes", new JArray(x.Item2) },
                { "fixID", x.Item3 },
                { "message", x.Item4 }
            });
        }

        /// <summary>
        /// Servers whose UUID has no installed-update cache are left out. Each remaining server is
        /// matched against each collection's first fitting definition. The output holds a
        /// per-server list of rendered collections, the collections used (filtered by the servers'
        /// machine types), the packages involved and an optional message about unsupported host
        /// OSes. osType decides which OS list firmware packages must match, and it applies to all
        /// servers alike.
        /// </summary>
        public static JObject GetApplicableUpdateCollections(UpdateCollection[] collectionCandidates,
                                                             string[] serverUUIDs, string osType)
        {
            LoggerWacPlugin.GetSingleton().Logger.Debug($"GetApplicableUpdateCollections =>");
            string message = String.Empty;
            // servers maps a server UUID to its rendered collections. ddrsFromBR gathers the
            // matched packages that have a Parent, so they appear in the updates output next to
            // the repository packages.
            var servers = new Dictionary<string, List<RenderedCollection>>();
            var collections = new List<UpdateCollection>();
            var ddrsFromBR = new List<UpdatePackage>();
            //only collect installed info once for each server.
            var serversInfo = serverUUIDs.Where(x => InstalledSystemUpdate.GetCacheThreadSafe(x) != null)
                                         .ToDictionary(x => x, x => InstalledSystemUpdate.GetCacheThreadSafe(x));

            // Runs on the collected installed data before machine types and host OSes are derived
            // from it.
            SystemUpdate.FilterInstalled(serversInfo);

            // The distinct machine types of the cached servers. They filter the definitions and
            // are passed as the filter when collections and updates are serialized.
            var MTs = serversInfo.Select(x => x.Value.mt).Distinct().ToArray();

            var hostOSes = serversInfo.Where(x => x.Value.hostOS != null)
                                      .Select(y => UpdatePackage.OperatingSystemOptions.ParseOsType(y.Value.hostOS))
                                      .Distinct()
                                      .ToList();

            // Captions serve only to build the message below.
            var hostOsCaption = serversInfo.Where(x => !String.IsNullOrEmpty(x.Value.hostOsCaption))
                                           .Select(y => y.Value.hostOsCaption)
                                           .Distinct()
                                           .ToArray();

            // The Linux option is always added, so a definition listing it passes the OS filter
            // whatever the host OSes are.
            hostOSes.Add(UpdatePackage.OperatingSystemOptions.OsLinux);

            // definitions match the servers' machine types; filteredDefinitions must also overlap
            // the host OSes. Only filteredDefinitions contribute fix IDs to download.
            var definitions = collectionCandidates.Aggregate(new Definition[0], (r, c) => r = r.Union(c.definitions).ToArray())
                                 .Where(d => d.machineTypes.Intersect(MTs, StringComparer.OrdinalIgnoreCase).Count() > 0).ToArray();
            var filteredDefinitions = definitions.Where(d => d.OS.Intersect(hostOSes).Count() > 0).ToArray();

            // BR supports MT but NOT support host OS
            if (definitions.Length > 0 && !definitions[0].OS.Contains(UpdatePackage.OperatingSystemOptions.OsLinux)
                                     && filteredDefinitions.Length == 0)
            {
                // Set only when the first matching definition, in collection order, does not list
                // the Linux option and no definition passes the OS filter. Other definitions' OS
                // lists are not checked.
                message = $"Best Recipe for {String.Join(",", MTs)} does not support {String.Join(",", hostOsCaption)}";
            }

            var fixIDsFromCollections = filteredDefinitions.Aggregate(new UpdateCollection.Component[0], (r, d) => r = r.Union(d.components).ToArray())
                                 .Aggregate(new string[0], (r, c) => r = r.Union(c.fixes).ToArray())
                                 .Distinct()
                                 .ToArray();
            var updates = UpdatesRepository.GetUpdatePackagesByFixIDs(fixIDsFromCollections);
            // Materialized here, unlike the similar lookups in the other methods, because it is
            // passed to the download call below.
            var fixIDsFound = updates.Select(x => x.FixId).ToArray();
            var fixIDsToDownload = fixIDsFromCollections.Where(x => !fixIDsFound.Contains(x, StringComparer.OrdinalIgnoreCase)).ToArray();
            // Stays null when nothing needed downloading. The per-collection error step below then
            // does nothing.
            string[] fixIDsNotDownloaded = null;

            // pre-cache update fix ids that are cached.
            try
            {
                // Runs for the fix IDs already found. The result is unused and a failure is
                // silently ignored.
                var cachedFixIDs = ESupport.DownloadSystemUpdate(fixIDsFound);
            }
            catch (Exception e)
            {
            }

            // A failed download is logged and leaves downloaded null. Every requested ID then
            // counts as not downloaded. Example: missing [A, B], download returns only A, giving
            // fixIDsNotDownloaded [B].
            if (fixIDsToDownload != null && fixIDsToDownload.Length > 0)
            {
                UpdatePackage[] downloaded = null;
                try
                {
                    downloaded = ESupport.DownloadSystemUpdate(fixIDsToDownload);
                }
                catch (Exception e)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn($"Failed to download update packages: {String.Join(", ", fixIDsToDownload)}  -- {e.Message}");
                }

                var fixIDsDownloaded = downloaded?.Select(x => x.FixId);
                fixIDsNotDownloaded = fixIDsToDownload.Where(x => fixIDsDownloaded == null || !fixIDsDownloaded.Contains(x, StringComparer.OrdinalIgnoreCase)).ToArray();

                if (fixIDsNotDownloaded != null && fixIDsNotDownloaded.Length > 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn($"Failed to download update packages: {String.Join(", ", fixIDsNotDownloaded)}");
                }
            }

            foreach (var server in serversInfo)
            {
                LoggerWacPlugin.GetSingleton().Logger.Debug($"Target server: {server.Key}");
                // Firmware packages qualify only if an OS in their MtOsArch is in this list. It is
                // the Windows list unless osType equals the Linux option, ignoring case.
                string[] fwOsTypes = UpdatePackage.OperatingSystemOptions.Windows;
                if (osType != null && osType.Equals(UpdatePackage.OperatingSystemOptions.OsLinux, StringComparison.OrdinalIgnoreCase))
                {
                    fwOsTypes = UpdatePackage.OperatingSystemOptions.Linux;
                }

                // The Linux option always applies; the server's host OS is added when known.
                var applicableOSes = new List<string>() { UpdatePackage.OperatingSystemOptions.OsLinux };
                if (!String.IsNullOrEmpty(server.Value.hostOS))
                {
                    applicableOSes.Add(UpdatePackage.OperatingSystemOptions.ParseOsType(server.Value.hostOS));
                }

                foreach (var c in collectionCandidates)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Debug($"Update collection: {c.name}");
                    // A shallow copy, so replacing definitions or errors affects only this
                    // server's copy. The Definition objects are still shared with the input.
                    var collection = (UpdateCollection)(c.MemberwiseClone());
                    // Only the first definition that fits the server's machine type and OSes is
                    // used; later ones are ignored.
                    var definition = collection.definitions.FirstOrDefault(x => x.machineTypes.Contains(server.Value.mt, StringComparer.OrdinalIgnoreCase) && x.OS.Intersect(applicableOSes).Count() > 0);
                    if (definition != null)
                    {
                        // The copy exposes only the chosen definition, so the collections output
                        // lists just that one.
                        collection.definitions = new[] { definition };

                        // handle Calibration for driver files.
                        if (definition.updatesCalibration != null)
                        {                            
                            // For each calibrated driver file with a non-empty version, the
                            // version is written into every driver file with the same name,
                            // ignoring case, in the packages returned for that fix ID. Driver
                            // files with an empty version are left as they are.
                            foreach (var calibration in definition.updatesCalibration)
                            {
                                //use iteratity of arrays. best performance for small array
                                //Typically there are not many updates/fixids in the collection.
                                var updatePackagesCa = UpdatesRepository.GetUpdatePackagesByFixIDs(new[] { calibration.fixId });
                                foreach (var df in calibration.driverFiles)
                                {
                                    if (!String.IsNullOrEmpty(df.version))
                                    {
                                        foreach (var up in updatePackagesCa)
                                        {
                                            foreach (var updateDriverFile in up.DriverFiles)
                                            {
                                                if (!String.IsNullOrEmpty(updateDriverFile.name)
                                                    && updateDriverFile.name.Equals(df.name, StringComparison.OrdinalIgnoreCase))
                                                { 
                                                    updateDriverFile.version = df.version;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // if fix id still not available, just log them into collection.errors
                        if (fixIDsNotDownloaded != null && fixIDsNotDownloaded.Length > 0)
                        {
                            // Keeps only this definition's fix IDs that failed to download, so
                            // each server copy lists just the failures relevant to it.
                            var fixIDsErrors = definition.components.Aggregate(new string[0], (r, cp) => r = r.Union(cp.fixes).ToArray())
                                                                    .Distinct()
                                                                    .Where(x => fixIDsNotDownloaded.Contains(x, StringComparer.OrdinalIgnoreCase)).ToArray();
                            if (fixIDsErrors != null && fixIDsErrors.Length > 0)
                            {
                                var errors = new List<string>();
                                errors.Add("Failed to download update packages.");
                                errors.AddRange(fixIDsErrors);
                                collection.errors = errors.ToArray();
                            }
                        }

                        // The first server copy stored under a name wins. Its chosen definition
                        // and errors are what the collections output shows, even when later
                        // servers matched a different definition.
                        if (!collections.Any(x => x.name.Equals(collection.name)))
                        {
                            collections.Add(collection);
                        }

                        var selected = new List<RenderedCollection.RenderedComponent>();
                        
                        //select the fw/dd component that to offer to user
                        foreach (var component in definition.components)
                        {
                            // Each component is judged on its own: its packages are matched
                            // against the server's installed entries, and the results go into
                            // selected.
                            LoggerWacPlugin.GetSingleton().Logger.Debug($"Update component: {component.component}");
                            var componentUpdates = UpdatesRepository.GetUpdatePackagesByFixIDs(component.fixes);
                            // Firmware packages must be non-driver and name an OS from fwOsTypes.
                            // Driver packages are taken regardless of OS.
                            var fwUpdates = componentUpdates.Where(x => !x.IsDriver() && 
                                                                x.MtOsArch.Count(mo => fwOsTypes.Contains(mo.Item2, StringComparer.OrdinalIgnoreCase)) > 0).ToArray();
                            var ddUpdates = componentUpdates.Where(x => x.IsDriver()).ToArray();

                            // Driver may come from different serial numbers.
                            var candidates = new List<UpdatePackage>();
                            // Firmware packages come before drivers, so firmware matches are found
                            // first for each installed entry.
                            if (fwUpdates != null && fwUpdates.Length > 0) { candidates.AddRange(fwUpdates); }
                            if (ddUpdates != null && ddUpdates.Length > 0) { candidates.AddRange(ddUpdates); }

                            // Each entry holds the package (or its matched micro update), the
                            // installed entry it matched and the match result.
                            var fwCandidates = new List<Tuple<UpdatePackage, Tuple<InstalledSystemUpdate, MatchResult>>>();
                            var ddCandidates = new List<Tuple<UpdatePackage, Tuple<InstalledSystemUpdate, MatchResult>>>();

                            foreach (var candidate in candidates)
                            {
                                if (!candidate.IsValidForServer(server.Key)) { continue; }
                                // The driverFiles of the calibration entry whose fixId equals this
                                // package's FixId, ignoring case, or null. Only whole-package
                                // matching uses it.
                                SystemUpdate.DriverFile[] calibration = null;
                                if (definition.updatesCalibration != null)
                                {
                                    var calibrationEntry = definition.updatesCalibration.FirstOrDefault(x =>x.fixId.Equals(candidate.FixId, StringComparison.OrdinalIgnoreCase));
                                    if (calibrationEntry != null)
                                    { 
                                        calibration = calibrationEntry.driverFiles;
                                    }                                    
                                }

                                // For fix IDs containing _chipset, a synthetic installed entry
                                // stands in for the driver. It collects the driver files of every
                                // matching installed entry, while chipsetMR keeps the best result
                                // seen. Invalid means no match yet.
                                InstalledSystemUpdate installedChipset = null;
                                var chipsetMR = MatchResult.Invalid;

                                if (candidate.FixId.IndexOf("_chipset", StringComparison.OrdinalIgnoreCase) > -1)
                                {
                                    // The prefix check chooses between the two component names and
                                    // software IDs set below.
                                    bool isIntelChipset = !candidate.FixId.StartsWith("amd-", StringComparison.OrdinalIgnoreCase);
                                // create intel chipset driver as installed update. This way to avoid checking osType in pack.json file.
                                    installedChipset = new InstalledSystemUpdate()
                                    {
                                        Component = isIntelChipset? "Intel Chipset Driver": "AMD Chipset Driver",
                                        hardwareID = null,
                                        Type = UpdatePackage.TypeOptions.Driver,
                                        Category = UpdatePackage.TypeOptions.Driver,
                                        Version = String.Empty,
                                        Build = String.Empty,
                                        softwareID = isIntelChipset ? "intel_chipset" : "amd_chipset"
                                    };
                                }

                                // Only installed entries that pass the component's keyword filter
                                // are matched against the candidate.
                                server.Value.Installed.ForEach(x =>
                                {
                                    if (component.keywords == null || component.keywords.Length == 0 ||
                                        component.keywords.All(kw => x.Component.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0))
                                    {
                                        var mr = MatchResult.Invalid;
                                        var candidateMicro = candidate;
                                        // FQRU, Legacy and Labrador packages without micro updates
                                        // are matched as a whole, with calibration. Otherwise each
                                        // micro update is tried in order without calibration, and
                                        // the first valid one replaces candidateMicro. If none is
                                        // valid, mr holds the last micro update's result.
                                        if (candidate.Flavor == UpdatePackageFlavor.FQRU || candidate.Flavor == UpdatePackageFlavor.Legacy
                                                || (candidate.Flavor == UpdatePackageFlavor.Labrador && candidate.MicroUpdates.Count == 0))
                                        {
                                            mr = SystemUpdate.MatchSystemUpdate(x, candidate, calibration);
                                        }
                                        else
                                        {
                                            foreach (var micro in candidate.MicroUpdates)
                                            {
                                                mr = SystemUpdate.MatchSystemUpdate(x, micro);
                                                if (SystemUpdate.IsValid(mr))
                                                {
                                                    candidateMicro = micro;
                                                    break;
                                                }
                                            }
                                        }

                                        if (SystemUpdate.IsValid(mr))
                                        {
                                            if (candidate.IsDriver())
                                            {
                                                if (installedChipset != null)
                                                {
                                                    foreach (var d in x.DriverFiles) { installedChipset.addDriverFile(d); }
                                                    // Ranking: CompleteApplicable always replaces;
                                                    // Inapplicable replaces Invalid or Applicable;
                                                    // Applicable replaces only Invalid. Example: results
                                                    // Applicable, Inapplicable, Applicable end as
                                                    // Inapplicable, and a later CompleteApplicable would
                                                    // replace that.
                                                    if (mr == MatchResult.CompleteApplicable ||
                                                        (mr == MatchResult.Inapplicable && (chipsetMR == MatchResult.Invalid || chipsetMR == MatchResult.Applicable)) ||
                                                        (mr == MatchResult.Applicable && chipsetMR == MatchResult.Invalid))
                                                    {
                                                        chipsetMR = mr;
                                                    }
                                                }
                                                else
                                                {
                                                    // Non-chipset drivers are recorded once for each
                                                    // matching installed entry.
                                                    ddCandidates.Add(Tuple.Create(candidateMicro, Tuple.Create(x, mr)));
                                                }
                                            }
                                            else
                                            {
                                                fwCandidates.Add(Tuple.Create(candidateMicro, Tuple.Create(x, mr)));
                                            }
                                            LoggerWacPlugin.GetSingleton().Logger.Debug($"Matched installed component: {x.Component} <--> {candidateMicro.FixId}");
                                        }
                                    }
                                });
                                // The chipset package adds at most one driver candidate, made from
                                // the synthetic entry and its best result.
                                if (installedChipset != null && SystemUpdate.IsValid(chipsetMR))
                                {
                                    ddCandidates.Add(Tuple.Create(candidate, Tuple.Create(installedChipset, chipsetMR)));
                                }
                            }

                            // Used when firmware matched but no driver did, although the component
                            // has driver packages. The FQRU driver with the highest version by
                            // MiscUtil.compareVersion is offered as Applicable, once for each
                            // firmware match and under that firmware's component name.
                            if (fwCandidates.Count > 0 && ddCandidates.Count == 0 && ddUpdates != null && ddUpdates.Length > 0)
                            {
                                UpdatePackage universalDDreInstalled = null;
                                foreach (var ddFix in ddUpdates)
                                {
                                    if (ddFix.Flavor == UpdatePackageFlavor.FQRU)
                                    {
                                        if (universalDDreInstalled == null || MiscUtil.compareVersion(ddFix.Version, universalDDreInstalled.Version) > 0)
                                        {
                                            universalDDreInstalled = ddFix;
                                        }
                                    }
                                }

                                if (universalDDreInstalled != null)
                                {
                                    fwCandidates.ForEach(x =>
                                    {
                                        ddCandidates.Add(Tuple.Create(universalDDreInstalled, Tuple.Create(new InstalledSystemUpdate()
                                        {
                                            Component = x.Item2.Item1.Component,
                                            Category = universalDDreInstalled.Category,
                                            Type = universalDDreInstalled.Type
                                        }, MatchResult.Applicable)));
                                    });
                                }
                                else
                                {
                                    // Only a warning is logged, and errors raised while logging
                                    // are swallowed. No driver is offered for this component.
                                    try {
                                        LoggerWacPlugin.GetSingleton().Logger.Warn($"There is something wrong. Cannot find the matched driver for fw component {String.Join(", ", fwCandidates.Select(x => x.Item2.Item1.Component).ToArray())}");
                                    } catch
                                    {
                                    }
                                }
                            }

                            if (fwCandidates.Count > 0) {
                                // Micro updates, the packages with a Parent, are kept so the
                                // updates output includes them along with the repository packages.
                                ddrsFromBR.AddRange(fwCandidates.Select(x => x.Item1).Where(y => y.Parent != null));
                                fwCandidates.ForEach(x =>
                                {
                                    var mr = x.Item2;
                                    // For entries where IsXFirmware is true, an installed entry
                                    // and a collection component must agree on whether "BACKUP"
                                    // appears in the name. The check uses IndexOf > 0, so "BACKUP"
                                    // at the very start does not count. Example: installed "Foo
                                    // BACKUP" under component "Foo" is skipped.
                                    if (mr.Item1.IsXFirmware())
                                    {
                                        bool componentIsBackup = mr.Item1.Component.IndexOf("BACKUP", StringComparison.OrdinalIgnoreCase) > 0;
                                        bool isBackup = component.component.IndexOf("BACKUP", StringComparison.OrdinalIgnoreCase) > 0 ;
                                        if (componentIsBackup != isBackup) { return; }
                                    }

                                    // A micro update's fixID is rendered as parent/child.
                                    // complianceStatus is true when the match is valid but not
                                    // applicable, meaning nothing is left to install.
                                    selected.Add(new RenderedCollection.RenderedComponent()
                                    {
                                        componentName = mr.Item1.Component,
                                        installed = mr.Item1,
                                        fixID = SystemUpdate.IsValid(mr.Item2) ? (x.Item1.Parent == null ? x.Item1.FixId: x.Item1.Parent.FixId + "/" + x.Item1.FixId)  : String.Empty,
                                        complianceStatus = SystemUpdate.IsValid(mr.Item2) ? !SystemUpdate.IsApplicable(mr.Item2) : true
                                    });
                                });
                            }

                            // driver can come from FW update or standalone driver set
                            if (ddCandidates.Count > 0)
                            { 
                                // FW updates should contains driver as well.
                                if (candidates.All(x => x.IsDriver()) || fwCandidates.Count > 0)
                                {
                                    // Drivers are rendered only when the component has only driver
                                    // packages or some firmware matched. Otherwise the driver
                                    // candidates are dropped.
                                    ddrsFromBR.AddRange(ddCandidates.Select(x => x.Item1).Where(y => y.Parent != null));

                                    // use workaround if no FW component found. E.g., ddre or any DD updates available in update server.
                                    var fwComponentName = fwCandidates.Count > 0? fwCandidates[0].Item2.Item1.Component: null;
                                    // Drivers are shown under the first firmware match's component
                                    // name when there is one, so they group with it. Otherwise
                                    // each keeps its installed entry's name.
                                    ddCandidates.ForEach(x =>
                                    {
                                        var mr = x.Item2;
                                        var driverSelectedAs = String.IsNullOrEmpty(fwComponentName)? mr.Item1.Component : fwComponentName;
                                        selected.Add(new RenderedCollection.RenderedComponent()
                                        {
                                            componentName = driverSelectedAs,
                                            installed = mr.Item1,
                                            fixID = SystemUpdate.IsValid(mr.Item2) ? (x.Item1.Parent == null ? x.Item1.FixId: x.Item1.Parent.FixId + "/" + x.Item1.FixId): String.Empty,
                                            complianceStatus = SystemUpdate.IsValid(mr.Item2) ? !SystemUpdate.IsApplicable(mr.Item2) : true
                                            
                                        });
                                    });
                                }
                            }
                            
                        }

                        // Sorting keys come from the component name and the installed entry's
                        // Category and Type. Every rendered component built above has installed
                        // set.
                        var components = ComponentSorter<RenderedCollection.RenderedComponent>.Sort(selected.Select(x => new ComponentSorter<RenderedCollection.RenderedComponent>(x.componentName, x.installed.Category, x.installed.Type, x)).ToArray());

                        if (!servers.ContainsKey(server.Key))
                        {
                            servers.Add(server.Key, new List<RenderedCollection>());
                        }
                        // A server gets one rendered collection for each collection whose
                        // definition fits it, even when no component was selected.
                        servers[server.Key].Add(new RenderedCollection()
                        {
                            collectionName = collection.name,
                            components = components,
                            fixesIgnored = definition.fixesIgnored
                        });
                    }
                }
            }

            // The repository is queried again after the downloads, then combined with the micro
            // updates using LINQ Union.
            var updatesInRepo = UpdatesRepository.GetUpdatePackagesByFixIDs(fixIDsFromCollections);
            var packages = updatesInRepo.Union(ddrsFromBR).ToArray();

            // collections and updates are serialized with the servers' machine types as a filter.
            // message is empty unless the host-OS check above set it.
            return new JObject()
            {
                { "servers", new JArray((from x in servers
                                         select new JObject() {
                                         { "uuid", x.Key },
                                         { "applicableCollections", new JArray(from y in x.Value select y.ToJSON()) }
                                         })) },
                { "collections", JsonHelper.ToJArray(collections.ToArray(), args: MTs) },
                { "updates", new JArray(from x in packages select x.ToJSON(MTs))},
                { "message", message}
            };
        }


        /// <summary>
        /// A null or empty serverMTs disables machine-type filtering. Otherwise only collections
        /// with a matching definition are returned, and fix IDs come only from matching
        /// definitions. Missing fix IDs are downloaded before the packages are serialized, and
        /// servers is always null.
        /// </summary>
        public static JObject GetBestRecipes(UpdateCollection[] BRs, string[] serverMTs = null)
        {
            var collections = BRs.Where(c => serverMTs == null || serverMTs.Length == 0 || c.definitions.Any(d => d.machineTypes.Intersect(serverMTs, StringComparer.OrdinalIgnoreCase).Count() > 0)).ToArray();
            var fixIDsFromCollections = BRs.Aggregate(new Definition[0], (r, c) => r = r.Union(c.definitions).ToArray())
                                 .Where(d => serverMTs == null || serverMTs.Length == 0 || d.machineTypes.Intersect(serverMTs, StringComparer.OrdinalIgnoreCase).Count() > 0).ToArray()
                                 .Aggregate(new UpdateCollection.Component[0], (r, d) => r = r.Union(d.components).ToArray())
                                 .Aggregate(new string[0], (r, c) => r = r.Union(c.fixes).ToArray())
                                 .Distinct()
                                 .ToArray();
            var updates = UpdatesRepository.GetUpdatePackagesByFixIDs(fixIDsFromCollections);
            var fixIDsFound = updates.Select(x => x.FixId);
            var fixIDsToDownload = fixIDsFromCollections.Where(x => !fixIDsFound.Contains(x, StringComparer.OrdinalIgnoreCase)).ToArray();
            if (fixIDsToDownload != null && fixIDsToDownload.Length > 0)
            {
                try
                {
                    var downloaded = ESupport.DownloadSystemUpdate(fixIDsToDownload);
                    // updates is reloaded only when the download call returns without throwing. On
                    // failure, the packages from the first lookup are returned.
                    updates = UpdatesRepository.GetUpdatePackagesByFixIDs(fixIDsFromCollections);
                }
                catch (Exception e)
                {
                }
            }

            // The packages are serialized with serverMTs as a filter, so the caller receives only
            // the data relevant to those machine types.
            return new JObject()
            {
                { "servers", null },
                { "collections", JsonHelper.ToJArray(collections, args: serverMTs) },
                { "updates", JsonHelper.ToJArray(updates, 10, 30, serverMTs) }
            };
        }
    }
}
