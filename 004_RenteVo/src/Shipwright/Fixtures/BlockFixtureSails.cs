using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>Block of an awakened sails fixture; raising and lowering go through the sail anchor.</summary>
    public class BlockFixtureSails : Block
    {
    }
}
