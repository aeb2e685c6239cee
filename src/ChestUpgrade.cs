/*
 * Lets the local player replace a vanilla chest with the matching rune chest tier while holding a
 * rune chisel. Find strips the "(Clone)" suffix from the chest's instance name and looks it up in
 * Steps to get the target prefab. Both HoverText and Upgrade start from that lookup. Upgrade runs
 * its checks in a fixed order: chisel held, valid network view, chest free, ward access, prefab
 * present, ownership claimed. It then clones the items, spawns the new chest at the same pose,
 * refills it, copies the creator fields and destroys the old chest through its ZNetView.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MimirsWell
{
    // Chisel-based chest tiers. With the chisel held, using a chest replaces it in place
    // with its next tier, keeping its contents.
    internal static class ChestUpgrade
    {
        /// <summary>
        /// IsChisel also compares the drop prefab name against this constant, so an item counts as
        /// a chisel by either this name or its shared name token.
        /// </summary>
        internal const string ChiselPrefab = "MW_RuneChisel";

        // True while the local player carries a rune chisel anywhere in the inventory.
        internal static bool HasChisel()
        {
            Player player = Player.m_localPlayer;
            if (!player)
            {
                return false;
            }

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (IsChisel(item))
                {
                    return true;
                }
            }

            return false;
        }

        // True when the chisel is held. Checks every route: the current weapon, the
        // private right-hand field, and a scan of the inventory for an equipped chisel.
        internal static bool WieldsChisel()
        {
            Player player = Player.m_localPlayer;
            if (!player)
            {
                return false;
            }

            if (IsChisel(player.GetCurrentWeapon()))
            {
                return true;
            }

            // RightItemField is null if the reflection lookup failed. This route is then skipped
            // and the inventory scan below still runs.
            if (RightItemField != null && IsChisel(RightItemField.GetValue(player) as ItemDrop.ItemData))
            {
                return true;
            }

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_equipped && IsChisel(item))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsChisel(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }

            // Either check alone is enough: the shared name token first, then the drop prefab's
            // name.
            if (item.m_shared.m_name == "$mw_chisel")
            {
                return true;
            }

            return item.m_dropPrefab && item.m_dropPrefab.name == ChiselPrefab;
        }

        // Records what a chest hover resolves to and the chisel state at that moment,
        // so a failed upgrade attempt can be traced from the log.
        internal static void LogState(Container chest)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData weapon = player ? player.GetCurrentWeapon() : null;
            ItemDrop.ItemData right = RightItemField?.GetValue(player) as ItemDrop.ItemData;
            MimirsWellPlugin.Log.LogDebug(
                "Chest interact: " + (chest ? CleanName(chest.gameObject.name) : "none") +
                ", upgrade target " + (Find(chest) ?? "none") +
                ", current weapon '" + (weapon != null ? weapon.m_shared.m_name : "none") +
                "', right hand '" + (right != null ? right.m_shared.m_name : "none") +
                "', carries chisel " + HasChisel() + ", wields chisel " + WieldsChisel());
        }

        // Prefab an existing chest upgrades into, null when the chest has no tier up.
        internal static string Find(Container chest)
        {
            if (!chest)
            {
                return null;
            }

            string target;
            // Example: a placed chest named "piece_chest(Clone)" cleans to "piece_chest" and
            // yields "MW_RuneChest_Iron". A rune chest's own name is not a key, so it returns null
            // and tiers advance one step at a time.
            return Steps.TryGetValue(CleanName(chest.gameObject.name), out target) ? target : null;
        }

        // Hover suffix: shows what the chest becomes and what engaging it needs.
        internal static string HoverText(Container chest)
        {
            string target = Find(chest);
            if (target == null)
            {
                return string.Empty;
            }

            // The shown name is the Piece's m_name token when the prefab has a Piece, otherwise
            // the raw prefab name.
            GameObject prefab = PrefabManager.Instance.GetPrefab(target);
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            string name = piece ? piece.m_name : target;

            // There are three hover states: wielding shows the use-key prompt, carrying but not
            // wielding shows the hold hint, and having no chisel shows the needs hint.
            if (WieldsChisel())
            {
                return Localization.instance.Localize("\n<color=#8fc7ff>[<b>$KEY_Use</b>] $mw_upgrade_to " + name + "</color>");
            }

            return HasChisel()
                ? Localization.instance.Localize("\n<color=#9a8f80>$mw_upgrade_to " + name + ": $mw_upgrade_hold_chisel</color>")
                : Localization.instance.Localize("\n<color=#9a8f80>$mw_upgrade_to " + name + ": $mw_upgrade_needs_chisel</color>");
        }

        /// <summary>
        /// Returns false only when there is no target, no local player or no valid net view. Every
        /// other path returns true, including refusals that only show a message or log a warning.
        /// </summary>
        internal static bool Upgrade(Container chest)
        {
            string target = Find(chest);
            Player player = Player.m_localPlayer;
            if (target == null || !player)
            {
                return false;
            }

            if (!WieldsChisel())
            {
                Message(HasChisel() ? "$mw_upgrade_hold_chisel" : "$mw_upgrade_needs_chisel");
                return true;
            }

            ZNetView view = chest.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                return false;
            }

            // An open chest, or one locked by another player, stops the upgrade before its
            // contents are copied.
            if (chest.IsInUse() || RuneChest.IsLockedByOther(chest, player.GetPlayerID()))
            {
                Message("$mw_chest_busy");
                return true;
            }

            // A denied ward check returns true with the chest untouched and no message from this
            // method.
            if (!PrivateArea.CheckAccess(chest.transform.position, 0, true))
            {
                return true;
            }

            GameObject replacement = PrefabManager.Instance.GetPrefab(target);
            if (!replacement)
            {
                MimirsWellPlugin.Log.LogWarning("Upgrade target " + target + " is not available");
                return true;
            }

            // Ownership must be held before destroying through the view. If the claim does not
            // take effect, nothing has been copied or spawned yet.
            view.ClaimOwnership();
            if (!view.IsOwner())
            {
                Message("$mw_upgrade_failed");
                return true;
            }

            // Items are cloned because the originals belong to the inventory that is destroyed
            // with the old chest.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
            {
                items.Add(item.Clone());
            }

            Vector3 position = chest.transform.position;
            Quaternion rotation = chest.transform.rotation;
            Piece old = chest.GetComponent<Piece>();

            GameObject instance = Object.Instantiate(replacement, position, rotation);
            Container container = instance.GetComponent<Container>();
            Piece piece = instance.GetComponent<Piece>();
            if (!container)
            {
                Object.Destroy(instance);
                MimirsWellPlugin.Log.LogWarning("Upgrade target " + target + " has no container");
                return true;
            }

            Inventory inventory = container.GetInventory();
            foreach (ItemDrop.ItemData item in items)
            {
                // Each item first tries its old grid slot. If that slot is taken or outside the
                // new grid, the position-free AddItem places it in a free slot.
                if (!inventory.AddItem(item, item.m_gridPos))
                {
                    inventory.AddItem(item);
                }
            }

            // Copies the creator identity onto the new piece. Any field that AccessTools cannot
            // find is skipped, so a missing field leaves the default value.
            CopyCreator(old, piece);
            // The old chest is removed only after the replacement is spawned and filled.
            view.Destroy();
            if (piece && piece.m_placeEffect != null)
            {
                piece.m_placeEffect.Create(position, rotation);
            }

            Message("$mw_upgrade_done");
            return true;
        }

        private static void CopyCreator(Piece from, Piece to)
        {
            if (!from || !to)
            {
                return;
            }

            foreach (string field in new[] { "m_creator", "m_creatorPlatformUserIDIndex" })
            {
                FieldInfo info = AccessTools.Field(typeof(Piece), field);
                if (info != null)
                {
                    info.SetValue(to, info.GetValue(from));
                }
            }
        }

        private static string CleanName(string name)
        {
            // Example: "piece_chest_wood(Clone)" becomes "piece_chest_wood". A name without the
            // marker is returned unchanged. The comparison is ordinal.
            int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return i < 0 ? name : name.Substring(0, i);
        }

        private static void Message(string token)
        {
            if (Player.m_localPlayer)
            {
                // The token is localized before it is shown in the centre of the screen, and
                // nothing is shown when there is no local player.
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localization.instance.Localize(token));
            }
        }

        /// <summary>
        /// Keys are cleaned vanilla chest prefab names and values are rune chest prefab names
        /// resolved through PrefabManager.
        /// </summary>
        private static readonly Dictionary<string, string> Steps = new Dictionary<string, string>
        {
            { "piece_chest_wood", "MW_RuneChest_Wood" },
            { "piece_chest", "MW_RuneChest_Iron" },
            { "piece_chest_blackmetal", "MW_RuneChest_Blackmetal" }
        };

        /// <summary>
        /// Resolved once when the type initializes and shared by WieldsChisel and LogState to read
        /// the private right-hand item.
        /// </summary>
        private static readonly FieldInfo RightItemField = AccessTools.Field(typeof(Humanoid), "m_rightItem");
    }
}
