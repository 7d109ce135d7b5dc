/*
 * Keeps localized texts in memory, keyed first by component name and then by numeric text id,
 * behind one shared instance created at type load. WriteText adds or replaces entries; GetText
 * returns null when either key is missing.
 */
using System;
using System.Collections.Generic;

namespace ZalleTor.App.Client.Localization
{
    public class LocalizationCache
    {
        private static LocalizationCache instance = new LocalizationCache();
        public static LocalizationCache Instance { get { return instance; } }

        private Dictionary<string, Dictionary<int, string>> cache = new Dictionary<string, Dictionary<int, string>>();

        private LocalizationCache() { }

        public string GetText(string component, int id)
        {
            string result = null;
            Dictionary<int, string> index;
            if (cache.TryGetValue(component, out index))
            {
                index.TryGetValue(id, out result);
            }

            return result;
        }

        public void WriteText(string component, int id, string text)
        {
            Dictionary<int, string> index;
            if (!cache.TryGetValue(component, out index))
            {
                index = new Dictionary<int, string>();
                cache[component] = index;
            }

            // Stored text is trimmed, and a null text throws here.
            index[id] = text.Trim();
        }

    }
}
