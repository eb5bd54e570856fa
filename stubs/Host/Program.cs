/*
 * The start example: does the host's part for Living Minds on this machine, no more. It starts the
 * service stand-in on a free loopback port, writes the add-on's own config file so the add-on
 * uses it, builds a small stand-in world (a village with its folk, a trader, a raven, a companion
 * and a greydwarf near the player), creates the Plugin the way the loader does and ticks it at
 * 20 frames a second. Each line on standard input acts as the player:
 *   key Alt+T | key Alt+K | key Enter | key Esc    press keys for one frame
 *   type <words>          fill the focused input field (the talk line or the key window)
 *   cmd <console line>    run a console command, e.g. cmd minds_memory
 *   hover <name>          print the hover text of someone near
 *   buy | sell            trade with the trader
 *   pick                  pick the nearest crop
 *   hit <name> <damage> | kill <name> | die     fight
 *   go <x> <z>            walk to a place
 *   hours <n>             let n game hours pass (villages plan their days)
 *   wait <seconds>        keep ticking for that long (replies arrive meanwhile)
 *   pilot <suite>         run a test-pilot suite: minds, mindsfix or mindstalk
 *   leave                 leave the world (saves and flushes)
 *   quit                  end the program (the plugin's OnDestroy saves)
 * Usage: dotnet run --project stubs/Host [-- <BepInEx folder>]
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using MidgardPlus.Content;
using MidgardPlus.Minds;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    const float Frame = 0.05f;
    static Player me;
    static GameObject manager;

    static void Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : "BepInEx");
        var lines = new BlockingCollection<string>();
        new Thread(() => { string line; while ((line = System.Console.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        while (true)
        {
            Tick();
            if (lines.TryTake(out string line, (int)(Frame * 1000)))
            {
                // A " #" starts a comment, as in the README's example.
                int comment = line.IndexOf(" #", StringComparison.Ordinal);
                if (!Act((comment >= 0 ? line.Substring(0, comment) : line).Trim())) break;
            }
            else if (lines.IsCompleted) break;
        }
        UnityEngine.Object.Destroy(manager);
        Debug.Log("Host: goodbye");
    }

    /// <summary>Starts the stand-in service, writes the config, builds the world and loads the add-on.</summary>
    public static string Start(string root)
    {
        Paths.BepInExRootPath = Path.GetFullPath(root);
        int port = FreePort();
        ServiceStandIn.StandIn.Start(port);
        // The fix and talk suites of the test pilot call the local default port of their own.
        try { ServiceStandIn.StandIn.Start(11434); } catch (HttpListenerException) { Debug.Log("Host: port 11434 is taken, the pilot's fix and talk suites will not reach the stand-in"); }
        string endpoint = "http://127.0.0.1:" + port + "/v1";
        WriteConfig(endpoint);
        // The test pilot reads its service from these two.
        Environment.SetEnvironmentVariable("MINDS_PILOT_ENDPOINT", endpoint);
        Environment.SetEnvironmentVariable("MINDS_PILOT_MODEL", "stand-in");
        BuildWorld();
        manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Plugin>();
        Debug.Log("Host: the world is up, the service stand-in answers at " + endpoint);
        return endpoint;
    }

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Turns on what a run needs and points the add-on's service and voice at this run's stand-in.</summary>
    static void WriteConfig(string endpoint)
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        string file = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        if (File.Exists(file))
        {
            // An earlier run's file keeps the user's settings; only the stand-in's port is new.
            var config = new BepInEx.Configuration.ConfigFile(file, false);
            config.Bind("Living Minds - Service", "Endpoint", "").Value = endpoint;
            config.Bind("Living Minds - Voice", "Voice service endpoint", "").Value = endpoint;
            return;
        }
        File.WriteAllLines(file, new[]
        {
            "[Living Minds]", "Living Minds = true", "Talk with village folk = true", "Talk with companions = true",
            "Talk with traders = true", "Talk with the ravens = true",
            "[Living Minds - Society]", "Villages plan their days = true", "Village chronicle = true",
            "Villages farm = true", "Villages craft = true", "Villages build = true",
            "[Living Minds - Rivals]", "Rivals = true", "Rise chance = 100",
            "[Living Minds - Service]", "Service = OpenAI compatible", "Endpoint = " + endpoint, "Model = stand-in", "Stream replies = true",
            "[Living Minds - Voice]", "Voices = false", "Voice source = OpenAI compatible", "Voice service endpoint = " + endpoint,
        });
    }

    public static void Tick()
    {
        if (ZNet.instance != null) ZNet.instance.m_time += Frame;
        Frames.Step(Frame);
        MidgardPlus.Api.MidgardApi.RaiseTick(Frame);
        UnityEngine.Input.Down.Clear();
    }

    /// <summary>One typed line, as the player; false ends the program.</summary>
    public static bool Act(string line)
    {
        string[] word = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string rest = word.Length > 1 ? word[1] : "";
        switch (word.Length > 0 ? word[0] : "")
        {
            case "key":
                foreach (string name in rest.Split('+'))
                    UnityEngine.Input.Down.Add(name switch { "Alt" => KeyCode.LeftAlt, "Enter" => KeyCode.Return, "Esc" => KeyCode.Escape, _ => Enum.Parse<KeyCode>(name, true) });
                if (UnityEngine.Input.Down.Contains(KeyCode.Escape)) VillageTalk.IsOpen = false;
                break;
            case "type":
                var fields = UnityEngine.Object.FindObjectsOfType<InputField>();
                var field = fields.FirstOrDefault(f => f.isFocused) ?? fields.FirstOrDefault();
                if (field != null) field.text = rest; else Debug.Log("Host: no input field is open");
                break;
            case "cmd": global::Console.instance.TryRunCommand(rest); break;
            case "hover":
                var thing = Named(rest);
                Debug.Log("Host: hover shows " + (thing?.GetComponent<Character>()?.GetHoverText() ?? thing?.GetComponent<Trader>()?.GetHoverText() ?? thing?.GetComponent<Raven>()?.GetHoverText() ?? "nothing"));
                break;
            case "buy": case "sell":
                var trader = UnityEngine.Object.FindObjectsOfType<Trader>().First();
                if (trader.Interact(me, false, false))
                {
                    if (word[0] == "buy") StoreGui.instance.BuySelectedItem(); else StoreGui.instance.SellItem();
                    StoreGui.instance.Hide();
                }
                Debug.Log("Host: coins " + StoreGui.instance.m_coins + ", carrying " + string.Join(", ", me.GetInventory().GetAllItems().Select(i => Localization.instance.Localize(i.m_shared.m_name) + " x" + i.m_stack)));
                break;
            case "pick":
                var crop = UnityEngine.Object.FindObjectsOfType<Pickable>().OrderBy(p => Vector3.Distance(p.transform.position, me.transform.position)).FirstOrDefault();
                Debug.Log("Host: " + (crop != null && crop.Interact(me, false, false) ? "picked " + crop.m_itemPrefab.name : "nothing to pick"));
                break;
            case "hit": case "kill":
                string[] hit = rest.Split(' ');
                var target = Named(hit[0])?.GetComponent<Character>();
                if (target == null) break;
                target.Damage(Blow(me, word[0] == "kill" ? 10000f : hit.Length > 1 ? float.Parse(hit[1]) : 10f));
                if (target.IsDead() && Utils.GetPrefabName(target.gameObject) == Village.VillagerPrefab)
                    Village.KilledVillager(me.GetZDOID(), me.GetPlayerID().ToString(), Village.VillagerPrefab);
                break;
            case "die":
                me.Damage(Blow(Character.GetAllCharacters().FirstOrDefault(c => c.m_faction == Character.Faction.ForestMonsters), 10000f));
                Respawn(Vector3.zero);
                break;
            case "go": string[] at = rest.Split(' '); me.transform.position = new Vector3(float.Parse(at[0]), 0f, float.Parse(at[1])); break;
            case "hours":
                ZNet.instance.m_time += float.Parse(rest) * EnvMan.instance.m_dayLengthSec / 24f;
                Grow();
                break;
            case "wait":
                var until = DateTime.UtcNow.AddSeconds(float.Parse(rest));
                while (DateTime.UtcNow < until) { Tick(); Thread.Sleep((int)(Frame * 1000)); }
                break;
            case "pilot": if (!TestPilot.Run(rest)) Debug.Log("Host: no suite " + rest); break;
            case "leave":
                ZNet.instance = null; ZNetScene.instance = null; ZRoutedRpc.instance = null;
                MidgardPlus.Api.MidgardApi.RaiseWorldLeft();
                break;
            case "quit": return false;
            case "": break;
            default: Debug.Log("Host: unknown line " + line); break;
        }
        return true;
    }

    static HitData Blow(Character from, float damage)
    {
        var hit = new HitData { m_point = me.transform.position };
        hit.m_damage.m_slash = damage;
        hit.SetAttacker(from);
        return hit;
    }

    static GameObject Named(string name) =>
        UnityEngine.Object.FindObjectsOfType<Character>().Select(c => (c.gameObject, Name: c.GetHoverName()))
            .Concat(UnityEngine.Object.FindObjectsOfType<Trader>().Select(t => (t.gameObject, Name: Localization.instance.Localize(t.m_name))))
            .Concat(UnityEngine.Object.FindObjectsOfType<Raven>().Select(r => (r.gameObject, Name: r.GetHoverText())))
            .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Utils.GetPrefabName(p.gameObject), name, StringComparison.OrdinalIgnoreCase)).gameObject;

    /// <summary>The game's own growth: once hours pass, every sapling is a ripe crop.</summary>
    static void Grow()
    {
        foreach (var plant in UnityEngine.Object.FindObjectsOfType<Plant>())
        {
            var ripe = ZNetScene.instance?.GetPrefab("Pickable_" + Utils.GetPrefabName(plant.gameObject).Split('_').Last());
            if (ripe == null) continue;
            Spawn(ripe, plant.transform.position);
            ZNetScene.instance.Destroy(plant.gameObject);
        }
    }

    /// <summary>The player wakes at a spot, as after joining or dying.</summary>
    static void Respawn(Vector3 at)
    {
        if (me != null) ZNetScene.instance.Destroy(me.gameObject);
        var player = new GameObject("Player");
        player.transform.position = at;
        player.AddComponent<ZNetView>();
        me = player.AddComponent<Player>();
        me.m_playerName = "Ragna";
        Player.m_localPlayer = me;
        me.GetInventory().GetAllItems().Add(new ItemDrop.ItemData { m_shared = { m_name = "$item_wood" }, m_stack = 5 });
    }

    static GameObject Spawn(GameObject prefab, Vector3 at) => UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);

    /// <summary>A prefab the scene knows, with the components the game gives it.</summary>
    static GameObject Prefab(string name, bool net = true)
    {
        var go = GameObject.Prefab(name);
        if (net) go.AddComponent<ZNetView>();
        ZNetScene.instance.m_prefabs.Add(go);
        return go;
    }

    static ItemDrop Item(string name, string shown)
    {
        var go = GameObject.Prefab(name);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_dropPrefab = go;
        Localization.instance.m_words["item_" + name.ToLowerInvariant()] = shown;
        ObjectDB.instance.m_items.Add(go);
        ZNetScene.instance.m_prefabs.Add(go);
        return drop;
    }

    static Piece.Requirement[] Cost(params (ItemDrop Item, int Amount)[] parts) =>
        parts.Select(p => new Piece.Requirement { m_resItem = p.Item, m_amount = p.Amount }).ToArray();

    static Character Folk<T>(string prefab, string name, Vector3 at) where T : Character, new()
    {
        var go = new GameObject(prefab);
        go.transform.position = at;
        go.AddComponent<ZNetView>();
        var character = go.AddComponent<T>();
        character.m_name = name;
        return character;
    }

    static void BuildWorld()
    {
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        ZNetScene.instance = UnityEngine.Object.FindObjectsOfType<ZNetScene>()[0];
        ZNet.instance = new GameObject("_Net").AddComponent<ZNet>();
        ZNet.instance.m_world = new World { m_name = "Midgard" };
        ZNet.instance.m_time = 2000.0;
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZoneSystem.instance = new GameObject("_Zones").AddComponent<ZoneSystem>();
        ZoneSystem.instance.m_globalKeys.Add("defeated_eikthyr");
        EnvMan.instance = new GameObject("_Env").AddComponent<EnvMan>();
        ObjectDB.instance = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        WorldGenerator.instance = new WorldGenerator();
        RandEventSystem.instance = new GameObject("_Events").AddComponent<RandEventSystem>();
        GameCamera.instance = new GameObject("_Camera").AddComponent<GameCamera>();
        AudioMan.instance = new GameObject("_Audio").AddComponent<AudioMan>();
        StoreGui.instance = new GameObject("_Store").AddComponent<StoreGui>();
        Chat.instance = new GameObject("_Chat").AddComponent<Chat>();
        global::Console.instance = new GameObject("_Console").AddComponent<global::Console>();
        // The server's own player is its admin.
        MidgardPlus.Api.SettingsApi.Admins.Add(ZNet.GetUID());
        MidgardPlus.Api.SettingsApi.LocalIsAdmin = true;
        Jotunn.Managers.GUIManager.Instance = new Jotunn.Managers.GUIManager();
        Jotunn.Managers.GUIManager.CustomGUIFront = new GameObject("CustomGUIFront");

        // Items, recipes, pieces and crops, as the game's databases hold them.
        ItemDrop wood = Item("Wood", "Wood"), stone = Item("Stone", "Stone"), resin = Item("Resin", "Resin");
        Item("Raspberry", "Raspberries");
        foreach (string crop in new[] { "Carrot", "Turnip", "Onion" })
        {
            Item(crop + "Seeds", crop + " seeds");
            var ripe = Prefab("Pickable_" + crop.ToLowerInvariant());
            ripe.AddComponent<Collider>();
            ripe.AddComponent<Pickable>().m_itemPrefab = Item(crop, crop + "s").gameObject;
            var sapling = Prefab("sapling_" + crop.ToLowerInvariant());
            sapling.AddComponent<Collider>();
            sapling.AddComponent<Plant>();
        }
        Prefab("cultivate_v2", false).AddComponent<TerrainOp>();
        var bench = Prefab("piece_workbench");
        foreach (var (name, cost) in new[] { ("piece_workbench", 10), ("piece_chest_wood", 10), ("wood_fence", 1), ("wood_floor", 2), ("wood_wall_half", 2) })
        {
            var piece = name == "piece_workbench" ? bench : Prefab(name);
            piece.AddComponent<Collider>();
            piece.AddComponent<WearNTear>();
            piece.AddComponent<Piece>().m_resources = Cost((wood, cost));
        }
        var station = bench.AddComponent<CraftingStation>();
        foreach (var (name, shown, cost) in new[] { ("Club", "Club", Cost((wood, 6))), ("AxeStone", "Stone axe", Cost((wood, 5), (stone, 4))),
            ("Torch", "Torch", Cost((wood, 1), (resin, 2))), ("Hammer", "Hammer", Cost((wood, 3), (stone, 2))), ("Hoe", "Hoe", Cost((wood, 5), (stone, 2))) })
            ObjectDB.instance.m_recipes.Add(new Recipe { m_item = Item(name, shown), m_craftingStation = station, m_resources = cost });

        // The creatures and folk prefabs the add-on looks up by name.
        var trophy = Item("TrophyGreydwarf", "Greydwarf trophy");
        var greydwarf = Prefab("Greydwarf");
        var beast = greydwarf.AddComponent<Humanoid>();
        beast.m_name = "Greydwarf"; beast.m_faction = Character.Faction.ForestMonsters; beast.m_health = 40f;
        greydwarf.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy.gameObject });
        var haldor = Prefab("Haldor");
        var wares = haldor.AddComponent<Trader>();
        wares.m_name = "$npc_haldor";
        Localization.instance.m_words["npc_haldor"] = "Haldor";
        wares.m_items.Add(new Trader.TradeItem { m_prefab = Item("Tankard", "Tankard"), m_price = 20 });
        var companion = Prefab(Companion.CreaturePrefabName);
        var ally = companion.AddComponent<Humanoid>();
        ally.m_name = "Sigrun"; ally.m_group = "MidgardPlusCompanion";
        companion.AddComponent<Tameable>();

        // The world: the player at the middle, the village to the east.
        Respawn(Vector3.zero);
        var centre = new Vector3(20f, 0f, 0f);
        VillageLife.All.Add(new VillageLife.Place { Centre = centre, Start = true, Clan = 1, Name = "Birchholm" });
        ZoneSystem.instance.m_locationInstances[new Vector2i(0, 0)] = new ZoneSystem.LocationInstance
            { m_location = new ZoneSystem.ZoneLocation { m_prefabName = Village.LocationName }, m_position = centre };
        string[] names = { "Astrid", "Bjorn", "Gudrun", "Ulf", "Eira" };
        for (int i = 0; i < names.Length; i++)
        {
            var villager = Folk<Humanoid>(Village.VillagerPrefab, names[i], centre + new Vector3(i - 2f, 0f, i % 2 == 0 ? 1.5f : -1.5f));
            villager.gameObject.AddComponent<VisEquipment>();
            var zdo = villager.GetComponent<ZNetView>().GetZDO();
            zdo.Set(Village.NameKey, names[i]);
            // The body: 0 a man's, 1 a woman's.
            zdo.Set(ZDOVars.s_modelIndex, i % 2 == 0 ? 1 : 0);
            VillageLore.Roles[zdo.m_uid] = i;
        }
        Spawn(haldor, new Vector3(3f, 0f, 0f));
        ZoneSystem.instance.m_locationInstances[new Vector2i(0, 1)] = new ZoneSystem.LocationInstance
            { m_location = new ZoneSystem.ZoneLocation { m_prefabName = "Vendor_BlackForest" }, m_position = new Vector3(3f, 0f, 0f) };
        Spawn(companion, new Vector3(-2f, 0f, 1f));
        var raven = new GameObject("Raven");
        raven.transform.position = new Vector3(0f, 2f, 3f);
        raven.AddComponent<Raven>();
        Spawn(greydwarf, new Vector3(-3f, 0f, -2f));
        Spawn(ZNetScene.instance.GetPrefab("Pickable_carrot"), new Vector3(1f, 0f, -2f));
    }
}
