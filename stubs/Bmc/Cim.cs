// BMC stand-in, CIM-XML part: stands in for the BMC's CIM server (DMTF DSP0200 CIM operations over HTTP with DSP0201
// CIM-XML, HTTPS port 5989, POST /cimom, HTTP Basic authentication of the data file's accounts of AccountType CIM)
// that 003's CimClient and CIM helpers reach through WbemClient. EnumerateInstances, GetClass, Associators and
// AssociatorNames are answered from the data file's "cim" section: classes (superclass, keys, properties with types
// and ValueMap/Values qualifiers), instances by id (class and property values) and associations (class and one
// instance id per role).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace Bmc
{
    internal sealed class Cim
    {
        private sealed class CimException : Exception
        {
            public readonly int Code;

            public CimException(int code, string message) : base(message)
            {
                Code = code;
            }
        }

        private sealed class Instance
        {
            public string Id;
            public string ClassName;
            public JsonObject Properties;
        }

        private static readonly StringComparer IgnoreCase = StringComparer.OrdinalIgnoreCase;
        private readonly string _namespace;
        private readonly List<string> _credentials;
        private readonly Dictionary<string, JsonObject> _classes;
        private readonly Dictionary<string, Instance> _instances = new Dictionary<string, Instance>();
        private readonly List<JsonObject> _associations;

        public Cim(JsonObject data)
        {
            JsonObject cim = data["cim"].AsObject();
            _namespace = (string)cim["namespace"];
            _credentials = Program.Accounts(data, "CIM").Select(a => "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(a.User + ":" + a.Password))).ToList();
            _classes = cim["classes"].AsObject().ToDictionary(c => c.Key, c => c.Value.AsObject(), IgnoreCase);
            foreach (var entry in cim["instances"].AsObject())
            {
                var instance = new Instance { Id = entry.Key, ClassName = (string)entry.Value["class"], Properties = new JsonObject() };
                if (Keys(instance.ClassName).Contains("CreationClassName"))
                {
                    instance.Properties["CreationClassName"] = instance.ClassName;
                }
                foreach (var property in entry.Value.AsObject().Where(p => p.Key != "class"))
                {
                    instance.Properties[property.Key] = property.Value?.DeepClone();
                }
                _instances.Add(instance.Id, instance);
            }
            _associations = cim["associations"].AsArray().Select(a => a.AsObject()).ToList();
            string missing = _associations.SelectMany(a => a.Where(r => r.Key != "class").Select(r => (string)r.Value)).FirstOrDefault(id => !_instances.ContainsKey(id));
            if (missing != null)
            {
                throw new InvalidDataException("An association names the unknown instance " + missing);
            }
        }

        public async Task Handle(HttpContext context)
        {
            if (context.Request.Method != "POST" || context.Request.Path != "/cimom")
            {
                context.Response.StatusCode = 404;
                return;
            }
            // The header must match one of the prebuilt "Basic ..." strings character for
            // character, so a lowercase scheme name or extra spaces are refused here, whereas HTTP
            // Basic authentication treats the scheme name case-insensitively and a real server
            // decodes the credentials before checking them.
            string authorization = context.Request.Headers.Authorization;
            if (!_credentials.Contains(authorization))
            {
                context.Response.StatusCode = 401;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"cimom\"";
                return;
            }
            XElement call;
            try
            {
                call = XDocument.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync())
                    .Root?.Element("MESSAGE")?.Element("SIMPLEREQ")?.Element("IMETHODCALL");
            }
            catch (XmlException)
            {
                call = null;
            }
            if (call == null)
            {
                context.Response.StatusCode = 400;
                context.Response.Headers["CIMError"] = "request-not-valid";
                return;
            }

            string operation = (string)call.Attribute("NAME");
            var parameters = call.Elements("IPARAMVALUE").ToDictionary(p => (string)p.Attribute("NAME"), IgnoreCase);
            XElement result;
            try
            {
                string space = string.Join("/", call.Element("LOCALNAMESPACEPATH")?.Elements("NAMESPACE").Select(n => (string)n.Attribute("NAME")) ?? new string[0]);
                if (!IgnoreCase.Equals(space, _namespace))
                {
                    throw new CimException(3, "CIM_ERR_INVALID_NAMESPACE: " + space);
                }
                result = new XElement("IRETURNVALUE", Run(operation, parameters, context.Request.Host.Host));
            }
            catch (CimException e)
            {
                result = new XElement("ERROR", new XAttribute("CODE", e.Code), new XAttribute("DESCRIPTION", e.Message));
            }
            var response = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement("CIM", new XAttribute("CIMVERSION", "2.0"), new XAttribute("DTDVERSION", "2.0"),
                    new XElement("MESSAGE", new XAttribute("ID", (string)call.Parent.Parent.Attribute("ID") ?? "0"), new XAttribute("PROTOCOLVERSION", "1.0"),
                        new XElement("SIMPLERSP", new XElement("IMETHODRESPONSE", new XAttribute("NAME", operation), result)))));
            context.Response.ContentType = "application/xml; charset=\"utf-8\"";
            context.Response.Headers["CIMOperation"] = "MethodResponse";
            await context.Response.WriteAsync(response.Declaration + response.ToString(SaveOptions.DisableFormatting));
        }

        private IEnumerable<XElement> Run(string operation, Dictionary<string, XElement> parameters, string host)
        {
            HashSet<string> propertyList = PropertyList(parameters);
            // Only these four intrinsic operations are answered; GetInstance,
            // EnumerateInstanceNames and every other CIM operation get CIM_ERR_NOT_SUPPORTED in
            // this stub, unlike a CIM server, which serves those too.
            switch (operation)
            {
                case "EnumerateInstances":
                    // DeepInheritance and LocalOnly are not read here, so every instance of the
                    // class or of any subclass comes back with all its properties, while a CIM
                    // server honours both parameters.
                    string className = ClassName(parameters, "ClassName", true);
                    return _instances.Values.Where(i => IsA(i.ClassName, className))
                        .Select(i => new XElement("VALUE.NAMEDINSTANCE", InstanceName(i), InstanceXml(i, propertyList))).ToList();
                case "GetClass":
                    return new[] { ClassXml(ClassName(parameters, "ClassName", true), Flag(parameters, "LocalOnly", true),
                        Flag(parameters, "IncludeQualifiers", true), Flag(parameters, "IncludeClassOrigin", false), propertyList) };
                case "Associators":
                    return Associated(parameters).Select(i => new XElement("VALUE.OBJECTWITHPATH", InstancePath(i, host), InstanceXml(i, propertyList))).ToList();
                case "AssociatorNames":
                    return Associated(parameters).Select(i => new XElement("OBJECTPATH", InstancePath(i, host))).ToList();
            }
            throw new CimException(7, "CIM_ERR_NOT_SUPPORTED: " + operation);
        }

        // The instances linked to ObjectName by an association of AssocClass, the object in Role, the result in
        // ResultRole and of ResultClass (each filter applies when given).
        private List<Instance> Associated(Dictionary<string, XElement> parameters)
        {
            // An ObjectName that is a class name (CLASSNAME) is refused with
            // CIM_ERR_INVALID_PARAMETER in this stub, whereas Associators and AssociatorNames on a
            // CIM server also accept a class and then answer with the associated classes.
            XElement name = (parameters.GetValueOrDefault("ObjectName") ?? parameters.GetValueOrDefault("InstanceName"))?.Element("INSTANCENAME")
                ?? throw new CimException(4, "CIM_ERR_INVALID_PARAMETER: ObjectName must be an instance name");
            Instance source = Find(name) ?? throw new CimException(6, "CIM_ERR_NOT_FOUND: " + (string)name.Attribute("CLASSNAME") + " "
                + string.Join(",", name.Elements("KEYBINDING").Select(k => (string)k.Attribute("NAME") + "=" + k.Value)));
            string assocClass = ClassName(parameters, "AssocClass", false);
            string resultClass = ClassName(parameters, "ResultClass", false);
            string role = (string)parameters.GetValueOrDefault("Role")?.Element("VALUE");
            string resultRole = (string)parameters.GetValueOrDefault("ResultRole")?.Element("VALUE");
            var found = new List<Instance>();
            foreach (JsonObject association in _associations.Where(a => assocClass == null || IsA((string)a["class"], assocClass)))
            {
                var roles = association.Where(r => r.Key != "class").ToList();
                foreach (var from in roles.Where(r => (string)r.Value == source.Id && (role == null || IgnoreCase.Equals(r.Key, role))))
                {
                    foreach (var to in roles.Where(r => r.Key != from.Key && (resultRole == null || IgnoreCase.Equals(r.Key, resultRole))))
                    {
                        Instance target = _instances[(string)to.Value];
                        if ((resultClass == null || IsA(target.ClassName, resultClass)) && !found.Contains(target))
                        {
                            found.Add(target);
                        }
                    }
                }
            }
            return found;
        }

        private Instance Find(XElement instanceName)
        {
            string className = (string)instanceName.Attribute("CLASSNAME");
            var bindings = instanceName.Elements("KEYBINDING").Select(k => new { Name = (string)k.Attribute("NAME"), Value = (string)k.Element("KEYVALUE") }).ToList();
            return _instances.Values.FirstOrDefault(i => IsA(i.ClassName, className)
                && bindings.All(b => Text(i.Properties.FirstOrDefault(p => IgnoreCase.Equals(p.Key, b.Name)).Value) == b.Value));
        }

        private string ClassName(Dictionary<string, XElement> parameters, string name, bool required)
        {
            XElement parameter = parameters.GetValueOrDefault(name);
            string className = (string)parameter?.Element("CLASSNAME")?.Attribute("NAME") ?? (string)parameter?.Element("VALUE");
            if (required && (className == null || !_classes.ContainsKey(className)))
            {
                throw new CimException(5, "CIM_ERR_INVALID_CLASS: " + className);
            }
            return className;
        }

        private static bool Flag(Dictionary<string, XElement> parameters, string name, bool defaultValue)
        {
            string value = (string)parameters.GetValueOrDefault(name)?.Element("VALUE");
            return value == null ? defaultValue : IgnoreCase.Equals(value, "TRUE");
        }

        private static HashSet<string> PropertyList(Dictionary<string, XElement> parameters)
        {
            XElement array = parameters.GetValueOrDefault("PropertyList")?.Element("VALUE.ARRAY");
            return array == null ? null : new HashSet<string>(array.Elements("VALUE").Select(v => v.Value), IgnoreCase);
        }

        // The class and its superclasses, as the data file names them.
        private IEnumerable<string> Lineage(string className)
        {
            while (className != null && _classes.TryGetValue(className, out JsonObject definition))
            {
                yield return _classes.Keys.First(k => IgnoreCase.Equals(k, className));
                className = (string)definition["superclass"];
            }
        }

        private bool IsA(string className, string ancestor)
        {
            return Lineage(className).Contains(ancestor, IgnoreCase);
        }

        private List<string> Keys(string className)
        {
            return Lineage(className).Select(c => _classes[c]["keys"]).FirstOrDefault(k => k != null)?.AsArray().Select(k => (string)k).ToList() ?? new List<string>();
        }

        private JsonObject Declaration(string className, string property)
        {
            return Lineage(className).Select(c => _classes[c]["properties"]?[property] as JsonObject).FirstOrDefault(d => d != null);
        }

        private XElement InstanceName(Instance instance)
        {
            return new XElement("INSTANCENAME", new XAttribute("CLASSNAME", instance.ClassName),
                Keys(instance.ClassName).Select(key => new XElement("KEYBINDING", new XAttribute("NAME", key),
                    new XElement("KEYVALUE", new XAttribute("VALUETYPE", ValueType(instance.Properties[key])), Text(instance.Properties[key])))));
        }

        private XElement InstancePath(Instance instance, string host)
        {
            return new XElement("INSTANCEPATH",
                new XElement("NAMESPACEPATH", new XElement("HOST", host),
                    new XElement("LOCALNAMESPACEPATH", _namespace.Split('/').Select(n => new XElement("NAMESPACE", new XAttribute("NAME", n))))),
                InstanceName(instance));
        }

        private XElement InstanceXml(Instance instance, HashSet<string> propertyList)
        {
            return new XElement("INSTANCE", new XAttribute("CLASSNAME", instance.ClassName),
                instance.Properties.Where(p => propertyList == null || propertyList.Contains(p.Key)).Select(p =>
                {
                    // A property the class does not declare gets a type guessed from its JSON
                    // value (a number written with a dot becomes real64, any other number uint64,
                    // true or false boolean, the rest string), while a CIM server always reports
                    // the type the class declares.
                    string type = (string)Declaration(instance.ClassName, p.Key)?["type"] ?? Infer(p.Value);
                    if (p.Value is JsonArray array)
                    {
                        return new XElement("PROPERTY.ARRAY", new XAttribute("NAME", p.Key), new XAttribute("TYPE", type),
                            new XElement("VALUE.ARRAY", array.Select(v => new XElement("VALUE", Text(v)))));
                    }
                    return new XElement("PROPERTY", new XAttribute("NAME", p.Key), new XAttribute("TYPE", type),
                        p.Value == null ? null : new XElement("VALUE", Text(p.Value)));
                }));
        }

        // The class with its own properties (LocalOnly) or with those of its superclasses too, the subclass's first.
        private XElement ClassXml(string className, bool localOnly, bool includeQualifiers, bool includeClassOrigin, HashSet<string> propertyList)
        {
            var properties = new Dictionary<string, (string Origin, JsonObject Declaration)>(IgnoreCase);
            foreach (string origin in Lineage(className).Take(localOnly ? 1 : int.MaxValue))
            {
                foreach (var declared in _classes[origin]["properties"]?.AsObject() ?? new JsonObject())
                {
                    if (!properties.ContainsKey(declared.Key) && (propertyList == null || propertyList.Contains(declared.Key)))
                    {
                        properties[declared.Key] = (origin, declared.Value.AsObject());
                    }
                }
            }
            string name = Lineage(className).First();
            string superclass = (string)_classes[name]["superclass"];
            // Only ValueMap and Values qualifiers are ever written: key properties carry no Key
            // qualifier and the class itself carries none, unlike GetClass with IncludeQualifiers
            // on a CIM server.
            return new XElement("CLASS", new XAttribute("NAME", name), superclass == null ? null : new XAttribute("SUPERCLASS", superclass),
                properties.Select(p => new XElement((bool?)p.Value.Declaration["array"] == true ? "PROPERTY.ARRAY" : "PROPERTY",
                    new XAttribute("NAME", p.Key), new XAttribute("TYPE", (string)p.Value.Declaration["type"] ?? "string"),
                    includeClassOrigin ? new XAttribute("CLASSORIGIN", p.Value.Origin) : null,
                    includeQualifiers && p.Value.Declaration["valueMap"] is JsonObject map
                        ? new[] { Qualifier("ValueMap", map.Select(v => v.Key)), Qualifier("Values", map.Select(v => (string)v.Value)) }
                        : null)));
        }

        private static XElement Qualifier(string name, IEnumerable<string> values)
        {
            return new XElement("QUALIFIER", new XAttribute("NAME", name), new XAttribute("TYPE", "string"),
                new XElement("VALUE.ARRAY", values.Select(v => new XElement("VALUE", v))));
        }

        private static string Infer(JsonNode value)
        {
            JsonNode sample = value is JsonArray array ? array.FirstOrDefault() : value;
            switch (sample?.GetValueKind())
            {
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return "boolean";
                case JsonValueKind.Number:
                    return sample.ToJsonString().Contains('.') ? "real64" : "uint64";
            }
            return "string";
        }

        private static string ValueType(JsonNode value)
        {
            string type = Infer(value);
            return type == "string" ? "string" : type == "boolean" ? "boolean" : "numeric";
        }

        private static string Text(JsonNode value)
        {
            switch (value?.GetValueKind())
            {
                case null:
                    return null;
                case JsonValueKind.String:
                    return (string)value;
                default:
                    return value.ToJsonString();
            }
        }
    }
}
