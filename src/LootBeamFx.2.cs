/*
 * Shrinks and dims the EpicLoot drop-beam objects, once per beam instance. Bind creates the on/off
 * setting. TryPatch looks up the LootBeam type by name, along with its Update method and its _beam
 * field, and attaches AfterUpdate as a Harmony postfix; if the type is not loaded, nothing is
 * patched. Each postfix call reads the beam GameObject, skips it if it is already in
 * Touched, and otherwise hands it to Trim. Trim scales the transform and caps every particle
 * system and light beneath it. Every call shares the static buffers and the Touched set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    /// <summary>
    /// Trims the magic-item drop beam that Epic Loot draws above drops: a smaller
    /// column, fewer particles, no particle lights and dimmer, shorter-range lights.
    /// Applied through a Harmony postfix on the Epic Loot LootBeam update.
    /// </summary>
    public static class LootBeamFx
    {
        /// <summary>
        /// Every Trim call reuses these lists, clearing and refilling them for each beam, so no new
        /// list is allocated per beam.
        /// </summary>
        private static readonly List<ParticleSystem> ParticleBuffer = new List<ParticleSystem>();
        private static readonly List<Light> LightBuffer = new List<Light>();

        /// <summary>
        /// Holds the beam objects already trimmed, so each object is scaled and dimmed once rather
        /// than on every Update. Once it holds TouchedCap beams the destroyed ones are dropped.
        /// </summary>
        private static readonly HashSet<GameObject> Touched = new HashSet<GameObject>();
        private const int TouchedCap = 4096;

        /// <summary>
        /// Holds the LootBeam _beam field. If this lookup fails, the postfix is still attached, but
        /// AfterUpdate returns at once.
        /// </summary>
        private static System.Reflection.FieldInfo BeamField;

        /// <summary>
        /// Read on every postfix call, so switching it off stops the trimming of beams not yet
        /// seen. It is null before Bind runs, and AfterUpdate treats null as off.
        /// </summary>
        public static ConfigEntry<bool> ReduceBeams;

        public static void Bind(ConfigFile config)
        {
            ReduceBeams = config.Bind(
                "Loot Beams", "ReduceLootBeams", false,
                "Thin Epic Loot magic-item drop beams (fewer particles, dimmer lights, shorter column). Beams still show so enchanted drops are visible. Off restores stock Epic Loot beams.");
        }

        public static void TryPatch(Harmony harmony)
        {
            // The type is looked up by name, so this assembly needs no compile-time reference to
            // it. A null result means the type is not loaded, and nothing is patched.
            Type beam = AccessTools.TypeByName("EpicLoot.LootBeams.LootBeam");
            if (beam == null)
            {
                Plugin.Log.LogInfo("EpicLoot LootBeam was not found. Drop beams are unchanged.");
                return;
            }
            MethodInfo update = AccessTools.Method(beam, "Update");
            if (update == null)
            {
                Plugin.Log.LogWarning("EpicLoot LootBeam.Update was not found. Drop beams are unchanged.");
                return;
            }
            BeamField = AccessTools.Field(beam, "_beam");
            // Harmony fills AfterUpdate's __instance parameter with the patched LootBeam object,
            // by that parameter name. The postfix runs after every Update, which is why
            // AfterUpdate exits early on ids it has already seen.
            harmony.Patch(update, postfix: new HarmonyMethod(typeof(LootBeamFx), "AfterUpdate"));
            Plugin.Log.LogInfo("EpicLoot loot beams will be reduced.");
        }

        // LootBeam._beam is the beam GameObject. Each new instance is trimmed
        // once, tracked in Touched.
        public static void AfterUpdate(object __instance)
        {
            if (ReduceBeams == null || !ReduceBeams.Value || __instance == null || BeamField == null)
            {
                return;
            }
            // The as cast yields null for a field of any other type and for a null field, and the
            // next Update call simply tries again.
            GameObject beam = BeamField.GetValue(__instance) as GameObject;
            if (beam == null)
            {
                return;
            }
            if (Touched.Contains(beam))
            {
                return;
            }
            if (Touched.Count >= TouchedCap)
            {
                Touched.RemoveWhere(touched => touched == null);
            }
            Touched.Add(beam);
            Trim(beam);
        }

        private static void Trim(GameObject root)
        {
            // Smaller column and lower floor lights.
            Vector3 scale = root.transform.localScale;
            // A scale of (1, 2, 1) becomes (0.45, 1.1, 0.45), so width and depth shrink more than
            // height.
            root.transform.localScale = new Vector3(scale.x * 0.45f, scale.y * 0.55f, scale.z * 0.45f);

            ParticleBuffer.Clear();
            // The true argument includes inactive children, and the root's own components are
            // included as well.
            root.GetComponentsInChildren(true, ParticleBuffer);
            for (int i = 0; i < ParticleBuffer.Count; i++)
            {
                ParticleSystem particle = ParticleBuffer[i];
                if (particle == null)
                {
                    continue;
                }
                // These module structs write through to their particle system, so setting
                // properties on the local copies changes the live system. For example,
                // maxParticles 100 becomes 16, while 10 is left as is.
                ParticleSystem.MainModule main = particle.main;
                if (main.maxParticles > 16)
                {
                    main.maxParticles = 16;
                }
                ParticleSystem.EmissionModule emission = particle.emission;
                // Only the constant part of the rate is compared. Assigning a float replaces the
                // whole rate with a constant of 6 per second.
                if (emission.rateOverTime.constant > 6f)
                {
                    emission.rateOverTime = 6f;
                }
                // Turns off the particle lights module.
                ParticleSystem.LightsModule lights = particle.lights;
                lights.enabled = false;
            }

            LightBuffer.Clear();
            root.GetComponentsInChildren(true, LightBuffer);
            for (int i = 0; i < LightBuffer.Count; i++)
            {
                Light light = LightBuffer[i];
                if (light == null)
                {
                    continue;
                }
                // For example, intensity 5 becomes 1 and range 10 becomes 2, while a range of 1.5
                // is kept.
                light.intensity *= 0.2f;
                if (light.range > 2f)
                {
                    light.range = 2f;
                }
            }
        }
    }
}
