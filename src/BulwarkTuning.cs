/*
 * Sets how long the Bulwark set ability's damage immunity lasts by overwriting the lifetime of a
 * status effect that Epic Loot keeps in a static field. TryPatch attaches Apply as a Harmony
 * postfix to two Epic Loot loader methods, so the lifetime is rewritten each time either of them
 * finishes and the status effect exists. Bind must run before those loaders, because Apply does
 * nothing while Duration is unset.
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
        /// Limited to 1–10 seconds by its acceptable range, and Apply also ignores values of zero
        /// or below.
        /// </summary>
        public static ConfigEntry<float> Duration;

        public static void Bind(ConfigFile config)
        {
            Duration = config.Bind("Set Abilities", "BulwarkDuration", 3f,
                new ConfigDescription(
                    "Seconds of damage immunity granted by the Heimdall 3-piece ability Bulwark. " +
                    "EpicLoot ships 5s inside its own asset bundle, where no config file can reach it; " +
                    "the rarity values in magiceffects.json are not used by the ability. " +
                    "Set to 5 to restore the stock duration.",
                    new AcceptableValueRange<float>(1f, 10f)));
        }
        /// <summary>
        /// Each hook is patched on its own, so if one is missing or fails to patch, the other stays
        /// in place.
        /// </summary>
        public static void TryPatch(Harmony harmony)
        {
            // The bundled asset is not writable, so the duration cannot be changed on disk.
            PatchHook(harmony, "EpicLoot.EpicLoot", "LoadAssets");
            PatchHook(harmony, "EpicLoot.EpicLoot", "ResolveAudioMixerMocks");
            Plugin.Log.LogInfo($"Bulwark duration is set to {Duration.Value}s when EpicLoot assets load.");
        }

        /// <summary>
        /// Every lookup fails softly: a missing type, a missing field or a null status effect
        /// leaves the lifetime as Epic Loot set it. As a postfix of two methods it can run more
        /// than once, and each run writes the same value again.
        /// </summary>
        public static void Apply()
        {
            if (Duration == null)
                return;
            float value = Duration.Value;
            if (value <= 0f)
                return;

            Type assets = AccessTools.TypeByName("EpicLoot.EpicAssets");
            if (assets == null)
                return;
            FieldInfo field = AccessTools.Field(assets, "BulwarkStatusEffect");
            if (field == null)
                return;

            SE_Stats status = field.GetValue(null) as SE_Stats;
            if (status == null)
                return;

            // m_ttl is the effect's time to live in seconds, so a Duration of 3 makes the status
            // effect last 3 seconds.
            status.m_ttl = value;
        }

        private static void PatchHook(Harmony harmony, string typeName, string methodName)
        {
            Type target = AccessTools.TypeByName(typeName);
            if (target == null)
                return;

            MethodInfo hook = null;
            // DeclaredOnly together with every access flag also finds private and static methods.
            // The first method with a matching name is used, so among overloads whichever one
            // reflection lists first is the one patched.
            foreach (MethodInfo method in target.GetMethods(BindingFlags.Instance | BindingFlags.Static |
                                                            BindingFlags.Public | BindingFlags.NonPublic |
                                                            BindingFlags.DeclaredOnly))
            {
                if (method.Name != methodName)
                    continue;
                hook = method;
                break;
            }
            if (hook == null)
            {
                Plugin.Log.LogWarning($"EpicLoot {methodName} was not found; Bulwark duration stays at its built-in value.");
                return;
            }

            try
            {
                // Apply takes no parameters, so Harmony can run it as a postfix of either hook
                // whatever that hook's signature is.
                harmony.Patch(hook,
                    postfix: new HarmonyMethod(typeof(BulwarkTuning).GetMethod(nameof(Apply), BindingFlags.Static | BindingFlags.Public)));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not patch EpicLoot {methodName}: {ex.Message}");
            }
        }

    }
}
