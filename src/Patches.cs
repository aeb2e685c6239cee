/*
 * Holds two Harmony postfixes. After InventoryGrid.UpdateGui, on a well's mirrored inventory, the
 * first reads the private m_elements list by reflection and sets each shown amount text to the
 * stack count of the item at that slot. After Hud.Awake, the second only logs the build menu's tab
 * count and the well piece's category.
 */
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MimirsWell
{
    /// <summary>
    ///     For a well's mirrored inventory, the grid's amount texts show each item's stack count.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class InventoryGridAmountPatch
    {
        /// <summary>
        /// The field is resolved once. If it is not found, the ?. in the postfix makes the patch do
        /// nothing.
        /// </summary>
        private static readonly FieldInfo ElementsField = AccessTools.Field(typeof(InventoryGrid), "m_elements");

        private static void Postfix(InventoryGrid __instance)
        {
            Inventory inventory = __instance.GetInventory();
            if (!HoardContainer.IsMirror(inventory))
            {
                return;
            }

            if (ElementsField?.GetValue(__instance) is not System.Collections.IEnumerable elements)
            {
                return;
            }

            foreach (object entry in elements)
            {
                // Only amount texts the vanilla pass left enabled are rewritten, so hidden amounts
                // stay hidden.
                if (entry is InventoryElement element && element.m_amount && element.m_amount.enabled)
                {
                    ItemDrop.ItemData item = ItemAt(inventory, element.Position);
                    if (item != null)
                    {
                        element.m_amount.text = item.m_stack.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// A linear scan that returns the first item at the slot. It returns null for an empty
        /// slot, and the caller then leaves the vanilla text.
        /// </summary>
        private static ItemDrop.ItemData? ItemAt(Inventory inventory, Vector2i position)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_gridPos == position)
                {
                    return item;
                }
            }

            return null;
        }
    }

    /// <summary>
    ///     Logs the build menu's category tab count and the category the well sits in.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "Awake")]
    internal static class HudAwakePatch
    {
        private static void Postfix(Hud __instance)
        {
            GameObject? well = PrefabManager.Instance.GetPrefab("MW_MimirsWell");
            Piece? piece = well ? well.GetComponent<Piece>() : null;
            // -1 marks a missing tab array in the log line.
            int tabs = __instance.m_pieceCategoryTabs != null ? __instance.m_pieceCategoryTabs.Length : -1;
            MimirsWellPlugin.Log.LogDebug(
                $"Build menu has {tabs} category tabs, the well sits in category {(piece ? piece.m_category.ToString() : "unknown")}");
        }
    }
}
