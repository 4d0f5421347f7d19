// Stand-in for the loot mod that the plug-in tunes: only the types, fields and methods the
// plug-in reaches by name, each with a small real body. Not the loot mod itself.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;

namespace EpicLoot
{
    public class EpicAssets
    {
        public static SE_Stats BulwarkStatusEffect;
        public static GameObject BulwarkFx;
    }

    public class EpicLoot
    {
        /// <summary>Builds the set-ability assets: the bulwark effect lasts 5 s, its prefab has a loud sound and heavy particles.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadAssets()
        {
            EpicAssets.BulwarkStatusEffect = new SE_Stats { name = "SE_Bulwark", m_ttl = 5f };
            var fx = new GameObject("fx_Bulwark");
            var source = fx.AddComponent<AudioSource>();
            source.maxDistance = 100f;
            source.minDistance = 20f;
            var smoke = new GameObject("SmokePuff");
            smoke.transform.SetParent(fx.transform);
            smoke.AddComponent<ParticleSystem>();
            var sparks = new GameObject("Sparks");
            sparks.transform.SetParent(fx.transform);
            var ps = sparks.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.maxParticles = 200;
            var emission = ps.emission;
            emission.rateOverTime = 40f;
            sparks.AddComponent<Light>();
            sparks.AddComponent<TrailRenderer>();
            EpicAssets.BulwarkFx = fx;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResolveAudioMixerMocks() { }
    }

    public class LootRoller
    {
        public static readonly List<string> Spawned = new List<string>();

        /// <summary>Rolls each gated entry of the table and spawns the names that come back non-empty.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<string> RollLootTableInternal(List<string> table, string objectName, Vector3 dropPoint)
        {
            return RollLootTableInternal(table, objectName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<string> RollLootTableInternal(List<string> table, string objectName)
        {
            var result = new List<string>();
            foreach (var entry in table)
            {
                string name = GatedItemType.GatedItemTypeHelper.GetGatedItemNameFromItemOrType(entry, GatedItemType.GatedItemTypeMode.Unlimited);
                SpawnNormalItem(name);
                if (!string.IsNullOrEmpty(name)) result.Add(name);
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnNormalItem(string itemName) => Spawned.Add(itemName);

        /// <summary>A set piece is rolled when the draw falls under the configured set chance.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool RollUniqueInfo(float draw) => draw < Config.ELConfig.SetItemDropChance.Value;
    }

    public static class ItemDataExtensions
    {
        public const string MagicKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";

        public static bool IsMagic(ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue(MagicKey, out var json) && json.Contains("EffectType");

        public static void InitializeCustomData(ItemDrop.ItemData item) => item.m_customData ??= new Dictionary<string, string>();
    }

    public static class API
    {
        public static readonly Dictionary<string, Func<Player, List<ItemDrop.ItemData>>> EquipmentProviders = new Dictionary<string, Func<Player, List<ItemDrop.ItemData>>>();
        public static readonly Dictionary<string, Func<ItemDrop.ItemData, bool>> SaveHandlers = new Dictionary<string, Func<ItemDrop.ItemData, bool>>();
        public static readonly Dictionary<string, Func<List<ItemDrop.ItemData>>> InventoryProviders = new Dictionary<string, Func<List<ItemDrop.ItemData>>>();
        public static readonly List<Action<ItemDrop.ItemData, string>> ChangeListeners = new List<Action<ItemDrop.ItemData, string>>();
        public static int CacheInvalidations;

        public static bool RegisterEquipmentProvider(string id, Func<Player, List<ItemDrop.ItemData>> provider)
        {
            EquipmentProviders[id] = provider;
            return true;
        }

        public static void RegisterInventoryProvider(string id, Func<List<ItemDrop.ItemData>> items, Func<string, int> count,
            Func<string, int, int> remove, Func<ItemDrop.ItemData, int, int> removeItem) => InventoryProviders[id] = items;

        public static void RegisterInventoryProviderSaveHandler(string id, Func<ItemDrop.ItemData, bool> save) => SaveHandlers[id] = save;

        public static void AddMagicItemChangedListener(Action<ItemDrop.ItemData, string> listener) => ChangeListeners.Add(listener);

        public static void InvalidatePlayerEffectCache(Player player) => CacheInvalidations++;

        public static void ApplyMagicItemJson(ItemDrop.ItemData item, string json) => item.m_customData[ItemDataExtensions.MagicKey] = json;

        /// <summary>Enchants an item and tells the listeners, as the enchanting table does.</summary>
        public static void Enchant(ItemDrop.ItemData item, string json)
        {
            ApplyMagicItemJson(item, json);
            foreach (var listener in ChangeListeners) listener(item, "enchant");
        }
    }

    public static class PlayerExtensions
    {
        /// <summary>The equipped magic items plus those every equipment provider adds: what effects are counted from.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<ItemDrop.ItemData> GetMagicEquipment(Player player)
        {
            var result = player.GetInventory().GetEquippedItems().FindAll(ItemDataExtensions.IsMagic);
            foreach (var provider in API.EquipmentProviders.Values)
                foreach (var item in provider(player))
                    if (!result.Contains(item)) result.Add(item);
            return result;
        }
    }

    public class MagicItemEffectRequirements
    {
        public List<string> AllowedItemTypes = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AllowByItemType(ItemDrop.ItemData itemData) => AllowedItemTypes.Contains(itemData.m_shared.m_itemType.ToString());
    }

    public class ConfigUpdatePrompt
    {
        public static int Opened;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ShouldPrompt() => Config.ConfigVersionManager.HasOutdatedConfigs;

        /// <summary>Opens the prompt when configs are outdated.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryOpen()
        {
            if (!ShouldPrompt()) return false;
            ShowConfigMessage();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowConfigMessage() => Opened++;
    }
}

namespace EpicLoot.GatedItemType
{
    public enum GatedItemTypeMode { Unlimited, PlayerMustKnowRecipe }

    public static class GatedItemTypeHelper
    {
        /// <summary>Names an item directly; the gating itself is left to the plug-in's postfix.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetGatedItemNameFromItemOrType(string itemOrType, GatedItemTypeMode gatedMode) => itemOrType;
    }

    public static class ItemTypeClassifier
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetItemInfoType(ItemDrop.ItemData item) => item.m_shared.m_itemType.ToString();
    }
}

namespace EpicLoot.Config
{
    public static class ELConfig
    {
        public static ConfigEntry<float> SetItemDropChance = new ConfigFile(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "randyknapp.mods.epicloot.cfg"))
            .Bind("Balance", "SetItemDropChance", 0.15f, "Chance that a legendary roll is a set piece.");
    }

    public static class ConfigVersionManager
    {
        public static bool HasOutdatedConfigs { get; set; } = true;
        public static int Declined;

        public static void DeclineOutdatedConfigs()
        {
            HasOutdatedConfigs = false;
            Declined++;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RefreshUnmodifiedConfigs() { }
    }
}

namespace EpicLoot.CraftingV2
{
    public class EnchantingUIController
    {
        public static bool LastRollWasSet;

        /// <summary>Enchants at the forge; a legendary result rolls for a set piece.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnchantItemAndReturnSuccessDialog(float draw) => LastRollWasSet = LootRoller.RollUniqueInfo(draw);
    }
}

namespace EpicLoot.ShardStones
{
    public static class ShardSocketManager
    {
        public const string Conflict = "$mod_epicloot_socket_conflict";

        /// <summary>Refuses a shard whose effect family is already on the item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AllowMatchingItemEffect(List<string> existingFamilies, string family) => !existingFamilies.Contains(family);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanSocket(List<string> existingFamilies, string family, out string reason)
        {
            reason = AllowMatchingItemEffect(existingFamilies, family) ? null : Conflict + "_" + family;
            return reason == null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanCoexist(string familyA, string familyB, out string reason)
        {
            reason = familyA == familyB ? Conflict : null;
            return reason == null;
        }
    }
}

namespace EpicLoot.LootBeams
{
    public class LootBeam : MonoBehaviour
    {
        public GameObject Beam;
    }

    public class LootBeamManager
    {
        /// <summary>Shows a pooled beam for a drop.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Show(LootBeam drop) => drop.Beam?.SetActive(true);
    }
}

namespace EpicLoot.MagicItemEffects
{
    public class FrostAOE
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HookUpIceSpikesAudio() { }
    }
}

namespace EpicLoot.src.Magic.MagicItemEffects.Helpers
{
    public static class FrostNovaFx
    {
        private static GameObject _template;

        /// <summary>Builds the frost nova template once, with a loud far-reaching sound.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject GetOrCreateTemplate()
        {
            if (_template == null)
            {
                _template = new GameObject("FrostNova_Template");
                _template.AddComponent<AudioSource>().maxDistance = 80f;
            }
            return _template;
        }
    }
}

namespace Common
{
    /// <summary>The loot mod's quick-config broker: builds a pause-menu and a main-menu button.</summary>
    public class QuickConfigBroker
    {
        public static QuickConfigBroker Instance;
        public GameObject pauseButton;
        public GameObject mainMenuButton;
        public GameObject listPanel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryBuildButtons()
        {
            Instance = this;
            mainMenuButton ??= new GameObject("QuickConfigMainMenuButton");
            EnsurePauseButton();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnsurePauseButton() => pauseButton ??= new GameObject("QuickConfigPauseButton");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMenuStart() => RefreshVisibility();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshVisibility()
        {
            pauseButton?.SetActive(true);
            mainMenuButton?.SetActive(true);
        }
    }
}
