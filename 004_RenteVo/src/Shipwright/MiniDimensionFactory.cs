using RenteVo.Shipwright.Util;
using RenteVo.Shipwright.Commands;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright;

/// <summary>Mini-dimension and ship-entity factory. <see cref="SpawnEmptyShipAt"/> spawns an empty
/// ship on a freshly minted sub-dimension id; the launch path pre-mints the id via
/// <see cref="CreateMiniDimensionWithId"/>, stamps the hull, and calls
/// <see cref="SpawnShipForDimension"/>.</summary>
public static class MiniDimensionFactory
{
    /// <summary>
    /// Creates an empty mini-dimension at <paramref name="worldPos"/>, registers it at an id the ship
    /// allocator mints and spawns a ship entity for it.
    /// </summary>
    public static EntityChunkyShip SpawnEmptyShipAt(ICoreServerAPI sapi, Vec3d worldPos)
    {
        // The id is minted by the ship allocator (from 1,000,000, the ids the ship patches treat as
        // ships), as the launch path does.
        int subDimensionId = ShipLaunchCommand.GetOrCreateAllocator(sapi).Next();
        var dim = CreateMiniDimensionWithId(sapi, worldPos, subDimensionId);

        var entity = EntityChunkyShip.Create(sapi, dim);
        sapi.World.SpawnEntity(entity);
        ShipLifecycleLog.EmitShipSpawn(entity, "test_command");
        ShipPositionIndex.Record(entity.EntityId, entity.Pos.X, entity.Pos.Y, entity.Pos.Z, subDimensionId);
        return entity;
    }

    /// <summary>Creates a mini-dimension and registers it directly at the given
    /// <paramref name="subDimensionId"/> via <c>SetMiniDimension</c>, bypassing the engine's
    /// <c>LoadMiniDimension</c> allocator. The caller spawns the ship through
    /// <see cref="SpawnShipForDimension"/>.</summary>
    public static IMiniDimension CreateMiniDimensionWithId(
        ICoreServerAPI sapi, Vec3d worldPos, int subDimensionId)
    {
        var dim = sapi.World.BlockAccessor.CreateMiniDimension(worldPos);
        // The caller must pick an id that is free, because SetMiniDimension registers at that id
        // directly.
        sapi.Server.SetMiniDimension(dim, subDimensionId);
        dim.SetSubDimensionId(subDimensionId);
        return dim;
    }

    /// <summary>Spawns the ship entity for a mini-dimension the caller has already created (see
    /// <see cref="CreateMiniDimensionWithId"/>) and records its position in the ship-position index.</summary>
    public static EntityChunkyShip SpawnShipForDimension(ICoreServerAPI sapi, IMiniDimension dimension)
    {
        var entity = EntityChunkyShip.Create(sapi, dimension);
        sapi.World.SpawnEntity(entity);
        ShipLifecycleLog.EmitShipSpawn(entity, "launched");

        // The id is read back from the entity rather than taken from the dimension, and 0 is
        // recorded if the attribute is absent.
        int subDimensionId = entity.WatchedAttributes.GetInt("dim", 0);
        ShipPositionIndex.Record(entity.EntityId, entity.Pos.X, entity.Pos.Y, entity.Pos.Z, subDimensionId);
        return entity;
    }
}
