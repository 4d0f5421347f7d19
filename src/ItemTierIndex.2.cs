/*
 * Gives each item a zone tier and uses it to decide which gear should not drop. EnsureBuilt
 * indexes ObjectDB's recipes by output name and every item prefab into ByName. It computes each
 * tier with ComputeTier, which walks recipe inputs recursively and stores results in TierCache.
 * Public lookups rebuild the index whenever ObjectDB's item or recipe count changes. Find indexes
 * absent prefabs on demand and remembers names that resolve to nothing in Missing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    // An item's zone tier is the best tier in its own recipe closure. Shard stones are left to LootMappings.
    public static class ItemTierIndex
    {
        /// <summary>
        /// Type and Tier are fixed when the prefab is first indexed and change only on a rebuild.
        /// </summary>
        private class ItemRecord
        {
            public string Name;
            public ItemDrop.ItemData.ItemType Type;
            public int Tier;
        }

        private static readonly Dictionary<string, ItemRecord> ByName =
            new Dictionary<string, ItemRecord>();

        private static readonly Dictionary<string, List<Recipe>> Recipes =
            new Dictionary<string, List<Recipe>>();

        private static readonly Dictionary<string, int> TierCache =
            new Dictionary<string, int>();

        /// <summary>
        /// Names on the current ComputeTier call chain, used to stop recursion when recipes lead
        /// back to an item still being computed.
        /// </summary>
        private static readonly HashSet<string> Visiting =
            new HashSet<string>();

        // Install-specific item names that never exist should not re-scan every loot call.
        private static readonly HashSet<string> Missing =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Once Missing holds this many names, new misses are no longer remembered, and those names
        /// go back to ObjectDB on every lookup.
        /// </summary>
        private const int MissingCap = 4096;

        private static bool _ready;
        private static int _indexedRecipeCount;
        private static int _indexedItemCount;

        /// <summary>
        /// A count of -1 never equals a real Count, so the next EnsureBuilt always rebuilds;
        /// Missing is cleared so names that failed earlier are looked up again.
        /// </summary>
        public static void Invalidate()
        {
            _ready = false;
            _indexedRecipeCount = -1;
            _indexedItemCount = -1;
            Missing.Clear();
        }

        public static void Warm()
        {
            EnsureBuilt();
        }

        /// <summary>
        /// True only for known gear whose tier exceeds maxTier, e.g. tier 4 against maxTier 3.
        /// Shard stones, unknown names and non-gear items always stay.
        /// </summary>
        public static bool ShouldRemove(string itemName, int maxTier)
        {
            itemName = LootMappings.Clean(itemName);
            if (string.IsNullOrEmpty(itemName) || LootMappings.IsShardStone(itemName)) return false;

            EnsureBuilt();

            ItemRecord record = Find(itemName);
            if (record == null || !IsGear(record.Type)) return false;

            return record.Tier > maxTier;
        }

        /// <summary>
        /// Equipment, ammo and tools count as gear; ShouldRemove never removes an item of any other
        /// type.
        /// </summary>
        private static bool IsGear(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return true;
                default:
                    return false;
            }
        }

        // Best tier in the recipe closure. 0 when unresolvable.
        public static int ItemTier(string itemName)
        {
            itemName = LootMappings.Clean(itemName);
            if (string.IsNullOrEmpty(itemName)) return 0;

            EnsureBuilt();

            ItemRecord record = Find(itemName);
            if (record != null) return record.Tier;

            return 0;
        }

        public static bool IsTool(string itemName)
        {
            itemName = LootMappings.Clean(itemName);
            if (string.IsNullOrEmpty(itemName)) return false;

            return itemName.StartsWith("Axe", StringComparison.OrdinalIgnoreCase) ||
                   itemName.StartsWith("Pickaxe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the index, then the miss cache, then ObjectDB; a prefab found there is indexed,
        /// so later calls hit ByName directly.
        /// </summary>
        private static ItemRecord Find(string itemName)
        {
            ItemRecord record;
            if (ByName.TryGetValue(itemName, out record)) return record;
            if (Missing.Contains(itemName)) return null;

            GameObject prefab = ObjectDB.instance?.GetItemPrefab(itemName);
            if (prefab == null)
            {
                if (Missing.Count < MissingCap) Missing.Add(itemName);
                return null;
            }

            ItemRecord added = AddPrefab(prefab);
            if (added == null && Missing.Count < MissingCap)
                Missing.Add(itemName);

            return added;
        }

        /// <summary>
        /// Rebuild detection compares only the two counts, so a change that leaves both unchanged
        /// keeps the old index. Returns false when ObjectDB has no items yet.
        /// </summary>
        private static bool EnsureBuilt()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0) return false;

            int recipeCount = db.m_recipes != null ? db.m_recipes.Count : 0;
            int itemCount = db.m_items.Count;
            if (_ready && recipeCount == _indexedRecipeCount && itemCount == _indexedItemCount)
                return true;

            try
            {
                Build(db);
                _ready = true;
                _indexedRecipeCount = recipeCount;
                _indexedItemCount = itemCount;

                Plugin.Log.LogInfo("Indexed " + ByName.Count + " items from " + recipeCount + " recipes for zone checks.");
                return true;
            }
            catch (Exception error)
            {
                // A failed build still records the counts and marks the index ready, so it is not
                // retried on every lookup; it is retried once a count changes or Invalidate runs.
                _ready = true;
                _indexedRecipeCount = recipeCount;
                _indexedItemCount = itemCount;
                Plugin.Log.LogError("Failed to index item tiers: " + error);
                return false;
            }
        }

        private static void Build(ObjectDB db)
        {
            ByName.Clear();
            Recipes.Clear();
            TierCache.Clear();
            Visiting.Clear();

            if (db.m_recipes != null)
            {
                for (int i = 0; i < db.m_recipes.Count; i++)
                {
                    Recipe recipe = db.m_recipes[i];
                    if (recipe == null || recipe.m_item == null) continue;

                    string name = LootMappings.Clean(recipe.m_item.name);
                    if (string.IsNullOrEmpty(name)) continue;

                    List<Recipe> forOutput;
                    if (!Recipes.TryGetValue(name, out forOutput))
                    {
                        forOutput = new List<Recipe>();
                        Recipes.Add(name, forOutput);
                    }

                    // An item can have several recipes; ComputeTier takes the best tier across all
                    // of them.
                    forOutput.Add(recipe);
                }
            }

            for (int i = 0; i < db.m_items.Count; i++)
                AddPrefab(db.m_items[i]);
        }

        // Indexes any prefab with item data, also ones looked up after the full build.
        private static ItemRecord AddPrefab(GameObject prefab)
        {
            if (prefab == null) return null;

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop?.m_itemData?.m_shared == null) return null;

            string name = LootMappings.Clean(prefab.name);
            if (string.IsNullOrEmpty(name)) return null;

            ItemRecord existing;
            // The first prefab indexed under a cleaned name is kept, and later duplicates return
            // that record.
            if (ByName.TryGetValue(name, out existing)) return existing;

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            ItemRecord record = new ItemRecord
            {
                Name = name,
                Type = shared.m_itemType,
                Tier = ComputeTier(name)
            };

            ByName.Add(name, record);
            return record;
        }

        /// <summary>
        /// Starts from the item's own material tier and raises it to the highest tier of any input,
        /// recursing through each input's recipes. Example: an item of material tier 1, made from a
        /// tier-2 input and from an input whose recipe uses a tier-4 material, gets 4.
        /// </summary>
        private static int ComputeTier(string name)
        {
            int cached;
            if (TierCache.TryGetValue(name, out cached)) return cached;
            // When the name is already on the call chain, its material tier is returned without
            // recursing or caching, so a loop such as A needs B needs A comes to an end.
            if (!Visiting.Add(name)) return LootMappings.MaterialTier(name); // recipe cycle

            int best = LootMappings.MaterialTier(name);

            List<Recipe> forOutput;
            if (Recipes.TryGetValue(name, out forOutput))
            {
                for (int r = 0; r < forOutput.Count; r++)
                {
                    Piece.Requirement[] resources = forOutput[r].m_resources;
                    if (resources == null) continue;

                    for (int i = 0; i < resources.Length; i++)
                    {
                        ItemDrop res = resources[i]?.m_resItem;
                        if (res == null) continue;

                        string resName = LootMappings.Clean(res.name);
                        if (string.IsNullOrEmpty(resName) || resName == name) continue;

                        int inputTier = ComputeTier(resName);
                        if (inputTier > best) best = inputTier;
                    }
                }
            }

            // Removed from the chain before caching, so other branches that reach this item get
            // the cached value.
            Visiting.Remove(name);
            TierCache[name] = best;
            return best;
        }
    }
}
