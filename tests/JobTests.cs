/*
 * Runs each whole job of the plug-in through the entry points a loader and the game use: loading
 * and binding the twelve settings, writing and re-reading the settings file, following the local
 * player's hovered chest, showing and hiding the overlay, editing settings in the pause-menu
 * window, and unloading. Each test builds its world with Host and the Start and Frame helpers of
 * GameTest, then advances it with EngineHost.RunFrame or Frame before reading overlay or window
 * lines. Destroying the plug-in's game object is how a test unloads it. GameTest's Dispose
 * destroys every live object and closes the menus after each test, and test parallelisation is off
 * for the assembly because this world is static.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ChestPreview.Tests
{
    // One test a job, through the plug-in as the loader and the game join it.
    public class JobTests : GameTest
    {
        [Fact]
        public void Load_BindsTheSettingsPatchesThePlayerAndCreatesTheOverlayAndWindow()
        {
            // The load message goes to standard output, so it is captured here; the finally block
            // restores the real writer even when loading throws, so later tests do not write into
            // this log.
            StringWriter log = new StringWriter();
            TextWriter stdout = System.Console.Out;
            System.Console.SetOut(log);
            try { Host.LoadPlugin(); }
            finally { System.Console.SetOut(stdout); }

            Assert.Contains("ChestPreview v1.0.3 loaded.", log.ToString());
            // Twelve bound settings, the same count the file check below and the settings window's
            // twelve lines after its title show.
            Assert.Equal(12, ChestPreviewMod.Instance.Config.Count());
            // Owners lists the Harmony ids that have patched Player.UpdateHover, so the plug-in's
            // GUID being there shows its hover patch is in place.
            Assert.Contains(ChestPreviewMod.PluginGUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "UpdateHover")).Owners);
            Assert.NotNull(Host.Find(Host.OverlayName).GetComponent<UI.ChestListOverlay>());
            Assert.NotNull(Host.Find(Host.WindowName));
        }

        [Fact]
        public void SettingsFile_IsWrittenReadBackAtTheNextLoadAndLosesOldKeysAtTheNextSave()
        {
            // The multiline pattern counts only lines that start a key followed by " = ", so
            // section headers in brackets and comment lines are left out of the twelve. The
            // plug-in is destroyed afterwards so the next LoadPlugin reads the edited file afresh.
            BaseUnityPlugin plugin = Host.LoadPlugin();
            string written = File.ReadAllText(ConfigFile);
            Assert.Equal(12, Regex.Matches(written, @"^\w+ = ", RegexOptions.Multiline).Count);
            UnityEngine.Object.Destroy(plugin.gameObject);

            // Two values are changed from their defaults and an extra section with a key no
            // setting binds is appended after the file's own content.
            File.WriteAllText(ConfigFile, written.Replace("SortType = Value", "SortType = Name").Replace("MaxEntries = -1", "MaxEntries = 2")
                + "[2 - UI]\nOldKey = 1\n");
            Host.LoadPlugin();
            Assert.Equal(ChestSortType.Name, ChestListConfig.SortType.Value);
            Assert.Equal(2, ChestListConfig.MaxEntries.Value);

            // Setting a value saves the file; the rewrite holds only bound settings, so OldKey is
            // gone while the new value is written.
            ChestListConfig.SortAscending.Value = true;
            Assert.DoesNotContain("OldKey", File.ReadAllText(ConfigFile));
            Assert.Contains("SortAscending = true", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void HoverTracking_FollowsTheLocalPlayerOnlyAndClearsWhenItIsDestroyed()
        {
            // Another player hovering another chest over a frame leaves Current on the local
            // player's chest.
            Container chest = Start("Wood:5:1:1");
            Player local = Player.m_localPlayer;
            Player other = new GameObject("Other").AddComponent<Player>();
            other.m_hovering = Host.CreateChest(new[] { "Stone:1:1:1" }, other).gameObject;
            EngineHost.RunFrame();
            Assert.Same(chest, ChestTarget.Current);

            // Destroying the other player does not touch Current either, since it was never the
            // target.
            UnityEngine.Object.Destroy(other.gameObject);
            Assert.Same(chest, ChestTarget.Current);

            // A chest made with null as Host.CreateChest's second argument does not become the
            // target: Current turns null rather than keeping the old chest.
            local.m_hovering = Host.CreateChest(new[] { "Stone:1:1:1" }, null).gameObject;
            EngineHost.RunFrame();
            Assert.Null(ChestTarget.Current);

            // The frame makes the chest current again; destroying the local player then clears
            // Current at once, without waiting for another frame.
            local.m_hovering = chest.gameObject;
            EngineHost.RunFrame();
            UnityEngine.Object.Destroy(local.gameObject);
            Assert.Null(ChestTarget.Current);
        }

        [Fact]
        public void Overlay_ListsTheHoveredChestAndHidesWhenItShould()
        {
            // The two Wood stacks merge into one row, x80 being 50 + 30, while the header still
            // counts 4 used slots of 24, not 3 rows.
            Container chest = Start("Wood:50:2:1", "Stone:20:2:1", "Wood:30:2:1", "Sword:1:2.5:120:3");
            Assert.Equal(new[] { "Chest  4/24", "[icon] Sword  [Q3]", "[icon] Wood  x80", "[icon] Stone  x20" }, Frame());

            // Removing an item straight from the inventory list shows up in the next frame, so the
            // overlay reads the inventory again rather than keeping its earlier list.
            chest.GetInventory().GetAllItems().RemoveAt(3);
            Assert.Equal(new[] { "Chest  3/24", "[icon] Wood  x80", "[icon] Stone  x20" }, Frame());

            TextViewer viewer = new GameObject("TextViewer").AddComponent<TextViewer>();
            Chat chat = new GameObject("Chat").AddComponent<Chat>();
            // Each of these six screens empties the overlay while it is open and brings the rows
            // back once it closes; the loop closes each one before opening the next.
            foreach (Action<bool> open in new Action<bool>[] { v => Menu.m_visible = v, v => InventoryGui.m_visible = v,
                v => Console.m_visible = v, v => StoreGui.m_visible = v, v => viewer.m_visible = v, v => chat.m_hasFocus = v })
            {
                open(true);
                Assert.Empty(Frame());
                open(false);
                Assert.NotEmpty(Frame());
            }

            Player player = Player.m_localPlayer;
            Player other = new GameObject("Other").AddComponent<Player>();
            Container locked = Host.CreateChest(new[] { "Coin:9:1:1" }, other);
            locked.m_privacy = Container.PrivacySetting.Private;
            // Four hovers that must show nothing: nothing hovered, an empty chest, a chest made
            // with no player, and a private chest made for the other player.
            foreach (GameObject hovered in new[] { null, Host.CreateChest(new string[0], player).gameObject,
                Host.CreateChest(new[] { "Coin:9:1:1" }, null).gameObject, locked.gameObject })
            {
                player.m_hovering = hovered;
                Assert.Empty(Frame());
            }
        }

        [Fact]
        public void SettingsWindow_ListsTheSettingsInBindOrderWhileThePauseMenuIsOpenAndEditsThem()
        {
            Start("Wood:50:2:1", "Stone:20:2:1", "Sword:1:2.5:120");
            Frame();
            Assert.Empty(Host.WindowLines());

            // A single RunFrame is enough to fill the window once the pause menu is open; the
            // lines follow bind order with the title first.
            Menu.m_visible = true;
            EngineHost.RunFrame();
            Assert.Equal(new[] { "ChestPreview", "MaxEntries = -1", "SortType = Value", "SortAscending = false", "CombineStacks = true",
                "CapacityFormat = {0}/{1}", "PositionX = 0.72", "PositionY = 0.55", "Alpha = 0.92", "BackgroundAlpha = 0.66",
                "ShowItemImages = true", "MinPanelWidth = 300", "MaxPanelWidth = 470" }, Host.WindowLines());

            // With SortType Name and SortAscending still false, rows come out by name from last to
            // first: Wood, Sword, Stone. Closing the menu empties the window in the same frames.
            Host.EndEdit("SortType", "Name");
            Menu.m_visible = false;
            Assert.Equal(new[] { "Wood", "Sword", "Stone" }, Names());
            Assert.Empty(Host.WindowLines());
        }

        [Fact]
        public void Unload_RemovesOnlyItsOwnPatchesAndTheOverlay()
        {
            BaseUnityPlugin plugin = Host.LoadPlugin();
            Harmony other = new Harmony("other.mod");
            // A second Harmony id patches the same method so the test can show that unloading
            // removes only the plug-in's own patches.
            other.Patch(AccessTools.Method(typeof(Player), "UpdateHover"), postfix: new HarmonyMethod(typeof(JobTests), nameof(OtherPostfix)));
            try
            {
                UnityEngine.Object.Destroy(plugin.gameObject);
                Assert.False(Harmony.HasAnyPatches(ChestPreviewMod.PluginGUID));
                Assert.True(Harmony.HasAnyPatches("other.mod"));
                Assert.Null(Host.Find(Host.OverlayName));
            }
            finally
            {
                // The other id's patch is removed even if an assertion fails, so it cannot stay on
                // Player.UpdateHover for later tests.
                other.UnpatchSelf();
            }
        }

        /// <summary>
        /// An empty postfix, there only to give the method a second patch owner.
        /// </summary>
        private static void OtherPostfix() { }
    }
}
