using System;
using System.Collections;

namespace Cordyceps.Core;

/// <summary>
/// Maps CLR parameter types to JSON schema type names.
/// </summary>
public static class JsonTypeConverter
{
    /// <summary>
    /// Nullable&lt;T&gt; is unwrapped first, so int? gives "integer". Anything unmatched gives
    /// "object".
    /// </summary>
    public static string GetJsonType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(string) || type == typeof(char) || type == typeof(Guid) || type == typeof(DateTime) || type.IsEnum)
            return "string";
        if (type == typeof(bool))
            return "boolean";
        if (type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort)
            || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong))
            return "integer";
        if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
            return "number";
        // string is enumerable, so it must be tested above this. Dictionaries map to "object":
        // List<int> gives "array", Dictionary<string,int> gives "object".
        if (typeof(IEnumerable).IsAssignableFrom(type) && !typeof(IDictionary).IsAssignableFrom(type))
            return "array";
        return "object";
    }
}
