// Bridge, not HarmonyX: BepInEx ships HarmonyX, whose Harmony.UnpatchSelf() removes the patches of
// this Harmony ID only. Lib.Harmony has the same as UnpatchAll(id).
namespace HarmonyLib
{
    public static class HarmonyXBridge
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
