/*
 * Client particles whose spawn position lies in mini-dimension offset space (sub-dimension id of
 * at least 1,000,000) are moved to world positions. A wrapping provider translates Pos on each
 * read. Two constructor prefixes rewrite the positions passed to BlockCubeParticles and
 * StackCubeParticles. The installer keeps the client API that the prefixes read through
 * GetClientApi. When installation fails, it clears that API, so the prefixes return early and
 * leave their arguments unchanged.
 */
using System;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;
using HarmonyLib;
using RenteVo.Shipwright.Util;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Particle-anchor rewriting provider.
    ///
    /// <para>
    /// Wraps an inner <see cref="IParticlePropertiesProvider"/> belonging to a
    /// mini-dimension. Its <see cref="IParticlePropertiesProvider.Pos"/> is
    /// translated from mini-dim offset coords to the world position via
    /// <c>MiniDimCoords.OffsetToWorld</c>.
    /// </para>
    /// <para>
    /// Wrapper <c>Pos</c> resolution. Cache a single tmpPos to avoid per-particle
    /// allocation. All other props are straight delegation to the inner provider.
    /// </para>
    /// </summary>
    internal sealed class ShipAnchorRewritingProvider : IParticlePropertiesProvider
    {
        /// <summary>
        /// Supplies every property and method of the wrapper; only Pos is altered on its way out.
        /// </summary>
        private readonly IParticlePropertiesProvider inner;
        /// <summary>
        /// Every translation in Pos uses this dimension. The sub-dimension id computed from the
        /// position only decides whether to translate, never which dimension to use.
        /// </summary>
        private readonly IMiniDimension dim;
        /// <summary>
        /// Every read of Pos returns this same instance and overwrites it, so a caller that keeps
        /// the reference sees it change on the next read.
        /// </summary>
        private readonly Vec3d tmpPos = new Vec3d();

        public ShipAnchorRewritingProvider(IParticlePropertiesProvider inner, IMiniDimension dim)
        {
            this.inner = inner;
            this.dim = dim;
        }

        /// <summary>
        /// A null inner position stays null. Otherwise the floored X/Z choose between plain
        /// pass-through and translation, and both paths copy the result into tmpPos.
        /// </summary>
        public Vec3d Pos
        {
            get
            {
                var p = inner.Pos;
                if (p == null) return null;

                // SubDimensionIdForPos < 1M -> world terrain particle: pass the
                // position through unchanged.
                var blockX = (int)Math.Floor(p.X);
                // Math.Floor before the cast keeps negative coordinates in the right block: X =
                // -0.5 floors to -1, while a plain cast would give 0.
                var blockZ = (int)Math.Floor(p.Z);
                var sourceDim = Dimensions.SubDimensionIdForPos(blockX, blockZ);
                if (sourceDim < 1_000_000)
                {
                    tmpPos.X = p.X; tmpPos.Y = p.Y; tmpPos.Z = p.Z;
                    return tmpPos;
                }

                // OffsetPos-band: translate to the world position.
                try
                {
                    // The translated coordinates are copied field by field into tmpPos instead of
                    // returning the translation's own result, so every path yields the single
                    // shared instance.
                    var world = MiniDimCoords.OffsetToWorld(p.X, p.Y, p.Z, dim);
                    tmpPos.X = world.X;
                    tmpPos.Y = world.Y;
                    tmpPos.Z = world.Z;
                    return tmpPos;
                }
                catch (Exception)
                {
                    // Defensive fallback: pass through inner pos rather than
                    // crashing the particle spawn queue.
                    tmpPos.X = p.X; tmpPos.Y = p.Y; tmpPos.Z = p.Z;
                    return tmpPos;
                }
            }
        }

        public bool    IgnoreUserConfig        => inner.IgnoreUserConfig;
        public bool    Async                   => inner.Async;
        public float   ParentVelocityWeight    => inner.ParentVelocityWeight;
        public bool    DieInLiquid             => inner.DieInLiquid;
        public bool    SwimOnLiquid            => inner.SwimOnLiquid;
        public float   Bounciness              => inner.Bounciness;
        public bool    DieInAir                => inner.DieInAir;
        public bool    DieOnRainHeightmap      => inner.DieOnRainHeightmap;
        public float   Quantity                => inner.Quantity;
        public Vec3f   ParentVelocity          => inner.ParentVelocity;
        public int     LightEmission           => inner.LightEmission;
        public Vintagestory.API.MathTools.EvolvingNatFloat OpacityEvolve    => inner.OpacityEvolve;
        public Vintagestory.API.MathTools.EvolvingNatFloat RedEvolve        => inner.RedEvolve;
        public Vintagestory.API.MathTools.EvolvingNatFloat GreenEvolve      => inner.GreenEvolve;
        public Vintagestory.API.MathTools.EvolvingNatFloat BlueEvolve       => inner.BlueEvolve;
        public EnumParticleModel ParticleModel => inner.ParticleModel;
        public float   Size                    => inner.Size;
        public Vintagestory.API.MathTools.EvolvingNatFloat SizeEvolve       => inner.SizeEvolve;
        public Vintagestory.API.MathTools.EvolvingNatFloat[] VelocityEvolve => inner.VelocityEvolve;
        public float   GravityEffect           => inner.GravityEffect;
        public float   LifeLength              => inner.LifeLength;
        public int     VertexFlags             => inner.VertexFlags;
        public bool    SelfPropelled           => inner.SelfPropelled;
        public bool    TerrainCollision        => inner.TerrainCollision;
        public float   SecondarySpawnInterval  => inner.SecondarySpawnInterval;
        public IParticlePropertiesProvider[] SecondaryParticles => inner.SecondaryParticles;
        public IParticlePropertiesProvider[] DeathParticles      => inner.DeathParticles;
        public bool    RandomVelocityChange    => inner.RandomVelocityChange;

        public void   Init(ICoreAPI api)              => inner.Init(api);
        public void   BeginParticle()                  => inner.BeginParticle();
        /// <summary>
        /// The caller's pos goes through unchanged, so the inner provider gets whatever position
        /// the caller holds, with no conversion back to offset space.
        /// </summary>
        public Vec3f  GetVelocity(Vec3d pos)           => inner.GetVelocity(pos);
        public int    GetRgbaColor(ICoreClientAPI capi) => inner.GetRgbaColor(capi);
        /// <summary>
        /// Serialization is the inner provider's alone; the wrapped dimension is not written, so
        /// reading the data back yields only the inner provider's state.
        /// </summary>
        public void   ToBytes(BinaryWriter writer)     => inner.ToBytes(writer);
        public void   FromBytes(BinaryReader reader, IWorldAccessor resolver)
        {
            inner.FromBytes(reader, resolver);
        }
        public void   PrepareForSecondarySpawn(ParticleBase particleInstance)
            => inner.PrepareForSecondarySpawn(particleInstance);
    }

    /// <summary>
    /// Installer for the particle-anchor patches.
    /// </summary>
    public static class ShipParticleAnchorPatchInstaller
    {
        /// <summary>
        /// A separate id from the passive-physics installer, so Uninstall here removes only the
        /// particle-anchor patches.
        /// </summary>
        private const string HarmonyId = "rentevo.shipwright.particleanchor";
        private static Harmony harmony;
        /// <summary>
        /// Non-null only between a successful Install and Uninstall; the constructor prefixes treat
        /// null as "do nothing".
        /// </summary>
        private static ICoreClientAPI clientApi;

        internal static ICoreClientAPI GetClientApi() => clientApi;

        public static void Install(ICoreClientAPI capi)
        {
            // Repeated Install calls are ignored while patches are in place.
            if (harmony is not null) return;
            try
            {
                // Stored before any Patch call, so a prefix that fires as soon as it is registered
                // already finds the API.
                clientApi = capi;
                harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(typeof(ShipParticleAnchorPoolSpawnPatch)).Patch();
                // BlockCubeParticles + StackCubeParticles ctor prefixes re-anchor
                // their spawn position from mini-dim offset coords to the world
                // position.
                harmony.CreateClassProcessor(typeof(ShipBlockCubeParticlesCtorPatch)).Patch();
                harmony.CreateClassProcessor(typeof(ShipStackCubeParticlesCtorPatch)).Patch();
                capi.Logger.Notification(
                    "[shipwright] Particle anchor rewrite installed (M5.8 Shards B + C): " +
                    "mini-dim particles now spawn at the rendered hull's pose, not the " +
                    "offset coord. Pool wrapper + BlockCubeParticles/StackCubeParticles " +
                    "ctor prefixes registered.");
            }
            catch (Exception ex)
            {
                capi.Logger.Error(
                    "[shipwright] Particle anchor patch failed to install: {0}\n" +
                    "Mini-dim particles will continue to spawn at the offset coord (invisible). " +
                    "Other Shipwright features unaffected.\n{1}",
                    ex.Message, ex.StackTrace);
                // Both fields are cleared so a later Install can try again and the prefixes see a
                // null API.
                harmony = null; clientApi = null;
            }
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null; clientApi = null;
        }
    }

    /// <summary>
    /// Prefix for the BlockCubeParticles ctor. Re-anchors particlePos (and
    /// blockpos) from mini-dim offset coords to the world position.
    /// </summary>
    [HarmonyPatch(typeof(BlockCubeParticles), MethodType.Constructor,
        new Type[] {
            typeof(IWorldAccessor), typeof(BlockPos), typeof(Vec3d),
            typeof(float), typeof(int), typeof(float), typeof(Vec3f)
        })]
    public static class ShipBlockCubeParticlesCtorPatch
    {
        [HarmonyPrefix]
        public static void Prefix(IWorldAccessor world, ref BlockPos blockpos, ref Vec3d particlePos)
        {
            // With either argument null, the constructor runs with its arguments untouched.
            if (particlePos == null || blockpos == null) return;

            // Resolve the source dim from particlePos.
            var dim = Dimensions.SubDimensionIdForPos(
                (int)Math.Floor(particlePos.X), (int)Math.Floor(particlePos.Z));
            // Ids below 1,000,000 are ordinary world terrain, so the particle spawns where it was
            // asked to.
            if (dim < 1_000_000) return;

            var capi = ShipParticleAnchorPatchInstaller.GetClientApi();
            if (capi == null) return;
            // MiniDimensions is read from ClientMain, so any other world type leaves the particle
            // unmoved.
            var cm = capi.World as ClientMain;
            if (cm == null) return;
            // An offset-band id with no loaded mini-dimension also leaves both arguments
            // unchanged.
            if (!cm.MiniDimensions.TryGetValue(dim, out var md) || md == null) return;

            var w = MiniDimCoords.OffsetToWorld(particlePos.X, particlePos.Y, particlePos.Z, md);
            // A new Vec3d is assigned through ref rather than mutating the caller's object, so the
            // caller's own vector keeps its offset coordinates.
            particlePos = new Vec3d(w.X, w.Y, w.Z);

            // Re-anchor blockpos too when it lies in a mini-dim.
            var bpDim = Dimensions.SubDimensionIdForPos(blockpos.X, blockpos.Z);
            if (bpDim < 1_000_000) return;
            if (!cm.MiniDimensions.TryGetValue(bpDim, out var bpMd) || bpMd == null) return;
            var bpW = MiniDimCoords.OffsetToWorld(
                blockpos.X, blockpos.InternalY, blockpos.Z, bpMd);
            // Each axis is floored and the position is built with dimension 0. For example, world
            // X 12.7 becomes 12 and Z -3.2 becomes -4.
            blockpos = new BlockPos((int)Math.Floor(bpW.X), (int)Math.Floor(bpW.Y), (int)Math.Floor(bpW.Z), 0);
        }
    }

    /// <summary>
    /// Prefix for StackCubeParticles (ctor takes collisionPos, not world+blockpos).
    /// </summary>
    [HarmonyPatch(typeof(StackCubeParticles), MethodType.Constructor,
        new Type[] {
            typeof(Vec3d), typeof(ItemStack), typeof(float), typeof(int),
            typeof(float), typeof(Vec3f)
        })]
    public static class ShipStackCubeParticlesCtorPatch
    {
        [HarmonyPrefix]
        public static void Prefix(ref Vec3d collisionPos)
        {
            // Follows the same steps as the BlockCubeParticles prefix, with one position and no
            // block position.
            if (collisionPos == null) return;
            // Resolve source dim from the original X/Z.
            var dim = Dimensions.SubDimensionIdForPos(
                (int)Math.Floor(collisionPos.X), (int)Math.Floor(collisionPos.Z));
            if (dim < 1_000_000) return;

            // No stored client API (not installed, or install failed) means no rewrite.
            var capi = ShipParticleAnchorPatchInstaller.GetClientApi();
            if (capi == null) return;
            var cm = capi.World as ClientMain;
            if (cm == null) return;
            if (!cm.MiniDimensions.TryGetValue(dim, out var md) || md == null) return;
            var w = MiniDimCoords.OffsetToWorld(
                collisionPos.X, collisionPos.Y, collisionPos.Z, md);
            // The translated point replaces the argument, so the constructor receives the world
            // position.
            collisionPos = new Vec3d(w.X, w.Y, w.Z);
        }
    }
}
