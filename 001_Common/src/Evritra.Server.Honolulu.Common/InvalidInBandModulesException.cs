/*
 * Exception for a rejected in-band modules package; its message names the package's file path.
 */
using System;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class InvalidInBandModulesException : Exception
    {
        public InvalidInBandModulesException(string filepath) : base(string.Format("Invalid In-band Modules Package: {0}", filepath)) { }
    }
}
