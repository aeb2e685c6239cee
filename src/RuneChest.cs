using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MimirsWell
{
    /// <summary>
    ///     <para>A rune carved chest. Mímir's Well reads the hoard straight out of its inventory, items inside can still be taken out normally.</para>
    /// </summary>
    public class RuneChest : MonoBehaviour
    {
        internal static readonly List<RuneChest> All = new List<RuneChest>();

        private static readonly MethodInfo CheckAccessMethod =
            AccessTools.Method(typeof(Container), "CheckAccess");

        // Storage locks. The lock is kept in the chest's ZDO together with a timestamp on ZNet time. Only the
        // owner writes it and keeps refreshing it, so a lock that is no longer refreshed times out by itself.
        private const string LockOwnerKey = "MW_lockBy";
        private const string LockTimeKey = "MW_lockAt";
        /// <summary>
        /// In seconds of ZNet time; a lock whose timestamp is this old or older no longer blocks,
        /// even if the owner field is still set.
        /// </summary>
        private const double LockTimeout = 15.0;

        internal Container Container;

        private ZNetView m_nview;
        private Light m_glow;
        private bool m_linked;
        internal bool IsLocked { get; private set; }
        internal bool IsLinked => m_linked;

        internal Inventory Inventory => Container ? Container.GetInventory() : null;

        /// <summary>
        /// `this` catches a destroyed component; the rest rules out a missing view, ZDO, container
        /// or inventory.
        /// </summary>
        internal bool IsUsable => this && m_nview && m_nview.IsValid() && Container &&
                                  Container.GetInventory() != null;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            Container = GetComponent<Container>();
            // A chest without a network view, ZDO or container is not registered, so it never
            // shows up in All.
            if (!m_nview || m_nview.GetZDO() == null || !Container) return;

            // Registers the lock RPCs on every peer, because the owner that has to answer can be
            // any of them.
            m_nview.Register<long>("MW_RequestLock", RPC_RequestLock);
            m_nview.Register<bool>("MW_LockResponse", RPC_LockResponse);

            All.Add(this);
            CreateGlow();
            // A random start delay of 0.4 to 1.4 s spreads the once-per-second link checks of many
            // chests across frames.
            InvokeRepeating(nameof(UpdateLink), Random.Range(0.4f, 1.4f), 1f);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            // Removes the chest from an open session right away, so it is never stored into after
            // being destroyed.
            StorageSession.Current?.OnChestLost(this);
        }

        private void CreateGlow()
        {
            if (!MimirsWellPlugin.RuneGlow.Value) return;

            GameObject glowObject = new GameObject("MW_RuneGlow");
            glowObject.transform.SetParent(transform, false);
            glowObject.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            m_glow = glowObject.AddComponent<Light>();
            m_glow.type = LightType.Point;
            m_glow.color = new Color(0.45f, 0.72f, 1f);
            m_glow.range = 2.2f;
            // Starts dark, and UpdateGlow sets the brightness once the link is known.
            m_glow.intensity = 0f;
            m_glow.shadows = LightShadows.None;
        }

        private void UpdateLink()
        {
            m_linked = MimirsWellStation.FindWellFor(transform.position) != null;
            UpdateGlow();
        }

        private void UpdateGlow()
        {
            if (!m_glow) return;
            // Unlinked gives 0, linked gives 0.45, and linked and locked gives 1.3.
            m_glow.intensity = !m_linked ? 0f : IsLocked ? 1.3f : 0.45f;
        }

        // Guard stone check for chests that honour guard stones
        internal bool IsAccessible()
        {
            if (!Container || !Container.m_checkGuardStone) return true;
            // Only chests marked to honour guard stones are checked, at the chest's own position.
            return PrivateArea.CheckAccess(transform.position, 0f, false, false);
        }

        /// <summary>
        ///     <para>Takes the lock directly when this peer owns the chest, otherwise asks the owner over RPC. The result is reported to the current storage session.</para>
        /// </summary>
        internal void RequestLock()
        {
            StorageSession session = StorageSession.Current;
            if (!IsUsable || !Player.m_localPlayer)
            {
                session?.OnLockResult(this, false);
                return;
            }

            if (m_nview.IsOwner())
            {
                // Even as owner, a chest opened normally or locked by another player is refused.
                if (Container.IsInUse() || IsLockedByOther(Container, LocalPlayerID))
                {
                    session?.OnLockResult(this, false);
                }
                else
                {
                    Lock();
                    session?.OnLockResult(this, true);
                }
                return;
            }

            // Clears any older wait; the owner's response sets it again if needed.
            m_awaitingOwnership = false;
            m_nview.InvokeRPC("MW_RequestLock", Player.m_localPlayer.GetPlayerID());
        }

        private void RPC_RequestLock(long sender, long playerID)
        {
            if (!m_nview.IsOwner()) return; // only the owner answers, an unanswered request times out

            // The owner checks guard stone access for the asking player through the container's
            // private CheckAccess method.
            bool granted = !Container.IsInUse() && !IsLockedByOther(Container, playerID) && HasAccess(playerID);
            if (granted)
            {
                // Push the chest state over before the ownership arrives, so the sender has a complete
                // inventory to read instead of an empty one that fills in later.
                ZDO zdo = m_nview.GetZDO();
                ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
                // Ownership moves to the asker, who then writes the lock itself, since only the
                // owner writes the lock.
                zdo.SetOwner(sender);
            }
            // Sent on refusal as well, so the asker does not have to wait out the timeout.
            m_nview.InvokeRPC(sender, "MW_LockResponse", granted);
        }

        private void RPC_LockResponse(long sender, bool granted)
        {
            StorageSession session = StorageSession.Current;
            // Responses that arrive after the session ended or the chest timed out are ignored.
            if (session == null || !session.IsPending(this)) return;

            if (!granted)
            {
                session.OnLockResult(this, false);
                return;
            }

            if (m_nview.IsOwner())
            {
                Lock();
                session.OnLockResult(this, true);
            }
            else
            {
                m_awaitingOwnership = true; // SetOwner grant still on its way
                // Gives the ownership change 2 s to arrive; Update grants or refuses the lock when
                // it does or when time runs out.
                m_awaitingUntil = Time.time + 2f;
            }
        }

        private bool m_awaitingOwnership;
        private float m_awaitingUntil;

        /// <summary>
        /// Polls every frame only while an ownership grant is awaited.
        /// </summary>
        private void Update()
        {
            if (!m_awaitingOwnership) return;

            StorageSession session = StorageSession.Current;
            if (session == null || !session.IsPending(this))
            {
                m_awaitingOwnership = false;
                return;
            }

            if (IsUsable && m_nview.IsOwner())
            {
                m_awaitingOwnership = false;
                Lock();
                session.OnLockResult(this, true);
            }
            else if (Time.time > m_awaitingUntil)
            {
                m_awaitingOwnership = false;
                session.OnLockResult(this, false);
            }
        }

        private static double NetTime => ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0.0;

        private static long LocalPlayerID => Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;

        private void Lock()
        {
            IsLocked = true;
            WriteLock(LocalPlayerID);
            UpdateGlow();
        }

        internal void Unlock()
        {
            IsLocked = false;
            if (IsUsable && m_nview.IsOwner()) WriteLock(0L);
            UpdateGlow();
        }

        internal void RefreshLock()
        {
            if (IsLocked && IsUsable && m_nview.IsOwner()) WriteLock(LocalPlayerID);
        }

        private void WriteLock(long playerID)
        {
            ZDO zdo = m_nview.GetZDO();
            if (zdo == null) return;
            zdo.Set(LockOwnerKey, playerID);
            // A cleared lock also zeroes the timestamp; a held one records the whole seconds of
            // ZNet time.
            zdo.Set(LockTimeKey, playerID == 0L ? 0L : (long)NetTime);
        }

        /// <summary>
        ///     <para>Read straight from the ZDO, so it holds on every peer</para>
        /// </summary>
        internal static bool IsLockedByOther(Container container, long playerID)
        {
            if (!container) return false;

            ZNetView nview = container.GetComponent<ZNetView>();
            ZDO zdo = nview && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null) return false;

            long owner = zdo.GetLong(LockOwnerKey);
            if (owner == 0L || owner == playerID) return false;

            // Example: a lock written at 100 still blocks at 114.9 and stops blocking at 115.
            return NetTime - zdo.GetLong(LockTimeKey) < LockTimeout;
        }

        private bool HasAccess(long playerID)
        {
            // If the method cannot be found, access is granted; an exception while invoking it
            // denies access.
            if (CheckAccessMethod == null) return true;
            try
            {
                return (bool)CheckAccessMethod.Invoke(Container, new object[] { playerID });
            }
            catch
            {
                return false;
            }
        }
    }
}
