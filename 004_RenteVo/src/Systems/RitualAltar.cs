using Vintagestory.API.Common;

namespace RenteVo.Systems
{
    /// <summary>The ritual altar block class the start registers; nothing calls members of its own.</summary>
    public class BlockRitualAltar : Block { }

    /// <summary>The ritual altar's block entity class the start registers.</summary>
    public class BERitualAltar : BlockEntity { }
}
