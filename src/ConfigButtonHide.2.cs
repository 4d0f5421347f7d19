/*
 * Hides a config button that the loot mod builds on the main menu and pause screen, working only
 * through reflection on a broker type found by name. TryPatch resolves that type and caches its
 * static Instance field and three instance fields. It then installs prefixes that skip the
 * broker's button-building methods while hiding is on, and postfixes on RefreshVisibility and
 * Menu.Show that deactivate any button objects already built. When no broker type exists, nothing
 * is patched and HideBrokerButtons returns at once.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    public static class ConfigButtonHide
    {
        /// <summary>
        /// Tried in this order; the first name found in any loaded assembly is used, ahead of later
        /// names.
        /// </summary>
        private static readonly string[] BrokerTypeNames =
        {
            "Common.QuickConfigBroker",
            "EpicLoot.QuickConfigBroker",
            "EpicLoot.Common.QuickConfigBroker"
        };
        private static Type _brokerType;
        private static FieldInfo _instanceField;
        private static FieldInfo _pauseButtonField;
        private static FieldInfo _mainMenuButtonField;
        private static FieldInfo _listPanelField;
        /// <summary>
        /// Set only after the broker type resolves; HideBrokerButtons checks it first, so it does
        /// nothing when patching was skipped.
        /// </summary>
        private static bool _quickConfigAvailable;

        public static ConfigEntry<bool> HideButton;

        public static void Bind(ConfigFile config)
        {
            HideButton = config.Bind(
                "Interface",
                "HideEpicLootConfigButton",
                true,
                "Hide the Epic Loot / Mod Config button on the main menu and pause screen. The BepInEx config files still work.");
        }

        // EpicLoot types are not referenced at compile time; every access is by reflection.
        public static void TryPatch(Harmony harmony)
        {
            _brokerType = ResolveBrokerType();
            if (_brokerType == null)
            {
                Plugin.Log.LogInfo("EpicLoot Quick Config button was not found. Config button hide is skipped (no Menu.Update work).");
                return;
            }

            // Any of these can be null if the broker lacks that member; HideBrokerButtons and
            // HideField handle each one being missing on its own.
            _instanceField = _brokerType.GetField("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            _pauseButtonField = _brokerType.GetField("pauseButton", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            _mainMenuButtonField = _brokerType.GetField("mainMenuButton", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            _listPanelField = _brokerType.GetField("listPanel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            _quickConfigAvailable = true;

            // Each prefix is installed only if its target method exists, so a broker that lacks
            // one of them still gets the rest.
            PatchPrefix(harmony, _brokerType, "TryBuildButtons", nameof(SkipIfHidden));
            PatchPrefix(harmony, _brokerType, "EnsurePauseButton", nameof(SkipIfHidden));
            PatchPrefix(harmony, _brokerType, "OnMenuStart", nameof(SkipIfHidden));

            MethodInfo refreshVisibility = FindMethod(_brokerType, "RefreshVisibility");
            if (refreshVisibility != null)
            {
                harmony.Patch(refreshVisibility, postfix: new HarmonyMethod(typeof(ConfigButtonHide), nameof(HideBrokerButtons)));
            }

            MethodInfo show = AccessTools.Method(typeof(Menu), nameof(Menu.Show));
            if (show != null)
            {
                harmony.Patch(show, postfix: new HarmonyMethod(typeof(ConfigButtonHide), nameof(HideBrokerButtons)));
            }

            Plugin.Log.LogInfo(HideButton.Value
                ? "EpicLoot pause-screen config button is hidden."
                : "EpicLoot pause-screen config button is visible.");
        }

        /// <summary>
        /// Harmony prefix: false skips the original method. The setting is read on each call, so
        /// turning hiding off lets later builds run normally.
        /// </summary>
        public static bool SkipIfHidden()
        {
            return HideButton == null || !HideButton.Value;
        }

        /// <summary>
        /// Runs after both RefreshVisibility and Menu.Show, so a button the broker re-enabled is
        /// switched off again. It needs a live broker Instance; until one exists it returns without
        /// effect.
        /// </summary>
        public static void HideBrokerButtons()
        {
            if (!_quickConfigAvailable || HideButton == null || !HideButton.Value) return;

            object instance = _instanceField?.GetValue(null);
            if (instance == null) return;

            HideField(_pauseButtonField, instance);
            HideField(_mainMenuButtonField, instance);
            HideField(_listPanelField, instance);
        }

        private static Type ResolveBrokerType()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (string name in BrokerTypeNames)
            {
                foreach (Assembly assembly in assemblies)
                {
                    Type found = assembly.GetType(name, false);
                    if (found != null) return found;
                }
            }

            return null;
        }

        /// <summary>
        /// A field holding null or anything other than a GameObject is left alone, and a button
        /// that is already inactive is not touched.
        /// </summary>
        private static void HideField(FieldInfo field, object instance)
        {
            GameObject button = field?.GetValue(instance) as GameObject;
            if (button != null && button.activeSelf)
            {
                button.SetActive(false);
            }
        }

        private static void PatchPrefix(Harmony harmony, Type type, string methodName, string prefix)
        {
            MethodInfo target = FindMethod(type, methodName);
            if (target == null) return;

            harmony.Patch(target, prefix: new HarmonyMethod(typeof(ConfigButtonHide), prefix));
        }

        /// <summary>
        /// Returns the first method with that name declared on the type itself; further overloads
        /// and inherited methods are not considered.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string methodName)
        {
            foreach (MethodInfo method in type.GetMethods(
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (method.Name == methodName) return method;
            }

            return null;
        }
    }
}
