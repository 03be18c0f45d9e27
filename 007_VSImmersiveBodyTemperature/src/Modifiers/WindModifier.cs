/*
 * Computes wind cooling for an entity outdoors. The wind speed at its block, minus a 0.15
 * threshold, is scaled down by any shelter found upwind within 5 blocks. The result is mapped to 0
 * to 5 degrees of cooling, tripled when windchill is active and halved under VanillaCold. It also
 * sets the shared windchill FeelsWind flag. Swimming, indoor positions and calm wind all produce
 * zero.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using VS_ImmersiveBodyTemperature;
using VS_ImmersiveBodyTemperature.Modifiers;

namespace VS_ImmersiveBodyTemperature.Modifiers;

public class WindModifier(
    Entity entity,
    BodyTemperatureParameters options,
    ICachingBlockAccessor blockAccess
) : TemperatureModifier(entity, options)
{
    protected override ushort Interval => 3;

    protected override string Name => "modifier-wind";

    private readonly ICachingBlockAccessor _blockAccess = blockAccess;

    protected override void InternalCalculate()
    {
        // Invalid parameters?
        if (_blockAccess == null || Entity.Pos?.AsBlockPos == null)
        {
            return;
        }

        Vec3d wind = _blockAccess.GetWindSpeedAt(Entity.Pos.AsBlockPos);
        // A wind vector of length 0.65 gives wd 0.5; anything at or below 0.15 means no wind
        // cooling.
        float wd = (float)wind.Length() - 0.15f;
        // Is the wind faster than the set strength?
        if (wd > 0f && Options.RoomType == RoomType.Outside)
        {
            // Player is in the water, don't care about wind speed
            if (Options.IsSwimming)
            {
                Temperature = 0f;
                Options.Windchill.FeelsWind = false;
            }
            else
            {
                // Where is the wind coming from (e.g. lord you can make this even more complex and check
                // above blocks too but that might be considered overkill...)
                int dx = wind.X > 0 ? -1 : wind.X < 0 ? 1 : 0;
                int dz = wind.Z > 0 ? -1 : wind.Z < 0 ? 1 : 0;

                // The closer you are to a block, the less wind cooling you get. Within 1 block of cover - zero cooling
                if (dx != 0 || dz != 0)
                {
                    float? wdist = GetDistanceToWindShelter(
                        dx,
                        dz,
                        5
                    );

                    if (wdist != null)
                    {
                        // Shelter distance times 0.2 scales the wind: a distance of 0 removes it,
                        // and 5 or more keeps it in full. A distance of 2 with wd 0.5 gives 0.2.
                        wd = GameMath.Clamp(wdist.GetValueOrDefault() * 0.2f * wd, 0, wd);
                    }
                }

                // For wd 0.5, change is 2.5; active windchill makes it 7.5, and VanillaCold then
                // yields -3.75.
                double change = GameMath.Clamp(wd * 5, 0, 5);

                // Windchill active? Triple the cooling.
                Options.Windchill.FeelsWind = change > 0;
                if (Options.Windchill.Active)
                {
                    change *= 3;
                }

                Temperature = -(float)change;
                if (ModConfigServer.Instance.VanillaCold)
                {
                    Temperature *= 0.5f;
                }
            }
        }
        else
        {
            Temperature = 0;
            Options.Windchill.FeelsWind = false;
        }
    }

    /// <summary>
    /// Walks the blocks from the entity's position up to maxDistance along dx and dz, at the same
    /// height. A position counts as shelter when it and the block above both have solid tops, or
    /// both have collision boxes. Each match overwrites the distance, so the last match walked is
    /// the one used.
    /// </summary>
    private float? GetDistanceToWindShelter(float dx, float dz, ushort maxDistance)
    {
        if (_blockAccess == null)
        {
            return null;
        }

        _blockAccess.Begin();

        float? distance = null;

        BlockPos minPos = Entity.Pos.AsBlockPos.Copy();
        BlockPos maxPos = minPos.AddCopy(dx * maxDistance, 0, dz * maxDistance);

        BlockPos tempPos = new();
        _blockAccess.WalkBlocks(
            minPos,
            maxPos,
            (block, x, y, z) =>
            {
                tempPos.Set(x, y, z);
                Block blockAccessBlock = _blockAccess.GetBlock(tempPos);
                Block blockAbove = _blockAccess.GetBlock(tempPos.UpCopy());
                if (
                    (
                        blockAccessBlock.SideSolid[BlockFacing.UP.Index]
                        && blockAbove.SideSolid[BlockFacing.UP.Index]
                    )
                    || (
                        blockAccessBlock.CollisionBoxes?.Length > 0
                        && blockAbove.CollisionBoxes?.Length > 0
                    )
                )
                {
                    distance = tempPos.DistanceTo(minPos);
                }
            },
            false
        );
        // This returns null when nothing is found; otherwise one is subtracted and the result
        // clamped to 0..10, so a shelter 3 blocks away gives 2.
        return distance == null ? null : GameMath.Clamp(distance.Value - 1, 0, 10);
    }
}
