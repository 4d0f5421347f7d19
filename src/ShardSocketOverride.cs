/*
 * Loosens the loot add-on's shard socketing checks while AllowAnyShardInSlot is on. TryPatch finds
 * the socket manager by type name and attaches a prefix to its matching-effect check and a postfix
 * to CanSocket and CanCoexist. Any of these that is missing, does not return bool, or fails to
 * patch is logged and skipped. The postfix turns a rejection into success only when its reason
 * starts with the conflict prefix. Both patches read the option on every call, so toggling it
 * needs no re-patching.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace Pelsavex.EpicLootAdjustments
{
    /// <summary>
    /// Optional override for Epic Loot's exclusive-rune slot checks. Epic Loot's AllowMatchingItemEffect
    /// rejects imbues and effect shards when an existing enchant occupies an exclusive effect family,
    /// even into a free slot. Empty-slot, item-type, and unique-duplicate rules stay in Epic Loot.
    /// </summary>
    public static class ShardSocketOverride
    {
        private const string SocketManagerTypeName = "EpicLoot.ShardStones.ShardSocketManager";
        /// <summary>
        /// Localization token prefix that identifies a conflict rejection; any other failure reason
        /// is left intact.
        /// </summary>
        private const string ConflictReasonPrefix = "$mod_epicloot_socket_conflict";

        public static ConfigEntry<bool> AllowAnyShardInSlot;

        /// <summary>
        /// Must run before TryPatch, which reads AllowAnyShardInSlot.Value for its log line.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            AllowAnyShardInSlot = config.Bind("Shards", "AllowAnyShardInSlot", true,
                "Allow socketing a shard even when an existing enchant is in the same exclusive "
                + "effect family (for example Imbue Lightning on a weapon that already has Physical "
                + "Damage Dealt). Does not allow two copies of the same shardstone. Unique/boss "
                + "exclusivity, item-type rules, and empty-slot checks are unchanged.");
        }

        public static void TryPatch(Harmony harmony)
        {
            Type manager = AccessTools.TypeByName(SocketManagerTypeName);
            if (manager == null)
            {
                Plugin.Log.LogInfo("EpicLoot ShardSocketManager was not found. Shard slot override is skipped.");
                return;
            }

            PatchAllowMatching(harmony, manager);
            PatchSocketResult(harmony, manager, "CanSocket");
            PatchSocketResult(harmony, manager, "CanCoexist");

            Plugin.Log.LogInfo(AllowAnyShardInSlot.Value
                ? "EpicLoot shard slots ignore exclusive-effect conflicts with existing enchants."
                : "EpicLoot shard exclusive-effect rules are unchanged.");
        }

        public static bool ForceAllowMatching(ref bool __result)
        {
            // Returning true lets the original check run; returning false skips it and keeps the
            // forced true result.
            if (!Enabled()) { return true; }
            __result = true;
            return false;
        }

        /// <summary>
        /// Harmony binds reason by parameter name, so the patched methods need a by-reference
        /// string parameter called reason; assigning it here changes what the caller sees.
        /// </summary>
        public static void AfterSocketCheck(ref bool __result, ref string reason)
        {
            // Successful checks and a disabled option return untouched, so only failures are
            // examined.
            if (__result || !Enabled()) { return; }
            if (string.IsNullOrEmpty(reason)) { return; }
            // An ordinal prefix match, so the conflict token followed by any suffix still counts;
            // the reason is cleared along with the override.
            if (reason.StartsWith(ConflictReasonPrefix, StringComparison.Ordinal))
            {
                __result = true;
                reason = null;
            }
        }

        private static bool Enabled()
        {
            return AllowAnyShardInSlot != null && AllowAnyShardInSlot.Value;
        }

        private static void PatchAllowMatching(Harmony harmony, Type manager)
        {
            MethodInfo allow = AccessTools.Method(manager, "AllowMatchingItemEffect");
            // The return-type check matters because the prefix writes a bool result.
            if (allow == null || allow.ReturnType != typeof(bool))
            {
                Plugin.Log.LogWarning("EpicLoot AllowMatchingItemEffect was not found.");
                return;
            }
            HarmonyMethod prefix = new HarmonyMethod(typeof(ShardSocketOverride), nameof(ForceAllowMatching));
            try
            {
                harmony.Patch(allow, prefix: prefix);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not patch EpicLoot AllowMatchingItemEffect: " + e.Message);
            }
        }

        private static void PatchSocketResult(Harmony harmony, Type manager, string methodName)
        {
            MethodInfo method = AccessTools.Method(manager, methodName);
            if (method == null || method.ReturnType != typeof(bool))
            {
                Plugin.Log.LogWarning("EpicLoot " + methodName + " was not found for shard slot override.");
                return;
            }
            HarmonyMethod postfix = new HarmonyMethod(typeof(ShardSocketOverride), nameof(AfterSocketCheck));
            try
            {
                harmony.Patch(method, postfix: postfix);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not patch EpicLoot " + methodName + ": " + e.Message);
            }
        }
    }
}
