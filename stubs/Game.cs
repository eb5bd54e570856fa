// Stand-in for the game's own classes (its network, world objects, characters, consoles and GUIs):
// a small single-machine world with only the members this add-on calls. This machine is both the
// server and the only peer; routed calls are delivered to the handlers registered here, packages
// really pack their values in order, and characters take damage and die.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A single-machine imitation of the game's objects: ZDOMan keeps every ZDO in one dictionary keyed
/// by ZDOID, each ZNetView creates its ZDO in Awake and enters its GameObject in ZNetScene's
/// instance map, and destroying goes back through ZDOMan so both maps drop the entry. Several
/// queries on game state, such as menus, zones, teleporting and the server role, give fixed answers
/// here.
/// </summary>
public sealed class ZPackage
{
    readonly MemoryStream stream = new MemoryStream();
    readonly BinaryWriter writer;
    readonly BinaryReader reader;
    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { stream.Write(data, 0, data.Length); stream.Position = 0; }
    public void Write(string value) => writer.Write(value ?? "");
    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    public void Write(ZDOID value) { writer.Write(value.UserID); writer.Write(value.ID); }
    public string ReadString() => reader.ReadString();
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public int Size() => (int)stream.Length;
    public int GetPos() => (int)stream.Position;
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_aggravated = "aggravated".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same from run to run, as prefab and key hashes must.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < text.Length; i += 2)
            {
                a = ((a << 5) + a) ^ text[i];
                if (i + 1 < text.Length) b = ((b << 5) + b) ^ text[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public sealed class ZDO
{
    readonly Dictionary<int, object> values = new Dictionary<int, object>();
    internal int Prefab;
    internal long Owner;
    internal Vector3 Position;
    public ZDOID m_uid;
    public void Set(string name, string value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, int value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, long value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => values[name.GetStableHashCode()] = value;
    public void Set(int hash, int value) => values[hash] = value;
    public void Set(int hash, string value) => values[hash] = value;
    public void Set(int hash, long value) => values[hash] = value;
    public void Set(int hash, bool value) => values[hash] = value;
    T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out object v) && v is T t ? t : fallback;
    public string GetString(string name, string fallback = "") => Get(name.GetStableHashCode(), fallback);
    public string GetString(int hash, string fallback = "") => Get(hash, fallback);
    public int GetInt(string name, int fallback = 0) => Get(name.GetStableHashCode(), fallback);
    public int GetInt(int hash, int fallback = 0) => Get(hash, fallback);
    public long GetLong(string name, long fallback = 0L) => Get(name.GetStableHashCode(), fallback);
    public long GetLong(int hash, long fallback = 0L) => Get(hash, fallback);
    public bool GetBool(string name, bool fallback = false) => Get(name.GetStableHashCode(), fallback);
    public bool GetBool(int hash, bool fallback = false) => Get(hash, fallback);
    public int GetPrefab() => Prefab;
    public long GetOwner() => Owner;
    public bool IsOwner() => Owner == ZDOMan.GetSessionID();
    public Vector3 GetPosition() => Position;
}

public sealed class ZDOMan
{
    public static ZDOMan instance { get; } = new ZDOMan();
    internal readonly Dictionary<ZDOID, ZDO> All = new Dictionary<ZDOID, ZDO>();
    uint next;
    public static long GetSessionID() => ZNet.GetUID();
    internal ZDO Create(Vector3 at, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(GetSessionID(), ++next), Position = at, Prefab = prefab, Owner = GetSessionID() };
        All[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => All.TryGetValue(id, out ZDO zdo) ? zdo : null;
    /// <summary>The object of a destroyed ZDO leaves the scene with it.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        All.Remove(zdo.m_uid);
        if (ZNetScene.instance != null && ZNetScene.instance.Instances.Remove(zdo.m_uid, out GameObject go)) UnityEngine.Object.Destroy(go);
    }
    /// <summary>Adds the next page of ZDOs with that prefab; true once the whole list is done.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        var page = All.Values.Where(z => z.Prefab == hash).Skip(index).Take(64).ToList();
        zdos.AddRange(page);
        index += page.Count;
        return page.Count < 64;
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public Vector3 m_refPos;
    public ZDOID m_characterID;
    /// <summary>
    /// Always true in this stub, unlike the game, where a peer is ready only once its connection
    /// handshake has finished.
    /// </summary>
    public bool IsReady() => true;
}

public sealed class World
{
    public string m_name = "World";
    public string m_dbPath;
    public string GetDBPath() => m_dbPath;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static readonly long Uid = 1000L + DateTime.UtcNow.Ticks % 100000L;
    public World m_world;
    public double m_time;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public static long GetUID() => Uid;
    /// <summary>
    /// Always true here, unlike the game, where only the hosting or dedicated server answers true
    /// and a joined client answers false.
    /// </summary>
    public bool IsServer() => true;
    public ZNetPeer GetServerPeer() => null;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers;
    public double GetTimeSeconds() => m_time;
    public World GetWorld() => m_world;
    /// <summary>
    /// The stub hashes the world's name, unlike the game, where each world carries its own unique
    /// id; two worlds with the same name share a value here.
    /// </summary>
    public long GetWorldUID() => (m_world?.m_name ?? "").GetStableHashCode();
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    readonly Dictionary<string, Action<long, ZPackage>> handlers = new Dictionary<string, Action<long, ZPackage>>();
    public void Register<T>(string name, Action<long, T> handler) where T : class =>
        handlers[name] = (sender, package) => handler(sender, package as T);
    /// <summary>Every peer is this machine, so a call for it or for everybody runs here, on a
    /// fresh copy of the package as a receiver would read it.</summary>
    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        if (target != Everybody && target != ZNet.GetUID()) return;
        if (!handlers.TryGetValue(name, out var handler)) return;
        var sent = args.Length > 0 ? args[0] as ZPackage : null;
        handler(ZNet.GetUID(), sent != null ? new ZPackage(sent.GetArray()) : new ZPackage());
    }
}

public sealed class ZNetView : MonoBehaviour
{
    ZDO zdo;
    void Awake()
    {
        zdo = ZDOMan.instance.Create(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        ZNetScene.instance?.Instances.Add(zdo.m_uid, gameObject);
    }
    public ZDO GetZDO() { if (zdo != null) zdo.Position = transform.position; return zdo; }
    public bool IsValid() => zdo != null && gameObject;
    public bool IsOwner() => zdo != null && zdo.IsOwner();
    public void ClaimOwnership() { if (zdo != null) zdo.Owner = ZDOMan.GetSessionID(); }
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDOID, GameObject> Instances = new Dictionary<ZDOID, GameObject>();
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
    public GameObject FindInstance(ZDOID id) => Instances.TryGetValue(id, out GameObject go) && go ? go : null;
    public void Destroy(GameObject go)
    {
        var view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null && view.GetZDO() != null) { ZDOMan.instance.DestroyZDO(view.GetZDO()); Instances.Remove(view.GetZDO().m_uid); }
        UnityEngine.Object.Destroy(go);
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return (float)Math.Sqrt(x * x + z * z); }
    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
    public DamageTypes m_damage;
    public Vector3 m_point;
    Character attacker;
    public void SetAttacker(Character character) { attacker = character; }
    public Character GetAttacker() => attacker;
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }
    static readonly List<Character> characters = new List<Character>();
    public string m_name = "";
    public string m_group = "";
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 100f;
    protected float health = -1f;
    protected bool dead;
    protected HitData m_lastHit;
    public static List<Character> GetAllCharacters() { characters.RemoveAll(c => !c); return characters; }
    void Awake() { characters.Add(this); health = m_health; }
    public Faction GetFaction() => m_faction;
    public bool IsBoss() => m_boss;
    public bool IsDead() => dead;
    /// <summary>
    /// Any creature with a Tameable counts as tamed in this stub, unlike the game, where wild
    /// tameable creatures carry that component too and count as tamed only after taming.
    /// </summary>
    public bool IsTamed() => GetComponent<Tameable>() != null;
    public int GetLevel() { var view = GetComponent<ZNetView>(); return view != null && view.GetZDO() != null ? view.GetZDO().GetInt(ZDOVars.s_level, 1) : 1; }
    public void SetLevel(int level) => GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_level, level);
    public float GetHealthPercentage() => m_health > 0f ? Mathf.Max(0f, health < 0f ? m_health : health) / m_health : 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => GetHoverName();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (dead || hit == null) return;
        if (health < 0f) health = m_health;
        m_lastHit = hit;
        health -= hit.m_damage.GetTotalDamage();
        Debug.Log(GetHoverName() + " takes " + hit.m_damage.GetTotalDamage().ToString("0") + " damage, " + Mathf.Max(0f, health).ToString("0") + " health left");
        if (health <= 0f) OnDeath();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        dead = true;
        Debug.Log(GetHoverName() + " dies");
        GetComponent<CharacterDrop>()?.DropAll(transform.position);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
}

public sealed class Inventory
{
    public readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_items;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_items.Where(i => i.m_equipped).ToList();
}

public enum MessageType { TopLeft = 1, Center = 2 }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "Player";
    public readonly HashSet<string> m_uniques = new HashSet<string>();
    readonly Inventory inventory = new Inventory();
    public Inventory GetInventory() => inventory;
    public long GetPlayerID() => ZNet.GetUID();
    public string GetPlayerName() => m_playerName;
    public ZDOID GetZDOID() => GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;
    public bool HaveUniqueKey(string key) => m_uniques.Contains(key);
    /// <summary>
    /// Always false in this stub, unlike the game, which reports true while a teleport is still in
    /// progress.
    /// </summary>
    public bool IsTeleporting() => false;
    /// <summary>
    /// The stub moves the player at once and always succeeds, unlike the game, which runs a timed
    /// teleport and refuses while one is already running.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos; transform.rotation = rot;
        return true;
    }
    /// <summary>
    /// Only logs the message, where the game shows it on the HUD; the amount and icon are ignored.
    /// </summary>
    public void Message(MessageHud.MessageType type, string text, int amount = 0, Sprite icon = null) => Debug.Log("[" + type + "] " + text);
    public override string GetHoverName() => m_playerName;
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        dead = true;
        Debug.Log(m_playerName + " dies");
    }
}

public sealed class Sprite : UnityEngine.Object { }

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public sealed class Tameable : MonoBehaviour
{
    public Character m_following;
    public void Command(Humanoid user, bool message = true) { m_following = m_following == null ? user : null; }
}
public sealed class VisEquipment : MonoBehaviour { }
public sealed class PrivateArea : MonoBehaviour { public float m_radius = 32f; }
public sealed class Plant : MonoBehaviour { }
public sealed class TerrainOp : MonoBehaviour { }
public sealed class CraftingStation : MonoBehaviour { }

public sealed class WearNTear : MonoBehaviour
{
    public float m_health = 1f;
    /// <summary>
    /// Here m_health is itself the fraction from 0 to 1, unlike the game, where m_health is the
    /// piece's full health and the percentage is worked out from the current health it stores.
    /// </summary>
    public float GetHealthPercentage() => m_health;
    public bool Repair() { if (m_health >= 1f) return false; m_health = 1f; return true; }
}

public sealed class Raven : MonoBehaviour
{
    public bool m_isMunin;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_isMunin ? "Munin" : "Hugin";
}

public sealed class Trader : MonoBehaviour
{
    public sealed class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 1;
    }
    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        StoreGui.instance?.Show(this);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);
}

public sealed class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    Trader m_trader;
    Trader.TradeItem m_selectedItem;
    public int m_coins = 100;
    public static bool IsVisible() => instance != null && instance.m_trader != null;
    internal void Show(Trader trader) { m_trader = trader; m_selectedItem = trader.m_items.FirstOrDefault(); }
    public void Hide() { m_trader = null; m_selectedItem = null; }
    public void Select(int index) { m_selectedItem = m_trader?.m_items.ElementAtOrDefault(index); }
    bool CanAfford(Trader.TradeItem item) => item != null && m_coins >= item.m_price;
    ItemDrop.ItemData GetSellableItem() => Player.m_localPlayer?.GetInventory().GetAllItems().FirstOrDefault(i => !i.m_equipped);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuySelectedItem()
    {
        if (m_selectedItem?.m_prefab == null || !CanAfford(m_selectedItem)) return;
        m_coins -= m_selectedItem.m_price;
        var bought = m_selectedItem.m_prefab.m_itemData.Clone();
        bought.m_stack = m_selectedItem.m_stack;
        Player.m_localPlayer?.GetInventory().GetAllItems().Add(bought);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellItem()
    {
        var sold = GetSellableItem();
        if (sold == null) return;
        Player.m_localPlayer.GetInventory().GetAllItems().Remove(sold);
        m_coins += sold.m_stack;
    }
}

public sealed class ItemDrop : MonoBehaviour
{
    public sealed class SharedData { public string m_name = ""; }
    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1) => m_shared.m_name + " x" + (stackOverride >= 0 ? stackOverride : m_stack);
    }
    public ItemData m_itemData = new ItemData();
    void Save() => GetComponent<ZNetView>()?.GetZDO()?.Set("crafterName", m_itemData.m_customData.TryGetValue("mpm_rival", out string rival) ? rival : "");
}

public sealed class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_itemPrefab == null || character is not Player player) return false;
        var item = m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData.Clone();
        if (item != null) { item.m_stack = m_amount; player.GetInventory().GetAllItems().Add(item); }
        if (m_respawnTimeMinutes <= 0f && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}

public sealed class Piece : MonoBehaviour
{
    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
    public Requirement[] m_resources = new Requirement[0];
    public long m_creator;
    public long GetCreator() => m_creator;
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in UnityEngine.Object.FindObjectsOfType<Piece>())
            if (Vector3.Distance(piece.transform.position, p) < radius) pieces.Add(piece);
    }
}

public sealed class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    public readonly List<Recipe> m_recipes = new List<Recipe>();
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
    public bool TryGetTerrainOp(string name, out TerrainOp op)
    {
        op = ZNetScene.instance?.GetPrefab(name)?.GetComponent<TerrainOp>();
        return op != null;
    }
}

public sealed class CharacterDrop : MonoBehaviour
{
    public sealed class Drop { public GameObject m_prefab; public int m_amountMin = 1; }
    public List<Drop> m_drops = new List<Drop>();
    public List<KeyValuePair<GameObject, int>> GenerateDropList() =>
        m_drops.Where(d => d.m_prefab != null).Select(d => new KeyValuePair<GameObject, int>(d.m_prefab, d.m_amountMin)).ToList();
    internal void DropAll(Vector3 at) => DropItems(GenerateDropList(), at, 0.5f, false);
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool autoPickup)
    {
        foreach (var drop in drops)
            for (int i = 0; i < drop.Value; i++) UnityEngine.Object.Instantiate(drop.Key, centerPos, Quaternion.identity);
    }
}

public sealed class Heightmap
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public sealed class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>The stand-in world has rings of land: meadows at the middle, then forest, then
    /// swamp, mountain and plains further out.</summary>
    public Heightmap.Biome GetBiome(Vector3 at)
    {
        float d = (float)Math.Sqrt(at.x * at.x + at.z * at.z);
        return d < 1000f ? Heightmap.Biome.Meadows : d < 2000f ? Heightmap.Biome.BlackForest
            : d < 3000f ? Heightmap.Biome.Swamp : d < 4000f ? Heightmap.Biome.Mountain : Heightmap.Biome.Plains;
    }
}

public sealed class EnvSetup { public string m_name = "Clear"; }

public sealed class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800L;
    public EnvSetup m_current = new EnvSetup();
    public EnvSetup GetCurrentEnvironment() => m_current;
    public int GetDay() => (int)((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0) / m_dayLengthSec);
    public float GetDayFraction() => (float)((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0) % m_dayLengthSec / m_dayLengthSec);
}

public sealed class RandomEvent
{
    public string m_name = "";
    public string m_startMessage = "";
    public Vector3 m_pos;
}

public sealed class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public RandomEvent m_active;
    public RandomEvent GetActiveEvent() => m_active;
}

public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }

public sealed class ZoneSystem : MonoBehaviour
{
    public sealed class ZoneLocation { public string m_prefabName = ""; }
    public sealed class LocationInstance { public ZoneLocation m_location; public Vector3 m_position; }
    public static ZoneSystem instance;
    public readonly Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    public readonly List<string> m_globalKeys = new List<string>();
    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    /// <summary>The stand-in world is flat at height 0.</summary>
    public float GetGroundHeight(Vector3 p) => 0f;
    /// <summary>
    /// Always true here, unlike the game, which answers true only for zones currently loaded around
    /// a player.
    /// </summary>
    public bool IsZoneLoaded(Vector3 p) => true;
}

public sealed class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    /// <summary>Each $token is replaced by its word; an unknown token stays as it is.</summary>
    public string Localize(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$[A-Za-z0-9_]+", m => m_words.TryGetValue(m.Value.Substring(1), out string w) ? w : m.Value);
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_chatBuffer = new List<string>();

    public sealed class ConsoleCommand
    {
        public readonly string Command;
        public string Description;
        readonly ConsoleEvent action;
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command; Description = description; this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }
        internal void Run(ConsoleEventArgs args) => action(args);
    }

    public sealed class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public void AddString(string text) { m_chatBuffer.Add(text); Debug.Log("[" + GetType().Name + "] " + text); }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
            command.Run(new ConsoleEventArgs { Args = args, FullLine = text, Context = this });
        else if (!silentFail) AddString("Unknown command " + args[0]);
    }
}

public sealed class Console : Terminal
{
    public static Console instance;
    public bool m_visible;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public sealed class Chat : Terminal
{
    public static Chat instance;
    public bool m_focus;
    public bool HasFocus() => m_focus;
    /// <summary>
    /// The stub only logs the line, where the game shows floating text above the talker; offset,
    /// cull distance, lifetime, topic and size are ignored.
    /// </summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large) =>
        Debug.Log("[" + (talker != null ? talker.name : "?") + " says] " + text);
    /// <summary>
    /// Does nothing in this stub, unlike the game, where it removes the talker's floating text.
    /// </summary>
    public void ClearNpcText(GameObject talker) { }
}

/// <summary>
/// TextInput, Menu, InventoryGui and Minimap always report closed in this stub, unlike the game,
/// where each reports whether that window is open, so code that pauses input while a menu is open
/// never pauses here.
/// </summary>
public static class TextInput { public static bool IsVisible() => false; }
public static class Menu { public static bool IsVisible() => false; }
public static class InventoryGui { public static bool IsVisible() => false; }
public static class Minimap { public static bool IsOpen() => false; }

public sealed class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixer m_masterMixer;
    public UnityEngine.Audio.AudioMixerGroup m_ambientMixer;
}

public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
}
