using System;
using System.Linq;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public static class EnumHelper
    {
        /// <summary>
        /// Get an array of enum value names. If no values are given, all names of the enum are returned.
        /// </summary>
        /// <returns>An array of enum value names.</returns>
        public static String[] GetNames<TEnum>(TEnum[] values = null)
        {
            if (values == null || values.Length == 0) return Enum.GetNames(typeof(TEnum)).ToArray();
            return values.Select(v => EnumHelper.GetName(v)).ToArray();
        }

        public static String GetName<TEnum>(TEnum v)
        {
            return Enum.GetName(typeof(TEnum), v);
        }

        /// <summary>
        /// Get enum values.
        /// </summary>
        /// <returns>An array of TEnum.</returns>
        public static TEnum[] GetValues<TEnum>()
        {
            return (TEnum[])Enum.GetValues(typeof(TEnum));
        }

        /// <summary>
        /// Check if the string is valid.
        /// </summary>
        /// <param name="value">The string to be checked.</param>
        /// <returns>true or false. </returns>
        public static bool IsValid<TEnum>(string value)
        {
            var names = GetNames<TEnum>();
            if (names == null) return false;
            return names.Contains(value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Convert a string to TEnum. 
        /// </summary>
        /// <param name="value"> The string must be one of the enum value names. Empty string, null or unknown string will lead to an exception.</param>
        /// <returns>A TEnum.</returns>
        public static TEnum ParseString<TEnum>(string value)
        {
            if (!IsValid<TEnum>(value))
            {
                throw new ArgumentException(string.Format("Invalid {0} value: {1}", typeof(TEnum).Name, value));
            }
            try
            {
                return (TEnum)Enum.Parse(typeof(TEnum), value, true);
            }
            catch (Exception)
            {
                throw new Exception(String.Format("Failed to convert the string to {0}: {1}", typeof(TEnum).Name, value));
            }
        }


        public static TEnum ParseInteger<TEnum>(int value)
        {
            if (!Enum.IsDefined(typeof(TEnum), value))
            {
                throw new ArgumentException(String.Format("Invalid {0} value: {1}", typeof(TEnum).Name, value));
            }
            return (TEnum)Enum.ToObject(typeof(TEnum), value);
        }
    }
}
