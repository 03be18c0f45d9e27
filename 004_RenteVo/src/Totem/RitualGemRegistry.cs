using Vintagestory.API.Common;

namespace RenteVo.Totem;

/// <summary>
/// Tells which held stacks count as ritual gems: cut or rough gems ("gem-{type}-..."), crystals
/// (quartz and crystal items) and chiseled stone (a chiseled block, typed by its first material).
/// </summary>
public static class RitualGemRegistry
{
    public static RitualGemIdentity? Identify(ItemStack stack)
    {
        string path = stack?.Collectible?.Code?.Path;
        if (string.IsNullOrEmpty(path)) return null;
        string[] parts = path.Split('-');
        if (parts[0] == "gem" && parts.Length > 1) return new RitualGemIdentity(RitualGemCategory.Gemstone, parts[1]);
        if (parts[0].Contains("quartz") || parts[0].Contains("crystal")) return new RitualGemIdentity(RitualGemCategory.Crystal, path);
        if (parts[0] == "chiseledblock" || parts[0] == "microblock")
        {
            int[] materials = (stack.Attributes?["materials"] as Vintagestory.API.Datastructures.IntArrayAttribute)?.value;
            return new RitualGemIdentity(RitualGemCategory.ChiseledStone, materials != null && materials.Length > 0 ? materials[0].ToString() : path);
        }
        return null;
    }
}
