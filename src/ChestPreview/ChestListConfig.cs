/*
 * Declares the mod's user settings and binds each one to the BepInEx config file in a fixed order
 * through Jotunn's BindConfigInOrder extension. A General section covers row limits, sorting and
 * stack merging, and a UI section covers overlay position, opacity, icons and panel width. Init
 * must run once before anything reads the static entries, which stay null until then. After
 * binding, it drops entries left in the file that no current setting claims.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;
using HarmonyLib;
using System.Collections.Generic;

namespace ChestPreview
{
    internal static class ChestListConfig
    {
        /// <summary>
        /// Each entry is assigned once by Init, and other code reads its Value. Where a setting has
        /// a range validator, values loaded from the file or entered by the user are clamped into
        /// that range.
        /// </summary>
        internal static ConfigEntry<int> MaxEntries;
        internal static ConfigEntry<ChestSortType> SortType;
        internal static ConfigEntry<bool> SortAscending;
        internal static ConfigEntry<bool> CombineStacks;
        internal static ConfigEntry<string> CapacityFormat;
        internal static ConfigEntry<float> UiPositionX;
        internal static ConfigEntry<float> UiPositionY;
        internal static ConfigEntry<float> UiAlpha;
        internal static ConfigEntry<float> BackgroundAlpha;
        internal static ConfigEntry<bool> ShowItemImages;
        internal static ConfigEntry<float> MinPanelWidth;
        internal static ConfigEntry<float> MaxPanelWidth;

        internal static void Init(ConfigFile config)
        {
            MaxEntries = config.BindConfigInOrder("General", "MaxEntries", -1,
                "Maximum number of rows to show. -1 = unlimited.",
                false, true, true, new AcceptableValueRange<int>(-1, 1000));

            // The default of Value orders rows by total value unless the user changes it. With
            // SortAscending defaulting to false, the most valuable rows come first.
            SortType = config.BindConfigInOrder<ChestSortType>("General", "SortType", ChestSortType.Value,
                "How rows are sorted: Name, Value (total value of the row) or Weight (total weight of the row). Ties are sorted by name.",
                false, true, true);

            SortAscending = config.BindConfigInOrder<bool>("General", "SortAscending", false,
                "When enabled, sort lowest-to-highest (A-Z for Name). When disabled, sort highest-to-lowest (Z-A for Name).",
                false, true, true);

            CombineStacks = config.BindConfigInOrder<bool>("General", "CombineStacks", true,
                "When enabled, merge identical items into one row with a total count (same name/world level; quality only when the item supports tiers; variant only when it has multiple variants). "
                + "When disabled, each inventory stack is listed separately. On by default.",
                false, true, true);

            CapacityFormat = config.BindConfigInOrder("UI", "CapacityFormat", "{0}/{1}",
                "Capacity text shown next to the chest name. {0} = slots used, {1} = total slots. Leave empty to hide.",
                false, true, true);

            // Both position settings are fractions of the screen. The defaults of 0.72 and 0.55
            // place the panel center right of the middle and slightly above it.
            UiPositionX = config.BindConfigInOrder("UI", "PositionX", 0.72f,
                "Horizontal screen position of the overlay (0 = left edge, 1 = right edge). Anchor is the panel center.",
                false, true, true, new AcceptableValueRange<float>(0f, 1f));

            UiPositionY = config.BindConfigInOrder("UI", "PositionY", 0.55f,
                "Vertical screen position of the overlay (0 = bottom edge, 1 = top edge). Anchor is the panel center.",
                false, true, true, new AcceptableValueRange<float>(0f, 1f));

            UiAlpha = config.BindConfigInOrder("UI", "Alpha", 0.92f,
                "Overlay transparency (0 = invisible, 1 = fully opaque).",
                false, true, true, new AcceptableValueRange<float>(0f, 1f));

            BackgroundAlpha = config.BindConfigInOrder("UI", "BackgroundAlpha", 0.66f,
                "Opacity of the black panel background behind the text (0 = no background, 1 = solid black).",
                false, true, true, new AcceptableValueRange<float>(0f, 1f));

            ShowItemImages = config.BindConfigInOrder<bool>("UI", "ShowItemImages", true,
                "When enabled, show item icons to the left of each name/count. On by default.",
                false, true, true);

            MinPanelWidth = config.BindConfigInOrder("UI", "MinPanelWidth", 300f,
                "Minimum overlay panel width in UI pixels. Panel grows with the longest row up to MaxPanelWidth.",
                false, true, true, new AcceptableValueRange<float>(200f, 600f));

            MaxPanelWidth = config.BindConfigInOrder("UI", "MaxPanelWidth", 470f,
                "Maximum overlay panel width in UI pixels. Longer item names are clipped beyond this.",
                false, true, true, new AcceptableValueRange<float>(250f, 800f));

            // This must come after every Bind call. Binding a key takes its stored value out of
            // the orphan set, so calling this earlier would also discard saved values for settings
            // that were not yet bound.
            RemoveOrphanedEntries(config);
        }

        /// <summary>
        /// Reads ConfigFile's non-public OrphanedEntries dictionary through Harmony's Traverse. The
        /// dictionary holds keys read from the file that no binding claimed, and clearing it keeps
        /// them from being written back when the file is next saved.
        /// </summary>
        private static void RemoveOrphanedEntries(ConfigFile config)
        {
            var orphaned = Traverse.Create(config).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
            // Traverse yields null if the property cannot be read. A null result therefore leaves
            // the file untouched, as does an empty set.
            if (orphaned == null || orphaned.Count == 0)
            {
                return;
            }

            Jotunn.Logger.LogInfo($"[{ChestPreviewMod.PluginName}] Removing {orphaned.Count} old setting(s) from the config file");
            orphaned.Clear();
        }
    }
}
