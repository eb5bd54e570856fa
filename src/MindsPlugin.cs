/*
 * Hooks the game with Harmony and runs the village's work in the world. The raven patch adds a
 * talk hint to the raven's hover text. The two store patches read the pending trade before the
 * store acts on it, and pass it to TradeWatch, which packs it and sends it to the server. Hands
 * turns a round's work orders into queued jobs, and each Tick runs a few of them: placing pieces,
 * tending crop slots and repairing. Each spawned object is marked with OwnerKey so ClearAll can
 * find it later. KeyWindow opens on a configured shortcut and writes the typed keys through
 * KeyStore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Minds
{
    // ---- talk: a hover hint on the raven ----

    [HarmonyPatch(typeof(Raven), "GetHoverText")]
    public static class RavenTalkHint
    {
        /// <summary>
        /// As a postfix this runs after the raven builds its hover text, so TalkHint.Add works on
        /// the finished string through the ref parameter.
        /// </summary>
        private static void Postfix(Raven __instance, ref string __result)
        {
            TalkHint.Add(__instance, ref __result);
        }
    }

    // ---- shopping: telling a trader what was bought or sold ----

    [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
    public static class TradeBuyWatch
    {
        /// <summary>
        /// As a prefix this runs before BuySelectedItem, while the store still holds the selection.
        /// The store's private fields and its CanAfford method are reached by name through
        /// Traverse.
        /// </summary>
        private static void Prefix(StoreGui __instance)
        {
            try
            {
                Trader.TradeItem item = Traverse.Create(__instance).Field("m_selectedItem").GetValue<Trader.TradeItem>();
                Trader trader = Traverse.Create(__instance).Field("m_trader").GetValue<Trader>();
                // Nothing is reported when no item is selected, the item has no prefab, or no
                // trader is set.
                if (item?.m_prefab == null || trader == null) return;
                // CanAfford is called with the item as its only argument, so a purchase the player
                // cannot afford is not reported.
                if (!Traverse.Create(__instance).Method("CanAfford", new object[] { item }).GetValue<bool>()) return;

                // The shared item name is sent, not the prefab name, along with the trade entry's
                // stack size. For example, an entry selling 20 arrows reports 20.
                TradeWatch.Send(trader, "bought", item.m_prefab.m_itemData.m_shared.m_name, item.m_stack);
            }
            catch (Exception) { /* never in the way of a trade */ }
        }
    }

    [HarmonyPatch(typeof(StoreGui), "SellItem")]
    public static class TradeSellWatch
    {
        /// <summary>
        /// As a prefix this asks the store which item is sellable before SellItem runs.
        /// </summary>
        private static void Prefix(StoreGui __instance)
        {
            try
            {
                ItemDrop.ItemData sold = Traverse.Create(__instance).Method("GetSellableItem").GetValue<ItemDrop.ItemData>();
                Trader trader = Traverse.Create(__instance).Field("m_trader").GetValue<Trader>();
                if (sold?.m_shared == null || trader == null) return;

                // The count is the stack of the sellable item, so selling a stack of 5 reports 5.
                TradeWatch.Send(trader, "sold", sold.m_shared.m_name, sold.m_stack);
            }
            catch (Exception) { /* never in the way of a trade */ }
        }
    }

    public static class TradeWatch
    {
        /// <summary>
        /// Sends nothing unless trader talk is switched on. The package fields are written in a
        /// fixed order: kind, trader prefab name, "bought" or "sold", item token, count. The server
        /// side must read them in that same order.
        /// </summary>
        public static void Send(Trader trader, string how, string token, int count)
        {
            if (!MindsSettings.TalkOn(NpcKind.Trader)) return;

            ZPackage pkg = new ZPackage();
            pkg.Write("trade");
            pkg.Write(global::Utils.GetPrefabName(trader.gameObject));
            pkg.Write(how);
            // A null token is written as an empty string, so the field is never missing from the
            // package.
            pkg.Write(token ?? "");
            pkg.Write(count);
            Brain.ToServer(Brain.RpcDeed, pkg);
        }
    }
    // ---- hands: the village builds, plants and harvests for real ----

    // What a village piece costs is read off the prefab's own Piece component, once, so the
    // mod cannot get out of date with the game.
    public static class Hands
    {
        /// <summary>
        /// This is the ZDO key for the mark, and it holds the village's key. ClearAll treats any
        /// non-empty value under it as village-made.
        /// </summary>
        public const string OwnerKey = "mpminds_village";
        /// <summary>
        /// This is the radius around a spot within which any piece with a creator id blocks
        /// building or planting.
        /// </summary>
        private const float PlayerGap = 12f;

        /// <summary>
        /// Maps a prefab name to a table of resource item name and amount. Prefabs with no usable
        /// cost are cached as null, so each prefab is looked up once until Reset.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, int>> Costs
            = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);

        /// <summary>
        /// Maps an item name to its recipe. Items with no usable recipe are cached as null.
        /// </summary>
        private static readonly Dictionary<string, Craftable> Recipes
            = new Dictionary<string, Craftable>(StringComparer.Ordinal);

        /// <summary>
        /// Jobs are enqueued by Run and drained by Tick.
        /// </summary>
        private static readonly Queue<Action> Work = new Queue<Action>();
        /// <summary>
        /// This is a shared buffer for Allowed, cleared before each use.
        /// </summary>
        private static readonly List<Piece> Near = new List<Piece>();

        /// <summary>
        /// These counters are only ever increased here; Reset does not clear them.
        /// </summary>
        public static int Placed;
        public static int Planted;
        public static int Harvests;

        /// <summary>
        /// Empties both caches and drops any jobs still queued without running them.
        /// </summary>
        public static void Reset()
        {
            Costs.Clear();
            Recipes.Clear();
            Work.Clear();
        }

        /// <summary>
        /// The check done++ &lt; 2 lets done be 0 and then 1 through, so each call runs at most two
        /// jobs. A job that throws is logged, not retried, and still counts toward the two.
        /// </summary>
        public static void Tick()
        {
            int done = 0;
            while (Work.Count > 0 && done++ < 2)
            {
                try { Work.Dequeue()(); }
                catch (Exception e) { Plugin.Log.LogWarning("Living Minds: a village job tripped up: " + e.Message); }
            }
        }

        /// <summary>
        /// Amounts for the same resource are added together, so requirements of Wood 2 and Wood 3
        /// give Wood 5. Null is returned, and cached, when the scene is not ready, the prefab is
        /// unknown, it has no Piece, or its resource list is empty. A call made before the scene
        /// exists therefore keeps returning null until Reset.
        /// </summary>
        public static Dictionary<string, int> CostOf(string prefab)
        {
            if (Costs.TryGetValue(prefab, out Dictionary<string, int> known)) return known;

            GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Piece piece = obj != null ? obj.GetComponent<Piece>() : null;

            Dictionary<string, int> cost = null;
            if (piece != null && piece.m_resources != null && piece.m_resources.Length > 0)
            {
                cost = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var req in piece.m_resources)
                {
                    // Requirements with no resource item or a non-positive amount add nothing.
                    if (req?.m_resItem == null || req.m_amount <= 0) continue;
                    string name = req.m_resItem.gameObject.name;
                    if (cost.TryGetValue(name, out int have)) cost[name] = have + req.m_amount;
                    else cost[name] = req.m_amount;
                }
            }

            Costs[prefab] = cost;
            return cost;
        }

        // Recipes are found by the item they make; an item without one is remembered as null.
        public static Craftable RecipeOf(string item)
        {
            // Only the first enabled recipe that makes the item and needs station level 1 or less
            // is taken. The amount made is at least 1, and the station is its prefab name, or
            // empty when none is needed. Unlike CostOf, a repeated resource here overwrites the
            // earlier amount instead of adding to it.
            if (Recipes.TryGetValue(item, out Craftable known)) return known;

            Craftable made = null;
            if (ObjectDB.instance != null)
            {
                foreach (Recipe r in ObjectDB.instance.m_recipes)
                {
                    if (r == null || !r.m_enabled || r.m_item == null) continue;
                    if (r.m_item.gameObject.name != item) continue;
                    // A recipe needing a higher station level is passed over, and a later recipe
                    // for the same item may still be chosen.
                    if (r.m_minStationLevel > 1) continue;

                    made = new Craftable
                    {
                        Item = item,
                        Amount = Math.Max(1, r.m_amount),
                        Station = r.m_craftingStation != null
                            ? global::Utils.GetPrefabName(r.m_craftingStation.gameObject) : ""
                    };
                    foreach (Piece.Requirement req in r.m_resources)
                    {
                        if (req?.m_resItem == null || req.m_amount <= 0) continue;
                        made.Cost[req.m_resItem.gameObject.name] = req.m_amount;
                    }
                    break;
                }
            }

            Recipes[item] = made;
            return made;
        }

        /// <summary>
        /// Falls back to the prefab name itself when the item database, the prefab or its ItemDrop
        /// is missing.
        /// </summary>
        public static string ItemToken(string item)
        {
            GameObject obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : item;
        }

        public static bool Loaded(VillageMind mind)
        {
            // Only the zone under the village centre is checked; the height is irrelevant, so it
            // is set to 0.
            return ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(new Vector3(mind.X, 0f, mind.Z));
        }

        // Work orders only turn into jobs while the village's zone is loaded; pieces that
        // cannot be built hand their cost back to the village.
        public static List<News> Run(RoundInput input, RoundResult result)
        {
            List<News> told = new List<News>();
            VillageMind mind = input.Village;
            // Loading is checked once per round, and every order in it follows that one answer.
            bool loaded = Loaded(mind);

            foreach (WorkOrder order in result.Orders)
            {
                switch (order.Kind)
                {
                    case "build":
                    {
                        foreach (PiecePlan one in order.Pieces)
                        {
                            // In an unloaded zone each planned piece's cost goes straight back to
                            // the village, and nothing is queued for it.
                            if (!loaded)
                            {
                                mind.Give(CostOf(one.Prefab));
                                continue;
                            }
                            // Each queued lambda captures its own plan and the round's input.
                            Work.Enqueue(() => Put(input, one));
                        }
                        break;
                    }
                    case "farm":
                    {
                        // Farm and repair orders in an unloaded zone are dropped, and nothing is
                        // handed back for them.
                        if (!loaded) break;
                        // The fields are copied into a list when the job is queued, so later
                        // changes to the order's collection do not change which slots the job
                        // visits.
                        List<CropSlot> slots = order.Fields.ToList();
                        string npc = order.Npc;
                        Work.Enqueue(() => Farm(input, slots, npc));
                        break;
                    }
                    case "repair":
                    {
                        if (loaded) Work.Enqueue(() => Repair(mind, input.Day));
                        break;
                    }
                }
            }
            return told;
        }

        private static bool Allowed(VillageMind mind, Vector3 at, float maxSize, out string why)
        {
            why = "";
            // Checks run in order, and the first failure sets why. Distance is horizontal only:
            // with maxSize 40, a spot 41 units from the centre fails as outside the village.
            if (global::Utils.DistanceXZ(at, new Vector3(mind.X, 0f, mind.Z)) > maxSize)
            {
                why = "outside the village";
                return false;
            }

            // Every ward in the scene is scanned on each call. A spot within a ward's radius plus
            // 2 is refused.
            foreach (PrivateArea ward in UnityEngine.Object.FindObjectsOfType<PrivateArea>())
            {
                if (ward != null && global::Utils.DistanceXZ(ward.transform.position, at) <= ward.m_radius + 2f)
                {
                    why = "inside a ward";
                    return false;
                }
            }

            Near.Clear();
            Piece.GetAllPiecesInRadius(at, PlayerGap, Near);
            foreach (Piece piece in Near)
            {
                // Any piece with a nonzero creator id within PlayerGap blocks the spot.
                if (piece != null && piece.GetCreator() != 0L)
                {
                    why = "too near a player building";
                    return false;
                }
            }
            return true;
        }

        private static void Put(RoundInput input, PiecePlan plan)
        {
            VillageMind mind = input.Village;
            Dictionary<string, int> cost = CostOf(plan.Prefab);

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(plan.Prefab) : null;
            Vector3 pos = new Vector3(plan.X, 0f, plan.Z);
            // Y in the plan is an offset above the ground under X and Z.
            pos.y = ZoneSystem.instance.GetGroundHeight(pos) + plan.Y;

            string why = "";
            // Both an unknown prefab and a refused spot take the same refusal path, and the
            // village is saved through Store.Keep. The log names which reason applied.
            if (prefab == null || !Allowed(mind, pos, input.MaxSize, out why))
            {
                Round.Refused(mind, plan, cost);
                Store.Keep(mind);
                Plugin.Log.LogInfo("Living Minds: " + mind.Name + " did not put up " + plan.Prefab + ": "
                    + (prefab == null ? "no such piece" : why) + ". The cost went back to the stores.");
                return;
            }

            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, plan.Yaw, 0f));
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            // An object without a valid network view is treated as a refusal; it gets no mark and
            // is not counted.
            if (view == null || !view.IsValid())
            {
                Round.Refused(mind, plan, cost);
                Store.Keep(mind);
                return;
            }
            // This mark is what ClearAll later searches for.
            view.GetZDO().Set(OwnerKey, mind.Key);
            Placed++;

            News told = Round.Placed(mind, plan, input.Day);
            Store.Keep(mind);
            Plugin.Log.LogInfo("Living Minds: " + mind.Name + " put up " + plan.Prefab + " at " + pos.ToString("0.0") + ".");

            // Round.Placed may return no news. When it does return some, it is stored as a rumour
            // and broadcast only if the chronicle setting is on.
            if (told != null)
            {
                Store.Rumour(mind.Name, Society.English(told), input.Day);
                if (MindsSettings.Chronicle.Value) Society.Broadcast(mind, told);
            }
        }

        /// <summary>
        /// Maps a crop name to a sapling prefab. Any other crop gives an empty name, and when the
        /// prefab lookup then finds nothing, Farm treats the slot as unplanted.
        /// </summary>
        private static string SaplingOf(string seed)
        {
            switch (seed)
            {
                case "CarrotSeeds": return "sapling_carrot";
                case "Carrot": return "sapling_seedcarrot";
                case "TurnipSeeds": return "sapling_turnip";
                case "Turnip": return "sapling_seedturnip";
                case "OnionSeeds": return "sapling_onion";
            }
            return "";
        }

        private static void Farm(RoundInput input, List<CropSlot> slots, string npc)
        {
            VillageMind mind = input.Village;

            // The cultivate terrain op is fetched once per job and used to till under every new
            // sapling. If it is missing, saplings are planted without tilling.
            TerrainOp tilled = null;
            if (ObjectDB.instance != null && ObjectDB.instance.TryGetTerrainOp("cultivate_v2", out TerrainOp cultivate))
                tilled = cultivate;

            foreach (CropSlot slot in slots)
            {
                Vector3 pos = new Vector3(slot.X, 0f, slot.Z);
                pos.y = ZoneSystem.instance.GetGroundHeight(pos);

                // Each slot is handled in four ways, in order: harvest a ripe pickable, leave a
                // growing plant, clear a slot whose crop is gone, or plant.
                Pickable ripe = Find<Pickable>(pos);
                // Harvest needs a pickable with no respawn time and a slot planted on an earlier
                // day than today. A crop planted today is therefore left standing.
                if (ripe != null && ripe.m_respawnTimeMinutes <= 0f && slot.Day < input.Day)
                {
                    ZNetView ripeView = ripe.GetComponent<ZNetView>();
                    if (ripeView != null && ripeView.IsValid() && ripe.m_itemPrefab != null)
                    {
                        string item = ripe.m_itemPrefab.name;
                        int amount = Math.Max(1, ripe.m_amount);
                        // Ownership is claimed before the pickable is destroyed through the scene.
                        ripeView.ClaimOwnership();
                        ZNetScene.instance.Destroy(ripe.gameObject);
                        Round.Harvested(mind, slot, item, ItemToken(item), amount, "", 0, npc, input.Day);
                        Harvests++;

                        // The newest chronicle entry is broadcast and rumoured. With an empty
                        // chronicle, the rumour text is empty.
                        News said = mind.Chronicle.LastOrDefault();
                        if (said != null && MindsSettings.Chronicle.Value) Society.Broadcast(mind, said);
                        Store.Rumour(mind.Name, said != null ? Society.English(said) : "", input.Day);
                    }
                    // A ripe pickable whose view is not valid is skipped without being harvested
                    // or replanted.
                    continue;
                }

                if (Find<Plant>(pos) != null) continue;

                // The crop is treated as gone when there is no pickable, no plant, and a day
                // before today. For example, Day 5 on day 7 clears the slot to Day -1. Planting
                // below happens only when slot.Day is today or later.
                if (slot.Day < input.Day) { slot.Planted = false; slot.Crop = ""; slot.Day = -1; continue; }

                GameObject sapling = ZNetScene.instance.GetPrefab(SaplingOf(slot.Crop));
                string why;
                if (sapling == null || !Allowed(mind, pos, input.MaxSize, out why))
                {
                    Round.Unplanted(mind, slot);
                    continue;
                }

                if (tilled != null) UnityEngine.Object.Instantiate(tilled.gameObject, pos, Quaternion.identity);
                // Yaw comes from X: X 10 gives 370 % 360 = 10 degrees. C# % keeps the sign, so X
                // -10 gives -10.
                GameObject go = UnityEngine.Object.Instantiate(sapling, pos, Quaternion.Euler(0f, (slot.X * 37f) % 360f, 0f));
                ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
                // A sapling whose view is not valid stays in the world but is neither marked nor
                // counted.
                if (view != null && view.IsValid())
                {
                    view.GetZDO().Set(OwnerKey, mind.Key);
                    Planted++;
                }
            }
            // The village is saved once after all slots are done, not once per slot.
            Store.Keep(mind);
        }

        private static T Find<T>(Vector3 at) where T : Component
        {
            // The sphere has radius 0.9 and sits half a unit above the point. The first collider
            // with a T on itself or a parent wins, in whatever order Physics returns them.
            foreach (Collider c in Physics.OverlapSphere(at + Vector3.up * 0.5f, 0.9f))
            {
                var hit = c != null ? c.GetComponentInParent<T>() : null;
                if (hit != null) return hit;
            }
            return null;
        }

        private static void Repair(VillageMind mind, int day)
        {
            // The copy protects the loop from changes to mind.Built made while it runs.
            var built = new List<PiecePlan>(mind.Built);
            int mended = 0;
            foreach (PiecePlan plan in built)
            {
                if (!plan.Placed) continue;
                Vector3 pos = new Vector3(plan.X, ZoneSystem.instance.GetGroundHeight(new Vector3(plan.X, 0f, plan.Z)) + plan.Y, plan.Z);
                WearNTear wear = Find<WearNTear>(pos);
                // Pieces at 99% health or more are skipped.
                if (wear == null || wear.GetHealthPercentage() >= 0.99f) continue;
                // Only repairs that report success are counted. For example, with three damaged
                // pieces of which two repair, the news carries "2".
                if (wear.Repair()) mended++;
            }
            // No news is told and nothing is saved when nothing was mended.
            if (mended <= 0) return;
            // The invariant culture keeps the number's text the same whatever the machine's
            // locale.
            News told = new News(day, "minds_chr_repair", mind.Name, mended.ToString(System.Globalization.CultureInfo.InvariantCulture));
            mind.Tell(told);
            Store.Keep(mind);
        }

        // Take back everything the villages put in the world: any blueprint piece or sapling
        // whose ZDO carries the mark goes.
        public static int ClearAll()
        {
            // Without a ZDO manager this returns 0, and village records are left untouched.
            if (ZDOMan.instance == null) return 0;

            // Candidate prefabs are every blueprint piece plus the five saplings. The set removes
            // duplicates, so each prefab is scanned once.
            var prefabs = new HashSet<string>(StringComparer.Ordinal);
            foreach (Blueprint plan in Blueprint.All.Values)
            {
                foreach (PiecePlan piece in plan.Pieces) prefabs.Add(piece.Prefab);
            }
            foreach (string sapling in new[] { "sapling_carrot", "sapling_seedcarrot", "sapling_turnip", "sapling_seedturnip", "sapling_onion" })
                prefabs.Add(sapling);

            int gone = 0;
            foreach (string prefab in prefabs)
            {
                List<ZDO> found = new List<ZDO>();
                int start = 0;
                // The iterative search is called until it reports true, at most 10001 times. Found
                // ZDOs collect in found, and start carries the position between calls.
                for (int scan = 0; scan <= 10000 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref start); scan++) { }

                foreach (ZDO zdo in found)
                {
                    // ZDOs without the village mark are skipped, so only marked objects are
                    // destroyed.
                    if (zdo.GetString(OwnerKey, "").Length == 0) continue;
                    ZDOMan.instance.DestroyZDO(zdo);
                    gone++;
                }
            }

            // Iterating over a copy lets Store.Keep run inside the loop. Each village forgets its
            // built pieces and workbench, and its raised list keeps only "field" entries.
            foreach (VillageMind mind in new List<VillageMind>(Store.LoadedVillages))
            {
                mind.Built.Clear();
                mind.Raised.RemoveAll(r => r != "field");
                mind.HasWorkbench = false;
                Store.Keep(mind);
            }
            // All stores are saved once at the end, after every village has been updated.
            Store.SaveAll();
            return gone;
        }
    }
    // ---- the keys window: type an API key in the game ----

    public static class KeyWindow
    {
        /// <summary>
        /// A non-null panel is the whole open state; IsOpen reads only this field.
        /// </summary>
        private static GameObject _panel;
        private static UnityEngine.UI.InputField _chat;
        private static UnityEngine.UI.InputField _voice;
        private static UnityEngine.UI.Text _status;

        public static bool IsOpen { get { return _panel != null; } }

        public static void Tick()
        {
            // While the panel is open, Escape or losing the local player closes it, Enter saves,
            // and the shortcut is not checked.
            if (_panel != null)
            {
                if (Input.GetKeyDown(KeyCode.Escape) || Player.m_localPlayer == null) { Close(); return; }
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) Save();
                return;
            }

            if (Player.m_localPlayer == null || MindsSettings.KeyWindowKey == null) return;
            KeyboardShortcut shortcut = MindsSettings.KeyWindowKey.Value;
            // An unbound shortcut, with main key None, never opens the window.
            if (shortcut.MainKey == KeyCode.None || !shortcut.IsDown()) return;
            if (Blocked()) return;

            Open();
        }

        // Something else already has a claim on the keyboard.
        private static bool Blocked()
        {
            // If any of these holds when the shortcut is pressed, the press is ignored rather than
            // queued.
            bool talking = Chat.instance != null && Chat.instance.HasFocus();
            return talking || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
                || InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen()
                || Bridge.VillageTalkOpen || GUIManager.IsHeadless() || ChatLine.IsOpen;
        }

        private static void Open()
        {
            GUIManager gui = GUIManager.Instance;
            // Without the GUI manager or its front canvas, no panel is made and IsOpen stays
            // false.
            if (gui == null || GUIManager.CustomGUIFront == null) return;

            Vector2 middle = new Vector2(0.5f, 0.5f);
            Vector2 top = new Vector2(0.5f, 1f);
            Vector2 bottom = new Vector2(0.5f, 0f);

            // The panel is a 680 by 250 plank centred on screen. The title sits 24 units below its
            // top, the two fields at 78 and 124, and the status and hint 46 and 18 above its
            // bottom.
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                middle, middle, new Vector2(0f, 0f), 680f, 250f, false);

            Label(gui.CreateText(TextApi.T("minds_key_title"), _panel.transform, top, top,
                new Vector2(0f, -24f), gui.NorseBold, 22, gui.ValheimOrange, true, Color.black, 640f, 30f, false), TextAnchor.MiddleCenter);

            // Password fields hide what is typed.
            GameObject chatField = gui.CreateInputField(_panel.transform, top, top, new Vector2(0f, -78f),
                UnityEngine.UI.InputField.ContentType.Password, TextApi.T("minds_key_chat_ph"), 16, 620f, 34f);
            GameObject voiceField = gui.CreateInputField(_panel.transform, top, top, new Vector2(0f, -124f),
                UnityEngine.UI.InputField.ContentType.Password, TextApi.T("minds_key_voice_ph"), 16, 620f, 34f);

            _chat = chatField != null ? chatField.GetComponent<UnityEngine.UI.InputField>() : null;
            _voice = voiceField != null ? voiceField.GetComponent<UnityEngine.UI.InputField>() : null;
            if (_chat != null)
            {
                // The chat field is limited to 300 characters and takes focus, so typing goes
                // there first.
                _chat.characterLimit = 300;
                _chat.ActivateInputField();
                _chat.Select();
            }
            if (_voice != null) _voice.characterLimit = 300;

            // Status sits near the bottom edge of the plank.
            _status = Label(gui.CreateText(TextApi.T("minds_key_note"), _panel.transform, bottom, bottom,
                new Vector2(0f, 46f), gui.AveriaSerif, 14, gui.ValheimBeige, true, Color.black, 640f, 24f, false), TextAnchor.MiddleCenter);

            Label(gui.CreateText(TextApi.T("minds_key_hint"), _panel.transform, bottom, bottom,
                new Vector2(0f, 18f), gui.AveriaSerif, 13, gui.ValheimBeige, true, Color.black, 640f, 22f, false), TextAnchor.MiddleCenter);

            PanelApi.Fit(_panel.transform as RectTransform, new Vector2(680f, 250f));

            // Game input is blocked while the window is up; Close releases it.
            GUIManager.BlockInput(true);
        }

        private static UnityEngine.UI.Text Label(GameObject made, TextAnchor anchor)
        {
            // A made object without a Text yields null, and the layout steps are skipped for it.
            UnityEngine.UI.Text text = made != null ? made.GetComponent<UnityEngine.UI.Text>() : null;
            if (text != null)
            {
                text.alignment = anchor;
                // Long lines wrap, and any overflow past the label height is cut off.
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.verticalOverflow = VerticalWrapMode.Truncate;
            }
            return text;
        }

        private static void Save()
        {
            string path = KeyStore.DefaultPath();
            bool saved = false;
            bool failed = false;

            // Both fields are always tried, even if the first one fails.
            saved |= Put(_chat, path, KeyStore.Chat, ref failed);
            saved |= Put(_voice, path, KeyStore.VoiceName, ref failed);

            // A failure and an empty pair both show the same "none" text; any successful write
            // with no failure shows "saved".
            if (_status != null) _status.text = failed ? TextApi.T("minds_key_none") : saved ? TextApi.T("minds_key_saved") : TextApi.T("minds_key_none");
            // The window closes only when at least one key was written and none failed. For
            // example, a chat key written with the voice field left blank closes it.
            if (saved && !failed) Close();
        }

        private static bool Put(UnityEngine.UI.InputField field, string path, string name, ref bool failed)
        {
            if (field == null) return false;
            // Surrounding spaces are trimmed, and a blank field writes nothing and is not a
            // failure.
            string key = field.text.Trim();
            if (key.Length == 0) return false;

            // A failed write sets failed and leaves the text in the field.
            if (!KeyStore.Set(path, name, key)) { failed = true; return false; }
            // A saved key is cleared from its field.
            field.text = "";
            return true;
        }

        public static void Close()
        {
            // Input is unblocked only if a panel existed, matching the block made in Open. Calling
            // Close while already closed just resets the references.
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                GUIManager.BlockInput(false);
            }
            _panel = null;
            _chat = null;
            _voice = null;
            _status = null;
        }
    }
}
