/*
 * Filters the game's ordinary creature drop lists. The prefix stores the dropping character in
 * DropContext before the list is built. The postfix resolves the tier through DropScope, then
 * zeroes each over-tier item unless the allow list or LuckyDrops.TryAllow spares it.
 * DropContext.Creature is also read by the Epic Loot filter.
 */
using HarmonyLib;

namespace Pelsavex.EpicLootAdjustments;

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
