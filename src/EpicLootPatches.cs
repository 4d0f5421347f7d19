/*
 * Filters Epic Loot's magic gear by hooking its loot roller through reflection. Prefixes on
 * SpawnNormalItem and on every RollLootTableInternal overload with an objectName parameter resolve
 * the drop's scope into static fields, and finalizers clear it. A depth counter keeps only the
 * outermost roll's scope when these calls nest. The postfix on the gated-item lookup checks each
 * chosen item against that scope's tier. It blanks the name when the item is over tier and neither
 * the allow list nor LuckyDrops spares it.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace Pelsavex.EpicLootAdjustments;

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
            // throws; it returns the roll's exception, so the caller still sees it.
            if (hasCreature) harmony.Patch(
                method,
                hasPosition ? Begin : BeginNoPosition,
                null,
                null,
                End);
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

    public static Exception EndDrop(Exception __exception)
    {
        // Setting 0 also pulls the counter back if it dropped below zero; clearing _creature turns
        // FilterGatedItem off outside a roll.
        if (--_rollDepth > 0) return __exception;
        _rollDepth = 0;
        _creature = null;
        return __exception;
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
