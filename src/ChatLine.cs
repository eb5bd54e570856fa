/*
 * Runs the client side of talking to non-player characters. A key press picks the nearest talkable
 * target and opens a panel, and each typed line goes to the server with the player's language,
 * gear, weather and quest progress. The server answers through OnPart, one sentence at a time
 * built up in a bubble and voiced, and through OnReply, the whole answer plus an action; both
 * match the open window by ZDOID. Replies may close the window, open village work talk, make a
 * companion follow, or bar trade near a spot, which TraderGate then enforces on Trader.Interact.
 * Static fields hold the one open conversation and the timing figures, and Close resets them.
 * Further patches report picking village crops and add a talk-key hint to hover texts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Minds
{
    /// <summary>
    /// Living Minds chat: walk up to someone, say something, see and
    /// hear their answer. The whole village shares one mind.
    /// </summary>
    public static class ChatLine
    {
        /// <summary>
        /// Reach is the radius Pick uses when the key opens a talk. StayNear is the larger distance
        /// past which Drive closes the window, so a player can step back a little without losing
        /// the talk.
        /// </summary>
        private const float Reach = 4.5f;
        private const float StayNear = 9f;

        /// <summary>
        /// Ravens have no synced id, so for them this stays ZDOID.None, and incoming messages with
        /// a None id are matched to the open raven talk instead.
        /// </summary>
        private static ZDOID _targetId = ZDOID.None;
        private static GameObject _target;
        private static NpcKind _kind;
        private static string _name = "";

        private static GameObject _panel;
        private static Text _title;
        private static Text _reply;
        private static Text _hint;
        private static InputField _input;
        /// <summary>
        /// Set by Say; cleared by OnReply for the window's own target, by the 45-second timeout in
        /// Drive, or by Close. While it is set, Enter does not send.
        /// </summary>
        private static bool _waiting;
        private static float _waitSince;
        /// <summary>
        /// The Time.time at which Drive closes the window with a goodbye; -1 means no timed close
        /// is pending.
        /// </summary>
        private static float _closeAt = -1f;
        /// <summary>
        /// True only after a Say with voice on, so Sound logs the first-sound time once per line.
        /// </summary>
        private static bool _waitingSound;
        /// <summary>
        /// The sentences of the current answer collected by OnPart. OnReply uses it to voice only
        /// the part not yet spoken, then clears it.
        /// </summary>
        private static string _partsText = "";

        /// <summary>
        /// Appended to bubbles and the reply text while more of the answer is still coming.
        /// </summary>
        public const string ThinkingMark = "...";

        /// <summary>Places barred from trade, and until when.</summary>
        private static readonly Dictionary<Vector3, float> Barred = new Dictionary<Vector3, float>();

        /// <summary>What the last answer said.</summary>
        public static string LastSaid = "";
        /// <summary>What the village did last.</summary>
        public static string LastAction = "";
        /// <summary>The words of the last part.</summary>
        public static string LastPart = "";
        /// <summary>
        /// True when the last reply was a fallback, which hands the player to the game's own
        /// interaction instead.
        /// </summary>
        public static bool LastFallback;
        /// <summary>How many answers arrived.</summary>
        public static int Answers;
        /// <summary>How many parts were shown.</summary>
        public static int Parts;

        /// <summary>When the player last spoke, for the timing log.</summary>
        public static float SentAt = -1f;
        /// <summary>
        /// Seconds from SentAt (realtimeSinceStartup) to the first words, the first sound and the
        /// whole reply; each is -1 until measured and is reset by every Say.
        /// </summary>
        public static float FirstWordSeconds = -1f;
        public static float FirstSoundSeconds = -1f;
        public static float WholeSeconds = -1f;

        public static bool IsOpen => _panel != null;

        /// <summary>Closes the chat and forgets barred places.</summary>
        public static void Reset()
        {
            // Closes without a goodbye, so no MPM_Bye is sent.
            Close(bye: false);
            Barred.Clear();
        }

        /// <summary>
        /// Per-frame entry. With minds off or no local player, an open window closes. An open
        /// window is driven instead of reopened. Otherwise the talk key opens a window only when
        /// nothing else has the keyboard.
        /// </summary>
        public static void Tick(float dt)
        {
            if (!MindsSettings.On || Player.m_localPlayer == null)
            {
                if (_panel != null) Close(bye: false);
                return;
            }

            if (_panel != null)
            {
                Drive();
                return;
            }
            // A talk key bound to None turns key-started talks off.
            if (MindsSettings.TalkKey.Value.MainKey == KeyCode.None ||
                !MindsSettings.TalkKey.Value.IsDown() || Blocked()) return;
            Open();
        }

        private static bool Blocked()
        {
            // A key read while typing or with a window open must not
            // also start a talk — leave those moments alone.
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            // Any open game window, the village talk, the key window or a headless instance blocks
            // the talk key.
            return Console.IsVisible() || TextInput.IsVisible() ||
                   Menu.IsVisible() || InventoryGui.IsVisible() ||
                   StoreGui.IsVisible() || Minimap.IsOpen() ||
                   Bridge.VillageTalkOpen || GUIManager.IsHeadless()
                   || KeyWindow.IsOpen;
        }

        // --- the ask window -------------------------------------------------

        private static void Open()
        {
            var me = Player.m_localPlayer;
            // Fails when nobody talkable is within Reach.
            if (!Pick(me, out var target, out var kind, out var name))
            {
                me.Message(MessageHud.MessageType.Center, TextApi.T("minds_nobody"));
                return;
            }
            if (!MindsSettings.TalkOn(kind))
            {
                me.Message(MessageHud.MessageType.Center, TextApi.T("minds_talk_off"));
                return;
            }
            var view = target.GetComponent<ZNetView>();
            // Ravens may have no valid ZNetView. Everyone else needs one, because the server is
            // addressed by the ZDO id.
            if (kind != NpcKind.Raven && (view == null || !view.IsValid()))
                return;

            _target = target;
            _targetId = kind == NpcKind.Raven ? ZDOID.None : view.GetZDO().m_uid;
            _kind = kind;
            _name = name;
            Build();
            Voice.Warm();
        }

        /// <summary>The nearest talkable person, by where they stand now.</summary>
        public static bool Pick(Player me, out GameObject target,
            out NpcKind kind, out string name)
        {
            // Uses the default Reach.
            return Pick(me, Reach, out target, out kind, out name);
        }

        /// <summary>The nearest talkable person within the given reach.</summary>
        public static bool Pick(Player me, float reach,
            out GameObject target, out NpcKind kind, out string name)
        {
            // Scans characters, then traders, then ravens. A candidate must beat the best distance
            // so far, and best starts at reach, so a later group wins only when nearer. With reach
            // 4.5, a villager at 3 and a trader at 2, the trader is picked.
            target = null; kind = NpcKind.Villager; name = "";
            float best = reach;
            Vector3 here = me.transform.position;
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character == me || character.IsDead()) continue;
                float d = Vector3.Distance(character.transform.position, here);
                // Skips anyone not strictly nearer than the best so far.
                if (d >= best) continue;
                if (!Brain.Talkable(character.gameObject, out var k)) continue;
                best = d; target = character.gameObject; kind = k;
                // A villager answers to their own name, anyone else to the game's.
                var view = character.GetComponent<ZNetView>();
                // A villager's name comes from its ZDO through Names.For.
                name = k == NpcKind.Villager ? Names.For(view.GetZDO()) : character.GetHoverName();
            }
            // Traders are not Characters; the vendor still answers.
            foreach (var trader in UnityEngine.Object.FindObjectsOfType<Trader>())
            {
                // A null trader gets float.MaxValue, so the distance check skips it.
                float d = trader != null? Vector3.Distance(trader.transform.position, here):
                    float.MaxValue;
                if (d >= best) continue;
                if (!Brain.Talkable(trader.gameObject, out var k)) continue;
                best = d; target = trader.gameObject; kind = k;
                name = Brain.Localized(trader.m_name);
            }
            // The two ravens are not Characters either. A little more reach:
            // they sit on a branch above you.
            foreach (var raven in UnityEngine.Object.FindObjectsOfType<Raven>())
            {
                float d = raven != null ? Vector3.Distance(raven.transform.position,
                    here) : float.MaxValue;
                // Ravens get 2 units of slack over the best distance. With a villager at 3, a
                // raven at 4.5 is under 5 and replaces the villager; best then becomes 4.5. With
                // nobody nearer and reach 4.5, a raven up to 6.5 away can still be picked.
                if (d >= best + 2f) continue;
                if (!Brain.Talkable(raven.gameObject, out var k)) continue;
                best = d; target = raven.gameObject; kind = k;
                name = raven.m_isMunin ? "Munin" : "Hugin";
            }
            return target != null;
        }

        /// <summary>
        /// Maps a server role string to a kind, used to choose a voice; null and unknown roles
        /// become Villager.
        /// </summary>
        public static NpcKind KindOfRole(string role)
        {
            switch (role ?? "")
            {
                case "haldor": case "hildir": case "trader": case "bogwitch":
                    return NpcKind.Trader;
                case "hugin": case "munin":
                    return NpcKind.Raven;
                case "dvergr":
                    return NpcKind.Dvergr;
                case "companion":
                    return NpcKind.Companion;
                case "other":
                    return NpcKind.Other;
                default:
                    return NpcKind.Villager;
            }
        }

        /// <summary>What this player brought back, for Hildir and the ravens
        /// to speak of — no key on a player changes for this.</summary>
        private static string QuestWords(Player me)
        {
            // For each of the three chests, an entry reads "brought back" if the player's unique
            // key or the lower-cased global key is set, or else "carries" if an inventory item
            // drops that chest's prefab. Entries are joined with '|', and the result is empty when
            // nothing applies. Chest 2 brought and chest 3 carried give two entries.
            var done = new List<string>();
            string[] where = { "the smouldering tomb", "the howling cavern", "the sealed tower" };
            for (int i = 1; i <= 3; i++)
            {
                string key = "Hildir" + i;
                bool brought = me.HaveUniqueKey(key) ||
                    (ZoneSystem.instance != null &&
                     ZoneSystem.instance.GetGlobalKey(key.ToLowerInvariant()));
                bool carrying = me.GetInventory().GetAllItems()
                    .Any(item => item?.m_dropPrefab != null &&
                        item.m_dropPrefab.name.Equals("chest_hildir" + i,
                            StringComparison.OrdinalIgnoreCase));
                if (brought) done.Add("brought back Hildir's chest from " + where[i - 1]);
                else if (carrying) done.Add("carries Hildir's chest from " + where[i - 1]);
            }
            return string.Join("|", done);
        }

        /// <summary>
        /// Does nothing when the GUI is missing; the panel then stays null and IsOpen stays false.
        /// The panel is anchored at the bottom centre, 230 up. The title and reply hang from its
        /// top, and the input field and hint sit on its bottom.
        /// </summary>
        private static void Build()
        {
            var gui = GUIManager.Instance;
            if (gui == null || GUIManager.CustomGUIFront == null) return;

            var anchor = new Vector2(0.5f, 0f);
            var top = new Vector2(0.5f, 1f);
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                anchor, anchor, new Vector2(0f, 230f), 680f, 190f, draggable: false);

            _title = Label(gui.CreateText(TextApi.T("minds_talk_title", _name),
                _panel.transform, top, top, new Vector2(0f, -24f),
                gui.NorseBold, 22, gui.ValheimOrange, true, Color.black, 640f, 30f, false),
                TextAnchor.MiddleCenter);
            _reply = Label(gui.CreateText("", _panel.transform, top, top,
                new Vector2(0f, -78f), gui.AveriaSerif, 16, gui.ValheimBeige,
                true, Color.black, 640f, 70f, false), TextAnchor.UpperLeft);
            // The village often answers in more than two lines; wrap, shrink
            // and grow downward rather than overflowing the panel.
            if (_reply != null) { _reply.resizeTextForBestFit = true;
                _reply.resizeTextMinSize = 11; _reply.resizeTextMaxSize = 16; }

            var field = gui.CreateInputField(_panel.transform, anchor, anchor,
                new Vector2(0f, 52f), InputField.ContentType.Standard,
                TextApi.T("minds_talk_placeholder"), 16, 620f, 34f);
            // The field may be missing; Drive checks for null before focusing or reading it.
            _input = field != null ? field.GetComponent<InputField>() : null;
            if (_input != null)
            {
                // A single line means Enter is read by Drive as "send" instead of adding a
                // newline; input is capped at 200 characters.
                _input.characterLimit = 200;
                _input.lineType = InputField.LineType.SingleLine;
                _input.ActivateInputField();
                _input.Select();
            }

            _hint = Label(gui.CreateText(TextApi.T("minds_talk_hint"),
                _panel.transform, anchor, anchor, new Vector2(0f, 18f),
                gui.AveriaSerif, 13, gui.ValheimBeige, true, Color.black, 640f, 22f,
                false), TextAnchor.MiddleCenter);

            PanelApi.Fit(_panel.transform as RectTransform, new Vector2(680f, 190f));
            // Stops game input while typing; Close releases it only when a panel existed.
            Jotunn.Managers.GUIManager.BlockInput(true);
        }

        /// <summary>Word-wrapped text must grow downward from its corner
        /// and shrink to fit its panel: turn off the one-line horizontal
        /// overflow of the Valheim skin's texts.</summary>
        private static Text Label(GameObject made, TextAnchor anchor)
        {
            // Returns null when nothing was made, so callers check the result for null.
            var text = made != null ? made.GetComponent<Text>() : null;
            if (text != null)
            {
                text.alignment = anchor;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Truncate cuts text that runs past the bottom instead of drawing it outside the
                // panel.
                text.verticalOverflow = VerticalWrapMode.Truncate;
            }
            return text;
        }

        /// <summary>
        /// Order matters. Leaving (death, target gone, beyond StayNear, Escape) closes with a
        /// goodbye first, then any timed close runs. After 45 seconds without an answer, the bubble
        /// is cleared and a silent line is shown, but the window stays open.
        /// </summary>
        private static void Drive()
        {
            var me = Player.m_localPlayer;
            if (me == null || me.IsDead() || _target == null ||
                Vector3.Distance(me.transform.position, _target.transform.position) > StayNear ||
                Input.GetKeyDown(KeyCode.Escape))
            {
                Close(bye: true);
                return;
            }
            if (_closeAt > 0f && Time.time >= _closeAt)
            {
                Close(bye: true);
                return;
            }
            if (_waiting && Time.time - _waitSince > 45f)
            {
                _waiting = false;
                Unmark(_target);
                Show(TextApi.T("minds_silent"));
            }
            // Typing takes the keyboard; keep the field focused so Enter sends.
            if (_input != null && !_input.isFocused && !_waiting)
                _input.ActivateInputField();
            if (_input != null && (Input.GetKeyDown(KeyCode.Return) ||
                Input.GetKeyDown(KeyCode.KeypadEnter)))
            {
                // The field is cleared even while waiting, so a line typed then is dropped.
                string said = _input.text.Trim();
                _input.text = "";
                if (said.Length > 0 && !_waiting) Say(said);
            }
        }

        // --- ask, answer, speak ---------------------------------------------

        public static void Say(string said)
        {
            // Needs a target id unless it is a raven. Resets the parts buffer and timers, then
            // shows a thinking bubble for 60 seconds. The package is written in a fixed order that
            // the server must read back: id, words, language, weapon, up to six equipped items
            // joined by '|', environment name, companion flag, raven name and quest words.
            var me = Player.m_localPlayer;
            if (me == null || (_targetId.IsNone() && _kind != NpcKind.Raven)) return;
            _waiting = true;
            _waitSince = Time.time;
            _partsText = "";
            SentAt = Time.realtimeSinceStartup;
            FirstWordSeconds = FirstSoundSeconds = WholeSeconds = -1f;
            // First-sound timing is awaited only when voice is on.
            _waitingSound = Voice.On != null && Voice.On.Value;
            // A small bubble shows that they are thinking.
            if (_target != null && Chat.instance != null)
                Chat.instance.SetNpcText(_target, Vector3.up * 2.1f, 20f, 60f, "",
                    ThinkingMark, false);

            // Escape strips angle brackets, so the player's name and words cannot form rich-text
            // tags in the reply.
            Show($"<color=#c8b48c>{Escape(me.GetPlayerName())}:</color> " +
                 $"{Escape(said)}\n{TextApi.T("minds_thinking", _name)}");

            var package = new ZPackage();
            package.Write(_targetId);
            package.Write(said);
            // The village talks in the language they answer their guests in.
            package.Write(TextApi.Current() ?? "English");

            // What the player holds and wears, and the weather around them.
            var weapon = me.GetCurrentWeapon();
            package.Write(weapon != null && weapon.m_shared != null
                ? Shown(weapon.m_shared.m_name) : "");
            package.Write(string.Join("|", me.GetInventory().GetEquippedItems()
                .Where(i => i != null && i.m_shared != null)
                .Select(i => Shown(i.m_shared.m_name)).Take(6)));
            package.Write(EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "" : "");
            // The flag is true only for a companion that Bridge reports as this player's own.
            var companionTarget = _target != null ? _target.GetComponent<Character>() : null;
            package.Write(_kind == NpcKind.Companion && Bridge.CompanionOf(companionTarget, me));
            var ravenSpoken = _target != null ? _target.GetComponent<Raven>() : null;
            package.Write(ravenSpoken != null ? (ravenSpoken.m_isMunin ? "munin" : "hugin") : "");
            package.Write(_kind == NpcKind.Trader || _kind == NpcKind.Raven ? QuestWords(me) : "");
            Brain.ToServer(Brain.RpcSay, package);
        }

        /// <summary>A word to Munin or Hugin; the window opens if it is
        /// not open yet.</summary>
        public static bool TalkToRaven(Raven raven, string said)
        {
            // Sets up the raven as target only when no window is open; otherwise the line goes to
            // whoever the open window already targets.
            if (raven == null) return false;
            if (_panel == null)
            {
                _target = raven.gameObject;
                _targetId = ZDOID.None;
                _kind = NpcKind.Raven;
                _name = raven.m_isMunin ? "Munin" : "Hugin";
                Build();
            }
            Say(said);
            return true;
        }

        /// <summary>The first sound of an answer played: log how long it took.</summary>
        public static void Sound()
        {
            // Only the first call after a voiced Say logs; later calls return at once.
            if (!_waitingSound || SentAt < 0f) return;
            _waitingSound = false;
            FirstSoundSeconds = Time.realtimeSinceStartup - SentAt;
            Plugin.Log.LogInfo("Living Minds timing: the first sound played " +
                FirstSoundSeconds.ToString("0.00") + " s after the player spoke");
        }

        /// <summary>One sentence of an answer: say it, show it.</summary>
        public static void OnPart(long sender, ZPackage package)
        {
            // Reads id, words, part number (discarded), role and gender in that order; a short or
            // malformed package ends the handler silently.
            ZDOID id;
            string words, role, gender;
            try
            {
                id = package.ReadZDOID(); words = package.ReadString();
                package.ReadInt();                      // part number
                role = package.ReadString();
                gender = package.ReadString();
            }
            catch (Exception) { return; }

            // A None id resolves only to the open window's target; any other id is looked up in
            // the scene.
            bool mine = id == _targetId && _panel != null;
            var go = id.IsNone() ? (mine ? _target : null)
                : ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            if (go == null || string.IsNullOrEmpty(words)) return;
            // The counters and buffer update for any speaker found, not just the open window's.
            Parts++; LastPart = words;
            // The bubble holds what has been said so far and keeps going.
            _partsText = _partsText.Length > 0 ? _partsText + " " + words : words;
            if (mine && FirstWordSeconds < 0f && SentAt >= 0f)
            {
                FirstWordSeconds = Time.realtimeSinceStartup - SentAt;
                Plugin.Log.LogInfo("Living Minds timing: the first words showed " +
                    FirstWordSeconds.ToString("0.00") + " s after the player spoke");
            }
            if (Chat.instance != null)
                Chat.instance.SetNpcText(go, Vector3.up * 2.1f, 20f, 20f, "",
                    _partsText + " " + ThinkingMark, false);
            // A raven in its own window is voiced as a raven whatever role the server sent. True
            // is passed for a part, as OnReply does when its part number is above zero.
            Voice.Say(go, words, role, gender, _kind == NpcKind.Raven && mine
                ? NpcKind.Raven : KindOfRole(role), true);
            if (mine) Show("<color=orange>" + Escape(_name) + ":</color> " +
                Escape(_partsText) + " " + ThinkingMark);
        }

        /// <summary>Say something to someone, opening the window if it is
        /// not open yet.</summary>
        public static bool TalkTo(GameObject target, NpcKind kind,
            string name, string said)
        {
            // Needs a valid ZNetView; the target is set up only when no window is open, otherwise
            // the open target hears the line.
            var view = target != null ? target.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return false;
            if (_panel == null)
            {
                _target = target;
                _targetId = view.GetZDO().m_uid;
                _kind = kind;
                _name = name;
                Build();
            }
            Say(said);
            return true;
        }

        /// <summary>A token like $env_biommeadows, in the language we speak.</summary>
        private static string Shown(string token)
        {
            // Without a localization instance, the token is returned unchanged.
            return Localization.instance == null ? token
                : Localization.instance.Localize(token);
        }

        private static string Escape(string text)
        {
            // Null becomes empty; removing '<' and '>' keeps shown text from opening rich-text
            // tags.
            return (text ?? "").Replace("<", "").Replace(">", "");
        }

        private static void Show(string text)
        {
            if (_reply != null) _reply.text = text;
        }

        /// <summary>
        /// Errors from clearing the bubble are swallowed, so closing carries on.
        /// </summary>
        private static void Unmark(GameObject go)
        {
            try
            {
                if (go != null && Chat.instance != null)
                    Chat.instance.ClearNpcText(go);
            }
            catch (Exception) { }
        }

        /// <summary>Close the window.</summary>
        public static void Close(bool bye)
        {
            // Clears the thinking bubble only while waiting. A goodbye is sent only when there is
            // an id, so ravens never get one. _kind and _name are left as they were.
            if (_waiting) Unmark(_target);
            if (bye && !_targetId.IsNone())
            {
                var package = new ZPackage();
                package.Write(_targetId);
                Brain.ToServer(Brain.RpcBye, package);
            }
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                Jotunn.Managers.GUIManager.BlockInput(false);
            }
            _panel = null; _title = null; _reply = null; _hint = null;
            _input = null; _target = null; _targetId = ZDOID.None;
            _waiting = false; _closeAt = -1f;
        }

        /// <summary>
        /// role and gender, then part, are read only while bytes remain, so shorter packages parse
        /// with empty role and gender and part 0. A failed read drops the reply.
        /// </summary>
        public static void OnReply(long sender, ZPackage package)
        {
            ZDOID id;
            string said, action;
            bool fallback; string point; int barred;
            string role = "", gender = ""; int part = 0;
            try
            {
                id = package.ReadZDOID();
                said = package.ReadString();
                action = package.ReadString();
                fallback = package.ReadBool();
                point = package.ReadString();
                barred = package.ReadInt();
                if (package.GetPos() < package.Size())
                { role = package.ReadString(); gender = package.ReadString(); }
                if (package.GetPos() < package.Size()) part = package.ReadInt();
            }
            catch (Exception) { return; }

            // Counts every parsed reply, even one whose speaker cannot be found.
            Answers++;
            LastSaid = said; LastAction = action; LastFallback = fallback;

            // Find the speaker: the open window's target, or whoever the
            // server names.
            bool mine = id == _targetId && _panel != null;
            var go = id.IsNone() ? (mine ? _target : null)
                : ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id)
                : null;
            var me = Player.m_localPlayer;

            // Waiting is cleared and the whole-reply time measured before the speaker check, so a
            // reply whose speaker is missing still frees the input.
            if (mine)
            {
                _waiting = false;
                if (SentAt >= 0f)
                {
                    WholeSeconds = Time.realtimeSinceStartup - SentAt;
                }
            }

            if (go == null || me == null) return;

            // Fallback: clear the bubble, close the own window without a goodbye, and hand over to
            // the game's own interaction.
            if (fallback)
            {
                Unmark(go);
                if (mine) Close(bye: false);
                Normal(go, me);
                return;
            }

            // The window's name for the own target; otherwise the GameObject's name.
            string speaker = mine ? _name : go.name;
            // If parts of this answer were already voiced, voice only the rest.
            if (Chat.instance != null)
            {
                Chat.instance.SetNpcText(go, Vector3.up * 2.1f, 20f, 12f, "", said, false);
                // With parts "Hail. Sit." already voiced and said "Hail. Sit. Eat well." at part
                // 2, only "Eat well." is spoken. With part above 0 and no matching prefix, nothing
                // is voiced. With part 0, the whole answer is voiced.
                var spoken = part > 0 && _partsText.Length > 0 && said.StartsWith(_partsText, StringComparison.Ordinal)
                    ? said.Substring(_partsText.Length).Trim()
                    : part > 0 ? "" : said;
                if (mine && FirstWordSeconds < 0f && SentAt >= 0f)
                {
                    FirstWordSeconds = Time.realtimeSinceStartup - SentAt;
                    Plugin.Log.LogInfo("Living Minds timing: the first words showed " +
                        FirstWordSeconds.ToString("0.00") + " s after the player spoke, with the whole reply");
                }
                Voice.Say(go, spoken, role, gender, _kind == NpcKind.Raven && mine
                    ? NpcKind.Raven : KindOfRole(role), part > 0);
                // Cleared so the next answer starts a fresh buffer.
                _partsText = "";
                Chat.instance.AddString("<color=orange>" + Escape(speaker) + "</color>: " + Escape(said));
            }

            if (mine)
            {
                string line = "<color=orange>" + Escape(speaker) + ":</color> " + Escape(said);
                // Some actions add a second line naming stock, a biome, an item or a hint, but
                // only when the server sent a non-empty point.
                if (action == "share_stock" && point.Length > 0)
                    line += "\n" + TextApi.T("minds_stock", Escape(point));
                else if (action == "point_biome" && point.Length > 0)
                    line += "\n" + TextApi.T("minds_point", TextApi.T(point));
                else if (action == "hint_item" && point.Length > 0)
                    line += "\n" + TextApi.T("minds_hint_item", Escape(Shown(point)));
                else if (action == "hint" && point.Length > 0)
                    line += "\n" + TextApi.T("minds_hint", TextApi.T(point));
                Show(line);
            }

            if (action == "follow")
            {
                // The follow command is given only to a tameable that Bridge reports as this
                // player's companion.
                var tame = go.GetComponent<Tameable>();
                var them = go.GetComponent<Character>();
                if (tame != null && Bridge.CompanionOf(them, me))
                    tame.Command(me, true);
            }
            else if (action == "offer_work")
            {
                var them = go.GetComponent<Character>();
                if (them != null)
                {
                    // The window closes after 2.5 seconds, and the village work talk opens at 2.6,
                    // just after the timed close.
                    _closeAt = Time.time + 2.5f;
                    Plugin.Instance.StartCoroutine(Later(2.6f, () =>
                        Bridge.OpenVillageTalk(them, true)));
                }
            }
            else if (action == "refuse_trade" || action == "hostile")
            {
                // The bar is keyed by the speaker's position when the reply arrives and lasts the
                // server's minutes, with at least one. Here 0 or less gives 60 seconds and 5 gives
                // 300. It applies to any speaker, not only the open window's.
                Barred[go.transform.position] = Time.time +
                    Mathf.Max(1, barred) * 60f;
                me.Message(MessageHud.MessageType.Center,
                    TextApi.T(action == "hostile" ? "minds_sent_away"
                                                  : "minds_no_trade", Escape(speaker)));
                if (mine) _closeAt = Time.time + 4f;   // they turned their back
            }
            else if (action == "end_talk")
            {
                // The reply itself is the goodbye; close after it shows.
                if (mine) _closeAt = Time.time + 4f;
            }
        }

        /// <summary>
        /// Runs on the plugin's MonoBehaviour; WaitForSeconds uses scaled game time.
        /// </summary>
        private static IEnumerator Later(float seconds, Action then)
        {
            yield return new WaitForSeconds(seconds);
            then();
        }

        /// <summary>The fallback: play with the game we have.</summary>
        private static void Normal(GameObject go, Player me)
        {
            // A villager opens the village talk; a trader opens the shop.
            var speaker = go.GetComponent<Character>();
            // A villager opens the plain village talk, not work; a trader opens its shop; anyone
            // else shows a 6-second line.
            var view = go.GetComponent<ZNetView>();
            if (speaker != null && view != null && view.IsValid()
                && Bridge.IsVillager(view.GetZDO()))
            { Bridge.OpenVillageTalk(speaker, false); return; }
            var trader = go.GetComponent<Trader>();
            if (trader != null) { trader.Interact(me, false, false); return; }
            // Anyone else says a line of their own.
            if (Chat.instance != null)
                Chat.instance.SetNpcText(go, Vector3.up * 2.1f, 20f, 6f, "",
                    TextApi.T("minds_companion_line"), false);
        }

        /// <summary>Is this place barred from trade right now?</summary>
        public static bool IsBarred(Vector3 at)
        {
            // Loops over a copy so expired entries can be removed during the loop. It returns true
            // at the first live entry within twice Bridge.Reach, so later entries are not pruned
            // on that call.
            float now = Time.time;
            foreach (var item in Barred.ToList())
            {
                if (item.Value < now) Barred.Remove(item.Key);
                else if (Vector3.Distance(item.Key, at) <= Bridge.Reach * 2f)
                    return true;
            }
            return false;
        }

        /// <summary>Village news, shown in the chat.</summary>
        public static void OnNews(long sender, ZPackage package)
        {
            try
            {
                string legend = package.ReadString();
                // The count is clamped to 0..8, and all reads happen before the checks, so a
                // malformed package goes to the warning instead of the chat.
                int n = Mathf.Clamp(package.ReadInt(), 0, 8);
                var biomes = new List<string>();
                for (int i = 0; i < n; i++) biomes.Add(package.ReadString());
                if (Chat.instance == null || !MindsSettings.On) return;
                string head = Words.Format(TextApi.Current(), legend, biomes,
                    Shown);
                Chat.instance.AddString("<color=#9fc5a0>" + TextApi.T("minds_chronicle") +
                    "</color> " + Escape(head));
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Living Minds could not show village news: " +
                    exception.Message);
            }
        }
    }

    /// <summary>A trader at a barred place will not trade.</summary>
    [HarmonyPatch(typeof(Trader), "Interact")]
    public static class TraderGate
    {
        /// <summary>
        /// Returning false skips the game's Interact and reports false; returning true lets the
        /// trade run normally.
        /// </summary>
        private static bool Prefix(Trader __instance, ref bool __result)
        {
            if (!MindsSettings.On || __instance == null ||
                !ChatLine.IsBarred(__instance.transform.position)) return true;
            var me = Player.m_localPlayer;
            me?.Message(MessageHud.MessageType.Center,
                TextApi.T("minds_no_trade", Localization.instance != null
                    ? Localization.instance.Localize(__instance.m_name)
                    : __instance.m_name));
            __result = false;
            return false;
        }
    }

    /// <summary>Picking a village's crops is reported as theft.</summary>
    [HarmonyPatch(typeof(Pickable), "Interact")]
    public static class CropWatch
    {
        /// <summary>
        /// Reports only the local player's picks, with farming on, of pickables with no respawn
        /// timer near a known village. It sends "theft" and the position as MPM_Deed. Errors are
        /// swallowed so the pick itself goes on.
        /// </summary>
        private static void Prefix(Pickable __instance, Humanoid character)
        {
            try
            {
                if (!MindsSettings.On || !MindsSettings.Farming.Value) return;
                if (__instance == null || character != Player.m_localPlayer) return;
                if (__instance.m_respawnTimeMinutes > 0f) return;
                var at = __instance.transform.position;
                // Only what grows inside a community's reach is its crop.
                if (!Bridge.KnownVillageNear(at)) return;
                var w = new ZPackage();
                w.Write("theft"); w.Write(at);
                Brain.ToServer(Brain.RpcDeed, w);
            }
            catch (Exception) { }
        }
    }

    // --- the talk key in hover texts ------------------------------------

    /// <summary>Said after a localized name when the talk key will work:
    /// "[B] to talk" in the key's own words.</summary>
    public static class TalkHint
    {
        /// <summary>
        /// Empty when no talk key is bound; a missing setting falls back to a default shortcut,
        /// whose main key is None.
        /// </summary>
        public static string Line()
        {
            var key = MindsSettings.TalkKey?.Value ?? default;
            if (key.MainKey == KeyCode.None) return "";
            return "\n[<color=yellow><b>" + key.ToString() + "</b></color>] " +
                TextApi.T("minds_talk_hover");
        }

        /// <summary>Say what the talk key will work on.</summary>
        public static void Add(Component self, ref string text)
        {
            // Appends the hint only to non-empty text of talkable objects with minds on; errors
            // are swallowed so the hover text still shows.
            try
            {
                if (self != null && !string.IsNullOrEmpty(text) && MindsSettings.On &&
                    Brain.Talkable(self.gameObject, out _))
                    text += Line();
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Adds the hint after the game's character hover text; ravens have no patch here.
    /// </summary>
    [HarmonyPatch(typeof(Character), "GetHoverText")]
    public static class CharacterTalkHint
    {
        static void Postfix(Character __instance, ref string __result) =>
            TalkHint.Add(__instance, ref __result);
    }

    /// <summary>
    /// Adds the same hint after a trader's hover text.
    /// </summary>
    [HarmonyPatch(typeof(Trader), "GetHoverText")]
    public static class TraderTalkHint
    {
        static void Postfix(Trader __instance, ref string __result) =>
            TalkHint.Add(__instance, ref __result);
    }
}
