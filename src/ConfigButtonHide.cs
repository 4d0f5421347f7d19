/*
 * Hides Epic Loot's quick-config buttons. It finds the broker type, caches reflection handles to
 * the broker's singleton and its three GameObject fields, then patches the broker. Prefixes stop
 * the broker's build and setup methods while hiding is on. A postfix on the broker's refresh and
 * on the game's Menu.Show deactivates any buttons that exist anyway. No patch is applied when no
 * broker type is loaded.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    /// <summary>
    /// Hides the QuickConfigBroker's pause and main menu buttons and its listPanel. The broker is resolved by
    /// full type name, so a missing QuickConfig is skipped without patching anything.
    /// </summary>
    public static class ConfigButtonHide
    {
        /// <summary>
        /// Tried in this order, and the first name found in any loaded assembly wins, so earlier
        /// names take precedence when several exist.
        /// </summary>
        private static readonly string[] BrokerTypeNames = new[]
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
        /// Gate that HideBrokerButtons checks before touching the cached fields. It is set only
        /// once the broker type has resolved.
        /// </summary>
        private static bool _quickConfigAvailable;

        public static ConfigEntry<bool> HideButton;

        public static void Bind(ConfigFile config)
        {
            HideButton = config.Bind("Interface", "HideEpicLootConfigButton", true,
                "Hide the Epic Loot / Mod Config button on the main menu and pause screen. The BepInEx config files still work.");
        }

        public static void TryPatch(Harmony harmony)
        {
            _brokerType = ResolveBrokerType();
            if (_brokerType == null)
            {
                Plugin.Log.LogInfo("EpicLoot Quick Config button was not found. Config button hide is skipped (no Menu.Update work).");
                return;
            }

            // Each field is looked up at both access levels. Any that is missing stays null, and
            // HideField then skips it.
            _instanceField = _brokerType.GetField("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            _pauseButtonField = _brokerType.GetField("pauseButton", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            _mainMenuButtonField = _brokerType.GetField("mainMenuButton", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            _listPanelField = _brokerType.GetField("listPanel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            _quickConfigAvailable = true;

            // Each prefix is applied only when its method exists, so a broker lacking one of these
            // methods still gets the other patches.
            PatchPrefix(harmony, _brokerType, "TryBuildButtons", nameof(SkipIfHidden));
            PatchPrefix(harmony, _brokerType, "EnsurePauseButton", nameof(SkipIfHidden));
            PatchPrefix(harmony, _brokerType, "OnMenuStart", nameof(SkipIfHidden));

            // Hide the buttons after the broker refreshes them and when the game shows the menu.
            MethodInfo refresh = FindMethod(_brokerType, "RefreshVisibility");
            if (refresh != null)
            {
                harmony.Patch(refresh,
                    postfix: new HarmonyMethod(typeof(ConfigButtonHide), nameof(HideBrokerButtons)));
            }

            MethodInfo show = AccessTools.Method(typeof(Menu), "Show");
            if (show != null)
            {
                harmony.Patch(show,
                    postfix: new HarmonyMethod(typeof(ConfigButtonHide), nameof(HideBrokerButtons)));
            }

            // Reports the setting at patch time only. The patches read the value on every call, so
            // later changes still take effect.
            Plugin.Log.LogInfo(HideButton.Value
                ? "EpicLoot pause-screen config button is hidden."
                : "EpicLoot pause-screen config button is visible.");
        }

        /// <summary>
        /// Prefix result: true runs the original and false skips it. With HideButton on the broker
        /// never builds its buttons; with it off or unbound the broker runs unchanged.
        /// </summary>
        public static bool SkipIfHidden()
        {
            return HideButton == null || !HideButton.Value;
        }

        public static void HideBrokerButtons()
        {
            // The setting is read on every call. Turning hiding off stops further deactivation but
            // does not reactivate buttons hidden earlier.
            if (!_quickConfigAvailable || HideButton == null || !HideButton.Value)
            {
                return;
            }

            // Static singleton read with a null target. If the broker has not been created yet,
            // there is nothing to hide.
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
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < BrokerTypeNames.Length; i++)
            {
                string name = BrokerTypeNames[i];
                for (int a = 0; a < assemblies.Length; a++)
                {
                    // Passing false makes GetType return null for a missing type instead of
                    // throwing, so the search simply moves on.
                    Type t = assemblies[a].GetType(name, false);
                    if (t != null)
                    {
                        return t;
                    }
                }
            }

            return null;
        }

        private static void HideField(FieldInfo field, object instance)
        {
            GameObject obj = field?.GetValue(instance) as GameObject;
            // The activeSelf check avoids calling SetActive on objects that are already off. A
            // field holding something other than a GameObject is skipped.
            if (obj != null && obj.activeSelf)
            {
                obj.SetActive(false);
            }
        }

        private static void PatchPrefix(Harmony harmony, Type type, string methodName, string prefix)
        {
            MethodInfo method = FindMethod(type, methodName);
            if (method == null)
            {
                return;
            }

            harmony.Patch(method,
                prefix: new HarmonyMethod(typeof(ConfigButtonHide), prefix));
        }

        /// <summary>
        /// Returns the first declared method with the name. DeclaredOnly excludes inherited
        /// members, and overloads are not told apart.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string methodName)
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                                 BindingFlags.Static | BindingFlags.DeclaredOnly;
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
