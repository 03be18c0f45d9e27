/*
 * Gathers the per-entity inputs the temperature modifiers read. Update copies fire, swimming,
 * water and sleep state from the entity, then room type, roof and shade from its block position.
 * Clothing and wind chill are settable holders filled from outside, and Hardiness is built once
 * from the constructor values.
 */
using System;
using System.Collections.Frozen;
using System.Linq;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Vintagestory.API.Datastructures;

namespace VS_ImmersiveBodyTemperature.Modifiers;


public class BodyTemperatureParameters(
    Entity entity,
    float normalBodyTemperature,
    float bodyTempHardiness)
{

    private readonly Entity _entity = entity;

    public RoomType RoomType { get; private set; }
    public ClothingParameters Clothing { get; } = new();
    public WindChillOptions Windchill { get; } = new();

    public bool IsOnFire { get; private set; }
    public bool IsSleeping { get; private set; }
    public bool IsSwimming { get; private set; }
    public bool HasFeetInWater { get; private set; }
    public bool HasShade { get; private set; }
    public bool UnderRoof { get; private set; }

    public BodyTemperatureHardiness Hardiness { get; } = new(bodyTempHardiness, normalBodyTemperature);

    public float NormalBodyTemperature { get; } = normalBodyTemperature;

    public bool NearHeatSource
    {
        get
        {
            // NearHeatSource is read live rather than by Update. It is true only when the watched
            // strength exceeds 1, and a missing key counts as 0.
            var sourceTree = (TreeAttribute?)_entity.WatchedAttributes;
            if (sourceTree is null) return false;

            return sourceTree.GetFloat("nearHeatSourceStrength", 0) > 1;
        }
    }

    /// <summary>
    /// Starts at the comfort point (25 plus the offset).
    /// </summary>
    public Temperature EnvironmentTemperature { get; } = new(false) { Value = 25f + ModConfigServer.Instance.ComfyTemperatureOffset };

    public void Update()
    {
        IsOnFire = _entity.IsOnFire;
        IsSwimming = _entity.Swimming;
        HasFeetInWater = _entity.FeetInLiquid;
        var treeAttribute = _entity.WatchedAttributes;
        var tiredness = treeAttribute?.GetTreeAttribute("tiredness");
        IsSleeping = tiredness is not null && tiredness.GetInt("isSleeping") > 0;
        // Without a block position, RoomType, UnderRoof and HasShade keep their values from the
        // previous call.
        var blockPos = _entity.Pos?.AsBlockPos;
        if (blockPos is null)
            return;

        // Each step is null-propagated, so a missing API, loader or registry passes null on to
        // GetRoomType.
        var roomForPosition = _entity.Api?.ModLoader?.GetModSystem<RoomRegistry>(true)?.GetRoomForPosition(blockPos);
        RoomType = roomForPosition.GetRoomType();
        // CheckForShade reads RoomType, so the room must be resolved first.
        UnderRoof = CheckForRoof();
        HasShade = CheckForShade(_entity);
    }

    private bool CheckForShade(Entity entity)
    {
        // Shade is decided in three stages. Rooms and cellars count as shaded, sunlight below 12
        // counts as shaded, and otherwise a ray is traced toward the sun.
        if (RoomType is RoomType.Cellar or RoomType.Room)
            return true;
        if (entity.World.BlockAccessor.GetLightLevel(entity.SidedPos.AsBlockPos, EnumLightLevelType.TimeOfDaySunLight) < 12)
            return true;

        // Without a calendar, or for a non-agent entity, there is no eye height to trace from, so
        // the entity counts as unshaded.
        if (_entity.World?.Calendar is null || _entity is not EntityAgent entityAgent)
            return false;

        Vec3d eye = entityAgent.SidedPos.XYZ.Clone();
        eye.Y += entityAgent.LocalEyePos.Y;

        // 1) Where is the Sun right now?
        Vec3f sunPos = _entity.World.Calendar.GetSunPosition(eye, _entity.World.Calendar.TotalDays);
        Vec3d sunDir = new(sunPos.X, sunPos.Y, sunPos.Z);

        // Night → definitely not direct sun
        if (sunDir.Y <= 0) return false;

        // 2) Cast a ray from the player's eye to “infinity” along the sun direction
        Vec3d rayEnd = eye.AddCopy(sunDir.X * 512, sunDir.Y * 512, sunDir.Z * 512);

        // 3) Ask the blockAccessor what it hits first
        BlockSelection? sel = null;
        EntitySelection? ent = null;
        _entity.World.RayTraceForSelection(eye, rayEnd, ref sel, ref ent, SunBlockFilter);

        // 4) If we got *anything* back, something is blocking the sun
        return sel != null;
    }

    /// <summary>
    /// When this returns false the ray passes the block. Any other block with a light absorption
    /// above 0, or made of leaves, stops it and makes sel non-null.
    /// </summary>
    private static bool SunBlockFilter(BlockPos pos, Block block)
    {
        // let glass, water and ice pass through
        if (block is null) return false;
        var mat = block.BlockMaterial;
        if (mat is EnumBlockMaterial.Glass or EnumBlockMaterial.Liquid or EnumBlockMaterial.Ice) return false;

        // otherwise treat leaves and light absorbing blocks as shading
        return mat == EnumBlockMaterial.Leaves || block.LightAbsorption > 0;
    }

    private bool CheckForRoof()
    {
        if (_entity.World?.BlockAccessor is null)
            return false;

        var blockAccess = _entity.World.BlockAccessor;

        // The rain map height is compared with the entity's block Y. For example, a rain height of
        // 70 at Y 64 means a roof.
        int rainY = blockAccess.GetRainMapHeightAt(_entity.Pos.AsBlockPos);
        int entityY = _entity.Pos.AsBlockPos.Y;

        return rainY > entityY;
    }

    public class WindChillOptions
    {
        public bool FeelsWind { get; set; }
        public bool IsWet { get; set; }
        /// <summary>
        /// Active only when the entity feels wind, is wet and the server enables harsh windchill.
        /// </summary>
        public bool Active =>
            FeelsWind &&
            IsWet &&
            ModConfigServer.Instance.HarshWindchill;
    }

    public record ClothingParameters
    {
        public bool HatGivesSunProtection { get; set; }
        public byte WornImportantClothArticles { get; set; }

        public byte MaxImportantClothArticles => 2;

        /// <summary>
        /// The subtraction is done in int before the byte cast, so wearing 3 gives -1, which is
        /// raised to 0. Wearing 1 gives 1.
        /// </summary>
        public byte MissingImportantClothArticles => (byte)Math.Max(MaxImportantClothArticles - WornImportantClothArticles, 0);
    }
}
