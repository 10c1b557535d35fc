/*
 * Builds, for one plug-in, a screen-space panel that lists every entry of the plug-in's ConfigFile
 * as a key label beside an editable text field, and shows it only while the pause menu is visible.
 * Init creates a root object named after the plug-in's BepInPlugin Name plus "_ModSettings" that
 * survives scene loads, adds this component and calls BuildUi once. From then on, Update toggles
 * the panel each frame from Menu.IsVisible(). Each field writes its text back through the entry on
 * end of edit, then shows whatever value the entry kept. All sizes come from fixed constants, so
 * the panel's height grows with the number of entries.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyvaNix.ModSettings
{
    /// <summary>
    /// Settings window for one plugin: a dark panel with the plugin's name and one row per config
    /// entry (key and value), shown while the game's pause menu is open and dragged by its title.
    /// </summary>
    internal sealed class ModSettings : MonoBehaviour
    {
        /// <summary>
        /// Created and assigned once by BuildUi; it is the only object Update shows or hides.
        /// </summary>
        private RectTransform _panel;

        private const float PanelWidth  = 520f;
        private const float TitleHeight = 40f;
        private const float RowHeight   = 32f;
        /// <summary>
        /// Serves twice: as the left and right inset of every row (PlaceRow narrows the width by 2
        /// * Pad) and as the gap below the last row.
        /// </summary>
        private const float Pad         = 12f;
        private const float TitleFontSize = 24f;
        private const float RowFontSize   = 20f;

        /// <summary>
        /// The plug-in type must carry [BepInPlugin], because its Name both labels the window and
        /// names the root object.
        /// </summary>
        internal static void Init(BaseUnityPlugin plugin)
        {
            string pluginName = plugin.GetType().GetCustomAttribute<BepInPlugin>().Name;
            GameObject root = new GameObject(pluginName + "_ModSettings");
            // Like the overlay, the window lives on its own object that survives scene loads.
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.AddComponent<ModSettings>().BuildUi(pluginName, plugin.Config);
        }

        private void Update()
        {
            // Read every frame so the panel follows the menu; comparing with activeSelf limits
            // SetActive to actual changes.
            bool show = Menu.IsVisible();
            if (Alive(_panel) && _panel.gameObject.activeSelf != show)
                _panel.gameObject.SetActive(show);
        }

        /// <summary>
        /// Entries without a ConfigurationManagerAttributes tag sort as Order 0, so they tie with
        /// the first ordered entry of their section. The ordinal section sort puts "10 - X" before
        /// "2 - Y".
        /// </summary>
        private void BuildUi(string title, ConfigFile config)
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode   = RenderMode.ScreenSpaceOverlay;
            // Above the chest overlay (80).
            canvas.sortingOrder = 90;

            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode         = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // 0.5 blends width and height scaling evenly: on a 3840x1080 screen the ratios are 2
            // and 1, so the scale is their geometric mean, about 1.41.
            scaler.matchWidthOrHeight  = 0.5f;
            // Without a raycaster the canvas gets no pointer events, so neither dragging the title
            // nor clicking into a field would work.
            gameObject.AddComponent<GraphicRaycaster>();

            // Bind order: numbered section first, then the order within it, highest first.
            List<ConfigEntryBase> entries = config.Select(pair => pair.Value)
                .OrderBy(entry => entry.Definition.Section, StringComparer.Ordinal)
                .ThenByDescending(entry => entry.Description.Tags.OfType<ConfigurationManagerAttributes>().FirstOrDefault()?.Order ?? 0)
                .ToList();

            GameObject panelGo = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panelGo.transform.SetParent(transform, false);
            _panel = panelGo.GetComponent<RectTransform>();
            // Height example: 3 entries give 40 + 3 * 32 + 12 = 148 units.
            _panel.sizeDelta = new Vector2(PanelWidth, TitleHeight + entries.Count * RowHeight + Pad);
            panelGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.85f);

            // The title bar drags the panel.
            TextMeshProUGUI titleText = CreateText("Title", _panel, title, TitleFontSize, TextAlignmentOptions.Center);
            // The title fills the top 40 units; row i then starts at 40 + 32 * i below the panel's
            // top edge.
            PlaceRow(titleText.rectTransform, 0f, TitleHeight);
            DragMove drag = titleText.gameObject.AddComponent<DragMove>();
            drag.Target = _panel;

            for (int i = 0; i < entries.Count; i++)
                CreateRow(entries[i], i);

            // Only the panel starts hidden; the root stays active, so Update keeps running and can
            // show the panel once the menu opens.
            panelGo.SetActive(false);
        }

        private void CreateRow(ConfigEntryBase entry, int index)
        {
            GameObject rowGo = new GameObject($"Row_{index}", typeof(RectTransform));
            rowGo.transform.SetParent(_panel, false);
            PlaceRow(rowGo.GetComponent<RectTransform>(), TitleHeight + index * RowHeight, RowHeight);

            // The key label spans the left half of the row and the value field the right half.
            TextMeshProUGUI key = CreateText("Key", rowGo.transform, entry.Definition.Key, RowFontSize, TextAlignmentOptions.MidlineLeft);
            Stretch(key.rectTransform, 0f, 0.5f);

            GameObject fieldGo = new GameObject("Value", typeof(RectTransform), typeof(Image));
            fieldGo.transform.SetParent(rowGo.transform, false);
            RectTransform fieldRt = fieldGo.GetComponent<RectTransform>();
            Stretch(fieldRt, 0.5f, 1f);
            fieldGo.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.08f);

            TextMeshProUGUI valueText = CreateText("Text", fieldGo.transform, string.Empty, RowFontSize, TextAlignmentOptions.MidlineLeft);
            Stretch(valueText.rectTransform, 0f, 1f);

            // The field is added after its text child exists, so viewport and text component can
            // be wired before the first text is assigned.
            TMP_InputField field = fieldGo.AddComponent<TMP_InputField>();
            field.textViewport  = fieldRt;
            field.textComponent = valueText;
            field.text          = entry.GetSerializedValue();
            // The entry converts and clamps the text itself; the field then shows what it holds.
            field.onEndEdit.AddListener(text =>
            {
                entry.SetSerializedValue(text);
                // Reading the value back shows what the entry actually holds: with a 0..10 range,
                // typing 15 shows 10, and text that fails to convert shows the previous value
                // again.
                field.text = entry.GetSerializedValue();
            });
        }

        private static TextMeshProUGUI CreateText(string name, Transform parent, string text, float size, TextAlignmentOptions alignment)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            label.text             = text;
            label.fontSize         = size;
            label.alignment        = alignment;
            // NoWrap with Ellipsis keeps each label on one line and cuts long keys or values short
            // instead of spilling into the next row.
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode     = TextOverflowModes.Ellipsis;
            return label;
        }

        // Full panel width, top-anchored, 'top' units below the panel's top edge.
        private static void PlaceRow(RectTransform rt, float top, float height)
        {
            rt.anchorMin        = new Vector2(0f, 1f);
            rt.anchorMax        = new Vector2(1f, 1f);
            rt.pivot            = new Vector2(0.5f, 1f);
            // With the anchors spanning the full width, a negative x in sizeDelta narrows the rect
            // by Pad on each side: 520 - 24 = 496 wide.
            rt.sizeDelta        = new Vector2(-2f * Pad, height);
            // With the pivot on the top edge, y is the distance of the rect's top below the
            // panel's top; it is negated because UI y grows upward.
            rt.anchoredPosition = new Vector2(0f, -top);
        }

        // Full height of the parent, from one fraction of its width to another.
        private static void Stretch(RectTransform rt, float fromX, float toX)
        {
            rt.anchorMin = new Vector2(fromX, 0f);
            rt.anchorMax = new Vector2(toX, 1f);
            // Zero offsets make the rect exactly the anchored span; for example, 0.5..1 of a
            // 496-wide row is 248 wide.
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Unity overloads == for UnityEngine.Object, so this gives false for a destroyed object as
        /// well as for null.
        /// </summary>
        private static bool Alive(UnityEngine.Object obj) => obj != null;
    }
}
