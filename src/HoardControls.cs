using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace MimirsWell
{
    /// <summary>
    ///     Search, filter and sort for the well window. They share the window's title row, next to
    ///     the vanilla take-all and sort buttons, when that row is wide enough, and stay hidden
    ///     otherwise.
    /// </summary>
    internal class HoardControls : MonoBehaviour
    {
        /// <summary>
        /// Height shared by the search field and both buttons; Place sets it again on every dock.
        /// </summary>
        private const float ControlHeight = 28f;
        private const float Inset = 10f;
        /// <summary>
        /// Floor for the search field's and each button's width; the title row takes the controls
        /// when it holds the field and the filter button.
        /// </summary>
        private const float MinimumGap = 90f;

        /// <summary>
        /// One set of controls serves every well window, created on the first show.
        /// </summary>
        private static HoardControls s_instance;
        /// <summary>
        /// The grid field is read by reflection; a null FieldInfo only skips the scroll to top.
        /// </summary>
        private static readonly FieldInfo ContainerGridField = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");

        private HoardContainer m_hoard = null!;
        private InputField m_search = null!;
        private Button m_filterButton = null!;
        private Button m_sortButton = null!;
        private GameObject m_searchGo = null!;
        private GameObject m_filterGo = null!;
        private GameObject m_sortGo = null!;
        private bool m_searchFocused;

        internal static void Show(HoardContainer hoard)
        {
            // Without the GUIManager canvas nothing can be built, and the window opens without
            // controls.
            if (!EnsureCreated())
            {
                return;
            }

            s_instance.m_hoard = hoard;
            s_instance.gameObject.SetActive(true);
            // Each opening starts with an empty search, which also clears the well's search
            // through the listener.
            s_instance.m_search.text = string.Empty;
            // Dock comes before the labels so the buttons are parented and placed when their text
            // is set.
            s_instance.Dock();
            s_instance.UpdateLabels();
        }

        internal static void Hide()
        {
            if (!s_instance)
            {
                return;
            }

            // Cleared first so the Update check and the button listeners stop acting on a closed
            // well.
            s_instance.m_hoard = null;
            // Releases the input block before the object is disabled, so the game never stays with
            // input blocked.
            s_instance.SetSearchFocus(false);
            s_instance.Undock();
            s_instance.gameObject.SetActive(false);
        }

        internal static void Refresh()
        {
            if (s_instance && s_instance.gameObject.activeSelf)
            {
                s_instance.UpdateLabels();
            }
        }

        private static bool EnsureCreated()
        {
            if (s_instance)
            {
                return true;
            }

            // Build needs the Jotunn GUI manager and its front canvas; before those exist the call
            // fails and a later show tries again.
            if (GUIManager.Instance == null || !GUIManager.CustomGUIFront)
            {
                return false;
            }

            // RectTransforms, as everything else in the UGUI tree. Docking decides the placement.
            GameObject root = new("MW_HoardControls", typeof(RectTransform));
            root.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            s_instance = root.AddComponent<HoardControls>();
            try
            {
                s_instance.Build();
            }
            catch (System.Exception e)
            {
                MimirsWellPlugin.Log.LogError($"Building the well controls failed: {e}");
                // A half-built root is destroyed and the instance cleared, so the next show starts
                // over.
                Destroy(root);
                s_instance = null;
                return false;
            }

            // Created hidden; only Show activates it.
            root.SetActive(false);
            return true;
        }

        private void Build()
        {
            Transform parent = transform;

            m_searchGo = GUIManager.Instance.CreateInputField(
                parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                InputField.ContentType.Standard, Localization.instance.Localize("$mw_ui_search"),
                15, 160f, ControlHeight);
            m_search = m_searchGo.GetComponent<InputField>();
            // The lambdas read m_hoard at call time, so one set of listeners follows whichever
            // well is shown.
            m_search.onValueChanged.AddListener(value => m_hoard?.SetSearch(value));

            m_filterGo = CreateButton(parent, out m_filterButton);
            m_filterButton.onClick.AddListener(
                () => { m_hoard?.CycleFilter(); UpdateLabels(); });

            m_sortGo = CreateButton(parent, out m_sortButton);
            m_sortButton.onClick.AddListener(
                () => { m_hoard?.CycleSort(); UpdateLabels(); });
        }

        private static GameObject CreateButton(Transform parent, out Button button)
        {
            GameObject go = GUIManager.Instance.CreateButton(
                string.Empty, parent,
                new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                120f, ControlHeight);
            button = go.GetComponent<Button>();

            Text label = button.GetComponentInChildren<Text>();
            if (label)
            {
                // A fixed size that may overflow keeps labels of different lengths at the same
                // size on the small buttons.
                label.resizeTextForBestFit = false;
                label.fontSize = 14;
                label.alignment = TextAnchor.MiddleCenter;
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
            }

            return go;
        }

        /// <summary>
        ///     Reparents the controls onto the inventory window's container and places them in the
        ///     window's title row when that row is wide enough.
        /// </summary>
        private void Dock()
        {
            InventoryGui gui = InventoryGui.instance;
            if (!gui || !gui.m_container)
            {
                return;
            }

            RectTransform container = gui.m_container;
            RectTransform root = (RectTransform)transform;
            // Stretched over the container so placement coordinates are the container's own.
            root.SetParent(container, false);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            // Last sibling draws over the vanilla window contents.
            root.SetAsLastSibling();

            Rect takeAll = LocalRect(gui.m_takeAllButton ? (RectTransform)gui.m_takeAllButton.transform : null, container);
            Rect stackAll = LocalRect(gui.m_stackAllButton ? (RectTransform)gui.m_stackAllButton.transform : null, container);
            // The row between the vanilla buttons; a button a mod has hidden leaves the container edge.
            float left = takeAll.height > 1f ? takeAll.xMax : container.rect.xMin;
            float right = stackAll.height > 1f ? stackAll.xMin : container.rect.xMax;
            // When a mod has hidden the take-all button, the title row top goes instead.
            float centreY = takeAll.height > 1f ? takeAll.center.y : container.rect.yMax - 34f;
            // The 40 px keeps 20 px free at each side of the row.
            float gap = right - left - 40f;
            MimirsWellPlugin.Log.LogDebug($"Well window title row: {gap:0} px between the vanilla buttons");

            // Overlapping the vanilla buttons is worse than wasted space, so on a row without room
            // for a search field and the filter button, each at the floor, the controls stay hidden.
            if (gap < (MinimumGap * 2f) + Inset)
            {
                m_searchGo.SetActive(false);
                m_sortGo.SetActive(false);
                m_filterGo.SetActive(false);
                return;
            }

            // Example: a 500 px gap gives 135 px buttons; sort fits because 500 is at least 90 +
            // 270 + 20, leaving a 500 - 290 = 210 px search field.
            float width = Mathf.Clamp(gap * 0.27f, MinimumGap, 140f);
            // The sort button is the first one dropped on a narrower row.
            bool withSort = gap >= MinimumGap + (width * 2f) + (Inset * 2f);
            float total = (width * (withSort ? 2f : 1f)) + (Inset * (withSort ? 2f : 1f));
            float fieldWidth = gap - total;
            Rect space = container.rect;
            float x = left + 20f;
            Place(m_searchGo, space, x, centreY, fieldWidth);
            x += fieldWidth + Inset;
            if (withSort)
            {
                Place(m_sortGo, space, x, centreY, width);
                x += width + Inset;
            }
            else
            {
                m_sortGo.SetActive(false);
            }

            Place(m_filterGo, space, x, centreY, width);

            ScrollToTop(gui);
        }

        /// <summary>
        ///     Shows the top of the container grid when the window opens.
        /// </summary>
        private static void ScrollToTop(InventoryGui gui)
        {
            // A missing field, a grid of another type or a grid without a scrollbar leaves the
            // scroll where it is.
            if (ContainerGridField?.GetValue(gui) is not InventoryGrid grid || !grid.m_scrollbar)
            {
                return;
            }

            // A vertical Unity scrollbar value of 1 is the top.
            grid.m_scrollbar.value = 1f;
        }

        /// <summary>
        ///     A pivot of (0, 0.5) puts the control's left middle at x and centreY, at the fixed
        ///     control height.
        /// </summary>
        private static void Place(GameObject go, Rect space, float x, float centreY, float width)
        {
            go.SetActive(true);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0f, 0.5f);
            rect.sizeDelta = new Vector2(width, ControlHeight);
            // Anchors at the container's lower left, so positions are shifted from container space
            // by its min corner.
            rect.anchoredPosition = new Vector2(x - space.xMin, centreY - space.yMin);
        }

        private static Rect LocalRect(RectTransform target, RectTransform space)
        {
            if (!target || !space)
            {
                // An empty rect has zero height, which makes Dock fall back to the row top.
                return new Rect();
            }

            Vector3[] corners = new Vector3[4];
            target.GetWorldCorners(corners);
            // GetWorldCorners starts at the lower-left corner, corner 2 is the upper right.
            Vector3 min = space.InverseTransformPoint(corners[0]);
            Vector3 max = space.InverseTransformPoint(corners[2]);
            return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
        }

        /// <summary>
        ///     The GUI container comes and goes with the inventory window, so the controls return
        ///     to the GUIManager canvas until the next show.
        /// </summary>
        private void Undock()
        {
            if (!GUIManager.CustomGUIFront)
            {
                return;
            }

            transform.SetParent(GUIManager.CustomGUIFront.transform, false);
        }

        private void Update()
        {
            // A closed or destroyed well hides the controls from here, since nothing else reports
            // the window closing.
            if (!m_hoard || !m_hoard.IsOpen)
            {
                Hide();
                return;
            }

            bool focused = m_search && m_search.isFocused;
            // Input is blocked only while the search field has focus, so typing a search does not
            // move or act in the game.
            if (focused != m_searchFocused)
            {
                SetSearchFocus(focused);
            }
        }

        private void OnDisable()
        {
            // Any disable, including Hide, releases the input block.
            SetSearchFocus(false);
        }

        private void SetSearchFocus(bool focused)
        {
            m_searchFocused = focused;
            GUIManager.BlockInput(focused);
        }

        private void UpdateLabels()
        {
            if (m_hoard == null)
            {
                return;
            }

            Text? filterText = m_filterButton ? m_filterButton.GetComponentInChildren<Text>() : null;
            if (filterText)
            {
                filterText.text = Localization.instance.Localize(FilterToken(m_hoard.Filter));
            }

            Text? sortText = m_sortButton ? m_sortButton.GetComponentInChildren<Text>() : null;
            if (sortText)
            {
                sortText.text = Localization.instance.Localize(SortToken(m_hoard.Sort));
            }
        }

        /// <summary>
        /// Unlisted filters, the all case included, show as all.
        /// </summary>
        private static string FilterToken(ItemFilter filter) => filter switch
        {
            ItemFilter.Materials => "$mw_ui_materials",
            ItemFilter.Food => "$mw_ui_food",
            ItemFilter.Weapons => "$mw_ui_weapons",
            ItemFilter.Armor => "$mw_ui_armor",
            ItemFilter.Tools => "$mw_ui_tools",
            ItemFilter.Misc => "$mw_ui_misc",
            _ => "$mw_ui_all",
        };

        /// <summary>
        /// Name is the label for every sort mode not listed.
        /// </summary>
        private static string SortToken(SortMode sort) => sort switch
        {
            SortMode.Amount => "$mw_ui_sort_amount",
            SortMode.Weight => "$mw_ui_sort_weight",
            _ => "$mw_ui_sort_name",
        };
    }
}
