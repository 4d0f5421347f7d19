/*
 * Starts the mod: Awake binds every feature's configuration entries, then applies the assembly's
 * attribute patches with PatchAll, then the reflection-based patches each feature installs onto
 * other mods. Binding has to come first because patch setup already reads entries. For example,
 * OutdatedConfigHide.TryPatch logs the prompt setting's value at its end. The two ObjectDB
 * postfixes rerun the same refresh sequence whenever the item database is built or copied, so tier
 * lookups, zone data and the prefab-dependent features follow the current database.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Pelsavex.EpicLootAdjustments
{
    [BepInPlugin("com.pelsavex.epiclootadjustments", "EpicLootAdjustments", "1.5.22")]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ishid4.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.creaturelevelcontrol", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        /// <summary>
        /// Set only after every bind and patch call has returned; if any of them throws, Awake
        /// stops and this stays false.
        /// </summary>
        public static bool IsInitialized;
        public static ConfigEntry<bool> LogBlockedDrops;
        /// <summary>
        /// Read on each drop by DropScope.Resolve; when off, creatures missing from the map are not
        /// filtered.
        /// </summary>
        public static ConfigEntry<bool> CapUnknownCreatures;

        public void Awake()
        {
            Log = Logger;
            LogBlockedDrops = Config.Bind(
                "Logging",
                "LogBlockedDrops",
                true,
                "Log each blocked over-tier drop. Turn off during large raids to avoid writing one log line per blocked item.");
            CapUnknownCreatures = Config.Bind(
                "Zones",
                "CapUnknownCreatures",
                true,
                "Cap gear dropped by creatures the mod does not have in its biome map (sleeping variants, added-mod creatures, treasure chests) at the tier of the biome the drop happened in. Without this, any creature missing from the map drops Epic Loot's full boss-gated gear list, including Swamp iron in the Meadows.");

            SetFx.Bind(Config);
            DropThatAllowList.Bind(Config);
            LuckyDrops.Bind(Config);
            ConfigButtonHide.Bind(Config);
            OutdatedConfigHide.Bind(Config);
            ShardSocketOverride.Bind(Config);
            BulwarkTuning.Bind(Config);
            QuiverEnchants.Bind(Config);
            CllcInfusionFx.Bind(Config);
            LootBeamFx.Bind(Config);
            StarFx.Bind(Config);

            // One Harmony instance with one ID registers both the attribute patches and the manual
            // ones.
            var harmony = new Harmony("com.pelsavex.epiclootadjustments");
            harmony.PatchAll();
            EpicLootPatches.TryPatch(harmony);
            SetFx.TryPatch(harmony);
            ConfigButtonHide.TryPatch(harmony);
            OutdatedConfigHide.TryPatch(harmony);
            ShardSocketOverride.TryPatch(harmony);
            BulwarkTuning.TryPatch(harmony);
            QuiverEnchants.TryPatch(harmony);
            CllcInfusionFx.TryPatch(harmony);
            LootBeamFx.TryPatch(harmony);

            IsInitialized = true;
            Log.LogInfo("Ready. Mapped " + LootMappings.CreatureZones.Count + " creatures.");
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwakePatch
    {
        private static void Postfix()
        {
            // Invalidate runs before Warm so the rebuilt index reflects the database just loaded
            // rather than an earlier one.
            ItemTierIndex.Invalidate();
            ItemTierIndex.Warm();
            ZoneContext.Invalidate();
            SetFx.OnEpicPrefabsReady();
            BulwarkTuning.Apply();
            QuiverEnchants.RetryIfNeeded();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDBCopyPatch
    {
        private static void Postfix()
        {
            ItemTierIndex.Invalidate();
            ItemTierIndex.Warm();
            ZoneContext.Invalidate();
            SetFx.OnEpicPrefabsReady();
            BulwarkTuning.Apply();
            QuiverEnchants.RetryIfNeeded();
        }
    }
}
