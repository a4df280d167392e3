// Stand-in for the base data types (namespace Wbem.BaseDataTypes) of the WBEM client library that 003's CIM
// helpers import; here only the unsigned size value that CimPropertyArray.ArraySize returns.
namespace Wbem.BaseDataTypes
{
    /// <summary>A CIM uint32 value.</summary>
    public struct CimUInt32
    {
        private readonly uint _value;

        public CimUInt32(uint value)
        {
            _value = value;
        }

        public int ToInt()
        {
            return checked((int)_value);
        }

        public override string ToString()
        {
            return _value.ToString();
        }
    }
}
