// Stand-in for the game itself: its prefabs and start, the one-process network (ZNet, ZDO, ZNetView), players, localization, input, Hud and messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

public struct ZDOID
{
    public long UserID;
    public uint ID;
}

public class ZDO
{
    private readonly Dictionary<string, object> m_data = new();
    public ZDOID m_uid;
    internal long m_owner;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public void Set(string name, long value) => m_data[name] = value;
    public void Set(string name, string value) => m_data[name] = value;
    public long GetLong(string name, long defaultValue = 0L) => m_data.TryGetValue(name, out object v) && v is long l ? l : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_data.TryGetValue(name, out object v) && v is string s ? s : defaultValue;
}

public class ZDOMan
{
    private uint m_nextID;

    public static ZDOMan instance { get; } = new();

    internal ZDO CreateNewZDO(long owner) => new() { m_uid = new ZDOID { UserID = owner, ID = ++m_nextID }, m_owner = owner };

    /// <summary>One process holds every peer, so each peer already sees the ZDO.</summary>
    public void ForceSendZDO(long peerID, ZDOID id)
    {
    }
}

/// <summary>Every peer lives in this process; the acting peer is whose code runs now.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    internal readonly List<Player> m_peers = new();
    internal long m_acting;

    /// <summary>
    /// The game returns network time kept in step between peers; here it is the local Unity clock.
    /// </summary>
    public double GetTimeSeconds() => Time.time;
    /// <summary>
    /// Unlike the game, where this ID belongs to the process and stays fixed, it returns whichever
    /// peer RunAs has made acting, so the same call gives different IDs inside and outside RunAs.
    /// </summary>
    public static long GetUID() => instance.m_acting;
    public bool IsLocal() => m_acting == m_peers[0].m_peer;

    public void RunAs(Player player, Action action) => RunAs(player.m_peer, action);

    internal void RunAs(long peer, Action action)
    {
        long acting = m_acting;
        Player local = Player.m_localPlayer;
        m_acting = peer;
        Player.m_localPlayer = m_peers.FirstOrDefault(p => p.m_peer == peer);
        try
        {
            action();
        }
        finally
        {
            m_acting = acting;
            Player.m_localPlayer = local;
        }
    }
}

public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<string, Action<long, object[]>> m_rpcs = new();
    private ZDO m_zdo;

    private void Awake() => m_zdo = ZDOMan.instance.CreateNewZDO(ZNet.GetUID());

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZNet.GetUID();

    /// <summary>Takes the ZDO unless another connected peer owns it.</summary>
    public void ClaimOwnership()
    {
        if (!ZNet.instance.m_peers.Any(p => p.m_peer == m_zdo.m_owner)) m_zdo.SetOwner(ZNet.GetUID());
    }

    public void Register<T>(string name, Action<long, T> f) => m_rpcs[name] = (sender, args) => f(sender, (T)args[0]);

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.m_owner, method, parameters);

    /// <summary>
    /// The handler runs at once, inside this call and as the target peer, whereas the game sends a
    /// call for a remote peer over the network and runs it later.
    /// </summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (!this || m_zdo == null || !m_rpcs.TryGetValue(method, out Action<long, object[]> handler)) return;
        long sender = ZNet.GetUID();
        ZNet.instance.RunAs(target, () => handler(sender, parameters));
    }

    public void Destroy()
    {
        m_zdo = null;
        Object.Destroy(gameObject);
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p && p.name == name);
}

public class Localization
{
    private static readonly Dictionary<string, string> s_english = new()
    {
        { "KEY_Use", "E" }, { "piece_container_open", "Open" }, { "piece_noaccess", "Can't open" },
        { "msg_inuse", "Someone else is using this" }, { "msg_cantopen", "You can't open this" },
        { "msg_privatezone", "A ward protects this area" }, { "piece_workbench", "Workbench" }, { "piece_forge", "Forge" },
        { "piece_guardstone", "Ward" }, { "piece_chestwood", "Wooden chest" }, { "piece_chest", "Reinforced chest" },
        { "piece_chestblackmetal", "Black metal chest" }, { "item_hammer", "Hammer" }, { "item_wood", "Wood" },
        { "item_finewood", "Fine wood" }, { "item_stone", "Stone" }, { "item_greydwarfeye", "Greydwarf eye" },
        { "item_iron", "Iron" }, { "item_elderbark", "Ancient bark" }, { "item_blackmetal", "Black metal" },
        { "item_tar", "Tar" }, { "item_surtlingcore", "Surtling core" }, { "item_bronze", "Bronze" },
        { "item_cookedmeat", "Cooked boar meat" }, { "item_axe_bronze", "Bronze axe" },
        { "item_helmet_leather", "Leather helmet" }, { "item_trophy_boar", "Boar trophy" },
    };

    private string m_language = "English";

    public static Localization instance { get; } = new();

    public void SetLanguage(string language) => m_language = language;

    public string Localize(string text) => Regex.Replace(text ?? "", @"\$(\w+)", m =>
        LocalizationManager.Instance.Translate(m_language, m.Groups[1].Value) ??
        LocalizationManager.Instance.Translate("English", m.Groups[1].Value) ??
        (s_english.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value));
}

public static class ZInput
{
    private static readonly HashSet<KeyCode> s_held = new();

    /// <summary>
    /// Reports only keys set through Hold, never a real keyboard, and ignores logWarning.
    /// </summary>
    public static bool GetKey(KeyCode key, bool logWarning = true) => !GUIManager.InputBlocked && s_held.Contains(key);

    public static void Hold(KeyCode key, bool held)
    {
        if (held) s_held.Add(key);
        else s_held.Remove(key);
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance { get; } = new();
    public string m_lastMessage = "";

    internal void ShowMessage(Player player, string text)
    {
        if (player == ZNet.instance.m_peers[0]) m_lastMessage = text;
        Console.WriteLine($"message to {player.m_name}: {text}");
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject[] m_pieceCategoryTabs = new GameObject[0];

    private void Awake()
    {
        instance = this;
        var names = Enumerable.Range(0, (int)Piece.PieceCategory.Max).Select(i => ((Piece.PieceCategory)i).ToString()).ToList();
        names.Add("");
        names.AddRange(PieceManager.Instance.m_categories.Select(c => "$jotunn_cat_" + c.ToLowerInvariant()));
        m_pieceCategoryTabs = names.Select(n => new GameObject(n)).ToArray();
        foreach (GameObject tab in m_pieceCategoryTabs) tab.transform.SetParent(transform, false);
    }
}

public class Character : MonoBehaviour
{
    public virtual void Message(MessageHud.MessageType type, string msg)
    {
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    /// <summary>
    /// Any item, a helmet or a material alike, goes into the right hand and the call always returns
    /// true; the game picks the slot by item type and can refuse.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_name = "";
    internal long m_playerID;
    public long m_peer;
    internal GameObject m_hovering;

    public long GetPlayerID() => m_playerID;
    public GameObject GetHoverObject() => m_hovering;
    public void SetHoverObject(GameObject hover) => m_hovering = hover;

    public override void Message(MessageHud.MessageType type, string msg) => MessageHud.instance.ShowMessage(this, Localization.instance.Localize(msg));
}

public static class Game
{
    private static GameObject s_holder;
    private static Shader s_shader;

    public static List<Player> Players => ZNet.instance.m_peers;

    public static void Start(string language)
    {
        Localization.instance.SetLanguage(language);
        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();
        s_holder = new GameObject("_GamePrefabs");
        s_holder.SetActive(false);
        s_shader = new Shader("Custom/Piece", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
            ("_BumpMap", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color),
            ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range), ("_AddRain", ShaderPropertyType.Float));

        foreach (string name in new[] { "Wood", "FineWood", "Stone", "GreydwarfEye", "Iron", "ElderBark", "BlackMetal", "Tar", "SurtlingCore", "Bronze" })
        {
            Item(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, name == "Wood" || name == "Stone" ? 50 : 30, 1f);
        }
        Item("CookedMeat", "$item_cookedmeat", ItemDrop.ItemData.ItemType.Consumable, 20, 0.5f);
        Item("AxeBronze", "$item_axe_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f).m_useDurability = true;
        Item("HelmetLeather", "$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet, 1, 1f);
        Item("TrophyBoar", "$item_trophy_boar", ItemDrop.ItemData.ItemType.Trophy, 20, 2f);
        PieceTable table = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f).m_buildPieces = table;

        Piece(table, "piece_workbench", "$piece_workbench", global::Piece.PieceCategory.Crafting).gameObject.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        Piece(table, "forge", "$piece_forge", global::Piece.PieceCategory.Crafting).gameObject.AddComponent<CraftingStation>().m_name = "$piece_forge";
        Chest(table, "piece_chest_wood", "$piece_chestwood", 5, 2);
        Chest(table, "piece_chest", "$piece_chest", 6, 2);
        Chest(table, "piece_chest_blackmetal", "$piece_chestblackmetal", 6, 3);
        GameObject ward = Piece(table, "guard_stone", "$piece_guardstone", global::Piece.PieceCategory.Misc).gameObject;
        PrivateArea area = ward.AddComponent<PrivateArea>();
        area.m_areaMarker = Child(ward, "AreaMarker").AddComponent<CircleProjector>();
        area.m_model = Model(ward);
        area.m_enabledEffect = Child(ward, "WayEffect");
        Child(ward, "sparcs").AddComponent<ParticleSystem>();
        ward.AddComponent<BoxCollider>();

        PrefabManager.InvokeVanillaPrefabsAvailable();

        new GameObject("Hud").AddComponent<Hud>();
        ZNet.instance = new GameObject("ZNet").AddComponent<ZNet>();
        Players.Add(SpawnPlayer("Player 1", 1L, 7001L, new Vector3(0f, 0f, -2f)));
        Players.Add(SpawnPlayer("Player 2", 2L, 7002L, new Vector3(2f, 0f, -2f)));
        ZNet.instance.m_acting = Players[0].m_peer;
        Player.m_localPlayer = Players[0];
        new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
        GUIManager.CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
    }

    private static Player SpawnPlayer(string name, long id, long peer, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        Player player = go.AddComponent<Player>();
        player.m_name = name;
        player.m_playerID = id;
        player.m_peer = peer;
        return player;
    }

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        ZNetScene.instance.m_prefabs.Add(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static ItemDrop.ItemData.SharedData Item(string name, string token, ItemDrop.ItemData.ItemType type, int maxStack, float weight)
    {
        GameObject go = Prefab(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = token, m_itemType = type, m_maxStackSize = maxStack, m_weight = weight };
        ObjectDB.instance.m_items.Add(go);
        return drop.m_itemData.m_shared;
    }

    private static Piece Piece(PieceTable table, string name, string token, Piece.PieceCategory category)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_category = category;
        table.m_pieces.Add(go);
        return piece;
    }

    private static MeshRenderer Model(GameObject piece)
    {
        GameObject model = Child(piece, "model");
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = piece.name };
        MeshRenderer renderer = model.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material(s_shader) { name = piece.name + "_mat" };
        return renderer;
    }

    private static void Chest(PieceTable table, string name, string token, int width, int height)
    {
        GameObject go = Piece(table, name, token, global::Piece.PieceCategory.Furniture).gameObject;
        Container container = go.AddComponent<Container>();
        container.m_name = token;
        container.m_width = width;
        container.m_height = height;
        container.m_checkGuardStone = true;
        Model(go);
        go.AddComponent<BoxCollider>();
    }
}
