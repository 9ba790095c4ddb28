// The .NET members that the tray's parts call and .NET Framework lacks, each doing the same work
// with what .NET Framework has.
using System.Collections.Generic;
using System.Reflection;

internal static class Net48Compat
{
    extension(Environment)
    {
        /// <summary>
        /// The app's own executable; under Mono the process itself is mono.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    public static bool Contains(this string text, string value, StringComparison comparisonType)
        => text.IndexOf(value, comparisonType) >= 0;

    public static bool TryAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
    {
        if (dictionary.ContainsKey(key))
            return false;
        dictionary.Add(key, value);
        return true;
    }

    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
    {
        key = pair.Key;
        value = pair.Value;
    }
}
