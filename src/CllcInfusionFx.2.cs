/*
 * Thins or removes the flame effect object that the creature-level mod attaches to infused
 * creatures. TryPatch adds AfterAttach as a postfix on AttachInfusionFlames. AfterAttach finds the
 * child named "infusion flames" and either destroys it or trims its particle systems and lights.
 * TryPatch also adds SkipChaosRecolor as a prefix on the nested ChaosInfusion.Update. Both read
 * the config entries on every call, and flames that were already trimmed or destroyed are not
 * restored.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    public static class CllcInfusionFx
    {
        /// <summary>
        /// Reused across Trim calls, which clear them first, so no list is allocated per creature.
        /// </summary>
        private static readonly List<ParticleSystem> ParticleBuffer = new List<ParticleSystem>();
        private static readonly List<Light> LightBuffer = new List<Light>();
        /// <summary>
        /// Matched case-insensitively anywhere in a particle object's name; a match shuts that
        /// system off entirely instead of thinning it.
        /// </summary>
        private static readonly string[] SmokeHints = { "smoke", "mist", "fog", "dust", "steam", "puff", "cloud" };

        public static ConfigEntry<bool> ReduceVisuals;
        public static ConfigEntry<bool> DisableFlames;

        public static void Bind(ConfigFile config)
        {
            ReduceVisuals = config.Bind(
                "Creature Infusions",
                "ReduceInfusionVisuals",
                true,
                "Thin Creature Level & Control infusion flame particles (kill smoke, cap particle counts, skip Chaos recolor). Infusion combat effects are unchanged.");
            DisableFlames = config.Bind(
                "Creature Infusions",
                "DisableInfusionFlames",
                false,
                "Remove the infusion flame object entirely. Infusion damage and name tags still apply. Stronger FPS win than ReduceInfusionVisuals.");
        }

        public static void TryPatch(Harmony harmony)
        {
            Type cllc = AccessTools.TypeByName("CreatureLevelControl.CreatureLevelControl");
            if (cllc == null)
            {
                Plugin.Log.LogInfo("Creature Level & Control is not loaded. Infusion visuals are unchanged.");
                return;
            }

            MethodInfo attach = AccessTools.Method(cllc, "AttachInfusionFlames", new[] { typeof(Character) });
            if (attach == null)
            {
                Plugin.Log.LogWarning("CLLC AttachInfusionFlames was not found. Infusion visuals are unchanged.");
                return;
            }

            harmony.Patch(attach, postfix: new HarmonyMethod(typeof(CllcInfusionFx), nameof(AfterAttach)));

            // The ChaosInfusion prefix is optional: if the nested type or its Update is absent,
            // only the flame postfix is installed.
            Type chaos = AccessTools.Inner(cllc, "ChaosInfusion");
            MethodInfo update = chaos != null ? AccessTools.Method(chaos, "Update") : null;
            if (update != null)
                harmony.Patch(update, prefix: new HarmonyMethod(typeof(CllcInfusionFx), nameof(SkipChaosRecolor)));

            Plugin.Log.LogInfo("CLLC infusion flame visuals will be reduced.");
        }

        public static void AfterAttach(Character character)
        {
            if (character == null) return;

            Transform flames = character.transform.Find("infusion flames");
            if (flames == null) return;

            // DisableFlames takes precedence over ReduceVisuals. Destroy takes effect at the end
            // of the frame and removes only the visual child, not the character.
            if (DisableFlames != null && DisableFlames.Value)
            {
                UnityEngine.Object.Destroy(flames.gameObject);
                return;
            }

            if (ReduceVisuals == null || !ReduceVisuals.Value) return;

            Trim(flames.gameObject);
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original Update. The recolor therefore runs
        /// only when flames are neither disabled nor being reduced, or when the entries were never
        /// bound.
        /// </summary>
        public static bool SkipChaosRecolor()
        {
            if (DisableFlames != null && DisableFlames.Value) return false;
            return ReduceVisuals == null || !ReduceVisuals.Value;
        }

        private static void Trim(GameObject root)
        {
            ParticleBuffer.Clear();
            // The true argument includes inactive children, so systems that are switched off at
            // this moment are trimmed too.
            root.GetComponentsInChildren(true, ParticleBuffer);
            for (int i = 0; i < ParticleBuffer.Count; i++)
            {
                ParticleSystem ps = ParticleBuffer[i];
                if (ps == null) continue;

                if (ContainsAny(ps.gameObject.name ?? "", SmokeHints))
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    var e = ps.emission;
                    e.enabled = false;
                    ps.gameObject.SetActive(false);
                    continue;
                }

                // Module structs are handles into the particle system, so setting their properties
                // writes straight through. Counts above 12 and a constant rate above 4 per second
                // are lowered, and smaller values are kept, e.g. a rate of 2 stays 2.
                var main = ps.main;
                if (main.maxParticles > 12) main.maxParticles = 12;
                var emission = ps.emission;
                if (emission.rateOverTime.constant > 4f) emission.rateOverTime = 4f;
                var trails = ps.trails;
                trails.enabled = false;
                var lights = ps.lights;
                lights.enabled = false;
            }

            LightBuffer.Clear();
            root.GetComponentsInChildren(true, LightBuffer);
            // Standalone Light components are turned off here, separately from the particle light
            // modules disabled above.
            for (int i = 0; i < LightBuffer.Count; i++)
            {
                if (LightBuffer[i] != null)
                    LightBuffer[i].enabled = false;
            }
        }

        private static bool ContainsAny(string name, string[] parts)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                if (name.IndexOf(parts[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }

            return false;
        }
    }
}
