/*
 * Hides the Epic Loot quick-config buttons by reaching a broker type from another mod only through
 * reflection and Harmony patches. Bind must run before TryPatch. TryPatch resolves the broker
 * type, caches its Instance field and three GameObject fields in static state, and patches only
 * when the type is found. Prefixes on the broker's build and menu-start methods skip them while
 * hiding is on. Postfixes on RefreshVisibility and Menu.Show call HideBrokerButtons, which
 * deactivates whatever GameObjects those cached fields hold. The setting is read on each call, so
 * toggling it changes behavior without patching again.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    // Hides the Epic Loot / Mod Config buttons from the main menu and pause screen.
    public static class ConfigButtonHide
    {
        // Resolving the type at runtime (instead of a hard reference)
        // is what makes the plugin survive a missing or renamed dependency.
        private static readonly string[] BrokerTypeNames =
        {
            "Common.QuickConfigBroker",
            "EpicLoot.QuickConfigBroker",
            "EpicLoot.Common.QuickConfigBroker",
        };

        /// <summary>
        /// TryPatch sets _brokerType and the FieldInfos once. Any FieldInfo stays null when the
        /// broker lacks that field, and every reader allows for that.
        /// </summary>
        private static Type _brokerType;
        private static FieldInfo _instanceField;
        private static FieldInfo _pauseButtonField;
        private static FieldInfo _mainMenuButtonField;
        private static FieldInfo _listPanelField;
        /// <summary>
        /// Stops HideBrokerButtons from running before TryPatch has found the broker type and
        /// filled the cached fields.
        /// </summary>
        private static bool _quickConfigAvailable;

        public static ConfigEntry<bool> HideButton;

        public static void Bind(ConfigFile config)
        {
            // Defaults to true, so the buttons are hidden unless the user opts out. TryPatch and
            // both patch methods read this entry, so Bind has to run first.
            HideButton = config.Bind(
                "Interface", "HideEpicLootConfigButton", true,
                "Hide the Epic Loot / Mod Config button on the main menu and pause screen. " +
                "The BepInEx config files still work.");
        }

        public static void TryPatch(Harmony harmony)
        {
            _brokerType = ResolveBrokerType();
            if (_brokerType == null)
            {
                Plugin.Log.LogInfo("EpicLoot Quick Config button was not found. " +
                    "Config button hide is skipped (no Menu.Update work).");
                return;
            }

            // Instance is looked up as a static field and the button fields as instance fields.
            // GetField returns null for a missing name instead of throwing, which
            // HideBrokerButtons and HideField allow for.
            _instanceField = _brokerType.GetField("Instance",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            _pauseButtonField = _brokerType.GetField("pauseButton",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            _mainMenuButtonField = _brokerType.GetField("mainMenuButton",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            _listPanelField = _brokerType.GetField("listPanel",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            _quickConfigAvailable = true;

            // Work while the broker builds/refreshes, before OnMenuStart shows it.
            PatchPrefix(harmony, _brokerType, "TryBuildButtons", nameof(SkipIfHidden));
            PatchPrefix(harmony, _brokerType, "EnsurePauseButton", nameof(SkipIfHidden));
            PatchPrefix(harmony, _brokerType, "OnMenuStart", nameof(SkipIfHidden));

            // Final say: runs after the refresh has activated the buttons.
            MethodInfo refreshVisibility = FindMethod(_brokerType, "RefreshVisibility");
            if (refreshVisibility != null)
            {
                harmony.Patch(refreshVisibility,
                    postfix: new HarmonyMethod(typeof(ConfigButtonHide), nameof(HideBrokerButtons)));
            }

            // Also tidy every time the game shows a Menu (including the pause screen).
            MethodInfo menuShow = AccessTools.Method(typeof(Menu), "Show");
            if (menuShow != null)
            {
                harmony.Patch(menuShow,
                    postfix: new HarmonyMethod(typeof(ConfigButtonHide), nameof(HideBrokerButtons)));
            }

            // HideButton.Value is read here without a null check, so this relies on Bind having
            // run.
            Plugin.Log.LogInfo(HideButton.Value
                ? "EpicLoot pause-screen config button is hidden."
                : "EpicLoot pause-screen config button is visible.");
        }

        // Harmony prefix signature: runs original unless it returns false.
        // Returning false skips the broker's method while the button is hidden.
        public static bool SkipIfHidden()
        {
            // A null entry means Bind has not run; the original method is then allowed to run
            // rather than being suppressed.
            return HideButton == null || !HideButton.Value;
        }

        // Postfix on RefreshVisibility / Menu.Show - re-hides buttons if EpicLoot re-activates them.
        public static void HideBrokerButtons()
        {
            if (!_quickConfigAvailable || HideButton == null || !HideButton.Value)
            {
                return;
            }

            // The static Instance field is read again on each call, so a broker created or
            // replaced later is still reached. A null instance means there is nothing to hide yet.
            object instance = _instanceField?.GetValue(null);
            if (instance == null)
            {
                return;
            }

            HideField(_pauseButtonField, instance);
            HideField(_mainMenuButtonField, instance);
            HideField(_listPanelField, instance);
        }

        private static Type ResolveBrokerType()
        {
            // Each candidate name is tried against every assembly loaded right now before moving
            // to the next name, so list order decides which name wins. Assemblies loaded after
            // this call are not searched.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (string typeName in BrokerTypeNames)
            {
                foreach (Assembly assembly in assemblies)
                {
                    // throwOnError false makes a miss return null instead of raising
                    // TypeLoadException.
                    Type type = assembly.GetType(typeName, throwOnError: false);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }

            return null;
        }

        private static void HideField(FieldInfo field, object instance)
        {
            // After the pattern match, go != null uses Unity's overloaded comparison, which also
            // rejects destroyed objects. A null FieldInfo or a value that is not a GameObject is
            // ignored. The activeSelf check avoids calling SetActive on an object that is already
            // hidden.
            if (field?.GetValue(instance) is GameObject go && go != null && go.activeSelf)
            {
                go.SetActive(false);
            }
        }

        private static void PatchPrefix(Harmony harmony, Type type, string methodName, string prefix)
        {
            MethodInfo method = FindMethod(type, methodName);
            // A missing method is skipped silently, so each prefix is applied only when the broker
            // declares that name.
            if (method == null)
            {
                return;
            }

            harmony.Patch(method,
                prefix: new HarmonyMethod(typeof(ConfigButtonHide), prefix));
        }

        private static MethodInfo FindMethod(Type type, string methodName)
        {
            // DeclaredOnly limits the search to methods declared on the broker itself, not
            // inherited ones. The first method with a matching name is returned, so when there are
            // overloads the reflection order picks one.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static |
                BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (MethodInfo method in type.GetMethods(flags))
            {
                if (method.Name == methodName)
                {
                    return method;
                }
            }

            return null;
        }
    }
}
