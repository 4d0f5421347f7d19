/*
 * Two Harmony patches feed runtime objects into SetFx: one tunes each effect instance that
 * EffectList.Create returns, and the other tunes each ZSFX before it plays and may suppress it.
 */
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    // Tune instanced set-ability effects as EffectList creates them.
    [HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
    internal static class SetFxEffectCreatePatch
    {
        private static void Postfix(GameObject[] __result)
        {
            // A null Volume means Bind has not run, so both patches stand aside.
            if (__result == null || SetFx.Volume == null) { return; }
            for (int i = 0; i < __result.Length; i++)
            {
                GameObject instance = __result[i];
                if (instance != null && SetFx.IsSetEffect(instance.name)) { SetFx.Apply(instance, false); }
            }
        }
    }

    // Tune set-ability sounds before they play and skip remote ones beyond the distance cap.
    [HarmonyPatch(typeof(ZSFX), nameof(ZSFX.Play))]
    internal static class SetFxZsfxPatch
    {
        private static bool Prefix(ZSFX __instance)
        {
            if (__instance == null || SetFx.Volume == null) { return true; }
            SetFx.ResolveAndApply(__instance);
            // Returning false skips the original Play, which is how remote set sounds beyond the
            // cap stay silent.
            return SetFx.ShouldPlayForLocalListener(__instance);
        }
    }
}
