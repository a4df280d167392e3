// Part of the OneCLI stand-in (Program.cs): "update compare" and "update flash". The packages are the metadata
// files in the repository folder (<fixid>.xml, <fixid>_index.json), read with 001's UpdatesRepository/UpdatePackage;
// a package's component is the one UpdatePackage.GroupByComponent gives it. A package is SELECTED when it is the
// newest of its component in the repository and newer than the installed version of that component.
// compare writes <output>/Onecli-update-compare.xml and <output>/common_result.xml (module Compare).
// flash compares as well, then installs the selected packages (or the ids of --includeid / --forceid; --forceid
// installs even when not newer) into the data file, and adds to common_result.xml a module per fix id
// (RETURNCODE 0 installed, 1 skipped as not newer, 2 failed: not in the repository or its payload file missing)
// and the module Flash (0, or 2 when any package failed; an unknown fix id fails the flash before it installs any).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.OneCLI;
using Evritra.Server.Honolulu.Common.Repository;
using Evritra.Server.Honolulu.Common.Utility;

namespace OneCli
{
    internal static class Update
    {
        private class Package
        {
            public UpdatePackage Update;
            public string Component;
            public string InstalledVersion;
            public bool Selected;
        }

        public static int Run(bool flash, Dictionary<string, string> options)
        {
            if (!options.TryGetValue("dir", out string repoPath) || repoPath.Length == 0
                || !options.TryGetValue("output", out string outputDir) || outputDir.Length == 0)
            {
                return Program.Usage("--dir <repo> and --output <dir> are required");
            }

            var modules = new List<CommonResultModel.MODULE>();
            string module = EnumHelper.GetName(OneCliCommonResultEnum.Compare);
            string message = "Succeeded.";
            int rc = Program.RcSuccess;
            try
            {
                Directory.CreateDirectory(outputDir);
                var data = InstalledData.Load();
                var packages = Compare(repoPath, data);
                WriteComparison(packages, Path.Combine(outputDir, "Onecli-update-compare.xml"));
                modules.Add(new CommonResultModel.MODULE(module, "0", string.Empty));
                Console.WriteLine($"Compare: {packages.Count} package(s) in {repoPath}, {packages.Count(p => p.Selected)} selected");

                if (flash)
                {
                    module = EnumHelper.GetName(OneCliCommonResultEnum.Flash);
                    Flash(packages, data, options, modules);
                    modules.Add(new CommonResultModel.MODULE(module, "0", string.Empty));
                }
            }
            catch (Exception e)
            {
                message = e.Message;
                rc = Program.RcFailed;
                modules.Add(new CommonResultModel.MODULE(module, rc.ToString(), message));
                Console.WriteLine($"{module}: Failed - {message}");
            }

            Program.WriteCommonResult(outputDir, modules, message);
            return rc;
        }

        private static List<Package> Compare(string repoPath, InstalledData data)
        {
            if (!Directory.Exists(repoPath))
            {
                throw new DirectoryNotFoundException($"The repository folder does not exist: {repoPath}");
            }

            var packages = new List<Package>();
            foreach (var component in UpdatePackage.GroupByComponent(UpdatesRepository.GetUpdatePackages(null, null, repoPath)))
            {
                string installed = data.GetVersion(component.Item1);
                foreach (var update in component.Item2)
                {
                    packages.Add(new Package
                    {
                        Update = update,
                        Component = component.Item1,
                        InstalledVersion = installed,
                        Selected = MiscUtil.compareVersion(update.Version, installed) > 0
                            && !component.Item2.Any(x => MiscUtil.compareVersion(x.Version, update.Version) > 0),
                    });
                }
            }
            return packages;
        }

        private static void WriteComparison(List<Package> packages, string filePath)
        {
            var comparison = new XDocument(new XElement("COMPARISON",
                new XElement("XMLVERSION", "1.0"),
                new XElement("CONTENT", new XElement("PACKAGES", packages.Select(p => new XElement("PACKAGE",
                    new XElement("NAME", p.Update.Component),
                    new XElement("SELECTED", p.Selected ? 1 : 0),
                    new XElement("MACROPACKAGEID", string.Empty),
                    new XElement("UPDATEID", p.Update.FixId),
                    new XElement("REBOOT", p.Update.IsRebootRequired ? 1 : 0),
                    new XElement("COMPONENT", p.Component),
                    new XElement("INSTALLEDVERSION", p.InstalledVersion ?? string.Empty),
                    new XElement("NEWVERSION", p.Update.Version)))))));
            using (var writer = new StreamWriter(filePath, false, new UTF8Encoding(false)))
            {
                comparison.Save(writer);
            }
        }

        private static void Flash(List<Package> packages, InstalledData data, Dictionary<string, string> options, List<CommonResultModel.MODULE> modules)
        {
            string[] included = _ids(options, "includeid");
            string[] forced = _ids(options, "forceid");
            string[] fixIds = included.Length + forced.Length == 0
                ? packages.Where(p => p.Selected).Select(p => p.Update.FixId).ToArray()
                : included.Union(forced, StringComparer.OrdinalIgnoreCase).ToArray();

            string[] missing = fixIds.Where(id => !packages.Any(p => p.Update.FixId.Equals(id, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (missing.Length > 0)
            {
                foreach (string id in missing)
                {
                    _report(modules, id, "2", "not found in the repository");
                }
                throw new Exception("Fix ID(s) not found in the repository: " + string.Join(",", missing));
            }

            int installedCount = 0, failedCount = 0;
            for (int i = 0; i < fixIds.Length; i++)
            {
                var package = packages.First(p => p.Update.FixId.Equals(fixIds[i], StringComparison.OrdinalIgnoreCase));
                string installed = data.GetVersion(package.Component);
                if (!package.Update.PayloadExist)
                {
                    failedCount++;
                    _report(modules, package.Update.FixId, "2", $"payload {package.Update.Payload} not found in the repository");
                }
                else if (forced.Contains(package.Update.FixId, StringComparer.OrdinalIgnoreCase) || MiscUtil.compareVersion(package.Update.Version, installed) > 0)
                {
                    data.SetVersion(package.Component, package.Update.Version);
                    data.Save();
                    installedCount++;
                    _report(modules, package.Update.FixId, "0", $"{package.Component} {installed ?? "(none)"} -> {package.Update.Version}");
                }
                else
                {
                    _report(modules, package.Update.FixId, "1", $"installed version {installed} of {package.Component} is not older");
                }
            }
            if (failedCount > 0)
            {
                throw new Exception($"{failedCount} of {fixIds.Length} package(s) failed, {installedCount} installed");
            }
            Console.WriteLine($"Flash: Success - {installedCount} of {fixIds.Length} package(s) installed");
        }

        private static void _report(List<CommonResultModel.MODULE> modules, string fixId, string returnCode, string message)
        {
            modules.Add(new CommonResultModel.MODULE(fixId, returnCode, returnCode == "0" ? string.Empty : message));
        }

        private static string[] _ids(Dictionary<string, string> options, string name)
        {
            return options.TryGetValue(name, out string value)
                ? value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray()
                : new string[0];
        }
    }
}
