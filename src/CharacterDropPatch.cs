/*
 * Filters the game's ordinary creature drop lists. The prefix stores the dropping character in
 * DropContext before the list is built. The postfix resolves the tier through DropScope, then
 * zeroes each over-tier item unless the allow list or LuckyDrops.TryAllow spares it.
 * DropContext.Creature is also read by the Epic Loot filter.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    public static class CharacterDropPatch
    {
        [HarmonyPrefix]
        public static void CaptureCreature(CharacterDrop __instance)
        {
            DropContext.Creature = __instance != null ? __instance.m_character : null;
        }

        /// <summary>
        /// Last priority runs this after other postfixes on the method, so entries they add are
        /// filtered too.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null || __result.Count == 0 || __instance == null)
            {
                return;
            }

            Transform transform = __instance.transform;
            // A missing transform falls back to the world origin for the biome lookup.
            Vector3 position = transform == null ? Vector3.zero : transform.position;
            if (!DropScope.Resolve(__instance.gameObject.name, position, out string creatureName, out string zone, out int maxTier))
            {
                return;
            }

            Character character = __instance.m_character;
            if (character == null)
            {
                character = DropContext.Creature;
            }

            for (int index = 0; index < __result.Count; index++)
            {
                GameObject drop = __result[index].Key;
                if (drop == null || !ItemTierIndex.ShouldRemove(drop.name, maxTier))
                {
                    continue;
                }

                int itemTier = ItemTierIndex.ItemTier(drop.name);
                if (DropThatAllowList.IsAllowed(creatureName, drop.name, maxTier, itemTier)
                    || LuckyDrops.TryAllow(character, creatureName, itemTier, maxTier, drop.name))
                {
                    continue;
                }

                if (Plugin.LogBlockedDrops == null || Plugin.LogBlockedDrops.Value)
                {
                    Plugin.Log.LogInfo(creatureName + " (" + zone + ") blocked " + LootMappings.Clean(drop.name));
                }

                // The count is set to zero instead of removing the entry, which keeps the indices
                // stable during the loop.
                __result[index] = new KeyValuePair<GameObject, int>(drop, 0);
            }

            DropContext.Creature = null;
        }
    }
}
