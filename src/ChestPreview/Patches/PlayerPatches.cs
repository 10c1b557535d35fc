/*
 * Harmony patches on Player feed the local player's hover object to ChestTarget after each hover
 * update and clear ChestTarget before that player is destroyed.
 */
using HarmonyLib;

namespace ChestPreview.Patches;

[HarmonyPatch(typeof(Player), "OnDestroy")]
internal static class PlayerOnDestroyPatch
{
    private static void Prefix(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
        {
            ChestTarget.Clear();
        }
    }
}

[HarmonyPatch(typeof(Player), "UpdateHover")]
internal static class PlayerUpdateHoverPatch
{
    private static void Postfix(Player __instance)
    {
        // Hover updates from other players are ignored.
        if (__instance != Player.m_localPlayer)
        {
            return;
        }

        ChestTarget.SetFromHoverObject(__instance.GetHoverObject());
    }
}
