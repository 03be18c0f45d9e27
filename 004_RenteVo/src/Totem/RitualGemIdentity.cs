namespace RenteVo.Totem;

/// <summary>A ritual gem's kind and exact type (e.g. Gemstone "diamond"); equal when both match.</summary>
public readonly record struct RitualGemIdentity(RitualGemCategory Category, string SpecificType)
{
    public override string ToString() => SpecificType + " (" + Category + ")";
}
