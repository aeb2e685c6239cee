// Stand-in for the Jotunn library: plugin attributes, piece, item and config entities, and the prefab, piece, item, render, GUI and localization managers.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    public enum AdminOnlyStrictness { IfOnServer, Always }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly) => EnforceAdminOnly = enforceAdminOnly;
        public AdminOnlyStrictness EnforceAdminOnly { get; }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public bool Recover { get; set; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
    }

    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>
        /// fixReference is ignored here; in Jotunn it asks for mock references in the prefab to be
        /// replaced with the game's real objects.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            Config = pieceConfig;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }
    }

    public class CustomItem
    {
        /// <summary>
        /// fixReference is ignored here as in CustomPiece.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab.GetComponent<ItemDrop>();
            Config = itemConfig;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }
    }

    public class CustomLocalization
    {
        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            if (!Managers.LocalizationManager.Instance.m_translations.TryGetValue(language, out Dictionary<string, string> words))
            {
                Managers.LocalizationManager.Instance.m_translations[language] = words = new Dictionary<string, string>();
            }
            foreach (KeyValuePair<string, string> pair in translations) words[pair.Key] = pair.Value;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> m_prefabs = new();
        private GameObject m_holder;

        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;

        internal static void InvokeVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source) return null;
            if (!m_holder)
            {
                m_holder = new GameObject("PrefabContainer");
                m_holder.SetActive(false);
            }
            GameObject clone = Object.Instantiate(source, m_holder.transform);
            clone.name = name;
            m_prefabs[name] = clone;
            return clone;
        }

        public GameObject GetPrefab(string name) =>
            m_prefabs.TryGetValue(name, out GameObject prefab) && prefab ? prefab : ZNetScene.instance?.GetPrefab(name);
    }

    public class PieceManager
    {
        internal readonly List<string> m_categories = new();

        public static PieceManager Instance { get; } = new();

        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (Enum.TryParse(name, out Piece.PieceCategory vanilla) && vanilla != Piece.PieceCategory.Max) return vanilla;
            if (!m_categories.Contains(name)) m_categories.Add(name);
            return Piece.PieceCategory.Max + 1 + m_categories.IndexOf(name);
        }

        /// <summary>
        /// Jotunn stores added pieces and puts them into their tables once the game's object
        /// database has loaded; this stub writes straight into ObjectDB.instance and
        /// ZNetScene.instance, so both must already exist, and it does not turn away a piece added
        /// twice.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            PieceConfig config = customPiece.Config;
            Piece piece = customPiece.Piece;
            PieceTable table = ObjectDB.instance.GetItemPrefab(config.PieceTable)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (!piece || !table) return false;
            piece.m_name = config.Name;
            piece.m_description = config.Description;
            piece.m_category = AddPieceCategory(config.Category);
            piece.m_icon = config.Icon;
            piece.m_craftingStation = Station(config.CraftingStation);
            piece.m_resources = Requirements(config.Requirements);
            table.m_pieces.Add(customPiece.PiecePrefab);
            ZNetScene.instance.m_prefabs.Add(customPiece.PiecePrefab);
            return true;
        }

        internal static CraftingStation Station(string name) =>
            string.IsNullOrEmpty(name) ? null : PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();

        internal static Piece.Requirement[] Requirements(RequirementConfig[] requirements) =>
            requirements.Select(r => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_recover = r.Recover,
            }).Where(r => r.m_resItem).ToArray();
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new();

        /// <summary>
        /// Registers at once, as AddPiece does, with the same need for ObjectDB.instance and
        /// ZNetScene.instance and no check for an item added twice.
        /// </summary>
        public bool AddItem(CustomItem customItem)
        {
            ItemConfig config = customItem.Config;
            ItemDrop item = customItem.ItemDrop;
            if (!item) return false;
            item.m_itemData.m_shared.m_name = config.Name ?? item.m_itemData.m_shared.m_name;
            item.m_itemData.m_shared.m_description = config.Description ?? item.m_itemData.m_shared.m_description;
            item.m_itemData.m_dropPrefab = customItem.ItemPrefab;
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            ZNetScene.instance.m_prefabs.Add(customItem.ItemPrefab);
            ObjectDB.instance.m_recipes.Add(new Recipe
            {
                name = "Recipe_" + customItem.ItemPrefab.name,
                m_item = item,
                m_amount = config.Amount,
                m_craftingStation = PieceManager.Station(config.CraftingStation),
                m_resources = PieceManager.Requirements(config.Requirements),
            });
            return true;
        }
    }

    public class RenderManager
    {
        public static readonly Quaternion IsometricRotation = new(0.2f, 0.4f, 0.1f, 0.9f);

        public static RenderManager Instance { get; } = new();

        /// <summary>A blank sprite: no renderer is rebuilt here.</summary>
        public Sprite Render(RenderRequest renderRequest) => new() { name = renderRequest.Target.name };

        /// <summary>
        /// Render reads only Target in this stub; Rotation, UseCache and TargetPlugin are ignored,
        /// while Jotunn uses them to pose and cache the rendered icon.
        /// </summary>
        public class RenderRequest
        {
            public RenderRequest(GameObject target) => Target = target;
            public GameObject Target { get; }
            public Quaternion Rotation { get; set; }
            public bool UseCache { get; set; }
            public BepInPlugin TargetPlugin { get; set; }
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new();
        public static GameObject CustomGUIFront { get; internal set; }
        public static bool InputBlocked { get; private set; }

        /// <summary>
        /// Only stores the flag; Jotunn's version also stops the game from taking player and camera
        /// input while it is set.
        /// </summary>
        public static void BlockInput(bool block) => InputBlocked = block;

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            GameObject go = Create("InputField", parent, anchorMin, anchorMax, position, width, height);
            InputField field = go.AddComponent<InputField>();
            field.contentType = contentType;
            field.placeholder = Create("Placeholder", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f).AddComponent<Text>();
            field.placeholder.text = placeholderText;
            field.placeholder.fontSize = fontSize;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject go = Create("Button", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Button>();
            Create("Text", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f).AddComponent<Text>().text = text;
            return go;
        }

        private static GameObject Create(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }

    public class LocalizationManager
    {
        internal readonly Dictionary<string, Dictionary<string, string>> m_translations = new();

        public static LocalizationManager Instance { get; } = new();

        /// <summary>
        /// Returns a new object on each call, not one per mod as in Jotunn, but every one writes
        /// into this manager's single table, so translations from all callers merge.
        /// </summary>
        public CustomLocalization GetLocalization() => new();

        internal string Translate(string language, string key) =>
            m_translations.TryGetValue(language, out Dictionary<string, string> words) && words.TryGetValue(key, out string word) ? word : null;
    }
}
