/*
 * Deserialize and Serialize pass straight to System.Text.Json, while serializeJson writes its own
 * indented JSON by walking the object graph with an explicit stack instead of recursion. Each
 * outer pass writes one value: a scalar in full, or the opening bracket of a collection or object,
 * whose members are then pushed as a node. It then pops finished nodes, closing their brackets,
 * and takes the next member from the topmost unfinished node. Indentation and commas therefore
 * follow the stack depth and the node's item index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public static class JsonLoader
    {
        [Serializable]
        private class JsonNode
        {
            public static readonly int nodeTypeProperty = 0;
            public static readonly int nodeTypeEnumerable = 1;

            public int nodeType;
            public object value;
            public List<object> items;
            public int index;
        }

        public static T Deserialize<T>(string jsonString)
        {
            return JsonSerializer.Deserialize<T>(jsonString);
        }

        public static string Serialize<T>(T jsonObject)
        {
            return JsonSerializer.Serialize(jsonObject);
        }

        /// <summary>
        /// With the defaults, an object whose only property A holds 1 comes out as an opening
        /// brace, then a line of four spaces plus "A": 1, then a closing brace on its own line.
        /// Each depth level adds nLeading copies of cLeading, and names in excluded drop the
        /// matching properties regardless of case.
        /// </summary>
        public static string serializeJson(Object jsonObject, string[] excluded = null, char cLeading = ' ', int nLeading = 4)
        {
            string szJson = string.Empty;

            Stack<JsonNode> stack = new Stack<JsonNode>();

            Object current = jsonObject;
            // bLeading asks for indentation before the next value, bLfLeading for a line break
            // before it, and bFirst for a separating comma. After a property name, the line break
            // and comma are cleared so the value stays on the name's line.
            bool bLeading = false;
            bool bLfLeading = false;
            bool bFirst = false;

            while (true)
            {
                if (current == null)
                {
                    szJson += String.Format
                    (
                        "{0}{1}{2}null",
                        bFirst ? "," : string.Empty,
                        bLfLeading ? Environment.NewLine : string.Empty,
                        bLeading ? new string(cLeading, nLeading * stack.Count) : string.Empty
                    );
                    bLfLeading = true;
                }
                else
                {
                    Type currentType = current.GetType();
                    if (currentType.IsEnum) // written as its number
                    {
                        // The enum is replaced by its underlying integer, so the numeric branch
                        // below writes it, for example 2 rather than a member name.
                        current = Convert.ChangeType(current, Enum.GetUnderlyingType(currentType));
                        currentType = current.GetType();
                    }
                    else if (current is DateTime || current is DateTimeOffset) // written as an ISO 8601 string (their Date is one again)
                    {
                        current = ((IFormattable)current).ToString("o", CultureInfo.InvariantCulture);
                        currentType = current.GetType();
                    }

                    // Types are matched by full name, ignoring case, and a char is written as a
                    // one-character string.
                    if (string.Compare(currentType.FullName, "System.String", true) == 0 || string.Compare(currentType.FullName, "System.Char", true) == 0)
                    {
                        string szString = string.Compare(currentType.FullName, "System.Char", true) == 0 ? new string((char)current, 1) : (string)current;

                        // Backslashes are doubled before any other escape is added; otherwise the
                        // backslashes those escapes introduce would be doubled again, and a tab
                        // would come out as \\t instead of \t.
                        szJson += String.Format
                        (
                            "{0}{1}{2}\"{3}\"",
                            bFirst ? "," : string.Empty,
                            bLfLeading ? Environment.NewLine : string.Empty,
                            bLeading ? new string(cLeading, nLeading * stack.Count) : string.Empty,
                            szString
                                .Replace  ("\\","\\\\")
                                .Replace("\"", "\\\"")
                                .Replace("/", "\\/")
                                .Replace("\b", "\\b")
                                .Replace("\f", "\\f")
                                .Replace("\n", "\\n")
                                .Replace("\r", "\\r")
                                .Replace("\t", "\\t")
                        );

                        bLfLeading = true;
                    }
                    else if
                    (
                        string.Compare(currentType.FullName, "System.Int32", true) == 0 ||
                        string.Compare(currentType.FullName, "System.UInt32", true) == 0 ||
                        string.Compare(currentType.FullName, "System.Int64", true) == 0 ||
                        string.Compare(currentType.FullName, "System.UInt64", true) == 0 ||
                        string.Compare(currentType.FullName, "System.Byte", true) == 0 ||
                        string.Compare(currentType.FullName, "System.SByte", true) == 0 ||
                        string.Compare(currentType.FullName, "System.Int16", true) == 0 ||
                        string.Compare(currentType.FullName, "System.UInt16", true) == 0 ||
                        string.Compare(currentType.FullName, "System.Single", true) == 0 ||
                        string.Compare(currentType.FullName, "System.Double", true) == 0 ||
                        string.Compare(currentType.FullName, "System.Decimal", true) == 0
                    )
                    {
                        // Invariant culture keeps the decimal point as a dot, so 1.5 is never
                        // written as 1,5 under a comma-decimal locale.
                        szJson += String.Format
                        (
                            "{0}{1}{2}{3}",
                            bFirst ? "," : string.Empty,
                            bLfLeading ? Environment.NewLine : string.Empty,
                            bLeading ? new string(cLeading, nLeading * stack.Count) : string.Empty,
                            Convert.ToString(current, CultureInfo.InvariantCulture)
                        );

                        bLfLeading = true;
                    }
                    else if (string.Compare(currentType.FullName, "System.Boolean", true) == 0)
                    {
                        szJson += String.Format
                        (
                            "{0}{1}{2}{3}",
                            bFirst ? "," : string.Empty,
                            bLfLeading ? Environment.NewLine : string.Empty,
                            bLeading ? new string(cLeading, nLeading * stack.Count) : string.Empty,
                            ((Boolean)current) ? "true" : "false"
                        );

                        bLfLeading = true;
                    }
                    else if (current is IEnumerable)
                    {
                        szJson += String.Format
                        (
                            "{0}{1}{2}[",
                            bFirst ? "," : string.Empty,
                            bLfLeading ? Environment.NewLine : string.Empty,
                            bLeading ? new string(cLeading, nLeading * stack.Count) : string.Empty
                        );
                        bLfLeading = true;

                        // The elements are copied once into a list so the node can resume at index
                        // after each nested value is finished.
                        stack.Push(new JsonNode { nodeType = JsonNode.nodeTypeEnumerable, value = current, items = new List<object>(((IEnumerable)current).Cast<object>()), index = 0 });
                    }
                    else
                    {
                        // Any other value becomes an object of its public instance properties,
                        // read by reflection.
                        List<PropertyInfo> pilist = new List<PropertyInfo>(currentType.GetProperties(BindingFlags.Public | BindingFlags.Instance));
                        if (excluded != null && excluded.Length > 0)
                        {
                            List<PropertyInfo> toRemove = new List<PropertyInfo>();
                            foreach (PropertyInfo item in pilist)
                                foreach (String key in excluded)
                                    if (item.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                                        toRemove.Add(item);
                            foreach (PropertyInfo item in toRemove)
                            { pilist.Remove(item); }
                        }

                        if (pilist != null) // none: {}
                        {
                            szJson += String.Format
                            (
                                "{0}{1}{2}{{",
                                bFirst ? "," : string.Empty,
                                bLfLeading ? Environment.NewLine : string.Empty,
                                new string(cLeading, nLeading * stack.Count)
                            );
                            bLfLeading = true;

                            stack.Push(new JsonNode { nodeType = JsonNode.nodeTypeProperty, value = current, items = new List<object>(pilist), index = 0 });
                        }
                    }
                }

                JsonNode peek;

                // Nodes whose items are all written are popped here and closed at the indentation
                // of the depth left below them. When the stack empties, the top-level value is
                // complete and the text is returned.
                while (true)
                {
                    if (stack.Count == 0) return szJson;

                    peek = stack.Pop();

                    if (peek.items.Count > peek.index) break; // and peek.index is less than the enumerable end

                    szJson += String.Format
                    (
                        "{0}{1}{2}",
                        bLfLeading ? Environment.NewLine : string.Empty,
                        new string(cLeading, nLeading * stack.Count),
                        (peek.nodeType == JsonNode.nodeTypeEnumerable) ? "]" : "}"
                    );

                    bLfLeading = true;
                }

                // A comma is needed only before the second and later items of the node.
                bFirst = (peek.index > 0);

                if (peek.nodeType == JsonNode.nodeTypeProperty)
                {
                    PropertyInfo pi = (PropertyInfo)peek.items[peek.index];
                    // The node itself is popped at this point, so stack.Count + 1 gives its
                    // members one level more indentation than its brace.
                    szJson += String.Format
                    (
                        "{0}{1}{2}\"{3}\": ",
                        bFirst ? "," : string.Empty,
                        bLfLeading ? Environment.NewLine : string.Empty,
                        new string(cLeading, nLeading * (stack.Count + 1)),
                        pi.Name
                    );

                    bLfLeading = false;
                    bFirst = false;

                    current = pi.GetValue(peek.value, null); // get property value
                    bLeading = false; // no leading white spaces
                }
                else
                {
                    // A collection element starts on its own indented line.
                    current = peek.items[peek.index];
                    bLeading = true;
                }

                // The node goes back on the stack with its index advanced before current is
                // written, so a nested collection or object is pushed above it and finished first.
                ++peek.index;
                stack.Push(peek);
            }
        }
    }
}
