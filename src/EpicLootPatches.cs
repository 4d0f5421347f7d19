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
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    internal static class EpicLootPatches
    {
        /// <summary>
        /// Scope shared from the prefixes to FilterGatedItem; a null or empty creature means no
        /// roll is in progress, and nothing is filtered.
        /// </summary>
        private static string _creature;
        private static string _zone;
        private static int _maxTier;
        /// <summary>
        /// Example: an outer roll raises the depth from 0 to 1 and resolves the scope. A nested
        /// SpawnNormalItem raises it to 2 and keeps that scope. Its finalizer drops it to 1, and
        /// the outer finalizer drops it to 0 and clears the creature.
        /// </summary>
        private static int _rollDepth;

        private static readonly HarmonyMethod Begin = new HarmonyMethod(typeof(EpicLootPatches), "BeginDrop");
        private static readonly HarmonyMethod BeginNoPosition = new HarmonyMethod(typeof(EpicLootPatches), "BeginDropNoPosition");
        private static readonly HarmonyMethod End = new HarmonyMethod(typeof(EpicLootPatches), "EndDrop");

        public static void TryPatch(Harmony harmony)
        {
            Type lootRoller = AccessTools.TypeByName("EpicLoot.LootRoller");
            Type gatedHelper = AccessTools.TypeByName("EpicLoot.GatedItemType.GatedItemTypeHelper");
            if (lootRoller == null || gatedHelper == null)
            {
                Plugin.Log.LogInfo("EpicLoot is not loaded. Ordinary creature drops are still filtered.");
                return;
            }

            MethodInfo spawnNormalItem = AccessTools.Method(lootRoller, "SpawnNormalItem");
            MethodInfo gatedItemName = null;
            // Matching on return type and parameter count picks a single method even if several
            // share this name.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(gatedHelper))
            {
                if (method.Name == "GetGatedItemNameFromItemOrType"
                    && method.ReturnType == typeof(string)
                    && method.GetParameters().Length == 2)
                {
                    gatedItemName = method;
                    break;
                }
            }

            if (spawnNormalItem == null || gatedItemName == null)
            {
                Plugin.Log.LogWarning("EpicLoot is loaded, but its loot methods were not found. Magic drops will not be filtered.");
                return;
            }

            harmony.Patch(
                spawnNormalItem,
                prefix: new HarmonyMethod(typeof(EpicLootPatches), "BeginDrop"),
                finalizer: new HarmonyMethod(typeof(EpicLootPatches), "EndDrop"));

            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(lootRoller))
            {
                if (method.Name != "RollLootTableInternal")
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                bool hasObjectName = false;
                bool hasDropPoint = false;
                for (int index = 0; index < parameters.Length; index++)
                {
                    if (parameters[index].Name == "objectName")
                    {
                        hasObjectName = true;
                    }

                    if (parameters[index].Name == "dropPoint" && parameters[index].ParameterType == typeof(Vector3))
                    {
                        hasDropPoint = true;
                    }
                }

                if (hasObjectName)
                {
                    harmony.Patch(method, prefix: hasDropPoint ? Begin : BeginNoPosition, finalizer: End);
                }
            }

            harmony.Patch(gatedItemName, postfix: new HarmonyMethod(typeof(EpicLootPatches), "FilterGatedItem"));
            Plugin.Log.LogInfo("EpicLoot over-tier gear will be removed. Drops are not rewritten.");
        }

        public static void BeginDrop(string objectName, Vector3 dropPoint)
        {
            if (_rollDepth++ > 0)
            {
                return;
            }

            DropScope.Resolve(objectName, dropPoint, out _creature, out _zone, out _maxTier);
        }

        public static void BeginDropNoPosition(string objectName)
        {
            if (_rollDepth++ > 0)
            {
                return;
            }

            // Without a drop point the origin is passed, so the biome lookup for an unmapped
            // creature uses that position.
            DropScope.Resolve(objectName, Vector3.zero, out _creature, out _zone, out _maxTier);
        }

        /// <summary>
        /// As a finalizer this runs even when the patched method throws, so the depth always
        /// unwinds.
        /// </summary>
        public static Exception EndDrop()
        {
            if (--_rollDepth > 0)
            {
                return null;
            }

            // Clamps the counter so an unmatched finalizer cannot leave it negative.
            _rollDepth = 0;
            _creature = null;
            return null;
        }

        public static void FilterGatedItem(ref string __result)
        {
            if (string.IsNullOrEmpty(_creature) || string.IsNullOrEmpty(__result))
            {
                return;
            }

            try
            {
                if (!ItemTierIndex.ShouldRemove(__result, _maxTier))
                {
                    return;
                }

                int itemTier = ItemTierIndex.ItemTier(__result);
                if (DropThatAllowList.IsAllowed(_creature, __result, _maxTier, itemTier))
                {
                    return;
                }

                if (LuckyDrops.TryAllow(DropContext.Creature, _creature, itemTier, _maxTier, __result))
                {
                    return;
                }

                if (Plugin.LogBlockedDrops == null || Plugin.LogBlockedDrops.Value)
                {
                    Plugin.Log.LogInfo(_creature + " (" + _zone + ") blocked " + __result);
                }

                __result = "";
            }
            catch (Exception ex)
            {
                // A failed check logs a warning and leaves the chosen item name unchanged.
                Plugin.Log.LogWarning("Failed to filter " + __result + " from " + _creature + ": " + ex.Message);
            }
        }
    }
}
