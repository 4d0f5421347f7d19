/*
 * Plugin entry point that binds each feature's config, applies Harmony patches, and caps gear
 * tiers on ordinary creature drops and on Epic Loot rolls. DropScope turns a dropped object's name
 * and position into a creature label, a zone label and a maximum tier. CharacterDropPatch zeroes
 * the count of over-tier entries in a creature's drop list. EpicLootPatches keeps the current
 * roll's context in static fields, blanks over-tier gated item names and skips the matching item
 * spawn. The ObjectDB hooks rebuild the item tier index whenever the item database loads.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;

namespace Pelsavex.EpicLootAdjustments;

[BepInPlugin("com.pelsavex.epiclootadjustments", "EpicLootAdjustments", "1.5.30")]
[BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("seneaL.valheim.ui", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("ishid4.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("org.bepinex.plugins.creaturelevelcontrol", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Log = null!;
    public static bool IsInitialized;
    public static ConfigEntry<bool> LogBlockedDrops;
    public static ConfigEntry<bool> CapUnknownCreatures;

    public void Awake()
    {
        // Log is set first because the TryPatch calls below and the drop patches log through
        // Plugin.Log.
        Log = Logger;

        LogBlockedDrops = Config.Bind("Logging", "LogBlockedDrops", true, "Log each blocked over-tier drop. Turn off during large raids to avoid writing one log line per blocked item.");
        CapUnknownCreatures = Config.Bind("Zones", "CapUnknownCreatures", true, "Cap gear dropped by creatures the mod does not have in its biome map (sleeping variants, added-mod creatures, treasure chests) at the tier of the biome the drop happened in. Without this, any creature missing from the map drops Epic Loot's full boss-gated gear list, including Swamp iron in the Meadows.");
        SetFx.Bind(Config);
        DropThatAllowList.Bind(Config);
        LuckyDrops.Bind(Config);
        PersonalZoneCap.Bind(Config);
        ConfigButtonHide.Bind(Config);
        OutdatedConfigHide.Bind(Config);
        ShardSocketOverride.Bind(Config);
        BulwarkTuning.Bind(Config);
        QuiverEnchants.Bind(Config);
        CllcInfusionFx.Bind(Config);
        LootBeamFx.Bind(Config);
        StarFx.Bind(Config);
        ForgeSetChance.Bind(Config);

        // One Harmony instance is shared: FrozenKingRestore receives it before PatchAll applies
        // this assembly's attribute patches, and each TryPatch call below adds its own patches to
        // it.
        var harmony = new Harmony("com.pelsavex.epiclootadjustments");
        FrozenKingRestore.Bind(Config, harmony);
        harmony.PatchAll();

        // EpicLootPatches.TryPatch finds Epic Loot's methods by name at runtime, and if they are
        // absent it logs and returns without patching, so startup continues.
        EpicLootPatches.TryPatch(harmony);
        ForgeSetChance.TryPatch(harmony);
        SetFx.TryPatch(harmony);
        ConfigButtonHide.TryPatch(harmony);
        OutdatedConfigHide.TryPatch(harmony);
        ShardSocketOverride.TryPatch(harmony);
        BulwarkTuning.TryPatch(harmony);
        QuiverEnchants.TryPatch(harmony);
        CllcInfusionFx.TryPatch(harmony);
        CllcBossAffixZdoGuard.TryPatch(harmony);
        LootBeamFx.TryPatch(harmony);
        SeneaLMagicBg.TryPatch(harmony);

        // IsInitialized turns true only after every Bind and patch call above has returned.
        IsInitialized = true;
        Log.LogInfo($"Ready. Mapped {LootMappings.CreatureZones.Count} creatures.");
    }

    /// <summary>
    /// Unity calls Start after Awake, so this runs once this plugin's patching is done.
    /// </summary>
    private void Start()
    {
        FrozenKingRestore.UnpatchCllc();
    }
}

[HarmonyPatch(typeof(ObjectDB), "Awake")]
static class ObjectDBAwakePatch
{
    /// <summary>
    /// Both ObjectDB hooks run the same sequence: drop and rebuild the item tier cache, drop the
    /// zone cache, then refresh the feature data that depends on item prefabs.
    /// </summary>
    static void Postfix()
    {
        ItemTierIndex.Invalidate();
        ItemTierIndex.Warm();
        ZoneContext.Invalidate();
        SetFx.OnEpicPrefabsReady();
        BulwarkTuning.Apply();
        QuiverEnchants.RetryIfNeeded();
    }
}

[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
static class ObjectDBCopyPatch
{
    static void Postfix()
    {
        ItemTierIndex.Invalidate();
        ItemTierIndex.Warm();
        ZoneContext.Invalidate();
        SetFx.OnEpicPrefabsReady();
        BulwarkTuning.Apply();
        QuiverEnchants.RetryIfNeeded();
    }
}
