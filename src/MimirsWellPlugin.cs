/*
 * Registers the mod with BepInEx. Awake binds the config entries, registers the translations,
 * waits for Jotunn's vanilla-prefabs event to add the pieces, and applies the Harmony patches in
 * this assembly. AddPieces runs once, unsubscribing itself even when a step throws. It adds the
 * piece category, the well, three rune chests and the chisel, each a clone of a vanilla prefab
 * registered with Jotunn's managers. The well is a cloned guard stone: its PrivateArea is removed
 * and a Container, a MimirsWellStation and a HoardContainer are added. The static config entries
 * stay null until Awake has run.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MimirsWell
{
    /// <summary>
    ///     Mimir's Well. A well built at the workbench gathers the stacks of the rune chests in its
    ///     range into one window. Adds the well, the rune chests and the rune chisel.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    internal class MimirsWellPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "bravonix.MimirsWell";
        public const string PluginName = "Mimir's Well";
        public const string PluginVersion = "1.0.0";

        public const string PieceCategory = "Mimir";

        /// <summary>
        ///     Prefab name of the Hammer, the vanilla build table.
        /// </summary>
        public const string PieceTable = "Hammer";

        /// <summary>
        /// Both are set first in Awake. RenderIcon reads Instance.Info for its render requests.
        /// </summary>
        internal static MimirsWellPlugin Instance = null!;
        internal static ManualLogSource Log = null!;

        /// <summary>
        /// Other classes read these static entries. They are null until Awake binds them.
        /// </summary>
        internal static ConfigEntry<float> NetworkRadius = null!;
        internal static ConfigEntry<bool> RuneGlow = null!;
        internal static ConfigEntry<int> HoardWidth = null!;
        internal static ConfigEntry<int> HoardRows = null!;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // The acceptable range clamps the radius to 5 to 40 meters. IsAdminOnly marks the
            // entry for Jotunn's admin-only config sync.
            NetworkRadius = Config.Bind(
                "Network",
                "Radius",
                20f,
                new ConfigDescription(
                    "Range in meters within which rune chests are bound to Mímir's Well. " +
                    "Chests further away than the loaded area cannot be reached anyway.",
                    new AcceptableValueRange<float>(5f, 40f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            HoardWidth = Config.Bind(
                "Window",
                "Columns",
                8,
                new ConfigDescription(
                    "Slots per row in the well window.",
                    new AcceptableValueRange<int>(4, 12)));

            HoardRows = Config.Bind(
                "Window",
                "MaxRows",
                10,
                new ConfigDescription(
                    "Most rows the well window may grow to. Stacks beyond that stay in their chests and " +
                    "are counted in the title.",
                    new AcceptableValueRange<int>(3, 16)));

            RuneGlow = Config.Bind(
                "Visuals",
                "RuneGlow",
                true,
                "Rune chests glow softly while bound to a well.");

            Translations.Register();

            // Cloning needs the vanilla prefabs to exist, so piece creation waits for this event.
            // Harmony patching happens right away.
            PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
            new Harmony(PluginGUID).PatchAll();

            Log.LogInfo($"{PluginName} {PluginVersion} loaded");
        }

        private void AddPieces()
        {
            // The finally block removes the handler even if a registration throws, so AddPieces
            // runs at most once. A throw skips every piece after the failing one.
            try
            {
                PieceManager.Instance.AddPieceCategory(PieceCategory);

                AddWell();

                // Each rune chest clones a vanilla chest of matching tier. The wood and iron
                // chests need the workbench, the blackmetal chest the forge.
                AddRuneChest("MW_RuneChest_Wood", "piece_chest_wood", "$mw_runechest_wood", "$mw_runechest_wood_desc",
                    "piece_workbench", Req("Wood", 10), Req("FineWood", 4), Req("GreydwarfEye", 2));
                AddRuneChest("MW_RuneChest_Iron", "piece_chest", "$mw_runechest_iron", "$mw_runechest_iron_desc",
                    "piece_workbench", Req("FineWood", 10), Req("Iron", 2), Req("ElderBark", 4));
                AddRuneChest("MW_RuneChest_Blackmetal", "piece_chest_blackmetal", "$mw_runechest_blackmetal", "$mw_runechest_blackmetal_desc",
                    "forge", Req("BlackMetal", 6), Req("FineWood", 10), Req("Tar", 2), Req("SurtlingCore", 1));

                AddChisel();
            }
            finally
            {
                PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;
            }
        }

        /// <summary>
        ///     The rune chisel, a clone of the Hammer, the vanilla build tool.
        /// </summary>
        private void AddChisel()
        {
            // The clone takes the chisel's prefab name, with the Hammer as its source. A failed
            // clone leaves the rest of AddPieces unaffected.
            GameObject chisel = PrefabManager.Instance.CreateClonedPrefab(ChestUpgrade.ChiselPrefab, PieceTable);
            if (!chisel)
            {
                Log.LogError($"Could not clone {PieceTable}, the rune chisel is not available");
                return;
            }

            // The prefab is the Hammer clone, so it gets the chisel's own texts and no build table.
            ItemDrop itemDrop = chisel.GetComponent<ItemDrop>();
            if (itemDrop)
            {
                ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
                shared.m_name = "$mw_chisel";
                shared.m_description = "$mw_chisel_desc";
                shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
                shared.m_maxStackSize = 1;
                shared.m_useDurability = false;
                // With a single-item stack, no durability and no build pieces, the clone keeps the
                // Hammer's model and loses its building role.
                shared.m_buildPieces = null;
            }

            // The false argument is Jotunn's fixReference flag, so the clone's references are
            // taken as they are. AddItem's result is only logged.
            bool added = ItemManager.Instance.AddItem(new CustomItem(chisel, false, new ItemConfig
            {
                Name = "$mw_chisel",
                Description = "$mw_chisel_desc",
                Amount = 1,
                CraftingStation = "piece_workbench",
                Icon = RenderIcon(chisel),
                Requirements = new[]
                {
                    Req("FineWood", 10), Req("Bronze", 3), Req("GreydwarfEye", 10), Req("SurtlingCore", 1),
                },
            }));
            // itemDrop may be null here. The ?. then prints an empty item name instead of
            // throwing.
            Log.LogDebug($"Rune chisel registered: {added}, prefab '{chisel.name}', item name '{itemDrop?.m_itemData.m_shared.m_name}'");
        }

        /// <summary>
        ///     Renders an icon for a cloned prefab, or null when rendering fails.
        /// </summary>
        private static Sprite? RenderIcon(GameObject prefab)
        {
            // Any render exception becomes a null icon, so the piece or item still registers, just
            // without an icon.
            try
            {
                // UseCache lets RenderManager reuse an earlier render of this prefab instead of
                // rendering it again.
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Rotation = RenderManager.IsometricRotation,
                    UseCache = true,
                    TargetPlugin = Instance.Info.Metadata,
                });
            }
            catch (System.Exception e)
            {
                Log.LogWarning($"Could not render an icon for {prefab.name}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        ///     The wooden chest's window background, for the well window.
        /// </summary>
        private static Sprite? ChestBackground()
        {
            // Yields null when the wood chest prefab or its Container is missing. The well then
            // keeps the default background.
            GameObject chest = PrefabManager.Instance.GetPrefab("piece_chest_wood");
            Container? container = chest ? chest.GetComponent<Container>() : null;
            return container ? container.m_bkg : null;
        }

        /// <summary>
        /// Every requirement built here has Recover set, so deconstructing a piece returns its
        /// materials.
        /// </summary>
        private static RequirementConfig Req(string item, int amount) =>
            new() { Item = item, Amount = amount, Recover = true };

        private void AddWell()
        {
            // The well is the guard stone's clone, with its PrivateArea swapped for a Container.
            GameObject cloned = PrefabManager.Instance.CreateClonedPrefab("MW_MimirsWell", "guard_stone");
            if (!cloned)
            {
                Log.LogError("Could not clone guard_stone, Mímir's Well is not available");
                return;
            }

            // The station is added while the PrivateArea still exists, because the station takes
            // the area marker and the stone renderer from it.
            MimirsWellStation station = cloned.AddComponent<MimirsWellStation>();

            PrivateArea? privateArea = cloned.GetComponent<PrivateArea>();
            // Without a PrivateArea, the hover offset falls back to 1 and the stone stays null for
            // WellModel.Apply and the station.
            float hoverOffset = 1f;
            MeshRenderer? stone = null;
            if (privateArea)
            {
                station.m_areaMarker = privateArea.m_areaMarker;
                stone = privateArea.m_model;
                hoverOffset = privateArea.m_hoverOffset;
                if (privateArea.m_enabledEffect)
                {
                    // The effect object goes before the component that references it, since the
                    // reference is lost once PrivateArea is destroyed. DestroyImmediate removes
                    // both at once instead of at the end of the frame, so the components added
                    // next see a prefab without them.
                    DestroyImmediate(privateArea.m_enabledEffect);
                }
                DestroyImmediate(privateArea);
            }

            WellModel.Apply(cloned, stone);
            station.m_model = stone;

            Container container = cloned.AddComponent<Container>();
            container.m_name = "$mw_well_name";
            // The config values are copied into the prefab when it is built, so a later config
            // change does not resize this registered prefab.
            container.m_width = HoardWidth.Value;
            container.m_height = HoardRows.Value;
            // Open to everyone, with access left to the guard stones around it.
            container.m_privacy = Container.PrivacySetting.Public;
            container.m_checkGuardStone = true;
            container.m_autoDestroyEmpty = false;
            // An empty drop table, so a newly built well starts with no items.
            container.m_defaultItems = new DropTable();
            container.m_hoverOffset = hoverOffset;
            container.m_bkg = ChestBackground();

            cloned.AddComponent<HoardContainer>();

            // Like the chisel, the piece is registered without fixReference. Its icon may be null
            // when rendering failed.
            PieceManager.Instance.AddPiece(new CustomPiece(cloned, false, new PieceConfig
            {
                Name = "$mw_well_name",
                Description = "$mw_well_desc",
                PieceTable = PieceTable,
                Category = PieceCategory,
                Icon = RenderIcon(cloned),
                // A crafting station is what gates the piece on having a workbench in the area
                // under the vanilla build rules.
                CraftingStation = "piece_workbench",
                Requirements = new[]
                {
                    Req("Stone", 20), Req("FineWood", 10), Req("GreydwarfEye", 10), Req("SurtlingCore", 2),
                },
            }));
        }

        private void AddRuneChest(
            string name, string basePrefab, string displayName, string description,
            string station, params RequirementConfig[] requirements)
        {
            // name becomes the new prefab's name and must differ for each chest, since each clone
            // is registered separately.
            GameObject cloned = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            if (!cloned)
            {
                Log.LogError($"Could not clone {basePrefab}, {name} is not available");
                return;
            }

            // The chest's container carries the rune chest's own name in the window and hovers.
            if (cloned.GetComponent<Container>() is { } container)
            {
                container.m_name = displayName;
            }

            // MimirsWellStation.GetChestsInRange iterates RuneChest.All, so this component is what
            // lets a well find the chest.
            cloned.AddComponent<RuneChest>();

            PieceManager.Instance.AddPiece(new CustomPiece(cloned, false, new PieceConfig
            {
                Name = displayName,
                Description = description,
                PieceTable = PieceTable,
                Category = PieceCategory,
                Icon = RenderIcon(cloned),
                CraftingStation = station,
                Requirements = requirements,
            }));
        }
    }
}
