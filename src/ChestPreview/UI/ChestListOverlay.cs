/*
 * Shows a non-interactive list of the items in the chest the local player is targeting, on a
 * screen-space canvas that this component builds on its own GameObject. Each frame Update runs
 * Tick, which waits for a game TMP font before building the UI. Tick hides the panel while menus
 * are open or no previewable, non-empty container is found; otherwise it positions the panel,
 * refreshes the rows and shows it. RefreshContents hashes the inventory and compares it and the
 * current settings with the last bound values, rebuilding only when any differ: entries are
 * merged, sorted and capped, 1 to 3 columns and a row height are fitted to the screen, pooled rows
 * are filled, and measured text sets the panel width. The resolved font is cached in static fields
 * shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ChestPreview.UI
{
    /// <summary>
    /// Borderless screen-space overlay:
    /// no frame, dark translucent panel, GAME TMP FONTS ONLY (never Liberation).
    /// Content is limited to what fits on screen; overflow turns into columns
    /// BEFORE any font shrinking, and fonts only shrink as a last resort.
    /// </summary>
    internal sealed class ChestListOverlay : MonoBehaviour
    {
        /// <summary>
        /// References to one pooled row's GameObject and its components. Rows are created once by
        /// CreateRow and reused; rows that are not needed are only deactivated.
        /// </summary>
        private sealed class RowWidgets
        {
            public GameObject     Root;
            public RectTransform  Rect;
            public LayoutElement  Layout;
            public Image          Icon;
            public TextMeshProUGUI Label;
        }

        /// <summary>
        /// One displayed line after merging: the representative item, a summed Stack, Order as the
        /// pre-sort position used as the last tie-break, and SortName as the localized name.
        /// HiddenCount is set only on the trailing "+N more" entry, whose Item is null.
        /// </summary>
        private sealed class DisplayEntry
        {
            public ItemDrop.ItemData Item;
            public int Stack;
            public int Order;
            public string SortName;
            public int HiddenCount;
        }

        /// <summary>
        /// Row pool. EnsureRowCount grows it to the largest count needed so far; OnDestroy clears
        /// it.
        /// </summary>
        private readonly List<RowWidgets>           _rows          = new List<RowWidgets>(64);
        /// <summary>
        /// Cleared and refilled by BuildDisplayEntries on every rebuild, then sorted and truncated
        /// in place by SortAndLimitDisplayEntries.
        /// </summary>
        private readonly List<DisplayEntry>         _displayEntries = new List<DisplayEntry>(64);
        /// <summary>
        /// Maps a BuildMergeKey string to an index in _displayEntries. The indices are only
        /// meaningful inside BuildDisplayEntries, because sorting reorders the list afterwards.
        /// </summary>
        private readonly Dictionary<string, int>    _mergeIndexByKey = new Dictionary<string, int>(64);
        /// <summary>
        /// Reusable builders that avoid allocating per row. Each is reset by setting Length to 0
        /// before use.
        /// </summary>
        private readonly StringBuilder              _labelBuilder  = new StringBuilder(64);
        private readonly StringBuilder              _keyBuilder    = new StringBuilder(64);

        private Canvas         _canvas;
        private CanvasGroup    _canvasGroup;
        private RectTransform  _panel;
        private Image          _panelImage;
        private RectTransform  _content;
        private RectTransform  _titleRt;
        private TextMeshProUGUI _title;
        private RectTransform  _listArea;
        private RectTransform  _listRoot;
        private GridLayoutGroup _listGrid;

        /// <summary>
        /// The inputs the displayed content was last built from. RefreshContents skips the rebuild
        /// while all of them still match. While _hasBoundSignature is false, a rebuild is forced
        /// whatever the other fields hold.
        /// </summary>
        private Container _boundContainer;
        private int       _boundSignature;
        private bool      _hasBoundSignature;
        /// <summary>
        /// -1 can never equal a real budget, because GetAvailableScreenHeight never returns less
        /// than 140.
        /// </summary>
        private float     _boundAvailableHeight   = -1f;
        private bool      _boundShowIcons;
        private bool      _boundCombineStacks;
        private float     _boundMinPanelWidth     = -1f;
        private float     _boundMaxPanelWidth     = -1f;
        private ChestSortType _boundSortType;
        private bool         _boundSortAscending;
        private int          _boundMaxEntries    = int.MinValue;
        private string       _boundCapacityFormat;

        /// <summary>
        /// Set once BuildUi has run. Tick clears it when a core object turns out to be destroyed,
        /// so the next tick builds the UI again.
        /// </summary>
        private bool _uiBuilt;
        /// <summary>
        /// Last width applied by ApplyPanelSize. ApplyListContentSize derives the grid cell width
        /// from it.
        /// </summary>
        private float _panelWidth = DefaultMinPanelWidth;
        /// <summary>
        /// Height of one column of rows, written by ApplyListContentSize.
        /// </summary>
        private float _listContentHeight;

        // Multi-column layout state.
        private int   _layoutColumns     = 1;
        /// <summary>
        /// Results of ComputeFitToScreenLayout, which RefreshContents may shrink further. SafeHide
        /// resets them to the full-size defaults.
        /// </summary>
        private int   _layoutRowsPerColumn = 1;
        private float _layoutRowHeight   = RowHeight;
        private float _layoutIconSize    = IconSize;
        private float _layoutItemFontSize = ItemFontSize;

        /// <summary>
        /// Inset between the panel edge and the content rect. It feeds the chrome height and the
        /// inner width used for grid cells and width measurement.
        /// </summary>
        private float _padL = 12f, _padR = 12f, _padT = 8f, _padB = 10f;

        // Panel widths used until the settings are bound.
        private const float DefaultMinPanelWidth = 300f;
        /// <summary>
        /// Fallbacks used by GetMinPanelWidth and GetMaxPanelWidth when the config entries are
        /// missing or throw.
        /// </summary>
        private const float DefaultMaxPanelWidth = 470f;
        /// <summary>
        /// Extra width added to measured text when sizing a column or the panel, so the widest text
        /// does not touch the right edge.
        /// </summary>
        private const float ContentRightPad = 28f;

        // Vertical geometry:
        // - HudTopReserve     : clear screen space at the very top (minimap, result icons).
        // - HudBottomReserve  : minimal gap above the crafting/hotbar area (keyboard hints,
        //                       bottom HUD).
        private const float HudTopReserve    = 88f;
        /// <summary>
        /// ApplyLayoutAndAlpha also uses these two reserves to clamp the panel's centre vertically.
        /// </summary>
        private const float HudBottomReserve = 100f;
        // Cap on the list height as a fraction of the screen height.
        private const float ComfortableHeightFraction = 0.55f;
        /// <summary>
        /// The layout tries 1, 2 and then 3 columns at full row height before any row is shrunk.
        /// </summary>
        private const int   MaxColumns = 3;

        private const float TitleHeight   = 34f;
        private const float TitleGap      = 4f;
        private const float RowHeight     = 31f;
        /// <summary>
        /// Lower bounds used when rows must shrink. Icon size and font size are interpolated
        /// between their Min and normal values in step with the row height.
        /// </summary>
        private const float MinRowHeight  = 22f;
        private const float IconSize      = 27f;
        private const float MinIconSize   = 20f;
        private const float TitleFontSize = 25f;
        private const float ItemFontSize  = 21f;
        private const float MinItemFontSize = 16f;
        private const float MinPad        = 16f;
        private const float InnerPad      = 4f;
        /// <summary>
        /// Horizontal space between grid columns, counted into every multi-column width budget.
        /// </summary>
        private const float ColumnGap        = 14f;
        /// <summary>
        /// Horizontal space kept free on each side of the screen, both for the width cap and for
        /// clamping the position.
        /// </summary>
        private const float ScreenEdgeMargin = 36f;

        /// <summary>
        /// Static, so a font found once is reused by every instance and survives UI rebuilds.
        /// TryResolveGameFont clears it if the asset has been destroyed.
        /// </summary>
        private static TMP_FontAsset _cachedFont;
        private static Material _cachedFontMaterial;

        /// <summary>
        /// An exception from a tick is logged and the panel is hidden with its bound state cleared.
        /// A failing frame therefore leaves no stale list on screen, and the next good frame does a
        /// full rebuild.
        /// </summary>
        private void Update()
        {
            try
            {
                Tick();
            }
            catch (Exception ex)
            {
                ChestPreviewMod.Log?.LogError($"ChestListOverlay tick failed: {ex}");
                SafeHide();
            }
        }

        /// <summary>
        /// The order is font check, build, liveness check, target lookup, position, refresh, show.
        /// The panel becomes visible only after its contents are filled for the current target.
        /// </summary>
        private void Tick()
        {
            if (!_uiBuilt)
            {
                // Do not even create the UI until a Valheim font is available, so a
                // LiberationSans-based atlas can never be rasterized.
                if (!TryResolveGameFont(out _, out _, out _, out _))
                    return;

                BuildUi();
                _uiBuilt = true;
                // Newly built UI starts hidden with all bound state cleared. It is shown only once
                // a target is found below.
                SafeHide();
            }

            // If the canvas, panel or group was destroyed from outside, mark the UI unbuilt so the
            // next frame reconstructs it.
            if (!Alive(_canvas) || !Alive(_panel) || !Alive(_canvasGroup))
            {
                _uiBuilt = false;
                return;
            }

            if (!TryGetPreviewTarget(out Container container, out Inventory inventory))
            {
                // HidePanel, not SafeHide, keeps the bound state, so returning to the same
                // unchanged chest can skip the rebuild.
                HidePanel();
                return;
            }

            // Positions the panel from its previous size. RefreshContents calls this again after
            // recomputing width and height, so the final clamp uses the new size.
            ApplyLayoutAndAlpha();
            RefreshContents(container, inventory);
            SafeShow();
        }

        /// <summary>
        /// Only drops references and flags. The row objects are descendants of this GameObject and
        /// are destroyed along with it.
        /// </summary>
        private void OnDestroy()
        {
            _rows.Clear();
            _uiBuilt       = false;
            _boundContainer = null;
        }

        /// <summary>
        /// Prefers ChestTarget.Current and falls back to the container resolved from the player's
        /// hover object; either must pass ChestTarget.CanPreview. Returns false when there is no
        /// local player, when a menu is open, when a lookup throws, or when the inventory is empty.
        /// The out values are only meaningful when it returns true.
        /// </summary>
        private static bool TryGetPreviewTarget(out Container container, out Inventory inventory)
        {
            container = null;
            inventory = null;

            Player player = Player.m_localPlayer;
            if (!Alive(player))
                return false;
            if (ShouldHideForMenus())
                return false;

            container = ChestTarget.Current;
            if (!ChestTarget.CanPreview(container, player))
            {
                GameObject hover;
                // A hover lookup that throws is treated as having no target.
                try { hover = player.GetHoverObject(); }
                catch { return false; }

                container = ChestTarget.ResolveContainer(hover);
                if (!ChestTarget.CanPreview(container, player))
                    return false;
            }

            if (!Alive(container))
                return false;

            try { inventory = container.GetInventory(); }
            catch { return false; }

            // An empty inventory returns false, so Tick hides the panel instead of showing a title
            // with no rows.
            if (inventory == null || inventory.NrOfItems() == 0)
                return false;
            return true;
        }

        /// <summary>
        /// Returns true when any of the listed game UIs is visible or focused. It also returns true
        /// if any check throws, so the overlay hides rather than drawing over a UI whose state
        /// could not be read.
        /// </summary>
        private static bool ShouldHideForMenus()
        {
            try
            {
                if (InventoryGui.IsVisible()) return true;
                if (Menu.IsVisible())
                    return true;
                if (Alive(TextViewer.instance) && TextViewer.instance.IsVisible())
                    return true;
                if (Console.IsVisible())
                    return true;
                if (Alive(Chat.instance) && Chat.instance.HasFocus())
                    return true;
                if (StoreGui.IsVisible())
                    return true;
            }
            catch
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds Canvas, CanvasScaler and CanvasGroup on this object, then the hierarchy Panel
        /// &gt; Content &gt; Title and ListArea &gt; List. Tick calls it only after a game font has
        /// resolved, so CreateGameTmp can assign that font.
        /// </summary>
        private void BuildUi()
        {
            // -------- canvas rooted on this object --------
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode   = RenderMode.ScreenSpaceOverlay;
            // Canvases with a higher sorting order draw on top, so this overlay draws above
            // screen-space canvases with a lower order.
            _canvas.sortingOrder = 80;

            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode         = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A blend of 0.5 between width and height matching. GetParentCanvasSize reproduces
            // this scale while the canvas rect is not yet usable.
            scaler.matchWidthOrHeight  = 0.5f;

            _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            // The group keeps the whole overlay from catching raycasts, so it never blocks clicks.
            // Its alpha carries the configured opacity.
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable   = false;

            // -------- panel: pure translucent dark, NO frame/border --------
            GameObject panelGo = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panelGo.transform.SetParent(transform, false);
            _panel = panelGo.GetComponent<RectTransform>();
            // Centre anchor and centre pivot make anchoredPosition an offset from the screen
            // centre, which is the form ApplyLayoutAndAlpha computes.
            _panel.anchorMin = new Vector2(0.5f, 0.5f);
            _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.pivot     = new Vector2(0.5f, 0.5f);
            // Placeholder height; the ApplyPanelSize call at the end of this method replaces it.
            _panel.sizeDelta = new Vector2(_panelWidth, 120f);

            _panelImage       = panelGo.GetComponent<Image>();
            _panelImage.color = GetBackgroundColor();
            _panelImage.raycastTarget = false;

            // -------- content inset inside the border (padding) --------
            GameObject contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(_panel, false);
            _content = contentGo.GetComponent<RectTransform>();
            ApplyContentInsets();

            // -------- title: top, centered, full content width --------
            _title = CreateGameTmp("Title", _content, isTitle: true);
            _titleRt = _title.rectTransform;
            // Stretched across the content width and hung from the top at a fixed TitleHeight. The
            // list area below leaves exactly this much room.
            _titleRt.anchorMin        = new Vector2(0f, 1f);
            _titleRt.anchorMax        = new Vector2(1f, 1f);
            _titleRt.pivot            = new Vector2(0.5f, 1f);
            _titleRt.anchoredPosition = Vector2.zero;
            _titleRt.sizeDelta        = new Vector2(0f, TitleHeight);
            _title.alignment          = TextAlignmentOptions.Center;
            _title.raycastTarget      = false;
            _title.maskable           = false;
            _title.overflowMode       = TextOverflowModes.Overflow;
            _title.textWrappingMode   = TextWrappingModes.NoWrap;
            _title.enableAutoSizing   = false;
            _title.text               = "Chest";
            _title.gameObject.SetActive(true);

            // -------- container for the item list/grid --------
            GameObject listAreaGo = new GameObject("ListArea", typeof(RectTransform));
            listAreaGo.transform.SetParent(_content, false);
            _listArea = listAreaGo.GetComponent<RectTransform>();
            _listArea.anchorMin = Vector2.zero;
            _listArea.anchorMax = Vector2.one;
            _listArea.pivot     = new Vector2(0.5f, 1f);
            _listArea.offsetMin = Vector2.zero;
            // The top offset must equal GetTitleBlockHeight so the first row starts just under the
            // title and the height budget stays accurate.
            _listArea.offsetMax = new Vector2(0f, -(TitleHeight + TitleGap));
            // As the first sibling, the title renders before the list area.
            _title.transform.SetAsFirstSibling();

            GameObject listGo = new GameObject("List", typeof(RectTransform), typeof(GridLayoutGroup));
            listGo.transform.SetParent(listAreaGo.transform, false);
            _listRoot = listGo.GetComponent<RectTransform>();
            // The list root stretches horizontally and hangs from the top. ApplyListContentSize
            // sets its height.
            _listRoot.anchorMin        = new Vector2(0f, 1f);
            _listRoot.anchorMax        = new Vector2(1f, 1f);
            _listRoot.pivot            = new Vector2(0.5f, 1f);
            _listRoot.anchoredPosition = Vector2.zero;
            _listRoot.sizeDelta        = new Vector2(0f, 0f);

            // Grid flows items top-to-bottom, then wraps to the next column (right).
            _listGrid = listGo.GetComponent<GridLayoutGroup>();
            // The cell width is a placeholder until ApplyListContentSize derives it from the panel
            // width.
            _listGrid.cellSize        = new Vector2(100f, RowHeight);
            _listGrid.spacing         = new Vector2(ColumnGap, 0f);
            _listGrid.startCorner     = GridLayoutGroup.Corner.UpperLeft;
            // With a vertical start axis and a fixed column count, each column fills top to bottom
            // before the next one starts. For example, 7 entries in 3 columns give 3 rows: indices
            // 0-2, 3-5 and 6.
            _listGrid.startAxis       = GridLayoutGroup.Axis.Vertical;
            _listGrid.childAlignment  = TextAnchor.UpperLeft;
            _listGrid.constraint      = GridLayoutGroup.Constraint.FixedColumnCount;
            _listGrid.constraintCount = 1;
            _listGrid.padding         = new RectOffset(0, 0, 0, 0);

            // Gives the empty panel a valid minimum size before the first refresh.
            ApplyPanelSize(_panelWidth, GetMinPanelHeight());
        }

        // Height consumed by everything that is NOT the item grid, so we can compute
        // how many rows (and columns) will fit on screen.
        private float GetTitleBlockHeight()
        {
            // 34 + 4 = 38 units for the title and the gap below it.
            return TitleHeight + TitleGap;
        }

        private float GetBorderChromeHeight()
        {
            // Content is inset by _padT/_padB inside the panel (no frame).
            return _padT + _padB;
        }

        private float GetMinPanelHeight()
        {
            // With the full row height this is 18 + 38 + 31 = 87, enough for the title and one
            // row.
            return GetBorderChromeHeight() + GetTitleBlockHeight() + _layoutRowHeight;
        }

        // The height budget the panel is allowed to occupy: the band between the HUD
        // top reserve and the HUD bottom reserve on BOTH sides of the chosen anchor,
        //
        //     2 * min(spaceAbove, spaceBelow)
        //
        // capped by a comfortable fraction of the screen and never below 140.
        private float GetAvailableScreenHeight()
        {
            // Example with a 1080-high canvas and the default posY of 0.55: above = 486 − 88 = 398
            // and below = 594 − 100 = 494, so band = 796. Comfortable = 594 and remaining span =
            // 892, so the budget is 594.
            float screenH   = Mathf.Max(1f, GetParentCanvasSize().y);
            float posY      = GetConfiguredPositionY();

            float spaceAbove = screenH * (1f - posY) - HudTopReserve;
            float spaceBelow = screenH * posY        - HudBottomReserve;
            // Doubling the smaller side keeps a panel centred on the anchor clear of both HUD
            // reserves. A negative side counts as zero.
            float band       = 2f * Mathf.Max(0f, Mathf.Min(spaceAbove, spaceBelow));

            // Also cap by a comfortable fraction of the screen and the vertical space
            // left between the two HUD reserves.
            float comfortable   = screenH * ComfortableHeightFraction;
            float remainingSpan = screenH - HudTopReserve - HudBottomReserve;
            float capped        = Mathf.Min(band, comfortable, remainingSpan);

            // The 140 floor keeps a usable panel even when the anchor sits inside a reserve, at
            // the cost of overlapping it.
            return Mathf.Max(140f, capped);
        }

        // Where on the screen the player wants the list.
        private static float GetConfiguredPositionY()
        {
            // Returns the configured vertical position clamped to 0..1, where 0 is the bottom and
            // 1 the top. If the entry is missing or reading it throws, ComfortableHeightFraction
            // (0.55) serves as the default position.
            try
            {
                if (ChestListConfig.UiPositionY != null)
                    return Mathf.Clamp01(ChestListConfig.UiPositionY.Value);
            }
            catch { }
            return ComfortableHeightFraction;
        }

        // Size of the parent canvas rect. Before the canvas has a usable rect, the size is
        // derived from the screen and the 1920x1080 reference resolution, matching the
        // CanvasScaler's width/height blend of 0.5.
        private Vector2 GetParentCanvasSize()
        {
            // The panel's parent is the canvas rect. Its size is in scaled canvas units, not
            // pixels.
            var parentRt = Alive(_panel) ? _panel.parent as RectTransform : null;
            Vector2 size = parentRt != null ? parentRt.rect.size : Vector2.zero;
            // A size of 1 or less means the canvas has not been laid out yet. The fallback then
            // mirrors the scaler: a 3440x1440 screen gives k ≈ (0.841 + 0.415) / 2 = 0.628 and
            // factor ≈ 1.545, so about 2226x932 units.
            if (size.x <= 1f || size.y <= 1f)
            {
                const float refW = 1920f;
                const float refH = 1080f;
                float w = Mathf.Max(1f, Screen.width);
                float h = Mathf.Max(1f, Screen.height);
                float k = Mathf.Lerp(Mathf.Log(w / refW, 2f),
                                     Mathf.Log(h / refH, 2f), 0.5f);
                float factor = Mathf.Pow(2f, k);
                size = new Vector2(w / factor, h / factor);
            }
            return size;
        }

        // Scan 1..MaxColumns columns and keep the first one that fits with REAL,
        // readable sizes (rows/icons/font). Rows only shrink when even the last
        // column count does not fit.
        private void ComputeFitToScreenLayout(int total)
        {
            // Example with budget 594, where border = 18 + 38 = 56 and maxListHeight = 538. For 40
            // entries: 1 column needs 1240, 2 columns need 620 + 56 = 676, too tall; 3 columns
            // need 14 rows = 434 + 56 = 490, which fits at row height 31. For 60 entries, 3
            // columns give 20 rows, so the row height becomes clamp(538 / 20 = 26.9, 22, 31) =
            // 26.9.
            total = Mathf.Max(1, total);
            float available = GetAvailableScreenHeight();
            float border    = GetBorderChromeHeight() + GetTitleBlockHeight();
            float maxListHeight = Mathf.Max(MinRowHeight, available - border);

            int chosenColumns = 1;
            float chosenRowHeight = RowHeight;

            for (int columns = 1; columns <= MaxColumns; columns++)
            {
                int rowsPerColumn = CeilDiv(total, columns);
                float comfortableListHeight = rowsPerColumn * RowHeight;

                // The 0.5 tolerance absorbs float rounding, so an exact fit is not rejected.
                if (border + comfortableListHeight <= available + 0.5f)
                {
                    chosenColumns   = columns;
                    chosenRowHeight = RowHeight;
                    break;
                }

                // Keeps the last column count tried, so if none fits the loop ends with
                // MaxColumns.
                chosenColumns = columns;

                // Final column count and it still doesn't fit — compress rows.
                if (columns == MaxColumns)
                {
                    chosenRowHeight = Mathf.Clamp(maxListHeight / rowsPerColumn,
                                                   MinRowHeight, RowHeight);
                }
            }

            int chosenRows = CeilDiv(total, chosenColumns);
            float chosenListHeight = chosenRows * chosenRowHeight;
            // Rows still never go below MinRowHeight here, so a very long list can exceed the
            // budget. RefreshContents then caps the panel height at the budget.
            if (border + chosenListHeight > available + 0.5f)
                chosenRowHeight = Mathf.Max(MinRowHeight, maxListHeight / Mathf.Max(1, chosenRows));

            _layoutColumns     = chosenColumns;
            _layoutRowsPerColumn = chosenRows;
            _layoutRowHeight   = chosenRowHeight;

            // Only full-height rows keep the full icon and font sizes.
            if (Mathf.Approximately(chosenRowHeight, RowHeight))
            {
                _layoutIconSize     = IconSize;
                _layoutItemFontSize = ItemFontSize;
            }
            else
            {
                // Shrinking should stay readable: scale icon/font with real row height,
                // clamped to usable lower bounds.
                float t = Mathf.InverseLerp(MinRowHeight, RowHeight, chosenRowHeight);
                _layoutIconSize     = Mathf.Lerp(MinIconSize, IconSize, t);
                _layoutItemFontSize = Mathf.Lerp(MinItemFontSize, ItemFontSize, t);
            }
        }

        /// <summary>
        /// Integer ceiling division; for example, 7 and 3 give (7 + 2) / 3 = 3. A divisor of zero
        /// or less returns the value unchanged.
        /// </summary>
        private static int CeilDiv(int value, int divisor)
        {
            if (divisor <= 0) return value;
            return (value + divisor - 1) / divisor;
        }

        /// <summary>
        /// The configured minimum is clamped to 200..600. It is 300 when the config entry is
        /// missing or reading it throws.
        /// </summary>
        private float GetMinPanelWidth()
        {
            float configured = DefaultMinPanelWidth;
            try
            {
                if (ChestListConfig.MinPanelWidth != null)
                    configured = ChestListConfig.MinPanelWidth.Value;
            }
            catch { }

            return Mathf.Clamp(configured, 200f, 600f);
        }

        /// <summary>
        /// Clamped to 250..800, then raised to at least the minimum so later Clamp calls always get
        /// min ≤ max. For example, a minimum of 500 with a maximum of 300 yields 500.
        /// </summary>
        private float GetMaxPanelWidth()
        {
            float configured = DefaultMaxPanelWidth;
            try
            {
                if (ChestListConfig.MaxPanelWidth != null)
                    configured = ChestListConfig.MaxPanelWidth.Value;
            }
            catch { }

            configured = Mathf.Clamp(configured, 250f, 800f);
            return Mathf.Max(configured, GetMinPanelWidth());
        }

        // Maximum width of the whole multi-column block (all columns + gaps), so
        // wider columns still fit on screen instead of overflowing.
        private float GetMaxTotalPanelWidth()
        {
            // Depends on _layoutColumns, so ComputeFitToScreenLayout must run first. Example: 3
            // columns at 470 give 3 × 470 + 28 = 1438. On a 1920-wide canvas the screen limit is
            // 1848, so the result is 1438.
            int columns = Mathf.Max(1, _layoutColumns);
            float singleMax = GetMaxPanelWidth();
            float gaps = ColumnGap * Mathf.Max(0, columns - 1);
            float total = singleMax * columns + gaps;
            // Leave horizontal breathing room on screen.
            float screenMax = Mathf.Max(singleMax, GetParentCanvasSize().x - ScreenEdgeMargin * 2f);
            return Mathf.Min(total, screenMax);
        }

        private void ApplyLayoutAndAlpha()
        {
            // Example: posX 0.5 and posY 0.55 on a 1920x1080 canvas give an offset of (0, 54) from
            // the centre.
            float posX  = Mathf.Clamp01(ChestListConfig.UiPositionX.Value);
            float posY  = GetConfiguredPositionY();
            float alpha = Mathf.Clamp01(ChestListConfig.UiAlpha.Value);

            Vector2 screen = GetParentCanvasSize();
            Vector2 pos = new Vector2((posX - 0.5f) * screen.x,
                                      (posY - 0.5f) * screen.y);

            float halfW = Alive(_panel) ? _panel.sizeDelta.x * 0.5f : _panelWidth      * 0.5f;
            // Uses the size the panel has right now, so the clamp matches whatever ApplyPanelSize
            // set most recently.
            float halfH = Alive(_panel) ? _panel.sizeDelta.y * 0.5f : GetMinPanelHeight() * 0.5f;

            // Keep the panel fully on-screen: never let it slide off any edge.
            float maxX =  screen.x * 0.5f - halfW - ScreenEdgeMargin;
            float minX = -screen.x * 0.5f + halfW + ScreenEdgeMargin;
            // Respect the reserved HUD bands at the top and bottom of the screen.
            float maxY =  screen.y * 0.5f - halfH - HudTopReserve;
            float minY = -screen.y * 0.5f + halfH + HudBottomReserve;

            // Degrade gracefully in the (very unusual) case that a tiny screen
            // can't fit the full width/height: centre rather than invert clamps.
            if (maxX < minX) pos.x = 0f; else pos.x = Mathf.Clamp(pos.x, minX, maxX);
            if (maxY < minY) pos.y = 0f; else pos.y = Mathf.Clamp(pos.y, minY, maxY);
            _panel.anchoredPosition = pos;

            if (Alive(_canvasGroup))
                _canvasGroup.alpha = alpha;
            if (Alive(_panelImage))
                _panelImage.color = GetBackgroundColor();
        }

        /// <summary>
        /// Rebuilds the rows and the panel size only when the chest, its contents hash, a setting
        /// or the height budget has changed since the last build. Otherwise it returns early and
        /// leaves the existing widgets untouched.
        /// </summary>
        private void RefreshContents(Container container, Inventory inventory)
        {
            if (!Alive(container) || inventory == null || !Alive(_title) || !Alive(_listRoot))
                return;

            int  total;
            int  signature;
            List<ItemDrop.ItemData> allItems;
            try
            {
                // total is the inventory's own item count, used only for the capacity text;
                // allItems supplies the rows.
                total    = inventory.NrOfItems();
                allItems = inventory.GetAllItems();
                // The signature lets unchanged chests skip the rebuild below.
                signature = ComputeInventorySignature(allItems);
            }
            catch
            {
                // If reading the inventory throws, the current content stays on screen.
                return;
            }

            // Every setting is read on each call, so a change to any of them fails the comparison
            // below and forces a rebuild.
            bool  showIcons = ChestListConfig.ShowItemImages.Value;
            bool  combine   = ChestListConfig.CombineStacks.Value;
            float minPanelWidth = GetMinPanelWidth();
            float maxPanelWidth = GetMaxPanelWidth();
            ChestSortType sortType = ChestListConfig.SortType.Value;
            bool sortAscending = ChestListConfig.SortAscending.Value;
            int maxEntries = ChestListConfig.MaxEntries.Value;
            string capacityFormat = ChestListConfig.CapacityFormat.Value;
            // Read the height budget every time so screen or position changes trigger a rebuild.
            float availableHeight = GetAvailableScreenHeight();

            if (container == _boundContainer
                && _hasBoundSignature
                && signature == _boundSignature
                && showIcons == _boundShowIcons
                && combine   == _boundCombineStacks
                && Mathf.Approximately(minPanelWidth, _boundMinPanelWidth)
                && Mathf.Approximately(maxPanelWidth, _boundMaxPanelWidth)
                && Mathf.Approximately(availableHeight, _boundAvailableHeight)
                && sortType    == _boundSortType
                && sortAscending == _boundSortAscending
                && maxEntries  == _boundMaxEntries
                && capacityFormat == _boundCapacityFormat)
            {
                return;
            }

            // rawCount is used only for the debug comparison with the shown row count at the end.
            int rawCount = allItems?.Count ?? 0;
            List<ItemDrop.ItemData> ordered;
            try { ordered = BuildGridOrderedCopy(allItems); }
            catch { return; }

            if (ordered == null)
            {
                ordered = new List<ItemDrop.ItemData>();
                rawCount = 0;
            }

            // Entries are built from the grid-ordered copy so each Order keeps the slot order,
            // then sorted and capped. The bound values are recorded only after both steps succeed.
            BuildDisplayEntries(ordered, combine);
            SortAndLimitDisplayEntries(sortType, sortAscending, maxEntries);
            _boundSortType = sortType;
            _boundSortAscending = sortAscending;
            _boundMaxEntries = maxEntries;
            _boundCapacityFormat = capacityFormat;
            _boundContainer = container;
            _boundSignature = signature;
            _hasBoundSignature = true;
            _boundAvailableHeight = availableHeight;
            _boundShowIcons = showIcons;
            _boundCombineStacks = combine;
            _boundMinPanelWidth = minPanelWidth;
            _boundMaxPanelWidth = maxPanelWidth;

            // Always redo the size and columns, not only the row count.
            float border = GetBorderChromeHeight();
            float titleBlock = GetTitleBlockHeight();

            int shownCount = _displayEntries.Count;
            // Columns are chosen from the displayed entry count, which includes the "+N more" line
            // when one was added.
            ComputeFitToScreenLayout(shownCount);

            float minHeight = GetMinPanelHeight();
            // At least one row tall, even when there are no entries.
            float listContentHeight = Mathf.Max(_layoutRowsPerColumn * _layoutRowHeight,
                                                 _layoutRowHeight);
            float neededHeight = border + titleBlock + listContentHeight;
            if (neededHeight < minHeight) neededHeight = minHeight;
            if (neededHeight > availableHeight)
            {
                neededHeight = availableHeight;
                listContentHeight = Mathf.Max(_layoutRowHeight,
                                               neededHeight - border - titleBlock);
                _layoutRowHeight = Mathf.Max(MinRowHeight,
                                              listContentHeight / Mathf.Max(1, _layoutRowsPerColumn));
            }

            // Title: ALWAYS visible, always the SELECTED chest's name.
            if (Alive(_title))
            {
                if (Alive(_title.gameObject) && !_title.gameObject.activeSelf)
                    _title.gameObject.SetActive(true);
                // The title text must be set before RelayoutPanelWidth, because width measurement
                // reads it.
                _title.text = GetContainerTitle(container) + FormatCapacity(capacityFormat, total, inventory);
            }

            // The pool only grows; rows beyond shownCount are deactivated in the loop below.
            EnsureRowCount(shownCount);

            for (int i = 0; i < _rows.Count; i++)
            {
                RowWidgets row = _rows[i];
                if (!Alive(row.Root))
                    continue;

                if (i >= shownCount)
                {
                    row.Root.SetActive(false);
                    continue;
                }

                row.Root.SetActive(true);
                if (Alive(row.Layout))
                {
                    row.Layout.preferredHeight = _layoutRowHeight;
                    row.Layout.minHeight       = _layoutRowHeight;
                    row.Layout.flexibleHeight  = 0f;
                }

                row.Label.fontStyle = FontStyles.Normal;
                row.Label.fontSize  = _layoutItemFontSize;

                DisplayEntry entry = _displayEntries[i];
                ItemDrop.ItemData data = entry?.Item;
                // An entry without an item or without shared data gets no icon and empty text.
                // When it is the overflow marker, it shows an italic "+N more" line dimmed with a
                // TMP alpha tag.
                if (data == null || data.m_shared == null)
                {
                    row.Icon.gameObject.SetActive(false);
                    row.Label.margin = Vector4.zero;
                    row.Label.text = string.Empty;
                    // Overflow notice  — shown at the end of the list when too many items.
                    if (entry != null && entry.HiddenCount > 0)
                    {
                        row.Label.fontStyle = FontStyles.Italic;
                        row.Label.text = $"<alpha=#AA>+{entry.HiddenCount} more";
                    }
                    continue;
                }

                if (showIcons)
                {
                    Sprite icon = null;
                    try { icon = data.GetIcon(); } catch { icon = null; }

                    bool hasIcon = icon != null;
                    row.Icon.enabled    = hasIcon;
                    row.Icon.sprite     = icon;
                    row.Icon.gameObject.SetActive(hasIcon);
                    if (hasIcon && Alive(row.Icon.rectTransform))
                        row.Icon.rectTransform.sizeDelta = new Vector2(_layoutIconSize, _layoutIconSize);

                    // The left margin moves the text past the icon plus an 8-unit gap.
                    // MeasurePanelWidth adds that same amount back when it measures the row.
                    row.Label.margin = hasIcon
                        ? new Vector4(_layoutIconSize + 8f, 0f, 0f, 0f)
                        : Vector4.zero;
                }
                else
                {
                    row.Icon.gameObject.SetActive(false);
                    row.Label.margin = Vector4.zero;
                }

                row.Label.text = FormatItemLabel(data, entry.SortName, entry.Stack);
            }

            // Width is measured only after every label's text and font size are set; this call
            // also applies the panel size and the grid cells.
            RelayoutPanelWidth(showIcons, shownCount, neededHeight);

            if (!combine && shownCount != rawCount)
            {
                ChestPreviewMod.Log?.LogDebug(
                    $"Chest list row count mismatch: shown={shownCount}, inventory.GetAllItems()={rawCount}");
            }

            // Applied again so the on-screen clamp uses the new panel size.
            ApplyLayoutAndAlpha();
        }

        // Copy of the chest's items without nulls, ordered by grid position (row, then column).
        private static List<ItemDrop.ItemData> BuildGridOrderedCopy(List<ItemDrop.ItemData> raw)
        {
            // Sorts a new list, so the inventory's own list is not reordered. Example: items at
            // (2,0), (0,1) and (0,0) come out as (0,0), (2,0), (0,1).
            if (raw == null || raw.Count == 0)
                return new List<ItemDrop.ItemData>();

            List<ItemDrop.ItemData> copy = new List<ItemDrop.ItemData>(raw.Count);
            for (int i = 0; i < raw.Count; i++)
            {
                ItemDrop.ItemData it = raw[i];
                if (it != null) copy.Add(it);
            }

            copy.Sort(CompareGridPos);
            return copy;
        }

        // Cheap per-tick identity for "did the chest inventory change?".
        private static int ComputeInventorySignature(List<ItemDrop.ItemData> items)
        {
            // unchecked lets the multiply-by-31 hash wrap on overflow instead of throwing. The
            // result depends on the list order and on the count, name hash, stack, quality,
            // variant, world level and slot of each item.
            unchecked
            {
                int sig = 17;
                if (items == null)
                    return sig;
                sig = sig * 31 + items.Count;
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData it = items[i];
                    if (it == null) continue;
                    sig = sig * 31 + (it.m_shared?.m_name?.GetHashCode() ?? 0);
                    sig = sig * 31 + it.m_stack;
                    sig = sig * 31 + it.m_quality;
                    sig = sig * 31 + it.m_variant;
                    sig = sig * 31 + it.m_worldLevel;
                    sig = sig * 31 + it.m_gridPos.x;
                    sig = sig * 31 + it.m_gridPos.y;
                }
                return sig;
            }
        }

        /// <summary>
        /// Row-major comparison: y first, then x. Nulls sort after all items.
        /// </summary>
        private static int CompareGridPos(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return 1;
            if (b == null) return -1;
            int yCmp = a.m_gridPos.y.CompareTo(b.m_gridPos.y);
            if (yCmp != 0) return yCmp;
            return a.m_gridPos.x.CompareTo(b.m_gridPos.x);
        }

        /// <summary>
        /// Recomputes rows per column from the same column count, so for the same count it matches
        /// ComputeFitToScreenLayout. Zero rows still reserve one row of height.
        /// </summary>
        private void ApplyListContentSize(int rowCount)
        {
            int columns = Mathf.Max(1, _layoutColumns);
            int rowsPerColumn = rowCount <= 0 ? 1 : Mathf.Max(1, CeilDiv(rowCount, columns));
            _layoutRowsPerColumn = rowsPerColumn;
            _listContentHeight = Mathf.Max(0f, rowsPerColumn * _layoutRowHeight);

            // Keep the list area at full panel-inner width and top-anchored, so the
            // first item is always right under the title.
            if (Alive(_listRoot))
            {
                if (Alive(_listGrid))
                {
                    float innerWidth = Mathf.Max(1f, _panelWidth - _padL - _padR);
                    float totalGaps  = ColumnGap * Mathf.Max(0, columns - 1);
                    // Example: a 700-wide panel has an inner width of 676. With 2 columns and one
                    // 14-unit gap, each cell is (676 − 14) / 2 = 331 wide.
                    float cellWidth  = Mathf.Max(1f, (innerWidth - totalGaps) / columns);
                    _listGrid.constraintCount = columns;
                    _listGrid.cellSize        = new Vector2(cellWidth, _layoutRowHeight);
                    // The gap applies only when there is more than one column.
                    _listGrid.spacing         = new Vector2(columns > 1 ? ColumnGap : 0f, 0f);
                }

                Vector2 size = _listRoot.sizeDelta;
                size.y = _listContentHeight;
                _listRoot.sizeDelta = size;
                // Keeps the horizontal offset and pins the top of the list to the top of the list
                // area.
                _listRoot.anchoredPosition = new Vector2(_listRoot.anchoredPosition.x, 0f);
            }
        }

        // Re-measures the width from the current rows and applies the panel size.
        private void RelayoutPanelWidth(bool showIcons, int total, float panelHeight)
        {
            // Fonts come first, so measurement uses the game font at the layout size.
            // ApplyPanelSize must then run before ApplyListContentSize, because the cell width
            // derives from the _panelWidth it sets.
            EnsureFontsAppliedForMeasure(total);

            // The panel is made active, at zero alpha if it was hidden, so the text is measured in
            // an active hierarchy.
            using (BeginInvisibleMeasureScope())
            {
                float panelWidth = MeasurePanelWidth(showIcons, total);
                ApplyPanelSize(panelWidth, panelHeight);
                ApplyListContentSize(total);
            }
        }

        /// <summary>
        /// If the panel or canvas is off, turns them on with the group alpha at 0. The returned
        /// scope restores only the alpha. The panel and canvas stay on, which suits Tick because
        /// SafeShow follows RefreshContents.
        /// </summary>
        private InvisibleMeasureScope BeginInvisibleMeasureScope()
        {
            float previousAlpha = Alive(_canvasGroup) ? _canvasGroup.alpha : 1f;
            bool panelWasActive = Alive(_panel) && _panel.gameObject.activeSelf;
            bool canvasWasEnabled = Alive(_canvas) && _canvas.enabled;

            if (!panelWasActive || !canvasWasEnabled)
            {
                if (Alive(_canvasGroup))
                    _canvasGroup.alpha = 0f;

                if (Alive(_canvas) && !canvasWasEnabled)
                    _canvas.enabled = true;

                if (Alive(_panel) && !panelWasActive)
                    _panel.gameObject.SetActive(true);

                return new InvisibleMeasureScope(this, restoreAlpha: true, previousAlpha: previousAlpha);
            }

            return new InvisibleMeasureScope(this, restoreAlpha: false, previousAlpha: previousAlpha);
        }

        /// <summary>
        /// Disposing restores the saved alpha only when BeginInvisibleMeasureScope changed it.
        /// Being a struct, it adds no heap allocation when used in a using statement.
        /// </summary>
        private readonly struct InvisibleMeasureScope : IDisposable
        {
            private readonly ChestListOverlay _owner;
            private readonly bool _restoreAlpha;
            private readonly float _previousAlpha;

            public InvisibleMeasureScope(ChestListOverlay owner, bool restoreAlpha, float previousAlpha)
            {
                _owner = owner;
                _restoreAlpha = restoreAlpha;
                _previousAlpha = previousAlpha;
            }

            public void Dispose()
            {
                // _owner is null only for a default-initialized scope, which restores nothing.
                if (_owner == null || !_restoreAlpha)
                    return;

                if (Alive(_owner._canvasGroup))
                    _owner._canvasGroup.alpha = _previousAlpha;
            }
        }

        // Never allow LiberationSans fallback on the texts that are measured.
        private void EnsureFontsAppliedForMeasure(int total)
        {
            // Does nothing if no game font resolves. Otherwise it replaces a missing or Liberation
            // font on the title and on the labels of the rows that will be measured.
            if (!TryResolveGameFont(out _, out _, out _, out _))
                return;

            if (Alive(_title))
            {
                if (!Alive(_title.font) || IsLiberation(_title.font))
                    ApplyGameFont(_title, isTitle: true);
            }

            for (int i = 0; i < total && i < _rows.Count; i++)
            {
                TextMeshProUGUI label = _rows[i].Label;
                if (!Alive(label))
                    continue;
                if (!Alive(label.font) || IsLiberation(label.font))
                    ApplyGameFont(label, isTitle: false);
                // Set after ApplyGameFont, because that method resets the size to ItemFontSize.
                label.fontSize = _layoutItemFontSize;
            }
        }

        // Size is always measured from the CURRENT chest's own row text (and the
        // selected chest's own title), so switching to a different chest with
        // different loot or a longer name resizes the panel correctly.
        private float MeasurePanelWidth(bool showIcons, int total)
        {
            // Single-column example: widest row 250 and title 180 give 250 + 12 + 12 + 28 = 302,
            // clamped to 300..470, so 302. Two-column example with rows of 200: the column width
            // is clamp(228, 276, 446) = 276, giving 24 + 552 + 14 = 590, which stays above the
            // title's 232.
            float maxLabelWidth = 0f;
            float titleWidth    = 0f;
            float minPanelWidth = GetMinPanelWidth();
            float maxPanelWidth = GetMaxPanelWidth();

            if (Alive(_title) && !string.IsNullOrEmpty(_title.text))
                titleWidth = _title.GetPreferredValues(_title.text).x;

            for (int i = 0; i < total && i < _rows.Count; i++)
            {
                RowWidgets row = _rows[i];
                if (!Alive(row.Label) || string.IsNullOrEmpty(row.Label.text))
                    continue;

                // The margin is zeroed during measurement so only the text width counts. The icon
                // width is added explicitly below and the margin is then restored.
                Vector4 savedMargin = row.Label.margin;
                row.Label.margin = Vector4.zero;
                float labelWidth = row.Label.GetPreferredValues(row.Label.text).x;
                row.Label.margin = savedMargin;

                float rowWidth = 0f;
                // Only rows whose icon is actually shown get the icon width plus the 8-unit gap.
                if (showIcons && Alive(row.Icon) && row.Icon.gameObject.activeSelf)
                    rowWidth += _layoutIconSize + 8f;
                rowWidth += labelWidth;

                maxLabelWidth = Mathf.Max(maxLabelWidth, rowWidth);
            }

            int columns = Mathf.Max(1, _layoutColumns);
            // Final width must never exceed the screen-bound maximum.
            float maxTotalWidth = GetMaxTotalPanelWidth();

            // Both widths near zero means there is nothing measurable yet, so the width falls back
            // to the minimum per column plus gaps.
            if (maxLabelWidth <= 0.5f && titleWidth <= 0.5f)
            {
                // No rows yet — keep a compact default while the list catches up.
                float defaultTotal = minPanelWidth * columns + ColumnGap * Mathf.Max(0, columns - 1);
                return Mathf.Min(defaultTotal, maxTotalWidth);
            }

            // Width of ONE column: widest row or title plus padding.
            float contentWidth = Mathf.Max(maxLabelWidth, titleWidth);
            float singleWidth = contentWidth + _padL + _padR + ContentRightPad;
            singleWidth = Mathf.Clamp(singleWidth, minPanelWidth, maxPanelWidth);

            if (columns <= 1)
                return singleWidth;

            // Multi-column: every column gets the widest row's width, within the
            // configured per-panel bounds.
            float maxColumnWidth = Mathf.Clamp(
                maxLabelWidth + ContentRightPad,
                Mathf.Max(1f, minPanelWidth - _padL - _padR),
                Mathf.Max(1f, maxPanelWidth - _padL - _padR));

            float totalGaps = ColumnGap * (columns - 1);
            float multiWidth = _padL + _padR + maxColumnWidth * columns + totalGaps;
            // The title must fit as well.
            float titleCandidate = titleWidth + _padL + _padR + ContentRightPad;
            // Clamp to the minimum width AND the screen-bound max.
            float result = Mathf.Max(multiWidth, Mathf.Min(titleCandidate, maxTotalWidth));
            // The title can widen a multi-column panel up to the screen-bound maximum, but it
            // never narrows it below the columns' own width.
            return Mathf.Clamp(result, minPanelWidth, maxTotalWidth);
        }

        /// <summary>
        /// Clamps the width between the minimum and the column-aware total maximum, and the height
        /// to at least the minimum panel height. The clamped width is stored for
        /// ApplyListContentSize.
        /// </summary>
        private void ApplyPanelSize(float panelWidth, float panelHeight)
        {
            if (Alive(_panel) && Alive(_content))
            {
                // Inner content rect must match the computed size exactly so
                // the column's anchored rows never overflow the panel border.
                panelHeight = Mathf.Max(panelHeight, GetMinPanelHeight());
                float minWidth = GetMinPanelWidth();
                float maxWidth = GetMaxTotalPanelWidth();
                panelWidth = Mathf.Clamp(panelWidth, minWidth, maxWidth);

                _panelWidth = panelWidth;
                _panel.sizeDelta = new Vector2(panelWidth, panelHeight);
                ApplyContentInsets();
            }
        }

        /// <summary>
        /// Stretches the content rect over the panel, inset by the padding. The left and bottom
        /// offsets are positive and the right and top offsets negative.
        /// </summary>
        private void ApplyContentInsets()
        {
            if (Alive(_content))
            {
                _content.anchorMin = Vector2.zero;
                _content.anchorMax = Vector2.one;
                _content.offsetMin = new Vector2(_padL, _padB);
                _content.offsetMax = new Vector2(-_padR, -_padT);
            }
        }

        /// <summary>
        /// Each new row is named after its index, which is the pool's size at the moment it is
        /// created.
        /// </summary>
        private void EnsureRowCount(int count)
        {
            while (_rows.Count < count)
                _rows.Add(CreateRow(_rows.Count));
        }

        /// <summary>
        /// Builds the row while it is inactive: a square icon anchored middle-left and a label
        /// stretched over the whole row. It returns the row active, and RefreshContents then
        /// decides its final state and sizes.
        /// </summary>
        private RowWidgets CreateRow(int index)
        {
            GameObject rowGo = new GameObject($"Row_{index}", typeof(RectTransform), typeof(LayoutElement));
            rowGo.transform.SetParent(_listRoot, false);
            rowGo.SetActive(false);

            RectTransform rt = rowGo.GetComponent<RectTransform>();
            LayoutElement le = rowGo.GetComponent<LayoutElement>();
            le.preferredHeight = RowHeight;
            le.minHeight       = RowHeight;
            le.flexibleHeight  = 0f;
            le.flexibleWidth   = 0f;
            le.layoutPriority  = 100;

            GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(rowGo.transform, false);
            RectTransform iconRt = iconGo.GetComponent<RectTransform>();
            iconRt.anchorMin        = new Vector2(0f, 0.5f);
            iconRt.anchorMax        = new Vector2(0f, 0.5f);
            iconRt.pivot            = new Vector2(0f, 0.5f);
            iconRt.anchoredPosition = Vector2.zero;
            iconRt.sizeDelta        = new Vector2(IconSize, IconSize);

            Image iconImage = iconGo.GetComponent<Image>();
            // preserveAspect fits a non-square sprite inside the square without distorting it.
            iconImage.preserveAspect = true;
            iconImage.raycastTarget  = false;
            iconImage.maskable       = true;
            iconGo.SetActive(false);

            TextMeshProUGUI label = CreateGameTmp("Label", rowGo.transform, isTitle: false);
            StretchFull(label.rectTransform);
            label.alignment     = TextAlignmentOptions.MidlineLeft;
            label.raycastTarget = false;
            label.maskable      = true;
            label.overflowMode  = TextOverflowModes.Overflow;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.gameObject.SetActive(true);

            rowGo.SetActive(true);

            return new RowWidgets
            {
                Root   = rowGo,
                Rect   = rt,
                Layout = le,
                Icon   = iconImage,
                Label  = label,
            };
        }

        /// <summary>
        /// Without combining, it adds one entry per non-null item in the given order. With
        /// combining, items that share a merge key add their stacks into the first one's entry,
        /// which keeps its position. Example: 50 of an item at (0,0) and 30 of it at (3,1) become
        /// one entry with Stack 80. In this mode items without shared data are skipped.
        /// </summary>
        private void BuildDisplayEntries(
            List<ItemDrop.ItemData> items,
            bool combineStacks)
        {
            _displayEntries.Clear();
            _mergeIndexByKey.Clear();

            if (items == null || items.Count == 0)
                return;

            if (!combineStacks)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    if (item == null)
                        continue;
                    _displayEntries.Add(new DisplayEntry
                    {
                        Item = item,
                        Stack = item.m_stack,
                    });
                }
                return;
            }

            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_shared == null)
                    continue;

                string key = BuildMergeKey(item);
                if (_mergeIndexByKey.TryGetValue(key, out int existing))
                {
                    _displayEntries[existing].Stack += item.m_stack;
                }
                else
                {
                    _mergeIndexByKey[key] = _displayEntries.Count;
                    _displayEntries.Add(new DisplayEntry
                    {
                        Item = item,
                        Stack = item.m_stack,
                    });
                }
            }
        }

        /// <summary>
        /// Order records the pre-sort index, so ties keep their grid order even though List.Sort is
        /// not stable. A negative maxEntries means no limit. Example: 25 entries with a limit of 20
        /// keep 20 and append a marker with HiddenCount 5, so 21 rows appear.
        /// </summary>
        private void SortAndLimitDisplayEntries(ChestSortType sortType, bool ascending, int maxEntries)
        {
            for (int i = 0; i < _displayEntries.Count; i++)
            {
                DisplayEntry entry = _displayEntries[i];
                entry.Order = i;
                entry.SortName = Localize(entry.Item?.m_shared?.m_name);
            }

            _displayEntries.Sort((a, b) => CompareEntries(a, b, sortType, ascending));

            if (maxEntries >= 0 && _displayEntries.Count > maxEntries)
            {
                int hidden = _displayEntries.Count - maxEntries;
                _displayEntries.RemoveRange(maxEntries, hidden);
                _displayEntries.Add(new DisplayEntry { HiddenCount = hidden });
            }
        }

        /// <summary>
        /// Unhandled sort types, including None, leave the primary result at 0, so only Order
        /// decides and grid order is kept. Descending reverses only the primary key; the name and
        /// Order tie-breaks stay ascending.
        /// </summary>
        private static int CompareEntries(
            DisplayEntry a, DisplayEntry b,
            ChestSortType sortType, bool ascending)
        {
            int result = 0;
            switch (sortType)
            {
                case ChestSortType.Value:
                    result = GetSortValue(a).CompareTo(GetSortValue(b));
                    break;
                case ChestSortType.Weight:
                    result = GetSortWeight(a).CompareTo(GetSortWeight(b));
                    break;
                case ChestSortType.Name:
                    result = string.Compare(a.SortName, b.SortName, StringComparison.CurrentCultureIgnoreCase);
                    break;
            }

            if (!ascending)
                result = -result;

            if (result == 0 && sortType != ChestSortType.None)
                result = string.Compare(a.SortName, b.SortName, StringComparison.CurrentCultureIgnoreCase);

            if (result == 0)
                result = a.Order.CompareTo(b.Order);

            return result;
        }

        /// <summary>
        /// Total value of the entry: an item with value 5 in a stack of 10 sorts as 50.
        /// </summary>
        private static float GetSortValue(DisplayEntry entry)
        {
            ItemDrop.ItemData.SharedData shared = entry.Item?.m_shared;
            if (shared == null) return 0f;
            return shared.m_value * (float)entry.Stack;
        }

        /// <summary>
        /// Total weight of the entry, stack size times the per-item weight.
        /// </summary>
        private static float GetSortWeight(DisplayEntry entry)
        {
            ItemDrop.ItemData.SharedData shared = entry.Item?.m_shared;
            if (shared == null) return 0f;
            return shared.m_weight * entry.Stack;
        }

        /// <summary>
        /// Builds the key as name|worldLevel, adding quality only for items with more than one
        /// quality level and variant only for items with more than one variant. Example: name N,
        /// world level 2, quality 3 on an upgradable item gives "N|2|q3". Items that differ only in
        /// other fields merge.
        /// </summary>
        private string BuildMergeKey(ItemDrop.ItemData item)
        {
            _keyBuilder.Length = 0;
            var shared = item.m_shared;
            string name = shared != null ? shared.m_name : string.Empty;
            _keyBuilder.Append(name ?? string.Empty);
            _keyBuilder.Append('|');
            _keyBuilder.Append(item.m_worldLevel);

            if (shared != null && shared.m_maxQuality > 1)
            {
                _keyBuilder.Append('|');
                _keyBuilder.Append('q');
                _keyBuilder.Append(item.m_quality);
            }

            if (shared != null && shared.m_variants > 1)
            {
                _keyBuilder.Append('|');
                _keyBuilder.Append('v');
                _keyBuilder.Append(item.m_variant);
            }

            return _keyBuilder.ToString();
        }

        /// <summary>
        /// Tries the hover name, the container's m_name, the inventory name and then the piece
        /// name, localizing the first non-empty one. Each guarded step falls through if it throws,
        /// and "Chest" is the final fallback.
        /// </summary>
        private static string GetContainerTitle(Container container)
        {
            if (!Alive(container))
                return "Chest";

            try
            {
                if (container != null)
                {
                    var hover = container.GetHoverName();
                    if (!string.IsNullOrEmpty(hover))
                        return Localize(hover);
                }
            }
            catch { }

            string name = container.m_name;
            if (!string.IsNullOrEmpty(name))
                return Localize(name);

            try
            {
                Inventory inventory = container.GetInventory();
                if (inventory != null)
                {
                    string invName = inventory.GetName();
                    if (!string.IsNullOrEmpty(invName))
                        return Localize(invName);
                }
            }
            catch { }

            try
            {
                Piece piece = ChestTarget.ContainerPiece(container);
                if (!Alive(piece))
                    piece = container.GetComponentInParent<Piece>();
                if (Alive(piece) && !string.IsNullOrEmpty(piece.m_name))
                    return Localize(piece.m_name);
            }
            catch { }

            return "Chest";
        }

        /// <summary>
        /// The format receives {0} as the used count and {1} as width × height. Example: "{0}/{1}"
        /// with 12 items in an 8x4 inventory gives "12/32". An empty format adds nothing, and a
        /// malformed one is shown literally after two spaces and a dimming tag.
        /// </summary>
        private static string FormatCapacity(string format, int usedSlots, Inventory inventory)
        {
            if (string.IsNullOrEmpty(format))
                return string.Empty;

            int totalSlots = inventory.GetWidth() * inventory.GetHeight();
            string capacity;
            try
            {
                capacity = string.Format(format, usedSlots, totalSlots);
            }
            catch (FormatException)
            {
                capacity = format;
            }
            return "  <alpha=#AA>" + capacity;
        }

        /// <summary>
        /// Uses the pre-localized SortName when one exists. Example: stack 80 at quality 1 gives
        /// "Name  x80"; at quality 3 it gives "Name  x80  [Q3]". A stack of 1 shows no count.
        /// </summary>
        private string FormatItemLabel(ItemDrop.ItemData item, string localizedName, int stack)
        {
            _labelBuilder.Length = 0;
            if (item == null || item.m_shared == null)
                return string.Empty;

            _labelBuilder.Append(localizedName ?? Localize(item.m_shared.m_name));

            if (stack > 1)
                _labelBuilder.Append("  x").Append(stack);

            if (item.m_quality > 1)
                _labelBuilder.Append("  [Q").Append(item.m_quality).Append(']');

            return _labelBuilder.ToString();
        }

        /// <summary>
        /// Null or empty tokens become empty strings. Without a Localization instance the token is
        /// returned unchanged.
        /// </summary>
        private static string Localize(string token)
        {
            if (string.IsNullOrEmpty(token))
                return string.Empty;
            if (Localization.instance != null)
                return Localization.instance.Localize(token);
            return token;
        }

        /// <summary>
        /// Black, with the configured alpha clamped to 0..1. The CanvasGroup alpha multiplies it on
        /// screen.
        /// </summary>
        private static Color GetBackgroundColor()
        {
            return new Color(0f, 0f, 0f, Mathf.Clamp01(ChestListConfig.BackgroundAlpha.Value));
        }

        /// <summary>
        /// The object is created inactive and stays inactive; callers activate it after configuring
        /// the text.
        /// </summary>
        private static TextMeshProUGUI CreateGameTmp(string name, Transform parent, bool isTitle)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            ApplyGameFont(text, isTitle);

            // One late retry if the first frame's resources weren't ready.
            if (!Alive(text.font) || IsLiberation(text.font))
                ApplyGameFont(text, isTitle);
            return text;
        }

        // Never uses Liberation Sans: same atlas as vanilla, no per-frame glyph rasterization.
        private static void ApplyGameFont(TextMeshProUGUI text, bool isTitle)
        {
            if (!Alive(text))
                return;
            if (!TryResolveGameFont(out TMP_FontAsset font, out Material material, out float size, out Color color))
                return;
            if (IsLiberation(font) || !Alive(font))
                return;

            text.font = font;
            if (Alive(material))
            {
                text.fontSharedMaterial = material;
            }
            else if (Alive(font.material))
            {
                text.fontSharedMaterial = font.material;
            }

            if (Alive(text.font) && IsLiberation(text.font))
            {
                text.font = font;
                if (Alive(material))
                    text.fontSharedMaterial = material;
            }

            text.fontSize = isTitle ? TitleFontSize : ItemFontSize;
            text.color    = isTitle ? new Color(1f, 0.92f, 0.7f, 1f) : color;
            text.fontStyle = FontStyles.Normal;
        }

        /// <summary>
        /// Defaults returned until CacheGameFont records values taken from a game text.
        /// </summary>
        private static float _cachedFontSize = 16f;
        private static Color _cachedFontColor = new Color(1f, 0.984f, 0.875f, 1f);

        // Only accept real Valheim TMP fonts (Norse / game UI), never an engine default.
        private static bool TryResolveGameFont(out TMP_FontAsset font, out Material material,
                                                out float size, out Color color)
        {
            font = null;
            material = null;
            size = _cachedFontSize;
            color = _cachedFontColor;

            if (Alive(_cachedFont))
            {
                font = _cachedFont;
                material = Alive(_cachedFontMaterial) ? _cachedFontMaterial : _cachedFont.material;
                size = _cachedFontSize;
                color = _cachedFontColor;
                return !IsLiberation(font);
            }

            // A destroyed cached asset is cleared here so the search below runs again.
            _cachedFont = null;
            _cachedFontMaterial = null;

            InventoryGui inv = InventoryGui.instance;
            if (Alive(inv))
            {
                if (TryTakeFont(inv.m_containerName, ref font, ref material, ref size, ref color)
                    || TryTakeFont(inv.m_weight, ref font, ref material, ref size, ref color)
                    || TryTakeFont(inv.m_containerWeight, ref font, ref material, ref size, ref color)
                    || TryTakeFont(inv.m_playerName, ref font, ref material, ref size, ref color)
                    || TryTakeFontFromChildren(inv.gameObject, ref font, ref material, ref size, ref color))
                {
                    CacheGameFont(font, material, size, color);
                    return true;
                }
            }

            if (Alive(Hud.instance)
                && TryTakeFontFromChildren(Hud.instance.gameObject, ref font, ref material, ref size, ref color))
            {
                CacheGameFont(font, material, size, color);
                return true;
            }

            // Scans every loaded TMP font asset, including those not used by any object in the
            // scene.
            TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            for (int i = 0; i < all.Length; i++)
            {
                TMP_FontAsset f = all[i];
                if (!Alive(f) || string.IsNullOrEmpty(f.name) || IsLiberation(f))
                    continue;
                string name = f.name;
                if (name.IndexOf("Norse", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Valheim", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    font = f;
                    material = f.material;
                    CacheGameFont(font, material, size, color);
                    return true;
                }
            }

            // Other non-Liberation TMP assets (still game assets, never engine default).
            for (int i = 0; i < all.Length; i++)
            {
                TMP_FontAsset f = all[i];
                if (!Alive(f) || string.IsNullOrEmpty(f.name) || IsLiberation(f))
                    continue;
                font = f;
                material = f.material;
                CacheGameFont(font, material, size, color);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the font, shared material (or the asset's default material), size and colour from
        /// an existing game text. A size of 1 or less becomes 16. Texts with a missing or
        /// Liberation font are rejected.
        /// </summary>
        private static bool TryTakeFont(TMP_Text source,
                                         ref TMP_FontAsset font, ref Material material,
                                         ref float size, ref Color color)
        {
            if (!Alive(source))
                return false;
            if (!Alive(source.font) || IsLiberation(source.font))
                return false;

            font     = source.font;
            material = Alive(source.fontSharedMaterial) ? source.fontSharedMaterial : source.font.material;
            size     = source.fontSize > 1f ? source.fontSize : 16f;
            color    = source.color;
            return true;
        }

        private static bool TryTakeFontFromChildren(GameObject root,
                                                     ref TMP_FontAsset font, ref Material material,
                                                     ref float size, ref Color color)
        {
            if (!Alive(root))
                return false;
            // Passing true includes inactive children. The first text with an acceptable font
            // wins.
            TextMeshProUGUI[] texts = root.GetComponentsInChildren<TextMeshProUGUI>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                if (TryTakeFont(texts[i], ref font, ref material, ref size, ref color))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The material falls back to the font's own material, and a size of 1 or less becomes 16,
        /// matching TryTakeFont.
        /// </summary>
        private static void CacheGameFont(TMP_FontAsset font, Material material, float size, Color color)
        {
            _cachedFont = font;
            _cachedFontMaterial = Alive(material) ? material : (font != null ? font.material : null);
            _cachedFontSize = size > 1f ? size : 16f;
            _cachedFontColor = color;
        }

        /// <summary>
        /// Missing or unnamed fonts also count as Liberation, so every caller treats them as
        /// unusable.
        /// </summary>
        private static bool IsLiberation(TMP_FontAsset font)
        {
            if (!Alive(font) || string.IsNullOrEmpty(font.name))
                return true;
            return font.name.IndexOf("Liberation", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void StretchFull(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Unity's overloaded comparison treats a destroyed object as null, so this also catches
        /// references to destroyed objects.
        /// </summary>
        private static bool Alive(UnityEngine.Object obj) => obj != null;

        /// <summary>
        /// Does nothing before BuildUi. Otherwise it enables the canvas and activates the panel
        /// only when needed.
        /// </summary>
        private void SafeShow()
        {
            if (!_uiBuilt) return;
            if (Alive(_canvas) && !_canvas.enabled)
                _canvas.enabled = true;
            if (Alive(_panel) && !_panel.gameObject.activeSelf)
                _panel.gameObject.SetActive(true);
        }

        /// <summary>
        /// Clears the bound state so the next visible frame always rebuilds, and resets the layout
        /// to the full-size defaults before hiding the panel.
        /// </summary>
        private void SafeHide()
        {
            _boundContainer    = null;
            _hasBoundSignature   = false;
            _boundAvailableHeight = -1f;
            _boundShowIcons    = false;
            _boundCombineStacks = false;
            _boundMinPanelWidth = -1f;
            _boundMaxPanelWidth = -1f;
            _boundMaxEntries = int.MinValue;
            _listContentHeight = 0f;
            _layoutColumns = 1;
            _layoutRowsPerColumn = 1;
            _layoutRowHeight = RowHeight;
            _layoutIconSize = IconSize;
            _layoutItemFontSize = ItemFontSize;
            HidePanel();
        }

        /// <summary>
        /// Only deactivates the panel. The canvas stays enabled and the bound state is kept.
        /// </summary>
        private void HidePanel()
        {
            if (_uiBuilt && Alive(_panel) && _panel.gameObject.activeSelf)
                _panel.gameObject.SetActive(false);
        }
    }
}
