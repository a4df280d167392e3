/*
 * Serializable record of a file's name, full path and collection date kept as text.
 */
using System;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    [Serializable]
    public class ServerFFDCModel
    {
        public string fileName;
        public string collectDate;
        public string fullPath;
    }
}
