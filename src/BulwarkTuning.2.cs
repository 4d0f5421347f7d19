/*
 * Sets how long a status effect held in a static field of the loot mod lasts, by writing the
 * configured seconds into its m_ttl. TryPatch finds two loader methods by name through reflection
 * and adds Apply as a Harmony postfix on each, so the value is written again each time either
 * loader finishes, and whichever runs last leaves the configured duration in place. If a type,
 * field or effect is absent, Apply returns and the loaded value stays.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    public static class BulwarkTuning
    {
        /// <summary>
        /// Bound in Bind, which must run before TryPatch because TryPatch logs Duration.Value; the
        /// acceptable range keeps it between 1 and 10 seconds.
        /// </summary>
        public static ConfigEntry<float> Duration;

        public static void Bind(ConfigFile config)
        {
            Duration = config.Bind(
                "Set Abilities",
                "BulwarkDuration",
                3f,
                new ConfigDescription(
                    "Seconds of damage immunity granted by the Heimdall 3-piece ability Bulwark. " +
                    "EpicLoot ships 5s inside its own asset bundle, where no config file can reach it; " +
                    "the rarity values in magiceffects.json are not used by the ability. Set to 5 to restore the stock duration.",
                    new AcceptableValueRange<float>(1f, 10f)));
        }

        // Applied after EpicLoot loads its assets and after it resolves its audio mixer mocks.
        public static void TryPatch(Harmony harmony)
        {
            PatchHook(harmony, "EpicLoot.EpicLoot", "LoadAssets");
            PatchHook(harmony, "EpicLoot.EpicLoot", "ResolveAudioMixerMocks");
            Plugin.Log.LogInfo("Bulwark duration is set to " + Duration.Value + "s when EpicLoot assets load.");
        }

        /// <summary>
        /// Reads Duration.Value on every call, so a changed setting takes effect the next time a
        /// hooked loader runs. Writing the same value twice does no harm, which is why both
        /// postfixes can share this method.
        /// </summary>
        public static void Apply()
        {
            if (Duration == null) return;
            float duration = Duration.Value;
            if (duration <= 0f) return; // keep whatever EpicLoot loaded

            Type epicAssets = AccessTools.TypeByName("EpicLoot.EpicAssets");
            if (epicAssets == null) return;

            FieldInfo field = AccessTools.Field(epicAssets, "BulwarkStatusEffect");
            if (field == null) return;

            SE_Stats effect = field.GetValue(null) as SE_Stats;
            if (effect == null) return;

            effect.m_ttl = duration;
        }

        /// <summary>
        /// Takes the first method declared on the type itself with that name, whatever its access
        /// or static-ness, and ignores inherited ones. A failed patch is logged rather than thrown,
        /// so the other hook and any later patches still go ahead.
        /// </summary>
        private static void PatchHook(Harmony harmony, string typeName, string methodName)
        {
            Type type = AccessTools.TypeByName(typeName);
            if (type == null) return;

            MethodInfo method = null;
            foreach (MethodInfo candidate in type.GetMethods(
                BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (candidate.Name == methodName)
                {
                    method = candidate;
                    break;
                }
            }

            if (method == null)
            {
                Plugin.Log.LogWarning("EpicLoot " + methodName + " was not found; Bulwark duration stays at its built-in value.");
                return;
            }

            try
            {
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(BulwarkTuning), nameof(Apply)));
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Could not patch EpicLoot " + methodName + ": " + error.Message);
            }
        }
    }
}
