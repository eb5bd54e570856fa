// Stand-in for the Jotunn modding library: its GUID, the network-compatibility attribute and the
// GUIManager calls the add-on's panels make. GUIManager builds plain stand-in objects with a Text
// or InputField on them; there is no screen, so IsHeadless says whether the host set one up.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Configs
{
    /// <summary>Namespace marker: the add-on imports this namespace but calls nothing in it.</summary>
    public static class ConfigsNamespace { }
}

namespace Jotunn.Entities
{
    /// <summary>Namespace marker: the add-on imports this namespace but calls nothing in it.</summary>
    public static class EntitiesNamespace { }
}

namespace Jotunn.Managers
{
    public sealed class GUIManager
    {
        /// <summary>Set by the host once a screen exists; null while headless.</summary>
        public static GUIManager Instance { get; set; }
        public static GameObject CustomGUIFront { get; set; }
        public static bool InputBlocked { get; private set; }
        public static bool IsHeadless() => Instance == null;
        public static void BlockInput(bool block) { InputBlocked = block; }

        public Font NorseBold { get; } = new Font();
        public Font AveriaSerif { get; } = new Font();
        public Color ValheimOrange { get; } = new Color(1f, 0.63f, 0.24f);
        public Color ValheimBeige { get; } = new Color(0.99f, 0.97f, 0.93f);

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            var panel = new GameObject("WoodPanel");
            panel.transform.SetParent(parent);
            return panel;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var made = new GameObject("Text");
            made.transform.SetParent(parent);
            made.AddComponent<Text>().text = text;
            return made;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = null,
            int fontSize = 16, float width = 0f, float height = 0f)
        {
            var made = new GameObject("InputField");
            made.transform.SetParent(parent);
            made.AddComponent<InputField>().contentType = contentType;
            return made;
        }
    }
}
