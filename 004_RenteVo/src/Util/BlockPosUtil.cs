/*
 * Packs block coordinates into one long key: x in bits 31–51, y in bits 21–30, z in bits 0–20.
 */
using Vintagestory.API.MathTools;

namespace RenteVo.Util;

public static class BlockPosUtil
{
    private const long MaskX = 0x1FFFFF;
    private const long MaskY = 0x3FF;
    private const long MaskZ = 0x1FFFFF;
    private const int ShiftX = 31;
    private const int ShiftY = 21;

    public static long PackBlockPos(int x, int y, int z)
    {
        // Masking keeps only the low bits, so x and x + 2^21 pack to the same value.
        long cx = (x & MaskX) << ShiftX;
        long cy = (y & MaskY) << ShiftY;
        long cz = z & MaskZ;

        return cx | cy | cz;
    }

    public static long PackBlockPos(BlockPos pos) => PackBlockPos(pos.X, pos.Y, pos.Z);
}
