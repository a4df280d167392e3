// Stand-in for the CIM-XML encoding of the WBEM client library (namespace Wbem): writes the request message of
// an intrinsic method call and reads the answer's elements (DMTF DSP0200/DSP0201) into the types of CimTypes.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Wbem
{
    /// <summary>
    /// Builds the CIM-XML request text for an intrinsic method call from IPARAMVALUE elements,
    /// dropping the null ones that the param helpers return for absent values, and reads an
    /// answer's IRETURNVALUE into the CimTypes.cs instances, classes and instance names, throwing
    /// InvalidOperationException when the answer has no IMETHODRESPONSE or carries an ERROR.
    /// </summary>
    internal static class CimXml
    {
        private static int _messageId = 1000;

        /// <summary>An intrinsic method call: CIM/MESSAGE/SIMPLEREQ/IMETHODCALL with the namespace and parameters.</summary>
        public static string BuildRequest(string method, string cimNamespace, IEnumerable<XElement> paramValues)
        {
            var call = new XElement("IMETHODCALL", new XAttribute("NAME", method),
                new XElement("LOCALNAMESPACEPATH",
                    cimNamespace.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(n => new XElement("NAMESPACE", new XAttribute("NAME", n)))),
                paramValues.Where(p => p != null));
            var doc = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement("CIM", new XAttribute("CIMVERSION", "2.0"), new XAttribute("DTDVERSION", "2.0"),
                    new XElement("MESSAGE", new XAttribute("ID", System.Threading.Interlocked.Increment(ref _messageId).ToString()), new XAttribute("PROTOCOLVERSION", "1.0"),
                        new XElement("SIMPLEREQ", call))));
            return doc.Declaration + doc.ToString(SaveOptions.DisableFormatting);
        }

        public static XElement ClassNameParam(string name, CimName className)
        {
            return className == null ? null : new XElement("IPARAMVALUE", new XAttribute("NAME", name), new XElement("CLASSNAME", new XAttribute("NAME", className.ToString())));
        }

        public static XElement BoolParam(string name, bool? value)
        {
            return value == null ? null : new XElement("IPARAMVALUE", new XAttribute("NAME", name), new XElement("VALUE", value.Value ? "TRUE" : "FALSE"));
        }

        public static XElement StringParam(string name, string value)
        {
            return value == null ? null : new XElement("IPARAMVALUE", new XAttribute("NAME", name), new XElement("VALUE", value));
        }

        public static XElement StringArrayParam(string name, string[] values)
        {
            return values == null ? null : new XElement("IPARAMVALUE", new XAttribute("NAME", name), new XElement("VALUE.ARRAY", values.Select(v => new XElement("VALUE", v))));
        }

        public static XElement InstanceNameParam(string name, CimInstanceName instanceName)
        {
            return new XElement("IPARAMVALUE", new XAttribute("NAME", name), WriteInstanceName(instanceName));
        }

        private static XElement WriteInstanceName(CimInstanceName instanceName)
        {
            return new XElement("INSTANCENAME", new XAttribute("CLASSNAME", instanceName.ClassName.ToString()),
                instanceName.KeyBindings.Select(k => new XElement("KEYBINDING", new XAttribute("NAME", k.Name),
                    k.Reference != null
                        ? new XElement("VALUE.REFERENCE", WriteInstanceName(k.Reference))
                        : new XElement("KEYVALUE", new XAttribute("VALUETYPE", k.ValueType ?? "string"), k.Value))));
        }

        /// <summary>The IRETURNVALUE of the answer to the given method; a CIM ERROR element throws.</summary>
        public static XElement ReadReturnValue(string responseXml, string method)
        {
            var response = XDocument.Parse(responseXml).Descendants("IMETHODRESPONSE").FirstOrDefault();
            if (response == null)
            {
                throw new InvalidOperationException(string.Format("CIM-XML answer to {0} has no IMETHODRESPONSE", method));
            }
            var error = response.Element("ERROR");
            if (error != null)
            {
                throw new InvalidOperationException(string.Format("CIM error {0} on {1}: {2}",
                    (string)error.Attribute("CODE"), method, (string)error.Attribute("DESCRIPTION")));
            }
            return response.Element("IRETURNVALUE") ?? new XElement("IRETURNVALUE");
        }

        public static CimInstance ReadInstance(XElement e, CimInstanceName name)
        {
            var instance = new CimInstance { ClassName = (string)e.Attribute("CLASSNAME"), InstanceName = name };
            ReadProperties(e, instance.Properties);
            return instance;
        }

        public static CimClass ReadClass(XElement e)
        {
            var cls = new CimClass { ClassName = (string)e.Attribute("NAME") };
            ReadProperties(e, cls.Properties);
            return cls;
        }

        private static void ReadProperties(XElement owner, CimPropertyList properties)
        {
            foreach (var p in owner.Elements())
            {
                CimProperty property;
                switch (p.Name.LocalName)
                {
                    case "PROPERTY":
                        property = new CimProperty { Value = (string)p.Element("VALUE") };
                        break;
                    case "PROPERTY.ARRAY":
                        var array = new CimPropertyArray { ValueArray = ReadValueArray(p.Element("VALUE.ARRAY")) };
                        array.Value = p.Element("VALUE.ARRAY") == null ? null : string.Join(",", array.ValueArray);
                        property = array;
                        break;
                    case "PROPERTY.REFERENCE":
                        var reference = ReadReference(p.Element("VALUE.REFERENCE"));
                        property = new CimProperty { Value = reference?.ToString() };
                        break;
                    default:
                        continue;
                }
                property.Name = (string)p.Attribute("NAME");
                property.Qualifiers.AddRange(p.Elements("QUALIFIER").Select(ReadQualifier));
                properties.Add(property);
            }
        }

        private static CimQualifier ReadQualifier(XElement q)
        {
            return new CimQualifier
            {
                Name = (string)q.Attribute("NAME"),
                ValueArray = q.Element("VALUE.ARRAY") == null ? null : ReadValueArray(q.Element("VALUE.ARRAY"))
            };
        }

        private static CimValueList ReadValueArray(XElement valueArray)
        {
            var list = new CimValueList();
            if (valueArray != null)
            {
                list.AddRange(valueArray.Elements().Select(v => v.Name.LocalName == "VALUE" ? v.Value : null));
            }
            return list;
        }

        /// <summary>INSTANCENAME, or the INSTANCENAME inside INSTANCEPATH / LOCALINSTANCEPATH / VALUE.REFERENCE.</summary>
        public static CimInstanceName ReadInstanceName(XElement e)
        {
            if (e == null)
            {
                return null;
            }
            if (e.Name.LocalName != "INSTANCENAME")
            {
                return ReadInstanceName(e.Descendants("INSTANCENAME").FirstOrDefault());
            }
            var name = new CimInstanceName { ClassName = (string)e.Attribute("CLASSNAME") };
            foreach (var kb in e.Elements("KEYBINDING"))
            {
                var keyValue = kb.Element("KEYVALUE");
                name.KeyBindings.Add(new CimKeyBinding
                {
                    Name = (string)kb.Attribute("NAME"),
                    Value = keyValue?.Value,
                    ValueType = keyValue == null ? null : ((string)keyValue.Attribute("VALUETYPE") ?? "string"),
                    Reference = ReadReference(kb.Element("VALUE.REFERENCE"))
                });
            }
            return name;
        }

        private static CimInstanceName ReadReference(XElement valueReference)
        {
            return valueReference == null ? null : ReadInstanceName(valueReference.Elements().FirstOrDefault());
        }
    }
}
