using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MimirsWell
{
    /// <summary>
    ///     <para>Items moved onto the mirror inventory are handed to the hoard instead of vanilla.</para>
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    static class InventoryMoveItemToThisPatch
    {
        // Runs before vanilla so a move onto the mirror inventory never touches its slots;
        // returning false skips the original, and __result carries the hoard's answer.
        private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item,
            int amount, int x, int y, ref bool __result)
        {
            // Any inventory that is not the mirror falls through to the vanilla move unchanged.
            if (!HoardContainer.IsMirror(__instance)) return true;

            // AcceptDrop decides the whole outcome, and a false result means nothing was stored.
            __result = HoardContainer.AcceptDrop(__instance, fromInventory, item, amount, x, y);
            // Tells the player the hoard could not take the item.
            if (!__result) HoardContainer.ReportFull();
            // The vanilla method is always skipped for the mirror, whether or not the drop
            // succeeded.
            return false;
        }
    }

    /// <summary>
    ///     <para>A dragged stack dropped on a hoard slot is handed to the hoard instead of vanilla.</para>
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    static class InventoryGuiSelectedItemPatch
    {
        /// <summary>
        /// Covers a drop made by clicking a slot while dragging, which does not pass through
        /// MoveItemToThis.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, Vector2i pos)
        {
            // A null grid or any grid other than the mirror keeps the vanilla click behaviour.
            if (!grid || !HoardContainer.IsMirror(grid.GetInventory())) return true;

            ItemDrop.ItemData item = HoardContainer.DragItem(__instance);
            Inventory player = HoardContainer.DragInventory(__instance);
            // With no drag in progress, or a drag that started in the mirror itself, vanilla
            // handles the click, so moving stacks within the hoard is not sent back into the
            // hoard.
            if (item == null || player == null || HoardContainer.IsMirror(player)) return true;

            // Only the amount being dragged is offered, which may be part of a stack.
            int amount = HoardContainer.DragAmount(__instance);
            if (HoardContainer.AcceptDrop(grid.GetInventory(), player, item, amount, pos.x, pos.y))
            {
                // The drag is cleared only on success; on failure it stays in hand so the stack is
                // not lost.
                HoardContainer.ClearDrag(__instance);
            }
            else
            {
                HoardContainer.ReportFull();
            }

            // Vanilla is skipped on both success and failure, so it never places the item into a
            // mirror slot itself.
            return false;
        }
    }

    /// <summary>
    ///     <para>A drag out of the hoard holds at most one full stack, the rest stays for a second trip.</para>
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
    static class InventoryGuiSetupDragItemPatch
    {
        /// <summary>
        /// Rewrites the amount before vanilla builds the drag, so the rest of the pile stays in the
        /// hoard.
        /// </summary>
        private static void Prefix(ItemDrop.ItemData item, Inventory inventory, ref int amount)
        {
            // Drags out of ordinary inventories keep their full amount.
            if (item == null || !HoardContainer.IsMirror(inventory)) return;

            // Max(1, ...) keeps the cap at one or more even when the max stack size is 0; a pile
            // of 250 with a stack size of 100 drags 100.
            amount = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
        }
    }

    /// <summary>
    ///     <para>Hides the container name and the take all and stack all buttons while the window shows the hoard</para>
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    static class InventoryGuiUpdateContainerPatch
    {
        /// <summary>
        /// Records that elements were hidden, so Restore only re-enables what this patch turned
        /// off.
        /// </summary>
        private static bool s_hidden;

        /// <summary>
        /// Runs after vanilla refreshes the container panel, so the hide is applied again on every
        /// refresh.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            // Leaves the panel as vanilla set it whenever no hoard is open.
            if (!HoardContainer.AnyOpen) return;

            if (__instance.m_containerName) __instance.m_containerName.enabled = false;
            SetActive(__instance.m_takeAllButton, false);
            SetActive(__instance.m_stackAllButton, false);
            s_hidden = true;
        }

        /// <summary>
        ///     <para>Brings the hidden elements back once a regular container is shown</para>
        /// </summary>
        internal static void Restore(InventoryGui gui)
        {
            // Without this flag a regular container would always have its buttons forced active,
            // even when vanilla hid them.
            if (!s_hidden || !gui) return;

            s_hidden = false;
            if (gui.m_containerName) gui.m_containerName.enabled = true;
            SetActive(gui.m_takeAllButton, true);
            SetActive(gui.m_stackAllButton, true);
        }

        /// <summary>
        /// Only toggles on a real change, so a null button or a repeat call does nothing.
        /// </summary>
        private static void SetActive(Button button, bool active)
        {
            if (button && button.gameObject.activeSelf != active) button.gameObject.SetActive(active);
        }
    }

    /// <summary>
    ///     <para>Hides the content weight line while the hoard is open.</para>
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainerWeight")]
    static class InventoryGuiContainerWeightPatch
    {
        /// <summary>
        /// Runs after vanilla updates the weight text, so the shown or hidden state is set again
        /// every update.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            if (!__instance.m_containerWeight) return;

            Transform parent = __instance.m_containerWeight.transform.parent;
            if (!parent) return;

            // The whole parent of the weight line is switched, not just the text, and it comes
            // back once no hoard is open.
            bool active = !HoardContainer.AnyOpen;
            if (parent.gameObject.activeSelf != active) parent.gameObject.SetActive(active);
        }
    }

    /// <summary>
    ///     <para>Starts the storage session when the hoard is shown, otherwise restores the hidden container elements.</para>
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    static class InventoryGuiShowPatch
    {
        /// <summary>
        /// Runs before Show, so the session and locks are started before the window draws the
        /// hoard.
        /// </summary>
        private static void Prefix(InventoryGui __instance, Container container)
        {
            // A hoard still open from before ends here, so switching windows writes back and its
            // session neither hides the new window's elements nor ends the next session.
            HoardContainer.CloseAll();
            // A null container means the plain inventory is being opened, which also restores the
            // hidden elements.
            HoardContainer hoard = container ? container.GetComponent<HoardContainer>() : null;
            if (hoard)
            {
                hoard.BeginSession();
            }
            else
            {
                InventoryGuiUpdateContainerPatch.Restore(__instance);
            }
        }
    }

    /// <summary>
    /// Closing the inventory window for any reason closes every open hoard, which ends the session
    /// and frees its locks.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    static class InventoryGuiHidePatch
    {
        private static void Postfix()
        {
            HoardContainer.CloseAll();
        }
    }

    /// <summary>
    ///     <para>The hoard is not a real container and is never saved</para>
    /// </summary>
    [HarmonyPatch(typeof(Container), "Save")]
    static class ContainerSavePatch
    {
        /// <summary>
        /// Skipping Save for a hoard keeps the gathered mirror contents out of its ZDO.
        /// </summary>
        private static bool Prefix(Container __instance)
        {
            return !__instance.GetComponent<HoardContainer>();
        }
    }

    /// <summary>
    ///     <para>The hoard never receives default items</para>
    /// </summary>
    [HarmonyPatch(typeof(Container), "AddDefaultItems")]
    static class ContainerAddDefaultItemsPatch
    {
        /// <summary>
        /// Stops vanilla from filling the mirror with default items.
        /// </summary>
        private static bool Prefix(Container __instance)
        {
            return !__instance.GetComponent<HoardContainer>();
        }
    }

    /// <summary>
    /// Loading is skipped for a hoard, and false is reported as the result, so the hoard's contents
    /// come only from the mirror.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Load")]
    static class ContainerLoadPatch
    {
        /// <summary>
        ///     <para>There is nothing to load for the hoard</para>
        /// </summary>
        private static bool Prefix(Container __instance, ref bool __result)
        {
            // Every container that is not a hoard loads as usual.
            if (!__instance.GetComponent<HoardContainer>()) return true;

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    static class ContainerHoverTextPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            MimirsWellStation well = __instance.GetComponent<MimirsWellStation>();
            if (well)
            {
                // The count is taken on every hover, so it follows chests being built or
                // destroyed.
                __result += Localization.instance.Localize(
                    $"\n<color=#8fc7ff>$mw_well_bound: {well.GetChestsInRange().Count}</color>");
                return;
            }

            RuneChest chest = __instance.GetComponent<RuneChest>();
            if (!chest)
            {
                // Plain chests only get the upgrade hint.
                __result += ChestUpgrade.HoverText(__instance);
                return;
            }

            // 0 stands for no local player, so any lock held by a player counts as held by
            // another.
            long playerID = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
            // A chest locked by someone else shows only the busy line, without link state or
            // upgrade hint.
            if (RuneChest.IsLockedByOther(__instance, playerID))
            {
                __result += Localization.instance.Localize("\n<color=#d08a8a>$mw_chest_busy</color>");
                return;
            }

            __result += chest.IsLinked
                ? Localization.instance.Localize("\n<color=#8fc7ff>$mw_chest_linked</color>")
                : Localization.instance.Localize("\n<color=#9a8f80>$mw_chest_unlinked</color>");
            __result += ChestUpgrade.HoverText(__instance);
        }
    }

    /// <summary>
    ///     <para>Wielding the chisel carves an upgradable chest instead of opening it. A rune chest taken by another player cannot be opened, the container interaction is skipped entirely.</para>
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    static class ContainerInteractPatch
    {
        /// <summary>
        /// A held interaction and any other character skip the chisel branch.
        /// </summary>
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            if (!hold && character == Player.m_localPlayer && ChestUpgrade.Find(__instance) != null)
            {
                // The state is logged on every tap of an upgradable chest, whether or not the
                // chisel is wielded.
                ChestUpgrade.LogState(__instance);
                if (ChestUpgrade.WieldsChisel())
                {
                    // Returning false means the chest is not opened on the same tap that carves
                    // it.
                    __result = ChestUpgrade.Upgrade(__instance);
                    return false;
                }
            }

            if (!__instance.GetComponent<RuneChest>()) return true;

            long playerID = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
            // Unlocked chests, and chests the local player locked, open as usual.
            if (!RuneChest.IsLockedByOther(__instance, playerID)) return true;

            if (character == Player.m_localPlayer && Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$mw_chest_busy"));
            }
            // Reports the interaction as handled, so it does not fall through to anything else.
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// These RPC patches run on the chest owner; a request from a player other than the lock holder
    /// is dropped with no reply.
    /// </summary>
    [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
    static class ContainerRequestOpenPatch
    {
        private static bool Prefix(Container __instance, long playerID)
        {
            // playerID comes from the request, so the lock holder may still open the chest.
            return !RuneChest.IsLockedByOther(__instance, playerID);
        }
    }

    [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
    static class ContainerRequestStackPatch
    {
        private static bool Prefix(Container __instance, long playerID)
        {
            return !RuneChest.IsLockedByOther(__instance, playerID);
        }
    }

    [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
    static class ContainerRequestTakeAllPatch
    {
        private static bool Prefix(Container __instance, long playerID)
        {
            return !RuneChest.IsLockedByOther(__instance, playerID);
        }
    }
}
