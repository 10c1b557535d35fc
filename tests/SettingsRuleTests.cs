/*
 * Checks how settings text becomes values, both from the file at load and from the settings
 * window's edit fields, and how dragging the window's title moves its panel. Out-of-range numbers
 * are clamped to the setting's range, enum and bool text converts regardless of case, and text
 * that does not convert leaves the value as it was. The drag test feeds pointer events to DragMove
 * by hand and reads the target's anchoredPosition after each one.
 */
using System.IO;
using CyvaNix.ModSettings;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace ChestPreview.Tests
{
    // The rules the settings file and the settings window rest on.
    public class SettingsRuleTests : GameTest
    {
        [Fact]
        public void SettingsFile_ConvertsTextClampsOutOfRangeValuesAndKeepsDefaultsForTextThatDoesNotConvert()
        {
            // Expected results: 5000 is clamped to 1000, "weight" converts to Weight, "False" to
            // false, Alpha 5 is clamped to 1, 0.25 is kept, and "wide" leaves MinPanelWidth at its
            // default of 300.
            File.WriteAllText(ConfigFile, "[1 - General]\nMaxEntries = 5000\nSortType = weight\nCombineStacks = False\n"
                + "[2 - UI]\nAlpha = 5\nPositionX = 0.25\nMinPanelWidth = wide\n");
            Host.LoadPlugin();

            Assert.Equal(1000, ChestListConfig.MaxEntries.Value);
            Assert.Equal(ChestSortType.Weight, ChestListConfig.SortType.Value);
            Assert.False(ChestListConfig.CombineStacks.Value);
            Assert.Equal(1f, ChestListConfig.UiAlpha.Value);
            Assert.Equal(0.25f, ChestListConfig.UiPositionX.Value);
            Assert.Equal(300f, ChestListConfig.MinPanelWidth.Value);
        }

        [Fact]
        public void SettingsWindow_ClampsOutOfRangeTextKeepsTextThatDoesNotConvertAndSaves()
        {
            Host.LoadPlugin();
            Menu.m_visible = true;
            EngineHost.RunFrame();
            // An edit of 5 is clamped to 1, shown as such in the window and saved to the file;
            // "many" does not convert, so MaxEntries stays -1.
            Host.EndEdit("Alpha", "5");
            Host.EndEdit("MaxEntries", "many");

            Assert.Contains("Alpha = 1", Host.WindowLines());
            Assert.Contains("MaxEntries = -1", Host.WindowLines());
            Assert.Contains("Alpha = 1", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void DraggingTheTitle_MovesThePanelByDeltaOverCanvasScale_KeepsItOnScreen_AndReportsOnceAtTheEnd()
        {
            Host.LoadPlugin();
            GameObject window = Host.Find(Host.WindowName);
            // Canvas scale 2 makes each pointer delta move the panel by half: (40, −20) becomes
            // (20, −10).
            window.GetComponent<Canvas>().scaleFactor = 2f;
            DragMove drag = window.GetComponentsInChildren<DragMove>(true)[0];
            int moves = 0;
            drag.OnMoved = _ => moves++;

            PointerEventData step = new PointerEventData { button = PointerEventData.InputButton.Left, delta = new Vector2(40f, -20f) };
            drag.OnBeginDrag(step);
            drag.OnDrag(step);
            Assert.Equal((20f, -10f), (drag.Target.anchoredPosition.x, drag.Target.anchoredPosition.y));

            // A drag with the right button is ignored, so x stays at 20.
            drag.OnDrag(new PointerEventData { button = PointerEventData.InputButton.Right, delta = new Vector2(40f, 0f) });
            Assert.Equal(20f, drag.Target.anchoredPosition.x);

            // Screen 960x540 in canvas units, panel 520x436: at most 80 units stay inside sideways,
            // and the top edge stays on screen.
            drag.OnDrag(new PointerEventData { delta = new Vector2(10000f, 10000f) });
            // With the 960 × 540 screen and 520 × 436 panel around their centres, x stops at 480 +
            // 260 − 80 = 660 and y at 270 − 218 = 52, where the panel's top edge meets the
            // screen's top. No move has been reported during the drag.
            Assert.Equal((660f, 52f), (drag.Target.anchoredPosition.x, drag.Target.anchoredPosition.y));
            Assert.Equal(0, moves);

            // Ending the drag reports the move once, however many OnDrag steps came before.
            drag.OnEndDrag(step);
            Assert.Equal(1, moves);
        }
    }
}
