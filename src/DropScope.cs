/*
 * Decides whether a drop is filtered and at which tier. A mapped creature uses its own zone and
 * tier; otherwise, if capping is enabled, the biome at the drop position supplies the tier and a
 * "biome:" zone label.
 */
namespace Pelsavex.EpicLootAdjustments;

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
