// Lib.Harmony has no Harmony.UnpatchSelf(), which the plug-in calls when it is destroyed: this adds that one member.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes every patch made under this Harmony instance's id.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
