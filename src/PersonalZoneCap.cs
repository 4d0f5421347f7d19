/*
 * Lowers a drop's maximum gear tier in Ashlands and Deep North until the player credited with the
 * drop holds a chosen personal unique key. Bind registers the config entries. The drop hooks call
 * PlayerForDrop to pick a player, then pass that player to Clamp. Clamp checks the biome at the
 * drop position, the per-biome switches and HasKey before applying the cap.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments;

internal static class PersonalZoneCap
{
    private static ConfigEntry<bool> Enabled;
    private static ConfigEntry<bool> CapAshlands;
    private static ConfigEntry<bool> CapDeepNorth;
    private static ConfigEntry<string> RequiredKey;
    private static ConfigEntry<int> CapTier;

    public static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Personal Zone Cap", "Enabled", true,
            "In gated late biomes, magic gear drops are capped at CapTier until this player has RequiredKey (personal unique key, not the world global).");
        CapAshlands = config.Bind("Personal Zone Cap", "Cap Ashlands", true,
            "Apply the personal cap to drops in Ashlands.");
        CapDeepNorth = config.Bind("Personal Zone Cap", "Cap Deep North", true,
            "Apply the personal cap to drops in Deep North.");
        RequiredKey = config.Bind("Personal Zone Cap", "Required unique key", "defeated_queen",
            "Personal Player.HaveUniqueKey. Vanilla Queen is defeated_queen.");
        CapTier = config.Bind("Personal Zone Cap", "Cap tier", LootMappings.PlainsTier,
            new ConfigDescription(
                "Max gear biome tier while gated. 5 is Plains (pre-Mistlands). Meadows=1 … Deep North=8.",
                new AcceptableValueRange<int>(LootMappings.MeadowsTier, LootMappings.DeepNorthTier)));
    }

    public static int Clamp(int maxTier, Vector3 position, Player player)
    {
        // The tier comes back unchanged when the config is unbound, the feature is off, or maxTier
        // is 0 or below, so an unset tier of 0 stays 0.
        if (Enabled == null || !Enabled.Value || maxTier <= 0) return maxTier;
        if (!ZoneContext.TryZone(position, out _, out var zone)) return maxTier;

        // Spaces and underscores are stripped before the case-insensitive compare, so "Deep
        // North", "Deep_North" and "DeepNorth" all match; any other biome returns unchanged at the
        // third check.
        var norm = zone == null ? "" : zone.Replace(" ", "").Replace("_", "");
        var ashlands = norm.Equals("ashlands", StringComparison.OrdinalIgnoreCase);
        var deepNorth = norm.Equals("deepnorth", StringComparison.OrdinalIgnoreCase);
        if (ashlands && !CapAshlands.Value) return maxTier;
        if (deepNorth && !CapDeepNorth.Value) return maxTier;
        if (!ashlands && !deepNorth) return maxTier;
        if (HasKey(player)) return maxTier;

        // Example: maxTier 7 in Ashlands, player without the key, cap 5: 7 is above 5, so 5 is
        // returned; maxTier 3 stays 3. A stored cap below 1 falls back to 5.
        var cap = CapTier.Value;
        if (cap < LootMappings.MeadowsTier) cap = LootMappings.PlainsTier;
        return maxTier <= cap ? maxTier : cap;
    }

    public static Player PlayerForDrop(Character creature, Vector3 position)
    {
        if (creature != null)
        {
            try
            {
                // The player is the attacker of the creature's last hit when that attacker is a
                // Player; otherwise the local player, and failing that the nearest player within
                // 80 units.
                var hit = creature.m_lastHit;
                if (hit?.GetAttacker() is Player p) return p;
            }
            catch (Exception) { }
        }

        var lp = Player.m_localPlayer;
        if (lp != null) return lp;
        try
        {
            return Player.GetClosestPlayer(position, 80f);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool HasKey(Player player)
    {
        // With no player or an empty key name this returns false, so the cap stays on; an
        // exception from the lookup also counts as not having the key.
        if (player == null || RequiredKey == null ||
            string.IsNullOrEmpty(RequiredKey.Value)) return false;
        try { return player.HaveUniqueKey(RequiredKey.Value); }
        catch (Exception) { return false; }
    }
}
