/*
 * Measures how strongly nearby heat sources warm the entity, every three seconds. It scans the
 * whole room when the entity is in a sized room structure, or a 7 by 7 by 7 cube around it
 * otherwise. Each source is weighted by distance, and the sources are combined so the strongest
 * dominates. The result is stored in the entity's watched attributes and used as the temperature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
namespace VS_ImmersiveBodyTemperature.Modifiers;

public class HeatSourceModifier(Entity entity, BodyTemperatureParameters options, ICachingBlockAccessor blockAccess)
    : TemperatureModifier(entity, options)
{
    private readonly ICachingBlockAccessor _blockAccess = blockAccess;

    /// <summary>
    /// One position reused for each visited block, so no position is allocated per block; it is
    /// also the position handed to each heat source.
    /// </summary>
    private readonly BlockPos _tmpPos = new();

    private float NearHeatSourceStrength
    {
        get => Entity.WatchedAttributes?.GetFloat("nearHeatSourceStrength") ?? 0;
        set => Entity.WatchedAttributes?.SetFloat("nearHeatSourceStrength", value);
    }

    protected override ushort Interval => 3;

    protected override string Name => "modifier-heat-source";

    protected override void InternalCalculate()
    {
        // A missing position, world or room leaves the previous temperature unchanged.
        if (Entity.Pos?.AsBlockPos == null ||
            Entity.World == null)
        {
            return;
        }

        var room = Entity.Api?.ModLoader
            ?.GetModSystem<RoomRegistry>()
            ?.GetRoomForPosition(Entity.Pos.AsBlockPos);
        if (room == null)
        {
            return;
        }

        var px = Entity.Pos.X;
        var py = Entity.Pos.Y + 0.9;
        var pz = Entity.Pos.Z;

        var isRoomStruct = Options.RoomType != RoomType.Outside;

        // Inside a room the lower exponent makes heat fall off more slowly with distance than
        // outdoors.
        var proximityPower = isRoomStruct ? 0.875 : 1.25;

        BlockPos blockPosFrom;
        BlockPos blockPosTo;

        if (isRoomStruct &&
            room.Location?.SizeX >= 1 &&
            room.Location?.SizeY >= 1 &&
            room.Location?.SizeZ >= 1)
        {
            blockPosFrom =
                new BlockPos(room.Location.MinX, room.Location.MinY,
                    room.Location.MinZ);
            blockPosTo =
                new BlockPos(room.Location.MaxX, room.Location.MaxY,
                    room.Location.MaxZ);
        }
        else
        {
            blockPosFrom =
                Entity.Pos.AsBlockPos.AddCopy(-3, -3, -3);
            blockPosTo = Entity.Pos.AsBlockPos.AddCopy(3, 3, 3);
        }

        var heatSourceStrengthList =
            new List<float>();
        _blockAccess.Begin();
        _blockAccess.WalkBlocks(blockPosFrom, blockPosTo,
            (block, x, y, z) =>
            {
                if (block.GetInterface<IHeatSource>(Entity.World,
                        _tmpPos.Set(x, y, z)) is not
                    { } heatSource)
                {
                    return;
                }

                // Raises to the exponent the squared distance from a point 0.9 above the entity's
                // position to the block's nearer edge; at 16 this gives 9 / (8 + 32) ≈ 0.23
                // outdoors and 9 / (8 + 11.3) ≈ 0.47 in a room, and very close sources are capped
                // at 1.
                var proximity =
                    Math.Min(1f, (float)(9 / (8 + Math.Pow(
                            _tmpPos.DistanceSqToNearerEdge(px, py, pz),
                            proximityPower))));

                heatSourceStrengthList.Add(heatSource.GetHeatStrength(Entity.World, _tmpPos, Entity.Pos.AsBlockPos) *
                                           proximity);
            }, false);

        float modifyValue = 0;

        heatSourceStrengthList.RemoveAll(x => x == 0);
        // The strongest source counts fully and the rest add a third of their sum, capped at
        // double the strongest; for example, 4, 3 and 3 give 4 + 2 = 6. Remove drops only one
        // copy, so an equal second maximum counts among the rest.
        if (heatSourceStrengthList.Count > 0)
        {
            var maxVal = heatSourceStrengthList.Max();
            heatSourceStrengthList.Remove(maxVal);

            if (heatSourceStrengthList.Count > 0)
            {
                modifyValue = float.Min(maxVal +
                                        heatSourceStrengthList.Sum() / 3f,
                    maxVal * 2);
            }
            else
            {
                modifyValue = maxVal;
            }
        }

        NearHeatSourceStrength = modifyValue;
        Temperature = NearHeatSourceStrength;
    }
}
