/*
 * Maps a world position to a biome name and a numeric zone tier. ReadBiome calls the game's
 * ground-data lookup by reflection, resolving the five-parameter overload once. TryZone normalizes
 * the biome name and looks it up in a fixed tier table. A one-entry cache holds the last answer
 * until Invalidate resets it. The reflection arguments live in one shared array, so callers are
 * expected on a single thread.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    /// <summary>Biome lookup for LANROVEX zone tiers (ZoneSystem.GetGroundData, cached with one-entry cache).</summary>
    internal static class ZoneContext
    {
        private static MethodInfo _getGroundData;
        private static bool _resolved;

        // One-entry cache keyed on position: repeated lookups at the same position skip the
        // reflection invoke.
        private static Vector3 _lastPosition;
        private static string _lastBiome;
        private static bool _hasLast;

        public static void Resolve()
        {
            // Resolution runs only once, even when it fails, so a missing method is reported a
            // single time and later lookups return empty.
            if (_resolved) { return; }
            _resolved = true;
            MethodInfo found = null;
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(ZoneSystem)))
            {
                if (method.Name != nameof(ZoneSystem.GetGroundData)) { continue; }
                ParameterInfo[] candidate = method.GetParameters();
                if (candidate.Length != 5) { continue; }
                // Takes the overload with five parameters whose third and fourth are by-reference;
                // the third is later read back as the biome.
                if (!candidate[2].ParameterType.IsByRef || !candidate[3].ParameterType.IsByRef) { continue; }
                found = method;
                break;
            }
            if (found == null)
            {
                Plugin.Log.LogWarning("ZoneSystem.GetGroundData was not found; unknown creatures are not capped by biome.");
                return;
            }
            _getGroundData = found;
            ParameterInfo[] parameters = found.GetParameters();
            // Holds zero values for value-type parameters, with by-reference types unwrapped, so
            // each invoke starts from defaults and not from the previous call's outputs;
            // reference-type slots stay null.
            object[] defaults = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (type.IsByRef) { type = type.GetElementType(); }
                if (type != null && type.IsValueType) { defaults[i] = Activator.CreateInstance(type); }
            }
            _defaults = defaults;
        }

        public static bool TryZone(Vector3 position, out int tier, out string biome)
        {
            // A hit returns the stored tier and biome, and a stored tier of 0 still answers false
            // without another lookup.
            if (_hasLast && position == _lastPosition)
            {
                tier = _lastTier;
                biome = _lastBiome;
                return tier > 0;
            }
            biome = ReadBiome(position);
            tier = 0;
            if (!string.IsNullOrEmpty(biome))
            {
                // Normalize turns names like Black_Forest or Deep North into blackforest and
                // deepnorth to match the table keys.
                string key = Normalize(biome);
                int found;
                if (BiomeTiers.TryGetValue(key, out found)) { tier = found; }
                else if (WarnedBiomes.Add(biome) && WarnedBiomes.Count <= 64)
                {
                    tier = 0;
                    Plugin.Log.LogInfo("Biome '" + biome + "' has no LANROVEX zone tier; gear is not capped there.");
                }
            }
            // Misses and empty biome strings are cached too, so a failed lookup at the same
            // position is not retried until Invalidate.
            _lastPosition = position;
            _lastTier = tier;
            _lastBiome = biome;
            _hasLast = true;
            return tier > 0;
        }

        /// <summary>
        /// Some spellings share a tier, such as forest with blackforest; lookups are ordinal, so
        /// keys must already be normalized.
        /// </summary>
        private static readonly Dictionary<string, int> BiomeTiers = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "meadows", LootMappings.MeadowsTier },
            { "blackforest", LootMappings.BlackForestTier }, { "forest", LootMappings.BlackForestTier },
            { "swamp", LootMappings.SwampTier },
            { "mountain", LootMappings.MountainTier }, { "ocean", LootMappings.MountainTier },
            { "plains", LootMappings.PlainsTier }, { "heath", LootMappings.PlainsTier },
            { "mistlands", LootMappings.MistlandsTier },
            { "ashlands", LootMappings.AshlandsTier },
            { "deepnorth", LootMappings.DeepNorthTier }
        };

        private static readonly HashSet<string> WarnedBiomes = new HashSet<string>(StringComparer.Ordinal);

        private static string ReadBiome(Vector3 position)
        {
            Resolve();
            ZoneSystem instance = ZoneSystem.instance;
            if (_getGroundData == null || instance == null) { return ""; }
            try
            {
                // Args is reused between calls, with the out slots reset to defaults before each
                // invoke; Invoke writes the by-reference results back into the array.
                Args[0] = position;
                Args[1] = Vector3.zero;
                Args[2] = null;
                Args[3] = null;
                Args[4] = null;
                for (int i = 2; i < Args.Length && i < _defaults.Length; i++) { Args[i] = _defaults[i]; }
                _getGroundData.Invoke(instance, Args);
                object biome = Args[2];
                return biome == null ? "" : biome.ToString();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Biome lookup failed: " + e.Message);
                return "";
            }
        }

        private static string Normalize(string name)
        {
            char[] buffer = new char[name.Length];
            int count = 0;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == ' ' || c == '_' || c == '-' || c == '.') { continue; }
                buffer[count++] = char.ToLowerInvariant(c);
            }
            return new string(buffer, 0, count);
        }

        private static readonly object[] Args = new object[5];
        private static object[] _defaults = Array.Empty<object>();

        public static void Invalidate()
        {
            _hasLast = false;
            _lastTier = -1;
            _lastBiome = null;
        }

        private static int _lastTier = -1;
    }
}
