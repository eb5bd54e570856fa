/*
 * Runs the server side of a spoken talk and the routed calls around it. OnSay parses a client's
 * words. Say then checks the listener's kind, distance, cold spell and per-player rate, gathers
 * what that person knows into an Awareness, and starts a TalkRun through Caller. Streamed text
 * passes through Partial, which sends up to three checked sentences as parts. Finish then judges
 * the whole reply, asking once more when it speaks of a fallen rival as alive, before Deliver
 * settles the action and sends the closing reply. The Cold table and ReplyGate are static, shared
 * by every talk, and emptied by Reset. Client thefts and trades, and reputation awards and
 * villager deaths caught by Harmony postfixes, become village deeds, trader notes and rumours.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Minds
{
    /// A spoken talk with a villager or another person.
    ///
    /// The client sends what was said. The server asks the model (Caller),
    /// and the reply goes back to the client, which shows it in bubbles.
    public static class Brain
    {
        /// <summary>
        /// Names of the routed calls. Sender and receiver must use the same string. The handlers
        /// here for Say, Bye, Deed and Clear return at once unless this machine is the server,
        /// while Reply, Part and News are handled by ChatLine.
        /// </summary>
        public const string RpcSay    = "MPM_Say";
        public const string RpcReply  = "MPM_Reply";
        public const string RpcBye    = "MPM_Bye";
        public const string RpcDeed   = "MPM_Deed";
        public const string RpcNews   = "MPM_News";
        public const string RpcClear  = "MPM_Clear";
        public const string RpcPart   = "MPM_Part";

        /// Metres in the game's own plane. A villager speaks with the player they can reach.
        public const float TalkRange = 12f;
        /// Length of the cold a villager takes after being spoken to harshly.
        public const int ColdMinutes = 10;

        /// <summary>
        /// Counts replies per player key, measured in real seconds rather than world time, so each
        /// player has their own budget per minute.
        /// </summary>
        static readonly RateGate ReplyGate = new RateGate();
        /// <summary>
        /// Maps "npcKey|playerKey" to the world time in seconds until which that person refuses
        /// that player. Deliver fills it and Say reads it; entries are never removed here except by
        /// Reset.
        /// </summary>
        static readonly Dictionary<string, double> Cold = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// The routed-RPC instance the handlers were last registered on, so a repeated Register on
        /// the same instance does nothing.
        /// </summary>
        static ZRoutedRpc _registered;

        /// Last exchange, read aloud by the probe and written to the log.
        public static string LastExchange = "";
        /// What the rival filter stopped instead of the live words of the villager.
        public static string LastDropped = "";
        /// "First words" from the last exchange; -1 when nothing streamed.
        public static float LastFirstWord = -1f;
        /// Seconds the last whole reply took; -1 until one finishes.
        public static float LastWhole = -1f;
        /// <summary>
        /// Counts replies that reached Deliver; fallbacks and refusals are not counted.
        /// </summary>
        public static int Exchanges;
        /// The last system prompt sent to the model.
        public static string LastSystem = "";

        /// <summary>
        /// Must run after ZRoutedRpc.instance exists and before any talk call arrives. Every
        /// handler is registered on every machine, and each one decides for itself whether it acts.
        /// </summary>
        public static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // A new session brings a new ZRoutedRpc object, which is not equal to the stored one,
            // so its handlers get registered again. Reset also clears the stored one for the same
            // reason.
            if (rpc == null || rpc == _registered)
            {
                return;
            }
            _registered = rpc;

            // Say, Bye, Deed and Clear land in this class. The other calls are routed to ChatLine,
            // Names, Tools, Society and Rivals, so their package layouts must match what those
            // classes read.
            rpc.Register<ZPackage>(RpcSay, OnSay);
            rpc.Register<ZPackage>(RpcReply, ChatLine.OnReply);
            rpc.Register<ZPackage>(RpcPart, ChatLine.OnPart);
            rpc.Register<ZPackage>(Names.RpcName, Names.OnName);
            rpc.Register<ZPackage>(Tools.RpcAsk, Tools.OnAsk);
            rpc.Register<ZPackage>(Tools.RpcText, Tools.OnText);
            rpc.Register<ZPackage>(RpcBye, OnBye);
            rpc.Register<ZPackage>(RpcDeed, OnDeed);
            rpc.Register<ZPackage>(RpcNews, ChatLine.OnNews);
            rpc.Register<ZPackage>(RpcClear, OnClear);
            rpc.Register<ZPackage>(Society.RpcMinded, Society.OnMinded);
            Rivals.Register(rpc);
        }

        /// <summary>
        /// Drops every rate count and cold spell and forgets the registered instance, so the next
        /// Register call registers anew.
        /// </summary>
        public static void Reset()
        {
            ReplyGate.Clear();
            Cold.Clear();
            _registered = null;
        }

        /// <summary>
        /// False while there is no network object at all, so every server handler stays idle before
        /// a world is joined.
        /// </summary>
        public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Does nothing when routed RPC is not up yet.
        /// </summary>
        public static void ToServer(string call, ZPackage package)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            // On the server the call is routed to its own UID, so a host player goes through the
            // same handler as remote clients. A client without a server peer targets 0.
            long to = IsServer
                ? ZNet.GetUID()
                : (ZNet.instance.GetServerPeer() != null ? ZNet.instance.GetServerPeer().m_uid : 0L);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, call, package);
        }

        /// <summary>
        /// With no routed-RPC instance the call is silently dropped.
        /// </summary>
        public static void ToPeer(long peer, string call, ZPackage package)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, call, package);
        }

        /// World time in seconds. It does not depend on who counted the sleep.
        public static double Now
        {
            get
            {
                // Before the network object exists, the clock falls back to real seconds since
                // start. Cold spells set in one clock are not comparable with the other.
                return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.realtimeSinceStartup;
            }
        }

        /// Where a peer's player stands, with their key, name and character.
        public static bool Where(long peer, out Vector3 at, out string key, out string name, out ZDOID character)
        {
            // On failure the out values stay at these empty defaults, so callers must check the
            // returned bool.
            at = Vector3.zero;
            key = "";
            name = "";
            character = ZDOID.None;
            if (ZNet.instance == null)
            {
                return false;
            }
            // The host's own player is not in the peer list, so it is read straight from the local
            // Player.
            if (peer == ZNet.GetUID() && Player.m_localPlayer != null)
            {
                Player self = Player.m_localPlayer;
                at = self.transform.position;
                key = Keys.Number(self.GetPlayerID());
                name = self.GetPlayerName();
                character = self.GetZDOID();
                return true;
            }
            ZNetPeer netPeer = ZNet.instance.GetPeer(peer);
            if (netPeer == null)
            {
                return false;
            }
            // The peer's reference position is only a first guess. It is replaced by the character
            // ZDO's position when that ZDO is known.
            at = netPeer.m_refPos;
            name = netPeer.m_playerName ?? "";
            character = netPeer.m_characterID;
            ZDO who = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(netPeer.m_characterID) : null;
            long ownId = who != null ? who.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            // A player ID of 0, or a missing character ZDO, gives a key built from "n_" and the
            // safe form of the name. Two players with the same name then share notes and deeds.
            key = ownId != 0 ? Keys.Number(ownId) : "n_" + Keys.Safe(name);
            if (who != null)
            {
                at = who.GetPosition();
            }
            return true;
        }

        /// What a prefab is: a villager, a companion, a trader, a Dvergr or
        /// another humanoid of the players' faction that is not tameable.
        /// A Dvergr is refused once it has been aggravated.
        public static NpcKind? KindOf(ZDO zdo, out GameObject prefab)
        {
            // The prefab stays null for villagers and for every refusal, so callers cannot rely on
            // it except for traders, companions, Dvergr and others.
            prefab = null;
            if (zdo == null)
            {
                return null;
            }
            // Villagers are recognised from the ZDO alone, before any prefab lookup, so a villager
            // is found even when ZNetScene cannot supply its prefab.
            if (Bridge.IsVillager(zdo))
            {
                return NpcKind.Villager;
            }
            prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (prefab == null)
            {
                return null;
            }
            // Tested before the trader.
            if (prefab.name == Bridge.CompanionPrefab)
            {
                return NpcKind.Companion;
            }
            if (prefab.GetComponent<Trader>() != null)
            {
                return NpcKind.Trader;
            }
            // A prefab without a Character, a player or any boss can never be spoken to.
            Character character = prefab.GetComponent<Character>();
            if (character == null || character is Player || character.IsBoss())
            {
                return null;
            }
            if (prefab.name.StartsWith("Dverger", StringComparison.Ordinal))
            {
                // An aggravated Dvergr returns null rather than falling through to the humanoid
                // test below.
                return zdo.GetBool(ZDOVars.s_aggravated, false) ? null : (NpcKind?) NpcKind.Dvergr;
            }
            // Any other humanoid counts only when it fights for the players' faction and has no
            // Tameable component, so tame animals never become talkable people.
            if (character is Humanoid && character.m_faction == Character.Faction.Players
                && prefab.GetComponent<Tameable>() == null)
            {
                return NpcKind.Other;
            }
            return null;
        }

        /// True when the thing under the crosshair is a person they can speak to.
        public static bool Talkable(GameObject go, out NpcKind kind)
        {
            // The out kind is Villager whenever the method returns false before a kind is found,
            // so callers must look at the bool first.
            kind = NpcKind.Villager;
            if (go == null || !MindsSettings.On)
            {
                return false;
            }
            // A raven is recognised by its component alone and needs no network object.
            if (go.GetComponent<Raven>() != null)
            {
                kind = NpcKind.Raven;
                return MindsSettings.TalkOn(kind);
            }
            ZNetView view = go.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // An invalid or missing ZNetView gives a null ZDO, which KindOf turns into null and so
            // into false.
            NpcKind? of = Brain.KindOf(zdo, out _);
            if (of == null || !MindsSettings.TalkOn(of.Value))
            {
                return false;
            }
            kind = of.Value;
            // The village folk only speak once their mind is running on the
            // server, so a villager never opens a chat and then says nothing.
            if (kind == NpcKind.Villager && !Society.IsMinded(zdo.m_uid))
            {
                return false;
            }
            // A companion prefab is only talkable once tamed. An untamed one is refused even
            // though KindOf accepted it.
            if (kind == NpcKind.Companion)
            {
                Character ally = go.GetComponent<Character>();
                return ally != null && ally.IsTamed();
            }
            return true;
        }

        // ----- server: answer -----------------------------------------

        static void OnSay(long sender, ZPackage package)
        {
            // Clients also receive this call through registration, but only the server answers it.
            if (!IsServer)
            {
                return;
            }
            ZDOID npc;
            string text;
            string language;
            string held;
            string gear;
            string weather;
            bool owns;
            string tag = "";
            string quests = "";
            try
            {
                npc = package.ReadZDOID();
                text = package.ReadString();
                language = package.ReadString();
                held = package.ReadString();
                gear = package.ReadString();
                weather = package.ReadString();
                owns = package.ReadBool();
                // The tag and quest list are read only when bytes remain, so a package that ends
                // after the ownership flag still parses with both left empty.
                if (package.GetPos() < package.Size())
                {
                    tag = package.ReadString();
                    quests = package.ReadString();
                }
            }
            catch (Exception)
            {
                // A package that cannot be read gets no reply at all, not even a fallback.
                return;
            }

            try
            {
                // Any exception while building the answer still sends the fallback, so the client
                // is never left waiting because of a server-side error.
                Say(sender, npc, text, language, held, gear, weather, owns, tag, quests);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Living Minds could not answer a talk, so the normal lines are used: " + ex.Message);
                Fallback(sender, npc, "");
            }
        }

        static void Say(long sender, ZDOID npc, string text, string language, string held, string gear,
            string weather, bool owns, string tag, string quests)
        {
            // A raven talk sends ZDOID.None, so the ZDO is null here. ZDOMan being absent also
            // gives null.
            ZDO zdo = npc.IsNone() ? null : ZDOMan.instance?.GetZDO(npc);
            GameObject prefab = null;
            // Only the tags "hugin" and "munin" make a raven. Any other tag with no ZDO makes
            // KindOf return null, and the talk falls back.
            bool raven = zdo == null && (tag == "hugin" || tag == "munin");
            NpcKind? kind = raven ? NpcKind.Raven : KindOf(zdo, out prefab);
            if (kind == null || !MindsSettings.TalkOn(kind.Value))
            {
                Fallback(sender, npc, "");
                return;
            }

            Vector3 at;
            string playerKey;
            string playerName;
            ZDOID who;
            // A sender whose position cannot be found gets the fallback.
            if (!Brain.Where(sender, out at, out playerKey, out playerName, out who))
            {
                Fallback(sender, npc, "");
                return;
            }

            NpcKind npcKind = kind.Value;
            // A folk of this hub speaks only once the village is minded;
            // any other person talks with whoever is close.
            if (npcKind == NpcKind.Villager && !Society.IsMinded(npc))
            {
                Fallback(sender, npc, "");
                return;
            }
            // A raven has no position of its own, so the player's position is used and the range
            // test always passes for it.
            Vector3 spot = zdo != null ? zdo.GetPosition() : at;
            if (Utils.DistanceXZ(at, spot) > TalkRange)
            {
                Fallback(sender, npc, "");
                return;
            }

            // A raven has no object of its own; it is keyed by its tag.
            string npcKey = npcKind == NpcKind.Raven
                ? "r_" + tag
                : NpcKey(npcKind, zdo, prefab);
            // While a cold spell lasts, the client gets the localized cold line with "end_talk",
            // and no model call is made.
            double coldUntil;
            if (Cold.TryGetValue(npcKey + "|" + playerKey, out coldUntil) && Now < coldUntil)
            {
                Send(sender, npc, Words.In(language, "minds_cold"), "end_talk", false, "");
                return;
            }

            // Replies per minute are limited for each player.
            if (!ReplyGate.Allow(playerKey, Time.realtimeSinceStartup, MindsSettings.RepliesPerMinute.Value, 60.0))
            {
                // Over the limit, the player gets the localized busy line with action "none". The
                // limit is RepliesPerMinute over a 60-second window of real time.
                Send(sender, npc, Words.In(language, "minds_busy"), "none", false, "");
                return;
            }

            // When cleaning leaves nothing, the method returns without sending anything, so the
            // client receives no reply for this talk.
            text = Filter.Clean(text, 240);
            if (text.Length == 0)
            {
                return;
            }
            bool filtering = MindsSettings.ContentFilter.Value;
            // Hits are counted on the unmasked text, so Grounds.Insulted reflects rude words even
            // when the content filter is off.
            bool hits = Filter.Hits(text) > 0;
            if (filtering)
            {
                text = Filter.Mask(text);
            }

            // Only villagers look for a settlement, within Bridge.Reach of where they stand. For
            // everyone else place and village stay null.
            Place place = npcKind == NpcKind.Villager ? Bridge.Near(spot, Bridge.Reach) : null;
            VillageMind village = place != null ? Society.MindFor(place) : null;
            // Away from a settlement, the nearest village within reach is
            // still heard of.
            VillageMind heard = village;
            // Non-companions away from a settlement still hear of the nearest place within 600
            // units. That village is read from Store rather than through Society.MindFor.
            if (heard == null && npcKind != NpcKind.Companion)
            {
                Place any = Bridge.Near(spot, 600f);
                heard = any != null ? Store.Village(any.Key) : null;
            }
            // A per-person mind, with its plan, bonds and notes, exists only for a villager inside
            // a minded village.
            NpcMind mind = village != null && npcKind == NpcKind.Villager ? Society.FolkOf(village, zdo) : null;
            // Companions and other people keep an empty role.
            string role = "";
            string name;
            // Name and role come from different sources for each kind. Dvergr and other humanoids
            // fall to the default and use the tamed name or the shown name.
            switch (npcKind)
            {
                case NpcKind.Villager:
                    name = Names.For(zdo);
                    role = Bridge.RoleOf(zdo.m_uid);
                    break;
                case NpcKind.Companion:
                    name = CompanionName(zdo);
                    break;
                case NpcKind.Trader:
                    name = TraderName(prefab);
                    role = TraderRole(prefab);
                    break;
                case NpcKind.Raven:
                    // Hugin or Munin; any other tag keeps the generic name.
                    name = tag == "munin" ? "Munin" : "Hugin";
                    role = tag;
                    break;
                default:
                    name = ShownName(prefab, zdo);
                    break;
            }
            // The seed comes from the stable npcKey, so the same person gets the same persona
            // across talks and restarts.
            Persona persona = Personas.Make(name, npcKind, role,
                village?.Name ?? "", village?.Clan ?? "",
                Personas.Seed(npcKey));

            // The record's name, kind, role and village are overwritten on each talk, so they
            // always follow the latest persona.
            NpcRecord record = Store.Npc(npcKey);
            record.Name = persona.Name;
            record.Kind = npcKind;
            record.Role = persona.Role;
            record.Village = village?.Name ?? "";
            PlayerNote note = record.Of(playerKey, playerName);

            // Standing is read from the fame key of the player's character ZDOID, and both the
            // prompt and the action check see it.
            int standing = Bridge.Standing(Bridge.FameKey(who));
            Deeds deeds = village != null ? village.DeedsOf(playerKey, playerName) : null;
            // What the person knows of the player, the place and the village.
            Awareness aware = Aware(spot, playerName, held, gear, weather, standing, village, mind, deeds, heard);
            // What was dealt with this player before.
            aware.Ledger.AddRange(note.Ledger);
            // Quests arrive as one '|'-joined string. Each one is cleaned with a limit of 80,
            // empty ones are skipped, and at most 4 are kept.
            foreach (string q in (quests ?? "").Split('|'))
            {
                string quest = Filter.Clean(q, 80);
                if (quest.Length > 0 && aware.Quests.Count < 4)
                {
                    aware.Quests.Add(quest);
                }
            }
            // Only traders list wares. At most 12 localized names go into the prompt, but the full
            // list is kept for matching hint_item later.
            List<string> wares = npcKind == NpcKind.Trader ? Wares(prefab) : new List<string>();
            if (wares.Count > 0)
            {
                aware.Sells = string.Join(", ",
                    wares.Take(12).Select(Localized).ToArray());
            }

            // Grounds hold the facts Replies.Check uses to accept or refuse the model's chosen
            // action. Owning a companion only counts when the listener is a companion.
            Grounds grounds = new Grounds
            {
                Harmed = deeds != null && deeds.Harmed,
                Insulted = hits,
                Standing = standing,
                OwnsCompanion = owns && npcKind == NpcKind.Companion,
                WorkOn = Bridge.ErrandsOn
            };

            // Without a ready service, or while Caller is already busy, the fallback is sent at
            // once. Nothing about this talk is written to the note.
            ServiceSetup setup = MindsSettings.Setup();
            if (!setup.Ready || Caller.Busy)
            {
                Plugin.Log.LogInfo("Living Minds used the normal lines: "
                    + (setup.Ready ? "the service is busy" : "no service is set up"));
                Fallback(sender, npc, language);
                return;
            }
            int tokens = MindsSettings.ReplyTokens.Value;
            // What is known of the rival settlements.
            List<Rival> rivals = Rivals.Known();
            aware.Facts.AddRange(RivalFacts.Lines(rivals, 6));
            // The last argument is tokens times 3 divided by ColdMinutes (10), kept between 15 and
            // 45. For example, 100 reply tokens give 30, 300 give 90 which is cut to 45, and 40
            // give 12 which is raised to 15.
            string system = TalkPrompt.System(persona, aware, note.Summary, language,
                Mathf.Clamp(tokens * 3 / ColdMinutes, 15, 45));
            LastSystem = system;

            // The turn list is copied from the note before the new line is added to it, so the
            // player's words appear only once in what is sent.
            List<Turn> turns = new List<Turn>(note.Recent) { new Turn("user", text) };
            note.Add("user", text);
            note.Talks++;
            note.LastAt = Now;
            Store.Touch(record);

            // Everything the reply needs is captured in the TalkRun. The callbacks can arrive
            // later and use it, then rebuild the prompt for a second try without touching shared
            // state.
            Ask(new TalkRun
            {
                Sender = sender,
                Npc = npc,
                Kind = npcKind,
                Persona = persona,
                Record = record,
                Note = note,
                Grounds = grounds,
                Tokens = tokens,
                Filter = filtering,
                Wares = wares,
                Village = village,
                NpcKey = npcKey,
                PlayerKey = playerKey,
                PlayerName = playerName,
                Text = text,
                Language = language,
                System = system,
                Turns = turns,
                Rivals = rivals,
                Started = Time.realtimeSinceStartup
            }, setup);
        }

        /// One talk in flight. Sending out again is possible once, with the
        /// words forbidden, when the first reply spoke of a rival as alive.
        sealed class TalkRun
        {
            public long Sender;
            public ZDOID Npc;
            public NpcKind Kind;
            public Persona Persona;
            public NpcRecord Record;
            public PlayerNote Note;
            public Grounds Grounds;
            public int Tokens;
            public bool Filter;
            public List<string> Wares;
            public VillageMind Village;
            public string NpcKey = "";
            public string PlayerKey = "";
            public string PlayerName = "";
            public string Text = "";
            public string Language = "";
            public string System = "";
            public List<Turn> Turns;
            public List<Rival> Rivals;
            /// <summary>
            /// How many sentences of the streamed text Partial has already looked at, whether sent
            /// or skipped as empty.
            /// </summary>
            public int Seen;
            /// <summary>
            /// Set when a streamed sentence failed the rival check. After that, Partial sends
            /// nothing more and Finish adds nothing past the parts already sent.
            /// </summary>
            public bool Broken;
            /// <summary>
            /// 0 on the first request and 1 after the single retry with the rival warning. There is
            /// never a third request.
            /// </summary>
            public int Tries;
            /// <summary>
            /// Lines already sent to the client as parts. There are never more than three, and they
            /// cannot be taken back.
            /// </summary>
            public readonly List<string> Parts = new List<string>();
            public float Started;
            /// <summary>
            /// Real seconds from Started to the first sent part, or -1 when nothing streamed.
            /// </summary>
            public float FirstWord = -1f;
        }

        /// <summary>
        /// The stream state is reset before each request, so a retry starts counting sentences from
        /// zero. A retry only happens when no part was sent.
        /// </summary>
        static void Ask(TalkRun run, ServiceSetup setup)
        {
            run.Parts.Clear();
            run.Seen = 0;
            run.Broken = false;
            // Finish receives the whole answer once it ends. Partial receives the text as it grows
            // and may be called many times before that.
            Caller.Ask(setup, run.System, run.Turns, run.Tokens, delegate(bool ok, string answer)
            {
                Finish(run, setup, ok, answer);
            }, delegate(string content)
            {
                Partial(run, content);
            });
        }

        /// Sends the closed sentences of a streaming reply as they come.
        /// Streaming stops at a line that speaks of a fallen rival as alive;
        /// the whole reply is judged again in Finish.
        static void Partial(TalkRun run, string content)
        {
            // After a broken stream, or once three parts are out, later pieces of text are
            // ignored.
            if (run.Broken || run.Parts.Count >= 3)
            {
                return;
            }
            bool held;
            // The whole text so far is parsed again on every call, and Seen skips the sentences
            // already handled. A sentence is only sent once Replies.Ready returns it.
            List<string> whole = Replies.Ready(Replies.PartialSay(content, out held), held);
            while (run.Seen < whole.Count && run.Parts.Count < 3)
            {
                // Each line is tidied with the persona name and 0 as the last argument, then
                // cleaned with a limit of 400. A line left empty still moves Seen forward.
                string line = Filter.Clean(Replies.Tidy(whole[run.Seen], run.Persona.Name, 0), 400);
                run.Seen++;
                if (line.Length == 0)
                {
                    continue;
                }
                // A line that speaks of a fallen rival as alive ends the
                // stream; what was already sent cannot be taken back.
                if (!RivalFacts.Fine(line, string.Join(" ", run.Parts.ToArray()), run.Rivals))
                {
                    run.Broken = true;
                    LastDropped = line;
                    Plugin.Log.LogInfo("Living Minds held back a streamed line that spoke of a fallen rival as alive: " + line);
                    return;
                }
                // Masking happens after the rival check and only when the filter is on, so the
                // rival check always sees the raw line.
                if (run.Filter && Filter.Hits(line) > 0)
                {
                    line = Filter.Mask(line);
                }
                run.Parts.Add(line);
                // Timing is recorded once, at the first line that is actually sent.
                if (run.FirstWord < 0f)
                {
                    run.FirstWord = Time.realtimeSinceStartup - run.Started;
                    LastFirstWord = run.FirstWord;
                    Plugin.Log.LogInfo("Living Minds timing: the first words of "
                        + run.Persona.Name + " came after " + run.FirstWord.ToString("0.00", CultureInfo.InvariantCulture) + " s");
                }
                // The very first words open the talk bubble on the client
                // instead of the thinking one; later ones lengthen it.
                SendPart(run.Sender, run.Npc, line, run.Persona.Role, run.NpcKey, run.Parts.Count - 1);
            }
        }

        /// <summary>
        /// Runs once per request. After a retry it runs again for the second answer with the same
        /// TalkRun.
        /// </summary>
        static void Finish(TalkRun run, ServiceSetup setup, bool ok, string answer)
        {
            if (!ok)
            {
                // Sentences may have been said while the reply came; close
                // them rather than leaving a villager mid-word forever.
                if (run.Parts.Count > 0)
                {
                    // A failed request with parts already shown is closed with those parts joined.
                    // The empty Reply carries no chosen action.
                    Deliver(run, string.Join(" ", run.Parts.ToArray()), new Reply());
                    return;
                }
                // A failed request with nothing shown falls back.
                Fallback(run.Sender, run.Npc, run.Language);
                return;
            }

            Reply reply = Replies.Parse(answer);
            // The final text is tidied with 3 as the last argument and cleaned with a limit of
            // five characters per reply token; 120 tokens allow 600 characters.
            string say = Filter.Clean(Replies.Tidy(reply.Say, run.Persona.Name, 3), run.Tokens * 5);
            // When parts were streamed, the reply is rebuilt from them rather than from the
            // model's full text, so the client's bubbles and the final words agree.
            if (run.Parts.Count > 0)
            {
                List<string> full = new List<string>(run.Parts);
                if (!run.Broken)
                {
                    // Sentences of the final text past the number already sent are added one at a
                    // time. For example, with 2 parts sent and 4 final sentences, only the third
                    // can be added before the cap of three.
                    foreach (string more in RivalFacts.Split(say).Skip(run.Parts.Count))
                    {
                        if (full.Count >= 3)
                        {
                            break;
                        }
                        // The first added sentence that fails the rival check stops the additions,
                        // and later ones are dropped even if they would pass.
                        if (!RivalFacts.Fine(more, string.Join(" ", full.ToArray()), run.Rivals))
                        {
                            break;
                        }
                        full.Add(run.Filter && Filter.Hits(more) > 0 ? Filter.Mask(more) : more);
                    }
                }
                // The rebuilt reply replaces the model's text.
                say = string.Join(" ", full.ToArray());
            }
            else
            {
                // A reply that spoke of a fallen rival as alive gets one
                // more chance with the words forbidden; after that only the
                // true sentences are left of it, and when nothing honest is
                // left the fallback lines speak instead.
                string lost = RivalFacts.Spoken(say, run.Rivals);
                // The retry only applies when nothing streamed, because parts already sent cannot
                // be withdrawn.
                if (lost.Length > 0)
                {
                    LastDropped = say;
                    Plugin.Log.LogInfo("Living Minds dropped a reply that spoke of "
                        + lost + " as alive or leading"
                        + (run.Tries == 0 ? ", asking once more: " : ", keeping only the true part: ") + say);
                    // On the first offence the warning is added to the stored system prompt, so
                    // the second request carries it.
                    if (run.Tries == 0)
                    {
                        run.Tries = 1;
                        // Ask again with a warning against naming them.
                        run.System = run.System + "\n" + RivalFacts.Warning(lost);
                        // Returning here leaves this answer unused. The next Finish call decides
                        // the talk.
                        Ask(run, setup);
                        return;
                    }
                    // On the second offence only the sentences that pass the check are kept.
                    say = RivalFacts.Drop(say, run.Rivals);
                }
                if (run.Filter && Filter.Hits(say) > 0)
                {
                    say = Filter.Mask(say);
                }
            }
            // Nothing left to say sends the fallback lines instead of an empty bubble.
            if (say.Length == 0)
            {
                Fallback(run.Sender, run.Npc, run.Language);
                return;
            }
            Deliver(run, say, reply);
        }

        /// What the talk ends with: the action checked against its kind,
        /// the words put to the villager, and the return message laid out
        /// in bubbles.
        static void Deliver(TalkRun run, string say, Reply reply)
        {
            // The model's action is only kept if Replies.Check allows it for this kind and these
            // grounds.
            string action = Replies.Check(reply.Action, run.Kind, run.Grounds);
            // Only the delivered text, after drops and masks, is stored as the assistant's side of
            // the talk.
            run.Note.Add("assistant", say);
            Store.Touch(run.Record);

            string extra = "";
            // Extra words for the action: the village's stores, a biome, a
            // ware or the next boss.
            if (action == "share_stock" && run.Village != null)
            {
                // share_stock needs a village. Outside one, the action passes through with no
                // extra words.
                extra = run.Village.StoreWords(6);
            }
            else if (action == "point_biome")
            {
                // The biome must match one of TalkAction.Biomes. No match turns the action into
                // "none", so the client never shows an empty pointer.
                string area = Replies.Pick(reply.About, TalkAction.Biomes, null);
                extra = area.Length > 0 ? "minds_biome_" + area.ToLowerInvariant() : "";
                action = extra.Length > 0 ? action : "none";
            }
            else if (action == "hint_item")
            {
                // The named item must match one of the trader's wares, compared through their
                // localized names. Without a match the action becomes "none".
                string named = Replies.Pick(reply.About, run.Wares, Localized);
                extra = named.Length > 0 ? named : "";
                action = extra.Length > 0 ? action : "none";
            }
            else if (action == "hint")
            {
                // "hint" gets the key for the first boss not yet defeated.
                extra = NextStep();
            }

            // A hostile send-off or a refused trade starts a cold spell for this person and player
            // only.
            if (action == "hostile" || action == "refuse_trade")
            {
                // ColdMinutes of 10 gives 600 seconds of world time. A reply at world time 5000
                // blocks the pair until 5600.
                Cold[run.NpcKey + "|" + run.PlayerKey] = Now + ColdMinutes * 60.0;
                if (run.Village != null)
                {
                    // The rumour is only spread when the talk happened inside a village.
                    Store.Rumour(run.Village.Name, run.Persona.Name + " sent " + run.PlayerName + " away", Brain.EnvDay());
                }
            }

            Exchanges++;
            LastWhole = Time.realtimeSinceStartup - run.Started;
            LastExchange = run.PlayerName + ": " + run.Text + " || " + run.Persona.Name
                + " (" + run.Persona.Role + "): " + say + " [action " + action + "]";
            Plugin.Log.LogInfo("Living Minds talk: " + LastExchange
                + " [first words " + run.FirstWord.ToString("0.00", CultureInfo.InvariantCulture)
                + " s, whole reply " + LastWhole.ToString("0.00", CultureInfo.InvariantCulture)
                + " s, streamed parts " + run.Parts.Count
                + ", tries " + (run.Tries + 1) + "]");
            // The number of streamed parts travels with the final reply, so the client knows how
            // much of it is already on screen.
            Send(run.Sender, run.Npc, say, action, false, extra, run.Persona.Role, run.NpcKey, run.Parts.Count);

            // A summary is made every fourth unsummed line or so, and whenever the talk ends or
            // turns hostile.
            if (run.Note.Unsummed >= 4 || action == "end_talk" || action == "hostile")
            {
                Summarize(run.Record, run.PlayerKey, run.Persona);
            }
        }

        /// One part to the client; the chat fragments it into bubbles.
        static void SendPart(long peer, ZDOID npc, string text, string role, string voiceKey, int index)
        {
            // Layout: npc, text, index, role, voice key. The client must read the fields in this
            // same order.
            ZPackage package = new ZPackage();
            package.Write(npc);
            package.Write(text ?? "");
            package.Write(index);
            package.Write(role ?? "");
            package.Write(voiceKey ?? "");
            ToPeer(peer, RpcPart, package);
        }

        /// Stable key for a person: traders by prefab name, everyone else
        /// by their object id.
        public static string NpcKey(NpcKind kind, ZDO zdo, GameObject prefab)
        {
            // Every trader of one prefab shares a single record and memory, keyed by the prefab
            // name. A null prefab uses the word "trader".
            if (kind == NpcKind.Trader)
            {
                return "t_" + Keys.Safe(prefab != null ? prefab.name : "trader");
            }
            string tag = kind == NpcKind.Companion ? "c_" : "v_";
            // Companions get "c_"; villagers, Dvergr and others all get "v_". The key is built
            // from the ZDO's user ID and object ID, so the ZDO must not be null here.
            return tag + Keys.Number(zdo.m_uid.UserID) + "_" + zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A tamed name set on the ZDO wins over the generic word.
        /// </summary>
        static string CompanionName(ZDO zdo)
        {
            string given = zdo.GetString(ZDOVars.s_tamedName, "");
            return given.Length > 0 ? given : "Companion";
        }

        /// Which trader this is, from the prefab name.
        static string TraderRole(GameObject prefab)
        {
            // The name is tested in this order, and anything that matches none of the three
            // becomes "trader".
            string kind = prefab != null ? prefab.name.ToLowerInvariant() : "";
            if (kind.Contains("haldor"))
            {
                return "haldor";
            }
            if (kind.Contains("hildir"))
            {
                return "hildir";
            }
            if (kind.Contains("bogwitch"))
            {
                return "bogwitch";
            }
            return "trader";
        }

        static string ShownName(GameObject prefab, ZDO zdo)
        {
            // A name set on the ZDO wins. The localized character name comes next, unless it is
            // empty or starts with "[". The prefab name is last, and "Stranger" when even the
            // prefab is missing.
            string given = zdo != null ? zdo.GetString(ZDOVars.s_tamedName, "") : "";
            if (given.Length > 0)
            {
                return given;
            }
            // The name the game shows; the prefab name when there is none.
            Character character = prefab != null ? prefab.GetComponent<Character>() : null;
            string display = character != null ? Localized(character.m_name) : "";
            return display.Length > 0 && !display.StartsWith("[") ? display : (prefab != null ? prefab.name : "Stranger");
        }

        /// The game's own words for a localization key.
        public static string Localized(string token)
        {
            // Without a localization instance the raw token is returned unchanged.
            if (string.IsNullOrEmpty(token))
            {
                return "";
            }
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        /// What a trader has for sale, by item name.
        public static List<string> Wares(GameObject prefab)
        {
            // An empty list comes back for a missing prefab, trader or item list.
            List<string> names = new List<string>();
            Trader trader = prefab != null ? prefab.GetComponent<Trader>() : null;
            if (trader == null || trader.m_items == null)
            {
                return names;
            }
            foreach (Trader.TradeItem item in trader.m_items)
            {
                // Items with any missing link in the chain to the shared data are skipped.
                string name = item != null && item.m_prefab != null && item.m_prefab.m_itemData != null
                    && item.m_prefab.m_itemData.m_shared != null
                    ? item.m_prefab.m_itemData.m_shared.m_name
                    : null;
                // Names are the unlocalized tokens. Repeats are kept out and the first order is
                // preserved.
                if (!string.IsNullOrEmpty(name) && !names.Contains(name))
                {
                    names.Add(name);
                }
            }
            return names;
        }

        /// The key for the first boss not yet defeated in this world.
        public static string NextStep()
        {
            // Without a zone system, no boss counts as defeated.
            List<string> keys = ZoneSystem.instance != null
                ? ZoneSystem.instance.GetGlobalKeys() : new List<string>();
            foreach (string key in BossKeys)
            {
                // Keys are checked in BossKeys order and compared without regard to case.
                if (!keys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)))
                {
                    // The "defeated_" prefix is cut off. If the first key is present but the
                    // second is not, the result is "minds_next_gdking". When all seven are present
                    // the result is "minds_next_done".
                    return "minds_next_" + key.Substring("defeated_".Length);
                }
            }
            return "minds_next_done";
        }

        static string TraderName(GameObject prefab)
        {
            Trader trader = prefab != null ? prefab.GetComponent<Trader>() : null;
            string token = trader != null ? trader.m_name : "";
            string loc = Localization.instance != null && token.Length > 0 ? Localization.instance.Localize(token) : token;
            return !string.IsNullOrEmpty(loc) && !loc.StartsWith("[") ? loc : (prefab != null ? prefab.name : "Trader");
        }

        // ----- what the villager is aware of ---------------------------

        public static int EnvDay()
        {
            // Returns 0 before the environment manager exists.
            return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        }

        static Awareness Aware(Vector3 at, string playerName, string held, string gear, string weather,
            int standing, VillageMind village, NpcMind mind, Deeds deeds, VillageMind heard)
        {
            // Held item and weather are cleaned with limits of 60 and 40. Gear arrives '|'-joined,
            // and at most 6 cleaned entries are kept.
            Awareness a = new Awareness
            {
                PlayerName = playerName,
                Held = Filter.Clean(held, 60),
                Weather = Filter.Clean(weather, 40),
                Standing = standing
            };
            foreach (string item in (gear ?? "").Split('|'))
            {
                string clean = Filter.Clean(item, 40);
                if (clean.Length > 0 && a.Gear.Count < 6)
                {
                    a.Gear.Add(clean);
                }
            }
            // The biome lookup is guarded so a failure leaves the biome empty instead of ending
            // the talk.
            try { a.Biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at).ToString() : ""; }
            catch (Exception) { a.Biome = ""; }
            if (EnvMan.instance != null)
            {
                a.Day = EnvMan.instance.GetDay();
                // The day fraction is scaled to hours. A fraction of 0.5 is 12.0, which is "day",
                // and 0.9 is 21.6, which is "night". The limits 5, 10, 17 and 21 split the four
                // labels.
                float hour = EnvMan.instance.GetDayFraction() * 24f;
                a.TimeOfDay = hour < 5f || hour >= 21f ? "night"
                    : hour < 10f ? "morning" : hour < 17f ? "day" : "evening";
                if (a.Weather.Length == 0)
                {
                    // The client's weather wins, and the current environment's name is used only
                    // when none was sent.
                    a.Weather = EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "";
                }
            }
            a.Season = Bridge.Season();

            // An active event counts only within 200 units on the ground plane. Its localized
            // start message is preferred over its name.
            RandomEvent raid = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
            if (raid != null && Utils.DistanceXZ(raid.m_pos, at) < 200f)
            {
                string message = Localization.instance != null ? Localization.instance.Localize(raid.m_startMessage ?? "") : "";
                a.Raid = message.Length > 0 ? message : raid.m_name;
            }
            if (ZoneSystem.instance != null)
            {
                // Every global key that names a defeated boss adds that boss, in the order the
                // keys are stored.
                foreach (string key in ZoneSystem.instance.GetGlobalKeys())
                {
                    string boss = BossName(key);
                    if (boss.Length > 0)
                    {
                        a.Bosses.Add(boss);
                    }
                }
            }
            // What the village has seen this player do.
            if (deeds != null)
            {
                // Each deed counter is only mentioned when it is above zero.
                if (deeds.Help > 0)
                {
                    a.Deeds.Add("helped the village " + deeds.Help + " times");
                }
                if (deeds.Kills > 0)
                {
                    a.Deeds.Add("killed " + deeds.Kills + " of the folk");
                }
                if (deeds.Theft > 0)
                {
                    a.Deeds.Add("took village crops " + deeds.Theft + " times");
                }
            }
            if (village != null)
            {
                a.Stores = village.StoreWords(6);
                // The last three chronicle entries are taken and reversed, so the newest comes
                // first. With five entries, the fifth, fourth and third are listed in that order.
                foreach (News item in village.Chronicle.Skip(Math.Max(0, village.Chronicle.Count - 3)).Reverse())
                {
                    a.Chronicle.Add("day " + item.Day.ToString(CultureInfo.InvariantCulture) + ": " + Society.English(item));
                }
                foreach (string job in village.Jobs)
                {
                    // Jobs are turned into English words and joined with "; ".
                    a.Work = (a.Work.Length > 0 ? a.Work + "; " : "") + Words.In("English", job);
                }
                // Recent rumours heard in this village.
                a.Gossip.AddRange(Store.Rumours().For(village.Name, a.Day, 3, Brain.ColdMinutes));
            }
            else
            {
                if (heard != null)
                {
                    // A village only heard of gives its last two entries, newest first. Gossip
                    // then comes from the general pool under an empty village name.
                    foreach (News item in heard.Chronicle.Skip(Math.Max(0, heard.Chronicle.Count - 2)).Reverse())
                    {
                        a.Chronicle.Add("day " + item.Day.ToString(CultureInfo.InvariantCulture) + ": " + Society.English(item));
                    }
                }
                a.Gossip.AddRange(Store.Rumours().For("", a.Day, 3, Brain.ColdMinutes));
            }
            if (mind != null)
            {
                // The plan's reason is added in brackets only when there is one. Only the most
                // recent of the person's notes is added.
                a.Plan = Plans.Describe(mind.Plan) + (mind.Why.Length > 0 ? " (" + mind.Why + ")" : "");
                a.Bonds.AddRange(mind.BondWords());
                if (mind.Notes.Count > 0)
                {
                    a.Bonds.Add("you remember: " + mind.Notes[mind.Notes.Count - 1]);
                }
            }
            // Rumours are sifted against the rivals known now.
            List<string> kept = RivalFacts.Sift(a.Gossip, Rivals.Known());
            // Rumours are filtered again against the rivals known now, so gossip about a fallen
            // rival does not reach the prompt.
            a.Gossip.Clear();
            a.Gossip.AddRange(kept);
            return a;
        }

        /// <summary>
        /// Ordered by progression. NextStep returns the first one missing, so changing the order
        /// changes the hint.
        /// </summary>
        static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        /// The boss named by a defeated key; other keys mean nothing to a villager.
        static string BossName(string key)
        {
            // The key is lowered before matching, so keys differing only in case still name the
            // boss.
            switch (key.ToLowerInvariant())
            {
                case "defeated_eikthyr": return "Eikthyr";
                case "defeated_gdking": return "the Elder";
                case "defeated_bonemass": return "Bonemass";
                case "defeated_dragon": return "Moder";
                case "defeated_goblinking": return "Yagluth";
                case "defeated_queen": return "the Queen";
                case "defeated_fader": return "Fader";
                default: return "";
            }
        }

        // ----- what the settlement keeps in mind about this person ----

        static void Summarize(NpcRecord record, string playerKey, Persona persona)
        {
            // The note is fetched with an empty name, and the recent turns are copied, so later
            // talk does not change what is summarised.
            PlayerNote note = record.Of(playerKey, "");
            List<Turn> lines = new List<Turn>(note.Recent);
            string before = note.Summary;
            // The count is reset before the request, so a second trigger while this one runs does
            // not summarise the same lines again.
            note.Unsummed = 0;

            // The worker's own talk is busy with orders and counting; this
            // summary would queue behind it, so a rule-made note is kept for now.
            if (Caller.BusyForWork)
            {
                // While Caller is busy with work, a rule-made summary from the previous summary
                // and the recent lines is used without calling the model.
                note.Summary = TalkPrompt.RuleSummary(before, note.Name, lines);
                Store.Touch(record);
                return;
            }
            ServiceSetup setup = MindsSettings.Setup();
            if (!setup.Ready)
            {
                note.Summary = TalkPrompt.RuleSummary(before, note.Name, lines);
                Store.Touch(record);
                return;
            }
            string prompt = TalkPrompt.SummaryPrompt(persona, note.Name, before, lines);
            // The summary request has its own short system prompt and a 120-token budget, and no
            // streaming callback.
            Caller.Ask(setup,
                "You keep short memories for a Norse villager. Plain English, no lists.",
                new List<Turn> { new Turn("user", prompt) }, 120,
                delegate(bool ok, string answer)
                {
                    // The callback may arrive much later. It writes into the captured note, keeps
                    // at most 400 characters of a cleaned answer, falls back to the rule summary
                    // on failure, and saves the store.
                    note.Summary = ok ? TalkPrompt.Tail(Filter.Clean(answer, 600), 400)
                        : TalkPrompt.RuleSummary(before, note.Name, lines);
                    Store.Touch(record);
                    Store.SaveAll();
                }, null);
        }

        // ----- server: close the talk ---------------------------------

        static void OnBye(long sender, ZPackage package)
        {
            // Closing a talk only summarises. It sends nothing back to the client.
            if (!IsServer)
            {
                return;
            }
            try
            {
                ZDOID npc = package.ReadZDOID();
                ZDO zdo = ZDOMan.instance?.GetZDO(npc);
                GameObject prefab;
                // A raven talk has no ZDO, so KindOf returns null and nothing is summarised here.
                NpcKind? kind = KindOf(zdo, out prefab);
                string playerKey;
                string playerName;
                Vector3 at;
                ZDOID who;
                if (kind == null || !Brain.Where(sender, out at, out playerKey, out playerName, out who))
                {
                    return;
                }
                NpcRecord record = Store.Npc(NpcKey(kind.Value, zdo, prefab));
                PlayerNote note;
                // A summary is made only when this player has a note with lines not yet
                // summarised. The persona is rebuilt from the stored record with an empty clan.
                if (record.Players.TryGetValue(playerKey, out note) && note.Unsummed > 0)
                {
                    Summarize(record, playerKey,
                        Personas.Make(record.Name, kind.Value, record.Role, record.Village, "", Personas.Seed(record.Key)));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Living Minds could not close a talk: " + ex.Message);
            }
        }

        // ----- replies to the client ----------------------------------

        static void Fallback(long peer, ZDOID npc, string language)
        {
            // An empty text with the fallback flag set tells the client to use the game's normal
            // lines. The language argument is not written into the package.
            Send(peer, npc, "", "none", true, "");
        }

        static void Send(long peer, ZDOID npc, string say, string action, bool fallback, string extra,
            string role = "", string voiceKey = "", int parts = 0)
        {
            // Layout: npc, text, action, fallback flag, extra, cold minutes, role, voice key,
            // streamed part count. The client must read the fields in this same order.
            ZPackage package = new ZPackage();
            package.Write(npc);
            package.Write(say ?? "");
            package.Write(action ?? "none");
            package.Write(fallback);
            package.Write(extra ?? "");
            package.Write(ColdMinutes);
            package.Write(role ?? "");
            package.Write(voiceKey ?? "");
            package.Write(parts);
            ToPeer(peer, RpcReply, package);
        }

        // ----- deeds --------------------------------------------------

        /// Deeds reported by clients: a trade, or crops taken from the
        /// fields of a village.
        static void OnDeed(long sender, ZPackage package)
        {
            // Deeds are ignored on clients and while the feature is off.
            if (!IsServer || !MindsSettings.On)
            {
                return;
            }
            try
            {
                string kind = package.ReadString();
                // A trade carries trader prefab, "sold" or another word, item token and count.
                // Every other kind carries a position.
                if (kind == "trade")
                {
                    Traded(sender, package.ReadString(), package.ReadString(), package.ReadString(), package.ReadInt());
                    return;
                }
                Vector3 at = package.ReadVector3();
                Vector3 who;
                string key;
                string name;
                ZDOID character;
                // Only "theft" is honoured, and only when the sender stands within 15 units on the
                // ground plane of the reported spot.
                if (kind != "theft" || !Where(sender, out who, out key, out name, out character)
                    || Utils.DistanceXZ(who, at) > 15f)
                {
                    return;
                }
                Place place = Bridge.Near(at, Bridge.Reach);
                VillageMind village = place != null ? Society.MindFor(place) : null;
                // The spot must lie within 1.2 units on both X and Z of one of the village's
                // fields, so crops taken elsewhere are not counted.
                if (village == null || !village.Fields.Any(f => Mathf.Abs(f.X - at.x) < 1.2f && Mathf.Abs(f.Z - at.z) < 1.2f))
                {
                    return;
                }
                village.DeedsOf(key, name).Theft++;
                Store.Keep(village);
                Store.Rumour(village.Name, name + " took crops from the fields of " + village.Name, EnvDay());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Living Minds could not note a deed: " + ex.Message);
            }
        }

        /// <summary>
        /// A trade is noted on the trader's record for this player, not on any village.
        /// </summary>
        static void Traded(long sender, string traderPrefab, string how, string token, int count)
        {
            string playerKey;
            string playerName;
            Vector3 at;
            ZDOID who;
            if (!MindsSettings.TalkOn(NpcKind.Trader) || !Where(sender, out at, out playerKey, out playerName, out who))
            {
                return;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(traderPrefab) : null;
            if (prefab == null || prefab.GetComponent<Trader>() == null)
            {
                return;
            }
            // The same prefab key as in talks, so the trade lands in the memory that trader uses
            // when spoken to.
            NpcRecord record = Store.Npc(NpcKey(NpcKind.Trader, null, prefab));
            record.Name = TraderName(prefab);
            record.Kind = NpcKind.Trader;
            record.Role = TraderRole(prefab);
            PlayerNote note = record.Of(playerKey, playerName);
            string item = Filter.Clean(Localized(token), 40);
            // Wording is from the trader's side: "sold" becomes "sold you", anything else
            // "bought". The count is kept between 1 and 999.
            note.Deal("day " + EnvDay() + ": " + (how == "sold" ? "sold you " : "bought ")
                + Mathf.Clamp(count, 1, 999) + " " + item);
            Store.Touch(record);
        }

        // ----- deeds from the game ------------------------------------

        /// A reputation award: the village near the awarded player counts
        /// it as help.
        public static void Reputation(string id, int points, int reason)
        {
            // Only positive awards with an ID count, and only on the server while the feature is
            // on.
            if (!IsServer || !MindsSettings.On || points <= 0 || String.IsNullOrEmpty(id))
            {
                return;
            }
            // The award goes to the first peer whose fame key equals the ID. The loop stops there
            // even when no village lies within 120 units.
            foreach (long peer in Brain.Peers())
            {
                Vector3 at;
                string key;
                string name;
                ZDOID character;
                if (!Where(peer, out at, out key, out name, out character) || Bridge.FameKey(character) != id)
                {
                    continue;
                }
                Place place = Bridge.Near(at, 120f);
                VillageMind village = place != null ? Society.MindFor(place) : null;
                if (village != null)
                {
                    village.DeedsOf(key, name).Help++;
                    Store.Keep(village);
                    Store.Rumour(village.Name, name + " helped the folk of " + village.Name, EnvDay());
                }
                return;
            }
        }

        /// A villager killed by a player is a deed the village near that
        /// player holds against them.
        public static void Killed(ZDOID attacker, string playerId, string prefab)
        {
            // Only deaths of the villager prefab count.
            if (!IsServer || !MindsSettings.On || prefab != Bridge.VillagerPrefab)
            {
                return;
            }
            foreach (long peer in Brain.Peers())
            {
                Vector3 at;
                string key;
                string name;
                ZDOID character;
                // The killer is matched by character ZDOID. The first match ends the loop, and the
                // kill is only noted when a village lies within 120 units of the killer.
                if (!Where(peer, out at, out key, out name, out character) || character != attacker)
                {
                    continue;
                }
                Place place = Bridge.Near(at, 120f);
                VillageMind village = place != null ? Society.MindFor(place) : null;
                if (village != null)
                {
                    village.DeedsOf(key, name).Kills++;
                    Store.Keep(village);
                    Store.Rumour(village.Name, name + " killed one of the folk of " + village.Name, EnvDay());
                }
                return;
            }
        }

        /// <summary>
        /// Lists the host's own UID when a local player exists, then every peer that is ready.
        /// Peers still connecting are left out.
        /// </summary>
        public static IEnumerable<long> Peers()
        {
            List<long> ids = new List<long>();
            if (ZNet.instance == null)
            {
                return ids;
            }
            if (Player.m_localPlayer != null)
            {
                ids.Add(ZNet.GetUID());
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady())
                {
                    ids.Add(peer.m_uid);
                }
            }
            return ids;
        }

        static void OnClear(long sender, ZPackage package)
        {
            if (!IsServer)
            {
                return;
            }
            // Only admins can clear, and a refused request is dropped without a log line.
            if (!MidgardPlus.Api.SettingsApi.IsAdmin(sender))
            {
                return;
            }
            // The number of removed pieces is only logged, not sent back to the sender.
            int done = Hands.ClearAll();
            Plugin.Log.LogInfo("Living Minds: an admin cleared " + done + " village built pieces.");
        }

        /// Listen to reputation awards and villager deaths.
        public static void Patch(Harmony harmony)
        {
            // Each patch is applied only when Bridge finds its target method. Any failure is
            // logged and leaves the game unpatched, not broken.
            try
            {
                System.Reflection.MethodInfo award = Bridge.AwardMethod();
                if (award != null)
                {
                    harmony.Patch(award, postfix: new HarmonyMethod(typeof(Brain), nameof(AwardPostfix)));
                }
                System.Reflection.MethodInfo killed = Bridge.KilledVillagerMethod();
                if (killed != null)
                {
                    harmony.Patch(killed, postfix: new HarmonyMethod(typeof(Brain), nameof(KilledPostfix)));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Living Minds could not listen for village deeds: " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony fills these parameters by matching their names with the patched method's
        /// arguments. Any exception is swallowed so the award itself still goes through.
        /// </summary>
        static void AwardPostfix(string id, int points, int reason)
        {
            try { Reputation(id, points, reason); }
            catch (Exception) { /* a reward never fails for watching */ }
        }

        /// <summary>
        /// Same binding by parameter names. Exceptions are swallowed so the original death handling
        /// is never interrupted.
        /// </summary>
        static void KilledPostfix(ZDOID attacker, string playerId, string prefab)
        {
            try { Killed(attacker, playerId, prefab); }
            catch (Exception) { /* a dying villager is never changed by being watched */ }
        }
    }
}
