/*
 * Lightens the flame effect that Creature Level Control attaches to infused creatures. A postfix
 * on CLLC's attach method either destroys the "infusion flames" child or thins its particle
 * systems and lights. A prefix on the Chaos infusion's Update stops that Update from running while
 * either option is on. Both patches read the two config entries on every call, so a change affects
 * creatures attached after it.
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
        public static ConfigEntry<bool> ReduceVisuals;
        public static ConfigEntry<bool> DisableFlames;
        /// <summary>
        /// Both buffers are reused by every Trim call, so no new list is allocated per creature.
        /// Each pass clears them first.
        /// </summary>
        private static readonly List<ParticleSystem> ParticleBuffer = new List<ParticleSystem>();
        private static readonly List<Light> LightBuffer = new List<Light>();
        /// <summary>
        /// Matched as case-insensitive substrings. Any particle object whose name contains one of
        /// them is switched off instead of thinned; for example "FireSmoke" matches "smoke".
        /// </summary>
        private static readonly string[] SmokeHints = { "smoke", "mist", "fog", "dust", "steam", "puff", "cloud" };

        public static void Bind(ConfigFile config)
        {
            ReduceVisuals = config.Bind("Creature Infusions", "ReduceInfusionVisuals", true,
                "Thin Creature Level & Control infusion flame particles (kill smoke, cap particle counts, skip Chaos recolor). " +
                "Infusion combat effects are unchanged.");
            DisableFlames = config.Bind("Creature Infusions", "DisableInfusionFlames", false,
                "Remove the infusion flame object entirely. Infusion damage and name tags still apply. " +
                "Stronger FPS win than ReduceInfusionVisuals.");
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

            harmony.Patch(attach,
                postfix: new HarmonyMethod(typeof(CllcInfusionFx),
                    nameof(AfterAttach)));

            Type chaos = AccessTools.Inner(cllc, "ChaosInfusion");
            MethodInfo chaosUpdate = chaos != null ? AccessTools.Method(chaos, "Update") : null;
            if (chaosUpdate != null)
            {
                harmony.Patch(chaosUpdate,
                    prefix: new HarmonyMethod(typeof(CllcInfusionFx),
                        nameof(SkipChaosRecolor)));
            }

            Plugin.Log.LogInfo("CLLC infusion flame visuals will be reduced.");
        }

        /// <summary>
        /// Disable takes precedence over Reduce: with both true the flames are destroyed and never
        /// trimmed. If no child has exactly the name "infusion flames", nothing changes.
        /// </summary>
        public static void AfterAttach(Character character)
        {
            if (character == null)
                return;
            Transform flames = character.transform.Find("infusion flames");
            if (flames == null)
                return;
            if (DisableFlames != null && DisableFlames.Value)
            {
                // Unity defers the destruction to the end of the frame, so the object still exists
                // for the rest of this call.
                UnityEngine.Object.Destroy(flames.gameObject);
                return;
            }
            if (ReduceVisuals == null || !ReduceVisuals.Value)
                return;
            Trim(flames.gameObject);
        }

        /// <summary>
        /// The result decides whether the original runs: false skips Update. Disable on gives
        /// false, Reduce on gives false, and both off (or Reduce unbound) gives true, so Update
        /// runs as before.
        /// </summary>
        public static bool SkipChaosRecolor()
        {
            if (DisableFlames != null && DisableFlames.Value)
                return false;
            return ReduceVisuals == null || !ReduceVisuals.Value;
        }

        /// <summary>
        /// Passing includeInactive as true also reaches particle systems under children that are
        /// currently disabled.
        /// </summary>
        private static void Trim(GameObject root)
        {
            ParticleBuffer.Clear();
            root.GetComponentsInChildren(true, ParticleBuffer);
            for (int i = 0; i < ParticleBuffer.Count; i++)
            {
                ParticleSystem particle = ParticleBuffer[i];
                if (particle == null)
                    continue;

                string name = particle.gameObject.name ?? "";
                if (ContainsAny(name, SmokeHints))
                {
                    // Stopping with clear removes the live particles. Turning emission off keeps
                    // the system from emitting again, and deactivating the object takes it out of
                    // rendering.
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.EmissionModule stopEmit = particle.emission;
                    stopEmit.enabled = false;
                    particle.gameObject.SetActive(false);
                    continue;
                }

                ParticleSystem.MainModule main = particle.main;
                // Lowers the cap only when it is above 12: a system allowing 50 particles drops to
                // 12, while one allowing 8 keeps 8.
                if (main.maxParticles > 12)
                    main.maxParticles = 12;

                ParticleSystem.EmissionModule emission = particle.emission;
                // Only the rate's constant is checked, so a constant rate of 10 per second becomes
                // 4 and a rate of 3 stays at 3.
                if (emission.rateOverTime.constant > 4f)
                    emission.rateOverTime = 4f;

                ParticleSystem.TrailModule trails = particle.trails;
                trails.enabled = false;

                ParticleSystem.LightsModule lights = particle.lights;
                lights.enabled = false;
            }

            // Every Unity Light under the flames root is disabled too, inactive children included.
            LightBuffer.Clear();
            root.GetComponentsInChildren(true, LightBuffer);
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
                if (name.IndexOf(parts[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }
    }
}
