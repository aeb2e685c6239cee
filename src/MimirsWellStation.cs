using System.Collections.Generic;
using UnityEngine;

namespace MimirsWell
{
    /// <summary>
    ///     Mimir's Well. Every rune chest in range looks for a well, and the well's container is
    ///     how the well window opens.
    /// </summary>
    public class MimirsWellStation : MonoBehaviour
    {
        /// <summary>
        ///     Every spawned well, so rune chests can find theirs without a physics query.
        /// </summary>
        internal static readonly List<MimirsWellStation> All = new();

        /// <summary>
        ///     The well's glow object.
        /// </summary>
        public GameObject? m_glow;

        /// <summary>
        ///     PrivateArea's own circle, shown only while the local player hovers the well.
        /// </summary>
        public CircleProjector? m_areaMarker;

        /// <summary>
        ///     The stone's mesh renderer.
        /// </summary>
        public MeshRenderer? m_model;

        private ZNetView m_nview = null!;

        /// <summary>
        /// Read on every use so a synced server value takes effect without a restart.
        /// </summary>
        public static float Radius => MimirsWellPlugin.NetworkRadius.Value;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            // An instance without a ZDO, such as the prefab itself, has no place in the world.
            if (!m_nview || m_nview.GetZDO() == null)
            {
                return;
            }

            All.Add(this);

            if (m_areaMarker)
            {
                // Hidden at start; UpdateAreaMarker shows it on hover.
                m_areaMarker.m_radius = Radius;
                m_areaMarker.gameObject.SetActive(false);
            }

            // Five checks a second instead of every frame.
            InvokeRepeating(nameof(UpdateAreaMarker), 0.2f, 0.2f);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        /// <summary>
        ///     Echoes PrivateArea.UpdateAreaMarker: the circle appears only on the hovered stone.
        /// </summary>
        private void UpdateAreaMarker()
        {
            if (!m_areaMarker)
            {
                return;
            }

            bool show = false;
            Player player = Player.m_localPlayer;
            if (player)
            {
                GameObject hover = player.GetHoverObject();
                // GetComponentInParent lets any child collider of the well count as hovering it.
                show = hover && hover.GetComponentInParent<MimirsWellStation>() == this;
            }

            if (show)
            {
                // The radius is refreshed while shown so a changed config shows at the right size.
                m_areaMarker.m_radius = Radius;
            }

            if (m_areaMarker.gameObject.activeSelf != show)
            {
                m_areaMarker.gameObject.SetActive(show);
            }
        }

        /// <summary>
        ///     A squared distance check over the loaded rune chests.
        /// </summary>
        internal List<RuneChest> GetChestsInRange()
        {
            float radius = Radius;
            Vector3 position = transform.position;
            List<RuneChest> chests = new();
            foreach (RuneChest chest in RuneChest.All)
            {
                // Destroyed chests can stay in the list until they remove themselves, so dead
                // entries are skipped.
                if (!chest)
                {
                    continue;
                }

                if (!chest.IsUsable)
                {
                    continue;
                }

                // Squared distances avoid a square root; a 20 m radius compares against 400.
                if ((chest.transform.position - position).sqrMagnitude <= radius * radius)
                {
                    chests.Add(chest);
                }
            }

            return chests;
        }

        /// <summary>
        ///     The closest well within a rune chest's range, or null.
        /// </summary>
        internal static MimirsWellStation? FindWellFor(Vector3 position)
        {
            MimirsWellStation? best = null;
            float bestDistance = float.MaxValue;
            // Squared once for the loop; the strict less-than keeps the first of two wells at the
            // same distance.
            float squaredRadius = Radius * Radius;

            foreach (MimirsWellStation well in All)
            {
                if (!well)
                {
                    continue;
                }

                float distance = (well.transform.position - position).sqrMagnitude;
                if (distance <= squaredRadius && distance < bestDistance)
                {
                    best = well;
                    bestDistance = distance;
                }
            }

            return best;
        }
    }
}
