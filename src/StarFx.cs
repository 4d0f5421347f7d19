/*
 * Adds a config switch that silences the particle systems under each starred creature's level
 * objects once the game's LevelEffects has set up its level visuals. The postfix runs at last
 * priority, so other patches on the same method have already run. It stops particles and disables
 * their emission without deactivating objects, so non-particle children stay as they are.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    /// <summary>
    /// Creature Levels (CLLC) stars: optional cleanup of vanilla LevelEffects particle/glow children
    /// on starred creatures while Stars and CLLC visual tiers still apply. Last in the default chain.
    /// </summary>
    public static class StarFx
    {
        public static ConfigEntry<bool> StripStarParticles;

        public static void Bind(ConfigFile config)
        {
            StripStarParticles = config.Bind(
                "Creature Stars", "StripStarParticles", false,
                "Keep star count on the HUD and CLLC size/tint. Disable extra glow/particle children "
                + "vanilla turns on for starred creatures. Combat and loot stars are unchanged.");
        }
    }

    // Stops the particle systems under each level setup's enabled object.
    [HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.SetupLevelVisualization))]
    [HarmonyPriority(Priority.Last)]
    internal static class StarFxLevelPatch
    {
        private static void Postfix(LevelEffects __instance)
        {
            // The switch is read on every setup call, so turning it on only affects creatures set
            // up afterwards.
            if (StarFx.StripStarParticles == null || !StarFx.StripStarParticles.Value || __instance == null) { return; }
            List<LevelEffects.LevelSetup> setups = __instance.m_levelSetups;
            if (setups == null) { return; }
            for (int i = 0; i < setups.Count; i++)
            {
                // Every setup's object is stripped, whichever level is active.
                GameObject go = setups[i].m_enableObject;
                if (go == null) { continue; }
                Strip(go);
            }
        }

        private static void Strip(GameObject root)
        {
            StopParticles(root);
        }

        /// <summary>
        /// Shared reusable list, cleared before each fill.
        /// </summary>
        private static readonly List<ParticleSystem> Particles = new List<ParticleSystem>();

        private static void StopParticles(GameObject root)
        {
            Particles.Clear();
            // includeInactive is true, so particle systems under inactive children are stopped as
            // well.
            root.GetComponentsInChildren(true, Particles);
            for (int i = 0; i < Particles.Count; i++)
            {
                ParticleSystem ps = Particles[i];
                if (ps == null) { continue; }
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.EmissionModule em = ps.emission;
                em.enabled = false;
            }
        }
    }
}
