/*
 * Renders an object's public properties as indented text for logs, using reflection and per-type
 * caches. ToString tracks which objects are being dumped on the current thread, Dump lists each
 * property by rules chosen from its value's type, and the GetString helpers print collections and
 * dictionaries. Attribute flags and the ignore list are read once per type and property name and
 * then cached for the life of the process. Nested objects that derive from ObjectToStringBase come
 * back through ToString one indent deeper, and a recursion marker stops cycles and repeated types.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Server76.Common;
using Server76.Common.Attributes;

namespace Server76.Logic.Common;

/// <summary>
/// Marks a property for base-2 output in Dump; because Inherited is false, an overriding property
/// needs its own mark.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = false)]
public class OutputAsBits : Attribute
{
    public OutputAsBits()
    {
    }
}

/// <summary>
/// Per-property decisions that Dump reads instead of checking the attributes and the ignore list
/// each time.
/// </summary>
public struct CachedPropertyInfo
{
    public bool StringToExclude { get; set; }
    public bool Ignored { get; set; }
    public bool OutputAsBits { get; set; }
}

/// <summary>
/// The reflected properties of one type plus a lazily filled map of their decisions. It is a
/// struct, but the map is a shared reference, so CacheProperty on a copy still updates the cache
/// every caller reads.
/// </summary>
public struct CachedTypeSet
{
    public ConcurrentDictionary<string, CachedPropertyInfo> CachedPropertyInfo { get; set; }
    public PropertyInfo[] PropertyInfos { get; set; }

    public CachedTypeSet(PropertyInfo[] properties)
    {
        CachedPropertyInfo = new ConcurrentDictionary<string, CachedPropertyInfo>();
        PropertyInfos = properties;
    }

    /// <summary>
    /// The Ignored flag comes from the ignoreProps of whichever call caches the property first;
    /// later calls for the same type reuse it and their lists are not consulted. TryAdd keeps the
    /// first entry if two threads race.
    /// </summary>
    public void CacheProperty(PropertyInfo property, List<string> ignoreProps)
    {
        CachedPropertyInfo cachedProperty = new()
        {
            StringToExclude = Attribute.IsDefined(property, typeof(ToStringExclude)),
            Ignored = ignoreProps != null && ignoreProps.Contains(property.Name),
            OutputAsBits = Attribute.IsDefined(property, typeof(OutputAsBits))
        };

        CachedPropertyInfo.TryAdd(property.Name, cachedProperty);
    }
}

public static class ObjectToString
{
    private static readonly ConcurrentDictionary<string, CachedTypeSet> cachedProperties = new();

    /// <summary>
    /// Objects whose nested dump is in progress on this thread.
    /// </summary>
    [ThreadStatic]
    private static HashSet<object> activeObjects;

    /// <summary>
    /// Registers obj for the length of the call, so nested dumps can spot a cycle back to it. The
    /// set compares references, and only the call that added obj removes it, so a nested call on
    /// the same object leaves the outer entry in place.
    /// </summary>
    public static string ToString(object obj, List<string> ignoreProps = null, string prefix = "", int tabs = 0, bool skipHeader = false)
    {
        activeObjects ??= new HashSet<object>(ReferenceEqualityComparer.Instance);
        bool added = obj != null && activeObjects.Add(obj);
        try
        {
            return Dump(obj, ignoreProps, prefix, tabs, skipHeader);
        }
        finally
        {
            if (added)
            {
                activeObjects.Remove(obj);
            }
        }
    }

    private static string Dump(object obj, List<string> ignoreProps, string prefix, int tabs, bool skipHeader)
    {
        if (obj == null)
        {
            return "Null object";
        }

        // Type names already expanded in this call; a later property whose value has the same type
        // name prints a recursion marker instead, even when it is a different object.
        List<string> recursiveNames = new();
        Type objtype = obj.GetType();

        // Each tab goes in front of the given prefix; tabs 1 with a two-space prefix gives a tab
        // followed by two spaces.
        for (int i = 0; i < tabs; i++)
        {
            prefix = "\t" + prefix;
        }

        // Check-then-add can race; TryAdd lets one set win, and the indexer below reads whichever
        // was stored.
        if (!cachedProperties.ContainsKey(objtype.FullName))
        {
            PropertyInfo[] properties = objtype.GetProperties();
            _ = cachedProperties.TryAdd(objtype.FullName, new CachedTypeSet(properties));
        }

        CachedTypeSet cachedTypeSet = cachedProperties[objtype.FullName];

        StringBuilder sb = new StringBuilder();

        // Each key gets a Key line; values that are not arrays or collections get a Value label,
        // and strings, being IEnumerable, get none. Each value is dumped with the current prefix
        // and tabs 0.
        if (obj is IDictionary dictionary)
        {
            sb.AppendLine($"{prefix}{"obj"}:");

            foreach (object key in dictionary.Keys)
            {
                sb.AppendLine($"{prefix} Key: {key}");

                object val = dictionary[key];
                bool hasValue = (val is Array || val is IDictionary || val is IEnumerable);
                if (!hasValue)
                {
                    sb.Append($"{prefix} Value:");
                }

                sb.Append(ToString(dictionary[key], null, prefix, 0, false));
            }

            return sb.ToString();
        }
        else if (obj is int intVal)
        {
            return intVal.ToString();
        }
        else if (obj is uint uintVal)
        {
            return uintVal.ToString();
        }
        else if (obj is string strVal)
        {
            return strVal.ToString();
        }
        else if (obj is byte byteVal)
        {
            return byteVal.ToString();
        }
        else if (obj is long longVal)
        {
            return longVal.ToString();
        }
        else if (obj is ulong ulongVal)
        {
            return ulongVal.ToString();
        }
        else if (obj is ushort ushortVal)
        {
            return ushortVal.ToString();
        }
        else if (obj is short shortVal)
        {
            return shortVal.ToString();
        }
        else

        foreach (PropertyInfo info in cachedTypeSet.PropertyInfos)
        {
            // Everything for one property sits inside this try, so a throwing getter, an indexer
            // read without an index, or a bad cast becomes an Error reading line and the loop
            // moves on.
            try
            {
                // A property named Chars is always skipped; Header is skipped only when the caller
                // asks, and nested calls pass false.
                if (info.Name == "Chars" || (info.Name == "Header" && skipHeader))
                {
                    continue;
                }

                // does not exist in cache, so add to cache
                if (!cachedTypeSet.CachedPropertyInfo.ContainsKey(info.Name))
                {
                    cachedTypeSet.CacheProperty(info, ignoreProps);
                }

                CachedPropertyInfo cachedPropertyInfo = cachedTypeSet.CachedPropertyInfo[info.Name];

                if (cachedPropertyInfo.StringToExclude || cachedPropertyInfo.Ignored)
                {
                    continue;
                }

                // Prints the value in binary: int 5 becomes 101, a ulong is reinterpreted as a
                // long with the same 64 bits, and any other type is cast to string, so a value
                // that is not a string throws and is caught below.
                if (cachedPropertyInfo.OutputAsBits)
                {
                    sb.Append($"{prefix}{info.Name}:");
                    object bitValue = info.GetValue(obj);
                    if (bitValue is int intBits)
                    {
                        sb.Append(Convert.ToString(intBits, 2));
                    }
                    else if (bitValue is uint uintBits)
                    {
                        sb.Append(Convert.ToString(uintBits, 2));
                    }
                    else if (bitValue is long longBits)
                    {
                        sb.Append(Convert.ToString(longBits, 2));
                    }
                    else if (bitValue is ulong ulongBits)
                    {
                        sb.Append(Convert.ToString((long)ulongBits, 2));
                    }
                    else if (bitValue is byte byteBits)
                    {
                        sb.Append(Convert.ToString(byteBits, 2));
                    }
                    else
                    {
                        sb.Append((string)bitValue);
                    }

                    sb.Append(Environment.NewLine);
                    continue;
                }

                var value = info.GetValue(obj);
                sb.Append($"{prefix}{info.Name}:");

                if (value != null)
                {
                    // ComponentBuffer is matched by name and cast to byte[] with no length cap,
                    // ahead of the general byte[] rule.
                    if (info.Name == "ComponentBuffer")
                    {
                        sb.Append(((byte[])value).ToHex(false));
                    }
                    else if (value is string stringValue)
                    {
                        sb.Append(stringValue);
                    }
                    else if (value is byte[] arrayValue && arrayValue.Length < 10000)
                    {
                        sb.Append("0x" + arrayValue.ToHex(false));
                    }
                    else if (value is float floatValue)
                    {
                        if (floatValue == float.MinValue)
                        {
                            sb.Append("Float Min");
                        }
                        else if (floatValue == float.MaxValue)
                        {
                            sb.Append("Float Max");
                        }
                        else
                        {
                            sb.Append(floatValue);
                        }
                    }
                    else if (value.GetType() == typeof(KeyValuePair<,>))
                    {
                        sb.Append(value.ToString());
                    }
                    else if (value is IDictionary dictionaryValue)
                    {
                        GetString(sb, info.Name, dictionaryValue, prefix);
                    }
                    else if (value is IEnumerable enumerableValue)
                    {
                        GetString(sb, info.Name, enumerableValue, prefix);
                    }
                    else if (value is Array array)
                    {
                        GetString(sb, info.Name, array, prefix);
                    }
                    else if (value is uint uintValue)
                    {
                        sb.Append(uintValue.ToString());
                    }
                    else if (value is ulong ulongValue)
                    {
                        sb.Append(ulongValue.ToString());
                    }
                    else if (info.PropertyType.IsClass)
                    {
                        string className = value.GetType().Name;
                        if (!recursiveNames.Contains(className) && !activeObjects.Contains(value))
                        {
                            // ObjectToStringBase values go back through ObjectToString.ToString
                            // with two more spaces and one more tab, so each nesting level indents
                            // further; other classes use their own ToString.
                            if (value is ObjectToStringBase objectToStringBase)
                            {
                                sb.Append($"[Class][{className}]\r\n");
                                sb.Append($"{prefix}{objectToStringBase.ToString(prefix + "  ", tabs + 1)}");
                            }
                            else
                            {
                                sb.Append("[Class]\r\n\t" + value.ToString());
                            }

                            recursiveNames.Add(className);
                        }
                        else
                        {
                            sb.Append($"[Class]{className} recursion");
                        }
                    }
                    else
                    {
                        sb.Append(value.ToString());
                    }
                }
                else
                {
                    sb.Append("null");
                }

                sb.Append("\r\n");
            }
            catch
            {
                sb.AppendLine($"{info.Name}: Error reading");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Here prefix is the property name and linePrefix the indentation, and entries are numbered
    /// from #0. The count check runs after each item, so 2001 items are written before the marker:
    /// a 5000-byte array shows #0 to #2000 and then the more line.
    /// </summary>
    private static void GetString(StringBuilder sb, string prefix, IEnumerable list, string linePrefix = "")
    {
        int i = 0;
        int count = 2000;

        sb.Append("\n");
        foreach (var obj in list)
        {
            if (obj is float floatVal)
            {
                if (floatVal == float.MinValue)
                {
                    sb.AppendLine($"{linePrefix}{prefix}#{i++}: Float Min");
                }
                else if (floatVal == float.MaxValue)
                {
                    sb.AppendLine($"{linePrefix}{prefix}#{i++}: Float Max");
                }
                else
                {
                    sb.AppendLine($"{linePrefix}{prefix}#{i++}: {floatVal}");
                }
            }
            else
            {
                sb.AppendLine($"{linePrefix}{prefix}#{i++}: {GetString(obj)}");
            }

            count--;
            if (count < 0)
            {
                sb.AppendLine("... and more..");
                return;
            }
        }
    }

    /// <summary>
    /// Formats one element: unsigned integers by their own ToString, float extremes by name,
    /// anything else by interpolation, which turns null into an empty string.
    /// </summary>
    private static string GetString(object obj)
    {
        string result = "";

        if (obj is uint)
        {
            result = ((uint)obj).ToString();
        }
        else if (obj is ulong)
        {
            result = ((ulong)obj).ToString();
        }
        else if (obj is float floatValue)
        {
            if (floatValue == float.MinValue)
            {
                result = "Float Min";
            }
            else if (floatValue == float.MaxValue)
            {
                result = "Float Max";
            }
            else
            {
                result = $"{floatValue}";
            }
        }
        else
        {
            result = $"{obj}";
        }

        return result;
    }

    /// <summary>
    /// Values of reference type, strings included, get a numbered Key line followed by their own
    /// dump; value types go on one line as #key : value. A null value throws on GetType, and the
    /// calling property's catch turns that into an Error reading line.
    /// </summary>
    private static void GetString(StringBuilder sb, string prefix, IDictionary dictionary, string linePrefix = "")
    {
        int i = 0;
        sb.AppendLine("[");
        foreach (object key in dictionary.Keys)
        {
            string strKey = key.ToString();

            if (dictionary[key].GetType().IsClass)
            {
                sb.AppendLine($"{linePrefix}{prefix}#{i} Key : {strKey}");
                sb.AppendLine($"{ToString(dictionary[key], null, linePrefix, 0, false)}");
            }
            else
            {
                sb.AppendLine($"{linePrefix}{prefix}#{strKey} : {ToString(dictionary[key], null, linePrefix)}");
            }
            i++;
        }

        sb.AppendLine("]");
    }
}

/// <summary>
/// Deriving from this makes ToString produce the reflected property dump and adds an overload that
/// carries indentation for nested dumps.
/// </summary>
public abstract class ObjectToStringBase
{
    public override string ToString()
    {
        return ObjectToString.ToString(this);
    }

    /// <summary>
    /// Used by Dump for nested values; it passes a null ignore list, so Ignored flags cached by
    /// earlier calls still apply.
    /// </summary>
    public string ToString(string prefix = "", int tabs = 0)
    {
        return ObjectToString.ToString(this, null, prefix, tabs);
    }
}
