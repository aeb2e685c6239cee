/*
 * Runs one well's storage session. Begin ends any earlier session, publishes the new one as
 * Current and asks each accessible rune chest in range for a lock; the chests answer through
 * OnLockResult, either at once or later over RPC. Update expires requests that got no answer,
 * drops chests that were destroyed or became unusable, and refreshes the locks it holds so they do
 * not time out. StoreIntoChests and CapacityFor use only granted chests, and End releases them.
 * Dirty is raised whenever the bound chests or their contents change, and only code outside this
 * file clears it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MimirsWell
{
    internal class HoardEntry
    {
        public string Key;
        public ItemDrop.ItemData Sample;
        public int Total;
    }

    /// <summary>
    ///     <para>One open well: locks each rune chest in range and stores into them</para>
    /// </summary>
    internal class StorageSession
    {
        /// <summary>
        /// The single live session, which RuneChest reads to deliver lock results; it is null
        /// between End and the next Begin.
        /// </summary>
        public static StorageSession Current { get; private set; }

        public readonly MimirsWellStation Well;
        public int Denied { get; private set; }
        public int PendingCount => m_pending.Count;
        /// <summary>
        /// Returns the locked list itself rather than a copy, so callers see chests that are added
        /// or removed later.
        /// </summary>
        public List<RuneChest> Chests => m_locked;

        private readonly List<RuneChest> m_locked = new List<RuneChest>();
        /// <summary>
        /// Chests whose lock request is still open, each with the Time.time deadline after which
        /// Update counts it as denied.
        /// </summary>
        private readonly Dictionary<RuneChest, float> m_pending = new Dictionary<RuneChest, float>();
        /// <summary>
        /// Starts true so the first reader rebuilds even before any lock result arrives.
        /// </summary>
        public bool Dirty { get; set; } = true;

        /// <summary>
        /// Zero at start, so the first Update refreshes every lock already held.
        /// </summary>
        private float m_nextHeartbeat;

        private StorageSession(MimirsWellStation well)
        {
            Well = well;
        }

        public static StorageSession Begin(MimirsWellStation well)
        {
            End();

            StorageSession session = new StorageSession(well);
            // Must be set before RequestLock runs below, because a chest owned by this peer
            // reports its result synchronously through Current.
            Current = session;

            // Radius query over every loaded chest. Only those whose guard stone permits access are locked.
            foreach (RuneChest chest in well.GetChestsInRange())
            {
                if (!chest.IsAccessible())
                {
                    // Chests blocked by a guard stone are only counted and are never asked for a
                    // lock.
                    session.Denied++;
                    continue;
                }

                // Registered before RequestLock because OnLockResult ignores chests that are not
                // pending. An answer within three seconds counts; after that, Update has already
                // recorded a denial.
                session.m_pending[chest] = Time.time + 3f;
                chest.RequestLock();
            }

            // These counts already include locks this peer granted itself during the loop, while
            // remote answers still show as pending.
            MimirsWellPlugin.Log.LogDebug(
                $"Well opened: {well.GetChestsInRange().Count} rune chests in range, " +
                $"{session.m_locked.Count} bound, {session.m_pending.Count} pending, {session.Denied} denied " +
                $"(radius {MimirsWellStation.Radius}m, {RuneChest.All.Count} rune chests loaded)");

            return session;
        }

        public static void End()
        {
            StorageSession session = Current;
            // With Current null, RuneChest ignores lock answers that are still in flight.
            Current = null;
            if (session == null) return;

            foreach (RuneChest chest in session.m_locked)
            {
                if (chest) chest.Unlock();
            }
            session.m_locked.Clear();
            session.m_pending.Clear();
        }

        public bool IsPending(RuneChest chest) => m_pending.ContainsKey(chest);

        public void OnLockResult(RuneChest chest, bool granted)
        {
            // Each chest is settled once, so a duplicate answer or one arriving after its timeout
            // changes nothing.
            if (!m_pending.Remove(chest)) return;

            if (granted)
            {
                m_locked.Add(chest);
            }
            else
            {
                // Denied mixes the guard stone refusals from Begin with refused or timed out lock
                // requests.
                Denied++;
            }
            Dirty = true;
        }

        public void OnChestLost(RuneChest chest)
        {
            m_pending.Remove(chest);
            if (m_locked.Remove(chest)) Dirty = true;
        }

        public void Update()
        {
            if (m_pending.Count > 0)
            {
                // Timed out chests are collected first and settled after the loop, since
                // OnLockResult removes them from m_pending while it is being enumerated.
                List<RuneChest> timedOut = null;
                foreach (KeyValuePair<RuneChest, float> entry in m_pending)
                {
                    if (Time.time > entry.Value) (timedOut ?? (timedOut = new List<RuneChest>())).Add(entry.Key);
                }
                if (timedOut != null)
                {
                    foreach (RuneChest chest in timedOut) OnLockResult(chest, false);
                }
            }

            // Walks backwards so that RemoveAt does not shift entries that have not been checked
            // yet.
            for (int i = m_locked.Count - 1; i >= 0; i--)
            {
                if (!m_locked[i] || !m_locked[i].IsUsable)
                {
                    m_locked.RemoveAt(i);
                    Dirty = true;
                }
            }

            if (Time.time >= m_nextHeartbeat)
            {
                // A refresh every three seconds keeps the ZDO timestamp well inside the fifteen
                // second timeout that IsLockedByOther applies.
                m_nextHeartbeat = Time.time + 3f;
                foreach (RuneChest chest in m_locked) chest.RefreshLock();
            }
        }

        public int StoreIntoChests(ItemDrop.ItemData item, int amount)
        {
            if (item == null || amount <= 0) return 0;

            // Prefer chests that already hold this item.
            List<RuneChest> sorted = new List<RuneChest>(m_locked);
            // Holds yields 1 or 0, so comparing b to a puts chests that already hold the item
            // first; the order among equal chests is not fixed.
            sorted.Sort((a, b) => Holds(b, item).CompareTo(Holds(a, item)));

            int stored = 0;
            foreach (RuneChest chest in sorted)
            {
                if (amount <= 0) break;
                if (!chest || !chest.IsUsable || !chest.IsLocked) continue;

                Inventory inventory = chest.Inventory;
                if (inventory == null) continue;

                // Example: amount 50, a first chest fitting 30 and a second fitting 40 take 30 and
                // then 20, for stored 50. Only clones go in, and the passed item is left
                // untouched.
                int part = FitAmount(inventory, item, amount);
                if (part <= 0) continue;

                ItemDrop.ItemData copy = item.Clone();
                copy.m_stack = part;
                copy.m_equipped = false;
                if (!inventory.AddItem(copy)) continue;

                amount -= part;
                stored += part;
            }

            if (stored > 0) Dirty = true;
            return stored;
        }

        public int CapacityFor(ItemDrop.ItemData item, int amount)
        {
            if (item == null || amount <= 0) return 0;

            int free = 0;
            foreach (RuneChest chest in m_locked)
            {
                // Each chest is asked only for the part still missing, so the loop stops once
                // enough room is found; unlike StoreIntoChests, the chests are not sorted here.
                if (free >= amount) break;
                if (!chest || !chest.IsUsable || !chest.IsLocked) continue;

                Inventory inventory = chest.Inventory;
                if (inventory != null) free += FitAmount(inventory, item, amount - free);
            }
            return Mathf.Min(free, amount);
        }

        private static int Holds(RuneChest chest, ItemDrop.ItemData item)
        {
            if (!chest) return 0;
            Inventory inventory = chest.Inventory;
            // Matches by the shared item name only.
            return inventory == null ? 0 : inventory.CountItems(item.m_shared.m_name) > 0 ? 1 : 0;
        }

        /// <summary>
        ///     <para>Largest amount the inventory accepts, found by a binary search over CanAddItem.</para>
        /// </summary>
        private static int FitAmount(Inventory inventory, ItemDrop.ItemData item, int want)
        {
            if (want <= 0) return 0;
            // The full amount is tried first, so the search runs only when something does not fit.
            if (inventory.CanAddItem(item, want)) return want;

            int lo = 0, hi = want;
            while (lo < hi)
            {
                // Rounding the midpoint up lets lo advance when hi is lo plus one, which ends the
                // loop. Example: want 10 with room for 7 probes 8, 6 and 7 and returns 7. This
                // assumes a smaller amount fits whenever a larger one does.
                int mid = (lo + hi + 1) / 2;
                if (inventory.CanAddItem(item, mid))
                    lo = mid;
                else
                    hi = mid - 1;
            }
            return lo;
        }
    }
}
