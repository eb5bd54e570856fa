/*
 * Runs scripted test suites as coroutines that a host finds in a dictionary: Register puts Suite,
 * TalkSuite and FixSuite into the static Suites field of the type Bridge.PilotType returns. Each
 * suite sets config entries through Set, teleports the local player and starts talks or fights.
 * Most waits poll a shared counter such as ChatLine.Answers, Voice.Played or Caller.Running under
 * a real-time limit, so a missing reply ends in a logged result rather than a stall. Results go to
 * the log as MINDS_PILOT lines and to screenshots. Talk and TalkSuite share the static Reached and
 * Missed lists, which TalkSuite clears first and prints last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MidgardPlus.Minds
{
    /// <summary>
    /// All members are static, so Reached and Missed keep their contents between suite runs until
    /// TalkSuite clears them.
    /// </summary>
    public static class Pilot
    {
        /// <summary>
        /// Register uses these three strings as the dictionary keys for Suite, FixSuite and
        /// TalkSuite.
        /// </summary>
        public const string SuiteName = "minds";
        public const string FixSuiteName = "mindsfix";
        public const string TalkSuiteName = "mindstalk";
        /// <summary>
        /// Group labels whose talk in Talk got a counted answer that was not a fallback.
        /// </summary>
        private static readonly List<string> Reached = new List<string>();
        /// <summary>
        /// Group labels that got no model reply or could not be tried, each with its reason in
        /// parentheses, e.g. "trader (no trader location in this world)".
        /// </summary>
        private static readonly List<string> Missed = new List<string>();

        /// <summary>
        /// Looks up a static field named Suites on the type from Bridge.PilotType and, if that
        /// field holds an IDictionary, stores one delegate for each suite in it. It returns
        /// silently when the type, the field or a dictionary value is missing. The delegate type is
        /// built at run time as Func&lt;pilot type, IEnumerator&gt;, which is why the suites take
        /// their argument as object and are bound by reflection. Writing through the indexer
        /// replaces any entry under the same key, so a second call does not add duplicates.
        /// </summary>
        public static void Register()
        {
            try
            {
                System.Type pilotType = Bridge.PilotType();
                var suitesField = pilotType != null ? HarmonyLib.AccessTools.Field(pilotType, "Suites") : null;
                if (suitesField == null || !(suitesField.GetValue(null) is System.Collections.IDictionary suites)) return;
                // A method taking object can back a delegate whose parameter is the pilot type
                // only when that type is a reference type; otherwise Delegate.CreateDelegate
                // throws, and the catch below turns that into a warning.
                Type suiteType = typeof(Func<,>).MakeGenericType(pilotType, typeof(IEnumerator));
                var method = HarmonyLib.AccessTools.Method(typeof(Pilot), nameof(Suite));
                suites[SuiteName] = Delegate.CreateDelegate(suiteType, method);
                suites[TalkSuiteName] = Delegate.CreateDelegate(suiteType,
                    HarmonyLib.AccessTools.Method(typeof(Pilot), nameof(TalkSuite)));
                suites[FixSuiteName] = Delegate.CreateDelegate(suiteType,
                    HarmonyLib.AccessTools.Method(typeof(Pilot), nameof(FixSuite)));
            }
            catch (Exception e)
            {
                // A failure stops the remaining registrations; keys set before it stay in the
                // dictionary.
                Plugin.Log.LogWarning("Living Minds could not join the test pilot: " + e.Message);
            }
        }

        /// <summary>
        /// Every result line shares the MINDS_PILOT prefix, so one filter pulls the run's output
        /// out of the rest of the log.
        /// </summary>
        private static void Say(string line) { Plugin.Log.LogInfo("MINDS_PILOT " + line); }
        /// <summary>
        /// Writes a value only when an entry under that section and key has been bound; otherwise
        /// nothing changes and nothing is logged. T comes from the literal passed, so 10 targets an
        /// int entry, true a bool entry and "gemma4" a string entry.
        /// </summary>
        private static void Set<T>(string section, string key, T value)
        {
            if (Plugin.Instance.Config.TryGetEntry(section, key, out BepInEx.Configuration.ConfigEntry<T> entry))
                entry.Value = value;
        }

        /// <summary>
        /// Runs the village part and then the rivalry part. A FAIL inside either one ends only that
        /// part through yield break, so Rivalry still runs after a failed Village, and "done"
        /// follows both. The nested waits take effect only when the runner steps into a yielded
        /// IEnumerator, as Unity's coroutines do.
        /// </summary>
        public static IEnumerator Suite(object pilot)
        {
            yield return Village();
            yield return Rivalry();
            Say("done");
        }

        /// <summary>
        /// Follows one villager from talk to village planning. It switches on the talk and society
        /// options and points the service at the chosen endpoint and model. It then finds the
        /// nearest village, talks twice with the nearest villager and checks that villager's memory
        /// file. Next it runs four planning rounds for the village the villager stands in, and
        /// finally logs the chronicle, one folk record and a screenshot of a placed piece. Each
        /// stage that cannot go on logs FAIL and ends this part.
        /// </summary>
        private static IEnumerator Village()
        {
            Say("start");
            Set("Living Minds", "Living Minds", true);
            Set("Living Minds", "Talk with village folk", true);
            Set("Living Minds", "Talk with companions", true);
            Set("Living Minds", "Talk with traders", true);
            Set("Living Minds", "Replies per minute", 10);
            Set("Living Minds - Society", "Villages plan their days", true);
            Set("Living Minds - Society", "Village chronicle", true);
            Set("Living Minds - Society", "Villages farm", true);
            Set("Living Minds - Society", "Villages craft", true);
            Set("Living Minds - Society", "Villages build", true);
            Set("Living Minds - Society", "Hours between plans", 96);
            Set("Living Minds - Society", "Planning calls per hour", 60);
            // The two environment variables let a run pick another service or model; an unset or
            // empty variable falls back to the local default written just below.
            string endpoint = Environment.GetEnvironmentVariable("MINDS_PILOT_ENDPOINT");
            string model = Environment.GetEnvironmentVariable("MINDS_PILOT_MODEL");
            Set("Living Minds - Service", "Service", "OpenAI compatible");
            Set("Living Minds - Service", "Endpoint", string.IsNullOrEmpty(endpoint) ? "http://localhost:11434/v1" : endpoint);
            Set("Living Minds - Service", "Model", string.IsNullOrEmpty(model) ? "gemma4" : model);
            Set("Living Minds - Service", "Timeout seconds", 120);
            // Real-time waits ignore Time.timeScale, so every pause in these suites holds even
            // when game time is slowed or stopped.
            yield return new WaitForSecondsRealtime(2f);
            // The setup is read back after the writes, so the log shows the values as they stand
            // once the options are set.
            ServiceSetup setup = MindsSettings.Setup();
            Say("service " + Service.EndpointOf(setup) + " model " + Service.ModelOf(setup) + " ready " + setup.Ready
                + " master " + MindsSettings.On + " village " + Bridge.VillageOn);
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                Say("FAIL no player");
                yield break;
            }
            // Keeps the instance of Bridge.VillageLocation closest to the player by horizontal
            // distance; DistanceXZ ignores height.
            Vector3 village = Vector3.zero;
            float best = float.MaxValue;
            string wanted = Bridge.VillageLocation;
            foreach (var l in ZoneSystem.instance.m_locationInstances)
            {
                if (l.Value.m_location == null || l.Value.m_location.m_prefabName != wanted) continue;
                float d = Utils.DistanceXZ(l.Value.m_position, me.transform.position);
                if (d < best) { best = d; village = l.Value.m_position; }
            }
            // If best still holds its starting value, no location instance matched the village
            // prefab name.
            if (best == float.MaxValue)
            {
                Say("FAIL no village location in this world");
                yield break;
            }
            Say("nearest village at " + village.ToString("0") + ", " + best.ToString("0") + " m away");
            // Lands 6 m off the village centre on x and z and 2 m up. The last argument marks this
            // as a far jump, while the short hops beside an NPC later pass false.
            me.TeleportTo(village + new Vector3(6f, 2f, 6f), me.transform.rotation, true);
            Character one = null;
            float waited = 0f;
            // Polls every 2 s for up to 120 s. Each pass re-reads the local player, skips the pass
            // while the teleport is still running, and keeps the closest living character whose
            // ZDO Bridge counts as a villager.
            while (waited < 120f)
            {
                yield return new WaitForSecondsRealtime(2f);
                waited += 2f;
                me = Player.m_localPlayer;
                if (me == null || me.IsTeleporting()) continue;
                one = Character.GetAllCharacters()
                    .Where(c => c != null && !c.IsDead() && Bridge.IsVillager(c.GetComponent<ZNetView>()?.GetZDO()))
                    .OrderBy(c => Vector3.Distance(c.transform.position, me.transform.position))
                    .FirstOrDefault();
                // The loop may stop only after more than 10 s, so the choice is re-made as more
                // villagers load: a villager seen at 2 s is still re-picked on every pass until
                // the pass at 12 s.
                if (one != null && waited > 10f) break;
            }
            if (one == null)
            {
                Say("FAIL no villager loaded near the village after " + waited + " s");
                yield break;
            }
            // Stands 2 m in front of the villager and 1 m up, turned back along the villager's
            // forward direction so the two face each other.
            me.TeleportTo(one.transform.position + one.transform.forward * 2f + Vector3.up,
                Quaternion.LookRotation(-one.transform.forward), false);
            yield return new WaitForSecondsRealtime(4f);
            ZDO zdo = one.GetComponent<ZNetView>().GetZDO();
            string name = Names.For(zdo);
            Say("talking to " + name + " (" + Bridge.RoleOf(zdo.m_uid) + ")");
            string[] lines =
            {
                "Hail! I am new here. Who are you, and what news is there in your village?",
                "I killed the wolves on the hill for you. What does your village have in store?"
            };
            // Each line goes out through TalkTo and counts as answered once ChatLine.Answers moves
            // past the value taken before sending; the wait gives up after 150 one-second polls.
            // On a timeout, the Last values printed are whatever the previous answer left.
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                int before = ChatLine.Answers;
                ChatLine.TalkTo(one.gameObject, NpcKind.Villager, name, line);
                float answered = 0f;
                while (ChatLine.Answers == before && answered < 150f)
                {
                    yield return new WaitForSecondsRealtime(1f);
                    answered += 1f;
                }
                Say("TALK player: " + line);
                Say("TALK reply after " + answered + " s: fallback=" + ChatLine.LastFallback + " action=" + ChatLine.LastAction
                    + " say=" + ChatLine.LastSaid);
                Say("TALK server line: " + Brain.LastExchange);
                yield return new WaitForSecondsRealtime(3f);
            }
            // The screenshot is taken while the talk is still open, before Close(true) ends it.
            Shot("talk");
            ChatLine.Close(true);
            // After 30 s, SaveAll writes the stores. The memory file is then looked up by the key
            // Brain builds for this villager, with null as the third key part.
            yield return new WaitForSecondsRealtime(30f);
            Store.SaveAll();
            string memory = Store.NpcPath(Brain.NpcKey(NpcKind.Villager, zdo, null));
            Say("MEMORY file " + memory + " exists=" + System.IO.File.Exists(memory));
            if (System.IO.File.Exists(memory))
                Say("MEMORY " + System.IO.File.ReadAllText(memory));
            // The villager's position must lie within Bridge.Reach of a known place, or the
            // planning rounds have no target.
            List<Place> places = Bridge.Places().ToList();
            Place place = Bridge.Near(one.transform.position, Bridge.Reach);
            if (place == null)
            {
                Say("FAIL the villager is not inside a known village place");
                yield break;
            }
            // Folk are gathered across all places once, before the rounds start.
            Society.GatherFolk(places, true);
            // Four rounds run back to back. Each one first waits up to 240 s for Caller.Running to
            // reach zero, then starts RunRound and waits up to 200 s for its callback to set plan
            // and done. If the callback never comes, that round logs done=False and model=False,
            // and the next round still runs.
            for (int round = 1; round <= 4; round++)
            {
                for (float calm = 0f; Caller.Running > 0 && calm < 240f; calm += 1f)
                    yield return new WaitForSecondsRealtime(1f);
                bool done = false;
                RoundPlan plan = null;
                Society.RunRound(place, places, delegate (VillageMind m, RoundPlan p, RoundResult r) { plan = p; done = true; });
                for (float wait = 0f; !done && wait < 200f; wait += 1f)
                    yield return new WaitForSecondsRealtime(1f);
                // Six more seconds pass before the village mind is read back for the log.
                yield return new WaitForSecondsRealtime(6f);
                VillageMind roundMind = Society.MindFor(place);
                Say("ROUND " + round + " done=" + done + " model=" + (plan != null && plan.FromModel)
                    + " goals=" + string.Join(",", roundMind.Goals) + " build=" + roundMind.NextBuild
                    + " raised=" + string.Join(",", roundMind.Raised) + " captain=" + roundMind.Captain
                    + " placed=" + Hands.Placed + " planted=" + Hands.Planted + " stores=" + roundMind.StoreWords(12));
                // The prompt is printed only for the first round; newlines become " / " so the
                // whole prompt stays on one log line.
                if (round == 1)
                    Say("PLAN prompt: " + Society.LastPrompt.Replace("\n", " / "));
                Say("PLAN answer: " + Society.LastAnswer.Replace("\n", " "));
            }
            VillageMind mind = Society.MindFor(place);
            foreach (News news in mind.Chronicle)
                Say("CHRONICLE day " + news.Day + ": " + Society.English(news));
            // Prefers the folk record whose name matches the villager talked to, falls back to the
            // first record, and skips the dump when the village has no folk.
            NpcMind npc = mind.Folk.Values.FirstOrDefault(n => n.Name == name) ?? mind.Folk.Values.FirstOrDefault();
            if (npc != null)
            {
                Say("NPC " + npc.Name + " (" + npc.Role + ") plan=" + npc.Plan + " why=" + npc.Why
                    + " needs food " + npc.Needs.Food + " safety " + npc.Needs.Safety + " rest " + npc.Needs.Rest
                    + " standing " + npc.Needs.Standing + " bonds=" + string.Join(", ", npc.Bonds.Select(b => b.Key + " " + b.Value)));
                Say("NPC notes: " + string.Join(" | ", npc.Notes));
            }
            // Only the first piece marked Placed is shown. Its height comes from the ground under
            // its X and Z. The player is put 4 m off on both axes, and the camera 5 m off and 3 m
            // up, aimed at the piece, one second before the shot.
            PiecePlan piece = mind.Built.FirstOrDefault(p => p.Placed);
            if (piece != null)
            {
                Player viewer = Player.m_localPlayer;
                Vector3 spot = new Vector3(piece.X, ZoneSystem.instance.GetGroundHeight(new Vector3(piece.X, 0f, piece.Z)), piece.Z);
                viewer.TeleportTo(spot + new Vector3(4f, 1f, 4f), Quaternion.LookRotation(new Vector3(-4f, -0.5f, -4f)), false);
                yield return new WaitForSecondsRealtime(4f);
                if (GameCamera.instance != null)
                {
                    GameCamera.instance.transform.position = spot + new Vector3(5f, 3f, 5f);
                    GameCamera.instance.transform.LookAt(spot);
                }
                yield return new WaitForSecondsRealtime(1f);
                Shot("built");
            }
            Store.SaveAll();
            Say("VILLAGE file " + Store.VillagePath(mind.Key));
            Say("end exchanges=" + Brain.Exchanges + " rounds=" + Society.Rounds + " model rounds=" + Society.ModelRounds);
        }

        /// <summary>
        /// Makes a rival out of a wounded Greydwarf. It turns rivals on with a rise chance of 100,
        /// jumps 220 m along x, spawns the beast 7 m ahead and lands one small hit from the player.
        /// It then reports a win for the beast straight to Rivals. Once the event and any service
        /// calls settle, it logs the new book entry and ZDO values, screenshots the rival, kills it
        /// with one heavy hit and prints the saved book.
        /// </summary>
        private static IEnumerator Rivalry()
        {
            Set("Living Minds - Rivals", "Rivals", true);
            Set("Living Minds - Rivals", "Rise chance", 100);
            Set("Living Minds - Rivals", "Rival taunts", true);
            yield return new WaitForSecondsRealtime(2f);
            Player me = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Greydwarf") : null;
            if (me == null || prefab == null)
            {
                Say("RIVAL FAIL no player or no Greydwarf prefab");
                yield break;
            }
            Vector3 spot = me.transform.position + new Vector3(220f, 0f, 0f);
            // The landing spot is lifted to 1 m above the ground height at its x and z.
            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 1f;
            me.TeleportTo(spot, me.transform.rotation, true);
            // Waits in 1 s steps, up to 60 s, while there is no local player or the teleport is
            // still running.
            for (float moved = 0f; (me == null || me.IsTeleporting()) && moved < 60f; moved += 1f)
            {
                yield return new WaitForSecondsRealtime(1f);
                me = Player.m_localPlayer;
            }
            yield return new WaitForSecondsRealtime(3f);
            Vector3 ahead = me.transform.position + me.transform.forward * 7f;
            ahead.y = ZoneSystem.instance.GetGroundHeight(ahead) + 0.5f;
            // The Greydwarf is placed 7 m ahead of the player, 0.5 m above the ground, turned to
            // face the player.
            Character foe = UnityEngine.Object.Instantiate(prefab, ahead, Quaternion.LookRotation(-me.transform.forward)).GetComponent<Character>();
            yield return new WaitForSecondsRealtime(2f);
            if (foe == null || foe.IsDead())
            {
                Say("RIVAL FAIL the test foe was gone before the fight");
                yield break;
            }
            // A light hit of 6 fire and 4 slash with the player set as attacker; the check below
            // catches the case where this hit alone kills it.
            HitData shot = new HitData();
            shot.m_damage.m_fire = 6f;
            shot.m_damage.m_slash = 4f;
            shot.m_point = foe.transform.position;
            shot.SetAttacker(me);
            foe.Damage(shot);
            yield return new WaitForSecondsRealtime(1f);
            if (foe == null || foe.IsDead())
            {
                Say("RIVAL FAIL the test foe died from the first hit");
                yield break;
            }
            Say("RIVAL fight: hit a " + Utils.GetPrefabName(foe.gameObject) + " with fire and slash, it has "
                + (foe.GetHealthPercentage() * 100f).ToString("0") + "% left; it now counts as having killed the test player");
            // Waits up to 240 s for Caller.Running to reach zero before the report is made.
            for (float calm = 0f; Caller.Running > 0 && calm < 240f; calm += 1f)
            {
                yield return new WaitForSecondsRealtime(1f);
            }
            // The beast's win is reported directly; no player death happens in this run.
            Rivals.Report("won", foe);
            // Waits up to 20 s for the first rival event; if Rivals.Events is already above zero
            // from earlier, this wait is skipped.
            for (float wait = 0f; Rivals.Events == 0 && wait < 20f; wait += 1f)
            {
                yield return new WaitForSecondsRealtime(1f);
            }
            yield return new WaitForSecondsRealtime(3f);
            // Then waits up to 180 s more while Caller.Running stays above zero, so any call the
            // event started has time to end.
            for (float written = 0f; Caller.Running > 0 && written < 180f; written += 1f)
            {
                yield return new WaitForSecondsRealtime(1f);
            }
            yield return new WaitForSecondsRealtime(2f);
            // Unity's == null is also true for a destroyed object, so a foe removed by the event
            // is caught here.
            if (foe == null)
            {
                Say("RIVAL FAIL the test foe was gone after the event " + Rivals.LastEvent);
                yield break;
            }
            ZDO zdo = foe.GetComponent<ZNetView>()?.GetZDO();
            // The newest book entry is taken as the rival this run made.
            Rival made = Rivals.Book().LastOrDefault();
            Say("RIVAL event: " + Rivals.LastEvent);
            if (made == null || zdo == null)
            {
                Say("RIVAL FAIL no rival was made");
                yield break;
            }
            Say("RIVAL made: " + made.FullName + " prefab=" + made.Prefab + " biome=" + made.Biome + " wins=" + made.Wins
                + " kills=" + made.PlayerKills + " chief=" + made.Chief + " scars=" + string.Join(",", made.Scars)
                + " traits=" + made.Traits);
            // The ZDO reads fall back to "" and 0 when a key was never written.
            Say("RIVAL zdo: name=" + zdo.GetString(Rivals.NameKey, "") + " affix=" + zdo.GetInt("MP_Affix", 0)
                + " more=" + zdo.GetInt("MP_AffixMore", 0) + " level=" + foe.GetLevel()
                + " hover=" + foe.GetHoverName());
            Say("RIVAL memory: " + string.Join(" | ", made.Memory));
            Say("RIVAL taunt asked of the service: " + Rivals.LastTaunt
                + " zdo taunt=" + zdo.GetString(Rivals.TauntKey, ""));
            // The player is put 5 m in front of the rival, facing it, six seconds before the
            // screenshot.
            me.TeleportTo(foe.transform.position + foe.transform.forward * 5f + Vector3.up,
                Quaternion.LookRotation(-foe.transform.forward), false);
            yield return new WaitForSecondsRealtime(6f);
            Shot("rival");
            Say("RIVAL taunt at the next meeting: " + Rivals.LastTaunt);
            // A single 5000 blunt hit, then 5 s before the dead, trophy, fallen and gone values
            // are logged.
            HitData finish = new HitData();
            finish.m_damage.m_blunt = 5000f;
            finish.m_point = foe.transform.position;
            finish.SetAttacker(me);
            foe.Damage(finish);
            yield return new WaitForSecondsRealtime(5f);
            Say("RIVAL slain: dead=" + (foe == null || foe.IsDead()) + " trophy=" + Rivals.TrophyDropped
                + " fallen=" + made.Fallen + " gone=" + made.Gone + " event=" + Rivals.LastEvent);
            // Saves the book, then prints the file on one line with newlines flattened to spaces.
            Rivals.Save();
            Say("RIVAL book " + Rivals.BookPath() + " exists=" + System.IO.File.Exists(Rivals.BookPath()));
            if (System.IO.File.Exists(Rivals.BookPath()))
                Say("RIVAL book " + System.IO.File.ReadAllText(Rivals.BookPath()).Replace("\n", " "));
        }

        /// <summary>
        /// Takes the folder from MP_RESULTS, or uses a minds-shots folder under the BepInEx root
        /// when that is unset or empty, and creates it if needed. The file is named by label and
        /// time of day, e.g. minds-talk-142503.png, so two shots with the same label in the same
        /// second share a name. Unity writes the capture at the end of the frame, so the SHOT line
        /// can appear before the file exists. Errors are logged, not thrown.
        /// </summary>
        private static void Shot(string what)
        {
            try
            {
                string folder = Environment.GetEnvironmentVariable("MP_RESULTS");
                if (string.IsNullOrEmpty(folder))
                    folder = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "minds-shots");
                System.IO.Directory.CreateDirectory(folder);
                string path = System.IO.Path.Combine(folder, "minds-" + what + "-" + DateTime.Now.ToString("HHmmss") + ".png");
                ScreenCapture.CaptureScreenshot(path);
                Say("SHOT " + path);
            }
            catch (Exception e)
            {
                Say("shot failed " + e.Message);
            }
        }

        /// <summary>
        /// Checks several separate pieces in one run. It waits for the service warm-up result,
        /// waits for village renames and counts names that Naming flags as shared. It then builds a
        /// test rival, prints six template taunts and one model taunt, and does a single talk with
        /// a villager. Planning and voices are switched off here, and the endpoint and model are
        /// fixed rather than taken from the environment.
        /// </summary>
        public static IEnumerator FixSuite(object pilot)
        {
            Say("fix start");
            Set("Living Minds", "Living Minds", true);
            Set("Living Minds", "Talk with village folk", true);
            Set("Living Minds", "Replies per minute", 20);
            Set("Living Minds - Society", "Villages plan their days", false);
            Set("Living Minds - Service", "Service", "OpenAI compatible");
            Set("Living Minds - Service", "Endpoint", "http://localhost:11434/v1");
            Set("Living Minds - Service", "Model", "gemma4");
            Set("Living Minds - Service", "Timeout seconds", 120);
            Set("Living Minds - Rivals", "Rivals", true);
            Set("Living Minds - Rivals", "Rival taunts", true);
            Set("Living Minds - Voice", "Voices", false);
            float waited = 0f;
            // Waits up to 180 s while Caller.WarmSeconds stays below zero; any value at or above
            // zero ends the wait at once.
            while (Caller.WarmSeconds < 0f && waited < 180f)
            {
                yield return new WaitForSecondsRealtime(1f);
                waited += 1f;
            }
            // InvariantCulture keeps the decimal point a dot whatever the machine's locale; the
            // ToString calls in Talk use the current culture instead.
            Say("WARM ok=" + Caller.WarmOk + " seconds=" + Caller.WarmSeconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                + " after waiting " + waited.ToString() + " s in the suite");
            waited = 0f;
            // Waits up to 30 s for the first entry in RenamedLog; if the log is still empty after
            // that, the line reports 0 village(s).
            while (Society.RenamedLog.Count == 0 && waited < 30f)
            {
                yield return new WaitForSecondsRealtime(1f);
                waited += 1f;
            }
            Say("RENAMED " + Society.RenamedLog.Count + " village(s): " + string.Join(" | ", Society.RenamedLog));
            int shared = 0;
            List<string> namesNow = new List<string>();
            // ToList copies the loaded villages before the loop reads them, and shared sums over
            // all of them.
            foreach (VillageMind m in Store.LoadedVillages.ToList())
            {
                shared += m.Folk.Values.Count(n => Naming.IsShared(n.Name));
                namesNow.Add(m.Name + ": " + string.Join(", ", m.Folk.Values.Select(n => n.Name)) + " (captain " + m.Captain + ")");
            }
            Say("NAMES shared names left " + shared + " | " + string.Join(" | ", namesNow));
            Player me = Player.m_localPlayer;
            // Without a local player, the hunter key falls back to "p" and the name to "the
            // hunter", so the taunt checks still run.
            string hunter = me != null ? Keys.Number(me.GetPlayerID()) : "p";
            string hunterName = me != null ? me.GetPlayerName() : "the hunter";
            // Builds a test rival in the Meadows that hates the hunter at 5, remembers one line
            // and carries a preset taunt saying the hunter ran.
            Rival test = Warband.Make("rv_pilot", "Greyling", "Greyling", "Meadows", 4242);
            test.Hates(hunter, hunterName, "English", 5);
            test.Remember("I rose as a champion of the Meadows and heard of " + hunterName);
            test.Taunt = "You ran once, " + hunterName + ". Run again.";
            test.TauntLanguage = "English";
            // old is true when TauntStillTrue rejects the preset taunt for this hunter; it is
            // printed as whether the ran taunt was replaced.
            bool old = !Warband.TauntStillTrue(test, hunter, "English");
            List<string> pools = new List<string>();
            // Seeds 0 to 5 give six taunts from Warband.Taunt, each shown as its key and the
            // English text formatted from its arguments.
            for (uint seed = 0; seed < 6; seed++)
            {
                RivalNews sent = Warband.Taunt(test, hunter, seed);
                pools.Add(sent.Key + " = " + Words.Format("English", sent.Key, sent.Args));
            }
            Say("TAUNT champion wins " + test.Wins + " kills " + test.PlayerKills + " escapes " + test.Escapes
                + " scars " + test.Scars.Count + ", old ran taunt replaced " + old + ": " + string.Join(" | ", pools));
            string answer = null;
            bool ok = false;
            string prompt = Warband.TauntPrompt(test, "Greyling", hunterName, "English", hunter);
            // One system line and one user turn go to the service. The callback stores the success
            // flag and turns a null text into "".
            Caller.Ask(MindsSettings.Setup(), "You write one short taunt for a beast of the tenth world. Words only.",
                new List<Turn> { new Turn("user", prompt) }, 80, delegate (bool good, string text) { ok = good; answer = text ?? ""; });
            waited = 0f;
            // answer stops being null as soon as the callback runs, even for a failed call, so
            // only a missing callback uses the full 120 s of 0.5 s steps.
            while (answer == null && waited < 120f)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                waited += 0.5f;
            }
            // A good reply is passed through Replies.Parse and Filter.Clean with 160 before
            // printing. A failed one prints the raw text, which comes out empty when the callback
            // never came.
            Say("TAUNT model ok=" + ok + " in " + waited.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                + " s: " + (ok ? Filter.Clean(Replies.Parse(answer).Say, 160) : answer));
            if (!Nearest(n => n == Bridge.VillageLocation, out Vector3 village, out string villageName))
            {
                Say("TALK no village");
                Say("done");
                yield break;
            }
            yield return Go(village + new Vector3(6f, 2f, 6f), true);
            Character one = null;
            // Up to 20 passes of 2 s each look for any living character Brain counts as a talkable
            // villager; the 2 s wait still runs once after a villager is found.
            for (waited = 0f; one == null && waited < 40f; waited += 2f)
            {
                one = Character.GetAllCharacters().FirstOrDefault(c => c != null && !c.IsDead()
                    && Brain.Talkable(c.gameObject, out NpcKind k) && k == NpcKind.Villager);
                yield return new WaitForSecondsRealtime(2f);
            }
            if (one == null)
            {
                Say("TALK no villager loaded");
                Say("done");
                yield break;
            }
            string folk = Names.For(one.GetComponent<ZNetView>().GetZDO());
            Player.m_localPlayer.TeleportTo(one.transform.position + one.transform.forward * 2f + Vector3.up,
                Quaternion.LookRotation(-one.transform.forward), false);
            yield return new WaitForSecondsRealtime(3f);
            yield return Talk("first talk", one.gameObject, NpcKind.Villager, folk, "Hail. How goes the day?");
            Store.Flush(5000);
            Say("done");
        }

        /// <summary>
        /// Covers every talk group in one run. It clears the reached and missed lists, switches on
        /// talk for folk, traders, ravens and Dvergr with streamed replies and voices at volume
        /// 100, and calls Voice.Ensure. It then runs RivalLevel, Folk, Commands and Others in that
        /// order before printing which groups were reached and which voices were chosen. Because
        /// RivalLevel goes first, the villagers' questions about the Greydwarf rival in Folk come
        /// after a rival has been made and slain, when that step succeeds.
        /// </summary>
        public static IEnumerator TalkSuite(object pilot)
        {
            Say("talk start");
            Reached.Clear();
            Missed.Clear();
            Set("Living Minds", "Living Minds", true);
            Set("Living Minds", "Talk with village folk", true);
            Set("Living Minds", "Talk with traders", true);
            Set("Living Minds", "Talk with the ravens", true);
            Set("Living Minds", "Talk with the Dvergr", true);
            Set("Living Minds", "Replies per minute", 20);
            Set("Living Minds - Society", "Villages plan their days", false);
            Set("Living Minds - Society", "Village chronicle", true);
            Set("Living Minds - Service", "Service", "OpenAI compatible");
            Set("Living Minds - Service", "Endpoint", "http://localhost:11434/v1");
            Set("Living Minds - Service", "Model", "gemma4");
            Set("Living Minds - Service", "Timeout seconds", 120);
            Set("Living Minds - Service", "Stream replies", true);
            Set("Living Minds - Rivals", "Rivals", true);
            Set("Living Minds - Rivals", "Rival taunts", true);
            Set("Living Minds - Rivals", "Rise chance", 100);
            Set("Living Minds - Voice", "Voices", true);
            Set("Living Minds - Voice", "Voice volume", 100);
            yield return new WaitForSecondsRealtime(2f);
            Voice.Ensure();
            yield return RivalLevel();
            yield return Folk();
            yield return Commands();
            yield return Others();
            Say("GROUPS reached: " + string.Join(", ", Reached) + " | not reached: " + string.Join(", ", Missed));
            Say("VOICES chosen: " + string.Join(" | ", Voice.Chosen));
            Store.Flush(5000);
            Rivals.Save();
            Say("done");
        }

        /// <summary>
        /// Teleports the local player, waits 1 s, then waits until the teleport is over or 90 s
        /// have passed. It then lets the area settle for 12 s after a far jump or 3 s after a near
        /// one; a far jump whose teleport lasts 8 s takes about 1 + 8 + 12 = 21 s in all. Without a
        /// player it returns at once.
        /// </summary>
        private static IEnumerator Go(Vector3 spot, bool far)
        {
            Player me = Player.m_localPlayer;
            if (me == null) yield break;
            me.TeleportTo(spot, me.transform.rotation, far);
            float waited = 0f;
            yield return new WaitForSecondsRealtime(1f);
            while (waited < 90f && (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting()))
            {
                yield return new WaitForSecondsRealtime(1f);
                waited += 1f;
            }
            yield return new WaitForSecondsRealtime(far ? 12f : 3f);
        }

        /// <summary>
        /// Same nearest-location search as in Village, but with a predicate on the prefab name:
        /// empty names are skipped and the closest match by horizontal distance wins. Returns
        /// false, with spot at zero and what empty, when there is no player, no zone system or no
        /// match.
        /// </summary>
        private static bool Nearest(Func<string, bool> wanted, out Vector3 spot, out string what)
        {
            spot = Vector3.zero;
            what = "";
            float best = float.MaxValue;
            Player me = Player.m_localPlayer;
            if (me == null || ZoneSystem.instance == null) return false;
            foreach (var l in ZoneSystem.instance.m_locationInstances)
            {
                string name = l.Value.m_location != null ? l.Value.m_location.m_prefabName : "";
                if (string.IsNullOrEmpty(name) || !wanted(name)) continue;
                float d = Utils.DistanceXZ(l.Value.m_position, me.transform.position);
                if (d < best) { best = d; spot = l.Value.m_position; what = name; }
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// Sends one line and reports it under a group label. Ravens are recognised by their Raven
        /// component and go through TalkToRaven, which takes only the raven and the line; every
        /// other object goes through TalkTo with kind and name. If the talk cannot start, the group
        /// is added to neither list, so it is absent from the GROUPS line.
        /// </summary>
        private static IEnumerator Talk(string group, GameObject go, NpcKind kind, string name, string line)
        {
            int before = ChatLine.Answers;
            int played = Voice.Played;
            bool sent = go != null && go.GetComponent<Raven>() != null
                ? ChatLine.TalkToRaven(go.GetComponent<Raven>(), line)
                : ChatLine.TalkTo(go, kind, name, line);
            if (!sent)
            {
                Say("TALK " + group + " could not start a talk with " + name);
                yield break;
            }
            // Waits up to 150 s for an answer, then up to 40 s more for Voice.Played to move, both
            // in 0.5 s steps; a reply that makes no sound therefore costs the full 40 s.
            for (float wait = 0f; ChatLine.Answers == before && wait < 150f; wait += 0.5f)
                yield return new WaitForSecondsRealtime(0.5f);
            for (float heard = 0f; Voice.Played == played && heard < 40f; heard += 0.5f)
                yield return new WaitForSecondsRealtime(0.5f);
            Say("TALK " + group + " " + name + " player: " + line);
            Say("TALK " + group + " " + name + " reply: fallback=" + ChatLine.LastFallback + " action=" + ChatLine.LastAction
                + " parts=" + ChatLine.Parts + " say=" + ChatLine.LastSaid);
            Say("TIMING " + group + " first word " + ChatLine.FirstWordSeconds.ToString("0.00") + " s, first sound "
                + ChatLine.FirstSoundSeconds.ToString("0.00") + " s, whole " + ChatLine.WholeSeconds.ToString("0.00")
                + " s, server first word " + Brain.LastFirstWord.ToString("0.00") + " s");
            Say("VOICE " + group + " " + name + " body " + SexName(Voice.SexOf(go)) + " voice " + Voice.LastVoice
                + " peak before " + Voice.LastPeakBeforeDb.ToString("0.0") + " dBFS, after " + Voice.LastPeakDb.ToString("0.0") + " dBFS"
                + ", cached " + Voice.LastCached + ", made in " + Voice.LastMade.ToString("0.00") + " s, state " + Voice.State);
            // Printed only when Brain recorded something as dropped.
            if (!string.IsNullOrEmpty(Brain.LastDropped)) Say("DROPPED " + Brain.LastDropped);
            // Reached needs both a new answer and LastFallback false; a timeout or a fallback
            // answer goes to Missed.
            if (ChatLine.Answers != before && !ChatLine.LastFallback) Reached.Add(group);
            else Missed.Add(group + " (no model reply)");
            ChatLine.Close(false);
            // Let the balloon fade and the stream stop before the next group talks.
            yield return new WaitForSecondsRealtime(2f);
        }

        /// <summary>
        /// Maps the codes from Voice.SexOf: 2 is female, 1 is male, anything else is unknown.
        /// </summary>
        private static string SexName(int sex) { return sex == 2 ? "female" : sex == 1 ? "male" : "unknown"; }

        /// <summary>
        /// Checks that a rival's level holds. It spawns a Greydwarf 7 m ahead of wherever the
        /// player stands, deals one 4 slash hit and reports the beast as the winner. After waiting
        /// for the event and for running calls, it compares the saved level, the level
        /// Rivals.LevelOf wants at the foe's position, the live level and the level in the ZDO. It
        /// then kills the foe with 5000 blunt and logs the book entry's death day and killer,
        /// followed by rival facts limited by 6.
        /// </summary>
        private static IEnumerator RivalLevel()
        {
            Player me = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Greydwarf") : null;
            if (me == null || prefab == null)
            {
                Say("RIVAL FAIL no player or prefab");
                yield break;
            }
            Vector3 ahead = me.transform.position + me.transform.forward * 7f;
            ahead.y = ZoneSystem.instance.GetGroundHeight(ahead) + 0.5f;
            Character foe = UnityEngine.Object.Instantiate(prefab, ahead, Quaternion.LookRotation(-me.transform.forward)).GetComponent<Character>();
            yield return new WaitForSecondsRealtime(2f);
            HitData hit = new HitData();
            hit.m_damage.m_slash = 4f;
            hit.m_point = foe.transform.position;
            hit.SetAttacker(me);
            foe.Damage(hit);
            yield return new WaitForSecondsRealtime(1f);
            // The level is read before the report, so born shows the beast's level before any
            // raise.
            int born = foe.GetLevel();
            Rivals.Report("won", foe);
            for (float wait = 0f; Rivals.Events == 0 && wait < 20f; wait += 1f)
                yield return new WaitForSecondsRealtime(1f);
            // Waits up to 120 s while Caller.Running is above zero, then 3 s more.
            for (float calm = 0f; Caller.Running > 0 && calm < 120f; calm += 1f)
                yield return new WaitForSecondsRealtime(1f);
            yield return new WaitForSecondsRealtime(3f);
            Rival r = Rivals.Book().LastOrDefault();
            if (r == null || foe == null)
            {
                Say("RIVAL FAIL no rival made: " + Rivals.LastEvent);
                yield break;
            }
            // match compares only the live level with the wanted one; the saved and ZDO levels are
            // printed but not compared.
            int wanted = Rivals.LevelOf(r, foe.transform.position);
            Say("RIVAL " + r.FullName + " born level " + born + ", saved level " + r.Level + ", wanted level " + wanted
                + ", live level " + foe.GetLevel() + ", zdo level " + foe.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_level, 0)
                + ", match " + (foe.GetLevel() == wanted) + ", raise log: " + Rivals.LastLevel);
            HitData finish = new HitData();
            finish.m_damage.m_blunt = 5000f;
            finish.m_point = foe.transform.position;
            finish.SetAttacker(me);
            foe.Damage(finish);
            yield return new WaitForSecondsRealtime(4f);
            Say("RIVAL slain: dead=" + r.Dead + " fell day " + r.FellDay + " by " + r.FellBy);
            Say("FACTS " + string.Join(" / ", RivalFacts.Lines(Rivals.Known(), 6)));
        }

        /// <summary>
        /// Runs four console commands in turn and prints what Tools.Heard gained for each, waiting
        /// up to 10 s in 0.5 s steps for the first new entry. Skip on the count taken before each
        /// command shows only that command's entries. Lines arriving after the wait ends fall
        /// before the next command's count and are never printed. minds_forget runs last, after
        /// minds_memory has been printed.
        /// </summary>
        private static IEnumerator Commands()
        {
            if (Console.instance == null)
            {
                Say("TOOLS FAIL no console");
                yield break;
            }
            string[] lines = { "minds_chronicle help", "minds_chronicle", "minds_memory", "minds_forget" };
            foreach (string line in lines)
            {
                int heard = Tools.Heard.Count;
                Console.instance.TryRunCommand(line);
                for (float w = 0f; Tools.Heard.Count == heard && w < 10f; w += 0.5f)
                    yield return new WaitForSecondsRealtime(0.5f);
                Say("TOOL " + line + " -> " + string.Join(" / ", Tools.Heard.Skip(heard)).Replace("\n", " / "));
            }
        }

        /// <summary>
        /// Goes to the nearest village and talks with one man and one woman, picked by Voice.SexOf:
        /// the man is asked about the warband, the woman whether the Greydwarf rival lives. It
        /// polls every 2 s for up to 60 s and stops early once at least three talkable villagers
        /// are loaded and more than 10 s have passed, so the earliest stop is the pass at 12 s.
        /// </summary>
        private static IEnumerator Folk()
        {
            if (!Nearest(n => n == Bridge.VillageLocation, out Vector3 village, out _))
            {
                Missed.Add("villagers (no village)");
                yield break;
            }
            yield return Go(village + new Vector3(6f, 2f, 6f), true);
            List<Character> folk = new List<Character>();
            for (float wait = 0f; wait < 60f; wait += 2f)
            {
                folk = Character.GetAllCharacters().Where(c => c != null && !c.IsDead()
                    && Brain.Talkable(c.gameObject, out NpcKind k) && k == NpcKind.Villager).ToList();
                if (folk.Count >= 3 && wait > 10f) break;
                yield return new WaitForSecondsRealtime(2f);
            }
            Say("NAMES " + string.Join(", ", folk.Select(c => Names.For(c.GetComponent<ZNetView>().GetZDO())
                + " (" + SexName(Voice.SexOf(c.gameObject)) + ")")));
            // FirstOrDefault gives null when no villager of that sex is loaded; the loop below
            // records that slot as missed.
            Character man = folk.FirstOrDefault(c => Voice.SexOf(c.gameObject) == 1);
            Character woman = folk.FirstOrDefault(c => Voice.SexOf(c.gameObject) == 2);
            string[] questions =
            {
                "Hail. What news of the beasts that hunt us? Who leads the warband now?",
                "Is the Greydwarf rival still alive? Tell me true."
            };
            int q = 0;
            Character[] both = { man, woman };
            // q advances in step with side, so question 0 always goes to the man slot and question
            // 1 to the woman slot, and the label for a missing one reads man or woman.
            for (int side = 0; side < both.Length; side++)
            {
                Character one = both[side];
                if (one == null)
                {
                    Missed.Add("villager " + (q == 0 ? "man" : "woman") + " (none loaded)");
                    q++;
                    continue;
                }
                string name = Names.For(one.GetComponent<ZNetView>().GetZDO());
                Player.m_localPlayer.TeleportTo(one.transform.position + one.transform.forward * 2f + Vector3.up,
                    Quaternion.LookRotation(-one.transform.forward), false);
                yield return new WaitForSecondsRealtime(3f);
                yield return Talk("villager " + SexName(Voice.SexOf(one.gameObject)), one.gameObject, NpcKind.Villager, name, questions[q]);
                // Only the man slot gets the prompt dump and the cache check, so with no man
                // loaded neither runs.
                if (q == 0)
                {
                    // Prints only the system prompt lines that contain "day" or start with "Rules"
                    // or "- Only"; the match is case-sensitive.
                    Say("PROMPT facts: " + string.Join(" / ", Brain.LastSystem.Split('\n').Where(l => l.Contains("day") || l.StartsWith("Rules") || l.StartsWith("- Only"))));
                    string sentence = ChatLine.LastSaid;
                    int played = Voice.Played;
                    // The same sentence spoken twice: the second play must come from the
                    // sound cache without asking the service for the voice or the clip.
                    Voice.Say(one.gameObject, sentence, Bridge.RoleOf(one.GetComponent<ZNetView>().GetZDO().m_uid), "pilot_cache",
                        NpcKind.Villager, false);
                    // Each play waits up to 30 s for Voice.Played to rise. The counter is read
                    // again between the two plays, so the second wait ends only on the second
                    // play.
                    for (float w = 0f; Voice.Played == played && w < 30f; w += 0.5f) yield return new WaitForSecondsRealtime(0.5f);
                    played = Voice.Played;
                    Voice.Say(one.gameObject, sentence, Bridge.RoleOf(one.GetComponent<ZNetView>().GetZDO().m_uid), "pilot_cache",
                        NpcKind.Villager, false);
                    for (float w = 0f; Voice.Played == played && w < 30f; w += 0.5f) yield return new WaitForSecondsRealtime(0.5f);
                    // The cached flag, time and voice printed here belong to the repeat play.
                    Say("CACHE second play of the same line: cached " + Voice.LastCached + ", made in "
                        + Voice.LastMade.ToString("0.00") + " s, voice " + Voice.LastVoice);
                }
                q++;
            }
        }

        /// <summary>
        /// Tries one trader, one raven and one Dvergr in turn, each after a jump to the nearest
        /// fitting location. A group that cannot be reached adds a reason to Missed, and the
        /// remaining groups still run.
        /// </summary>
        private static IEnumerator Others()
        {
            // Only these three location prefab names count as trader sites.
            List<string> traders = new List<string> { "Vendor_BlackForest", "Hildir_camp", "BogWitch_Camp" };
            if (Nearest(n => traders.Contains(n), out Vector3 trader, out string traderName))
            {
                Say("TRADER going to " + traderName + " at " + trader.ToString("0"));
                yield return Go(trader + new Vector3(4f, 2f, 4f), true);
                Trader close = null;
                float distance = 0f;
                // distance counts seconds waited here, 2 per empty pass, up to 30; the Trader
                // nearest the player is taken as soon as any exists.
                while (close == null && distance < 30f)
                {
                    close = UnityEngine.Object.FindObjectsOfType<Trader>()
                        .OrderBy(t => Vector3.Distance(t.transform.position, Player.m_localPlayer.transform.position))
                        .FirstOrDefault();
                    if (close == null) { yield return new WaitForSecondsRealtime(2f); distance += 2f; }
                }
                // Brain.Talkable decides both whether the trader can be talked to and which
                // NpcKind the talk uses.
                if (close != null && Brain.Talkable(close.gameObject, out NpcKind kind))
                {
                    Player.m_localPlayer.TeleportTo(close.transform.position + close.transform.forward * 2.5f + Vector3.up,
                        Quaternion.LookRotation(-close.transform.forward), false);
                    yield return new WaitForSecondsRealtime(3f);
                    yield return Talk("trader", close.gameObject, kind, Brain.Localized(close.m_name),
                        "Greetings, trader. What do you have for a wanderer with little silver?");
                }
                else Missed.Add("trader (" + traderName + " loaded no talkable trader)");
            }
            else Missed.Add("trader (no trader location in this world)");
            // A raven already loaded is used as is; only when none is loaded does the run jump to
            // the nearest StartTemple and take the raven closest there.
            Raven raven = UnityEngine.Object.FindObjectsOfType<Raven>().FirstOrDefault();
            if (raven == null && Nearest(n => n == "StartTemple", out Vector3 temple, out _))
            {
                yield return Go(temple + new Vector3(3f, 2f, 3f), true);
                raven = UnityEngine.Object.FindObjectsOfType<Raven>().OrderBy(r => Vector3.Distance(r.transform.position,
                    Player.m_localPlayer.transform.position)).FirstOrDefault();
            }
            if (raven != null)
            {
                Player.m_localPlayer.TeleportTo(raven.transform.position + new Vector3(2f, 1f, 2f),
                    Player.m_localPlayer.transform.rotation, false);
                yield return new WaitForSecondsRealtime(3f);
                // The name is Munin or Hugin by m_isMunin. Talk sends through TalkToRaven because
                // of the Raven component, so the name only labels the log.
                yield return Talk("raven", raven.gameObject, NpcKind.Raven, raven.m_isMunin ? "Munin" : "Hugin",
                    "Raven, what should I do next? Where do I find iron?");
            }
            else Missed.Add("raven (none loaded)");
            // Any location whose prefab name contains Dvergr, in any letter case, counts; the
            // landing is 3 m above its centre.
            if (Nearest(n => n.IndexOf("Dvergr", StringComparison.OrdinalIgnoreCase) >= 0, out Vector3 dvergr, out string dvergrName))
            {
                Say("DVERGR going to " + dvergrName + " at " + dvergr.ToString("0"));
                yield return Go(dvergr + new Vector3(0f, 3f, 0f), true);
                // me is read once after the jump and used on every pass below.
                Player me = Player.m_localPlayer;
                Character dwarf = null;
                float distance = 0f;
                while (dwarf == null && distance < 30f)
                {
                    dwarf = Character.GetAllCharacters()
                        .Where(c => c != null && !c.IsDead() && Brain.Talkable(c.gameObject, out NpcKind k) && k == NpcKind.Dvergr)
                        .OrderBy(c => Vector3.Distance(c.transform.position, me.transform.position))
                        .FirstOrDefault();
                    if (dwarf == null) { yield return new WaitForSecondsRealtime(2f); distance += 2f; }
                }
                if (dwarf != null)
                {
                    me.TeleportTo(dwarf.transform.position + dwarf.transform.forward * 2.5f + Vector3.up,
                        Quaternion.LookRotation(-dwarf.transform.forward), false);
                    yield return new WaitForSecondsRealtime(3f);
                    yield return Talk("dvergr", dwarf.gameObject, NpcKind.Dvergr, dwarf.GetHoverName(),
                        "Hail, little smith. What brings your folk to these mists?");
                }
                else
                {
                    // When no talkable Dvergr is found, characters whose prefab names start with
                    // Dverger are counted, so the missed line shows how many were loaded at all.
                    int seen = Character.GetAllCharacters().Count(c => c != null
                        && Utils.GetPrefabName(c.gameObject).StartsWith("Dverger", StringComparison.Ordinal));
                    Missed.Add("dvergr (" + dvergrName + " loaded " + seen + " Dvergr, none peaceful)");
                }
            }
            else Missed.Add("dvergr (no Dvergr location in this world)");
        }
    }
}
