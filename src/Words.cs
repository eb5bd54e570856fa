/*
 * Returns translated text for a language and key from JSON tables embedded in the assembly. All
 * reads every matching resource once into a cache keyed by language. In falls back from the asked
 * language to English and then to the key itself. Format fills that text as a composite format
 * string, translating "minds_" arguments and resolving "$" arguments through a callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace MidgardPlus.Minds
{
    public static class Words
    {
        /// <summary>
        /// A resource named Prefix + "Russian.json" fills the Russian table. Only the text before
        /// the first following dot names the language, so "Russian.extra.json" merges into the same
        /// table.
        /// </summary>
        public const string Prefix = "MidgardPlusMinds.Translations.";
        /// <summary>
        /// Built on first use. Language names match ignoring case; keys match exactly.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _all;

        public static readonly string[] Languages =
            { "English", "Russian", "Spanish", "Portuguese_Brazilian", "Italian" };

        /// <summary>
        /// Tries the asked language, then English, then returns the key unchanged. For example, a
        /// key missing from both tables comes back as the key itself.
        /// </summary>
        public static string In(string language, string key)
        {
            Dictionary<string, Dictionary<string, string>> all = All();
            Dictionary<string, string> table;
            // A null language is looked up as the empty string, which names no table, so English
            // is used.
            if (all.TryGetValue(language ?? "", out table) && table.TryGetValue(key, out string text))
            {
                return text;
            }
            return all.TryGetValue("English", out table) && table.TryGetValue(key, out text) ? text : key;
        }

        /// <summary>
        /// Unlike In, there is no English fallback: this is true only when the asked language's own
        /// table holds the key.
        /// </summary>
        public static bool Has(string language, string key)
        {
            Dictionary<string, string> table;
            return All().TryGetValue(language, out table) && table.ContainsKey(key);
        }

        /// <summary>
        /// Each argument becomes one placeholder value. Arguments starting with "minds_" are
        /// translated with In, those starting with "$" go to item when one is given, and null
        /// counts as empty. For example, "{0} has {1}" with ["minds_smith", "$coins"] puts the
        /// translated smith text in {0} and item("$coins") in {1}.
        /// </summary>
        public static string Format(string language, string key, IList<string> args, Func<string, string> item = null)
        {
            string template = In(language, key);
            object[] values = new object[args != null ? args.Count : 0];
            for (int i = 0; i < values.Length; i++)
            {
                string value = args[i] ?? "";
                if (value.StartsWith("minds_", StringComparison.Ordinal))
                {
                    values[i] = In(language, value);
                }
                else if (value.StartsWith("$", StringComparison.Ordinal) && item != null)
                {
                    values[i] = item(value);
                }
                else
                {
                    values[i] = value;
                }
            }
            try
            {
                // Invariant culture keeps number and date formatting in placeholders the same in
                // every language.
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, template, values);
            }
            catch (FormatException)
            {
                return template;
            }
        }

        /// <summary>
        /// Reads every embedded resource under Prefix that ends in .json. Resources that are
        /// unreadable, or that do not map to an object, are skipped without stopping the others.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> All()
        {
            if (_all != null)
            {
                return _all;
            }
            _all = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Assembly assembly = Assembly.GetExecutingAssembly();
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                if (!resource.StartsWith(Prefix, StringComparison.Ordinal)
                    || !resource.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string file = resource.Substring(Prefix.Length);
                int dot = file.IndexOf('.');
                // A name with no language part before the dot is skipped.
                if (dot <= 0)
                {
                    continue;
                }
                string language = file.Substring(0, dot);
                try
                {
                    using (Stream stream = assembly.GetManifestResourceStream(resource))
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        Dictionary<string, object> table = Json.Map(Json.Parse(reader.ReadToEnd()));
                        if (table == null)
                        {
                            continue;
                        }
                        Dictionary<string, string> strings;
                        if (!_all.TryGetValue(language, out strings))
                        {
                            strings = new Dictionary<string, string>(StringComparer.Ordinal);
                            _all[language] = strings;
                        }
                        foreach (KeyValuePair<string, object> kv in table)
                        {
                            // Non-string values are ignored. When several resources feed one
                            // language, a later resource overwrites keys an earlier one set.
                            if (kv.Value is string text)
                            {
                                strings[kv.Key] = text;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Log may still be null this early, so the warning is simply skipped in that
                    // case.
                    Plugin.Log?.LogWarning("Could not read " + resource + ": " + ex.Message);
                }
            }
            return _all;
        }
    }
}
