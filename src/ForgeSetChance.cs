/*
 * Replaces Epic Loot's global set item chance with a forge-specific value, but only while a forge
 * enchant is in progress. A prefix and a finalizer on the enchant method keep a per-thread depth
 * count. A prefix on RollUniqueInfo saves the config value and swaps in the forge chance while
 * that depth is positive, and its finalizer writes the saved value back. TryPatch patches nothing
 * unless the roll method, the config member and the enchant method are all found.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace Pelsavex.EpicLootAdjustments
{
    internal static class ForgeSetChance
    {
        private static ConfigEntry<bool> Enabled;
        private static ConfigEntry<float> ForgeChance;
        /// <summary>
        /// ThreadStatic keeps the depth and the saved chance per thread, so a roll on another
        /// thread is not treated as a forge roll. The depth is a counter, so nested enchant calls
        /// are tracked rather than flagged once.
        /// </summary>
        [ThreadStatic] private static int _forgeDepth;
        /// <summary>
        /// Holds the global chance only between a forge roll's prefix and its finalizer. It is null
        /// otherwise, which tells the finalizer there is nothing to restore.
        /// </summary>
        [ThreadStatic] private static float? _savedSetChance;
        /// <summary>
        /// Either a field or a property of the config type; GetMemberValue reads both forms. The
        /// value it holds exposes the chance through a Value property.
        /// </summary>
        private static MemberInfo _setChanceMember;
        private static MethodInfo _rollUnique;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Balance", "ForgeSetItemChanceEnabled", true,
                "When true, enchanting at the forge uses Forge Set Item Chance for rolling a legendary set piece instead of Epic Loot's global Set Item Drop Chance.");
            ForgeChance = config.Bind("Balance", "Forge Set Item Chance", 0.25f,
                "Chance (0–1) that a Legendary+ enchant at the forge becomes a set piece when one fits the item. Drops and identify scrolls still use Epic Loot's Set Item Drop Chance.");
        }

        public static void TryPatch(Harmony harmony)
        {
            Type lootRoller = AccessTools.TypeByName("EpicLoot.LootRoller");
            _rollUnique = lootRoller == null
                ? null
                : AccessTools.Method(lootRoller, "RollUniqueInfo");

            Type configType = AccessTools.TypeByName("EpicLoot.Config.ELConfig");
            // The field is tried first, and the property is looked up only when no field has that
            // name.
            _setChanceMember = configType == null
                ? null
                : (MemberInfo)AccessTools.Field(configType, "SetItemDropChance")
                  ?? AccessTools.Property(configType, "SetItemDropChance");

            Type enchanting = AccessTools.TypeByName("EpicLoot.CraftingV2.EnchantingUIController");
            MethodInfo enchant = enchanting == null
                ? null
                : AccessTools.Method(enchanting, "EnchantItemAndReturnSuccessDialog");

            if (_rollUnique == null || _setChanceMember == null || enchant == null)
            {
                Plugin.Log.LogWarning("Forge set chance: Epic Loot methods not found; feature off.");
                return;
            }

            harmony.Patch(enchant,
                prefix: new HarmonyMethod(typeof(ForgeSetChance), nameof(BeginForgeEnchant)),
                finalizer: new HarmonyMethod(typeof(ForgeSetChance), nameof(EndForgeEnchant)));

            harmony.Patch(_rollUnique,
                prefix: new HarmonyMethod(typeof(ForgeSetChance), nameof(BeforeRollUnique)),
                finalizer: new HarmonyMethod(typeof(ForgeSetChance), nameof(AfterRollUnique)));

            Plugin.Log.LogInfo("Forge set chance: " + (ForgeChance.Value * 100f).ToString()
                + "% at forge (drops unchanged).");
        }

        private static void BeginForgeEnchant()
        {
            _forgeDepth++;
        }

        /// <summary>
        /// Finalizers run whether or not the enchant throws, so the depth always comes back down.
        /// Returning the exception lets it propagate unchanged.
        /// </summary>
        private static Exception EndForgeEnchant(Exception __exception)
        {
            if (_forgeDepth > 0)
                _forgeDepth--;
            return __exception;
        }

        private static void BeforeRollUnique()
        {
            if (!Enabled.Value || _forgeDepth <= 0 || _setChanceMember == null)
                return;
            object holder = GetMemberValue(_setChanceMember);
            if (holder == null)
                return;
            // Found through the holder's runtime type, so the holder's exact generic type never
            // has to be named.
            PropertyInfo valueProp = holder.GetType().GetProperty("Value");
            if (valueProp == null)
                return;
            // If Value is not a float, "as float?" yields null, and the finalizer then skips the
            // restore.
            _savedSetChance = valueProp.GetValue(holder) as float?;
            // Example: with a global chance of 0.1 and a forge chance of 0.25, this roll reads
            // 0.25, and after the finalizer the config reads 0.1 again.
            valueProp.SetValue(holder, ForgeChance.Value);
        }

        private static Exception AfterRollUnique(Exception __exception)
        {
            if (!_savedSetChance.HasValue || _setChanceMember == null)
                return __exception;
            try
            {
                object holder = GetMemberValue(_setChanceMember);
                if (holder == null)
                    return __exception;
                PropertyInfo valueProp = holder.GetType().GetProperty("Value");
                valueProp?.SetValue(holder, _savedSetChance.Value);
            }
            finally
            {
                // Cleared in finally, so a failed restore cannot leave a stale value behind for
                // the next roll.
                _savedSetChance = null;
            }
            return __exception;
        }

        private static object GetMemberValue(MemberInfo member)
        {
            if (member is FieldInfo field)
                return field.GetValue(null);
            if (member is PropertyInfo property)
                return property.GetValue(null);
            return null;
        }
    }
}
