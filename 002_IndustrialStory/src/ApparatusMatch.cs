/*
 * Holds an apparatus recipe together with an integer array of slot bindings, both set once in the
 * constructor.
 */
using Vintagestory.API.Common;

namespace IndustrialStory
{
    public class ApparatusMatch
    {
        public ApparatusRecipe Recipe { get; }
        public int[] SlotBindings { get; }

        public ApparatusMatch(ApparatusRecipe recipe, int[] slotBindings)
        {
            Recipe = recipe;
            SlotBindings = slotBindings;
        }
    }
}
