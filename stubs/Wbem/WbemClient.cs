// Stand-in for the WBEM client of the WBEM client library (namespace Wbem) that 003's CIM helpers use to read a
// BMC's CIM server: the intrinsic operations EnumerateInstances, GetClass, Associators and AssociatorNames as
// CIM-XML over HTTPS POST to https://host:port/cimom with HTTP Basic authentication (DMTF DSP0200/DSP0201).
// The BMC's certificate is self-signed, so any server certificate is accepted.
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;

namespace Wbem
{
    /// <summary>Parameters of GetClass; only those set are sent, the server takes DSP0200's defaults for the rest.</summary>
    public class GetClassOpSettings
    {
        public GetClassOpSettings(CimName className)
        {
            ClassName = className;
        }

        public CimName ClassName { get; set; }
        public bool? LocalOnly { get; set; }
        public bool? IncludeQualifiers { get; set; }
        public bool? IncludeClassOrigin { get; set; }
        public string[] PropertyList { get; set; }
    }

    /// <summary>Parameters of EnumerateInstances: those of GetClass and DeepInheritance; only those set are sent.</summary>
    public class EnumerateInstancesOpSettings : GetClassOpSettings
    {
        public EnumerateInstancesOpSettings(CimName cimClass) : base(cimClass)
        {
        }

        public bool? DeepInheritance { get; set; }
    }

    /// <summary>Parameters of AssociatorNames for an instance name; only those set are sent.</summary>
    public class AssociatorNamesWithInstanceNameOpSettings
    {
        public AssociatorNamesWithInstanceNameOpSettings(CimInstanceName instanceName)
        {
            InstanceName = instanceName;
        }

        public CimInstanceName InstanceName { get; set; }
        public CimName AssocClass { get; set; }
        public CimName ResultClass { get; set; }
        public string Role { get; set; }
        public string ResultRole { get; set; }
    }

    /// <summary>Parameters of Associators for an instance name; only those set are sent.</summary>
    public class AssociatorsWithInstanceNameOpSettings : AssociatorNamesWithInstanceNameOpSettings
    {
        public AssociatorsWithInstanceNameOpSettings(CimInstanceName instanceName) : base(instanceName)
        {
        }

        public bool? IncludeClassOrigin { get; set; }
    }

    public class WbemClient
    {
        private static readonly HttpClient _http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true
        })
        {
            Timeout = TimeSpan.FromMinutes(5)
        };

        private readonly int _port;
        private readonly string _namespace;

        public WbemClient(string host, int port, string user, string password, string cimNamespace)
        {
            Hostname = host;
            _port = port;
            Username = user;
            Password = password;
            _namespace = cimNamespace;
        }

        public string Hostname { get; }

        public string Username { get; }

        public string Password { get; }

        public CimInstanceList EnumerateInstances(CimName className)
        {
            return EnumerateInstances(new EnumerateInstancesOpSettings(className));
        }

        public CimInstanceList EnumerateInstances(EnumerateInstancesOpSettings settings)
        {
            var result = Invoke("EnumerateInstances", ClassParams(settings).Append(
                CimXml.BoolParam("DeepInheritance", settings.DeepInheritance)).ToArray());
            var list = new CimInstanceList();
            list.AddRange(result.Elements("VALUE.NAMEDINSTANCE").Select(v =>
                CimXml.ReadInstance(v.Element("INSTANCE"), CimXml.ReadInstanceName(v.Element("INSTANCENAME")))));
            return list;
        }

        public CimClass GetClass(CimName className)
        {
            return GetClass(new GetClassOpSettings(className));
        }

        public CimClass GetClass(GetClassOpSettings settings)
        {
            var result = Invoke("GetClass", ClassParams(settings));
            var cls = result.Element("CLASS");
            return cls == null ? null : CimXml.ReadClass(cls);
        }

        public CimInstancePathList Associators(AssociatorsWithInstanceNameOpSettings settings)
        {
            var result = Invoke("Associators", AssociationParams(settings).Append(
                CimXml.BoolParam("IncludeClassOrigin", settings.IncludeClassOrigin)).ToArray());
            var list = new CimInstancePathList();
            foreach (var owp in result.Elements("VALUE.OBJECTWITHPATH").Where(x => x.Element("INSTANCE") != null))
            {
                var path = new CimInstancePath { InstanceName = CimXml.ReadInstanceName(owp.Element("INSTANCEPATH")) };
                path.Instance = CimXml.ReadInstance(owp.Element("INSTANCE"), path.InstanceName);
                list.Add(path);
            }
            return list;
        }

        public CimInstanceNamePathList AssociatorNames(AssociatorNamesWithInstanceNameOpSettings settings)
        {
            var result = Invoke("AssociatorNames", AssociationParams(settings));
            var list = new CimInstanceNamePathList();
            foreach (var instancePath in result.Elements("OBJECTPATH").Select(o => o.Element("INSTANCEPATH")).Where(x => x != null))
            {
                list.Add(new CimInstanceNamePath { InstanceName = CimXml.ReadInstanceName(instancePath) });
            }
            return list;
        }

        private static XElement[] ClassParams(GetClassOpSettings settings)
        {
            return new[]
            {
                CimXml.ClassNameParam("ClassName", settings.ClassName),
                CimXml.BoolParam("LocalOnly", settings.LocalOnly),
                CimXml.BoolParam("IncludeQualifiers", settings.IncludeQualifiers),
                CimXml.BoolParam("IncludeClassOrigin", settings.IncludeClassOrigin),
                CimXml.StringArrayParam("PropertyList", settings.PropertyList)
            };
        }

        private static XElement[] AssociationParams(AssociatorNamesWithInstanceNameOpSettings settings)
        {
            return new[]
            {
                CimXml.InstanceNameParam("ObjectName", settings.InstanceName),
                CimXml.ClassNameParam("AssocClass", settings.AssocClass),
                CimXml.ClassNameParam("ResultClass", settings.ResultClass),
                CimXml.StringParam("Role", settings.Role),
                CimXml.StringParam("ResultRole", settings.ResultRole)
            };
        }

        /// <summary>POSTs one intrinsic method call to /cimom and returns the IRETURNVALUE of its answer.</summary>
        private XElement Invoke(string method, params XElement[] paramValues)
        {
            string body = CimXml.BuildRequest(method, _namespace, paramValues);
            string host = Hostname.Contains(":") && !Hostname.StartsWith("[") ? "[" + Hostname + "]" : Hostname;
            using (var request = new HttpRequestMessage(HttpMethod.Post, string.Format("https://{0}:{1}/cimom", host, _port)))
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/xml");
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password)));
                request.Headers.Add("CIMProtocolVersion", "1.0");
                request.Headers.Add("CIMOperation", "MethodCall");
                request.Headers.Add("CIMMethod", method);
                request.Headers.Add("CIMObject", Uri.EscapeDataString(_namespace));

                using (var response = _http.Send(request))
                {
                    string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        string cimError = response.Headers.TryGetValues("CIMError", out var values) ? string.Join(",", values) : string.Empty;
                        throw new InvalidOperationException(string.Format("CIM {0} failed: HTTP {1} {2}", method, (int)response.StatusCode, cimError).Trim());
                    }
                    return CimXml.ReadReturnValue(text, method);
                }
            }
        }
    }
}
