/*
 * Decides whether a single over-tier gear drop is kept on a lucky roll. TryAllow applies its
 * checks in a fixed order, and any failure returns false: the feature is on and the zone tier is
 * positive, the item is at most TierStep tiers above the zone, the creature is a boss or has at
 * least MinStars stars, the item tier's boss key is set when RequireZoneBoss is on, and finally a
 * percentage roll succeeds. StarsOf reads the star level through methods found by reflection, and
 * ResolveStarAccess looks them up once and caches them for later calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    /// <summary>
    /// Rare jackpot drops. The zone cap removes gear above a creature's zone tier;
    /// this keeps a slim chance the cap lets through, so finding Swamp iron off a
    /// Black Forest creature feels like luck, and a boss always has a chance.
    /// </summary>
    internal static class LuckyDrops
    {
        /// <summary>
        /// All five entries are null until Bind runs, but TryAllow checks only Enabled, so Bind
        /// must be called before any drop is judged.
        /// </summary>
        private static ConfigEntry<bool> Enabled;
        private static ConfigEntry<float> Chance;
        private static ConfigEntry<int> MinStars;
        private static ConfigEntry<int> TierStep;
        private static ConfigEntry<bool> RequireZoneBoss;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind(
                "Lucky Drops", "Enabled", true,
                "Rare jackpot drops. A boss, or a creature with enough stars, keeps an over-tier gear drop on a rare roll instead of the zone cap removing it.");
            Chance = config.Bind(
                "Lucky Drops", "Chance", 2.0f,
                "Percent chance that an over-tier gear drop survives the cap on an eligible creature. 2 makes finding one feel like luck. Applies per dropped gear item.");
            MinStars = config.Bind(
                "Lucky Drops", "MinStars", 5,
                "Stars a non-boss creature must have to be eligible (stars = creature level above its base tier, as Creature Level & Control sets them). 5 keeps every plain Meadows and Black Forest animal capped; bosses are always eligible. Set 0 to allow every creature.");
            TierStep = config.Bind(
                "Lucky Drops", "TierStep", 1,
                "How many biome tiers above its own zone the jackpot item may be. 1 means a Black Forest creature can jackpot Swamp iron, never Mountain silver.");
            RequireZoneBoss = config.Bind(
                "Lucky Drops", "RequireZoneBoss", true,
                "The jackpot item's own zone boss must be defeated first: jackpot iron needs Bonemass dead, jackpot silver needs Moder dead. Progression is checked with the game's world-global boss keys (the same ones raids and Creature Level & Control read).");
        }

        public static bool TryAllow(Character creature, string creatureName, int itemTier, int zoneTier, string itemName)
        {
            if (Enabled == null || !Enabled.Value || creature == null || zoneTier <= 0)
            {
                return false;
            }
            int step = TierStep.Value;
            // For example, zoneTier 2 with TierStep 1 allows items up to tier 3, so Swamp items at
            // tier 3 can pass and Mountain items at tier 4 cannot.
            if (itemTier > zoneTier + step)
            {
                return false;
            }
            bool boss = false;
            try
            {
                // If IsBoss throws, the creature is treated as not a boss and must then qualify by
                // its stars.
                boss = creature.IsBoss();
            }
            catch (Exception)
            {
                boss = false;
            }
            int stars = StarsOf(creature);
            // Bosses skip the star requirement, and with MinStars set to 0 every creature
            // qualifies here.
            if (!boss && stars < MinStars.Value)
            {
                return false;
            }
            if (RequireZoneBoss.Value && !BossDefeated(itemTier))
            {
                return false;
            }
            float chance = Chance.Value;
            // The roll comes last, so Random is consumed only for fully eligible drops.
            // Random.value lies between 0 and 1, so with Chance 2 the drop passes when value times
            // 100 is under 2, which is about 2 drops in 100.
            if (chance <= 0f || UnityEngine.Random.value * 100f >= chance)
            {
                return false;
            }
            // Logging happens when the plugin setting is unbound as well as when it is true.
            if (Plugin.LogBlockedDrops == null || Plugin.LogBlockedDrops.Value)
            {
                Plugin.Log.LogInfo("LUCKY: " + creatureName + " (tier " + zoneTier
                    + (boss ? ", boss" : ", " + stars + " star" + (stars == 1 ? "" : "s"))
                    + ") kept " + itemName + " (tier " + itemTier + ", cap " + (zoneTier + step) + ") at " + chance + "%.");
            }
            return true;
        }

        // Jackpot item tier -> the world-global boss key that gates it.
        private static readonly Dictionary<int, string> TierBossKeys = new Dictionary<int, string>
        {
            { LootMappings.MeadowsTier, "defeated_eikthyr" },
            { LootMappings.BlackForestTier, "defeated_gdking" },
            { LootMappings.SwampTier, "defeated_bonemass" },
            { LootMappings.MountainTier, "defeated_dragon" },
            { LootMappings.PlainsTier, "defeated_goblinking" },
            { LootMappings.MistlandsTier, "defeated_queen" },
            { LootMappings.AshlandsTier, "defeated_fader" },
            { LootMappings.DeepNorthTier, "defeated_frozenking" }
        };

        private static bool BossDefeated(int itemTier)
        {
            // Items at tier 1 or below need no boss. Tiers 2 to 8 map to a key below, and any
            // other tier is refused.
            if (itemTier <= LootMappings.MeadowsTier)
            {
                return true;
            }
            string key;
            if (!TierBossKeys.TryGetValue(itemTier, out key))
            {
                return false;
            }
            try
            {
                // A null ZoneSystem instance, or any exception, counts as not defeated.
                return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static MethodInfo _getStarLevel;
        private static MethodInfo _getTier;
        private static bool _starsResolved;

        // Star level from Character.GetStarLevel when the game build has it,
        // else level minus Character.GetTier.
        private static int StarsOf(Character creature)
        {
            ResolveStarAccess();
            try
            {
                if (_getStarLevel != null)
                {
                    // The result is used only when it is an int. Otherwise the level-minus-tier
                    // path below is tried.
                    object value = _getStarLevel.Invoke(creature, null);
                    if (value is int)
                    {
                        return (int)value;
                    }
                }
                int level = creature.GetLevel();
                if (_getTier != null)
                {
                    object tier = _getTier.Invoke(creature, null);
                    if (tier is int)
                    {
                        // For example, level 3 and tier 1 give 2 stars, and a negative difference
                        // is clamped to 0.
                        return Math.Max(0, level - (int)tier);
                    }
                }
                // When neither method was found, or any call throws, the star count reads 0.
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static void ResolveStarAccess()
        {
            if (_starsResolved)
            {
                return;
            }
            // The flag is set before the lookups, so they happen only once even when both come
            // back null.
            _starsResolved = true;
            _getStarLevel = AccessTools.Method(typeof(Character), "GetStarLevel");
            _getTier = AccessTools.Method(typeof(Character), "GetTier");
            if (_getStarLevel == null && _getTier == null)
            {
                Plugin.Log.LogInfo("No star-level lookup is available in this game build; only bosses can win jackpot drops.");
            }
        }
    }
}
