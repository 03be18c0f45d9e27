using Vintagestory.API.Common;

namespace RenteVo.Totem
{
    /// <summary>Registered as "TotemChargeBar"; the charge bar itself comes from IdolItem's item damage display.</summary>
    public class CBehaviorTotemChargeBar : CollectibleBehavior
    {
        public CBehaviorTotemChargeBar(CollectibleObject collObj) : base(collObj) { }
    }
}
