// Stand-in for the game's inventory window: InventoryGui with its container panel and drag, InventoryGrid and its elements.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class InventoryElement
{
    public GameObject m_go;
    public Text m_amount;
    public Vector2i Position;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }

    private readonly List<InventoryElement> m_elements = new();
    private Inventory m_inventory;
    public Scrollbar m_scrollbar;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;

    public Inventory GetInventory() => m_inventory;
    public List<InventoryElement> GetElements() => m_elements;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>
    /// The game's grid draws an icon and durability bar for each slot; this stub keeps one element
    /// per cell with only a stack label, so 4 of a 20-stack shows "4/20", and it ignores player and
    /// dragItem.
    /// </summary>
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth(), count = width * m_inventory.GetHeight();
        while (m_elements.Count < count)
        {
            var go = new GameObject("Element", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            m_elements.Add(new InventoryElement { m_go = go, m_amount = go.AddComponent<Text>() });
        }
        while (m_elements.Count > count)
        {
            Object.Destroy(m_elements[^1].m_go);
            m_elements.RemoveAt(m_elements.Count - 1);
        }
        for (int i = 0; i < count; i++)
        {
            InventoryElement element = m_elements[i];
            element.Position = new Vector2i(i % width, i / width);
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_amount.enabled = item != null && item.m_shared.m_maxStackSize > 1;
            element.m_amount.text = item != null ? $"{item.m_stack}/{item.m_shared.m_maxStackSize}" : "";
        }
    }

    /// <summary>
    /// Nothing in this stub wires element clicks here, so callers pass the modifier themselves,
    /// where the game derives it from the keys held during the click.
    /// </summary>
    public void OnLeftClick(Vector2i pos, Modifier mod) => m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, mod);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_container;
    public Text m_containerName;
    public Text m_containerWeight;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public InventoryGrid m_playerGrid;
    private InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount;
    private ItemDrop.ItemData m_splitItem;
    private Inventory m_splitInventory;
    private bool m_visible;

    /// <summary>
    /// Builds the window as bare, unstyled UI objects in code and wires the two buttons, whereas
    /// the game's InventoryGui takes these references from its prefab.
    /// </summary>
    private void Awake()
    {
        instance = this;
        m_container = (RectTransform)Panel("Container", transform, 570f, 400f).transform;
        m_containerName = Panel("Name", m_container, 200f, 30f).AddComponent<Text>();
        m_takeAllButton = Panel("TakeAll", m_container, 100f, 30f).AddComponent<Button>();
        Panel("Text", m_takeAllButton.transform, 100f, 30f).AddComponent<Text>().text = "Take all";
        m_stackAllButton = Panel("StackAll", m_container, 100f, 30f).AddComponent<Button>();
        Panel("Text", m_stackAllButton.transform, 100f, 30f).AddComponent<Text>().text = "Stack all";
        m_containerWeight = Panel("Text", Panel("Weight", m_container, 60f, 30f).transform, 60f, 30f).AddComponent<Text>();
        m_containerGrid = Grid("ContainerGrid", m_container);
        m_playerGrid = Grid("PlayerGrid", transform);
        ((RectTransform)m_takeAllButton.transform).anchoredPosition = new Vector2(-220f, 170f);
        ((RectTransform)m_stackAllButton.transform).anchoredPosition = new Vector2(220f, 170f);
        m_takeAllButton.onClick.AddListener(() => m_currentContainer?.TakeAll(Player.m_localPlayer));
        m_stackAllButton.onClick.AddListener(() => m_currentContainer?.StackAll(Player.m_localPlayer));
    }

    private static GameObject Panel(string name, Transform parent, float width, float height)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);
        return go;
    }

    private InventoryGrid Grid(string name, Transform parent)
    {
        InventoryGrid grid = Panel(name, parent, 560f, 300f).AddComponent<InventoryGrid>();
        grid.m_scrollbar = Panel("Scrollbar", grid.transform, 10f, 300f).AddComponent<Scrollbar>();
        grid.m_onSelected = OnSelectedItem;
        return grid;
    }

    public static bool IsVisible() => instance && instance.m_visible;
    public Container GetCurrentContainer() => m_currentContainer;
    public InventoryGrid GetContainerGrid() => m_containerGrid;

    public void Show(Container container)
    {
        if (m_currentContainer && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_visible = true;
        m_currentContainer = container;
        if (container) container.SetInUse(true);
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        SetupDragItem(null, null, 0);
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    private void Update()
    {
        if (!m_visible) return;
        Player player = Player.m_localPlayer;
        UpdateContainer(player);
        UpdateContainerWeight();
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, m_dragItem);
    }

    private void UpdateContainer(Player player)
    {
        if (m_currentContainer) m_containerName.text = m_currentContainer.GetHoverName();
    }

    private void UpdateContainerWeight()
    {
        if (m_currentContainer) m_containerWeight.text = Mathf.CeilToInt(m_currentContainer.GetInventory().GetTotalWeight()).ToString();
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem != null)
        {
            if (grid.GetInventory().MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y)) SetupDragItem(null, null, 0);
            return;
        }
        if (item == null) return;
        Inventory player = Player.m_localPlayer.GetInventory();
        // The game opens a split dialog at this point; this stub only remembers the item and its
        // inventory, and nothing moves until OnSplitOk is called with the chosen amount.
        if (mod == InventoryGrid.Modifier.Move && m_currentContainer)
        {
            (grid.GetInventory() == player ? m_currentContainer.GetInventory() : player).MoveItemToThis(grid.GetInventory(), item);
        }
        else if (mod == InventoryGrid.Modifier.Split)
        {
            m_splitItem = item;
            m_splitInventory = grid.GetInventory();
        }
        else
        {
            SetupDragItem(item, grid.GetInventory(), item.m_stack);
        }
    }

    public void OnSplitOk(int amount)
    {
        if (m_splitItem != null) SetupDragItem(m_splitItem, m_splitInventory, amount);
        m_splitItem = null;
    }

    public ItemDrop.ItemData GetDragItem() => m_dragItem;
}
