using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>Block of an awakened wheel fixture; manning it goes through the dormant-multiblock behaviour and the wheel anchor.</summary>
    public class BlockFixtureWheel : Block
    {
    }
}
