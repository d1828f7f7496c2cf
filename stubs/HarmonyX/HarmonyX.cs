// Stand-in for the part of HarmonyX (the Harmony that BepInEx ships) that Lib.Harmony 2.4.3 lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Removes every patch that this Harmony instance's id applied.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
