/*
 * Describes an apparatus recipe as public fields with defaults (enabled, "instantaneous"
 * initiation, 1000 ticks per item), plus a gas code-and-quantity pair whose quantity defaults to
 * 1.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace IndustrialStory
{
    public class ApparatusRecipe
    {
        public bool Enabled = true;
        public string code = "";
        public string device = "";
        public string initiationType = "instantaneous";
        public float requiredTemperature;
        public int ticksPerItem = 1000;

        public GasStack gasInput;
        public GasStack gasOutput;

        public JsonItemStack[] liquidInputs = new JsonItemStack[0];
        public JsonItemStack[] solidInputs = new JsonItemStack[0];
        public JsonItemStack endInput;

        public JsonItemStack product;
        public JsonItemStack solidByproduct;
        public JsonItemStack liquidByproduct;

        /// <summary>
        /// Yields every liquid input before every solid input and skips either array when it is
        /// null; endInput is not part of the sequence.
        /// </summary>
        public IEnumerable<JsonItemStack> AllInputs()
        {
            if (liquidInputs != null)
            {
                foreach (var s in liquidInputs) yield return s;
            }
            if (solidInputs != null)
            {
                foreach (var s in solidInputs) yield return s;
            }
        }

        /// <summary>
        /// Counts the same stacks that AllInputs yields, treating a null array as empty, e.g. two
        /// liquid inputs with null solid inputs gives 2.
        /// </summary>
        public int InputCount => (liquidInputs?.Length ?? 0) + (solidInputs?.Length ?? 0);
    }

    public class GasStack
    {
        public string Code = "";
        public int Quantity = 1;
    }
}
