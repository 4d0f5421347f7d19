/*
 * Builds a lazily loaded map from each creature name to the item prefabs that Drop That
 * character-drop files list for it. It then answers whether a drop above the creature's zone tier
 * is permitted. IsAllowed triggers the one-time load, looks up the pair and applies the tier-step
 * rule, under which only tools may exceed the zone, and by at most BonusTierStep tiers. The files
 * are read once per process, so edits made after the first lookup are not picked up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    /// <summary>
    /// Reads the Drop That extender files and exposes the creature/item pairs they whitelist.
    /// </summary>
    public static class DropThatAllowList
    {
        private static ConfigEntry<string> FileNames;
        private static ConfigEntry<int> BonusTierStep;
        /// <summary>
        /// Maps creature names to sets of item prefabs, both compared case-insensitively, so
        /// "Bonemass" and "bonemass" share one entry.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> Allowed =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private static bool _loaded;

        public static void Bind(ConfigFile config)
        {
            FileNames = config.Bind("Exceptions", "DropThatAllowFiles", "drop_that.character_drop.BossBonusTools.cfg",
                "Comma-separated Drop That character-drop files in BepInEx/config. Items listed on a creature in these files may exceed that creature's zone, within the limit below.");
            BonusTierStep = config.Bind("Exceptions", "BonusTierStep", 1,
                "How many biome tiers above its own zone a whitelisted creature may drop. Default 1 matches the LANROVEX bonus-tool design written in the file header (Bonemass in Swamp drops silver, Moder in Mountain drops blackmetal), and blocks the 2-tier entries: Eikthyr can no longer drop iron, The Elder can no longer drop silver. It applies only to tools (prefab names starting with Axe or Pickaxe); weapons, armour, shields and ammo are always capped at the creature's own zone, at any setting. Set to 0 for an absolute zone cap: the exceptions file then grants nothing above the creature's biome.");
        }

        /// <summary>True when <paramref name="item"/> is whitelisted on <paramref name="creature"/> and may be dropped at its tier.</summary>
        public static bool IsAllowed(string creature, string item, int creatureTier, int itemTier)
        {
            EnsureLoaded();
            creature = LootMappings.Clean(creature);
            item = LootMappings.Clean(item);
            if (string.IsNullOrEmpty(creature) || string.IsNullOrEmpty(item))
                return false;
            // A pair absent from the files is refused without logging. Only whitelisted pairs that
            // fail the tier check are logged.
            if (!Allowed.TryGetValue(creature, out HashSet<string> items) || !items.Contains(item))
                return false;

            // Example with step 1 and a creature at tier 3: a whitelisted item at tier 3 or lower
            // passes, a tool at tier 4 passes, a tool at tier 5 is refused, and a non-tool at tier
            // 4 is refused.
            int step = BonusTierStep != null ? BonusTierStep.Value : 1;
            // Items at or below the creature's tier pass before the step is checked, so they pass
            // even when the step is 0.
            if (itemTier <= creatureTier)
                return true;
            if (step <= 0)
            {
                LogRefusal(creature, item, creatureTier, itemTier, "BonusTierStep is 0, so the zone cap is absolute");
                return false;
            }
            if (!ItemTierIndex.IsTool(item))
            {
                LogRefusal(creature, item, creatureTier, itemTier, "not a tool");
                return false;
            }
            if (itemTier > creatureTier + step)
            {
                LogRefusal(creature, item, creatureTier, itemTier,
                    $"more than {step} tier(s) above its zone");
                return false;
            }
            return true;
        }

        private static void LogRefusal(string creature, string item, int creatureTier, int itemTier, string reason)
        {
            // Logs when the setting is true and also when it is unbound, because null compares
            // unequal to false. Only an explicit false silences the message.
            if (Plugin.LogBlockedDrops?.Value != false)
            {
                Plugin.Log.LogInfo(
                    $"Allow-list refused {item} (tier {itemTier}) for {creature} (tier {creatureTier}): {reason}.");
            }
        }

        private static void EnsureLoaded()
        {
            if (_loaded)
                return;
            // The flag is set before anything is read, so a missing config folder or file is not
            // retried on later calls.
            _loaded = true;
            Allowed.Clear();

            string configDir = BepInEx.Paths.ConfigPath;
            if (string.IsNullOrEmpty(configDir) || !Directory.Exists(configDir))
                return;

            // Names may be separated by commas or semicolons. Empty entries are dropped here, and
            // whitespace-only names are skipped after trimming.
            string[] names = (FileNames != null ? FileNames.Value : "drop_that.character_drop.BossBonusTools.cfg")
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            int total = 0;
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i].Trim();
                if (name.Length == 0)
                    continue;
                string path = Path.Combine(configDir, name);
                if (!File.Exists(path))
                {
                    Plugin.Log.LogInfo($"Drop That allow-list file not found: {path}");
                    continue;
                }
                total += LoadFile(path);
            }
            Plugin.Log.LogInfo($"Drop That allow-list loaded {total} creature/item pairs.");
        }

        /// <summary>
        /// Reads the sectioned format line by line. A header starts a new creature entry, and its
        /// PrefabName and EnableConfig keys are gathered until the next header or the end of the
        /// file, where the pending entry is committed. Blank lines and lines starting with # are
        /// ignored.
        /// </summary>
        private static int LoadFile(string path)
        {
            int loaded = 0;
            string currentCreature = null;
            string currentPrefab = null;
            bool currentEnabled = true;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;

                if (line[0] == '[')
                {
                    // Commits the previous section before the new one starts. For the first header
                    // this adds nothing, because no creature has been set yet.
                    loaded += Commit(currentCreature, currentPrefab, currentEnabled);
                    currentCreature = ParseCreature(line);
                    currentPrefab = null;
                    currentEnabled = true;
                    continue;
                }

                int eq = line.IndexOf('=');
                // A line with no '=' or with '=' as its first character has no key and is skipped.
                if (eq <= 0)
                    continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                // PrefabName sets the item. For EnableConfig, only the value "false" in any case
                // disables the entry; anything else, including an empty value, leaves it enabled.
                if (key.Equals("PrefabName", StringComparison.OrdinalIgnoreCase))
                    currentPrefab = value;
                else if (key.Equals("EnableConfig", StringComparison.OrdinalIgnoreCase))
                    currentEnabled = !value.Equals("false", StringComparison.OrdinalIgnoreCase);
            }
            // The last section has no header after it, so it is committed here.
            loaded += Commit(currentCreature, currentPrefab, currentEnabled);
            return loaded;
        }

        /// <summary>
        /// Returns 1 only for a new pair, so duplicates across sections or files are not counted
        /// twice in the loaded total.
        /// </summary>
        private static int Commit(string creature, string prefab, bool enabled)
        {
            if (!enabled || string.IsNullOrEmpty(creature) || string.IsNullOrEmpty(prefab))
                return 0;
            if (!Allowed.TryGetValue(creature, out HashSet<string> items))
            {
                items = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Allowed.Add(creature, items);
            }
            return items.Add(prefab) ? 1 : 0;
        }

        /// <summary>
        /// Takes the creature from a header such as "[Bonemass.2]" by keeping the text before the
        /// first dot, which gives "Bonemass". A header without a dot uses the whole bracket
        /// contents, and "[]" or a missing ']' yields null.
        /// </summary>
        private static string ParseCreature(string section)
        {
            int open = section.IndexOf('[') + 1;
            int close = section.IndexOf(']');
            if (open <= 0 || close <= open)
                return null;
            string spec = section.Substring(open, close - open);
            int dot = spec.IndexOf('.');
            if (dot > 0)
                spec = spec.Substring(0, dot);
            return spec.Trim();
        }
    }
}
