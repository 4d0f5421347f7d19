/*
 * Indexes item prefabs in ObjectDB by cleaned name, with each item's type and a tier, and decides
 * whether a dropped item exceeds a zone's maximum tier. EnsureBuilt builds the index once ObjectDB
 * has items. Build first groups recipes by output name, then AddPrefab records each item and gets
 * its tier from ComputeTier. ComputeTier walks recipe ingredients recursively and uses TierCache
 * and Visiting as shared memo and cycle state. Names not in the index are resolved lazily through
 * ObjectDB in Find, and misses are kept in Missing. Invalidate forces a rebuild on the next query
 * and clears the remembered misses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace Pelsavex.EpicLootAdjustments
{
    // Our own view of item data, so nothing depends on what holds which list.
    public static class ItemTierIndex
    {
        /// <summary>
        /// Once Missing holds 4096 names, new misses are no longer stored and are looked up in
        /// ObjectDB again each time.
        /// </summary>
        private const int MissingCap = 4096;

        /// <summary>
        /// Tier is computed once, when the record is created, and is not updated afterwards.
        /// </summary>
        private class ItemRecord
        {
            public string Name;
            public ItemData.ItemType Type;
            public int Tier;
        }

        private static readonly Dictionary<string, ItemRecord> ByName =
            new Dictionary<string, ItemRecord>();

        // Item name -> the recipes that produce it.
        private static readonly Dictionary<string, List<Recipe>> Recipes =
            new Dictionary<string, List<Recipe>>();

        /// <summary>
        /// Memoizes ComputeTier per cleaned name. Only Build clears it, so it lasts across
        /// ShouldRemove calls.
        /// </summary>
        private static readonly Dictionary<string, int> TierCache = new Dictionary<string, int>();
        /// <summary>
        /// Names currently on the ComputeTier recursion stack; reaching one of them again means a
        /// recipe cycle.
        /// </summary>
        private static readonly HashSet<string> Visiting = new HashSet<string>();

        // GetItemPrefab names we could not resolve, so a miss is not looked up
        // again. Capped against arbitrary drop-table strings.
        private static readonly HashSet<string> Missing =
            new HashSet<string>(StringComparer.Ordinal);

        private static bool _ready;

        public static void Invalidate()
        {
            // ByName, Recipes and TierCache are left in place here. Build clears them when
            // EnsureBuilt next succeeds, and until then lookups still use the old index.
            _ready = false;
            Missing.Clear();
        }

        // Build at load, so the first drop does not pay for indexing
        // every recipe and item.
        public static void Warm()
        {
            // The result is ignored. If ObjectDB is not populated yet, the build is retried on the
            // first query.
            EnsureBuilt();
        }

        public static bool ShouldRemove(string itemName, int maxTier)
        {
            itemName = LootMappings.Clean(itemName);
            // Empty names and shard stones are never removed, whatever their tier.
            if (string.IsNullOrEmpty(itemName) || LootMappings.IsShardStone(itemName))
            {
                return false;
            }

            // If the build cannot run yet, Find still runs. A name can then land in Missing and
            // stay there until Invalidate.
            EnsureBuilt();

            ItemRecord record = Find(itemName);
            // Unknown items and types outside IsGear, such as materials, are kept; only gear is
            // compared with maxTier.
            if (record == null || !IsGear(record.Type))
            {
                return false;
            }

            // Strictly greater: with maxTier 3, an item of tier 3 stays and one of tier 4 is
            // removed.
            return record.Tier > maxTier;
        }

        private static bool IsGear(ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemData.ItemType.OneHandedWeapon:
                case ItemData.ItemType.Bow:
                case ItemData.ItemType.Shield:
                case ItemData.ItemType.Helmet:
                case ItemData.ItemType.Chest:
                case ItemData.ItemType.Ammo:
                case ItemData.ItemType.Legs:
                case ItemData.ItemType.TwoHandedWeapon:
                case ItemData.ItemType.Torch:
                case ItemData.ItemType.Shoulder:
                case ItemData.ItemType.Utility:
                case ItemData.ItemType.Tool:
                case ItemData.ItemType.Attach_Atgeir:
                case ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemData.ItemType.AmmoNonEquipable:
                    return true;
            }

            return false;
        }

        // Names missing from the index are looked up in ObjectDB once;
        // misses are remembered.
        private static ItemRecord Find(string itemName)
        {
            if (ByName.TryGetValue(itemName, out ItemRecord record))
            {
                return record;
            }

            if (Missing.Contains(itemName))
            {
                return null;
            }

            // Before the game database exists, ObjectDB.instance is null, the null-conditional
            // yields null, and the name is treated as a miss.
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(itemName);
            if (prefab == null)
            {
                if (Missing.Count < MissingCap)
                {
                    Missing.Add(itemName);
                }

                return null;
            }

            // A prefab without ItemDrop shared data cannot be indexed, so its name is remembered
            // as a miss as well.
            record = AddPrefab(prefab);
            if (record == null && Missing.Count < MissingCap)
            {
                Missing.Add(itemName);
            }

            return record;
        }

        private static bool EnsureBuilt()
        {
            if (_ready)
            {
                return true;
            }

            ObjectDB db = ObjectDB.instance;
            // An empty m_items list means the database is not loaded yet. Returning false leaves
            // _ready unset, so the next call tries again.
            if (db == null || db.m_items == null || db.m_items.Count == 0)
            {
                return false;
            }

            try
            {
                Build(db);
                _ready = true;
                Plugin.Log.LogInfo("Indexed " + ByName.Count + " items for zone checks.");
                return true;
            }
            catch (Exception ex)
            {
                // After an exception _ready is still set, so the build is not retried until
                // Invalidate. Records added before the exception remain.
                _ready = true;
                Plugin.Log.LogError("Failed to index item tiers: " + ex);
                return false;
            }
        }

        private static void Build(ObjectDB db)
        {
            // All derived tables are cleared together, because cached tiers depend on the recipe
            // map that is rebuilt with them.
            ByName.Clear();
            Recipes.Clear();
            TierCache.Clear();
            Visiting.Clear();

            if (db.m_recipes != null)
            {
                for (int i = 0; i < db.m_recipes.Count; i++)
                {
                    Recipe recipe = db.m_recipes[i];
                    if (recipe == null || recipe.m_item == null)
                    {
                        continue;
                    }

                    string output = LootMappings.Clean(recipe.m_item.name);
                    if (string.IsNullOrEmpty(output))
                    {
                        continue;
                    }

                    // One output can have several recipes. All are kept, and ComputeTier considers
                    // every one.
                    if (!Recipes.TryGetValue(output, out List<Recipe> outputRecipes))
                    {
                        outputRecipes = new List<Recipe>();
                        Recipes.Add(output, outputRecipes);
                    }

                    outputRecipes.Add(recipe);
                }
            }

            // Items are added only after every recipe is indexed, because AddPrefab computes tiers
            // from the Recipes map. In the other order, every tier would come from the name table
            // alone.
            for (int i = 0; i < db.m_items.Count; i++)
            {
                AddPrefab(db.m_items[i]);
            }
        }

        private static ItemRecord AddPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                return null;
            }

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemData.SharedData shared = drop?.m_itemData?.m_shared;
            if (shared == null)
            {
                return null;
            }

            string name = LootMappings.Clean(prefab.name);
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // When prefabs share a cleaned name, the first record is kept and the later prefab's
            // type is ignored.
            if (ByName.TryGetValue(name, out ItemRecord existing))
            {
                return existing;
            }

            var record = new ItemRecord
            {
                Name = name,
                Type = shared.m_itemType,
                Tier = ComputeTier(name)
            };

            ByName.Add(name, record);
            return record;
        }

        // A crafted item takes the highest tier of its own name and its
        // ingredients. Cycles fall back to the name table.
        private static int ComputeTier(string name)
        {
            if (TierCache.TryGetValue(name, out int cached))
            {
                return cached;
            }

            // A name already being visited is part of a cycle. Its name-table tier is returned
            // without caching, which ends the cycle here.
            if (!Visiting.Add(name))
            {
                return LootMappings.MaterialTier(name);
            }

            // The name table gives the starting tier. For example, an item rated 2 whose recipe
            // uses an ingredient that resolves to 4 ends at tier 4, while ingredients rated below
            // 2 leave it at 2.
            int tier = LootMappings.MaterialTier(name);

            if (Recipes.TryGetValue(name, out List<Recipe> outputRecipes))
            {
                for (int r = 0; r < outputRecipes.Count; r++)
                {
                    Piece.Requirement[] resources = outputRecipes[r].m_resources;
                    if (resources == null)
                    {
                        continue;
                    }

                    for (int i = 0; i < resources.Length; i++)
                    {
                        ItemDrop resource = resources[i]?.m_resItem;
                        if (resource == null)
                        {
                            continue;
                        }

                        string resourceName = LootMappings.Clean(resource.name);
                        // Self-references in a recipe are skipped, so an item does not recurse
                        // into itself.
                        if (string.IsNullOrEmpty(resourceName) || resourceName == name)
                        {
                            continue;
                        }

                        // Ingredients that are themselves crafted are resolved recursively, and
                        // each result is cached as the recursion returns.
                        int resourceTier = ComputeTier(resourceName);
                        if (resourceTier > tier)
                        {
                            tier = resourceTier;
                        }
                    }
                }
            }

            // Removing the name from Visiting before caching lets other branches reach it
            // normally. The cached value then serves every later call until Build clears it.
            Visiting.Remove(name);
            TierCache[name] = tier;
            return tier;
        }
    }
}
