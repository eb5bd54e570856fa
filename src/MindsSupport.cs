/*
 * Reads another add-on's village, reputation, season, oath and companion data through reflection,
 * so this plug-in keeps working when some of those types are absent. Look resolves the types by
 * name once, and most public members call it first. Get, Const and Call then read static
 * properties, fields or methods and turn misses and thrown errors into null. Each caller maps that
 * null to a default such as "", 0, false or "farmer". Tell logs each missing piece once, and
 * Places and Near copy raw village objects into Place values through Wrap.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Minds
{
    /// <summary>
    /// Plain copy of one village's details, filled in by Wrap from the raw object and from the
    /// add-on's own lookups.
    /// </summary>
    public sealed class Place
    {
        public object Raw;        // MidgardPlus's VillagePlace
        public Vector3 Centre;
        /// <summary>
        /// Falls back to the rounded centre coordinates when the add-on gives no key; see Wrap.
        /// </summary>
        public string Key = "";
        public string Name = "";
        public bool Start;
        public int Clan;
        public string ClanName = "";
        public int RaidDay = -1;
        public int ThreatBy;
    }

    public static class Bridge
    {
        /// <summary>
        /// Search radius used by KnownVillageNear. It stays at 40 unless Look finds a float
        /// VillageReach on the errands type, which then replaces it.
        /// </summary>
        public static float Reach = 40f;

        const string Content = "MidgardPlus.Content.";
        /// <summary>
        /// Names already warned about, so Tell logs each missing piece at most once per run.
        /// </summary>
        static readonly HashSet<string> Missing = new HashSet<string>(StringComparer.Ordinal);

        static Type _village, _life, _lore, _talk, _fame, _oaths, _seasons, _companion;
        static bool _looked;

        static void Look()
        {
            if (_looked) return;
            // The flag is set before the lookups, so Look runs once; a type that cannot be found
            // at that moment stays null for the rest of the run.
            _looked = true;
            _village = AccessTools.TypeByName(Content + "Village");
            _life = AccessTools.TypeByName(Content + "VillageLife");
            _lore = AccessTools.TypeByName(Content + "VillageLore");
            _talk = AccessTools.TypeByName(Content + "VillageTalk");
            _fame = AccessTools.TypeByName(Content + "Fame");
            _oaths = AccessTools.TypeByName(Content + "Oaths");
            _seasons = AccessTools.TypeByName(Content + "Seasons");
            _companion = AccessTools.TypeByName(Content + "Companion");

            object reach = Const(AccessTools.TypeByName(Content + "VillageErrands"), "VillageReach");
            if (reach is float f) Reach = f;
        }

        /// <summary>
        /// Only the village, life and lore types are required here. Fame, oaths, seasons, talk and
        /// companion may be absent, and their readers fall back to defaults.
        /// </summary>
        public static bool Ready
        {
            get { Look(); return _village != null && _life != null && _lore != null; }
        }

        static void Tell(string what, Exception ex = null)
        {
            if (Missing.Add(what))
            {
                Plugin.Log.LogWarning("Living Minds could not reach " + what +
                    " in MidgardPlus, so that part stays plain." + (ex != null ? " " + ex.Message : ""));
            }
        }

        /// <summary>
        /// Compile-time constants come from metadata and other static fields by value. A missing
        /// type or field, or any read error, gives null without a warning.
        /// </summary>
        static object Const(Type type, string name)
        {
            FieldInfo field = type == null ? null : AccessTools.Field(type, name);
            try { return field == null ? null : (field.IsLiteral ? field.GetRawConstantValue() : field.GetValue(null)); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Prefers a static property of that name and falls back to a field through Const. Only a
        /// failing property read is reported through Tell.
        /// </summary>
        static object Get(Type type, string name)
        {
            if (type == null) return null;
            try
            {
                PropertyInfo prop = AccessTools.Property(type, name);
                if (prop != null) return prop.GetValue(null, null);
                return Const(type, name);
            }
            catch (Exception e)
            {
                Tell(type.Name + "." + name, e);
                return null;
            }
        }

        /// <summary>
        /// The method is matched by exact parameter types, so an overload with other types counts
        /// as missing and is reported. Reflection wraps the method's own exception, so the inner
        /// one is what gets logged.
        /// </summary>
        static object Call(Type type, string name, Type[] args, params object[] values)
        {
            if (type == null) { Tell(name); return null; }
            MethodInfo method = AccessTools.Method(type, name, args);
            if (method == null) { Tell(type.Name + "." + name); return null; }
            try { return method.Invoke(null, values); }
            catch (Exception e) { Tell(type.Name + "." + name, e.InnerException ?? e); return null; }
        }

        // ---- the village itself ---------------------------------------------

        public static bool VillageOn { get { Look(); return Get(_village, "On") is true; } }

        /// <summary>
        /// 0 stands for unknown, and IsVillager treats it as no match rather than comparing prefabs
        /// against it.
        /// </summary>
        public static int VillagerHash
        {
            get { Look(); return Get(_village, "VillagerHash") is int h ? h : 0; }
        }

        public static string VillagerPrefab
        {
            get { Look(); return Const(_village, "VillagerPrefab") as string ?? ""; }
        }

        public static string VillageTraderPrefab
        {
            get { Look(); return Const(_village, "TraderPrefab") as string ?? ""; }
        }

        /// <summary>
        /// Unlike the other prefab names, this falls back to a fixed name instead of "" when the
        /// companion type or constant is absent.
        /// </summary>
        public static string CompanionPrefab
        {
            get { Look(); return Const(_companion, "CreaturePrefabName") as string ?? "MP_Companion"; }
        }

        public static bool IsVillager(ZDO zdo)
        {
            int hash = VillagerHash;
            return zdo != null && hash != 0 && zdo.GetPrefab() == hash;
        }

        public static string NameOf(ZDO zdo)
        {
            Look();
            return Call(_village, "NameFor", new[] { typeof(ZDO) }, zdo) as string ?? "";
        }

        /// <summary>
        /// The lore type returns an index into its RoleKeys array. A failed call, a missing array
        /// or an out-of-range index (5 with four keys, or -1) all give "farmer".
        /// </summary>
        public static string RoleOf(ZDOID id)
        {
            Look();
            object index = Call(_lore, "RoleOf", new[] { typeof(ZDOID) }, id);
            string[] keys = Const(_lore, "RoleKeys") as string[];
            return index is int i && keys != null && i >= 0 && i < keys.Length ? keys[i] : "farmer";
        }

        // The detail stores come and go with saves, so read them the reflective way
        // everywhere else in this file, and never let a shape disagreement stop the game.
        public static IEnumerable<Place> Places()
        {
            Look();
            var list = new List<Place>();
            var all = Get(_life, "All") as System.Collections.IEnumerable;
            // A missing life type or All list gives an empty list rather than null.
            if (all == null) return list;
            foreach (object raw in all)
            {
                Place place = Wrap(raw);
                // Entries that fail to wrap are dropped, so the list can be shorter than All.
                if (place != null) list.Add(place);
            }
            return list;
        }

        public static Place Near(Vector3 at, float reach)
        {
            Look();
            // A null from the add-on's Near, or a failed call, comes back as null.
            return Wrap(Call(_life, "Near", new[] { typeof(Vector3), typeof(float) }, at, reach));
        }

        /// <summary>
        /// Copies the raw object's fields by name through Harmony's Traverse, then asks the add-on
        /// for the key, shown name and clan name. A failure while reading gives one warning and
        /// null, which Places skips.
        /// </summary>
        static Place Wrap(object raw)
        {
            if (raw == null) return null;
            try
            {
                Traverse t = Traverse.Create(raw);
                var place = new Place
                {
                    Raw = raw,
                    Centre = t.Field("Centre").GetValue<Vector3>(),
                    Start = t.Field("Start").GetValue<bool>(),
                    Clan = t.Field("Clan").GetValue<int>(),
                    RaidDay = t.Field("RaidDay").GetValue<int>(),
                    ThreatBy = t.Field("ThreatBy").GetValue<int>(),
                    Key = Call(_life, "KeyFor", new[] { raw.GetType() }, raw) as string ?? ""
                };
                // Without a key from the add-on, the rounded centre is used: a centre of (12.6,
                // 30, -3.4) gives "13_-3".
                if (place.Key.Length == 0)
                {
                    place.Key = Mathf.RoundToInt(place.Centre.x) + "_" + Mathf.RoundToInt(place.Centre.z);
                }
                // The shown name needs the centre and the Start flag, so it is asked for only
                // after the fields are copied.
                place.Name = Call(_lore, "Shown", new[] { typeof(Vector3), typeof(bool) }, place.Centre, place.Start) as string ?? "";
                place.ClanName = Call(_oaths, "Name", new[] { typeof(int) }, place.Clan) as string ?? "";
                return place;
            }
            catch (Exception e)
            {
                Tell("the village places", e);
                return null;
            }
        }

        // ---- reputation, seasons, the oath -----------------------------------

        public static string FameKey(ZDOID character)
        {
            Look();
            return Call(_fame, "KeyOf", new[] { typeof(ZDOID) }, character) as string ?? "";
        }

        /// <summary>
        /// An empty key returns 0 without calling the add-on, and a non-int answer also reads as 0.
        /// </summary>
        public static int Standing(string fameKey)
        {
            Look();
            return string.IsNullOrEmpty(fameKey) ? 0
                : Call(_fame, "Reputation", new[] { typeof(string) }, fameKey) is int n ? n : 0;
        }

        public static string Season()
        {
            Look();
            // The current season's text is given only while seasons report active. Otherwise, or
            // when either value is missing, the result is "".
            return Get(_seasons, "Active") is true ? Get(_seasons, "Current")?.ToString() ?? "" : "";
        }

        public static bool CompanionOf(Character character, Player player)
        {
            Look();
            if (character == null || player == null) return false;
            // True only when the add-on answers with a boxed true; a null character or player
            // returns false before any call.
            return Call(_companion, "IsYoursNearby", new[] { typeof(Character), typeof(Player) }, character, player) is true;
        }

        public static bool IsCompanion(Character character)
        {
            // Checks the creature's group name directly, so it works even when the companion type
            // is not found.
            return character != null && character.m_group == "MidgardPlusCompanion";
        }

        // ---- the door ---------------------------------------------------------

        // Hand a talking villager to MidgardPlus's own door, so the menu stays
        // the only place that owns the room behind it. Go(3) skips to the work page.
        public static bool OpenVillageTalk(Character speaker, bool work)
        {
            Look();
            if (_talk == null || speaker == null) return false;
            Call(_talk, "Open", new[] { typeof(Character) }, speaker);
            if (work) Call(_talk, "Go", new[] { typeof(int) }, 3);
            // The result is whether the menu reports itself open afterwards, not anything Open or
            // Go returned.
            return Get(_talk, "IsOpen") is true;
        }

        public static bool VillageTalkOpen { get { Look(); return Get(_talk, "IsOpen") is true; } }
        public static bool ErrandsOn { get { Look(); return Get(_talk, "On") is true; } }

        public static MethodInfo AwardMethod()
        {
            Look();
            // Returns the exact-overload lookup, or null when the fame type or that overload is
            // absent. Unlike Call, a miss here is not logged.
            return _fame == null ? null : AccessTools.Method(_fame, "AwardReputation", new[] { typeof(string), typeof(int), typeof(int) });
        }

        public static MethodInfo KilledVillagerMethod()
        {
            Look();
            // Same lookup rule as AwardMethod, for the three-argument KilledVillager.
            return _village == null ? null : AccessTools.Method(_village, "KilledVillager", new[] { typeof(ZDOID), typeof(string), typeof(string) });
        }

        // Near an edge, with a touch of grace for the outskirts: MidgardPlus's
        // own check is exact, and a man should not lose the conversation in a step.
        public static bool KnownVillageNear(Vector3 at)
        {
            Look();
            if (_life == null) return false;
            // Uses Reach rather than a caller-given radius and counts any non-null result as a
            // village found.
            return Call(_life, "KnownNear", new[] { typeof(Vector3), typeof(float) }, at, Reach) != null;
        }

        public static Type PilotType()
        {
            // Resolved on every call without Look, so the result is not cached alongside the other
            // types.
            return AccessTools.TypeByName(Content + "TestPilot");
        }

        public static string VillageLocation
        {
            get { Look(); return Const(_village, "LocationName") as string ?? ""; }
        }
    }
}
