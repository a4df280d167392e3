/*
 * Parses JSON text into Json.NET tokens and reads values out of them by key or key path, returning
 * null, an empty string or a caller-supplied default when a value is missing or will not convert.
 * The load methods come first; the getters then walk a token one key at a time, and each typed
 * getter converts the reached token's ToString text with TryParse or a DateTime parser. Some
 * mismatches are logged through the shared LoggerWacPlugin singleton. The last three helpers map
 * fixed severity and serviceability labels to numeric codes.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Evritra.Server.Honolulu.Common.Logging;
using Newtonsoft.Json;

namespace Evritra.Server.Honolulu.Common
{
    public class JsonUtil
    {
        /// <summary>
        /// Null or empty input gives null instead of a parse error. Dates are left unparsed so
        /// date-like strings stay plain strings, and the time getters below parse them themselves.
        /// </summary>
        public static JToken loadJToken(string jsonStr)
        {
            JToken jbody = null;
            if (string.IsNullOrEmpty(jsonStr))
            {
                return null;
            }

            using (JsonReader reader = new JsonTextReader(new StringReader(jsonStr)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                jbody = JToken.Load(reader);
            }
            return jbody;
        }

        /// <summary>
        /// A top-level JSON null or empty input returns null, but any other non-object root, such
        /// as an array, is logged as a warning and then thrown as an exception.
        /// </summary>
        public static JObject loadJObject(string jsonStr)
        {
            JToken jbody = loadJToken(jsonStr);
            if (jbody == null)
            {
                return null;
            }
            if (jbody.Type != JTokenType.Object)
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn("Try to covert JToken of type {0} to JObject.", EnumHelper.GetName(jbody.Type));
                throw new Exception(string.Format("Try to covert JToken of type {0} to JObject.", EnumHelper.GetName(jbody.Type)));
            }
            return jbody as JObject;
        }

        /// <summary>
        /// Mirrors loadJObject, but requires an array root.
        /// </summary>
        public static JArray loadJArray(string jsonStr)
        {
            JToken jbody = loadJToken(jsonStr);
            if (jbody == null)
            {
                return null;
            }
            if (jbody.Type != JTokenType.Array)
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn("Try to covert JToken of type {0} to JArray.", EnumHelper.GetName(jbody.Type));
                throw new Exception(string.Format("Try to covert JToken of type {0} to JArray.", EnumHelper.GetName(jbody.Type)));
            }
            return jbody as JArray;
        }

        /// <summary>
        /// A key holding JSON null yields "" as well, because Json.NET renders a null value as an
        /// empty string. A string value comes back without quotes, and an object or array comes
        /// back as its JSON text.
        /// </summary>
        public static string getStringValue(JToken jbody, String key)
        {
            if (jbody != null && jbody[key] != null)
            {
                return jbody[key].ToString();

            }
            return "";
        }

        /// <summary>
        /// The null checks cover only missing keys. If the value under key is an array or a scalar,
        /// Json.NET throws when subKey is applied to it.
        /// </summary>
        public static string getStringValue(JToken jbody, String key, String subKey)
        {
            if (jbody != null && jbody[key] != null && jbody[key][subKey] != null)
            {
                return jbody[key][subKey].ToString();

            }
            return "";
        }

        public static string getStringValue(JToken jbody, String key, String subKey, String key3)
        {
            if (jbody != null && jbody[key] != null && jbody[key][subKey] != null && jbody[key][subKey][key3] != null)
            {
                return jbody[key][subKey][key3].ToString();

            }
            return "";
        }

        /// <summary>
        /// Walks keys in order, so the path {"a","b"} reads jbody["a"]["b"]. A missing step returns
        /// defaultValue, but a JSON null at the end returns "" rather than the default.
        /// </summary>
        public static string getStringValue(JToken jbody, string[] keys, String defaultValue = null)
        {
            if (jbody != null && keys != null && keys.Length > 0)
            {
                JToken body = jbody;
                foreach (String key in keys)
                {
                    body = body[key];
                    if (body == null)
                    {
                        return defaultValue;
                    }
                }
                return body.ToString();

            }
            return defaultValue;
        }

        /// <summary>
        /// Unlike getStringValue, a JSON null at any step counts as missing and gives null.
        /// </summary>
        public static JToken getJTokenValue(JToken jbody, string[] keys)
        {
            if (jbody != null && keys != null && keys.Length > 0)
            {
                JToken body = jbody;
                foreach (String key in keys)
                {
                    body = body[key];
                    if (body == null || body.Type == JTokenType.Null)
                    {
                        return null;
                    }
                }
                return body;

            }
            return null;
        }

        /// <summary>
        /// Yields null when the path ends on an object or array, because those are not JValue.
        /// </summary>
        public static JValue getJValue(JToken jbody, string[] keys)
        {
            JToken token = getJTokenValue(jbody, keys);
            if (token != null)
            {
                return token as JValue;
            }
            return null;
        }

        /// <summary>
        /// The reached token's text must parse as Int32: 42 or "42" gives 42, while 4.5, "abc",
        /// JSON null or an out-of-range number fall back to defaultValue.
        /// </summary>
        public static int getIntValue(JToken jbody, String[] keys, int defaultValue = 0)
        {
            if (jbody != null && keys != null && keys.Length > 0)
            {
                int val;
                JToken body = jbody;
                foreach (String key in keys)
                {
                    body = (body)[key];
                    if (body == null)
                    {
                        return defaultValue;
                    }
                }
                if (Int32.TryParse(body.ToString(), out val))
                {
                    return val;
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Parses into an unsigned 64-bit value, so a negative number such as -5 fails TryParse and
        /// returns defaultValue.
        /// </summary>
        public static ulong getLongValue(JToken jbody, String[] keys, ulong defaultValue = 0)
        {
            if (jbody != null && keys != null && keys.Length > 0)
            {
                ulong val;
                JToken body = jbody;
                foreach (String key in keys)
                {
                    body = body[key];
                    if (body == null)
                    {
                        return defaultValue;
                    }
                }
                if (UInt64.TryParse(body.ToString(), out val))
                {
                    return val;
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// JSON true renders as "True", and Boolean.TryParse accepts it as well as the strings
        /// "true" and "false", ignoring case. Text such as 1 or "yes" fails. With ignoreException
        /// false, a missing key, unparsable text or empty arguments each throw instead of returning
        /// the default.
        /// </summary>
        public static bool getBoolValue(JToken jbody, String[] keys, bool defaultValue = false, bool ignoreException = true)
        {
            if (jbody != null && keys != null && keys.Length > 0)
            {
                bool val;
                JToken body = jbody;
                foreach (String key in keys)
                {
                    body = body[key];
                    if (body == null)
                    {
                        if (ignoreException == true)
                        {
                            return defaultValue;
                        }
                        else
                        {
                            throw new Exception("No such property found");
                        }
                    }
                }
                if (Boolean.TryParse(body.ToString(), out val))
                {
                    return val;
                }
                else if (ignoreException == false)
                {
                    throw new Exception(String.Format("It is not a Boolean type value: {0}", body.ToString()));
                }
            }
            else if (ignoreException == false)
            {
                throw new Exception("Invalid parameter");
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns the child only when it is an object. JSON null gives null silently, and any
        /// other type is logged at debug level before returning null.
        /// </summary>
        public static JObject getJObjectValue(JToken jbody, String key)
        {
            if (jbody != null && jbody[key] != null)
            {
                JToken val = jbody[key];
                if (val.Type != JTokenType.Object)
                {
                    if(val.Type != JTokenType.Null)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Debug("getJObjectValue: jbody[{0}] is not an Object, it is {1}", key,  EnumHelper.GetName(val.Type));
                    }
                }
                else
                {
                    return val as JObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Same pattern as getJObjectValue, but for arrays.
        /// </summary>
        public static JArray getJArrayValue(JToken jbody, String key)
        {
            if (jbody != null && jbody[key] != null)
            {
                JToken val = jbody[key];
                if (val.Type != JTokenType.Array)
                {
                    if (val.Type != JTokenType.Null)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Debug("getJArrayValue: jbody[{0}] is not an Array, it is {1}", key, EnumHelper.GetName(val.Type));
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return val as JArray;
                }
            }
            else
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Reads jbody[key][subKey], delegating the type check to the single-key overload.
        /// </summary>
        public static JArray getJArrayValue(JToken jbody, String key, String subKey)
        {
            if (jbody != null && jbody[key] != null)
            {
                return getJArrayValue(jbody[key], subKey);
            }
            return null;
        }

        public static JArray getJArrayValue(JToken jbody, String[] keys)
        {
            if (jbody != null && keys != null && keys.Length > 0)
            {
                JToken val = jbody;
                foreach (String key in keys)
                {
                    val = val[key];
                    if (val == null)
                    {
                        return null;
                    }
                }
                if (val.Type != JTokenType.Array)
                {
                    if(val.Type != JTokenType.Null)
                    {
                        // Only the last key of the path goes into the log message.
                        LoggerWacPlugin.GetSingleton().Logger.Debug("getJArrayValue: jbody[{0}] is not an Array, it is {1}", keys.Last(), EnumHelper.GetName(val.Type));
                    }
                }
                else
                {
                    return val as JArray;
                }
            }

            return null;
        }

        /// <summary>
        /// Convert.ToDateTime uses the current culture, so the same text can parse differently on
        /// another machine. The resulting Kind depends on whether the string carries an offset.
        /// Parse failures are always logged, and they are rethrown only when ignoreException is
        /// false.
        /// </summary>
        public static DateTime? getJTimeValue(JToken jbody, String key, bool ignoreException = true)
        {
            string value = null;
            if (jbody != null && jbody[key] != null)
            {
                value = jbody[key].ToString();
            }
            if (String.IsNullOrEmpty(value))
            {
                return null;
            }
            DateTime? tmp = null;
            try
            {
                tmp = Convert.ToDateTime(value);
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn("Exception in getJTimeValue, key({0}), value({1}), {2}\n{3}", key, value, e.Message, e.StackTrace);
                if (ignoreException == true)
                {
                    return null;
                }
                else
                {
                    throw;
                }
            }
            return tmp;
        }

        public static DateTime? getUtcTimeValue(JToken jbody, String key, bool ignoreException = true)
        {
            string value = null;
            if (jbody != null && jbody[key] != null)
            {
                value = jbody[key].ToString();
            }
            if (String.IsNullOrEmpty(value))
            {
                return null;
            }
            DateTime? tmp = null;
            try
            {
                // AdjustToUniversal shifts a value with an offset to UTC, so 10:00+02:00 becomes
                // 08:00. A value without an offset keeps its clock time and is then only labeled
                // Utc by SpecifyKind.
                tmp = DateTime.SpecifyKind(DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal), DateTimeKind.Utc);
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn("Exception in getUtcTimeValue, key({0}), value({1}), {2}\n{3}", key, value, e.Message, e.StackTrace);
                if (ignoreException == true)
                {
                    return null;
                }
                else
                {
                    throw;
                }
            }
            return tmp;
        }

        /// <summary>
        /// "OK" and "Information" share the code 200. Any other text, including null, gives 0.
        /// </summary>
        public static int getSeverityFromText(string text)
        {
            switch (text)
            {
                case "Information":
                case "OK":
                    return 200;
                case "Warning":
                    return 300;
                case "Critical":
                    return 500;
                default: return 0;
            }
        }

        /// <summary>
        /// Rewrites "OK" to "Information", which getSeverityFromText maps to the same code. All
        /// other text, including null, passes through unchanged.
        /// </summary>
        public static string mapSeverityText(string text)
        {
            if (text == "OK")
            {
                return "Information";
            }
            return text;
        }

        /// <summary>
        /// Exact, case-sensitive match. Unknown text gives 0.
        /// </summary>
        public static uint mapService(string serviceable)
        {
            switch (serviceable)
            {
                case "Not Serviceable":
                    return 100;
                case "Serviceable by Evritra":
                    return 200;
                case "Serviceable by Customer":
                    return 300;
                default: return 0;
            }
        }
    }

    /// <summary>
    /// Lets code call token.getStringValue("key") directly on a token, with the same "" result for
    /// missing keys.
    /// </summary>
    public static class JsonUtilExtension
    {
        public static string getStringValue(this JToken jbody, String key)
        {
            return JsonUtil.getStringValue(jbody, key);
        }
    }
}
