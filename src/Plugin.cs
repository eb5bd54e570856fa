/*
 * Sets up the add-on and drives it while a world is loaded. Awake moves stored keys first, then
 * registers with the host API. Settings, Harmony patches, event hooks and commands are set up only
 * if registration succeeds. Frame keeps world presence in a static flag and calls Left when the
 * world objects disappear. Left is also hooked to the host's WorldLeft event. OnDestroy makes a
 * last save attempt.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Minds
{
    /// <summary>
    /// The host must be at least 1.66.1, Jotunn must be present, and every client must run this
    /// add-on with matching major and minor version.
    /// </summary>
    [BepInPlugin(Guid, Title, Version)]
    [BepInDependency("midgardplus", "1.66.1")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod,
                                       Jotunn.Utils.VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "midgardplus.minds";
        public const string Title = "MidgardPlus Living Minds";
        public const string Version = "0.1.1";
        public const int ApiMajor = 1;
        public const int ApiVersion = 7;

        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }
        public static bool Registered { get; private set; }

        /// <summary>
        /// Static because the static Frame reads it. It starts false, so the first in-world frame
        /// sets it to true without calling Left.
        /// </summary>
        static bool _inWorld;
        /// <summary>
        /// Set only when the migration moved keys. ScrubOldKeys does nothing unless it is set.
        /// </summary>
        bool _moved;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // Runs before registration, so keys are moved even if the host refuses this add-on.
            MoveOldKeys();

            // On refusal Awake returns early: nothing below runs and Registered stays false.
            if (!MidgardApi.Register(Guid, Title, ApiMajor, ApiVersion, out string reason))
            {
                Log.LogWarning("Living Minds stays off: " + reason);
                return;
            }

            Registered = true;
            TextApi.AddTranslations(System.Reflection.Assembly.GetExecutingAssembly(), Words.Prefix);
            MindsSettings.Bind(this);
            Voice.Bind(Config);
            MindsSettings.Publish();
            ScrubOldKeys();

            var harmony = new Harmony(Guid);
            // A patch failure is logged and not rethrown, so Brain.Patch and the rest of setup
            // still run.
            try { harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly()); }
            catch (System.Exception ex) { Log.LogWarning("Living Minds could not hook traders and crops: " + ex.Message); }
            Brain.Patch(harmony);

            MidgardApi.Tick += Frame;
            MidgardApi.WorldLeft += Left;
            Commands();
            Pilot.Register();
            Log.LogInfo($"MidgardPlus Living Minds {Version} is ready. Master switch: " + (MindsSettings.Master.LocalValue ? "on" : "off") + ".");
        }

        void MoveOldKeys()
        {
            try
            {
                if (KeyStore.Migrate(Config.ConfigFilePath, KeyStore.DefaultPath()))
                {
                    _moved = true;
                    Config.Reload();
                    Logger.LogInfo("Living Minds moved the keys out of the BepInEx config into your user folder.");
                }
            }
            catch (System.Exception ex) { Logger.LogWarning("Living Minds could not move the old keys: " + ex.Message); }
        }

        void ScrubOldKeys()
        {
            if (!_moved) return;
            try
            {
                bool removed = false;
                // Read by reflection, including non-public members. If the property is missing or
                // has another type, the pattern match fails and nothing is removed or saved.
                var prop = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (prop?.GetValue(Config) is System.Collections.Generic.Dictionary<ConfigDefinition, string> orphans)
                {
                    // The keys are copied to a list first, because removing entries while
                    // enumerating the dictionary's own keys would throw.
                    foreach (var key in new System.Collections.Generic.List<ConfigDefinition>(orphans.Keys))
                        if (System.Array.IndexOf(KeyStore.OldConfigNames, key.Key) >= 0) { orphans.Remove(key); removed = true; }
                }
                if (removed) Config.Save();
            }
            catch (System.Exception ex) { Logger.LogWarning("Living Minds could not clean the old key entries: " + ex.Message); }
        }

        static void Frame(float dt)
        {
            // A world counts as present only when all three network singletons exist.
            bool world = ZNet.instance != null && ZNetScene.instance != null && ZRoutedRpc.instance != null;
            if (world != _inWorld)
            {
                _inWorld = world;
                // Left runs only on the change from in-world to out. The ticks below run only
                // while in a world.
                if (!world) Left();
            }
            if (!world) return;

            Tools.Refresh();
            Brain.Register();
            Caller.WarmUp();
            Society.Tick(dt);
            Rivals.Tick(dt);
            ChatLine.Tick(dt);
            KeyWindow.Tick();
            Voice.Tick();
        }

        static void Left()
        {
            // Caught here, so a failure still lets every reset below and the final Flush run.
            try { Store.Forget(); }
            catch (System.Exception ex) { Log.LogWarning("Living Minds could not save on leaving: " + ex.Message); }
            Brain.Reset();
            Society.Reset();
            ChatLine.Reset();
            KeyWindow.Close();
            Hands.Reset();
            Rivals.Reset();
            Voice.Reset();
            Names.Reset();
            Caller.ForgetWarmth();
            Store.Flush(3000);
        }

        static void Commands()
        {
            new Terminal.ConsoleCommand("minds_clear", "Living Minds: removes every piece and crop the villages put up (admins only).", args =>
            {
                // The console line only reports that the request was sent, not whether the server
                // acted on it.
                var p = new ZPackage(); p.Write(0);
                Brain.ToServer(Brain.RpcClear, p);
                args.Context?.AddString("Living Minds: asked the server to clear the village built pieces.");
            });
            Tools.Register();
        }

        void OnDestroy()
        {
            // Exceptions are swallowed so shutdown goes on. If Rivals.Save throws, both Store
            // calls are skipped.
            try { Rivals.Save(); Store.SaveAll(); Store.Flush(5000); } catch (System.Exception) { }
        }
    }
}
