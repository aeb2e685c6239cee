// Stand-in for the game's items: ItemDrop and its item data, the inventory grid, drop tables and effect lists.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object o) => o is Vector2i v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"{x},{y}";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width;
    private int m_height;
    private float m_totalWeight;
    public Action m_onChanged;

    /// <summary>
    /// name and bkg are dropped here, while the game's Inventory keeps them for its name and
    /// background getters.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) => m_height = height;
    public float GetTotalWeight() => m_totalWeight;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = m_inventory.Where(i => Stacks(i, item)).Sum(i => Math.Max(0, max - i.m_stack));
        room += (m_width * m_height - m_inventory.Count) * max;
        return room >= (stack < 0 ? item.m_stack : stack);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        foreach (ItemDrop.ItemData slot in m_inventory.Where(i => Stacks(i, item) && i.m_stack < max).ToList())
        {
            int part = Math.Min(left, max - slot.m_stack);
            slot.m_stack += part;
            left -= part;
            if (left == 0) break;
        }
        for (ItemDrop.ItemData add = item; left > 0; add = item.Clone())
        {
            add.m_stack = Math.Min(left, max);
            left -= add.m_stack;
            add.m_gridPos = FindEmptySlot();
            m_inventory.Add(add);
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData at = GetItemAt(pos.x, pos.y);
        if (at == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        else if (Stacks(at, item) && at.m_stack + item.m_stack <= at.m_shared.m_maxStackSize)
        {
            at.m_stack += item.m_stack;
        }
        else
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        Vector2i free = FindEmptySlot();
        if (free.x < 0) return;
        fromInventory.RemoveItem(item);
        item.m_gridPos = free;
        m_inventory.Add(item);
        Changed();
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at == item) return true;
        if (at != null)
        {
            if (!Stacks(at, item)) return false;
            amount = Math.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
            if (amount <= 0) return false;
            at.m_stack += amount;
            fromInventory.RemoveItem(item, amount);
        }
        else if (amount >= item.m_stack)
        {
            fromInventory.RemoveItem(item);
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        else
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            part.m_gridPos = new Vector2i(x, y);
            fromInventory.RemoveItem(item, amount);
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    private void UpdateTotalWeight() => m_totalWeight = m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack);

    private void Changed()
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }
}

/// <summary>
/// Holds only the drop list and each entry's stack range; the game's table also carries drop count,
/// drop chance and per-entry weight, and nothing here rolls a drop.
/// </summary>
[Serializable]
public class DropTable
{
    [Serializable]
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
    }

    public List<DropData> m_drops = new();
}

/// <summary>
/// The game's list holds effect entries with their own enable and attach settings; this stub keeps
/// plain prefabs and instantiates every one of them at the given pose.
/// </summary>
[Serializable]
public class EffectList
{
    public GameObject[] m_effectPrefabs = Array.Empty<GameObject>();

    public GameObject[] Create(Vector3 position, Quaternion rotation) =>
        m_effectPrefabs.Select(p => Object.Instantiate(p, position, rotation)).ToArray();
}
