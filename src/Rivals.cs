using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;
using static MidgardPlus.Api.TextApi;

namespace MidgardPlus.Minds
{
    // The rivals. A creature that beats a player or gets away from one may rise as a named rival with
    // a memory and a taunt. It remembers its fights, grows stronger, hunts the players it hates,
    // settles its place with the other rivals there, and leaves a named trophy when it falls.
    public static class Rivals
    {
        public const string RpcEvent = "MPM_RvEvent";
        public const string RpcMark = "MPM_RvMark";
        public const string RpcCome = "MPM_RvCome";
        public const string RpcHere = "MPM_RvHere";

        // What one creature is carrying in its ZDO. Names a key of our own so the creature's other mods
        // leave it alone.
        public const string IdKey = "MPM_Rival";
        public const string NameKey = "MPM_RivalName";

        // What a living rival taunts a player with, read by whoever sees them.
        public const string TauntKey = "MPM_RivalTaunt";

        private const float HuntEvery = 60f;                 // a look over the shoulder
        private const float DuelEvery = 1200f;                // two rivals of one home settling it, every 20 minutes
        private const double HuntCooldown = 900d;             // a player is not hunted again for 15 minutes
        private const int HuntChance = 12;                    // ... and only twelve in a hundred of the times it could

        // The rivals the world knows. Read from rivals.json on the server's machine, written back when
        // something happens to one.
        private static List<Rival> _book;
        private static bool _dirty;
        private static float _huntAt;
        private static float _duelAt;
        private static float _saveAt;
        private static float _lookAt;

        // The ZDO key the affixes are kept under, looked up once.
        private static string _affixMoreKey;

        private static MethodInfo _starCap;
        private static bool _lookedForCap;

        public static int Events;

        public static bool On => MindsSettings.On && MindsSettings.Rivals != null && MindsSettings.Rivals.Value;

        public static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(RpcEvent, OnEvent);
            rpc.Register<ZPackage>(RpcMark, OnMark);
            rpc.Register<ZPackage>(RpcCome, OnCome);
            rpc.Register<ZPackage>(RpcHere, OnHere);
        }

        // A new world.
        public static void Reset()
        {
            Save();
            _book = null;
            _dirty = false;
            Hunted.Clear();
            Logs.Clear();
            Taunted.Clear();
            Streaks.Clear();
        }

        // --- the people -----------------------------------------------------------------------------

        public static List<Rival> Known()
        {
            if (!On) return new List<Rival>();
            return Book();
        }

        // How strong a rival may get here: one star over the place's own cap, between 3 and 11. The
        // cap is looked up by name and used only when it is there; without it a rival is 3.
        public static int MostLevel(Vector3 at)
        {
            if (!_lookedForCap)
            {
                _lookedForCap = true;
                try
                {
                    var type = AccessTools.TypeByName("MidgardPlus.Content.StarLevels");
                    _starCap = type != null ? AccessTools.Method(type, "Cap", new[] { typeof(Vector3) }) : null;
                }
                catch (Exception) { _starCap = null; }
            }
            try
            {
                if (_starCap != null && _starCap.Invoke(null, new object[] { at }) is int cap)
                    return Mathf.Clamp(cap + 1, 3, 11);
            }
            catch (Exception) { }
            return 3;
        }

        // A rival's level, held to what the place allows.
        public static int LevelOf(Rival rival, Vector3 at)
        {
            return rival.LevelUpTo(MostLevel(at));
        }

        public static List<Rival> Book()
        {
            if (_book != null) return _book;
            var text = Store.Read(BookPath());
            _book = text != null ? RivalBook.Read(text) : new List<Rival>();
            return _book;
        }

        public static string BookPath()
        {
            return Path.Combine(Store.Folder(), "rivals.json");
        }

        public static void Save()
        {
            if (_book == null || !_dirty) return;
            Store.Write(BookPath(), RivalBook.Write(_book));
            _dirty = false;
        }

        private static string AffixMoreKey()
        {
            if (_affixMoreKey != null) return _affixMoreKey;
            _affixMoreKey = "MP_AffixMore";
            try
            {
                var type = AccessTools.TypeByName("MidgardPlus.Content.Affixes");
                var found = type != null ? AccessTools.Field(type, "MoreKey")?.GetValue(null) as string : null;
                if (found != null && found.Length > 0) _affixMoreKey = found;
            }
            catch (Exception) { }
            return _affixMoreKey;
        }

        // --- one, just now --------------------------------------------------------------------------

        public static void Tick(float dt)
        {
            if (!On) return;
            var now = Time.realtimeSinceStartup;
            if (Player.m_localPlayer != null && now >= _lookAt)
            {
                _lookAt = now + 2f;
                EndFights();
                TauntNear();
            }

            if (!Brain.IsServer) return;

            if (now >= _saveAt) { _saveAt = now + 30f; Save(); }
            if (now >= _huntAt) { _huntAt = now + HuntEvery; Hunt(false); }
            if (now >= _duelAt)
            {
                if (_duelAt > 0f) Duels();
                _duelAt = now + DuelEvery;
            }
        }

        // --- watching a fight -----------------------------------------------------------------------

        // This is called with every player hit the game lands.
        public static void Noted(Character target, HitData hit)
        {
            if (!On || target == null || hit == null) return;
            if (!IsMonster(target) || target.IsDead()) return;
            var me = Player.m_localPlayer;
            if (me == null || hit.GetAttacker() != me) return;
            var view = target.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;

            var id = view.GetZDO().m_uid;
            if (!Logs.TryGetValue(id, out var log))
            {
                log = new FightLog { Id = id, Prefab = Utils.GetPrefabName(target.gameObject) };
                Logs[id] = log;
            }
            log.Last = Time.time;
            Add(log, "fire", hit.m_damage.m_fire);
            Add(log, "frost", hit.m_damage.m_frost);
            Add(log, "poison", hit.m_damage.m_poison);
            Add(log, "lightning", hit.m_damage.m_lightning);
            Add(log, "spirit", hit.m_damage.m_spirit);
            Add(log, "slash", hit.m_damage.m_slash);
            Add(log, "pierce", hit.m_damage.m_pierce);
            Add(log, "blunt", hit.m_damage.m_blunt);
            var weapon = me.GetCurrentWeapon();
            var name = weapon?.m_shared != null ? Brain.Localized(weapon.m_shared.m_name) : "";
            if (name.Length > 0 && !log.Weapons.Contains(name) && log.Weapons.Count < 3) log.Weapons.Add(name);
        }

        private static void Add(FightLog log, string type, float amount)
        {
            if (amount <= 0f) return;
            log.Damage.TryGetValue(type, out var total);
            log.Damage[type] = total + amount;
        }

        // A creature to watch. Never a player, a boss or a tamed one, and never an animal, a dvergr
        // or something a player spawned.
        public static bool IsMonster(Character who)
        {
            if (who == null) return false;
            if (who is Player) return false;
            if (who.IsBoss()) return false;
            if (who.IsTamed()) return false;
            switch (who.GetFaction())
            {
                case Character.Faction.Players:
                case Character.Faction.AnimalsVeg:
                case Character.Faction.Dverger:
                case Character.Faction.PlayerSpawned:
                    return false;
            }
            return true;
        }

        // A fight that ended with the player still standing. Left alone it would never be heard of.
        private static void EndFights()
        {
            var me = Player.m_localPlayer;
            foreach (var log in Logs.Values.ToList())
            {
                if (Time.time - log.Last < 15f) continue;
                var zdo = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(log.Id) : null;
                var body = zdo != null ? zdo.GetComponent<Character>() : null;
                if (body == null || body.IsDead())
                {
                    Logs.Remove(log.Id);
                    continue;
                }
                if (Vector3.Distance(body.transform.position, me.transform.position) > 20f || Time.time - log.Last > 40f)
                {
                    Logs.Remove(log.Id);
                    Send("escaped", body, log);
                }
            }
        }

        // The local player died: if a monster landed the last hit, it won the fight.
        public static void PlayerDied(Player player)
        {
            if (!On || player == null || player != Player.m_localPlayer) return;
            var killer = Traverse.Create(player).Field("m_lastHit").GetValue<HitData>()?.GetAttacker();
            if (killer == null || !IsMonster(killer))
            {
                Logs.Clear();
                return;
            }
            var view = killer.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            Logs.TryGetValue(view.GetZDO().m_uid, out var log);
            Send("won", killer, log ?? new FightLog { Id = view.GetZDO().m_uid, Prefab = Utils.GetPrefabName(killer.gameObject) });
            Logs.Clear();
        }

        // A fight ended in a way the caller names.
        public static void Report(string kind, Character body)
        {
            var view = body != null ? body.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            var id = view.GetZDO().m_uid;
            Logs.TryGetValue(id, out var log);
            Logs.Remove(id);
            Send(kind, body, log ?? new FightLog { Id = id, Prefab = Utils.GetPrefabName(body.gameObject) });
        }

        private static void Send(string kind, Character body, FightLog log)
        {
            var package = new ZPackage();
            package.Write(kind);
            package.Write(log.Id);
            package.Write(log.Prefab);
            package.Write(Biome(body.transform.position));
            package.Write(body.GetHealthPercentage());
            package.Write(TextApi.Current() ?? "English");
            package.Write(log.Damage.Count);
            foreach (var pair in log.Damage)
            {
                package.Write(pair.Key);
                package.Write(pair.Value);
            }
            package.Write(string.Join("|", log.Weapons));
            package.Write("");
            Brain.ToServer(RpcEvent, package);
        }

        // The place a creature was in, by the game's own list.
        public static string Biome(Vector3 at)
        {
            try
            {
                if (WorldGenerator.instance == null) return "Meadows";
                return WorldGenerator.instance.GetBiome(at).ToString();
            }
            catch (Exception) { return "Meadows"; }
        }

        // A living rival goes down. Only on whoever owns it, so it happens once however many are there.
        public static void Slain(Character body)
        {
            if (!On || body == null || body is Player) return;
            var view = body.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            var rivalId = zdo != null ? zdo.GetString(IdKey, "") : "";
            if (rivalId.Length == 0 || !view.IsOwner()) return;
            var full = zdo.GetString(NameKey, "");
            Trophy(body, full);
            var killer = Traverse.Create(body).Field("m_lastHit").GetValue<HitData>()?.GetAttacker() as Player;
            var who = killer != null ? killer.GetPlayerName() : "the wild";
            var package = new ZPackage();
            package.Write("slain");
            package.Write(zdo.m_uid);
            package.Write(Utils.GetPrefabName(body.gameObject));
            package.Write(Biome(body.transform.position));
            package.Write(0f);
            package.Write(TextApi.Current() ?? "English");
            package.Write(0);
            package.Write("");
            package.Write(rivalId + "|" + who);
            Brain.ToServer(RpcEvent, package);
        }

        // A fallen rival leaves its trophy, marked with its name, and the rest of its drop table with
        // any trophy left out.
        private static void Trophy(Character body, string full)
        {
            var drop = body.GetComponent<CharacterDrop>();
            var where = body.transform.position + Vector3.up;
            if (drop == null) return;
            var trophy = drop.m_drops.FirstOrDefault(d => d?.m_prefab != null && d.m_prefab.name.StartsWith("Trophy", StringComparison.Ordinal));
            if (trophy != null)
            {
                var made = UnityEngine.Object.Instantiate(trophy.m_prefab, where, Quaternion.identity);
                var item = made != null ? made.GetComponent<ItemDrop>() : null;
                if (item != null)
                {
                    item.m_itemData.m_customData["mpm_rival"] = full;
                    Traverse.Create(item).Method("Save").GetValue();
                }
                TrophyDropped = full + " (" + trophy.m_prefab.name + ")";
                Plugin.Log.LogInfo("Living Minds rival trophy dropped: " + TrophyDropped);
            }
            var rest = drop.GenerateDropList().Where(d => d.Key != null && !d.Key.name.StartsWith("Trophy", StringComparison.Ordinal)).ToList();
            if (rest.Count > 0) CharacterDrop.DropItems(rest, where, 0.5f, false);
        }

        // A living rival near the local player says its taunt, at most once every two minutes.
        private static void TauntNear()
        {
            if (!MindsSettings.RivalTaunts.Value || Chat.instance == null) return;
            var me = Player.m_localPlayer;
            foreach (var body in Character.GetAllCharacters())
            {
                if (body == null || body.IsDead() || body is Player) continue;
                if (Vector3.Distance(body.transform.position, me.transform.position) > 25f) continue;
                var view = body.GetComponent<ZNetView>();
                var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                var taunt = zdo != null ? zdo.GetString(TauntKey, "") : "";
                if (taunt.Length == 0) continue;
                if (Taunted.TryGetValue(zdo.m_uid, out var last) && Time.time - last < 120f) continue;
                Taunted[zdo.m_uid] = Time.time;
                Chat.instance.SetNpcText(body.gameObject, Vector3.up * 2.6f, 30f, 7f, "", taunt, true);

                Voice.Shout(body.gameObject, taunt, zdo.GetString(IdKey, ""));

                LastTaunt = zdo.GetString(NameKey, "") + ": " + taunt;
                Plugin.Log.LogInfo("Living Minds rival taunt: " + LastTaunt);
            }
        }

        // --- receiving ------------------------------------------------------------------------------

        private static void OnEvent(long sender, ZPackage package)
        {
            if (!Brain.IsServer || !On) return;
            try
            {
                var kind = package.ReadString();
                var id = package.ReadZDOID();
                var prefab = package.ReadString();
                var biome = package.ReadString();
                var fight = new Fight { HealthLeft = package.ReadSingle() };
                fight.Language = package.ReadString();
                fight.Place = biome;
                fight.Day = Brain.EnvDay();
                var count = Mathf.Clamp(package.ReadInt(), 0, HuntChance);
                for (var i = 0; i < count; i++)
                {
                    var type = package.ReadString();
                    fight.Damage[type] = package.ReadSingle();
                }
                foreach (var weapon in package.ReadString().Split('|'))
                {
                    var safe = Filter.Clean(weapon, 40);
                    if (safe.Length > 0) fight.Weapons.Add(safe);
                }
                var rivalId = package.ReadString();
                if (!Brain.Where(sender, out var at, out var playerKey, out var playerName, out _)) return;
                fight.PlayerKey = playerKey;
                fight.PlayerName = playerName;
                Handle(kind, id, prefab, biome, fight, rivalId, at);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Living Minds could not read a rival event: " + e.Message);
            }
        }

        private static void Handle(string kind, ZDOID id, string prefab, string biome, Fight fight, string extra, Vector3 at)
        {
            var template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            var body = template != null ? template.GetComponent<Character>() : null;
            if (body == null || body.IsBoss() || body is Player) return;

            var creature = Brain.Localized(body.m_name);
            var book = Book();

            // The rival the creature carries is in its ZDO.
            var zdo = ZDOMan.instance?.GetZDO(id);
            var rivalId = zdo != null ? zdo.GetString(IdKey, "") : "";

            if (kind == "slain")
            {
                var parts = extra.Split('|');
                rivalId = parts.Length > 0 && parts[0].Length > 0 ? parts[0] : rivalId;
                var slain = book.FirstOrDefault(r => r.Id == rivalId);
                if (slain == null) return;
                var whom = parts.Length > 1 ? Filter.Clean(parts[1], 40) : fight.PlayerName;
                Tell(Warband.Slain(slain, whom, MindsSettings.RivalRevenge.Value, Brain.EnvDay()), at);
                Tell(Warband.Settle(book, slain.Biome, MindsSettings.RivalsPerBiome.Value, Brain.EnvDay()), at);
                Note("slain", slain);
                _dirty = true;
                Save();
                return;
            }

            var rival = book.FirstOrDefault(r => r.Id == rivalId && !r.Gone);
            var seed = Personas.Seed(id.ToString() + Brain.EnvDay().ToString(System.Globalization.CultureInfo.InvariantCulture) + kind);
            var beat = kind == "won";

            if (rival == null)
            {
                // Not every creature that beats or escapes a player rises as a rival; each one that
                // does not makes the next of its kind against that player likelier to.
                var streakKey = fight.PlayerKey + "|" + prefab;
                Streaks.TryGetValue(streakKey, out var beaten);
                var chance = Warband.ChanceAfter(MindsSettings.RiseChance.Value, beaten);
                if (!Warband.Rises(beat, false, chance, seed))
                {
                    Streaks[streakKey] = beaten + 1;
                    Plugin.Log.LogInfo("Living Minds: a " + creature + " " + (beat ? "beat" : "escaped") + " "
                        + fight.PlayerName + " but did not rise as a rival this time (chance " + chance
                        + "%, the next one of its kind rises easier).");
                    return;
                }
                Streaks.Remove(streakKey);
                var newId = "rv_" + Keys.Number(id.UserID) + "_" + id.ID.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var worldUid = ZNet.instance.GetWorldUID().ToString(System.Globalization.CultureInfo.InvariantCulture);
                rival = Warband.Make(newId, prefab, creature, biome, Personas.Seed(worldUid + id));
                rival.ZdoUser = id.UserID;
                rival.ZdoId = id.ID;
                rival.Born = zdo != null ? Mathf.Max(1, zdo.GetInt(ZDOVars.s_level, 1)) : 1;
                rival.RoseDay = Mathf.Max(1, Brain.EnvDay());
                book.Add(rival);
                Tell(new List<RivalNews> { new RivalNews("minds_rv_rise", new string[] { rival.FullName, creature, Warband.BiomeKey(biome) }) }, at);
                PostJob(at);
            }

            Tell(beat ? Warband.Beat(rival, fight, true, seed) : Warband.Escaped(rival, fight), at);
            Tell(Warband.Settle(book, rival.Biome, MindsSettings.RivalsPerBiome.Value, Brain.EnvDay()), at);

            var taunt = Warband.Taunt(rival, fight.PlayerKey, seed >> 3);
            rival.Taunt = Words.Format(fight.Language, taunt.Key, taunt.Args);
            rival.TauntLanguage = fight.Language;
            Store.Rumour("", Warband.Gossip(rival, creature), Brain.EnvDay());
            _dirty = true;
            Save();

            Note(kind, rival);
            Mark(rival, zdo);
            AskTaunt(rival, creature, fight.PlayerKey, fight.PlayerName, fight.Language, zdo);
        }

        private static void Note(string kind, Rival rival)
        {
            Events++;
            LastEvent = kind + ": " + rival.FullName + " (" + rival.Kind + ", " + rival.Biome + ") wins " + rival.Wins
                + " kills " + rival.PlayerKills + " escapes " + rival.Escapes + " traits " + rival.Traits
                + " level " + rival.Level + " born " + rival.Born + " chief " + rival.Chief + " fallen " + rival.Fallen
                + " scars " + string.Join(",", rival.Scars) + " memory: " + string.Join(" | ", rival.Memory)
                + " taunt: " + rival.Taunt;
            Plugin.Log.LogInfo("Living Minds rival " + LastEvent);
        }

        private static void Tell(IEnumerable<RivalNews> news, Vector3 at)
        {
            foreach (var item in news)
            {
                // Each piece of news becomes an English rumour and, with the chronicle on, goes to
                // every player within 300 m of where it happened, or to all when it happened nowhere
                // in particular.
                var english = Words.Format("English", item.Key, item.Args);
                Store.Rumour("", english, Brain.EnvDay());
                Plugin.Log.LogInfo("Living Minds rival news: " + english);
                if (MindsSettings.Chronicle.Value)
                {
                    var package = new ZPackage();
                    package.Write(item.Key);
                    package.Write(item.Args.Count);
                    foreach (var arg in item.Args) package.Write(arg ?? "");
                    foreach (var peer in Brain.Peers())
                    {
                        if (!Brain.Where(peer, out var their, out _, out _, out _)) continue;
                        if (at != Vector3.zero && Utils.DistanceXZ(their, at) > 300f) continue;
                        Brain.ToPeer(peer, Brain.RpcNews, package);
                    }
                }
            }
        }

        // A rival in a place raises the work that answers it in that place's own mind.
        private static void PostJob(Vector3 at)
        {
            foreach (var place in Bridge.Places())
            {
                if (Utils.DistanceXZ(place.Centre, at) > 2000f) continue;
                var mind = Society.MindFor(place);
                if (mind.Jobs.Contains("minds_job_rival")) continue;
                mind.Jobs.Add("minds_job_rival");
                Store.Keep(mind);
            }
        }

        // --- what the world shows -------------------------------------------------------------------

        private static void Mark(Rival rival, ZDO zdo)
        {
            if (zdo == null || ZRoutedRpc.instance == null) return;
            var owner = zdo.GetOwner();
            int level = LevelOf(rival, zdo.GetPosition());
            if (owner == 0 || owner == ZDOMan.GetSessionID()) { Apply(zdo, rival.Id, rival.FullName, rival.Taunt, rival.Traits, level); return; }
            var package = Pack(rival, level);
            package.Write(zdo.m_uid);
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcMark, package);
        }

        private static ZPackage Pack(Rival rival, int level)
        {
            var package = new ZPackage();
            package.Write(rival.Id);
            package.Write(rival.Prefab);
            package.Write(rival.FullName);
            package.Write(rival.Taunt ?? "");
            package.Write(rival.Traits);
            package.Write(level);
            return package;
        }

        // Marks a creature's ZDO as the rival's and raises it to the rival's level.
        private static void Apply(ZDO zdo, string id, string name, string taunt, int traits, int level)
        {
            zdo.Set(IdKey, id);
            zdo.Set(NameKey, name);
            zdo.Set(TauntKey, taunt ?? "");

            // The rival's traits join whatever affixes the creature already carries.
            string key = AffixMoreKey();
            zdo.Set(key, zdo.GetInt(key, 0) | traits);
            Raise(zdo, name, level);
        }

        private static void Raise(ZDO zdo, string name, int level)
        {
            if (level < 1) return;

            var loaded = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
            var body = loaded != null ? loaded.GetComponent<Character>() : null;
            var current = body != null ? body.GetLevel() : zdo.GetInt(ZDOVars.s_level, 1);
            if (current >= level)
            {
                LastLevel = name + " stays at level " + current + " (rival level " + level + ")";
                return;
            }

            if (body != null) body.SetLevel(level);
            else zdo.Set(ZDOVars.s_level, level);
            LastLevel = name + " rose from level " + current + " to " + level;
            Plugin.Log.LogInfo("Living Minds rival " + LastLevel);
        }

        private static void OnMark(long sender, ZPackage package)
        {
            try
            {
                var id = package.ReadString();
                package.ReadString();
                var name = package.ReadString();
                var taunt = package.ReadString();
                var traits = package.ReadInt();
                var level = package.ReadInt();
                var target = package.ReadZDOID();
                var zdo = ZDOMan.instance?.GetZDO(target);
                if (zdo != null && zdo.IsOwner()) Apply(zdo, id, name, taunt, traits, level);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Living Minds could not mark a rival: " + e.Message);
            }
        }

        // --- the words, if anybody has them -----------------------------------------------------------
        //
        // A rival starts with a template taunt. When the service is ready and not busy, it is asked
        // for a taunt of the rival's own; the answer is kept only if the rival's fights have not
        // changed while it was written.
        private static void AskTaunt(Rival rival, string creature, string playerKey, string playerName, string language, ZDO zdo)
        {
            if (!MindsSettings.RivalTaunts.Value) return;
            var setup = MindsSettings.Setup();
            if (!setup.Ready || Caller.BusyForWork)
            {
                if (setup.Ready) Plugin.Log.LogInfo("Living Minds: " + rival.FullName + " keeps its template taunt, the service is busy");
                return;
            }
            var prompt = Warband.TauntPrompt(rival, creature, playerName, language, playerKey);
            var facts = Warband.FactsOf(rival, playerKey);
            Caller.Ask(
                setup,
                "You write one short taunt for a beast of the tenth world. Words only.",
                new List<Turn> { new Turn("user", prompt) },
                80,
                delegate (bool ok, string answer)
                {
                    if (!ok) { Plugin.Log.LogInfo("Living Minds: " + rival.FullName + " keeps its template taunt, the service did not answer"); return; }
                    var said = Filter.Clean(Replies.Parse(answer).Say, 160);
                    if (MindsSettings.ContentFilter.Value && Filter.Hits(said) > 0) said = Filter.Mask(said);
                    if (said.Length == 0) return;
                    // The words were written against the facts as they were, not as they are now.
                    if (Warband.FactsOf(rival, playerKey) != facts) { Plugin.Log.LogInfo("Living Minds: " + rival.FullName + " keeps its template taunt, its fights changed while the service wrote"); return; }
                    rival.Taunt = said;
                    rival.TauntLanguage = language;
                    rival.TauntFacts = facts;
                    _dirty = true;
                    Plugin.Log.LogInfo("Living Minds rival taunt written by the service for " + rival.FullName + ": " + said);

                    // Mark the rival's body again with the new taunt.
                    var live = rival.ZdoId != 0
                        ? ZDOMan.instance?.GetZDO(new ZDOID(rival.ZdoUser, rival.ZdoId))
                        : null;
                    Mark(rival, live ?? zdo);
                },
                null);
        }

        // --- the rivals that find a player over time ------------------------------------------------
        //
        // Now and then a rival that hates a player and has no body in the world comes at that
        // player. Where a biome has none, a champion of the biome may rise to do it. A fallen rival
        // comes back only when revenge is allowed.

        private static readonly Dictionary<string, string[]> Champions = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["Meadows"] = new[] { "Greyling", "Boar", "Neck" },
            ["BlackForest"] = new[] { "Greydwarf_Elite", "Greydwarf_Shaman", "Troll", "Skeleton" },
            ["Swamp"] = new[] { "Draugr", "Draugr_Elite", "Wraith", "Abomination" },
            ["Mountain"] = new[] { "Fenring", "StoneGolem", "Ulv", "Fenring_Cultist" },
            ["Plains"] = new[] { "Goblin", "GoblinBrute", "GoblinShaman" },
            ["Mistlands"] = new[] { "Seeker", "SeekerBrute", "Gjall" },
            ["AshLands"] = new[] { "Charred_Melee", "Charred_Archer", "Morgen", "FallenValkyrie" },
        };

        private static readonly Dictionary<long, double> Hunted = new Dictionary<long, double>();
        private static readonly Dictionary<string, int> Streaks = new Dictionary<string, int>(StringComparer.Ordinal);

        // True for a rival gone for good, or one that still has a living body in the world; neither
        // is sent hunting.
        private static bool Alive(Rival rival)
        {
            if (rival.Gone) return true;
            return !rival.Fallen && rival.ZdoId != 0 && ZDOMan.instance != null
                && ZDOMan.instance.GetZDO(new ZDOID(rival.ZdoUser, rival.ZdoId)) != null;
        }

        // One look over the world, made by the world's host: it is the only one who knows who is where.
        public static void Hunt(bool force)
        {
            if (!On || ZNet.instance == null) return;
            var book = Book();
            var now = Brain.Now;
            foreach (var peer in Brain.Peers())
            {
                if (!Brain.Where(peer, out var at, out var playerKey, out var playerName, out _)) continue;
                if (!force && Hunted.TryGetValue(peer, out var last) && now - last < HuntCooldown) continue;
                var biome = Biome(at);
                var seed = Personas.Seed(playerKey + now.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
                var rival = Warband.Order(book.Where(r => r.Biome == biome && r.Hate.ContainsKey(playerKey) && !Alive(r))).FirstOrDefault();
                if (rival == null && !force && seed % 100 < Mathf.Max(0, MindsSettings.RiseChance.Value / 4))
                    rival = Champion(book, biome, playerKey, playerName, at, seed);
                if (rival == null) continue;
                if (!force && (seed >> 4) % 100 >= HuntChance) continue;
                if (rival.Fallen)
                {
                    if (!MindsSettings.RivalRevenge.Value) continue;
                    Tell(new List<RivalNews> { Warband.Return(rival, seed, Brain.EnvDay()) }, at);
                }
                Hunted[peer] = now;
                var language = rival.Languages.TryGetValue(playerKey, out var prior) ? prior : "English";
                if (!Warband.TauntStillTrue(rival, playerKey, language))
                {
                    var taunt = Warband.Taunt(rival, playerKey, seed >> 5);
                    rival.Taunt = Words.Format(language, taunt.Key, taunt.Args);
                    rival.TauntLanguage = language;
                }
                _dirty = true;
                Save();
                Plugin.Log.LogInfo("Living Minds rival " + rival.FullName + " hunts " + playerName + " in the " + biome + ".");
                Brain.ToPeer(peer, RpcCome, Pack(rival, LevelOf(rival, at)));
            }
        }

        // A named champion of whatever kind lives in the biome rises against the player. Capped at
        // the rivals a biome may hold.
        private static Rival Champion(List<Rival> book, string biome, string playerKey, string playerName, Vector3 at, uint seed)
        {
            if (!Champions.TryGetValue(biome, out var kinds)) return null;
            if (book.Count(r => r.Biome == biome && !r.Gone) >= MindsSettings.RivalsPerBiome.Value) return null;
            var creature = kinds[seed % kinds.Length];
            var template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(creature) : null;
            var body = template != null ? template.GetComponent<Character>() : null;
            if (body == null) return null;
            var kind = Brain.Localized(body.m_name);
            var rival = Warband.Make("rv_c" + seed.ToString(System.Globalization.CultureInfo.InvariantCulture), creature, kind, biome, seed);
            rival.Hates(playerKey, playerName, "", 5);
            rival.Remember("I rose as a champion of the " + biome + " and heard of " + playerName);
            rival.RoseDay = Mathf.Max(1, Brain.EnvDay());
            book.Add(rival);
            var news = new List<RivalNews>();
            news.Add(new RivalNews("minds_rv_rise", new string[] { rival.FullName, kind, Warband.BiomeKey(biome) }));
            Tell(news, at);
            Tell(Warband.Settle(book, biome, MindsSettings.RivalsPerBiome.Value, Brain.EnvDay()), at);
            return rival;
        }

        // Two rivals of one place settle it, now and then.
        private static void Duels()
        {
            var book = Book();
            foreach (var biome in book.Where(r => !r.Gone).Select(r => r.Biome).Distinct().ToList())
            {
                var news = Warband.Duel(book, biome, Personas.Seed(biome + Brain.Now.ToString("0", System.Globalization.CultureInfo.InvariantCulture)));
                if (news != null)
                {
                    Tell(new List<RivalNews> { news }, Vector3.zero);
                    Tell(Warband.Settle(book, biome, MindsSettings.RivalsPerBiome.Value, Brain.EnvDay()), Vector3.zero);
                    _dirty = true;
                }
            }
        }

        // A rival sent by the host appears 28 m from the local player, facing them, and the host is
        // told which body is now the rival's.
        private static void OnCome(long sender, ZPackage package)
        {
            try
            {
                var id = package.ReadString();
                var prefab = package.ReadString();
                var full = package.ReadString();
                var taunt = package.ReadString();
                var traits = package.ReadInt();
                var level = package.ReadInt();
                var me = Player.m_localPlayer;
                var template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                if (me == null || template == null || !On) return;
                var away = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                var at = me.transform.position + away * 28f;
                at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.5f;
                var body = UnityEngine.Object.Instantiate(template, at, Quaternion.LookRotation(-away));
                var character = body != null ? body.GetComponent<Character>() : null;
                var view = body != null ? body.GetComponent<ZNetView>() : null;
                if (character == null || view == null || !view.IsValid()) return;
                level = Mathf.Clamp(level, 1, MostLevel(at));
                character.SetLevel(level);
                Apply(view.GetZDO(), id, full, taunt, traits, level);
                me.Message(MessageHud.MessageType.Center, TextApi.T("minds_rv_near", full));
                var back = new ZPackage();
                back.Write(id);
                back.Write(view.GetZDO().m_uid);
                Brain.ToServer(RpcHere, back);
                LastCome = full + " came at " + at.ToString("0");
                Plugin.Log.LogInfo("Living Minds rival " + LastCome);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Living Minds could not bring a rival: " + e.Message);
            }
        }

        // The world's host takes the new body as the rival's own and keeps it.
        private static void OnHere(long sender, ZPackage package)
        {
            if (!Brain.IsServer) return;
            try
            {
                var id = package.ReadString();
                var target = package.ReadZDOID();
                var rival = Book().FirstOrDefault(r => r.Id == id);
                if (rival == null) return;
                rival.ZdoUser = target.UserID;
                rival.ZdoId = target.ID;
                _dirty = true;
            }
            catch (Exception) { }
        }

        // A rival shows its own name, in colour, in place of the creature's.
        public static string HoverName(Character who, string shown)
        {
            var view = who != null ? who.GetComponent<ZNetView>() : null;
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            var full = zdo != null ? zdo.GetString(NameKey, "") : "";
            return full.Length > 0 ? "<color=#d8643a>" + full + "</color>" : shown;
        }

        // --- fights being watched -------------------------------------------------------------------

        private sealed class FightLog
        {
            public ZDOID Id;
            public float Last;
            public string Prefab = "";
            public readonly Dictionary<string, float> Damage = new Dictionary<string, float>(StringComparer.Ordinal);
            public readonly List<string> Weapons = new List<string>();
        }

        private static readonly Dictionary<ZDOID, FightLog> Logs = new Dictionary<ZDOID, FightLog>();
        private static readonly Dictionary<ZDOID, float> Taunted = new Dictionary<ZDOID, float>();

        public static string LastLevel = "";
        public static string LastEvent = "";
        public static string LastTaunt = "";
        public static string LastCome = "";
        public static string TrophyDropped = "";
    }
}
