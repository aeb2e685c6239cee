// Stand-in for the game's build pieces: Piece, PieceTable, CraftingStation, Container, PrivateArea (the ward) and its CircleProjector.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// Piece keeps its creator id locally and mirrors it into the ZDO under "creator" when a ZNetView
/// is present. PrivateArea adds each awake ward to a static list. A point is refused when any live
/// ward whose Piece creator differs from the player lies within the ward radius plus the given
/// radius, and CheckAccess can show a center message on refusal. Container builds its Inventory in
/// Awake, registers request and response RPC pairs, then loads the saved "items" string or, when
/// there is none, adds rolled default items. Every inventory change is saved except while loading.
/// </summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture, Max }

    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new();
    private long m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        GetComponent<ZNetView>()?.GetZDO()?.Set("creator", uid);
    }

    public long GetCreator() => m_creator;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_all = new();

    public float m_radius = 10f;
    public float m_hoverOffset = 1f;
    public CircleProjector m_areaMarker;
    public MeshRenderer m_model;
    public GameObject m_enabledEffect;

    private void Awake()
    {
        s_all.Add(this);
        if (m_areaMarker) m_areaMarker.m_radius = m_radius;
    }

    private void OnDestroy() => s_all.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        if (Allows(point, radius, Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L)) return true;
        if (flash && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_privatezone");
        return false;
    }

    internal static bool Allows(Vector3 point, float radius, long playerID) =>
        !s_all.Any(a => a && a.GetComponent<Piece>().GetCreator() != playerID &&
                        (a.transform.position - point).magnitude <= a.m_radius + radius);
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public float m_hoverOffset;
    public DropTable m_defaultItems = new();

    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;
    private bool m_loading;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = () => { if (!m_loading) Save(); };
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
        m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllRespons);
        m_nview.Register<long>("RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("StackResponse", RPC_StackResponse);
        if (!Load()) AddDefaultItems();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;
    public string GetHoverName() => Localization.instance.Localize(m_name);

    public string GetHoverText()
    {
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false)) return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        return Localization.instance.Localize(m_name + "\n[<b>$KEY_Use</b>] $piece_container_open");
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        long playerID = ((Player)character).GetPlayerID();
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true)) return true;
        if (!CheckAccess(playerID))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RequestOpen", playerID);
        return true;
    }

    public void TakeAll(Humanoid player) => m_nview.InvokeRPC("RequestTakeAll", ((Player)player).GetPlayerID());
    public void StackAll(Humanoid player) => m_nview.InvokeRPC("RequestStack", ((Player)player).GetPlayerID());

    private bool CheckAccess(long playerID) =>
        (m_privacy == PrivacySetting.Public || GetComponent<Piece>().GetCreator() == playerID) &&
        (!m_checkGuardStone || PrivateArea.Allows(transform.position, 0f, playerID));

    private void RPC_RequestOpen(long uid, long playerID) => m_nview.InvokeRPC(uid, "OpenRespons", !IsInUse() && CheckAccess(playerID));

    private void RPC_OpenRespons(long uid, bool granted)
    {
        if (!granted) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
        else if (ZNet.instance.IsLocal()) InventoryGui.instance.Show(this);
        else SetInUse(true);
    }

    private void RPC_RequestTakeAll(long uid, long playerID) => m_nview.InvokeRPC(uid, "TakeAllRespons", CheckAccess(playerID));

    private void RPC_TakeAllRespons(long uid, bool granted)
    {
        Inventory player = Player.m_localPlayer.GetInventory();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            if (granted && player.CanAddItem(item) && m_inventory.RemoveItem(item)) player.AddItem(item);
        }
    }

    private void RPC_RequestStack(long uid, long playerID) => m_nview.InvokeRPC(uid, "StackResponse", CheckAccess(playerID));

    private void RPC_StackResponse(long uid, bool granted)
    {
        Inventory player = Player.m_localPlayer.GetInventory();
        foreach (ItemDrop.ItemData item in player.GetAllItems().ToList())
        {
            if (granted && !item.m_equipped && m_inventory.CountItems(item.m_shared.m_name) > 0 && m_inventory.CanAddItem(item) && player.RemoveItem(item)) m_inventory.AddItem(item);
        }
    }

    private void Save() =>
        m_nview.GetZDO().Set("items", string.Join(";", m_inventory.GetAllItems().Select(i => string.Join(",",
            i.m_dropPrefab.name, i.m_stack, i.m_quality, i.m_variant, i.m_durability.ToString(CultureInfo.InvariantCulture),
            i.m_gridPos.x, i.m_gridPos.y, i.m_crafterName))));

    private bool Load()
    {
        string data = m_nview.GetZDO().GetString("items");
        if (data.Length == 0) return false;
        m_loading = true;
        m_inventory.RemoveAll();
        foreach (string[] f in data.Split(';').Select(s => s.Split(',')))
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(f[0]).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = int.Parse(f[1]);
            item.m_quality = int.Parse(f[2]);
            item.m_variant = int.Parse(f[3]);
            item.m_durability = float.Parse(f[4], CultureInfo.InvariantCulture);
            item.m_crafterName = f[7];
            m_inventory.AddItem(item, new Vector2i(int.Parse(f[5]), int.Parse(f[6])));
        }
        m_loading = false;
        return true;
    }

    private void AddDefaultItems()
    {
        foreach (DropTable.DropData drop in m_defaultItems.m_drops)
        {
            ItemDrop.ItemData item = drop.m_item.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
            m_inventory.AddItem(item);
        }
    }
}
