/*
 * Lets a caller modify a request, by reference, before sending.
 */
using System.Net.Http;

namespace Evritra.Server.Honolulu.Common.Net
{
    public delegate void RequestPreAction(ref HttpRequestMessage request);
}
