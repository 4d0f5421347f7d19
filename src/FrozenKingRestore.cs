/*
 * Removes Creature Level Control's postfix on ZoneSystem.SetupLocations so that the Deep North
 * boss room keeps its vanilla boss. Bind stores the Harmony instance used later. UnpatchCllc must
 * run after CLLC has applied its patches, because unpatching only affects patches that exist when
 * it is called.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace Pelsavex.EpicLootAdjustments
{
    internal static class FrozenKingRestore
    {
        internal static ConfigEntry<bool> Enable;
        private static Harmony _harmony;

        internal static void Bind(ConfigFile config, Harmony harmony)
        {
            _harmony = harmony;
            Enable = config.Bind(
                "Vanilla Frozen King",
                "Keep Frozen King in Deep North boss room",
                true,
                "Creature Level Control removes the vanilla Frozen King from DN_Bossroom. When true, that strip is undone so the last Deep North dungeon boss can spawn.");
        }

        internal static void UnpatchCllc()
        {
            if (Enable == null || !Enable.Value || _harmony == null)
                return;

            System.Reflection.MethodInfo setup = AccessTools.Method(typeof(ZoneSystem), "SetupLocations");
            if (setup == null)
            {
                Plugin.Log.LogWarning("Frozen King: ZoneSystem.SetupLocations not found.");
                return;
            }

            // Removes every postfix on SetupLocations owned by that Harmony ID, not only the one
            // that affects the boss room.
            _harmony.Unpatch(setup, HarmonyPatchType.Postfix, "org.bepinex.plugins.creaturelevelcontrol");
            Plugin.Log.LogInfo("Frozen King: stopped Creature Level Control from stripping DN_Bossroom.");
        }
    }
}
