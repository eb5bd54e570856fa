// Stand-in for the MidgardPlus host add-on's own game content (namespace MidgardPlus.Content):
// the village, its places, lore, talk menu, fame, oaths, seasons, companions and test pilot, with
// only the members Living Minds reaches by reflection. The host program fills the places and folk.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static class Village
    {
        public const string VillagerPrefab = "MP_Villager";
        public const string TraderPrefab = "MP_VillageTrader";
        public const string LocationName = "MP_Village";
        /// <summary>The ZDO field a villager's given name is kept in.</summary>
        public const string NameKey = "mp_name";
        public static bool On { get; set; } = true;
        public static int VillagerHash => VillagerPrefab.GetStableHashCode();
        public static string NameFor(ZDO zdo) => zdo?.GetString(NameKey, "") ?? "";

        /// <summary>Called by the host when one of the folk dies; Living Minds listens to it.</summary>
        public static void KilledVillager(ZDOID attacker, string playerId, string prefab)
        {
            Debug.Log("[MidgardPlus] player " + playerId + " killed a " + prefab);
        }
    }

    public static class VillageLife
    {
        public sealed class Place
        {
            public Vector3 Centre;
            public bool Start;
            public int Clan;
            public int RaidDay = -1;
            public int ThreatBy;
            public string Name = "";
        }

        public static readonly List<Place> All = new List<Place>();

        public static Place Near(Vector3 at, float reach) =>
            All.Where(p => Vector3.Distance(p.Centre, at) <= reach).OrderBy(p => Vector3.Distance(p.Centre, at)).FirstOrDefault();

        public static Place KnownNear(Vector3 at, float reach) => Near(at, reach);

        public static string KeyFor(Place place) => place.Name.ToLowerInvariant().Replace(' ', '_');
    }

    public static class VillageLore
    {
        public static readonly string[] RoleKeys = { "elder", "farmer", "smith", "guard", "child" };
        /// <summary>Each villager's index into RoleKeys, set by the host.</summary>
        public static readonly Dictionary<ZDOID, int> Roles = new Dictionary<ZDOID, int>();

        public static int RoleOf(ZDOID id) => Roles.TryGetValue(id, out int role) ? role : -1;

        public static string Shown(Vector3 centre, bool start) =>
            VillageLife.All.FirstOrDefault(p => p.Centre == centre && p.Start == start)?.Name ?? "";
    }

    public static class VillageTalk
    {
        public static bool On { get; set; } = true;
        /// <summary>Set while the talk menu is open; the host closes it on Escape.</summary>
        public static bool IsOpen { get; set; }

        public static void Open(Character speaker)
        {
            IsOpen = true;
            Debug.Log("[MidgardPlus] the village talk opens with " + speaker.GetHoverName());
        }

        public static void Go(int page) { Debug.Log("[MidgardPlus] the village talk turns to page " + page); }
    }

    public static class VillageErrands
    {
        public const float VillageReach = 60f;
    }

    public static class Fame
    {
        static readonly Dictionary<string, int> Points = new Dictionary<string, int>();

        public static string KeyOf(ZDOID character) => character.IsNone() ? "" : "fame_" + character.UserID;
        public static int Reputation(string key) => Points.TryGetValue(key, out int n) ? n : 0;

        public static void AwardReputation(string id, int points, int reason)
        {
            Points[id] = Reputation(id) + points;
        }
    }

    public static class Oaths
    {
        static readonly string[] Clans = { "", "Clan of the Elk", "Clan of the Wolf", "Clan of the Raven" };
        public static string Name(int clan) => clan > 0 && clan < Clans.Length ? Clans[clan] : "";
    }

    public static class Seasons
    {
        public static bool Active { get; set; } = true;
        public static string Current { get; set; } = "summer";
    }

    public static class Companion
    {
        public const string CreaturePrefabName = "MP_Companion";

        public static bool IsYoursNearby(Character character, Player player) =>
            character.IsTamed() && Vector3.Distance(character.transform.position, player.transform.position) < 30f;
    }

    /// <summary>Runs the scripted suites other add-ons hand in under a name.</summary>
    public sealed class TestPilot : MonoBehaviour
    {
        public static readonly Dictionary<string, Func<TestPilot, IEnumerator>> Suites =
            new Dictionary<string, Func<TestPilot, IEnumerator>>();

        public static bool Run(string name)
        {
            if (!Suites.TryGetValue(name, out var suite)) return false;
            var pilot = new GameObject("TestPilot").AddComponent<TestPilot>();
            pilot.StartCoroutine(suite(pilot));
            return true;
        }
    }
}
