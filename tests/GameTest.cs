using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChestPreview.Tests
{
    // Each test gets its own config folder and leaves no object, menu or patch behind.
    public abstract class GameTest : IDisposable
    {
        protected readonly string ConfigDir = Directory.CreateTempSubdirectory("chestpreview").FullName;

        protected GameTest() { Paths.ConfigPath = ConfigDir; }

        protected string ConfigFile => Path.Combine(ConfigDir, "CyvaNix.ChestPreview.cfg");

        // Loads the plug-in and starts the game, the local player hovering a chest of these stacks.
        protected static Container Start(params string[] stacks)
        {
            Host.LoadPlugin();
            Player player = Host.StartGame();
            Container chest = Host.CreateChest(stacks, player);
            player.m_hovering = chest.gameObject;
            return chest;
        }

        // Two frames: objects update in creation order, so the overlay sees a new hover one frame late.
        protected static List<string> Frame()
        {
            EngineHost.RunFrame();
            EngineHost.RunFrame();
            return Host.OverlayLines();
        }

        // The item names of the shown rows, in order.
        protected static IEnumerable<string> Names() => Frame().Skip(1).Select(line => line.Substring(7).Split("  ")[0]);

        public void Dispose()
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                UnityEngine.Object.Destroy(go);
            Menu.m_visible = InventoryGui.m_visible = Console.m_visible = StoreGui.m_visible = false;
            Directory.Delete(ConfigDir, true);
        }
    }
}
