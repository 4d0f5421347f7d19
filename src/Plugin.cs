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

internal static class DropScope
{
    /// <summary>
    /// A true result comes with a cap; false means the caller leaves the drop unfiltered. Lookups
    /// go in order: the creature map, then Epic Loot table zones (zone "loottable:&lt;biome&gt;"),
    /// then, only when CapUnknownCreatures is on, the biome under the position (zone
    /// "biome:&lt;biome&gt;").
    /// </summary>
    public static bool Resolve(string objectName, UnityEngine.Vector3 position, out string creature, out string zone, out int maxTier)
    {
        creature = LootMappings.Clean(objectName);
        zone = null;
        maxTier = 0;

        if (LootMappings.TryGetCreature(objectName, out creature, out zone, out maxTier))
            return true;

        if (LootMappings.TryGetEpicLootTableZone(objectName, out var tableBiome, out var tableTier))
        {
            creature = objectName;
            zone = "loottable:" + tableBiome;
            maxTier = tableTier;
            return true;
        }

        if (Plugin.CapUnknownCreatures == null || !Plugin.CapUnknownCreatures.Value)
            return false;

        // TryZone fills maxTier from the biome under the drop point; if it fails, the creature
        // label falls back to the raw object name when empty.
        if (!ZoneContext.TryZone(position, out maxTier, out var biome))
        {
            creature = string.IsNullOrEmpty(creature) ? objectName : creature;
            return false;
        }

        zone = "biome:" + biome;
        return true;
    }
}

[HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
public static class CharacterDropPatch
{
    /// <summary>
    /// Runs before the drop list is built and stores the dying character in DropContext.Creature,
    /// where BeginDrop and FilterGatedItem read it.
    /// </summary>
    [HarmonyPrefix]
    public static void CaptureCreature(CharacterDrop __instance)
    {
        DropContext.Creature = __instance != null ? __instance.m_character : null;
    }

    /// <summary>
    /// Priority.Last runs this after the other postfixes on GenerateDropList, so entries they add
    /// are filtered too.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    public static void Postfix(CharacterDrop __instance, ref System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<UnityEngine.GameObject, int>> __result)
    {
        if (__result == null || __result.Count == 0 || __instance == null) return;

        var t = __instance.transform;
        var point = t == null ? UnityEngine.Vector3.zero : t.position;
        if (!DropScope.Resolve(__instance.gameObject.name, point, out var creature, out var zone, out var maxTier))
            return;
        // The personal cap needs a player, found from the drop's own character or, when that is
        // missing, the one captured by the prefix.
        var creatureChar = __instance.m_character;
        if (creatureChar == null)
            creatureChar = DropContext.Creature;
        maxTier = PersonalZoneCap.Clamp(maxTier, point, PersonalZoneCap.PlayerForDrop(creatureChar, point));
        for (int i = 0; i < __result.Count; i++)
        {
            var gameObject = __result[i].Key;
            if (gameObject == null || !ItemTierIndex.ShouldRemove(gameObject.name, maxTier)) continue;
            var itemTier = ItemTierIndex.ItemTier(gameObject.name);
            // An over-tier entry survives only if the allow list or a lucky roll admits it.
            if (!DropThatAllowList.IsAllowed(creature, gameObject.name, maxTier, itemTier)
                && !LuckyDrops.TryAllow(creatureChar, creature, itemTier, maxTier, gameObject.name))
            {
                if (Plugin.LogBlockedDrops == null || Plugin.LogBlockedDrops.Value)
                    Plugin.Log.LogInfo($"{creature} ({zone}) blocked {LootMappings.Clean(gameObject.name)}");
                // Blocked entries stay in the list with count 0 instead of being removed, which
                // keeps positions stable while the loop indexes the list.
                __result[i] = new System.Collections.Generic.KeyValuePair<UnityEngine.GameObject, int>(gameObject, 0);
            }
        }
        DropContext.Creature = null;
    }
}

static class EpicLootPatches
{
    /// <summary>
    /// Context of the outermost roll in progress: creature label, zone label and the capped tier
    /// that FilterGatedItem checks against.
    /// </summary>
    static string _creature;
    static string _zone;
    static int _maxTier;
    /// <summary>
    /// Nesting depth of patched RollLootTableInternal calls; only the outermost call sets and
    /// clears the context.
    /// </summary>
    static int _rollDepth;
    /// <summary>
    /// Set when FilterGatedItem blanks a name and consumed by the next SpawnNormalItem call, which
    /// is then skipped.
    /// </summary>
    static bool _skipNextSpawnNormalItem;
    static readonly HarmonyMethod Begin = new HarmonyMethod(typeof(EpicLootPatches), nameof(BeginDrop));
    static readonly HarmonyMethod BeginNoPosition = new HarmonyMethod(typeof(EpicLootPatches), nameof(BeginDropNoPosition));
    static readonly HarmonyMethod End = new HarmonyMethod(typeof(EpicLootPatches), nameof(EndDrop));

    public static void TryPatch(Harmony harmony)
    {
        var roller = AccessTools.TypeByName("EpicLoot.LootRoller");
        var helper = AccessTools.TypeByName("EpicLoot.GatedItemType.GatedItemTypeHelper");
        if (roller == null || helper == null)
        {
            Plugin.Log.LogInfo("EpicLoot is not loaded. Ordinary creature drops are still filtered.");
            return;
        }

        var spawnNormalItem = AccessTools.Method(roller, "SpawnNormalItem");
        MethodInfo filter = null;
        foreach (var method in AccessTools.GetDeclaredMethods(helper))
            if (method.Name == "GetGatedItemNameFromItemOrType" && method.ReturnType == typeof(string) && method.GetParameters().Length == 2)
            {
                filter = method;
                break;
            }
        if (spawnNormalItem == null || filter == null)
        {
            Plugin.Log.LogWarning("EpicLoot is loaded, but its loot methods were not found. Magic drops will not be filtered.");
            return;
        }

        // Each RollLootTableInternal overload with an objectName parameter is patched. The
        // position-aware prefix is used only when the overload also has a Vector3 dropPoint.
        // Harmony binds prefix arguments by parameter name, so BeginDrop's parameter names must
        // match.
        foreach (var method in AccessTools.GetDeclaredMethods(roller))
        {
            if (method.Name != "RollLootTableInternal") continue;
            var parameters = method.GetParameters();
            var hasCreature = false;
            var hasPosition = false;
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].Name == "objectName") hasCreature = true;
                if (parameters[i].Name == "dropPoint" && parameters[i].ParameterType == typeof(UnityEngine.Vector3)) hasPosition = true;
            }
            // End is passed as a finalizer, so the depth counter is decremented even when a roll
            // throws; a finalizer returning null suppresses that exception.
            if (hasCreature) harmony.Patch(
                method,
                hasPosition ? Begin : BeginNoPosition,
                null,
                null,
                End,
                null);
        }

        harmony.Patch(filter, null, new HarmonyMethod(typeof(EpicLootPatches), nameof(FilterGatedItem)));
        harmony.Patch(spawnNormalItem, new HarmonyMethod(typeof(EpicLootPatches), nameof(SkipBlockedSpawn)));

        Plugin.Log.LogInfo("EpicLoot over-tier gear will be removed. Drops are not rewritten.");
    }

    /// <summary>
    /// Returning false from this prefix skips SpawnNormalItem; the flag is cleared first, so only
    /// one spawn per blocked name is skipped.
    /// </summary>
    public static bool SkipBlockedSpawn()
    {
        if (!_skipNextSpawnNormalItem) return true;
        _skipNextSpawnNormalItem = false;
        return false;
    }

    /// <summary>
    /// Post-increment lets the first call see 0 and resolve, while nested calls only raise the
    /// depth. Example: outer call goes 0 to 1 and resolves; inner goes 1 to 2 and returns; inner
    /// EndDrop goes 2 to 1 and keeps context; outer EndDrop goes 1 to 0 and clears it.
    /// </summary>
    public static void BeginDrop(string objectName, UnityEngine.Vector3 dropPoint)
    {
        if (_rollDepth++ > 0) return;
        DropScope.Resolve(objectName, dropPoint, out _creature, out _zone, out _maxTier);
        _maxTier = PersonalZoneCap.Clamp(_maxTier, dropPoint, PersonalZoneCap.PlayerForDrop(DropContext.Creature, dropPoint));
    }

    /// <summary>
    /// Overloads without a drop point resolve at Vector3.zero and do not apply the personal cap.
    /// </summary>
    public static void BeginDropNoPosition(string objectName)
    {
        if (_rollDepth++ > 0) return;
        DropScope.Resolve(objectName, UnityEngine.Vector3.zero, out _creature, out _zone, out _maxTier);
    }

    public static Exception EndDrop()
    {
        // Setting 0 also pulls the counter back if it dropped below zero; clearing _creature turns
        // FilterGatedItem off outside a roll.
        if (--_rollDepth > 0) return null;
        _rollDepth = 0;
        _creature = null;
        return null;
    }

    /// <summary>
    /// Postfix on the gated item name. An over-tier name that neither the allow list nor a lucky
    /// roll admits is replaced by an empty string, and the next SpawnNormalItem is flagged for
    /// skipping.
    /// </summary>
    public static void FilterGatedItem(ref string __result)
    {
        if (string.IsNullOrEmpty(_creature) || string.IsNullOrEmpty(__result)) return;
        try
        {
            if (!ItemTierIndex.ShouldRemove(__result, _maxTier)) return;
            var itemTier = ItemTierIndex.ItemTier(__result);
            if (DropThatAllowList.IsAllowed(_creature, __result, _maxTier, itemTier)) return;
            if (LuckyDrops.TryAllow(DropContext.Creature, _creature, itemTier, _maxTier, __result)) return;
            if (Plugin.LogBlockedDrops == null || Plugin.LogBlockedDrops.Value)
                Plugin.Log.LogInfo($"{_creature} ({_zone}) blocked {__result}");
            _skipNextSpawnNormalItem = true;
            __result = "";
        }
        catch (Exception e)
        {
            // On failure the name is left unchanged and no skip is flagged, so the item still
            // drops.
            Plugin.Log.LogWarning("Failed to filter " + __result + " from " + _creature + ": " + e.Message);
        }
    }
}
