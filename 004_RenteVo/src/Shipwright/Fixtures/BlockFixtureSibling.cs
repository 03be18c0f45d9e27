using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>Block of an non-anchor cell of an awakened fixture; its block entity points at the anchor.</summary>
    public class BlockFixtureSibling : Block
    {
    }
}
