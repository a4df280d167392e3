// Part of the support-site stand-in (Program.cs): the vendor's ContentService SearchDrivers query as 001 ESupport.cs
// sends it, answered from the update packages in the site's folder, read with 001's own parser (UpdatesRepository,
// UpdatePackage): <fixid>.xml or <fixid>_index.json (+ _inventory.json, _signature.json, roll-ups' "micro" folder)
// and their payloads. Request: QueryType (SUP: single update packages, the only kind served), FixIds, TargetInfos
// (MachineType, OperatingSystem), IsIncludeData (payload files), IsIncludeMetaData (install files), IsIncludeRequisites
// (add the packages the selected ones require), SelectSupersedes (non-zero: leave out packages a newer selected one
// of their component supersedes). Answer: ResultCode, Message, Data (one entry a package, as FixPackage.parseFromJObject
// reads it: each file's Type Fix/InstallXML/InstallJSON, download URL, Size and SHA-1 FileHash) and FixIdsNotFound.
// A file's Size is the one its package's signature declares (JSON packages), else its length: a file that differs
// from what its package declares is a corrupt download.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Repository;
using Evritra.Server.Honolulu.Common.Utility;
using Newtonsoft.Json.Linq;

namespace SupportSite
{
    internal class Catalog
    {
        private readonly string _folder;
        private readonly string _downloadUrl;

        public Catalog(string folder, string downloadUrl)
        {
            _folder = folder;
            _downloadUrl = downloadUrl;
        }

        public static JObject Error(string message)
        {
            return new JObject { ["ResultCode"] = 1, ["Message"] = message, ["Data"] = new JArray(), ["FixIdsNotFound"] = new JArray() };
        }

        public JObject Search(JObject request)
        {
            string queryType = (string)request["QueryType"];
            if (!"SUP".Equals(queryType, StringComparison.OrdinalIgnoreCase))
            {
                return Error(string.Format("QueryType {0} is not served: the site holds single update packages (SUP)", queryType));
            }

            UpdatePackage[] packages = Directory.Exists(_folder) ? UpdatesRepository.GetUpdatePackages(null, null, _folder) : new UpdatePackage[0];
            var components = UpdatePackage.GroupByComponent(packages);
            IEnumerable<UpdatePackage> candidates = packages;
            if (request["TargetInfos"] is JArray targets)
            {
                candidates = packages.Where(p => targets.Any(t => p.IsValid(_values(t["MachineType"]), _values(t["OperatingSystem"])))).ToArray();
            }

            var selected = new List<UpdatePackage>();
            var notFound = new List<string>();
            if (request["FixIds"] is JArray fixIds)
            {
                foreach (string fixId in fixIds.Select(x => (string)x))
                {
                    var package = candidates.FirstOrDefault(p => p.FixId.Equals(fixId, StringComparison.OrdinalIgnoreCase));
                    if (package == null)
                    {
                        notFound.Add(fixId);
                    }
                    else if (!selected.Contains(package))
                    {
                        selected.Add(package);
                    }
                }
            }
            else
            {
                selected.AddRange(candidates);
            }

            if ((int?)request["SelectSupersedes"] > 0)
            {
                selected = selected.Where(p => !selected.Any(q => _supersedes(components, q).Contains(p))).ToList();
            }
            if ((bool?)request["IsIncludeRequisites"] == true)
            {
                for (int i = 0; i < selected.Count; i++)
                {
                    foreach (string fixId in selected[i].AllPrerequisites)
                    {
                        var required = packages.FirstOrDefault(p => p.FixId.Equals(fixId.Split('/')[0], StringComparison.OrdinalIgnoreCase));
                        if (required != null && !selected.Contains(required))
                        {
                            selected.Add(required);
                        }
                    }
                }
            }

            bool data = (bool?)request["IsIncludeData"] == true;
            bool metaData = (bool?)request["IsIncludeMetaData"] == true;
            return new JObject
            {
                ["ResultCode"] = 0,
                ["Message"] = string.Empty,
                ["Data"] = new JArray(selected.Select(p => _fix(p, components, data, metaData))),
                ["FixIdsNotFound"] = new JArray(notFound),
            };
        }

        private static string[] _values(JToken value)
        {
            return value == null || value.Type == JTokenType.Null ? null : new[] { value.ToString() };
        }

        // The older packages of the same component.
        private static UpdatePackage[] _supersedes(Tuple<string, UpdatePackage[]>[] components, UpdatePackage package)
        {
            return components.First(c => c.Item2.Contains(package)).Item2
                .Where(p => MiscUtil.compareVersion(package.Version, p.Version) > 0).ToArray();
        }

        private JObject _fix(UpdatePackage package, Tuple<string, UpdatePackage[]>[] components, bool data, bool metaData)
        {
            var files = new JArray();
            foreach (var update in new[] { package }.Concat(package.MicroUpdates))
            {
                var declaredSizes = _declaredSizes(update);
                foreach (var file in update.UpdateFilesFound)
                {
                    string type = file.isPayload() ? "Fix" : file.isXmlMetadata() ? "InstallXML"
                        : file.isIndexMetadata() || file.isInventoryMetadata() || file.isSignatureMetadata() ? "InstallJSON" : null;
                    if (type == null || (file.isPayload() ? !data : !metaData))
                    {
                        continue;
                    }
                    string name = Path.GetFileName(file.FilePath);
                    string relative = Path.GetRelativePath(_folder, file.FilePath).Replace(Path.DirectorySeparatorChar, '/');
                    files.Add(new JObject
                    {
                        ["Type"] = type,
                        ["URL"] = _downloadUrl + string.Join("/", relative.Split('/').Select(Uri.EscapeDataString)),
                        ["Description"] = string.Format("{0} of {1}", file.FileType, update.FixId),
                        ["FileHash"] = MiscUtil.sha1file(file.FilePath),
                        ["Size"] = declaredSizes.TryGetValue(name, out long size) ? size : new FileInfo(file.FilePath).Length,
                    });
                }
            }

            return new JObject
            {
                ["FixID"] = package.FixId,
                ["Type"] = package.Type,
                ["ComponentID"] = components.First(c => c.Item2.Contains(package)).Item1,
                ["SupersedesFixIDs"] = new JArray(_supersedes(components, package).Select(p => p.FixId)),
                ["RequisitesFixIDs"] = new JArray(package.AllPrerequisites),
                ["Files"] = files,
            };
        }

        // The sizes a JSON package's <fixid>_signature.json declares: {"AuthenticitySignature": [{"<file>": [{"Oem": {"SizeBytes": n}}]}]}
        private static Dictionary<string, long> _declaredSizes(UpdatePackage update)
        {
            var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            string signature = Path.Combine(update.UpdateDirPath, update.FixId + "_signature.json");
            if (File.Exists(signature) && JObject.Parse(File.ReadAllText(signature))["AuthenticitySignature"] is JArray entries)
            {
                foreach (var entry in entries.OfType<JObject>().Select(x => x.Properties().FirstOrDefault()).Where(x => x != null))
                {
                    var declared = entry.Value.SelectToken("[0].Oem.SizeBytes");
                    if (declared != null)
                    {
                        sizes[entry.Name] = (long)declared;
                    }
                }
            }
            return sizes;
        }
    }
}
