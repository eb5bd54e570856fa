// Stand-in for the host add-on's MidgardPlus.Api (its maker's, not to be had here): registration,
// the frame tick and world-left events, translated text, synced settings and the settings panel.
// RaiseTick and RaiseWorldLeft are the stand-in's own hooks for the host example and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BepInEx.Configuration;
using UnityEngine;

namespace MidgardPlus.Api
{
    public static class MidgardApi
    {
        /// <summary>The API this host offers: a caller's major must match and its version must not be newer.</summary>
        public const int Major = 1, Version = 7;
        public static readonly List<string> Registered = new List<string>();
        public static event Action<float> Tick;
        public static event Action WorldLeft;

        public static bool Register(string guid, string title, int major, int version, out string reason)
        {
            reason = major != Major ? title + " needs API " + major + ", the host has " + Major
                : version > Version ? title + " needs API version " + version + ", the host has " + Version : null;
            if (reason != null) return false;
            Registered.Add(guid);
            return true;
        }

        public static void RaiseTick(float dt) => Tick?.Invoke(dt);
        public static void RaiseWorldLeft() => WorldLeft?.Invoke();
    }

    public static class TextApi
    {
        static readonly Dictionary<string, Dictionary<string, string>> Tables =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The game's language, set by the host; null until it knows one.</summary>
        public static string Language { get; set; } = "English";

        public static string Current() => Language;

        public static void AddTranslations(Assembly assembly, string prefix)
        {
            foreach (string resource in assembly.GetManifestResourceNames().Where(r => r.StartsWith(prefix) && r.EndsWith(".json")))
            {
                string language = resource.Substring(prefix.Length).Split('.')[0];
                using var stream = assembly.GetManifestResourceStream(resource);
                var words = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
                if (!Tables.TryGetValue(language, out var table)) Tables[language] = table = new Dictionary<string, string>();
                foreach (var pair in words) table[pair.Key] = pair.Value;
            }
        }

        public static string T(string key, params object[] args)
        {
            string text = Find(Language, key) ?? Find("English", key) ?? key;
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }

        /// <summary>The game's own localization token for a key.</summary>
        public static string Token(string key) => "$" + key;

        static string Find(string language, string key) =>
            language != null && Tables.TryGetValue(language, out var table) && table.TryGetValue(key, out var text) ? text : null;
    }

    /// <summary>A setting the server owns: Value is the server's while connected, LocalValue the own file's.</summary>
    public sealed class Synced<T>
    {
        internal Synced(ConfigEntry<T> entry) { Entry = entry; }
        public ConfigEntry<T> Entry { get; }
        public bool HasServerValue { get; private set; }
        T server;
        public T LocalValue => Entry.Value;
        public T Value => HasServerValue ? server : Entry.Value;
        public void SetServerValue(T value) { server = value; HasServerValue = true; }
    }

    public static class SettingsApi
    {
        public static readonly HashSet<long> Admins = new HashSet<long>();
        public static readonly Dictionary<string, (string Name, string Description)> Words = new Dictionary<string, (string, string)>();
        public static readonly Dictionary<string, (string Title, List<string> Keys)> Groups = new Dictionary<string, (string, List<string>)>();
        public static bool LocalIsAdmin { get; set; }

        public static Synced<T> Bind<T>(ConfigFile file, string section, string key, T defaultValue, string description) =>
            new Synced<T>(file.Bind(section, key, defaultValue, description));

        public static Synced<int> Range(ConfigFile file, string section, string key, int defaultValue, int min, int max, string description) =>
            new Synced<int>(file.Bind(section, key, defaultValue, new ConfigDescription(description, new AcceptableValueRange<int>(min, max))));

        public static bool IsAdmin(long sender) => Admins.Contains(sender);

        public static void AddSettingWords(string language, string path, string name, string description) =>
            Words[language + "|" + path] = (name, description);

        public static void AddPanelGroup(string id, string title, List<string> keys) => Groups[id] = (title, keys);
    }

    public static class PanelApi
    {
        /// <summary>Keeps a panel inside the screen; the stand-in has no screen, so it only checks its input.</summary>
        public static void Fit(RectTransform panel, Vector2 size) { }
    }
}
