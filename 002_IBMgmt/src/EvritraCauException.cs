/*
 * Exception that carries a message together with the exception that caused it.
 */
using System;

namespace Evritra.Server.Honolulu.IBMgmt.CauPlugin
{
    public class EvritraCauException : Exception
    {
        public EvritraCauException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
