/*
 * Shrinks loot-drop beam objects from another mod, located by reflection, when ReduceBeams is on.
 * TryPatch finds the beam type and its beam field, then prefers a postfix on the manager's Show
 * method and falls back to one on the beam's own Update. Both postfixes pass the beam owner to
 * TryTrimDrop, which trims each beam GameObject once. Bind must run before the
 * config can enable trimming.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments;

/// <summary>
/// Thins Epic Loot magic-item drop beams.
/// </summary>
public static class LootBeamFx
{
    public static ConfigEntry<bool> ReduceBeams;

    private static readonly List<ParticleSystem> ParticleBuffer = new List<ParticleSystem>();
    private static readonly List<Light> LightBuffer = new List<Light>();
    /// <summary>
    /// Beams already trimmed, so repeated Show or per-frame Update calls do not shrink the same
    /// object again.
    /// </summary>
    private static readonly HashSet<GameObject> Touched = new HashSet<GameObject>();
    private const int TouchedCap = 4096;

    private static FieldInfo BeamField;
    private static Type LootBeamType;

    public static void Bind(ConfigFile config)
    {
        ReduceBeams = config.Bind(
            "Loot Beams",
            "ReduceLootBeams",
            false,
            "Thin Epic Loot magic-item drop beams (fewer particles, dimmer lights, shorter column). Beams still show so enchanted drops are visible. Off restores stock Epic Loot beams.");
    }

    public static void TryPatch(Harmony harmony)
    {
        LootBeamType = AccessTools.TypeByName("EpicLoot.LootBeams.LootBeam");
        if (LootBeamType == null)
        {
            Plugin.Log.LogInfo("EpicLoot LootBeam was not found. Drop beams are unchanged.");
            return;
        }

        // Two field names are tried; if neither exists, BeamField stays null and every trim call
        // returns early.
        BeamField = AccessTools.Field(LootBeamType, "Beam") ?? AccessTools.Field(LootBeamType, "_beam");

        var managerType = AccessTools.TypeByName("EpicLoot.LootBeams.LootBeamManager");
        var show = managerType != null
            ? AccessTools.DeclaredMethod(managerType, "Show", new[] { LootBeamType })
            : null;

        // Hooks only Show when it exists, so the Update fallback is used only when no manager Show
        // method is found.
        if (show != null)
        {
            harmony.Patch(show,
                postfix: new HarmonyMethod(typeof(LootBeamFx), nameof(AfterShow)));
            Plugin.Log.LogInfo("EpicLoot loot beams will be reduced (pooled beams, Epic Loot 0.16+).");
            return;
        }

        var update = AccessTools.DeclaredMethod(LootBeamType, "Update");
        if (update == null)
        {
            Plugin.Log.LogWarning("EpicLoot loot beam hooks were not found (no LootBeamManager.Show or LootBeam.Update). Drop beams are unchanged.");
            return;
        }

        harmony.Patch(update,
            postfix: new HarmonyMethod(typeof(LootBeamFx), nameof(AfterLegacyUpdate)));
        Plugin.Log.LogInfo("EpicLoot loot beams will be reduced (legacy per-drop Update).");
    }

    public static void AfterShow(object drop)
    {
        TryTrimDrop(drop);
    }

    /// <summary>
    /// Harmony fills __instance with the beam component whose Update just ran.
    /// </summary>
    public static void AfterLegacyUpdate(object __instance)
    {
        TryTrimDrop(__instance);
    }

    private static void TryTrimDrop(object drop)
    {
        if (ReduceBeams == null || !ReduceBeams.Value || drop == null || BeamField == null)
            return;

        var go = BeamField.GetValue(drop) as GameObject;
        if (go == null)
            return;

        if (Touched.Contains(go))
            return;

        // At the cap destroyed beams are dropped to bound its size; live or pooled ones stay, so
        // none is trimmed twice.
        if (Touched.Count >= TouchedCap)
            Touched.RemoveWhere(touched => touched == null);
        Touched.Add(go);

        Trim(go);
    }

    private static void Trim(GameObject root)
    {
        // Shorter, narrower column.
        var scale = root.transform.localScale;
        // Scales relative to the current size, so a scale of (1, 4, 1) becomes (0.45, 2.2, 0.45).
        root.transform.localScale = new Vector3(scale.x * 0.45f, scale.y * 0.55f, scale.z * 0.45f);

        ParticleBuffer.Clear();
        root.GetComponentsInChildren(true, ParticleBuffer);
        for (var i = 0; i < ParticleBuffer.Count; i++)
        {
            var ps = ParticleBuffer[i];
            if (ps == null)
                continue;

            // Unity particle modules are struct views whose setters write straight to the system,
            // so changes through these locals take effect.
            var main = ps.main;
            if (main.maxParticles > 16)
                main.maxParticles = 16;

            var emission = ps.emission;
            // Only the constant of the rate is checked; a rate of 20 becomes 6, and 4 is left as
            // is.
            if (emission.rateOverTime.constant > 6f)
                emission.rateOverTime = 6f;

            var lights = ps.lights;
            lights.enabled = false;
        }

        LightBuffer.Clear();
        root.GetComponentsInChildren(true, LightBuffer);
        for (var i = 0; i < LightBuffer.Count; i++)
        {
            var light = LightBuffer[i];
            if (light == null)
                continue;

            // Intensity 3 becomes 0.6; a range of 5 is clamped to 2, while 1.5 stays unchanged.
            light.intensity *= 0.2f;
            if (light.range > 2f)
                light.range = 2f;
        }
    }
}
