/*
 * Registers the mod's English and German display strings with Jotunn's localization manager. The
 * keys are the names that game code looks up with a leading dollar sign, such as $mw_chest_busy in
 * the chest hover text and interact message, or $mw_well_bound in the well's hover text. The
 * German table carries the same keys as the English one, in the same order.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace MimirsWell
{
    internal static class Translations
    {
        public static void Register()
        {
            // Both tables go into the one CustomLocalization returned by the manager.
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();

            // Values are plain text only. The hover text supplies the colour tags around them, and
            // for mw_well_bound it also adds the colon and the chest count.
            localization.AddTranslation("English", new Dictionary<string, string>
            {
                { "jotunn_cat_mimir", "Mímir" },
                { "mw_well_name", "Mímir's Well" },
                { "mw_well_desc", "A rune stone bound to the well of wisdom. Look into it to see everything stored in the rune chests around it." },
                { "mw_well_use", "Look into the well" },
                { "mw_well_bound", "Bound rune chests" },
                { "mw_runechest_wood",             "Rune chest" },
                { "mw_runechest_wood_desc",        "A wooden chest carved with binding runes. Mímir's Well can see into it." },
                { "mw_runechest_iron",             "Bound rune chest" },
                { "mw_runechest_iron_desc",        "An iron-bound chest carved with binding runes. Mímir's Well can see into it." },
                { "mw_runechest_blackmetal",       "Blackmetal rune chest" },
                { "mw_runechest_blackmetal_desc",  "A blackmetal chest carved with binding runes. Mímir's Well can see into it." },
                { "mw_chisel", "Rune chisel" },
                { "mw_chisel_desc", "Carved from fine wood and bronze, its edge knows the binding runes. Carry it and marking a chest costs nothing." },
                { "mw_upgrade_to", "Carve into a" },
                { "mw_upgrade_needs_chisel", "needs the rune chisel" },
                { "mw_upgrade_hold_chisel", "hold the rune chisel" },
                { "mw_upgrade_done", "The runes take hold" },
                { "mw_upgrade_failed", "The chest does not answer" },
                { "mw_chest_linked", "Bound to Mímir's Well" },
                { "mw_chest_unlinked", "No well in reach, the runes are silent" },
                { "mw_chest_busy", "Someone is looking into this chest" },
                { "mw_ui_title", "Mímir's Well" },
                { "mw_ui_search", "Search..." },
                { "mw_ui_network", "Hoard" },
                { "mw_ui_chests", "chests" },
                { "mw_ui_slots", "slots" },
                { "mw_ui_busy", "in use" },
                { "mw_ui_waiting", "binding..." },
                { "mw_ui_inventory", "Your inventory" },
                { "mw_ui_all", "All" },
                { "mw_ui_materials", "Materials" },
                { "mw_ui_food", "Food" },
                { "mw_ui_weapons", "Weapons" },
                { "mw_ui_armor", "Armor" },
                { "mw_ui_tools", "Tools" },
                { "mw_ui_misc", "Other" },
                { "mw_ui_sort_name", "Sort: Name" },
                { "mw_ui_sort_amount", "Sort: Amount" },
                { "mw_ui_sort_weight", "Sort: Weight" },
                { "mw_ui_quickstack", "Sort in" },
                { "mw_ui_storeall", "Store all" },
                { "mw_ui_close", "Close" },
                { "mw_ui_hint", "Left click: stack · Shift: all · Right click: one" },
                { "mw_ui_empty", "The well is quiet. Build rune chests nearby." },
                { "mw_ui_hidden", "more stacks" },
                { "mw_ui_stacks", "stacks" },
                { "mw_msg_full", "Your inventory is full" },
                { "mw_msg_hoardfull", "The rune chests are full" },
                { "mw_msg_dropped", "The rune chests are full, dropped at your feet" },
                { "mw_msg_stored", "Stored" }
            });

            // Each entry takes effect only under exactly the key spelled in the English table, so
            // a renamed key must change in both tables and at every place that looks it up.
            localization.AddTranslation("German", new Dictionary<string, string>
            {
                { "jotunn_cat_mimir", "Mímir" },
                { "mw_well_name", "Mímirs Brunnen" },
                { "mw_well_desc", "Ein Runenstein, gebunden an den Brunnen der Weisheit. Blick hinein und sieh alles, was in den Runentruhen ringsum lagert." },
                { "mw_well_use", "In den Brunnen blicken" },
                { "mw_well_bound", "Gebundene Runentruhen" },
                { "mw_runechest_wood",            "Runentruhe" },
                { "mw_runechest_wood_desc",       "Eine Holztruhe mit eingeritzten Bindungsrunen. Mímirs Brunnen kann hineinsehen." },
                { "mw_runechest_iron",            "Beschlagene Runentruhe" },
                { "mw_runechest_iron_desc",       "Eine eisenbeschlagene Truhe mit Bindungsrunen. Mímirs Brunnen kann hineinsehen." },
                { "mw_runechest_blackmetal",      "Schwarzmetall-Runentruhe" },
                { "mw_runechest_blackmetal_desc", "Eine Schwarzmetalltruhe mit Bindungsrunen. Mímirs Brunnen kann hineinsehen." },
                { "mw_chisel", "Runenmeißel" },
                { "mw_chisel_desc", "Aus Feinholz und Bronze gefertigt, seine Schneide kennt die Bindungsrunen. Wer ihn trägt, zeichnet Truhen ohne Kosten." },
                { "mw_upgrade_to", "Verwandeln in" },
                { "mw_upgrade_needs_chisel", "braucht den Runenmeißel" },
                { "mw_upgrade_hold_chisel", "Runenmeißel in die Hand nehmen" },
                { "mw_upgrade_done", "Die Runen greifen" },
                { "mw_upgrade_failed", "Die Truhe antwortet nicht" },
                { "mw_chest_linked", "Gebunden an Mímirs Brunnen" },
                { "mw_chest_unlinked", "Kein Brunnen in Reichweite, die Runen schweigen" },
                { "mw_chest_busy", "Jemand blickt gerade in diese Truhe" },
                { "mw_ui_title", "Mímirs Brunnen" },
                { "mw_ui_search", "Suchen..." },
                { "mw_ui_network", "Hort" },
                { "mw_ui_chests", "Truhen" },
                { "mw_ui_slots", "Plätze" },
                { "mw_ui_busy", "belegt" },
                { "mw_ui_waiting", "binde..." },
                { "mw_ui_inventory", "Dein Inventar" },
                { "mw_ui_all", "Alle" },
                { "mw_ui_materials", "Material" },
                { "mw_ui_food", "Nahrung" },
                { "mw_ui_weapons", "Waffen" },
                { "mw_ui_armor", "Rüstung" },
                { "mw_ui_tools", "Werkzeug" },
                { "mw_ui_misc", "Sonst." },
                { "mw_ui_sort_name", "Sort.: Name" },
                { "mw_ui_sort_amount", "Sort.: Anzahl" },
                { "mw_ui_sort_weight", "Sort.: Gewicht" },
                { "mw_ui_quickstack", "Einsortieren" },
                { "mw_ui_storeall", "Alles einlagern" },
                { "mw_ui_close", "Schließen" },
                { "mw_ui_hint", "Linksklick: Stapel · Shift: alles · Rechtsklick: eins" },
                { "mw_ui_empty", "Der Brunnen ist still. Baue Runentruhen in der Nähe." },
                { "mw_ui_hidden", "weitere Stapel" },
                { "mw_ui_stacks", "Stapel" },
                { "mw_msg_full", "Dein Inventar ist voll" },
                { "mw_msg_hoardfull", "Die Runentruhen sind voll" },
                { "mw_msg_dropped", "Runentruhen voll, vor deinen Füßen abgelegt" },
                { "mw_msg_stored", "Eingelagert" }
            });
        }
    }
}
