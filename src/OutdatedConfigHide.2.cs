/*
 * Hides EpicLoot's outdated-config prompt with Harmony patches that are found by type and method
 * name at runtime, and calls EpicLoot's decline method at most once per session. Bind must run
 * before TryPatch, because TryPatch reads the config value for its log line. TryPatch stores
 * reflection handles for the decline method and the HasOutdatedConfigs property, adds a postfix to
 * the version refresh and prefixes three prompt methods. Every patch leads into
 * TryDeclineOutdatedConfigs, which marks the decline as done only after the call succeeds.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace Pelsavex.EpicLootAdjustments
{
    /// <summary>
    /// Hides EpicLoot's main-menu outdated-config prompt and declines the outdated configs once.
    /// </summary>
    public static class OutdatedConfigHide
    {
        private const string VersionManagerTypeName = "EpicLoot.Config.ConfigVersionManager";
        private const string UpdatePromptTypeName = "EpicLoot.ConfigUpdatePrompt";

        /// <summary>
        /// Stays null when EpicLoot lacks the version manager or the member, and
        /// TryDeclineOutdatedConfigs then does nothing.
        /// </summary>
        private static MethodInfo _declineOutdated;
        private static PropertyInfo _hasOutdatedConfigs;
        /// <summary>
        /// Set only after Invoke returns, so a failed attempt is retried on the next refresh or
        /// prompt.
        /// </summary>
        private static bool _declinedOnce;

        public static ConfigEntry<bool> HideOutdatedConfigPrompt;

        public static void Bind(ConfigFile config)
        {
            HideOutdatedConfigPrompt = config.Bind(
                "Interface",
                "HideEpicLootOutdatedConfigPrompt",
                true,
                "Hide Epic Loot's main-menu \"Outdated Configs\" update prompt. Modpack JSON is left " +
                "unchanged; declining is recorded so Epic Loot does not ask again until those files change " +
                "in a future Epic Loot update.");
        }

        /// <summary>
        /// If the prompt type is missing, the method returns before looking up the version manager.
        /// In that case neither the refresh postfix nor the decline handles are set.
        /// </summary>
        public static void TryPatch(Harmony harmony)
        {
            Type promptType = AccessTools.TypeByName(UpdatePromptTypeName);
            if (promptType == null)
            {
                Plugin.Log.LogInfo("EpicLoot ConfigUpdatePrompt was not found. Outdated config prompt hide is skipped.");
                return;
            }

            Type versionType = AccessTools.TypeByName(VersionManagerTypeName);
            if (versionType != null)
            {
                _declineOutdated = AccessTools.Method(versionType, "DeclineOutdatedConfigs");
                _hasOutdatedConfigs = AccessTools.Property(versionType, "HasOutdatedConfigs");

                MethodInfo refresh = AccessTools.Method(versionType, "RefreshUnmodifiedConfigs");
                if (refresh != null)
                {
                    harmony.Patch(
                        refresh,
                        postfix: new HarmonyMethod(typeof(OutdatedConfigHide), nameof(AfterConfigVersionRefresh)));
                }
            }

            // A missing method only logs a warning, and the remaining methods are still patched.
            // BlockPrompt writes to __result, so it fits only methods that return bool.
            PatchPrefixReturnFalse(harmony, promptType, "ShouldPrompt", nameof(BlockPrompt));
            PatchPrefixReturnFalse(harmony, promptType, "TryOpen", nameof(BlockPrompt));
            PatchPrefixReturnFalse(harmony, promptType, "ShowConfigMessage", nameof(BlockShowMessage));

            Plugin.Log.LogInfo(HideOutdatedConfigPrompt.Value
                               ? "EpicLoot outdated config prompt is hidden."
                               : "EpicLoot outdated config prompt is visible.");
        }

        public static void AfterConfigVersionRefresh() => TryDeclineOutdatedConfigs();

        /// <summary>
        /// Returning false from a Harmony prefix skips the original method, and __result = false
        /// makes the caller see that no prompt is needed. When the setting is off or not yet bound,
        /// the original runs.
        /// </summary>
        public static bool BlockPrompt(ref bool __result)
        {
            if (HideOutdatedConfigPrompt == null || !HideOutdatedConfigPrompt.Value)
                return true;

            TryDeclineOutdatedConfigs();
            __result = false;
            return false;
        }

        public static bool BlockShowMessage()
        {
            if (HideOutdatedConfigPrompt == null || !HideOutdatedConfigPrompt.Value)
                return true;

            TryDeclineOutdatedConfigs();
            return false;
        }

        /// <summary>
        /// Invoke(null, null) and GetValue(null, null) only work on static members. Anything they
        /// throw, including a failure inside the decline method, is logged by the catch below.
        /// </summary>
        private static void TryDeclineOutdatedConfigs()
        {
            if (_declinedOnce)
                return;

            if (HideOutdatedConfigPrompt == null || !HideOutdatedConfigPrompt.Value)
                return;

            if (_declineOutdated == null)
                return;

            try
            {
                if (_hasOutdatedConfigs != null)
                {
                    object outdated = _hasOutdatedConfigs.GetValue(null, null);
                    // Only a definite false skips the decline. A null or non-bool value still
                    // leads to the decline call.
                    if (outdated is bool && !(bool)outdated)
                        return;
                }

                _declineOutdated.Invoke(null, null);
                _declinedOnce = true;
                Plugin.Log.LogInfo("EpicLoot outdated config files were auto-declined (modpack configs unchanged).");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not auto-decline EpicLoot outdated configs: " + ex.Message);
            }
        }

        private static void PatchPrefixReturnFalse(
            Harmony harmony,
            Type type,
            string methodName,
            string prefixName)
        {
            // The method is looked up by name only, and a missing method means that prompt path is
            // left unpatched.
            MethodInfo method = AccessTools.Method(type, methodName);
            if (method == null)
            {
                Plugin.Log.LogWarning("EpicLoot method " + methodName + " was not found for outdated config hide.");
                return;
            }

            harmony.Patch(method, prefix: new HarmonyMethod(typeof(OutdatedConfigHide), prefixName));
        }
    }
}
