// Stand-in for the UI mod's inventory slot: only the fields and methods the plug-in reaches by
// name, each with a small real body. Not the UI mod itself.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SeneaLUI
{
    public class InventorySlot
    {
        public GameObject magicBackground = new GameObject("MagicBackground");
        public ItemDrop.ItemData item;

        /// <summary>Redraws the slot with its own frame, which hides the loot mod's rarity background.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSlot(ItemDrop.ItemData item)
        {
            this.item = item;
            magicBackground.SetActive(false);
        }
    }
}
