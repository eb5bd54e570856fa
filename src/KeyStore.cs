/*
 * Stores named service keys as name=value lines in one text file, and finds a key by checking an
 * environment variable before that file. Get and Has read the file line by line through Split. Set
 * rewrites the whole file and hands it to Atomic, which stages a temporary file beside the target
 * and swaps it in. Migrate pulls the two old entries out of the config and stores each with Set
 * unless the store already holds that name. Only then does it rewrite the config, through the same
 * Atomic path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MidgardPlus.Minds
{
    /// <summary>
    /// Where Living Minds keeps its API keys.<para>
    /// One file, <c>keys.txt</c> under the roaming application data folder, with one
    /// <c>name=value</c> pair per line:
    /// </para>
    /// <code>
    /// # comments are allowed
    /// chat=example-placeholder-not-a-real-key
    /// voice=example-placeholder-not-a-real-key
    /// </code>
    /// <para>Keys once kept in the config under <c>API key</c> and <c>Voice service key</c>
    /// are moved here by <see cref="Migrate"/>.</para></summary>
    public static class KeyStore
    {
        public const string Chat = "chat";
        public const string VoiceName = "voice";

        /// <summary>
        /// Order matters: Migrate sends OldConfigNames[0] to the chat entry and the other name to
        /// the voice entry.
        /// </summary>
        public static readonly string[] OldConfigNames = { "API key", "Voice service key" };

        /// <summary>
        /// Files are written without a byte-order mark.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        public static string DefaultPath()
        {
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // When no application data folder is reported, a .config folder under the personal
            // folder is used instead.
            if (string.IsNullOrEmpty(roaming))
            {
                roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".config");
            }

            return Path.Combine(roaming, "SoldeTo", "LivingMinds", "keys.txt");
        }

        /// <summary>The stored value, or empty.  A missing or unreadable file is no key, never an exception.</summary>
        public static string Get(string path, string name)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return "";
                }

                // Only '\n' splits lines; a trailing '\r' from CRLF files is trimmed away by
                // Split, and the first entry whose name matches, ignoring case, wins.
                foreach (string line in File.ReadAllText(path, Utf8).Split('\n'))
                {
                    if (Split(line, out string entry, out string value) && string.Equals(entry, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return value;
                    }
                }
            }
            catch (Exception)
            {
                // No answer is better than a crash for a player who did not ask for one.
            }

            return "";
        }

        public static bool Has(string path, string name)
        {
            return Get(path, name).Length > 0;
        }

        /// <summary>
        /// Sets <paramref name="name"/>, keeping the rest of the file.<para>
        /// Empty removes the entry.  Comments, blank lines and unrelated pairs come back untouched;
        /// the write itself is the whole file replaced (stage, rename), so a process that dies
        /// mid-write never leaves half a key behind.</para></summary>
        public static bool Set(string path, string name, string value)
        {
            try
            {
                // Trimmed and stripped of line breaks so a pasted value can never spill onto a
                // second line of the file; a value that is only whitespace counts as empty and
                // removes the entry.
                string incoming = (value ?? "").Trim().Replace("\r", "").Replace("\n", "");
                List<string> lines = new List<string>();

                if (File.Exists(path))
                {
                    // CRLF is folded to LF, and the file is written back with LF only.
                    string read = File.ReadAllText(path, Utf8).Replace("\r\n", "\n");
                    lines.AddRange(read.Split('\n'));

                    // The newline an editor always writes is a blank line, not an entry.
                    while (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
                    {
                        lines.RemoveAt(lines.Count - 1);
                    }
                }

                bool done = false;

                for (int at = 0; at < lines.Count; at++)
                {
                    // The first matching entry takes the new value in place; any later duplicate,
                    // and every match when clearing, is removed, and at-- keeps the index on the
                    // line that slid into the freed slot. E.g. lines Chat=a, x=1, chat=b set to c
                    // give chat=c, x=1.
                    if (!Split(lines[at], out string entry, out _) || !string.Equals(entry, name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!done && incoming.Length > 0)
                    {
                        lines[at] = name + "=" + incoming;
                        done = true;
                    }
                    else
                    {
                        lines.RemoveAt(at);
                        at--;
                    }
                }

                // A name not yet in the file is appended at the end.
                if (!done && incoming.Length > 0)
                {
                    lines.Add(name + "=" + incoming);
                }

                // An empty store is written as an empty file; otherwise every line, the last
                // included, ends with a newline.
                Atomic(path, lines.Count == 0 ? "" : string.Join("\n", lines) + "\n");
                return true;
            }
            catch (Exception)
            {
                // Any failure while reading or writing is reported as false rather than thrown.
                return false;
            }
        }

        /// <summary>
        /// The value the launcher uses: the environment first, the file second.<para>
        /// An empty answer from the environment is "not set", never a way to clear the file, and
        /// a failure to read the environment falls back to the file as well.</para></summary>
        public static string Resolve(string path, string name, string variable, string defaultVariable, Func<string, string> environment)
        {
            // A blank variable name falls back to defaultVariable, while a given one is trimmed,
            // so " MY_KEY " looks up MY_KEY.
            string wanted = string.IsNullOrWhiteSpace(variable) ? defaultVariable : variable.Trim();

            try
            {
                // The lookup is passed in as a function, so a null function means the file alone
                // decides.
                string read = environment != null ? environment(wanted) : null;
                string value = (read ?? "").Trim();

                if (value.Length > 0)
                {
                    return value;
                }
            }
            catch (Exception)
            {
            }

            return Get(path, name);
        }

        /// <summary>
        /// Moves the <c>API key</c>/<c>Voice service key</c> lines out of the config into the store.<para>
        /// Every config line that was that entry - and the comment block above it - is removed
        /// with it; the rest of the config keeps every line it had.</para>
        /// <para>Existing store entries win: a name the store already holds is not overwritten.</para></summary>
        public static bool Migrate(string configPath, string keysPath)
        {
            try
            {
                if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath))
                {
                    return false;
                }

                string raw = File.ReadAllText(configPath, Utf8);
                // The config's own line ending is remembered so the rewrite keeps it.
                string newline = raw.Contains("\r\n") ? "\r\n" : "\n";
                string[] all = raw.Replace("\r\n", "\n").Split('\n');
                Dictionary<string, string> moved = new Dictionary<string, string>();
                List<string> rewritten = new List<string>();

                for (int at = 0; at < all.Length; at++)
                {
                    // OldName matches only exact-case names at the start of a line, so a
                    // commented-out entry such as "# API key = x" stays in the config.
                    string name = OldName(all[at], out string value);

                    if (name == null)
                    {
                        rewritten.Add(all[at]);
                        continue;
                    }

                    // The comment block that described the entry goes with it.
                    while (rewritten.Count > 0 && rewritten[rewritten.Count - 1].TrimStart().StartsWith("#", StringComparison.Ordinal))
                    {
                        rewritten.RemoveAt(rewritten.Count - 1);
                    }

                    // Only the first non-empty value of each name is kept; an entry with an empty
                    // value is still removed from the config but moves nothing.
                    if (value.Length > 0 && !moved.ContainsKey(name))
                    {
                        moved[name] = value;
                    }

                    // A blank line after the entry goes too when a blank line already stands before it.
                    if (at + 1 < all.Length && all[at + 1].Trim().Length == 0 && rewritten.Count > 0 && rewritten[rewritten.Count - 1].Trim().Length == 0)
                    {
                        // Skipping the following blank line keeps the removal from leaving two
                        // blank lines in a row: "A", "", "# c", "API key=x", "", "B" becomes "A",
                        // "", "B".
                        at++;
                    }
                }

                // Nothing was removed, so there is nothing to migrate and the config is left as it
                // is.
                if (rewritten.Count == all.Length)
                {
                    return false;
                }

                foreach (KeyValuePair<string, string> pair in moved)
                {
                    string entry = pair.Key == OldConfigNames[0] ? Chat : VoiceName;

                    // Store writes come before the config rewrite: if one fails, the config keeps
                    // its keys and false is returned, so no key is lost.
                    if (!Has(keysPath, entry) && !Set(keysPath, entry, pair.Value))
                    {
                        return false;
                    }
                }

                // Splitting kept the empty string after a final newline, so joining restores that
                // newline too.
                Atomic(configPath, string.Join(newline, rewritten));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>An old config line's name and value, or null for a line that was not one of them.</summary>
        public static string OldName(string line, out string value)
        {
            value = "";
            // Names must match exactly, case and single space included; the value is everything
            // after the first '=' on the line, trimmed.
            Match match = Regex.Match(line ?? "", @"^\s*(API key|Voice service key)\s*=(.*)$");

            if (!match.Success)
            {
                return null;
            }

            value = match.Groups[2].Value.Trim();
            return match.Groups[1].Value;
        }

        /// <summary>One file line as <c>name=value</c>; comments and blanks are none.</summary>
        private static bool Split(string line, out string name, out string value)
        {
            name = "";
            value = "";
            string wanted = (line ?? "").Trim();
            int eq = wanted.IndexOf('=');

            // eq <= 0 rejects lines with no '=' and lines whose name would be empty; only the
            // first '=' splits, so chat=a=b reads as name chat, value a=b.
            if (wanted.Length == 0 || wanted.StartsWith("#", StringComparison.Ordinal) || eq <= 0)
            {
                return false;
            }

            name = wanted.Substring(0, eq).Trim();
            value = wanted.Substring(eq + 1).Trim();
            return name.Length > 0;
        }

        private static void Atomic(string path, string text)
        {
            // The folder is created first so a first save to a fresh path succeeds.
            string folder = Path.GetDirectoryName(path);

            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Next to the target, so the rename never crosses a filesystem.
            string stage = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            File.WriteAllText(stage, text, Utf8);

            if (File.Exists(path))
            {
                // File.Replace swaps in the staged file when a target exists, with null so no
                // backup copy is kept; File.Move covers the first write, since Replace needs an
                // existing target.
                File.Replace(stage, path, null);
            }
            else
            {
                File.Move(stage, path);
            }
        }
    }
}
