/*
 * Runs the OneCLI executable's "update compare" command through a PowerShell wrapper and turns its
 * XML output into a comparison result. Compare builds the quoted command line, runs it, then reads
 * common_result.xml from the output folder to check the compare module's return code. It then
 * hands off to LoadCompareResult to parse the comparison XML. Each file's text is read from the
 * wrapper's Output property right after its GetContent call.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evritra.Server.Honolulu.Common.Logging;

namespace Evritra.Server.Honolulu.Common.OneCLI
{
    public class OneCLIPowerShellClient
    {
        private const string CommonXml = "common_result.xml";
        private const string CompareXml = "Onecli-update-compare.xml";

        ILogger _logger;

        PowerShell _ps;

        string _oneCliPath;

        readonly string RCODE_Success = "0";

        public OneCLIPowerShellClient(ILogger logger, PowerShell ps, string oneCliPath)
        {
            _logger = logger;

            _ps = ps;

            _oneCliPath = oneCliPath;

            // A missing executable path makes construction throw rather than failing later inside
            // Compare.
            if (!ps.TestPath(oneCliPath))
            {
                throw new Exception($"Unable to initialize the onecli client, because cannot find the executable {oneCliPath}");
            }
        }

        public async Task<UpdateCompareModel.Comparison> Compare(string repoPath, string outputFolder)
        {
            // The leading & is PowerShell's call operator, needed to run a quoted path as a
            // command; paths are escaped so backticks, dollar signs and quotes stay literal inside
            // the double quotes.
            string cmd = $"& \"{EscapeForPowerShell(_oneCliPath)}\" update compare";

            string param = $" --dir \"{EscapeForPowerShell(repoPath)}\" --log 5 --output \"{EscapeForPowerShell(outputFolder)}\"";

            _logger.Info($"start: {cmd}{param}");

            try
            {
                _ps.exec(cmd + param, false, 1);
            }
            catch (Exception ex)
            {
                throw new Exception($"Execute OneCli process failed. Parameters: {cmd}", ex);
            }

            string commonXmlPath = Path.Combine(outputFolder, CommonXml);
            _ps.GetContent(commonXmlPath);

            // Empty content is treated as a failed read of the summary file.
            if (String.IsNullOrEmpty(_ps.Output))
            {
                throw new Exception($"Try retrieve the content of {commonXmlPath} failed");
            }

            CommonResultModel commonResultModel = CommonResultModel.ParseFromString(_ps.Output);
            // Picks the first module whose NAME matches the Compare enum's name, ignoring case; a
            // null MODULES list also leads to the format error below.
            var compareResult = commonResultModel.MODULES?.FirstOrDefault(x => EnumHelper.GetName<OneCliCommonResultEnum>(OneCliCommonResultEnum.Compare).Equals(x.NAME, StringComparison.OrdinalIgnoreCase));
            if (compareResult == null)
            {
                throw new Exception($"Parse xml {commonXmlPath} failed. Invalid format.");
            }
            else if (compareResult.RETURNCODE != RCODE_Success)
            {
                // The return code is compared as the exact string "0", so a value such as "00"
                // counts as failure.
                throw new Exception("OneCli update compare returned a non-success code, ReturnCode: " + compareResult.RETURNCODE + Environment.NewLine +
                                    "ErrorMessage: " + commonResultModel.MESSAGE);
            }

            _logger.Info("OneCli update compare succeeded.");

            // Parse result
            return await LoadCompareResult(Path.Combine(outputFolder, CompareXml));
        }

        public async Task<UpdateCompareModel.Comparison> LoadCompareResult(string updateCompareXmlPath)
        {
            try
            {
                _logger.Info("Parsing " + updateCompareXmlPath);

                _ps.GetContent(updateCompareXmlPath);

                if (String.IsNullOrEmpty(_ps.Output))
                {
                    throw new Exception($"Try retrieve the content of {updateCompareXmlPath} failed.");
                }

                // Task.FromResult wraps a synchronous parse; no asynchronous work happens here.
                return await Task.FromResult(UpdateCompareModel.ParseFromString(_ps.Output));
            }
            catch (Exception ex)
            {
                // Any failure, including the empty-content case above, is rewrapped with the
                // compare file name and keeps the original as the inner exception.
                throw new Exception($"Parse {CompareXml} failed", ex);
            }
        }

        static string EscapeForPowerShell(string value)
        {
            // Backticks are doubled first so the escapes added for $ and " are not escaped again;
            // for example a$b becomes a`$b, and null input returns null.
            return value?.Replace("`", "``").Replace("$", "`$").Replace("\"", "`\"");
        }
    }
}
