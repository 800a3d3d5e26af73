using System.Collections.Generic;

namespace BoreOctopus.App.Core.OctopusClassLibrary.Helper
{
    public static class DictionaryExtension
    {
        /// <summary>
        /// Adds the entry, or replaces the value of an existing key.
        /// </summary>
        public static void Update<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            dictionary[key] = value;
        }
    }
}
