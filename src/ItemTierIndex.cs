/*
 * Rates every item prefab with a tier and answers whether a named item exceeds a tier limit.
 * EnsureBuilt rebuilds the index whenever it is invalidated or when the ObjectDB item or recipe
 * count changes. Build first groups recipes by result name and then records each prefab.
 * ComputeTier gives an item the highest tier among its own material tier and the recursive tiers
 * of every ingredient in any recipe producing it. Names not indexed at build time are resolved
 * later through Find, and misses are remembered in Missing.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments;

/// <summary>
/// Item tiers from ObjectDB prefabs and recipe requirement chains.
/// </summary>
public static class ItemTierIndex
{
    /// <summary>
    /// One indexed prefab: its cleaned name, the item type used by the gear check, and its computed
    /// tier.
    /// </summary>
    private class ItemRecord
    {
        public string Name;
        public ItemDrop.ItemData.ItemType Type;
        public int Tier;
    }

    /// <summary>
    /// Keyed by cleaned prefab name; ComputeTier works on ingredient names too, so TierCache can
    /// hold names that have no entry here.
    /// </summary>
    private static readonly Dictionary<string, ItemRecord> ByName = new Dictionary<string, ItemRecord>();
    private static readonly Dictionary<string, List<Recipe>> Recipes = new Dictionary<string, List<Recipe>>();
    private static readonly Dictionary<string, int> TierCache = new Dictionary<string, int>();
    /// <summary>
    /// Names currently on the ComputeTier recursion stack, used to cut recipe cycles.
    /// </summary>
    private static readonly HashSet<string> Visiting = new HashSet<string>();
    /// <summary>
    /// Names that failed lookup; once MissingCap entries are stored, further misses go unrecorded
    /// and are queried from ObjectDB again on every call.
    /// </summary>
    private static readonly HashSet<string> Missing = new HashSet<string>(StringComparer.Ordinal);
    private const int MissingCap = 4096;

    private static bool _ready;
    private static int _indexedRecipeCount;
    private static int _indexedItemCount;

    /// <summary>
    /// Setting the counts to -1 guarantees a mismatch with any real count, so the next EnsureBuilt
    /// rebuilds; this is also the only place Missing is emptied, so earlier misses survive ordinary
    /// rebuilds.
    /// </summary>
    public static void Invalidate()
    {
        _ready = false;
        _indexedRecipeCount = -1;
        _indexedItemCount = -1;
        Missing.Clear();
    }

    /// <summary>Builds the index ahead of first use.</summary>
    public static void Warm() => EnsureBuilt();

    /// <summary>
    /// True only for a gear-type item whose tier is strictly above maxTier: tier 4 with maxTier 3
    /// is removed, tier 3 is kept; empty names, shard stones and unresolved names are always kept.
    /// </summary>
    public static bool ShouldRemove(string itemName, int maxTier)
    {
        itemName = LootMappings.Clean(itemName);
        if (string.IsNullOrEmpty(itemName) || LootMappings.IsShardStone(itemName))
            return false;

        // Tiers include recipe chains.
        EnsureBuilt();
        var record = Find(itemName);
        if (record == null || !IsGear(record.Type))
            return false;

        return record.Tier > maxTier;
    }
    /// <summary>
    /// Item types outside this list are never removed by ShouldRemove, whatever their tier.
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
        }

        return false;
    }

    /// <summary>Item tier, or 0 when the item is unknown.</summary>
    public static int ItemTier(string itemName)
    {
        // Unresolved names and items that genuinely rate 0 both return 0, so callers cannot tell
        // them apart.
        itemName = LootMappings.Clean(itemName);
        if (string.IsNullOrEmpty(itemName))
            return 0;
        EnsureBuilt();
        var record = Find(itemName);
        return record?.Tier ?? 0;
    }

    /// <summary>
    /// Decided from the name prefix alone, ignoring case, without touching the index; both prefixes
    /// are checked because "Pickaxe" does not begin with "Axe".
    /// </summary>
    public static bool IsTool(string itemName)
    {
        itemName = LootMappings.Clean(itemName);
        if (string.IsNullOrEmpty(itemName))
            return false;
        return itemName.StartsWith("Axe", StringComparison.OrdinalIgnoreCase)
            || itemName.StartsWith("Pickaxe", StringComparison.OrdinalIgnoreCase);
    }

    private static ItemRecord Find(string itemName)
    {
        if (ByName.TryGetValue(itemName, out var hit))
            return hit;
        if (Missing.Contains(itemName))
            return null;

        // A name missing from the build-time index is fetched from ObjectDB and indexed on demand.
        var prefab = ObjectDB.instance?.GetItemPrefab(itemName);
        if (prefab == null)
        {
            if (Missing.Count < MissingCap)
                Missing.Add(itemName);
            return null;
        }

        var record = AddPrefab(prefab);
        if (record == null && Missing.Count < MissingCap)
            Missing.Add(itemName);
        return record;
    }

    /// <summary>
    /// Returns false without building while ObjectDB or its item list is absent or empty, so
    /// lookups then go through Find alone.
    /// </summary>
    private static bool EnsureBuilt()
    {
        var db = ObjectDB.instance;
        if (db == null || db.m_items == null || db.m_items.Count == 0)
            return false;

        var recipeCount = db.m_recipes?.Count ?? 0;
        var itemCount = db.m_items.Count;
        if (_ready && recipeCount == _indexedRecipeCount && itemCount == _indexedItemCount)
            return true;

        try
        {
            Build(db);
            _ready = true;
            _indexedRecipeCount = recipeCount;
            _indexedItemCount = itemCount;
            Plugin.Log.LogInfo($"Indexed {ByName.Count} items from {recipeCount} recipes for zone checks.");
            return true;
        }
        catch (Exception ex)
        {
            // Marking the index ready even after a failure stops a rebuild attempt on every call;
            // the next attempt comes only when a count changes or Invalidate runs.
            _ready = true;
            _indexedRecipeCount = recipeCount;
            _indexedItemCount = itemCount;
            Plugin.Log.LogError("Failed to index item tiers: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Recipes must be filled before any AddPrefab call, because ComputeTier reads them; in the
    /// reverse order every tier would be only the material tier.
    /// </summary>
    private static void Build(ObjectDB db)
    {
        ByName.Clear();
        Recipes.Clear();
        TierCache.Clear();
        Visiting.Clear();

        if (db.m_recipes != null)
        {
            for (var i = 0; i < db.m_recipes.Count; i++)
            {
                var recipe = db.m_recipes[i];
                if (recipe?.m_item == null)
                    continue;

                var resultName = LootMappings.Clean(recipe.m_item.name);
                if (string.IsNullOrEmpty(resultName))
                    continue;

                // All recipes producing the same cleaned result name are kept, and the tier takes
                // the maximum across all of them.
                if (!Recipes.TryGetValue(resultName, out var list))
                {
                    list = new List<Recipe>();
                    Recipes.Add(resultName, list);
                }

                list.Add(recipe);
            }
        }

        for (var i = 0; i < db.m_items.Count; i++)
            AddPrefab(db.m_items[i]);
    }

    private static ItemRecord AddPrefab(GameObject prefab)
    {
        if (prefab == null)
            return null;

        var itemDrop = prefab.GetComponent<ItemDrop>();
        if (itemDrop?.m_itemData?.m_shared == null)
            return null;

        var name = LootMappings.Clean(prefab.name);
        if (string.IsNullOrEmpty(name))
            return null;

        // The first prefab with a given cleaned name wins; later duplicates return that record
        // unchanged.
        if (ByName.TryGetValue(name, out var existing))
            return existing;

        var shared = itemDrop.m_itemData.m_shared;
        var record = new ItemRecord
        {
            Name = name,
            Type = shared.m_itemType,
            Tier = ComputeTier(name)
        };
        ByName.Add(name, record);
        return record;
    }

    private static int ComputeTier(string name)
    {
        if (TierCache.TryGetValue(name, out var cached))
            return cached;
        // A name already on the stack means a recipe cycle, so only its material tier is used
        // there. With A made from B and B made from A, where MaterialTier gives 2 and 3, B becomes
        // 3 and A becomes max(2, 3) = 3.
        if (!Visiting.Add(name))
            return LootMappings.MaterialTier(name);

        var tier = LootMappings.MaterialTier(name);
        if (Recipes.TryGetValue(name, out var recipes))
        {
            for (var i = 0; i < recipes.Count; i++)
            {
                var resources = recipes[i].m_resources;
                if (resources == null)
                    continue;
                for (var j = 0; j < resources.Length; j++)
                {
                    var resItem = resources[j]?.m_resItem;
                    if (resItem == null)
                        continue;
                    var component = LootMappings.Clean(resItem.name);
                    // Skipping self-ingredients avoids a pointless recursion step.
                    if (string.IsNullOrEmpty(component) || component == name)
                        continue;
                    var childTier = ComputeTier(component);
                    if (childTier > tier)
                        tier = childTier;
                }
            }
        }

        // Cleared before caching so that later, unrelated chains can visit this name again.
        Visiting.Remove(name);
        TierCache[name] = tier;
        return tier;
    }
}
