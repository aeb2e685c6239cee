using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MimirsWell
{
    /// <summary>
    /// The Well's stored pool, presented as a container that is only alive while the Well is open.
    ///
    /// On open the bound chests are gathered into a mirror <see cref="Inventory"/> that the container window
    /// shows. Whatever the player or the game does to the mirror is compared against what it was built
    /// with, and the difference is written back to the bound chests through their own inventories.
    /// </summary>
    public class HoardContainer : MonoBehaviour
    {
        private sealed class SlotState
        {
            public string Key;
            public int Expected;
        }

        private static readonly List<HoardContainer> Open = new List<HoardContainer>();

        private static readonly FieldInfo DragItemField =
            AccessTools.Field(typeof(InventoryGui), "m_dragItem");

        private static readonly FieldInfo DragInventoryField =
            AccessTools.Field(typeof(InventoryGui), "m_dragInventory");

        private static readonly FieldInfo DragAmountField =
            AccessTools.Field(typeof(InventoryGui), "m_dragAmount");

        private static readonly FieldInfo CurrentContainerField =
            AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

        private static readonly MethodInfo SetupDragItemMethod =
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

        private static readonly FieldInfo ItemsField =
            AccessTools.Field(typeof(Inventory), "m_inventory");

        private static readonly MethodInfo UpdateWeightMethod =
            AccessTools.Method(typeof(Inventory), "UpdateTotalWeight");

        internal Container Container;
        internal MimirsWellStation Well;

        private bool m_open;
        private float m_nextPoll;
        private float m_lastChange;
        private bool m_needsRelayout;

        // Live, game-owned slots of the mirror together with the stack total each should hold. Keyed by
        // instance reference, so items picked up and put straight back are never mistaken for a change.
        private Dictionary<ItemDrop.ItemData, SlotState> m_slots =
            new Dictionary<ItemDrop.ItemData, SlotState>();

        // Where each item sits while the window is shown, kept across rebuilds so pickups do not
        // shuffle the grid. Keyed by the item's grouping key.
        private readonly Dictionary<string, Vector2i> m_positions = new Dictionary<string, Vector2i>();

        // The player's current search and filter, carried across rebuilds.
        private string m_search = string.Empty;
        private ItemFilter m_filter;
        private SortMode m_sort;
        private int m_totalRows;

        /// <summary>
        /// The most rows the mirror is ever grown to.
        /// </summary>
        private const int MaxRows = 64;

        private static float s_nextFullMessage;

        internal static bool AnyOpen { get { return Open.Count > 0; } }
        internal bool IsOpen { get { return m_open; } }
        internal int TotalRows { get { return m_totalRows; } }

        /// <summary>
        /// The fewest rows the grid is shown with, however little is stored.
        /// </summary>
        private static int MinRows { get { return Mathf.Max(1, MimirsWellPlugin.HoardRows.Value); } }

        internal SortMode Sort { get { return m_sort; } }
        internal ItemFilter Filter { get { return m_filter; } }

        private Inventory Mirror
        {
            get { return Container ? Container.GetInventory() : null; }
        }

        private static List<ItemDrop.ItemData> SlotsOf(Inventory inventory)
        {
            return ItemsField?.GetValue(inventory) as List<ItemDrop.ItemData>;
        }

        internal static bool IsMirror(Inventory inventory)
        {
            if (inventory == null) return false;
            foreach (HoardContainer hoard in Open)
                if (hoard && hoard.Mirror == inventory) return true;
            return false;
        }

        private void Awake()
        {
            Container = GetComponent<Container>();
            Well = GetComponent<MimirsWellStation>();
        }

        private void OnDestroy()
        {
            Open.Remove(this);
            // Destroyed while open: the mirror is emptied without writing back.
            if (m_open) EndSession(false);
        }

        internal static void CloseAll()
        {
            // Walks backwards because EndSession removes the entry from Open.
            for (int i = Open.Count - 1; i >= 0; i--) Open[i].EndSession(true);
        }

        internal void BeginSession()
        {
            if (m_open || !Container || !Well) return;
            m_open = true;
            m_search = string.Empty;
            Open.Add(this);
            StorageSession.Begin(Well);
            Sync();
            HoardControls.Show(this);
        }

        private void EndSession(bool writeBack)
        {
            if (!m_open) return;
            m_open = false;
            Open.Remove(this);

            // Writing back must happen before the mirror is emptied, or the emptied slots would be
            // read as taken out.
            if (writeBack) Sync();

            Mirror?.RemoveAll();
            m_slots.Clear();

            StorageSession.End();
            HoardControls.Hide();
        }

        private void Update()
        {
            if (!m_open) return;

            StorageSession session = StorageSession.Current;
            InventoryGui gui = InventoryGui.instance;
            // Any way the window closes or switches container ends the session with a write-back,
            // so changes made in the last frame are kept.
            if (session == null || !gui || CurrentContainer(gui) != Container || !InventoryGui.IsVisible())
            {
                EndSession(true);
                return;
            }

            session.Update();
            // Runs every frame, before the 0.1 s poll limit, so an oversized drag is clamped
            // before the game can drop it.
            ClampDrag(gui);

            if (Time.time < m_nextPoll) return;
            m_nextPoll = Time.time + 0.1f;

            // Never reshuffle underneath an item the player is holding.
            if (IsDragging()) return;

            // Checked before change detection; a relayout runs Sync, which also writes back any
            // pending change.
            if (m_needsRelayout && !ModifierHeld() && Time.time > m_lastChange + 0.4f)
            {
                m_needsRelayout = false;
                Relayout();
                return;
            }

            if (!HasChanged() && !session.Dirty) return;

            // While a modifier is held the grid keeps its places; it is tidied once the key is released.
            if (ModifierHeld())
                WriteThrough(session);
            else
                Sync();
        }

        /// <summary>
        /// Compares the mirror's items against what they were when last rebuilt, so changes made to the
        /// mirror directly are noticed as well.
        /// </summary>
        private bool HasChanged()
        {
            Inventory inventory = Mirror;
            if (inventory == null) return false;

            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            // A count mismatch alone means a change, without looking up each slot.
            if (items.Count != m_slots.Count) return true;

            foreach (ItemDrop.ItemData item in items)
            {
                SlotState state;
                if (!m_slots.TryGetValue(item, out state) || state.Expected != item.m_stack) return true;
            }
            return false;
        }

        /// <summary>
        /// Writes any changes back, settles the player's inventory, then rebuilds the window. Called on
        /// open, when something changed, and whenever a filter or search changes.
        /// </summary>
        internal void Sync()
        {
            StorageSession session = StorageSession.Current;
            // With no session nothing is written back and the dirty flag stays set.
            if (session == null) return;
            // Write-back must come before Rebuild, which clears m_slots; rebuilding first would
            // lose every change made since the last build.
            WriteBack(session);
            SplitOversizedStacks(session);
            Rebuild(session);
            session.Dirty = false;
        }

        /// <summary>
        /// Writes outgoing changes back to the bound chests while the grid keeps its places, so slots do
        /// not move out from under the cursor while the player moves several items in a row.
        /// </summary>
        private void WriteThrough(StorageSession session)
        {
            WriteBack(session);
            SplitOversizedStacks(session);

            Inventory inventory = Mirror;
            if (inventory == null) return;

            Dictionary<ItemDrop.ItemData, SlotState> slots = new Dictionary<ItemDrop.ItemData, SlotState>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                SlotState state;
                // New instances get a key but are not written back again; their items were already
                // stored by WriteBack above.
                if (!m_slots.TryGetValue(item, out state)) state = new SlotState { Key = MatchKey(item) };
                state.Expected = item.m_stack;
                slots[item] = state;
            }

            // Room for what was just placed.
            int width = Mathf.Max(1, inventory.GetWidth());
            int have = inventory.GetHeight();
            // Adds one row once the items could fill every row but the last, so there is always
            // spare room to drop into, up to MaxRows.
            if (inventory.GetAllItems().Count > (have - 1) * width && have < MaxRows)
            {
                inventory.SetHeight(have + 1);
                m_totalRows = have + 1;
            }

            m_slots = slots;
            session.Dirty = false;
            m_lastChange = Time.time;
            // The grid is compacted later, once no modifier is held, no drag is in progress and
            // 0.4 s have passed since the last change.
            m_needsRelayout = true;
        }

        /// <summary>
        /// Shift or control held: changes are written back without rearranging the window underneath the
        /// cursor; the window tidies itself once the hold ends.
        /// </summary>
        private static bool ModifierHeld()
        {
            return ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false) ||
                   ZInput.GetKey(KeyCode.LeftControl, false) || ZInput.GetKey(KeyCode.RightControl, false);
        }

        // -----------------------------------------------------------------------
        // Write-back
        // -----------------------------------------------------------------------

        /// <summary>
        /// Reconciles the mirror against what it was built with, regardless of where a change came from.
        /// Anything added is stored into the bound chests, and what does not fit there is handed back to
        /// the player; anything removed is taken out of the bound chests.
        /// </summary>
        private void WriteBack(StorageSession session)
        {
            Inventory inventory = Mirror;
            if (inventory == null) return;

            HashSet<ItemDrop.ItemData> seen = new HashSet<ItemDrop.ItemData>();
            int movedIn = 0;
            int movedOut = 0;

            // Iterates a copy because StoreOrGiveBack and RemoveByKey can change inventories
            // during the loop.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                SlotState state;
                // Instance not recorded at the last rebuild: the whole stack counts as added,
                // whatever its key.
                if (!m_slots.TryGetValue(item, out state))
                {
                    // A slot the window never placed was put in from outside.
                    StoreOrGiveBack(session, item, item.m_stack);
                    movedIn += item.m_stack;
                    continue;
                }

                seen.Add(item);
                // Positive delta means the mirror gained items and they go to the chests; negative
                // means the player took items and that many are removed from the chests by key.
                int delta = item.m_stack - state.Expected;
                if (delta > 0)
                {
                    StoreOrGiveBack(session, item, delta);
                    movedIn += delta;
                }
                else if (delta < 0)
                {
                    movedOut += RemoveByKey(session, state.Key, -delta);
                }
            }

            // Mirror slots that were emptied entirely.
            foreach (KeyValuePair<ItemDrop.ItemData, SlotState> pair in m_slots)
            {
                if (seen.Contains(pair.Key)) continue;
                movedOut += RemoveByKey(session, pair.Value.Key, pair.Value.Expected);
            }

            if (movedIn > 0 || movedOut > 0)
                MimirsWellPlugin.Log.LogDebug($"Well write-back: {movedOut} taken out, {movedIn} put in");
        }

        private static int RemoveByKey(StorageSession session, string key, int amount)
        {
            int removed = 0;
            foreach (RuneChest chest in session.Chests)
            {
                // Stops once the request is met; chests are drained in the session's order, so
                // earlier chests empty first.
                if (amount <= 0) break;
                if (!chest || !chest.IsUsable) continue;
                Inventory inventory = chest.Inventory;
                if (inventory == null) continue;

                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                {
                    if (amount <= 0) break;
                    if (MatchKey(item) != key) continue;
                    int take = Mathf.Min(amount, item.m_stack);
                    inventory.RemoveItem(item, take);
                    amount -= take;
                    removed += take;
                }
            }

            // What is still missing is only logged; the mirror has already lost those items, so
            // the shortfall is not given back.
            if (amount > 0)
                MimirsWellPlugin.Log.LogWarning($"Well write-back could not find {amount} of {key} in the bound chests");
            return removed;
        }

        // -----------------------------------------------------------------------
        // The inventory patch calls these
        // -----------------------------------------------------------------------

        /// <summary>
        /// Moves a dragged stack into the Well and removes it from the source inventory, limited to what
        /// the Well has room for. Returns whether anything moved.
        /// </summary>
        internal static bool AcceptDrop(Inventory mirror, Inventory from, ItemDrop.ItemData item, int amount, int x, int y)
        {
            if (from == null || item == null) return false;
            List<ItemDrop.ItemData> slots = SlotsOf(mirror);
            if (slots == null) return false;

            // Clamped to at least 1 and at most the dragged stack, then cut down to what the
            // chests have room for; a zero or negative request still tries one item.
            amount = Mathf.Clamp(amount, 1, item.m_stack);

            StorageSession session = StorageSession.Current;
            if (session == null) return false;
            amount = session.CapacityFor(item, amount);
            if (amount <= 0) return false;

            ItemDrop.ItemData target = null;
            foreach (ItemDrop.ItemData slot in slots)
            {
                if (slot.m_gridPos.x == x && slot.m_gridPos.y == y) { target = slot; break; }
            }

            if (target != null && MatchKey(target) == MatchKey(item))
            {
                // Same grouping key: the drop merges into the existing slot, which can grow past
                // one stack; the next write-back sees the raised total and stores the difference.
                target.m_stack += amount;
            }
            else
            {
                // An empty target cell is used as dropped on; a cell holding a different item
                // sends the drop to the first free cell, growing the grid by a row if needed.
                Vector2i free = target == null ? new Vector2i(x, y) : TakeFreeSlot(mirror, slots);
                // No cell is left even after growing to MaxRows, so the stack goes straight into
                // the chests without a mirror slot, and only what was stored leaves the source.
                if (free.x < 0)
                {
                    int stored = session.StoreIntoChests(item, amount);
                    if (stored <= 0) return false;
                    from.RemoveItem(item, stored);
                    return true;
                }

                // A clone, never the dragged instance, so m_slots has no entry for it and the next
                // write-back treats the whole stack as put in from outside.
                ItemDrop.ItemData entry = item.Clone();
                entry.m_stack = amount;
                entry.m_equipped = false;
                entry.m_gridPos = free;
                slots.Add(entry);
            }

            // Runs after the mirror holds the items, so a drop that is refused above leaves the
            // source untouched.
            from.RemoveItem(item, amount);
            return true;
        }

        /// <summary>
        /// A free slot, growing the mirror by a row when the grid is full, up to <see cref="MaxRows"/>.
        /// </summary>
        private static Vector2i TakeFreeSlot(Inventory mirror, List<ItemDrop.ItemData> slots)
        {
            Vector2i free = FreeSlot(mirror, slots);
            if (free.x >= 0) return free;

            int height = mirror.GetHeight();
            if (height >= MaxRows) return new Vector2i(-1, -1);

            mirror.SetHeight(height + 1);
            return new Vector2i(0, height);
        }

        private static Vector2i FreeSlot(Inventory mirror, List<ItemDrop.ItemData> slots)
        {
            int width = mirror.GetWidth();
            int height = mirror.GetHeight();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    bool taken = false;
                    foreach (ItemDrop.ItemData slot in slots)
                    {
                        if (slot.m_gridPos.x == x && slot.m_gridPos.y == y) { taken = true; break; }
                    }
                    if (!taken) return new Vector2i(x, y);
                }
            }
            return new Vector2i(-1, -1);
        }

        // -----------------------------------------------------------------------
        // Mirror contents
        // -----------------------------------------------------------------------

        /// <summary>
        /// The identity items are grouped by: name, quality, variant and world level, and for items that
        /// cannot stack also durability and crafter.
        /// </summary>
        private static string MatchKey(ItemDrop.ItemData item)
        {
            // Built from name, quality, variant and world level, so stacks that differ only in
            // those fields are never merged or removed in each other's place.
            string core = item.m_shared.m_name + "|" + item.m_quality + "|" + item.m_variant + "|" + item.m_worldLevel;
            // Stackable items ignore durability and crafter, so any copies with the same core key
            // are one group.
            if (item.m_shared.m_maxStackSize > 1) return core;

            // Durability rounded to one decimal, e.g. 99.96 and 100.04 both give "100.0" and share
            // a key.
            return core + "|" + item.m_durability.ToString("F1") + "|" + item.m_crafterName;
        }

        private static void StoreOrGiveBack(StorageSession session, ItemDrop.ItemData item, int amount)
        {
            if (amount <= 0) return;
            int stored = session.StoreIntoChests(item, amount);
            int leftover = amount - stored;
            if (leftover <= 0) return;
            GiveBack(session, item, leftover, false);
        }

        /// <summary>
        /// Gives items back to the player as far as there is room. What still does not fit is dropped into
        /// the world in front of the player.
        /// </summary>
        private static void GiveBack(StorageSession session, ItemDrop.ItemData template, int amount, bool tryChestsFirst)
        {
            if (amount <= 0) return;
            if (tryChestsFirst)
            {
                amount -= session.StoreIntoChests(template, amount);
                if (amount <= 0) return;
            }

            Player player = Player.m_localPlayer;
            int maxStack = Mathf.Max(1, template.m_shared.m_maxStackSize);

            // Without a local player nothing is given back or dropped and the rest is lost.
            while (amount > 0 && player)
            {
                int take = Mathf.Min(amount, maxStack);
                ItemDrop.ItemData entry = template.Clone();
                entry.m_stack = take;
                entry.m_equipped = false;
                if (!player.GetInventory().CanAddItem(entry, take) || !player.GetInventory().AddItem(entry)) break;
                amount -= take;
            }

            // Everything was given back to the player, which shows the full message, since this
            // only runs when the chests had no room.
            if (amount <= 0)
            {
                Message("$mw_msg_hoardfull");
                return;
            }

            if (!player)
                return;

            ItemDrop.ItemData drop = template.Clone();
            drop.m_stack = amount;
            drop.m_equipped = false;
            // Dropped one unit ahead of and above the player.
            ItemDrop.DropItem(drop, amount,
                player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
            Message("$mw_msg_dropped");
        }

        /// <summary>
        /// Splits any stack in the player's inventory that is larger than its maximum stack size into
        /// separate stacks. What does not fit goes to the bound chests, or is dropped.
        /// </summary>
        private static void SplitOversizedStacks(StorageSession session)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            Inventory inventory = player.GetInventory();
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                int max = item.m_shared.m_maxStackSize;
                if (max <= 1)
                    continue;

                int excess = item.m_stack - max;
                if (excess <= 0)
                    continue;

                // The original keeps exactly one full stack; only the excess is re-added in new
                // stacks of at most max.
                item.m_stack = max;

                ItemDrop.ItemData template = item.Clone();
                int remaining = excess;
                while (remaining > 0)
                {
                    int take = Mathf.Min(remaining, max);
                    ItemDrop.ItemData entry = template.Clone();
                    entry.m_stack = take;
                    entry.m_equipped = false;
                    if (!inventory.CanAddItem(entry, take) || !inventory.AddItem(entry))
                        break;
                    remaining -= take;
                }

                if (remaining > 0)
                    GiveBack(session, template, remaining, true);
            }
        }

        // -----------------------------------------------------------------------
        // Window contents
        // -----------------------------------------------------------------------

        /// <summary>
        /// Rebuilds the mirror from the bound chests and sizes the grid to what is being listed. The engine
        /// indexes slots as <c>y * width + x</c>, so the grid simply grows downwards.
        /// </summary>
        private void Rebuild(StorageSession session)
        {
            Inventory inventory = Mirror;
            if (inventory == null) return;

            // Groups are sorted before positions are given, so new entries fill free cells in sort
            // order.
            List<HoardEntry> groups = BuildGroups(session);
            groups.Sort(CompareGroups);

            int width = Mathf.Max(1, inventory.GetWidth());

            List<ItemDrop.ItemData> slots = SlotsOf(inventory);
            if (slots == null) return;

            // Slots keep their place across rebuilds so picking something up does not reshuffle the
            // window. New entries fill the first free slots.
            Dictionary<HoardEntry, Vector2i> assigned = new Dictionary<HoardEntry, Vector2i>();
            HashSet<int> occupied = new HashSet<int>();
            foreach (HoardEntry entry in groups)
            {
                Vector2i position;
                // Known keys keep their old cell; a cell outside the current width or already
                // taken by an earlier group is dropped and that group is placed fresh.
                if (!m_positions.TryGetValue(entry.Key, out position)) continue;
                int index = position.y * width + position.x;
                if (position.x >= width || !occupied.Add(index)) continue;
                assigned[entry] = position;
            }

            int next = 0;
            foreach (HoardEntry entry in groups)
            {
                if (assigned.ContainsKey(entry)) continue;
                while (occupied.Contains(next)) next++;
                occupied.Add(next);
                assigned[entry] = new Vector2i(next % width, next / width);
            }

            // The grid follows what is stored: one row more than the furthest group uses, never fewer than
            // the configured minimum.
            int last = 0;
            int used = -1;
            foreach (KeyValuePair<HoardEntry, Vector2i> pair in assigned)
            {
                last = Mathf.Max(last, pair.Value.y);
                used = Mathf.Max(used, pair.Value.y * width + pair.Value.x);
            }
            // One spare row below the lowest used row leaves room to drop items in; e.g. the
            // lowest used row 3 gives 5 rows unless MinRows is larger.
            m_totalRows = Mathf.Max(MinRows, last + 2);

            // The game's slot list is cleared and refilled directly, so the mirror holds only
            // fresh clones keyed in m_slots; older instances become unknown.
            slots.Clear();
            m_slots.Clear();
            m_positions.Clear();
            inventory.SetHeight(m_totalRows);

            foreach (KeyValuePair<HoardEntry, Vector2i> pair in assigned)
            {
                HoardEntry entry = pair.Key;
                // Groups with a zero total are given a cell but never get a slot.
                if (entry.Total <= 0) continue;
                ItemDrop.ItemData slot = entry.Sample.Clone();
                slot.m_equipped = false;
                slot.m_stack = entry.Total;
                slot.m_gridPos = pair.Value;
                slots.Add(slot);
                m_slots[slot] = new SlotState { Key = entry.Key, Expected = entry.Total };
                m_positions[entry.Key] = pair.Value;
            }

            UpdateWeightMethod?.Invoke(inventory, null);

            // Gaps left in the grid are closed by a later relayout.
            m_needsRelayout = used + 1 > assigned.Count;
            m_lastChange = Time.time;

            UpdateTitle(session, groups.Count);
            HoardControls.Refresh();
        }

        private List<HoardEntry> BuildGroups(StorageSession session)
        {
            List<HoardEntry> groups = new List<HoardEntry>();
            Dictionary<string, HoardEntry> byKey = new Dictionary<string, HoardEntry>();

            foreach (RuneChest chest in session.Chests)
            {
                Inventory inventory = chest.Inventory;
                if (inventory == null) continue;

                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (!Matches(item)) continue;
                    string key = MatchKey(item);

                    HoardEntry entry;
                    if (!byKey.TryGetValue(key, out entry))
                    {
                        entry = new HoardEntry { Key = key, Sample = item };
                        groups.Add(entry);
                        byKey[key] = entry;
                    }

                    // Anything that cannot stack stays on its own entry, so every copy shows up rather
                    // than just the first one found.
                    if (item.m_shared.m_maxStackSize <= 1 && entry.Total > 0)
                    {
                        entry = new HoardEntry { Key = key, Sample = item };
                        groups.Add(entry);
                    }

                    entry.Total += item.m_stack;
                }
            }

            return groups;
        }

        private bool Matches(ItemDrop.ItemData item)
        {
            if (m_search.Length > 0 &&
                Localization.instance.Localize(item.m_shared.m_name)
                    .IndexOf(m_search, StringComparison.CurrentCultureIgnoreCase) < 0)
                return false;

            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            switch (m_filter)
            {
                case ItemFilter.Materials:
                    return type == ItemDrop.ItemData.ItemType.Material ||
                           type == ItemDrop.ItemData.ItemType.Ammo ||
                           type == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
                case ItemFilter.Food:
                    return type == ItemDrop.ItemData.ItemType.Consumable ||
                           type == ItemDrop.ItemData.ItemType.Fish;
                case ItemFilter.Weapons:
                    return type == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                           type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                           type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ||
                           type == ItemDrop.ItemData.ItemType.Bow ||
                           type == ItemDrop.ItemData.ItemType.Shield ||
                           type == ItemDrop.ItemData.ItemType.Torch;
                case ItemFilter.Armor:
                    return type == ItemDrop.ItemData.ItemType.Helmet ||
                           type == ItemDrop.ItemData.ItemType.Chest ||
                           type == ItemDrop.ItemData.ItemType.Legs ||
                           type == ItemDrop.ItemData.ItemType.Shoulder ||
                           type == ItemDrop.ItemData.ItemType.Hands ||
                           type == ItemDrop.ItemData.ItemType.Utility ||
                           type == ItemDrop.ItemData.ItemType.Trinket;
                case ItemFilter.Tools:
                    return type == ItemDrop.ItemData.ItemType.Tool;
                case ItemFilter.Misc:
                    return type == ItemDrop.ItemData.ItemType.Misc ||
                           type == ItemDrop.ItemData.ItemType.Trophy ||
                           type == ItemDrop.ItemData.ItemType.Customization ||
                           type == ItemDrop.ItemData.ItemType.None;
                default: // All
                    return true;
            }
        }

        private int CompareGroups(HoardEntry a, HoardEntry b)
        {
            switch (m_sort)
            {
                case SortMode.Amount:
                    return b.Total.CompareTo(a.Total);
                case SortMode.Weight:
                    // Heaviest group first by total weight, weight per item times total.
                    return (b.Sample.m_shared.m_weight * b.Total).CompareTo(a.Sample.m_shared.m_weight * a.Total);
                default:
                    int name = string.Compare(Localization.instance.Localize(a.Sample.m_shared.m_name),
                        Localization.instance.Localize(b.Sample.m_shared.m_name), StringComparison.CurrentCultureIgnoreCase);
                    // Same name sorts the larger total first.
                    return name != 0 ? name : b.Total.CompareTo(a.Total);
            }
        }

        private void UpdateTitle(StorageSession session, int shown)
        {
            Container.m_name = session.Denied > 0
                ? $"$mw_well_name <color=#d08a8a>({session.Denied} $mw_ui_busy)</color>"
                : "$mw_well_name";
        }

        internal void SetSearch(string search)
        {
            search = search ?? string.Empty;
            if (m_search == search) return;
            m_search = search;
            Relayout();
        }

        private void Relayout()
        {
            m_positions.Clear();
            Sync();
        }

        internal void SetFilter(ItemFilter filter)
        {
            if (m_filter == filter) return;
            m_filter = filter;
            Relayout();
        }

        internal void CycleFilter()
        {
            // Wraps across seven filter values; this must match the number of ItemFilter members.
            m_filter = (ItemFilter)(((int)m_filter + 1) % 7);
            Relayout();
        }

        internal void CycleSort()
        {
            // Wraps across three sort modes.
            m_sort = (SortMode)(((int)m_sort + 1) % 3);
            Relayout();
        }

        // -----------------------------------------------------------------------
        // The player's drag state
        // -----------------------------------------------------------------------

        /// <summary>
        /// A mirror slot holds the whole group, which can be larger than one stack. Clamp a drag out of the
        /// mirror to one stack, so the write-back removes only that much from the real chests.
        /// </summary>
        private void ClampDrag(InventoryGui gui)
        {
            if (DragItemField == null || DragInventoryField == null || DragAmountField == null) return;

            ItemDrop.ItemData item = DragItemField.GetValue(gui) as ItemDrop.ItemData;
            if (item == null) return;
            Inventory from = DragInventoryField.GetValue(gui) as Inventory;
            if (from == null || from != Mirror) return;

            int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
            // Only an int amount above one stack is lowered; the held item's own stack is not
            // changed.
            if (DragAmountField.GetValue(gui) is int amount && amount > max)
                DragAmountField.SetValue(gui, max);
        }

        private static bool IsDragging()
        {
            if (!InventoryGui.instance || DragItemField == null) return false;
            return DragItemField.GetValue(InventoryGui.instance) != null;
        }

        internal static ItemDrop.ItemData DragItem(InventoryGui gui)
        {
            return DragItemField?.GetValue(gui) as ItemDrop.ItemData;
        }

        internal static Inventory DragInventory(InventoryGui gui)
        {
            return DragInventoryField?.GetValue(gui) as Inventory;
        }

        internal static int DragAmount(InventoryGui gui)
        {
            return DragAmountField?.GetValue(gui) is int amount ? amount : 0;
        }

        internal static void ReportFull()
        {
            // Shown at most once a second.
            if (Time.time < s_nextFullMessage) return;
            s_nextFullMessage = Time.time + 1f;
            Message("$mw_msg_hoardfull");
        }

        internal static void ClearDrag(InventoryGui gui)
        {
            // Null item, null inventory and zero amount clear the drag.
            SetupDragItemMethod?.Invoke(gui, new object[] { null, null, 0 });
        }

        private static Container CurrentContainer(InventoryGui gui)
        {
            return CurrentContainerField != null ? CurrentContainerField.GetValue(gui) as Container : null;
        }

        private static void Message(string token)
        {
            if (Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localization.instance.Localize(token));
        }
    }
}
