/*
 * Builds a case-insensitive allow-list from creature to item out of Drop That character-drop
 * config files, and answers whether a given creature may drop a given item. The first IsAllowed
 * call triggers EnsureLoaded, which reads each file named in the DropThatAllowFiles setting.
 * LoadFile walks INI-style sections, and Commit adds one creature/prefab pair per enabled section.
 * On lookup both names pass through LootMappings.Clean, while names from the files are stored as
 * read, only trimmed.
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
        // Creature name -> item prefabs that creature may drop regardless of its zone.
        private static readonly Dictionary<string, HashSet<string>> Allowed =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        private static ConfigEntry<string> FileNames;
        /// <summary>
        /// Set on the first load and never cleared here, so the files are read at most once per
        /// process. Later edits to the files or to DropThatAllowFiles are not picked up.
        /// </summary>
        private static bool _loaded;

        public static void Bind(ConfigFile config)
        {
            FileNames = config.Bind(
                "Exceptions",
                "DropThatAllowFiles",
                "drop_that.character_drop.BossBonusTools.cfg",
                "Comma-separated Drop That character-drop files in BepInEx/config. " +
                "Items listed on a creature in these files are not downgraded, even if they are above that creature's zone.");
        }

        public static bool IsAllowed(string creature, string item)
        {
            EnsureLoaded();
            creature = LootMappings.Clean(creature);
            item = LootMappings.Clean(item);
            // Names that clean to null or empty are rejected before the lookup.
            if (string.IsNullOrEmpty(creature) || string.IsNullOrEmpty(item))
            {
                return false;
            }

            // Both the outer dictionary and each inner set ignore case, so 'troll' and 'Troll' hit
            // the same entry.
            return Allowed.TryGetValue(creature, out HashSet<string> items) && items.Contains(item);
        }

        private static void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }

            // The flag is set before any file access, so a missing config directory or missing
            // files are not retried on later calls.
            _loaded = true;
            Allowed.Clear();

            string configDir = Paths.ConfigPath;
            if (string.IsNullOrEmpty(configDir) || !Directory.Exists(configDir))
            {
                return;
            }

            // Commas and semicolons both separate names. RemoveEmptyEntries drops gaps like ',,',
            // and the trim-and-skip below drops entries made only of spaces, so 'a.cfg, ,b.cfg'
            // yields two files. The fallback equals the setting's default and is used when Bind
            // has not run.
            string[] names = (FileNames != null ? FileNames.Value : "drop_that.character_drop.BossBonusTools.cfg")
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            int loadedCount = 0;
            foreach (string rawName in names)
            {
                string name = rawName.Trim();
                if (name.Length == 0)
                {
                    continue;
                }

                string path = Path.Combine(configDir, name);
                if (!File.Exists(path))
                {
                    Plugin.Log.LogInfo("Drop That allow-list file not found: " + path);
                    continue;
                }

                // loadedCount counts only newly added pairs, because Commit returns 0 for a pair
                // already added from any file.
                loadedCount += LoadFile(path);
            }

            Plugin.Log.LogInfo("Drop That allow-list loaded " + loadedCount + " creature/item pairs.");
        }

        private static int LoadFile(string path)
        {
            int count = 0;
            // These hold the section being read. A pair is committed only when the next header or
            // the end of the file closes that section.
            string creature = null;
            string prefab = null;
            bool enabled = true;

            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                // A new header closes the previous section, so its pending pair is committed
                // before the state resets for the new creature.
                if (line[0] == '[')
                {
                    count += Commit(creature, prefab, enabled);
                    creature = ParseCreature(line);
                    prefab = null;
                    enabled = true;
                    continue;
                }

                int eq = line.IndexOf('=');
                // Skips lines without '=' and lines starting with '=', which have no key.
                if (eq <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (key.Equals("PrefabName", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the last PrefabName in a section counts, since each one overwrites the
                    // one before.
                    prefab = value;
                }
                else if (key.Equals("EnableConfig", StringComparison.OrdinalIgnoreCase))
                {
                    // Any value other than a case-insensitive 'false' keeps the section enabled,
                    // including a malformed value.
                    enabled = !value.Equals("false", StringComparison.OrdinalIgnoreCase);
                }
            }

            // The final section has no following header, so it is committed here.
            count += Commit(creature, prefab, enabled);
            return count;
        }

        private static int Commit(string creature, string prefab, bool enabled)
        {
            if (!enabled || string.IsNullOrEmpty(creature) || string.IsNullOrEmpty(prefab))
            {
                return 0;
            }

            if (!Allowed.TryGetValue(creature, out HashSet<string> items))
            {
                items = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Allowed.Add(creature, items);
            }

            // Returns 1 only for a new pair. A prefab already listed for that creature returns 0.
            return items.Add(prefab) ? 1 : 0;
        }

        private static string ParseCreature(string section)
        {
            // [BatteringRam.drop_that.55.807116] -> BatteringRam
            int open = section.IndexOf('[') + 1;
            // Without '[', open is 0. An empty or unclosed header such as '[]' or '[Troll' leaves
            // close at or before open, and null is returned.
            int close = section.IndexOf(']');
            if (open <= 0 || close <= open)
            {
                return null;
            }

            string creature = section.Substring(open, close - open);
            // Without a dot the whole bracket content is the creature, so '[Troll]' gives 'Troll'.
            // A leading dot (index 0) also keeps the whole content.
            int dot = creature.IndexOf('.');
            if (dot > 0)
            {
                creature = creature.Substring(0, dot);
            }

            return creature.Trim();
        }
    }
}
