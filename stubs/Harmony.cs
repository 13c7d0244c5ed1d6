// Lib.Harmony 2.4.3 has no UnpatchSelf(); this extension hands on to UnpatchAll(Id).
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
