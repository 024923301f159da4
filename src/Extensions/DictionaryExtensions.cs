/*
 * Reads typed settings from a string-to-string dictionary. Missing keys and empty values give the
 * caller's default, enum types are parsed case-insensitively through Enum<T>, and other types go
 * through Convert.ChangeType, which uses the current culture.
 */
using System;
using System.Collections.Generic;

namespace Aggregator.Agent.Core.Extensions
{
    public static class DictionaryExtensions
    {
        public static T Get<T>(this IDictionary<String, String> settings, String key)
        {
            return Get<T>(settings, key, default(T));
        }

        /// <summary>
        /// A value that cannot be converted returns the default and does not throw: "abc" for int
        /// gives defaultValue, and "42" gives 42. Convert.ChangeType cannot target
        /// Nullable&lt;T&gt;, so a nullable T also falls back to the default.
        /// </summary>
        public static T Get<T>(this IDictionary<String, String> settings, String key, T defaultValue)
        {
            if (!settings.ContainsKey(key))
            {
                return defaultValue;
            }

            var val = settings[key];
            if (String.IsNullOrEmpty(val))
            {
                return defaultValue;
            }

            try
            {
                var type = typeof(T);
                if (type.IsEnum)
                {
                    return Enum<T>.ParseIgnoringCase(val, defaultValue);
                }
                return (T)Convert.ChangeType(val, type);
            }
            catch
            {
                return defaultValue;
            }

        }
    }
}
