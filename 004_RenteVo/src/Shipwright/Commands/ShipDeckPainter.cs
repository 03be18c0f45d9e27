using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// Paints test decks into a ship's mini-dimension: blocks are set at ship-local cells (local
/// origin = the dimension's spawn corner), shifted into the ship's sub-dimension.
/// </summary>
public static class ShipDeckPainter
{
    public const string MultiDeckPlankCode = "game:planks-oak-ud";

    /// <summary>Flat size x size deck of <paramref name="block"/> at local Y = <paramref name="localY"/>;
    /// returns the blocks written.</summary>
    public static int PaintDeck(EntityChunkyShip ship, Block block, int size, int localY = 0)
    {
        int placed = 0;
        for (int x = 0; x < size; x++)
            for (int z = 0; z < size; z++)
                placed += SetLocal(ship, block, x, localY, z);
        return placed;
    }

    /// <summary>7x7 oak-plank deck at local Y=0 and another at Y=3 with a 2x2 hatch over the pivot
    /// (cells 3..4 on X and Z). Returns 0 when the plank block is not registered.</summary>
    public static int PaintMultiDeckTestHull(ICoreServerAPI sapi, EntityChunkyShip ship)
    {
        Block planks = sapi.World.GetBlock(new AssetLocation(MultiDeckPlankCode));
        if (planks == null)
        {
            sapi.Logger.Warning("[Shipwright] PaintMultiDeckTestHull: block " + MultiDeckPlankCode + " is not registered.");
            return 0;
        }
        int placed = PaintDeck(ship, planks, 7);
        for (int x = 0; x < 7; x++)
            for (int z = 0; z < 7; z++)
                if (!(x is 3 or 4 && z is 3 or 4)) placed += SetLocal(ship, planks, x, 3, z);
        return placed;
    }

    private static int SetLocal(EntityChunkyShip ship, Block block, int x, int y, int z)
    {
        var pos = new Vintagestory.API.MathTools.BlockPos(x, y, z, 0);
        ship.Dimension.AdjustPosForSubDimension(pos);
        pos.SetDimension(1);
        ship.Dimension.SetBlock(block.Id, pos);
        return 1;
    }
}
