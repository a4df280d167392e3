/*
 * Serializable record that pairs a file name and full path with a result string.
 */
using System;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    [Serializable]
    public class DelServerFFDCsModel
    {
        public string fileName;
        public string result;
        public string fullPath;
    }
}
