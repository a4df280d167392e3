/*
 * Keeps one shared record of gateway component versions and writes them to the plugin logger as a
 * framed block. Callers fill the fields through SetGatewayStatus, then call
 * WriteLogForGatewayStatus to log them; IsRecorded is a flag that callers read and set.
 */
using Evritra.Server.Honolulu.Common.Logging;
using System;

namespace Evritra.Server.Honolulu.Common {
    [Serializable]
    public class GatewayStatus {

        /// <summary>
        /// Created when the class is first used; every caller sees this single instance.
        /// </summary>
        private static GatewayStatus gatewayStatusInstance = new GatewayStatus();

        /// <summary>
        /// Nothing in this class reads or changes this flag; only callers do, through IsRecorded.
        /// </summary>
        private bool _isRecorded = false;

        public static GatewayStatus GatewayStatusInstance {
            get {
                return gatewayStatusInstance;
            }
        }

        public string WacVersion { get; set; }
        public string WacBuild { get; set; }
        public string OsName { get; set; }
        public string LxciVersion { get; set; }
        public string LxcaConfigVersion { get; set; }
        public string ServerTypesVersion { get; set; }
        public string InBandModulesVersion { get; set; }
        public string BestRecipeConfigVersion { get; set; }

        public bool IsRecorded {
            get {
                return _isRecorded;
            }
            set {
                _isRecorded = value;
            }
        }


        public void SetGatewayStatus(string wacVersion, string wacBuild, string osName, string lxciVersion, string lxcaConfigVersion, string serverTypesVersion, string inBandModulesVersion, string bestRecipeConfigVersion) {
            WacVersion = wacVersion;
            WacBuild = wacBuild;
            OsName = osName;
            LxciVersion = lxciVersion;
            LxcaConfigVersion = lxcaConfigVersion;
            InBandModulesVersion = inBandModulesVersion;
            ServerTypesVersion = serverTypesVersion;
            BestRecipeConfigVersion = bestRecipeConfigVersion;
        }

        /// <summary>
        /// Placeholder numbers follow the order of the arguments below, so InbandModules is {5} and
        /// ServerTypes is {6}; reordering the labels without the arguments would mislabel values.
        /// </summary>
        public void WriteLogForGatewayStatus() {
            string logString = CombineLogString(new string[] {
                "Gateway Information: ",
                "WAC version: {0}",
                "WAC build: {1}",
                "OS version: {2}",
                "LXCI version: {3}",
                "LXCA config version: {4}",
                "InbandModules version: {5}",
                "ServerTypes version: {6}",
                "BestRecipe version: {7}"
            });
            LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("\n" + logString, WacVersion, WacBuild, OsName, LxciVersion, LxcaConfigVersion, InBandModulesVersion, ServerTypesVersion, BestRecipeConfigVersion));
        }

        /// <summary>
        /// The first entry is the title; every other entry gets a tab and "&gt; " and a newline,
        /// and the block is framed above and below by 70 asterisks.
        /// </summary>
        private string CombineLogString(string[] contents) {
            string sign = "\n";
            string title = contents[0];
            string otherContent = "";
            string characters = new string('*', 70);
            for (int i = 1; i < contents.Length; i++) {
                otherContent += "\t> " + contents[i] + sign;
            }
            return characters + sign + title + sign + otherContent + characters;
        }
    }
}
