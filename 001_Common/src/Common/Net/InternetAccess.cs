using Evritra.Server.Honolulu.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Evritra.Server.Honolulu.Common.Net
{
    /// <summary>
    /// This static interface class is used to detect the internet access in all modules.
    /// Note: This class must not include any import of other modules, but only common modules!
    /// 
    /// Usage: To let a cmdlet support the detection, please following these items:
    /// 1. Define two static pseudo attributes which must be public accessed!
    /// (Do not define them as "static StringBuilder ModuleName", please use property style)
    /// public static <type1> ModuleName => <value1>;
    /// public static Tuple<String, String, InternetAccess.TestInternetConnectionDelegate>[] InternetConnections => <value2>;
    /// the <type1> is generally string type like public static String ModuleName = "initial_value",  also be array type like public static String[] ModuleName =　{"item_1", ...., "item_n"}
    /// if the < type1 > is  String, <value1> is something like "\"TASK\"", or array type <value1> is  like " {\"TASK\", \"OTHER\"}"
    /// the <type2> might need Tuple<String, String, InternetAccess.TestInternetConnectionDelegate>[].  "InternetAccess" is needed even the class itself is "InternetAccess".
    /// When using Tuple array, the <value2> is something like "new Tuple<String, String, InternetAccess.TestInternetConnectionDelegate>[]{new Tuple<String, String, InternetAccess.TestInternetConnectionDelegate>(\"<url>\", \"\"+ModuleName+\" Media Service\", null)}" 
    /// The Tuple's Item1 is the url string
    /// The Tuple's Item2 is the user friendly name
    /// The Tuple's Item3 is the check delegate. It can be null to leave it default underneath implementation by HttpProxy.TestInternetConnection
    /// 
    /// 2. Collect those class into an array of Types and pass the array object to parameter "internetAccessTypes" of GetModuleInternetConnections or TestModuleInternetConnections.
    /// </summary>
    [Serializable]
    public class InternetAccess
    {
        [Serializable]
        public class InvalidClassException : Exception
        {
            public Type type { get{ return _type; } }
            private Type _type;

            public InvalidClassException(Type t) : base(String.Format("Invalid class definition for the Internet connection test: {0}", t.Name))
            {
                _type = t;
            }
        }

        /// <summary>
        /// Maps each module name to a dictionary from the trimmed URL to its friendly name. A type
        /// without both public static properties throws InvalidClassException.
        /// </summary>
        public static Dictionary<String, Dictionary<String, String>> GetModuleInternetConnections(Type[] internetAccessTypes)
        {
            Dictionary<String, Dictionary<String, String>> result = new Dictionary<string, Dictionary<string, string>>();

            foreach (Type t in internetAccessTypes)
            {
                var mnProp = t.GetProperty("ModuleName", BindingFlags.Public | BindingFlags.Static);
                var icProp = t.GetProperty("InternetConnections", BindingFlags.Public | BindingFlags.Static);
                if ( mnProp == null || icProp == null)
                {
                    throw new InvalidClassException(t);
                }
                // A ModuleName that is not a String, such as an array, casts to null, and the type
                // is then skipped.
                String mn = mnProp.GetValue(null, null) as String;
                var ic = icProp.GetValue(null, null) as Tuple<String, String, TestInternetConnectionDelegate>[];

                // Empty names and empty or null connection lists are skipped. For a repeated
                // module name only the first type is kept.
                if( !String.IsNullOrEmpty(mn) && ic != null && ic.Length > 0 && !result.ContainsKey(mn))
                {
                    // URLs that trim to the same scheme, host and port give duplicate keys, and
                    // ToDictionary throws ArgumentException.
                    result.Add(mn, ic.ToDictionary(x => _trimUri(x.Item1), x => x.Item2) );
                }
            }
            return result;
        }

        public delegate Boolean TestInternetConnectionDelegate();

        /// <summary>
        /// Runs every check one after another on the calling thread, so the call takes as long as
        /// all the checks together.
        /// </summary>
        public static Dictionary<String, Dictionary<String, Boolean>> TestModuleInternetConnections(Type[] internetAccessTypes)
        {
            Dictionary<String, Dictionary<String, Boolean>> result = new Dictionary<string, Dictionary<string, bool>>();

            foreach (Type t in internetAccessTypes)
            {
                var mnProp = t.GetProperty("ModuleName", BindingFlags.Public | BindingFlags.Static);
                var icProp = t.GetProperty("InternetConnections", BindingFlags.Public | BindingFlags.Static);
                if (mnProp == null || icProp == null)
                {
                    throw new InvalidClassException(t);
                }

                String mn = mnProp.GetValue(null, null) as String;
                var ic = icProp.GetValue(null, null) as Tuple<String, String, TestInternetConnectionDelegate>[];

                if (!String.IsNullOrEmpty(mn) && ic != null && ic.Length > 0 && !result.ContainsKey(mn))
                {
                    result.Add(mn,
                        ic.ToDictionary(x => _trimUri(x.Item1), x => x.Item3 != null ? x.Item3() :
                        String.Empty.Equals(HttpProxy.TestInternetConnection(x.Item1))));
                }

            }
            return result;
        }

        /// <summary>
        /// A null moduleNames returns the same array instance. Otherwise names match
        /// case-insensitively and the input order is kept.
        /// </summary>
        public static Type[] FilterInternetAccessTypes(Type[] internetAccessTypeCandidates, String[] moduleNames = null)
        {
            if(moduleNames != null)
            {
                // ToArray runs the filter at once, so an InvalidClassException comes from this
                // call and not later.
                return internetAccessTypeCandidates.Where(t =>
                {
                    var mnProp = t.GetProperty("ModuleName", BindingFlags.Public | BindingFlags.Static);
                    var icProp = t.GetProperty("InternetConnections", BindingFlags.Public | BindingFlags.Static);
                    if (mnProp == null || icProp == null)
                    {
                        throw new InvalidClassException(t);
                    }

                    String mn = mnProp.GetValue(null, null) as String;
                    return !String.IsNullOrEmpty(mn) && moduleNames.Contains(mn, StringComparer.OrdinalIgnoreCase);
                }).ToArray();
            }
            return internetAccessTypeCandidates;
        }

        #region private

        protected static String _trimUri(String uriString)
        {
            return new Uri(uriString).GetLeftPart(UriPartial.Authority);
        }

        #endregion

    }
}
