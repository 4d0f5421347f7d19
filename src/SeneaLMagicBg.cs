/*
 * Keeps the loot mod's magic-item rarity background showing in inventory slots when the UI mod
 * redraws them. TryPatch finds the UI mod's slot type by name; without it, it logs the skip and
 * returns. Otherwise a postfix on the slot's update turns the slot's background on for a magic
 * item and off for any other, asking the loot mod whether the item is magic.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    public static class SeneaLMagicBg
    {
        private static FieldInfo _backgroundField;
        private static MethodInfo _isMagic;

        public static void TryPatch(Harmony harmony)
        {
            Type slot = AccessTools.TypeByName("SeneaLUI.InventorySlot");
            MethodInfo update = slot == null ? null : AccessTools.Method(slot, "UpdateSlot");
            if (update == null)
            {
                Plugin.Log.LogInfo("SeneaL UI was not found. Magic item slot background fix is skipped.");
                return;
            }

            _backgroundField = AccessTools.Field(slot, "magicBackground");
            Type itemData = AccessTools.TypeByName("EpicLoot.ItemDataExtensions");
            _isMagic = itemData == null ? null : AccessTools.Method(itemData, "IsMagic", new[] { typeof(ItemDrop.ItemData) });
            harmony.Patch(update, postfix: new HarmonyMethod(typeof(SeneaLMagicBg), nameof(AfterUpdateSlot)));
            Plugin.Log.LogInfo("SeneaL UI inventory slots show the magic item rarity background.");
        }

        public static void AfterUpdateSlot(object __instance, ItemDrop.ItemData item)
        {
            GameObject background = _backgroundField?.GetValue(__instance) as GameObject;
            if (background == null)
                return;
            background.SetActive(item != null && _isMagic != null && _isMagic.Invoke(null, new object[] { item }) is bool magic && magic);
        }
    }
}
