/*
 * Hides Epic Loot's outdated-configuration prompt and declines the outdated files once, reaching
 * Epic Loot only through reflection by type name. TryPatch attaches prefixes that skip the
 * prompt's methods and a postfix on the version manager's refresh. Every hook funnels into
 * TryDeclineOutdatedConfigs, which shares the cached reflection handles and the one-shot flag, so
 * whichever hook fires first does the decline. The hooks read the setting on every call, so
 * turning it off lets Epic Loot's original methods run.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace Pelsavex.EpicLootAdjustments
{
    public static class OutdatedConfigHide
    {
        private const string VersionManagerTypeName = "EpicLoot.Config.ConfigVersionManager";
        private const string UpdatePromptTypeName = "EpicLoot.ConfigUpdatePrompt";

        /// <summary>
        /// These stay null when the manager type or the member is absent. A null decline handle
        /// makes every decline attempt a no-op, while a null property only skips the outdated
        /// check.
        /// </summary>
        private static MethodInfo _declineOutdated;
        private static PropertyInfo _hasOutdatedConfigs;
        /// <summary>
        /// Set only after a successful invoke, so skipped or failed attempts are retried by later
        /// hooks and at most one decline succeeds per process.
        /// </summary>
        private static bool _declinedOnce;

        public static ConfigEntry<bool> HideOutdatedConfigPrompt;

        public static void Bind(ConfigFile config)
        {
            HideOutdatedConfigPrompt = config.Bind(
                "Interface",
                "HideEpicLootOutdatedConfigPrompt",
                true,
                "Hide Epic Loot's main-menu \"Outdated Configs\" update prompt. Modpack JSON is left unchanged; declining is recorded so Epic Loot does not ask again until those files change in a future Epic Loot update.");
        }

        public static void TryPatch(Harmony harmony)
        {
            Type promptType = AccessTools.TypeByName(UpdatePromptTypeName);
            if (promptType == null)
            {
                Plugin.Log.LogInfo("EpicLoot ConfigUpdatePrompt was not found. Outdated config prompt hide is skipped.");
                return;
            }

            Type managerType = AccessTools.TypeByName(VersionManagerTypeName);
            if (managerType != null)
            {
                _declineOutdated = AccessTools.Method(managerType, "DeclineOutdatedConfigs");
                _hasOutdatedConfigs = AccessTools.Property(managerType, "HasOutdatedConfigs");
                MethodInfo refresh = AccessTools.Method(managerType, "RefreshUnmodifiedConfigs");
                if (refresh != null)
                {
                    // Declining right after the manager refreshes can settle the outdated files
                    // before any prompt method is reached.
                    harmony.Patch(refresh, postfix: new HarmonyMethod(typeof(OutdatedConfigHide), "AfterConfigVersionRefresh"));
                }
            }

            PatchPrefixReturnFalse(harmony, promptType, "ShouldPrompt", "BlockPrompt");
            PatchPrefixReturnFalse(harmony, promptType, "TryOpen", "BlockPrompt");
            PatchPrefixReturnFalse(harmony, promptType, "ShowConfigMessage", "BlockShowMessage");

            Plugin.Log.LogInfo(HideOutdatedConfigPrompt.Value
                ? "EpicLoot outdated config prompt is hidden."
                : "EpicLoot outdated config prompt is visible.");
        }

        public static void AfterConfigVersionRefresh()
        {
            TryDeclineOutdatedConfigs();
        }

        public static bool BlockPrompt(ref bool __result)
        {
            if (HideOutdatedConfigPrompt == null || !HideOutdatedConfigPrompt.Value)
            {
                return true;
            }

            TryDeclineOutdatedConfigs();
            // A Harmony prefix returning false skips the original, so this false result is what
            // the caller receives.
            __result = false;
            return false;
        }

        public static bool BlockShowMessage()
        {
            if (HideOutdatedConfigPrompt == null || !HideOutdatedConfigPrompt.Value)
            {
                return true;
            }

            TryDeclineOutdatedConfigs();
            return false;
        }

        private static void TryDeclineOutdatedConfigs()
        {
            // When HasOutdatedConfigs reads false, the method returns without setting the flag, so
            // a later refresh that finds outdated files still declines them. A missing or non-bool
            // property does not block the decline.
            if (_declinedOnce || HideOutdatedConfigPrompt == null || !HideOutdatedConfigPrompt.Value)
            {
                return;
            }

            if (_declineOutdated == null)
            {
                return;
            }

            try
            {
                if (_hasOutdatedConfigs != null)
                {
                    object value = _hasOutdatedConfigs.GetValue(null, null);
                    if (value is bool hasOutdated && !hasOutdated)
                    {
                        return;
                    }
                }

                _declineOutdated.Invoke(null, null);
                _declinedOnce = true;
                Plugin.Log.LogInfo("EpicLoot outdated config files were auto-declined (modpack configs unchanged).");
            }
            catch (Exception ex)
            {
                // A failure leaves _declinedOnce false, so the next hook tries again.
                Plugin.Log.LogWarning("Could not auto-decline EpicLoot outdated configs: " + ex.Message);
            }
        }

        /// <summary>
        /// Whether the original is skipped depends on the prefix passed in; this only resolves the
        /// method by name and attaches that prefix.
        /// </summary>
        private static void PatchPrefixReturnFalse(Harmony harmony, Type type, string methodName, string prefixName)
        {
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
