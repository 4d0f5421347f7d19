/*
 * Decides whether a drop is filtered and at which tier. A mapped creature uses its own zone and
 * tier; otherwise, if capping is enabled, the biome at the drop position supplies the tier and a
 * "biome:" zone label.
 */
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    internal static class DropScope
    {
        public static bool Resolve(string objectName, Vector3 position, out string creature, out string zone, out int maxTier)
        {
            creature = LootMappings.Clean(objectName);
            zone = null;
            maxTier = 0;

            if (LootMappings.TryGetCreature(objectName, out creature, out zone, out maxTier))
            {
                return true;
            }

            if (Plugin.CapUnknownCreatures == null || !Plugin.CapUnknownCreatures.Value)
            {
                return false;
            }

            if (!ZoneContext.TryZone(position, out maxTier, out string biome))
            {
                // Falls back to the raw object name when no usable name came back.
                creature = string.IsNullOrEmpty(creature) ? objectName : creature;
                return false;
            }

            zone = "biome:" + biome;
            return true;
        }
    }
}
