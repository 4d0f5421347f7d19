/*
 * Holds one creature reference in a static field shared across the program.
 */
namespace Pelsavex.EpicLootAdjustments
{
    internal static class DropContext
    {
        public static Character Creature;
    }
}
