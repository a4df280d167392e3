// Stand-in for the data types of the WBEM client library (namespace Wbem) that 003's CIM helpers use:
// class and property names, instances, classes with their properties' qualifiers, instance names with key bindings,
// and the lists the CIM-XML operations return (DMTF DSP0201 elements INSTANCE, CLASS, INSTANCENAME, ...).
using System;
using System.Collections.Generic;
using System.Linq;
using Wbem.BaseDataTypes;

namespace Wbem
{
    /// <summary>A CIM class or property name; names compare case-insensitively (DSP0004).</summary>
    public class CimName
    {
        private readonly string _name;

        public CimName(string name)
        {
            _name = name ?? string.Empty;
        }

        public static implicit operator CimName(string name)
        {
            return name == null ? null : new CimName(name);
        }

        public override string ToString()
        {
            return _name;
        }

        public override bool Equals(object obj)
        {
            return obj is CimName other && string.Equals(_name, other._name, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(_name);
        }
    }

    /// <summary>The values of an array property or qualifier, as their CIM-XML text.</summary>
    public class CimValueList : List<string>
    {
    }

    /// <summary>A qualifier (e.g. ValueMap, Values) of a property.</summary>
    public class CimQualifier
    {
        public string Name { get; set; }
        public CimValueList ValueArray { get; set; }
    }

    /// <summary>A property (PROPERTY, PROPERTY.REFERENCE) with its value and, in a class, its qualifiers.</summary>
    public class CimProperty
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public List<CimQualifier> Qualifiers { get; } = new List<CimQualifier>();

        public CimQualifier GetQualifier(string name)
        {
            return Qualifiers.FirstOrDefault(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>An array property (PROPERTY.ARRAY); Value joins the values with commas.</summary>
    public class CimPropertyArray : CimProperty
    {
        public CimValueList ValueArray { get; set; } = new CimValueList();

        public CimUInt32 ArraySize => new CimUInt32((uint)ValueArray.Count);
    }

    /// <summary>Properties by name, case-insensitive; an absent name gives null.</summary>
    public class CimPropertyList : List<CimProperty>
    {
        public CimProperty this[string name]
        {
            get { return this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public class CimObject
    {
        public CimName ClassName { get; set; }
        public CimPropertyList Properties { get; } = new CimPropertyList();
    }

    /// <summary>A class definition (CLASS) with its properties' qualifiers.</summary>
    public class CimClass : CimObject
    {
    }

    public class CimInstance : CimObject
    {
        public CimInstanceName InstanceName { get; set; }
    }

    /// <summary>One key of an instance name: a KEYVALUE (Value, ValueType) or a VALUE.REFERENCE (Reference).</summary>
    public class CimKeyBinding
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string ValueType { get; set; }
        public CimInstanceName Reference { get; set; }
    }

    /// <summary>An instance name (INSTANCENAME): its class and key bindings.</summary>
    public class CimInstanceName
    {
        public CimName ClassName { get; set; }
        public List<CimKeyBinding> KeyBindings { get; } = new List<CimKeyBinding>();

        public CimKeyBinding GetKeyBinding(string name)
        {
            return KeyBindings.FirstOrDefault(k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            return ClassName + "." + string.Join(",", KeyBindings.Select(k => k.Name + "=\"" + (k.Reference != null ? k.Reference.ToString() : k.Value) + "\""));
        }
    }

    /// <summary>The instance name of an OBJECTPATH/INSTANCEPATH.</summary>
    public class CimInstanceNamePath
    {
        public CimInstanceName InstanceName { get; set; }
    }

    /// <summary>An instance with its path (VALUE.OBJECTWITHPATH).</summary>
    public class CimInstancePath : CimInstanceNamePath
    {
        public CimInstance Instance { get; set; }
    }

    public class CimInstanceList : List<CimInstance>
    {
    }

    public class CimInstancePathList : List<CimInstancePath>
    {
    }

    public class CimInstanceNamePathList : List<CimInstanceNamePath>
    {
    }
}
