using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>Block of an awakened oar fixture; rowing goes through the oar anchor and its seat.</summary>
    public class BlockFixtureOar : Block
    {
    }
}
