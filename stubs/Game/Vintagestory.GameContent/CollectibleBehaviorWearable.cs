// Plain stand-in for the game's wearable (clothing) behaviour: dress type and warmth from the
// item's attributes ("clothescategory", "warmth"), condition 0..1 in the stack's attributes.
using System;
using System.Globalization;
using System.Text;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class CollectibleBehaviorWearable : CollectibleBehavior
    {
        public CollectibleBehaviorWearable(CollectibleObject collObj) : base(collObj) { }

        public EnumCharacterDressType GetDressType(ItemSlot inSlot) => Enum.Parse<EnumCharacterDressType>(collObj.Attributes["clothescategory"].AsString(), true);
        public bool IsArmorType(ItemSlot inSlot) => GetDressType(inSlot) is EnumCharacterDressType.ArmorHead or EnumCharacterDressType.ArmorBody or EnumCharacterDressType.ArmorLegs;
        public float GetMaxWarmth(ItemSlot inSlot) => collObj.Attributes?["warmth"].AsFloat() ?? 0;
        float Condition(ItemSlot inSlot) => inSlot.Itemstack?.Attributes.GetFloat("condition", 1) ?? 1;
        /// <summary>Full warmth down to half condition, then falling with it.</summary>
        public float GetWarmth(ItemSlot inSlot) => Math.Min(GetMaxWarmth(inSlot), Condition(inSlot) * 2 * GetMaxWarmth(inSlot));

        public void ChangeCondition(ItemSlot inSlot, float changeVal)
        {
            inSlot.Itemstack.Attributes.SetFloat("condition", Math.Clamp(Condition(inSlot) + changeVal, 0, 1));
            inSlot.MarkDirty();
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            dsc.AppendLine(string.Format(CultureInfo.InvariantCulture, "Condition: {0:0}%", Condition(inSlot) * 100));
            dsc.AppendLine(string.Format(CultureInfo.InvariantCulture, "Warmth: +{0:0.#}°C", GetWarmth(inSlot)));
        }
    }
}
