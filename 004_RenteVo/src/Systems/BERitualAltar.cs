using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace RenteVo.Systems
{
    /// <summary>The ritual an altar launches, as picked in its dialog (empty: the altar's default); saved and synced to clients.</summary>
    public class BERitualAltar : BlockEntity
    {
        public string SelectedRitualId { get; set; } = "";

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetString("selectedRitual", SelectedRitualId);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            SelectedRitualId = tree.GetString("selectedRitual", "");
        }
    }
}
