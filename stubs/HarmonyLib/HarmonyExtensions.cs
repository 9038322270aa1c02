// Stand-in for the one member that the plug-in loader's own Harmony build adds to the served
// Lib.Harmony package: Harmony.UnpatchSelf.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes only the patches registered under this instance's id, never other plug-ins'.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
