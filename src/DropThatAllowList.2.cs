/*
 * Decides whether a creature may drop an item above its own zone tier, using creature/item pairs
 * read from listed character-drop config files. On the first IsAllowed call, EnsureLoaded reads
 * each file, LoadFile walks it section by section, and Commit records each enabled section's
 * creature and PrefabName in Allowed. IsAllowed then passes a listed pair at or below the
 * creature's tier, and above that tier only tools within BonusTierStep tiers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace Pelsavex.EpicLootAdjustments
{
    public static class DropThatAllowList
    {
        // PrefabName -> allowed items, hand-parsed from Drop That config files in BepInEx/config.
        private static readonly Dictionary<string, HashSet<string>> Allowed =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        private static ConfigEntry<string> FileNames;
        private static ConfigEntry<int> BonusTierStep;
        /// <summary>
        /// Set before loading and never reset here, so the files are read only on the first call;
        /// later edits to them or to FileNames are not picked up.
        /// </summary>
        private static bool _loaded;

        public static void Bind(ConfigFile config)
        {
            FileNames = config.Bind(
                "Exceptions",
                "DropThatAllowFiles",
                "drop_that.character_drop.BossBonusTools.cfg",
                "Comma-separated Drop That character-drop files in BepInEx/config. Items listed on a " +
                "creature in these files may exceed that creature's zone, within the limit below.");
            BonusTierStep = config.Bind(
                "Exceptions",
                "BonusTierStep",
                1,
                "How many biome tiers above its own zone a whitelisted creature may drop. Default 1 matches " +
                "the LANROVEX bonus-tool design written in the file header (Bonemass in Swamp drops silver, " +
                "Moder in Mountain drops blackmetal), and blocks the 2-tier entries: Eikthyr can no longer " +
                "drop iron, The Elder can no longer drop silver. It applies only to tools (prefab names " +
                "starting with Axe or Pickaxe); weapons, armour, shields and ammo are always capped at the " +
                "creature's own zone, at any setting. Set to 0 for an absolute zone cap: the exceptions file " +
                "then grants nothing above the creature's biome.");
        }

        /// <summary>
        /// Pairs not in the list are refused whatever their tiers, while a listed pair at or below
        /// the creature's tier always passes, even with a step of 0. Example with step 1 and a
        /// creature at tier 2: a tool at tier 3 passes, a tool at tier 4 is refused, and a non-tool
        /// at tier 3 is refused as not a tool.
        /// </summary>
        public static bool IsAllowed(string creature, string item, int creatureTier, int itemTier)
        {
            EnsureLoaded();

            creature = LootMappings.Clean(creature);
            item = LootMappings.Clean(item);
            if (string.IsNullOrEmpty(creature) || string.IsNullOrEmpty(item)) return false;

            HashSet<string> items;
            if (!Allowed.TryGetValue(creature, out items) || !items.Contains(item)) return false;

            int step = BonusTierStep != null ? BonusTierStep.Value : 1;
            if (itemTier <= creatureTier) return true;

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
                LogRefusal(creature, item, creatureTier, itemTier, "more than " + step + " tier(s) above its zone");
                return false;
            }

            return true;
        }

        private static void LogRefusal(string creature, string item, int creatureTier, int itemTier, string reason)
        {
            if (Plugin.LogBlockedDrops == null || Plugin.LogBlockedDrops.Value)
            {
                Plugin.Log.LogInfo(
                    "Allow-list refused " + item + " (tier " + itemTier + ") for " + creature +
                    " (tier " + creatureTier + "): " + reason + ".");
            }
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            Allowed.Clear();

            string configDirectory = Paths.ConfigPath;
            if (string.IsNullOrEmpty(configDirectory) || !Directory.Exists(configDirectory)) return;

            // Commas and semicolons both separate names and empty entries are dropped; each name
            // is trimmed and resolved under the BepInEx config folder.
            string[] names = (FileNames != null
                    ? FileNames.Value
                    : "drop_that.character_drop.BossBonusTools.cfg")
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

            // Counts only newly added pairs, so a pair repeated across files or sections counts
            // once.
            int pairs = 0;
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i].Trim();
                if (name.Length == 0) continue;

                string path = Path.Combine(configDirectory, name);
                if (!File.Exists(path))
                {
                    Plugin.Log.LogInfo("Drop That allow-list file not found: " + path);
                    continue;
                }

                pairs += LoadFile(path);
            }

            Plugin.Log.LogInfo("Drop That allow-list loaded " + pairs + " creature/item pairs.");
        }

        /// <summary>
        /// '#' lines are comments, and a '[...]' line starts a section and commits the one before
        /// it; the final section is committed after the loop. Only the last PrefabName in a section
        /// is kept. key=value lines before the first section are dropped because their creature is
        /// null.
        /// </summary>
        private static int LoadFile(string path)
        {
            int count = 0;
            string creature = null;
            string prefab = null;
            bool enabled = true;

            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;

                if (line[0] == '[')
                {
                    count += Commit(creature, prefab, enabled);
                    creature = ParseCreature(line);
                    prefab = null;
                    enabled = true;
                    continue;
                }

                int equals = line.IndexOf('=');
                // Skips lines with no '=' and lines whose key would be empty.
                if (equals <= 0) continue;

                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();

                if (key.Equals("PrefabName", StringComparison.OrdinalIgnoreCase))
                {
                    prefab = value;
                }
                else if (key.Equals("EnableConfig", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the word false, in any case, disables a section; any other value leaves
                    // it enabled.
                    enabled = !value.Equals("false", StringComparison.OrdinalIgnoreCase);
                }
            }

            count += Commit(creature, prefab, enabled);
            return count;
        }

        /// <summary>
        /// Returns 1 for a new pair and 0 when the section is disabled, incomplete or already
        /// recorded, which is what the counters add up.
        /// </summary>
        private static int Commit(string creature, string prefab, bool enabled)
        {
            if (!enabled || string.IsNullOrEmpty(creature) || string.IsNullOrEmpty(prefab)) return 0;

            HashSet<string> items;
            if (!Allowed.TryGetValue(creature, out items))
            {
                items = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Allowed.Add(creature, items);
            }

            return items.Add(prefab) ? 1 : 0;
        }

        // "[Eikthyr.SharpBoneClub]" -> "Eikthyr"
        private static string ParseCreature(string section)
        {
            int start = section.IndexOf('[') + 1;
            int end = section.IndexOf(']');
            // A header without a closing bracket, or with nothing inside, yields null, so that
            // section's entries are never committed.
            if (start <= 0 || end <= start) return null;

            string body = section.Substring(start, end - start);
            int recipeSplit = body.IndexOf('.');
            // Everything from the first dot on is dropped; a header without a dot keeps its whole
            // body as the creature name.
            if (recipeSplit > 0) body = body.Substring(0, recipeSplit);

            return body.Trim();
        }
    }
}
