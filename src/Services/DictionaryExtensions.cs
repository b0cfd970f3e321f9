/*
 * Adds a dictionary lookup returning an empty string for absent keys.
 */
using System.Collections.Generic;

namespace ObneVex.Services
{
    public static class DictionaryExtensions
    {
        public static string GetValueOrDefault(this Dictionary<string, string> dict, string key)
        {
            return dict.TryGetValue(key, out var value) ? value : "";
        }
    }
}
