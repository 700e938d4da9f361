/*
 * Copies a string dictionary into a NameValueCollection one entry at a time; every value must be
 * non-null because ToString is called on it.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

namespace WelvaLix.WorkflowChannel
{
    internal static class DictionaryExtensions
    {
        public static NameValueCollection ToNameValueCollection(this IDictionary<string, string> dictionary)
        {
            NameValueCollection collection = new NameValueCollection();
            foreach (var kvp in dictionary)
                collection.Add(kvp.Key, kvp.Value.ToString());
            return collection;
        }
    }
}
