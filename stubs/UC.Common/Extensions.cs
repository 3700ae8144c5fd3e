// Stand-in for the host's UC.Common framework: extension methods (strings, objects, collections, events, URIs, JSON) and utils.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace UC.Common.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string s) => string.IsNullOrEmpty(s);

        public static string ToStringEmptyIfNull(this string s) => s ?? string.Empty;

        /// <summary>Parses "true"/"false" (any case); anything else gives the default.</summary>
        public static bool ToSafe(this string s, bool defaultValue) => bool.TryParse(s?.Trim(), out var value) ? value : defaultValue;

        /// <summary>Lower-case hex SHA-1 of the UTF-8 bytes.</summary>
        public static string Sha1(this string s) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(s)));

        public static string StripPrefix(this string s, string prefix, StringComparison comparison) =>
            s != null && !string.IsNullOrEmpty(prefix) && s.StartsWith(prefix, comparison) ? s.Substring(prefix.Length) : s;

        /// <summary>Adds the prefix unless the string already starts with it.</summary>
        public static string AddPrefix(this string s, string prefix, StringComparison comparison) =>
            s != null && s.StartsWith(prefix, comparison) ? s : prefix + s;

        /// <summary>The part before the first separator, or the whole string.</summary>
        public static string SplitLeft(this string s, string separator)
        {
            var index = s.IndexOf(separator, StringComparison.Ordinal);
            return index < 0 ? s : s.Substring(0, index);
        }

        public static bool SafeStartsWith(this string s, string prefix, StringComparison comparison) =>
            s != null && prefix != null && s.StartsWith(prefix, comparison);

        /// <summary>Splits user@domain; false when the string is not of that form.</summary>
        public static bool SplitEmailString(this string s, ref string user, ref string domain)
        {
            var index = s?.IndexOf('@') ?? -1;
            if (index <= 0 || index == s.Length - 1)
                return false;
            user = s.Substring(0, index);
            domain = s.Substring(index + 1);
            return true;
        }

        public static T DeserializeFromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);
    }

    public static class ObjectExtensions
    {
        public static string ToSafeString(this object o) => o?.ToString() ?? string.Empty;

        /// <summary>(T)o, or default(T) for null.</summary>
        public static T Cast<T>(this object o) => o == null ? default : (T)o;

        public static R Pipe<T, R>(this T value, Func<T, R> func) => func(value);

        public static string SerializeToJson(this object o, Formatting formatting) => JsonConvert.SerializeObject(o, formatting);
    }

    public static class CollectionExtensions
    {
        public static IEnumerable<T> ToEnumerableWithNullCheck<T>(this IEnumerable<T> items) => items ?? Enumerable.Empty<T>();

        public static HashSet<T> ToSet<T>(this IEnumerable<T> items) => new HashSet<T>(items);

        public static V GetOrAdd<K, V>(this Dictionary<K, V> dictionary, K key, Func<V> create)
        {
            if (!dictionary.TryGetValue(key, out var value))
                dictionary[key] = value = create();
            return value;
        }

        /// <summary>The first item of each key, in order.</summary>
        public static IEnumerable<T> Dedup<T, K>(this IEnumerable<T> items, Func<T, K> keySelector)
        {
            var seen = new HashSet<K>();
            foreach (var item in items)
                if (seen.Add(keySelector(item)))
                    yield return item;
        }
    }

    public static class EventExtensions
    {
        public static void Raise(this EventHandler handler, object sender, System.EventArgs args) => handler?.Invoke(sender, args);

        public static void Raise<T>(this EventHandler<T> handler, object sender, T args) => handler?.Invoke(sender, args);
    }

    public static class UriExtensions
    {
        /// <summary>Adds a path segment: http://h/sapi/ + token = http://h/sapi/token.</summary>
        public static Uri Append(this Uri uri, string segment)
        {
            var builder = new UriBuilder(uri);
            builder.Path = builder.Path.TrimEnd('/') + "/" + segment.TrimStart('/');
            return builder.Uri;
        }

        public static Uri ChangePort(this Uri uri, int port) => new UriBuilder(uri) { Port = port }.Uri;
    }
}

namespace UC.Common.Utils
{
    public static class DictionaryUtils
    {
        public static Dictionary<string, string> CreateStringDictionary() => new Dictionary<string, string>();

        public static Dictionary<string, string> CreateStringDictionaryAndAdd(string key, string value) => CreateStringDictionary().AddInline(key, value);

        public static Dictionary<string, string> AddInline(this Dictionary<string, string> dictionary, string key, string value)
        {
            dictionary[key] = value;
            return dictionary;
        }

        /// <summary>Adds the value unless it is null or empty.</summary>
        public static Dictionary<string, string> AddInlineIfNotDefault(this Dictionary<string, string> dictionary, string key, string value) =>
            string.IsNullOrEmpty(value) ? dictionary : dictionary.AddInline(key, value);
    }

    public static class DateTimeUtils
    {
        public static DateTime DateTimeFromUnixTimestampSeconds(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
    }
}
