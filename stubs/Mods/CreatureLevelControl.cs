// Stand-in for the creature-level mod: only the types, fields and methods the plug-in reaches by
// name, each with a small real body. Not the creature-level mod itself.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CreatureLevelControl
{
    public enum BossAffix { None, Reflective, Shielded, Mending }

    [BepInPlugin("org.bepinex.plugins.creaturelevelcontrol", "Creature Level Control", "1.0.0")]
    public class CreatureLevelControl : BaseUnityPlugin
    {
        public static readonly List<Character> checkCreaturesAfterSpawn = new List<Character>();

        /// <summary>Patches the location setup so the far-north boss room loses its vanilla boss.</summary>
        public void Awake()
        {
            var harmony = new Harmony("org.bepinex.plugins.creaturelevelcontrol");
            harmony.Patch(AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.SetupLocations)),
                postfix: new HarmonyMethod(typeof(CreatureLevelControl), nameof(StripBossRoom)));
        }

        public static void StripBossRoom(ZoneSystem __instance) => __instance.m_locations.RemoveAll(l => l.StartsWith("DN_Bossroom"));

        /// <summary>Attaches a flame child with a smoke and a fire particle system and a light.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AttachInfusionFlames(Character character)
        {
            var flames = new GameObject("infusion flames");
            flames.transform.SetParent(character.transform);
            var smoke = new GameObject("FireSmoke");
            smoke.transform.SetParent(flames.transform);
            smoke.AddComponent<ParticleSystem>();
            var fire = new GameObject("Fire");
            fire.transform.SetParent(flames.transform);
            var ps = fire.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.maxParticles = 50;
            var emission = ps.emission;
            emission.rateOverTime = 10f;
            fire.AddComponent<Light>();
        }

        public class ChaosInfusion : MonoBehaviour
        {
            public int recolors;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Update() => recolors++;
        }

        public class PatchSpawnLevelSpawnSystem
        {
            /// <summary>Levels each queued creature; a creature without its view throws, as the mod does.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix()
            {
                foreach (var creature in checkCreaturesAfterSpawn)
                    creature.m_nview.GetZDO().Set("CL&LC level", creature.GetLevel().ToString());
                checkCreaturesAfterSpawn.Clear();
            }
        }
    }

    public static class API
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void setAffixBossZDO(Character character, BossAffix affix) =>
            character.m_nview.GetZDO().Set("CL&LC boss affix", affix.ToString());
    }
}
