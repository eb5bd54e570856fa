/*
 * Runs the villages' minds on the server. Each server tick saves memory every thirty seconds,
 * gathers villagers every minute and files each under the nearest place. It then sends a routed
 * call naming the villagers that get a head, and clients replace their Minded set from that call.
 * When autonomy is on, the tick picks the first place whose planning interval has passed. RunRound
 * then prunes that village and builds its input, then plans by the service or by the rules. Finish
 * applies the plan, stores rumours, broadcasts news to nearby players and saves. All state is
 * static and shared between these steps, and Reset puts most of it back to its starting values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MidgardPlus.Minds
{
    /// <summary>
    /// The village's own mind: who the folk are, what happened, and the planning round that turns
    /// what the village knows into the day's plans. The ZDO send and receive path, the
    /// planning loop, and the helpers.
    /// </summary>
    public static class Society
    {
        /// <summary>The routed call that tells everyone which villagers have a head.</summary>
        public const string RpcMinded = "MPM_Minded";

        /// <summary>
        /// Whether this villager has been given a head this session. With no minds per village
        /// set, everyone counts as having one.
        /// </summary>
        public static bool IsMinded(ZDOID id)
        {
            // When the setting is missing or zero or less, every villager counts as minded and the
            // set is not consulted.
            return (MindsSettings.MindsPerVillage?.Value ?? 0) <= 0 || Minded.Contains(id);
        }

        /// <summary>
        /// The server's list of the villagers that have a head.
        /// </summary>
        public static void OnMinded(long sender, ZPackage package)
        {
            try
            {
                // The count is capped at 4000 reads. The new set is built completely before the
                // old one is cleared, so a package that fails partway leaves the previous set
                // untouched.
                int count = package.ReadInt();
                var fresh = new HashSet<ZDOID>();
                for (int i = 0; i < count && i < 4000; i++) fresh.Add(package.ReadZDOID());
                Minded.Clear();
                Minded.UnionWith(fresh);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Limits service calls to CallsPerHour per 3600 seconds of real time, all under the single
        /// key "server".
        /// </summary>
        private static readonly RateGate Calls = new RateGate();
        /// <summary>
        /// The game hour at which each place was last planned, keyed by place key.
        /// </summary>
        private static readonly Dictionary<string, double> PlannedAt = new Dictionary<string, double>(StringComparer.Ordinal);
        private static float _nextCheck;
        /// <summary>
        /// Starts far in the past so the first tick's one-minute check passes at once, because
        /// realtime minus -999 is well over 60.
        /// </summary>
        private static float _folkAt = -999f;
        /// <summary>
        /// True while a service call is outstanding. Tick starts no new round until the callback
        /// clears it or Reset does.
        /// </summary>
        private static bool _planning;
        /// <summary>
        /// Villages whose renaming has already been logged, so the message appears once per village
        /// until Reset.
        /// </summary>
        private static readonly HashSet<string> Renamed = new HashSet<string>(StringComparer.Ordinal);
        public static readonly List<string> RenamedLog = new List<string>();
        private static bool _checkedRecords;
        private static float _recordsAt;
        private static float _saveAt;
        private static readonly HashSet<ZDOID> Minded = new HashSet<ZDOID>();

        /// <summary>The prompt last sent, and the head's reply.</summary>
        public static string LastPrompt = "";
        public static string LastAnswer = "";

        /// <summary>Planning rounds that were applied.</summary>
        public static int Rounds;
        /// <summary>
        /// Planning rounds whose plan came from the service rather than the rules.
        /// </summary>
        public static int ModelRounds;
        const float CheckEvery = 10f;
        const float FolkEvery = 60f;

        /// <summary>
        /// Once places are known, prune every village that remembers folk. Until then this
        /// looks again every ten seconds of real time.
        /// </summary>
        static void CheckRecords()
        {
            // Runs its pruning once per session. Until the places are available, it returns early
            // and retries after the ten-second timer.
            if (_checkedRecords || Time.realtimeSinceStartup < _recordsAt) return;
            if (ZDOMan.instance == null || Bridge.VillagerPrefab.Length == 0) return;
            // The timer is set before the places are listed, so an empty list is tried again ten
            // seconds later.
            _recordsAt = Time.realtimeSinceStartup + CheckEvery;
            var places = Bridge.Places().ToList();
            if (places.Count == 0) return;
            // The flag is set before pruning, so this pass never repeats even if a prune finds
            // nothing.
            _checkedRecords = true;
            foreach (var place in places)
            {
                var mind = Store.Village(place.Key);
                if (mind != null && mind.Folk.Count > 0) Prune(mind);
            }
        }

        /// <summary>
        /// The village mind for a place, creating it the first time the place is seen.
        /// </summary>
        public static VillageMind MindFor(Place place)
        {
            var mind = Store.Village(place.Key);
            if (mind == null)
            {
                mind = VillageMind.Fresh(place.Key, place.Name, place.ClanName, place.Centre.x, place.Centre.z);
                Store.Keep(mind);
            }
            // A place with an empty name never overwrites a name the mind already has.
            if (place.Name.Length > 0 && mind.Name != place.Name) mind.Name = place.Name;
            return mind;
        }

        /// <summary>
        /// Lose the folk that are no longer in the world, and take up the names the rest
        /// have given themselves.
        ///
        /// Returns how many were forgotten. Server only.
        /// </summary>
        public static int Prune(VillageMind village)
        {
            if (ZDOMan.instance == null || !Brain.IsServer) return 0;
            var gone = new List<string>();
            var renamed = new List<string>();
            foreach (var key in village.Folk.Keys.ToList())
            {
                // Keys split at the last underscore into a long user part and a uint id. For
                // example, "-4821_17" gives user -4821 and id 17. Keys that do not parse this way
                // are left alone, neither pruned nor renamed.
                int cut = key.LastIndexOf('_');
                if (cut <= 0
                    || !long.TryParse(key.Substring(0, cut), NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)
                    || !uint.TryParse(key.Substring(cut + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id))
                    continue;
                var zdo = ZDOMan.instance.GetZDO(new ZDOID(user, id));
                // A villager whose object is gone, or is no longer a villager, is forgotten.
                if (zdo == null || !Bridge.IsVillager(zdo))
                {
                    gone.Add(key);
                    continue;
                }
                // The old name is read before Rename can change it, so the log shows "old -> new".
                string before = village.Folk[key].Name;
                string name = Names.For(zdo);
                if (village.Rename(key, name)) renamed.Add(before + " -> " + name);
            }
            if (renamed.Count > 0)
            {
                Store.Keep(village);
                // Add returns false once the village is in the set, so only the first renaming per
                // village is logged.
                if (Renamed.Add(village.Key))
                {
                    Plugin.Log.LogInfo("Living Minds: " + village.Name + " folk took their own names (" + string.Join(", ", renamed) + ")");
                    RenamedLog.Add(village.Name + ": " + string.Join(", ", renamed));
                }
            }
            // Removals happen after the loop. The return value counts only the forgotten folk, not
            // the renamed ones.
            foreach (var key in gone) village.Folk.Remove(key);
            if (gone.Count > 0)
            {
                Plugin.Log.LogInfo("Living Minds: " + village.Name + " forgot " + gone.Count + " folk who are no longer in the world");
                Store.Keep(village);
            }
            return gone.Count;
        }

        /// <summary>
        /// One of our folk by their own villager, created the first time they are seen.
        /// </summary>
        public static NpcMind FolkOf(VillageMind village, ZDO zdo)
        {
            // The key is built from the ZDOID's user and id, the same two parts that Prune parses
            // back.
            string key = Keys.Number(zdo.m_uid.UserID) + "_" + zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture);
            // Re-name every time round: a villager's name can change.
            string name = Names.For(zdo);
            if (village.Rename(key, name)) Store.Keep(village);
            if (!village.Folk.TryGetValue(key, out NpcMind m))
            {
                m = new NpcMind { Id = key, Name = name, Role = Bridge.RoleOf(zdo.m_uid) };
                // Travellers are kept as traders. Rank gives both the same tier.
                if (m.Role == "traveller") m.Role = "trader";
                village.Folk[key] = m;
                Store.Keep(village);
            }
            return m;
        }

        /// <summary>A piece of news in English.</summary>
        public static string English(News news)
        {
            // Tokens are localized when the localization system exists, and are otherwise left as
            // they are.
            return Words.Format("English", news.Key, news.Args,
                token => Localization.instance != null ? Localization.instance.Localize(token) : token);
        }

        /// <summary>
        /// The server's turn: saves every thirty seconds, gathers the folk every minute, and
        /// runs one planning round for the first village whose planning hours have passed.
        /// </summary>
        public static void Tick(float dt)
        {
            if (!Brain.IsServer || !MindsSettings.On) return;
            float now = Time.realtimeSinceStartup;
            // Saving uses real time, not game time.
            if (now >= _saveAt) { _saveAt = now + 30; Store.SaveAll(); }
            CheckRecords();
            Hands.Tick();
            // Gathering only happens when minds are limited per village. GatherFolk would also
            // refuse within the minute, but this check saves building the place list.
            if (MindsSettings.MindsPerVillage.Value > 0 && Time.realtimeSinceStartup - _folkAt >= FolkEvery)
                GatherFolk(Bridge.Places().ToList(), false);
            // Saving, the record check, Hands.Tick and gathering still happen with autonomy off.
            // Only planning stops.
            if (!MindsSettings.Autonomy.Value) return;
            // Planning is considered at most every ten seconds and never while a service round is
            // pending.
            if (now < _nextCheck || _planning) return;
            _nextCheck = now + CheckEvery;
            double hours = HoursNow();
            string due = null;
            var places = Bridge.Places().ToList();
            foreach (var place in places)
            {
                if (!PlannedAt.TryGetValue(place.Key, out double at))
                {
                    // A place seen for the first time comes due half an hour from now.
                    PlannedAt[place.Key] = hours - MindsSettings.PlanningHours.Value + 0.5;
                    continue;
                }
                // Only the first due place is planned per check. Places later in the list,
                // including ones not yet seen, wait for a later check.
                if (hours - at >= MindsSettings.PlanningHours.Value) { due = place.Key; break; }
            }
            if (due == null) return;
            var duePlace = places.First(p => p.Key == due);
            // The time is recorded before the round runs, so a round that falls back or fails
            // still waits the full interval.
            PlannedAt[due] = hours;
            RunRound(duePlace, places, null);
        }

        public static double HoursNow()
        {
            double sec = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
            // Falls back to 1800 seconds a day when there is no environment manager or its day
            // length is not positive.
            double day = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : 1800;
            // Converts game seconds to game hours. With a 1800-second day, an hour is 75 seconds,
            // so 9000 seconds gives hour 120.
            return sec / (day / 24.0);
        }

        /// <summary>
        /// Finds every villager in the world, files each under the nearest place, and tells
        /// everyone which of them have a head: the first few of each village by rank.
        /// </summary>
        public static void GatherFolk(IList<Place> places, bool force)
        {
            // The force argument skips the one-minute throttle. The time is recorded before the
            // prefab check, so a missing prefab also waits a minute.
            if (!force && Time.realtimeSinceStartup - _folkAt < FolkEvery) return;
            if (ZDOMan.instance == null) return;
            _folkAt = Time.realtimeSinceStartup;
            string prefab = Bridge.VillagerPrefab;
            if (prefab.Length == 0) return;
            var found = new List<ZDO>();
            int cursor = 0, pages = 0;
            // Fetches villagers page by page until the call reports it is done, giving up after
            // about ten thousand pages. The found list accumulates across pages.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref cursor) && pages++ < 10000) { }
            var byVillage = new Dictionary<string, List<KeyValuePair<int, ZDO>>>(StringComparer.Ordinal);
            long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0;
            foreach (var zdo in found)
            {
                var pos = zdo.GetPosition();
                Place nearest = null;
                // A villager counts only if some place is within Bridge.Reach. Because the test is
                // <=, a tie goes to the later place in the list.
                float best = Bridge.Reach;
                foreach (var p in places)
                {
                    float d = Utils.DistanceXZ(p.Centre, pos);
                    if (d <= best) { best = d; nearest = p; }
                }
                if (nearest == null) continue;
                // These calls create the village mind and the villager's record on first sight, so
                // gathering also registers new folk.
                var mind = MindFor(nearest);
                var m = FolkOf(mind, zdo);
                // Who gets a head first: by role, then by a key that is the same for the
                // same villager in the same world.
                uint hash = Personas.Seed(world.ToString(CultureInfo.InvariantCulture) + m.Id);
                int tier = Rank(Bridge.RoleOf(zdo.m_uid), m.Name, mind);
                // A lower number gets a head first. The tier dominates and the hash breaks ties
                // within a tier. For example, a smith (tier 1) with hash 1234567 ranks 100000 +
                // 34567 = 134567.
                int rank = tier * 100000 + (int)(hash % 100000);
                if (!byVillage.TryGetValue(mind.Key, out var list)) byVillage[mind.Key] = list = new List<KeyValuePair<int, ZDO>>();
                list.Add(new KeyValuePair<int, ZDO>(rank, zdo));
            }
            int count = MindsSettings.MindsPerVillage.Value;
            // When minds are not limited or routing is unavailable, villagers are still
            // registered, but no Minded list is sent.
            if (count <= 0 || ZRoutedRpc.instance == null) return;
            var fresh = new List<ZDOID>();
            foreach (var list in byVillage.Values)
                fresh.AddRange(list.OrderBy(p => p.Key).Take(count).Select(p => p.Value.m_uid));
            var package = new ZPackage();
            package.Write(fresh.Count);
            foreach (var id in fresh) package.Write(id);
            // Writes the count and then each ZDOID, the same layout OnMinded reads back.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcMinded, package);
        }

        /// <summary>
        /// One planning round for a village: by the service when it is ready and the hour's
        /// calls allow it, otherwise by the rules.
        /// </summary>
        public static void RunRound(Place place, IList<Place> places, Action<VillageMind, RoundPlan, RoundResult> done)
        {
            // Not forced, so this only gathers if a minute has passed since the last gather.
            GatherFolk(places, false);
            var mind = MindFor(place);
            Prune(mind);
            // A village with no folk left ends the round with a null plan and result, and Rounds
            // is not counted.
            if (mind.Folk.Count == 0)
            {
                done?.Invoke(mind, null, null);
                return;
            }
            var input = Input(mind, places);
            var setup = MindsSettings.Setup();
            // The rate gate is consulted last, so a round that is already going by the rules does
            // not use up one of the hour's calls.
            bool allowed = setup.Ready && !Caller.BusyForWork && MindsSettings.CallsPerHour.Value > 0
                && Calls.Allow("server", Time.realtimeSinceStartup, MindsSettings.CallsPerHour.Value, 3600d);
            if (!allowed)
            {
                // The reason is logged only when the service is set up, because without a setup
                // every round goes by the rules anyway.
                if (setup.Ready)
                    Plugin.Log.LogInfo("Living Minds: " + mind.Name + " plans by the rules this round: "
                        + (Caller.BusyForWork ? "the service is busy with other calls" : "the planning calls for this hour are used up"));
                Finish(input, Planner.Rules(input), done);
                return;
            }
            // Set before the call and cleared inside its callback, so Tick starts no overlapping
            // round.
            _planning = true;
            string prompt = Planner.Prompt(input, English);
            LastPrompt = prompt;
            Caller.Ask(setup, "You plan the day of a Norse village. Answer with JSON only.",
                new List<Turn> { new Turn("user", prompt) }, 1200, (ok, answer) =>
                {
                    _planning = false;
                    LastAnswer = ok ? answer : "(no answer: " + answer + ")";
                    // The plan is null when the call failed or its answer did not parse. Either
                    // way the rules plan the round, and only parsed answers count as ModelRounds.
                    RoundPlan plan = ok ? Planner.Parse(answer, input) : null;
                    if (plan != null) ModelRounds++;
                    else
                        Plugin.Log.LogInfo("Living Minds: " + input.Village.Name + " plans by the rules this round: "
                            + (ok ? "the service answer was not a usable plan" : "the service did not answer"));
                    Finish(input, plan ?? Planner.Rules(input), done);
                }, null);
        }

        /// <summary>What a village knows going into a round: its settings, threats, seeds and neighbours.</summary>
        static RoundInput Input(VillageMind mind, IList<Place> places)
        {
            // Building is enabled only when the setting is on and the per-village piece limit is
            // above zero. Costs, recipes and item names are passed in as Hands' functions.
            var input = new RoundInput
            {
                Village = mind,
                Day = Brain.EnvDay(),
                Farm = MindsSettings.Farming.Value,
                Craft = MindsSettings.Crafting.Value,
                Build = MindsSettings.Building.Value && MindsSettings.PiecesPerVillage.Value > 0,
                MaxSize = MindsSettings.VillageSize.Value,
                PiecesPerRound = MindsSettings.PiecesPerRound.Value,
                PiecesTotal = MindsSettings.PiecesPerVillage.Value,
                PieceCost = Hands.CostOf,
                Recipe = Hands.RecipeOf,
                ItemName = Hands.ItemToken
            };
            var threat = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
            var centre = new Vector3(mind.X, 0f, mind.Z);
            // Only the currently active event counts, and only within 150 units of the village
            // centre on the ground plane.
            if (threat != null && Utils.DistanceXZ(threat.m_pos, centre) < 150f)
            {
                input.ThreatNear = true;
                input.ThreatName = threat.m_name;
            }
            // Example: with 3 CarrotSeeds and 2 Carrots, Carrot is put first in the seeds list.
            if (mind.Count("CarrotSeeds") < 4 && mind.Count("Carrot") >= 2) input.Seeds.Insert(0, "Carrot");
            foreach (var other in places)
            {
                // Neighbours are other places within 3000 units whose stored minds still remember
                // folk.
                if (other.Key == mind.Key || Utils.DistanceXZ(other.Centre, centre) >= 3000f) continue;
                var near = Store.Village(other.Key);
                if (near != null && near.Folk.Count > 0) input.Others.Add(near);
            }
            return input;
        }

        /// <summary>Apply a plan, keep what changed, and tell the world the news.</summary>
        static void Finish(RoundInput input, RoundPlan plan, Action<VillageMind, RoundPlan, RoundResult> done)
        {
            var mind = input.Village;
            RoundResult result;
            try
            {
                // If applying the plan throws, the round is logged and reported with a null
                // result. Rounds is not counted and nothing is saved.
                result = Round.Apply(input, plan);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Living Minds: a planning round for " + mind.Name + " tripped up: " + e.Message);
                done?.Invoke(mind, plan, null);
                return;
            }
            Rounds++;
            // News from Hands is added after the plan's own news.
            result.News.AddRange(Hands.Run(input, result));
            // Neighbours are part of the round's input and are marked for saving along with the
            // village.
            foreach (var other in input.Others) Store.Keep(other);
            Store.Keep(mind);
            // Every piece of news becomes an English rumour, whether or not the chronicle is on.
            foreach (var news in result.News) Store.Rumour(mind.Name, English(news), input.Day);
            if (MindsSettings.Chronicle.Value)
                foreach (var news in result.News.Take(4)) Broadcast(mind, news);
            Plugin.Log.LogInfo("Living Minds: " + mind.Name + " planned day " + input.Day
                + (plan.FromModel ? " with the service" : " by the rules") + ": "
                + string.Join("; ", mind.Folk.Values.Select(n => n.Name + " " + n.Plan))
                + ". News: " + string.Join(" ", result.News.Select(n => English(n))));
            // Saves at once rather than waiting for the thirty-second timer.
            Store.SaveAll();
            done?.Invoke(mind, plan, result);
        }

        /// <summary>Send a piece of news to every player near the village.</summary>
        public static void Broadcast(VillageMind mind, News news)
        {
            var centre = new Vector3(mind.X, 0f, mind.Z);
            // The package is built once and reused for every peer. Its layout is the key, the
            // argument count, then each argument, with null arguments sent as empty strings.
            var package = new ZPackage();
            package.Write(news.Key);
            package.Write(news.Args.Count);
            foreach (var arg in news.Args) package.Write(arg ?? "");
            foreach (long peer in Brain.Peers())
            {
                // Only peers whose position is known and within 250 units of the centre receive
                // the news.
                if (Brain.Where(peer, out Vector3 pos, out string _, out string _, out ZDOID _) && Utils.DistanceXZ(pos, centre) <= 250f)
                    Brain.ToPeer(peer, Brain.RpcNews, package);
            }
        }

        /// <summary>
        /// The order in which a village's folk get a head: elder, smith, traders, the captain,
        /// guards, farmers, then everyone else.
        /// </summary>
        static int Rank(string role, string name, VillageMind village)
        {
            // The captain check comes before the role, so the village's captain gets tier 3
            // whatever their role. For example, an elder who is captain ranks after smiths and
            // traders.
            if (village != null && village.Captain.Length > 0 && village.Captain == name) return 3;
            switch (role)
            {
                case "elder": return 0;
                case "smith": return 1;
                case "traveller": case "trader": return 2;
                case "guard": return 4;
                case "farmer": return 5;
                default: return 9;
            }
        }

        /// <summary>
        /// Start the rounds over: nothing planned, nothing gathered, nobody renamed.
        /// </summary>
        public static void Reset()
        {
            // The Minded set, the save timer and the Rounds, ModelRounds, LastPrompt and
            // LastAnswer values are left as they are.
            Calls.Clear();
            PlannedAt.Clear();
            _nextCheck = 0;
            _folkAt = -999f;
            _planning = false;
            Renamed.Clear();
            RenamedLog.Clear();
            _checkedRecords = false;
            _recordsAt = 0;
        }
    }
}
