// Stand-in for UnpatchSelf(), which the mod loader's own Harmony build offers and Lib.Harmony lacks:
// it hands on to Lib.Harmony's UnpatchAll for this instance's id alone.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
