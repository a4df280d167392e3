/*
 * Contract for types that produce a JSON object of themselves from optional extra arguments.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Evritra.Server.Honolulu.Common
{
    public interface IJsonifiable
    {
        JObject ToJSON(params Object[] args);
    }
}
