// Stand-in for the archery mod's quiver slot: only the types, fields and methods the plug-in
// reaches by name, each with a small real body. Not the archery mod itself.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BetterArchery
{
    public static class Patches
    {
        public static string QuiverSlotName = "quiver";

        /// <summary>Puts a quiver into the player's quiver slot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EquipItemPostfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (!Common.CustomSlotCreator.customSlotItemData.TryGetValue(__instance, out var slots))
                Common.CustomSlotCreator.customSlotItemData[__instance] = slots = new Dictionary<string, ItemDrop.ItemData>();
            slots[QuiverSlotName] = item;
            item.m_equipped = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UnequipItemPostfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (Common.CustomSlotCreator.customSlotItemData.TryGetValue(__instance, out var slots))
                slots.Remove(QuiverSlotName);
            item.m_equipped = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SyncQuiverFromZdo() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InventoryLoadPostfix() { }
    }
}

namespace Common
{
    public static class CustomSlotCreator
    {
        public static readonly Dictionary<Humanoid, Dictionary<string, ItemDrop.ItemData>> customSlotItemData =
            new Dictionary<Humanoid, Dictionary<string, ItemDrop.ItemData>>();

        public static ItemDrop.ItemData GetSlotItem(Humanoid humanoid, string slotName) =>
            customSlotItemData.TryGetValue(humanoid, out var slots) && slots.TryGetValue(slotName, out var item) ? item : null;
    }
}
