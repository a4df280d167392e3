// Stand-in for OneCLI (OneCli.exe), the vendor's update program, which can't be had here. It serves the command
// lines the project runs (001 OneCLIClient.cs, ServerUpdateState.cs PrepareUefiFixTask, the module's update cmdlets):
//   update compare --dir <repo> [--log N] --output <dir>
//   update flash --dir <repo> [--includeid <id,id>] [--forceid <id,id>] [--log N] --output <dir>
//   config set <name> <value> [--override] [--log N] [--output <dir>]
// The server it updates is the data file of InstalledData.cs. Every message goes to stdout; the exit code is
// 0 on success, 1 for an invalid command line, 2 when the command failed (<dir>/common_result.xml says why).
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Evritra.Server.Honolulu.Common.OneCLI;

namespace OneCli
{
    public static class Program
    {
        public const int RcSuccess = 0;
        public const int RcUsage = 1;
        public const int RcFailed = 2;

        private static readonly string[] _options = { "dir", "output", "log", "includeid", "forceid", "override" };

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                return Usage("a command is required");
            }

            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var positional = new List<string>();
            for (int i = 2; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--"))
                {
                    positional.Add(args[i]);
                    continue;
                }

                string name = args[i].Substring(2);
                if (Array.IndexOf(_options, name.ToLowerInvariant()) < 0)
                {
                    return Usage("unknown option " + args[i]);
                }
                options[name] = (i + 1 < args.Length && !args[i + 1].StartsWith("--")) ? args[++i] : string.Empty;
            }

            string command = (args[0] + " " + args[1]).ToLowerInvariant();
            try
            {
                switch (command)
                {
                    case "update compare":
                    case "update flash":
                        return positional.Count == 0 ? Update.Run(command == "update flash", options) : Usage("unexpected " + positional[0]);
                    case "config set":
                        return positional.Count == 2 ? ConfigSet(positional[0], positional[1], options) : Usage("config set takes <name> <value>");
                    default:
                        return Usage("unknown command " + command);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed: " + e.Message);
                return RcFailed;
            }
        }

        public static int Usage(string message)
        {
            Console.WriteLine("Invalid command line: " + message);
            Console.WriteLine("Usage: OneCli update compare|flash --dir <repo> [--includeid <id,id>] [--forceid <id,id>] --output <dir>");
            Console.WriteLine("       OneCli config set <name> <value> [--output <dir>]");
            return RcUsage;
        }

        public static void WriteCommonResult(string outputDir, List<CommonResultModel.MODULE> modules, string message)
        {
            Directory.CreateDirectory(outputDir);
            var result = new CommonResultModel { MODULES = modules.ToArray(), MESSAGE = message };
            using (var stream = new FileStream(Path.Combine(outputDir, "common_result.xml"), FileMode.Create))
            {
                new XmlSerializer(typeof(CommonResultModel)).Serialize(stream, result);
            }
        }

        private static int ConfigSet(string name, string value, Dictionary<string, string> options)
        {
            var data = InstalledData.Load();
            data.SetSetting(name, value);
            data.Save();
            Console.WriteLine($"{name}={value}");
            Console.WriteLine("Succeed in running the config set command.");

            if (options.TryGetValue("output", out string outputDir) && outputDir.Length > 0)
            {
                WriteCommonResult(outputDir, new List<CommonResultModel.MODULE> { new CommonResultModel.MODULE("Config", "0", string.Empty) }, "Succeeded.");
            }
            return RcSuccess;
        }
    }
}
