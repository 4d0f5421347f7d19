/*
 * Acts as the BepInEx entry point for a Valheim mod that keeps creature drops within the
 * creature's zone tier. Awake binds each feature's config before applying any patch, then applies
 * the attribute patches and the reflection-based patches. The two ObjectDB postfixes rebuild the
 * item tier index each time the item database loads or is copied. CharacterDropPatch sets the
 * count of over-tier drop entries to zero. EpicLootPatches records the dying creature in static
 * fields for the duration of SpawnNormalItem, and its gated-name postfix blanks over-tier magic
 * item names while that record is set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    [BepInPlugin("com.pelsavex.epiclootadjustments", "EpicLootAdjustments", "1.5.7")]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned first in Awake, and static methods across the mod log through it, so none of
        /// them may run before Awake.
        /// </summary>
        internal static ManualLogSource Log;
        public static bool IsInitialized;
        // One log line per over-tier item stripped.
        // Disable via config to avoid spamming the BepInEx log.
        public static ConfigEntry<bool> LogBlockedDrops;

        /// <summary>
        /// Binding comes before patching because OutdatedConfigHide.TryPatch reads its config
        /// value. The drop postfixes treat an unbound LogBlockedDrops as logging on.
        /// </summary>
        public void Awake()
        {
            Log = Logger;
            LogBlockedDrops = Config.Bind(
                "Logging", "LogBlockedDrops", true,
                "Log each blocked over-tier drop. Turn off during large raids to avoid writing one log line per blocked item.");
            SetFx.Bind(Config);
            DropThatAllowList.Bind(Config);
            ConfigButtonHide.Bind(Config);
            OutdatedConfigHide.Bind(Config);

            Harmony harmony = new Harmony("com.pelsavex.epiclootadjustments");
            // Applies the attribute-marked classes in this assembly, which are the ObjectDB and
            // CharacterDrop patches below.
            harmony.PatchAll();
            EpicLootPatches.TryPatch(harmony);
            SetFx.TryPatch(harmony);
            ConfigButtonHide.TryPatch(harmony);
            OutdatedConfigHide.TryPatch(harmony);
            IsInitialized = true;
            // Reading CreatureZones triggers the LootMappings static constructor if it has not run
            // yet, so a duplicate creature mapping would fail here.
            Log.LogInfo("Ready. Mapped " + LootMappings.CreatureZones.Count + " creatures.");
        }
    }

    // First ObjectDB load on title / login, so the tier index is warm before any
    // NPC loot roll on the next session.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwakePatch
    {
        private static void Postfix()
        {
            // Both ObjectDB postfixes make the same three calls in the same order, so the index
            // follows whichever database load happened last.
            ItemTierIndex.Invalidate();
            ItemTierIndex.Warm();
            SetFx.OnEpicPrefabsReady();
        }
    }

    // Second ObjectDB is copied in when a character enters the world.
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDBCopyPatch
    {
        private static void Postfix()
        {
            ItemTierIndex.Invalidate();
            ItemTierIndex.Warm();
            SetFx.OnEpicPrefabsReady();
        }
    }

    // Last postfix on creature drop lists, so other patches have already run.
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    public static class CharacterDropPatch
    {
        /// <summary>
        /// Running last means the tier check sees the drop list after other mods' postfixes have
        /// finished changing it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void Postfix(
            CharacterDrop __instance,
            ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null || __result.Count == 0 || __instance == null)
                return;

            string creature;
            string zone;
            int maxTier;
            // Creatures missing from CreatureZones keep their drops unfiltered.
            if (!LootMappings.TryGetCreature(__instance.gameObject.name, out creature, out zone, out maxTier))
                return;

            for (int i = 0; i < __result.Count; i++)
            {
                GameObject prefab = __result[i].Key;
                if (prefab == null)
                    continue;

                // The allow list is checked before the tier test, so an allowed item is kept
                // whatever its tier.
                if (DropThatAllowList.IsAllowed(creature, prefab.name))
                    continue;

                if (!ItemTierIndex.ShouldRemove(prefab.name, maxTier))
                    continue;

                if (Plugin.LogBlockedDrops == null || Plugin.LogBlockedDrops.Value)
                    Plugin.Log.LogInfo(creature + " (" + zone + ") blocked " + LootMappings.Clean(prefab.name));

                // The entry is replaced with a count of zero rather than removed, so the list
                // keeps its length and indexes during the loop.
                __result[i] = new KeyValuePair<GameObject, int>(prefab, 0);
            }
        }
    }

    internal static class EpicLootPatches
    {
        /// <summary>
        /// Shared state that is set by BeginDrop, read by FilterGatedItem and cleared by EndDrop.
        /// </summary>
        private static string _creature;
        private static string _zone;
        private static int _maxTier;

        public static void TryPatch(Harmony harmony)
        {
            Type lootRoller = AccessTools.TypeByName("EpicLoot.LootRoller");
            Type gatedHelper = AccessTools.TypeByName("EpicLoot.GatedItemType.GatedItemTypeHelper");
            if (lootRoller == null || gatedHelper == null)
            {
                Plugin.Log.LogInfo("EpicLoot is not loaded. Ordinary creature drops are still filtered.");
                return;
            }

            MethodInfo spawn = AccessTools.Method(lootRoller, "SpawnNormalItem");
            MethodInfo gatedName = null;

            // The private name roller is the final gate that runs before EpicLoot
            // tries to instantiate its chosen magic item.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(gatedHelper))
            {
                // The first declared method with this name, a string return and two parameters is
                // used. Any other overloads are ignored.
                if (method.Name != "GetGatedItemNameFromItemOrType" ||
                    method.ReturnType != typeof(string) ||
                    method.GetParameters().Length != 2)
                    continue;

                gatedName = method;
                break;
            }

            if (spawn == null || gatedName == null)
            {
                Plugin.Log.LogWarning("EpicLoot is loaded, but its loot methods were not found. Magic drops will not be filtered.");
                return;
            }

            // A finalizer runs even when SpawnNormalItem throws, so a recorded creature cannot
            // leak into a later roll. Returning __exception passes any error on unchanged.
            harmony.Patch(
                spawn,
                prefix: new HarmonyMethod(typeof(EpicLootPatches), "BeginDrop"),
                finalizer: new HarmonyMethod(typeof(EpicLootPatches), "EndDrop"));
            harmony.Patch(
                gatedName,
                postfix: new HarmonyMethod(typeof(EpicLootPatches), "FilterGatedItem"));

            Plugin.Log.LogInfo("EpicLoot over-tier gear will be removed. Drops are not rewritten.");
        }

        /// <summary>
        /// Harmony binds this parameter by name, so SpawnNormalItem must have a parameter called
        /// objectName.
        /// </summary>
        public static void BeginDrop(string objectName)
        {
            _creature = null;

            // TryGetCreature fills creature with the cleaned name even when it fails, so the field
            // is reset to null to make FilterGatedItem skip unmapped objects.
            if (!LootMappings.TryGetCreature(objectName, out _creature, out _zone, out _maxTier))
                _creature = null;
        }

        public static System.Exception EndDrop(System.Exception __exception)
        {
            _creature = null;
            return __exception;
        }

        public static void FilterGatedItem(ref string __result)
        {
            // The filter acts only inside a recorded drop and only on a non-empty item name.
            if (string.IsNullOrEmpty(_creature) || string.IsNullOrEmpty(__result))
                return;

            try
            {
                if (!ItemTierIndex.ShouldRemove(__result, _maxTier))
                    return;

                if (Plugin.LogBlockedDrops == null || Plugin.LogBlockedDrops.Value)
                    Plugin.Log.LogInfo(_creature + " (" + _zone + ") blocked " + __result);
                // An empty name replaces the over-tier item. If ShouldRemove throws, the catch
                // logs the error and __result keeps EpicLoot's choice.
                __result = "";
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning(
                    "Failed to filter " + __result + " from " + _creature + ": " + ex.Message);
            }
        }
    }
}
