// BMC stand-in, Redfish part: stands in for the BMC's Redfish service (HTTPS) that 003's RedfishConnection and
// RedfishClient use. Sessions are checked against the data file's accounts of AccountType Redfish; GET answers the
// resources of the data file's "redfish" section (a collection without Members lists the resources below it); the
// actions the module posts (log entries by sequence number, service-data export, remote console token) and the PATCH
// of pending BIOS attributes do their work on that data.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Bmc
{
    internal sealed class Redfish
    {
        private const string SessionsPath = "/redfish/v1/SessionService/Sessions";
        private const string TasksPath = "/redfish/v1/TaskService/Tasks/";
        private const string DiagnosticEntriesPath = "/redfish/v1/Systems/1/LogServices/DiagnosticLog/Entries/";
        private const string DownloadPath = "/download/";
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private sealed class Export
        {
            public int Id;
            public bool Diagnostic;
            public string File;
            public DateTime Started;
            public volatile bool Done;
        }

        private readonly JsonObject _resources;
        private readonly List<(string User, string Password)> _accounts;
        private readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();
        private readonly Dictionary<int, Export> _exports = new Dictionary<int, Export>();
        private readonly ConcurrentDictionary<string, byte[]> _files = new ConcurrentDictionary<string, byte[]>();
        private readonly object _lock = new object();
        private int _lastId;

        public Redfish(JsonObject data)
        {
            _resources = data["redfish"].AsObject();
            _accounts = Program.Accounts(data, "Redfish");
        }

        public async Task Handle(HttpContext context)
        {
            JsonObject body = null;
            string text = await new StreamReader(context.Request.Body).ReadToEndAsync();
            if (text.Length > 0)
            {
                try
                {
                    body = JsonNode.Parse(text) as JsonObject;
                }
                catch (JsonException)
                {
                    await Write(context, Error(context, 400, "Base.1.0.MalformedJSON", "The request body submitted was malformed JSON."));
                    return;
                }
            }
            object reply;
            lock (_lock)
            {
                reply = Dispatch(context, context.Request.Path.Value.TrimEnd('/'), body);
            }
            await Write(context, reply);
        }

        private static async Task Write(HttpContext context, object reply)
        {
            if (reply is byte[] bytes)
            {
                context.Response.ContentType = "application/octet-stream";
                await context.Response.Body.WriteAsync(bytes);
            }
            else if (reply is JsonNode json)
            {
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(json.ToJsonString(JsonOptions));
            }
        }

        private object Dispatch(HttpContext context, string path, JsonObject body)
        {
            string method = context.Request.Method;
            if (method == "POST" && path == SessionsPath)
            {
                return Login(context, body);
            }
            // Only X-Auth-Token sessions are accepted in this stub, whereas a Redfish service also
            // accepts HTTP Basic authentication on each request; sessions here also never time
            // out, unlike the SessionTimeout a real session service enforces.
            string token = context.Request.Headers["X-Auth-Token"];
            bool serviceRoot = method == "GET" && path == "/redfish/v1";
            if (!serviceRoot && (token == null || !_sessions.ContainsKey(token)))
            {
                return Error(context, 401, "Base.1.0.NoValidSession", "There is no valid session established with the implementation.");
            }
            switch (method)
            {
                case "GET":
                    return Get(context, path);
                case "POST":
                    return Post(context, path, body);
                case "PATCH":
                    return Patch(context, path, body);
                case "DELETE":
                    return Logoff(context, path);
            }
            return Error(context, 405, "Base.1.0.OperationNotAllowed", "The HTTP method is not allowed on this resource.");
        }

        private object Login(HttpContext context, JsonObject body)
        {
            string user = (string)body?["UserName"];
            string password = (string)body?["Password"];
            if (user == null || password == null)
            {
                return Error(context, 400, "Base.1.0.PropertyMissing", "The properties UserName and Password are required.");
            }
            if (!_accounts.Contains((user, password)))
            {
                return Error(context, 401, "Base.1.0.InvalidCredentials", "The user name or password is not correct.");
            }
            string id = (++_lastId).ToString();
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _sessions[token] = SessionsPath + "/" + id;
            context.Response.StatusCode = 201;
            context.Response.Headers["X-Auth-Token"] = token;
            context.Response.Headers["Location"] = _sessions[token];
            return new JsonObject
            {
                ["@odata.id"] = _sessions[token],
                ["@odata.type"] = "#Session.v1_1_0.Session",
                ["Id"] = id,
                ["Name"] = "User Session",
                ["UserName"] = user,
            };
        }

        private object Logoff(HttpContext context, string path)
        {
            string token = _sessions.FirstOrDefault(session => session.Value == path).Key;
            if (token == null)
            {
                return Error(context, 404, "Base.1.0.ResourceMissingAtURI", "The resource at the URI " + path + " was not found.");
            }
            _sessions.Remove(token);
            context.Response.StatusCode = 204;
            return null;
        }

        private object Get(HttpContext context, string path)
        {
            if (path.StartsWith(DownloadPath) && _files.TryGetValue(path.Substring(DownloadPath.Length), out byte[] file))
            {
                context.Response.Headers["Content-Disposition"] = "attachment; filename=" + path.Substring(DownloadPath.Length);
                return file;
            }
            Export export = null;
            if (path.StartsWith(TasksPath) && int.TryParse(path.Substring(TasksPath.Length), out int id))
            {
                _exports.TryGetValue(id, out export);
                if (export != null)
                {
                    return TaskResource(export);
                }
            }
            if (path.StartsWith(DiagnosticEntriesPath) && int.TryParse(path.Substring(DiagnosticEntriesPath.Length), out id)
                && _exports.TryGetValue(id, out export) && export.Diagnostic && export.Done)
            {
                return new JsonObject
                {
                    ["@odata.id"] = path,
                    ["@odata.type"] = "#LogEntry.v1_15_0.LogEntry",
                    ["Id"] = id.ToString(),
                    ["Name"] = "Diagnostic data",
                    ["EntryType"] = "Oem",
                    ["DiagnosticDataType"] = "Manager",
                    ["Created"] = export.Started.ToString("yyyy-MM-ddTHH:mm:ssK"),
                    ["AdditionalDataURI"] = DownloadPath + export.File,
                };
            }
            if (_resources[path] is JsonObject resource)
            {
                return Expand(path, resource);
            }
            return Error(context, 404, "Base.1.0.ResourceMissingAtURI", "The resource at the URI " + path + " was not found.");
        }

        // A copy of the resource with its @odata.id; a collection without Members gets the resources just below it.
        private JsonObject Expand(string path, JsonObject resource)
        {
            var copy = new JsonObject { ["@odata.id"] = path };
            foreach (var property in resource)
            {
                copy[property.Key] = property.Value?.DeepClone();
            }
            if (((string)resource["@odata.type"] ?? "").Contains("Collection") && resource["Members"] == null)
            {
                var members = new JsonArray();
                foreach (var member in _resources.Where(r => r.Key.StartsWith(path + "/") && r.Key.IndexOf('/', path.Length + 1) < 0))
                {
                    members.Add(new JsonObject { ["@odata.id"] = member.Key });
                }
                copy["Members@odata.count"] = members.Count;
                copy["Members"] = members;
            }
            return copy;
        }

        private object Post(HttpContext context, string path, JsonObject body)
        {
            int actions = path.IndexOf("/Actions/");
            JsonObject service = actions > 0 ? _resources[path.Substring(0, actions)] as JsonObject : null;
            // an action is served where its resource declares it as a target
            if (service == null || !(service["Actions"]?.ToJsonString().Contains("\"" + path + "\"") ?? false))
            {
                return Error(context, 404, "Base.1.0.ResourceMissingAtURI", "The resource at the URI " + path + " was not found.");
            }
            switch (path.Substring(path.LastIndexOf('/') + 1))
            {
                case "EvritraLogService.GetLogEntriesBySequenceNumber":
                    return LogEntries(context, path.Substring(0, actions), body);
                case "EvritraServiceData.ExportFFDCData":
                    return StartExport(context, false);
                case "LogService.CollectDiagnosticData":
                    return StartExport(context, true);
                case "EvritraRemoteControlService.GetRemoteConsoleToken":
                    return new JsonObject { ["Token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant() };
            }
            return Error(context, 400, "Base.1.0.ActionNotSupported", "The action " + path + " is not supported.");
        }

        // The entries of <service>/Entries from FirstEventSequenceNumber on, of LogType when given, at most NumberOfEntries.
        private object LogEntries(HttpContext context, string service, JsonObject body)
        {
            if (!(_resources[service + "/Entries"]?["Members"] is JsonArray entries))
            {
                return Error(context, 404, "Base.1.0.ResourceMissingAtURI", "The log service " + service + " has no entries.");
            }
            long first = body?["FirstEventSequenceNumber"]?.GetValue<long>() ?? 0;
            int count = body?["NumberOfEntries"]?.GetValue<int>() ?? int.MaxValue;
            string logType = (string)body?["LogType"];
            var members = new JsonArray(entries
                .Where(entry => (entry["Oem"]?["Evritra"]?["EventSequenceNumber"]?.GetValue<long>() ?? 0) >= first)
                .Where(entry => logType == null || (string)entry["Oem"]?["Evritra"]?["LogType"] == logType)
                .Take(count).Select(entry => entry.DeepClone()).ToArray());
            return new JsonObject
            {
                ["LogEntries"] = new JsonObject { ["Members@odata.count"] = members.Count, ["Members"] = members },
            };
        }

        // Service data: a task that completes once the archive (a .tzz, tar.gz of the Redfish data) is written.
        private object StartExport(HttpContext context, bool diagnostic)
        {
            JsonNode system = _resources["/redfish/v1/Systems/1"];
            var export = new Export
            {
                Id = ++_lastId,
                Diagnostic = diagnostic,
                Started = DateTime.UtcNow,
                File = string.Format("{0}_{1}_xcc_{2:yyyyMMdd-HHmmss}.tzz", system["SubModel"], system["SerialNumber"], DateTime.UtcNow),
            };
            _exports[export.Id] = export;
            string snapshot = _resources.ToJsonString(JsonOptions);
            Task.Run(() =>
            {
                // The archive holds nothing but a JSON snapshot of this stub's Redfish data taken
                // when the action was posted, not the logs and state a BMC collects into its
                // service data.
                _files[export.File] = Archive("ffdc/redfish.json", snapshot);
                export.Done = true;
            });
            context.Response.StatusCode = 202;
            // The Location header points straight at the Task resource, whereas a Redfish service
            // points it at a task monitor that keeps answering 202 until the task has finished.
            context.Response.Headers["Location"] = TasksPath + export.Id;
            return TaskResource(export);
        }

        private static byte[] Archive(string name, string content)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
                using (var tar = new TarWriter(gzip, TarEntryFormat.Pax, false))
                {
                    tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(content)) });
                }
                return output.ToArray();
            }
        }

        private static JsonObject TaskResource(Export export)
        {
            var task = new JsonObject
            {
                ["@odata.id"] = TasksPath + export.Id,
                ["@odata.type"] = "#Task.v1_4_3.Task",
                ["Id"] = export.Id.ToString(),
                ["Name"] = export.Diagnostic ? "Collect diagnostic data" : "Export FFDC data",
                ["StartTime"] = export.Started.ToString("yyyy-MM-ddTHH:mm:ssK"),
                ["TaskState"] = export.Done ? "Completed" : "Running",
                ["PercentComplete"] = export.Done ? 100 : 0,
            };
            if (export.Diagnostic)
            {
                task["Location"] = DiagnosticEntriesPath + export.Id;
            }
            else if (export.Done)
            {
                task["Oem"] = new JsonObject { ["Evritra"] = new JsonObject { ["FFDCForDownloading"] = new JsonObject { ["Path"] = DownloadPath + export.File } } };
            }
            return task;
        }

        // PATCH of <settings>/Pending {"Attributes":{..}}: each attribute must be one of <settings>'s; they are kept in Pending.
        private object Patch(HttpContext context, string path, JsonObject body)
        {
            if (!path.EndsWith("/Pending") || !(_resources[path] is JsonObject pending)
                || !(_resources[path.Substring(0, path.Length - "/Pending".Length)]?["Attributes"] is JsonObject current))
            {
                return Error(context, 405, "Base.1.0.OperationNotAllowed", "The resource at the URI " + path + " cannot be patched.");
            }
            if (!(body?["Attributes"] is JsonObject attributes))
            {
                return Error(context, 400, "Base.1.0.PropertyMissing", "The property Attributes is a required property and must be included in the request.");
            }
            string unknown = attributes.Select(attribute => attribute.Key).FirstOrDefault(name => !current.ContainsKey(name));
            if (unknown != null)
            {
                return Error(context, 400, "Base.1.0.PropertyUnknown", "The property " + unknown + " is not in the list of valid properties for the resource.");
            }
            if (!(pending["Attributes"] is JsonObject kept))
            {
                pending["Attributes"] = kept = new JsonObject();
            }
            // Values are checked neither against the attribute's type nor against its allowed
            // values, and they stay in Pending for good; a Redfish BIOS moves pending settings
            // into the current attributes at the next system reset, which never happens here.
            foreach (var attribute in attributes)
            {
                kept[attribute.Key] = attribute.Value?.DeepClone();
            }
            return Expand(path, pending);
        }

        private static JsonObject Error(HttpContext context, int status, string messageId, string message)
        {
            context.Response.StatusCode = status;
            return new JsonObject
            {
                ["error"] = new JsonObject
                {
                    ["code"] = messageId,
                    ["message"] = message,
                    ["@Message.ExtendedInfo"] = new JsonArray(new JsonObject { ["MessageId"] = messageId, ["Message"] = message }),
                },
            };
        }
    }
}
