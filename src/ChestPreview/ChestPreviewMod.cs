/*
 * Plugin entry point. On load it sets up the settings, applies all Harmony patches in the assembly
 * and creates a persistent object that hosts the chest list overlay. On unload it undoes the
 * patches, destroys the overlay object and clears the static Instance.
 */
using BepInEx;
using ChestPreview.UI;
using HarmonyLib;
using UnityEngine;

namespace ChestPreview
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.NotEnforced, Jotunn.Utils.VersionStrictness.Major)]
    internal class ChestPreviewMod : BaseUnityPlugin
    {
        internal const string PluginName = "ChestPreview";
        internal const string PluginVersion = "1.0.3";
        internal const string PluginAuthor = "CyvaNix";
        internal const string PluginGUID = PluginAuthor + "." + PluginName;
        internal const string PluginLink = "https://community.example/invite";

        internal static ChestPreviewMod Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        private Harmony _harmony;
        private GameObject _overlayRoot;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Settings are bound before the settings UI and the patches start, so both find
            // initialized entries.
            ChestListConfig.Init(Config);
            CyvaNix.ModSettings.ModSettings.Init(this);

            _harmony = new Harmony(PluginGUID);
            _harmony.PatchAll();

            _overlayRoot = new GameObject("ChestPreview_Overlay");
            _overlayRoot.AddComponent<ChestListOverlay>();
            // Keeps the overlay alive across scene loads; only OnDestroy removes it.
            UnityEngine.Object.DontDestroyOnLoad(_overlayRoot);

            Logger.LogInfo(PluginName + " v" + PluginVersion + " loaded.");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
            _harmony = null;

            if (_overlayRoot != null)
            {
                UnityEngine.Object.Destroy(_overlayRoot);
                _overlayRoot = null;
            }

            Instance = null;
        }
    }
}
