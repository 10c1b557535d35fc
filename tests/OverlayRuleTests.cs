/*
 * Pins down how the overlay turns a chest into rows: which stacks merge, how rows are ordered and
 * tie-broken, how MaxEntries cuts the list, when rows flow into a second column, and how the
 * panel's width, place and alpha follow the settings. Each test changes ChestListConfig values
 * directly and reads the result through Frame, Names or the overlay's components after the next
 * frames.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ChestPreview.Tests
{
    // The rules the overlay's list rests on.
    public class OverlayRuleTests : GameTest
    {
        [Fact]
        public void CombineStacks_MergesByNameAndWorldLevel_AndByQualityOrVariantOnlyWhereTheItemHasSeveral()
        {
            Container chest = Start("Wood:10:1:1", "Wood:5:1:1", "Wood:1:1:1", "Sword:1:1:1:2", "Sword:1:1:1:3",
                "Cape:1:1:1", "Cape:1:1:1", "Coin:1:1:1", "Coin:1:1:1");
            var items = chest.GetInventory().GetAllItems();
            // Each change splits or keeps a merge: the Wood at index 2 gets another world level
            // and stays apart, leaving x15 from 10 + 5; the Cape at index 5 gets two variants and
            // the one at index 6 a different variant, so they stay apart; the Coins differ in
            // variant too but still merge to x2. Sorting is off so rows keep chest order.
            items[2].m_worldLevel = 1;
            items[5].m_shared.m_variants = 2;
            items[6].m_variant = 1;
            items[8].m_variant = 1;
            ChestListConfig.SortType.Value = ChestSortType.None;

            Assert.Equal(new[] { "Chest  9/24", "[icon] Wood  x15", "[icon] Wood", "[icon] Sword  [Q2]", "[icon] Sword  [Q3]",
                "[icon] Cape", "       Cape", "[icon] Coin  x2" }, Frame());

            ChestListConfig.CombineStacks.Value = false;
            // With combining off, every stack is a row of its own, nine rows in chest order.
            Assert.Equal(new[] { "Wood", "Wood", "Wood", "Sword", "Sword", "Cape", "Cape", "Coin", "Coin" }, Names());
        }

        [Fact]
        public void Sorting_ByValueWeightOrNameOfTheWholeRow_BreaksTiesByNameInBothDirections()
        {
            // Amber and Bone tie when rows are sorted by value, and Bone and Coal tie by weight;
            // in every case below the tied pair comes out with the alphabetically first name
            // ahead, whether the sort runs down or up.
            Start("Coal:1:6:1", "Bone:2:3:5", "Amber:1:1:10");
            Assert.Equal(new[] { "Amber", "Bone", "Coal" }, Names());

            ChestListConfig.SortAscending.Value = true;
            Assert.Equal(new[] { "Coal", "Amber", "Bone" }, Names());

            ChestListConfig.SortType.Value = ChestSortType.Weight;
            Assert.Equal(new[] { "Amber", "Bone", "Coal" }, Names());

            ChestListConfig.SortAscending.Value = false;
            Assert.Equal(new[] { "Bone", "Coal", "Amber" }, Names());

            ChestListConfig.SortType.Value = ChestSortType.Name;
            // Name sorting with SortAscending false runs from last name to first.
            Assert.Equal(new[] { "Coal", "Bone", "Amber" }, Names());
        }

        [Fact]
        public void MaxEntries_CutsTheListAndCountsTheRestInAMoreRow()
        {
            Start("Amber:1:1:4", "Bone:1:1:3", "Coal:1:1:2", "Dust:1:1:1");
            ChestListConfig.MaxEntries.Value = 2;
            // Two rows are kept and the last row counts the other two; the header still counts all
            // four used slots.
            Assert.Equal(new[] { "Chest  4/24", "[icon] Amber", "[icon] Bone", "       +2 more" }, Frame());

            ChestListConfig.MaxEntries.Value = 0;
            // With MaxEntries 0 no item row is left, only the row counting all four; the default
            // -1 puts no limit on rows.
            Assert.Equal(new[] { "Chest  4/24", "       +4 more" }, Frame());
        }

        [Fact]
        public void Rows_ThatDoNotFitTheScreenHeightFlowIntoColumns()
        {
            // Seventeen rows plus the header, 18 lines, still fit one column at the stub's default
            // screen height of 1080.
            Start(Enumerable.Range(0, 17).Select(i => $"Item{i:00}:1:1:{i}").ToArray());
            Assert.Equal(18, Frame().Count);
            Assert.Equal(1, Host.Find(Host.OverlayName).GetComponentsInChildren<GridLayoutGroup>()[0].constraintCount);

            // One row more makes the grid switch to two columns.
            Player.m_localPlayer.m_hovering = Host.CreateChest(Enumerable.Range(0, 18).Select(i => $"Item{i:00}:1:1:{i}"), Player.m_localPlayer).gameObject;
            Assert.Equal(19, Frame().Count);
            Assert.Equal(2, Host.Find(Host.OverlayName).GetComponentsInChildren<GridLayoutGroup>()[0].constraintCount);
        }

        [Fact]
        public void Panel_TakesItsWidthFromTheTextAndItsPlaceAndAlphaFromTheSettings()
        {
            Start("Wood:1:1:1");
            Frame();
            RectTransform panel = Host.Find(Host.OverlayName).GetComponentsInChildren<Image>()[0].rectTransform;
            // One short row keeps the panel at the MinPanelWidth default of 300.
            Assert.Equal(300f, panel.sizeDelta.x);

            Player.m_localPlayer.m_hovering = Host.CreateChest(new[] { "Blackmetal greatsword of Ages:1:1:1" }, Player.m_localPlayer).gameObject;
            Frame();
            // A long name widens the panel from its text but keeps it strictly between the minimum
            // of 300 and the maximum of 470.
            Assert.InRange(panel.sizeDelta.x, 301f, 469f);

            ChestListConfig.MaxPanelWidth.Value = 320f;
            ChestListConfig.UiPositionX.Value = 0.25f;
            ChestListConfig.UiAlpha.Value = 0.5f;
            Frame();
            // MaxPanelWidth 320 caps the width even though the text would need more.
            Assert.Equal(320f, panel.sizeDelta.x);
            // PositionX 0.25 on a 1920 wide canvas with scale 1 gives 1920 × (0.25 − 0.5) = −480
            // from the centre.
            Assert.Equal(-480f, panel.anchoredPosition.x, 3);
            Assert.Equal(0.5f, Host.Find(Host.OverlayName).GetComponent<CanvasGroup>().alpha);
        }
    }
}
