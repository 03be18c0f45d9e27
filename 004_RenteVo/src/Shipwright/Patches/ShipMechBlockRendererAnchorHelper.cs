using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Shared implementation of the mech-deck render fix.
    /// Two patch shims forward here:
    /// <c>MechBlockRendererUpdateCustomFloatBufferPrefix</c> /
    /// <c>MechBlockRendererUpdateLightAndTransformMatrixPostfix</c>.
    /// </summary>
    internal static class ShipMechBlockRendererAnchorHelper
    {
        // Reflection lookups are resolved once at static-init so the hot path doesn't
        // pay reflection cost per frame.
        internal static readonly FieldInfo CapiField =
            AccessTools.Field(typeof(MechBlockRenderer), "capi")
            ?? throw new InvalidOperationException("[shipwright M5.16-A] MechBlockRenderer.capi field not found -- VS API drift.");

        /// <summary>
        /// Both fields throw at type init if missing, so any use of this class fails loudly instead
        /// of rendering wrong.
        /// </summary>
        internal static readonly FieldInfo RenderedDevicesField =
            AccessTools.Field(typeof(MechBlockRenderer), "renderedDevices")
            ?? throw new InvalidOperationException("[shipwright M5.16-A] MechBlockRenderer.renderedDevices field not found -- VS API drift.");

        /// <summary>
        /// Per-renderer-type cache of the resolved 4-arg UpdateLightAndTransformMatrix
        /// dispatcher, so each concrete renderer type is resolved only once.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, UpdateLightAndTransformAbstractDelegate?> _abstractDelegateCache
            = new ConcurrentDictionary<Type, UpdateLightAndTransformAbstractDelegate?>();

        /// <summary>Yaw stashed by the prefix for the postfix to read. Only meaningful
        /// while <see cref="_activeShipYawInitialized"/> is set; kept per thread.</summary>
        [ThreadStatic]
        private static float _activeShipYaw;

        /// <summary>
        /// Thread-local per-index frame state written by the prefix and read by the postfix.
        /// </summary>
        [ThreadStatic]
        private static PerIndexState[]? _perIndexState;

        /// <summary>
        /// Separates "no yaw stashed" from a real stashed value; a [ThreadStatic] field starts
        /// false on each thread.
        /// </summary>
        [ThreadStatic]
        private static bool _activeShipYawInitialized;

        /// <summary>Per-thread per-index frame state.</summary>
        internal struct PerIndexState
        {
            public bool IsMiniDim;
            public float FracX;
            public float FracY;
            public float FracZ;
            public bool HasShipYaw;
            public float ShipYaw;
        }

        // Diagnostic counters (ResetDiagnostics is the single point of truth).
        // Hot-path increments are single writes.
        public static long PrefixFireCount;
        /// <summary>
        /// Counters are plain static fields bumped with ++ and no interlocking, so counts from
        /// concurrent threads may be lost.
        /// </summary>
        public static long EarlyReturnNoCapi;
        public static long EarlyReturnNoDevicesDict;
        public static long EarlyReturnDevicesDictReachableNonGeneric;
        public static long EarlyReturnDevicesDictNonGenericTotalCount;
        public static long EarlyReturnNoDispatcher;
        public static long DispatcherLookupFallbackHit;
        public static long DispatcherCreateDelegateThrew;
        public static float LastStashedShipYaw = float.NaN;
        public static float LastReadShipYawByPostfix = float.NaN;
        public static long ZeroYawPostfixCalls;
        public static long DevicesProcessed;
        public static long MiniDimRewrites;
        public static long WorldFrameDevices;
        public static long ShipResolveFailed;
        public static long YawPostRotationsApplied;
        public static long SmoothingFallback;

        // Per-thread scratch matrices for the postfix yaw rotation.
        [ThreadStatic]
        private static float[]? _rotMat;

        [ThreadStatic]
        private static float[]? _resultMat;

        /// <summary>
        /// Delegate shape of the 4-arg UpdateLightAndTransformMatrix overload that the
        /// concrete renderer subclasses implement.
        /// </summary>
        private delegate void UpdateLightAndTransformAbstractDelegate(
            MechBlockRenderer instance,
            int index,
            Vec3f distToCamera,
            float rotRad,
            IMechanicalPowerRenderable dev);

        /// <summary>
        /// A null result is also cached, so a type with no usable overload is not searched again.
        /// </summary>
        private static UpdateLightAndTransformAbstractDelegate? ResolveDispatcher(Type rendererType)
        {
            return _abstractDelegateCache.GetOrAdd(rendererType, t =>
            {
                var methodInfo = AccessTools.Method(
                    t,
                    "UpdateLightAndTransformMatrix",
                    new Type[]
                    {
                        typeof(int),
                        typeof(Vec3f),
                        typeof(float),
                        typeof(IMechanicalPowerRenderable),
                    });
                // If the exact parameter types don't match, fall back to a permissive
                // walk by name and arity.
                if (methodInfo == null)
                {
                    // Counted only when the fallback walk actually finds a method.
                    methodInfo = ResolveDispatcherByArityFallback(t);
                    if (methodInfo != null) DispatcherLookupFallbackHit++;
                }
                if (methodInfo == null) return null;
                try
                {
                    // An open-instance delegate: the MechBlockRenderer parameter becomes the
                    // receiver, so the method's declaring type must accept the instance type.
                    return (UpdateLightAndTransformAbstractDelegate)
                        Delegate.CreateDelegate(typeof(UpdateLightAndTransformAbstractDelegate), methodInfo);
                }
                catch
                {
                    // Bind failures are swallowed and cached as null, so they are counted here for
                    // diagnosis.
                    DispatcherCreateDelegateThrew++;
                    return null;
                }
            });
        }

        /// <summary>Permissive base-class walk: find first non-abstract method named
        /// UpdateLightAndTransformMatrix with 4 arguments starting at runtime type.</summary>
        private static MethodInfo? ResolveDispatcherByArityFallback(Type t)
        {
            Type? current = t;
            // Walks from the runtime type up toward object; DeclaredOnly keeps each step to
            // methods declared on that type.
            while (current != null && current != typeof(object))
            {
                foreach (var m in current.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.IsAbstract) continue;
                    if (m.Name != "UpdateLightAndTransformMatrix") continue;
                    // Matches on arity only, so the first non-abstract 4-parameter overload by
                    // name wins whatever its parameter types.
                    if (m.GetParameters().Length != 4) continue;
                    return m;
                }
                current = current.BaseType;
            }
            return null;
        }

        /// <summary>Grow the per-thread index-state array if needed and reset the active
        /// region to default for the new frame.</summary>
        private static void EnsurePerIndexStateCapacity(int count)
        {
            // Growth example: count 10 on a fresh thread allocates 32; count 40 then allocates 80.
            if (_perIndexState == null || _perIndexState.Length < count)
            {
                // Grow geometrically to amortize alloc cost.
                _perIndexState = new PerIndexState[Math.Max(count * 2, 32)];
            }
            // Reset the active region only (caller iterates 0..count-1).
            for (int i = 0; i < count; i++) _perIndexState[i] = default;
        }

        /// <summary>Read the per-thread per-index state for the current POSTFIX index.
        /// Returns default (IsMiniDim=false) if no PREFIX wrote for this thread/index.</summary>
        internal static PerIndexState ReadPerIndexState(int index)
        {
            // Out-of-range or never-prefixed indices read as not mini-dim, so the postfix leaves
            // those matrices alone.
            if (_perIndexState == null || index < 0 || index >= _perIndexState.Length) return default;
            return _perIndexState[index];
        }

        /// <summary>Stash the per-frame ship yaw for the POSTFIX on the same thread.</summary>
        private static void StashShipYaw(float yawRad)
        {
            _activeShipYaw = yawRad;
            _activeShipYawInitialized = true;
            // LastStashedShipYaw keeps the last real yaw for diagnostics; a NaN clear does not
            // overwrite it.
            if (!float.IsNaN(yawRad)) LastStashedShipYaw = yawRad;
        }

        /// <summary>Read per-thread stashed yaw. Returns NaN if no active frame on this thread.</summary>
        internal static float ReadStashedShipYaw()
        {
            // NaN is the "no active frame" signal checked by both postfix corrections.
            return _activeShipYawInitialized ? _activeShipYaw : float.NaN;
        }

        /// <summary>Compute per-device world coords + per-axis fracs + ship yaw for the
        /// current (instance, device) pair. Pure: no Harmony state mutation.</summary>
        internal static bool TryComputeDeviceRenderState(
            MechBlockRenderer instance,
            IMechanicalPowerRenderable dev,
            out Vec3d worldVec,
            out float fracX,
            out float fracY,
            out float fracZ,
            out float shipYaw,
            out ICoreClientAPI? capi)
        {
            // Outputs are set before any early return, so callers always see defined values: NaN
            // yaw and zero fracs on failure.
            worldVec = null!;
            fracX = fracY = fracZ = 0f;
            shipYaw = float.NaN;

            capi = CapiField.GetValue(instance) as ICoreClientAPI;
            if (capi == null) return false;

            // Only X and Z select the sub-dimension; Y plays no part.
            int subDimId = Dimensions.SubDimensionIdForPos(dev.Position.X, dev.Position.Z);
            // Sub-dimension ids below 1000000 are world-frame positions.
            if (subDimId < 1000000) return false;

            // An id at or above the threshold with no loaded mini-dimension yields false instead
            // of a world position.
            if (!capi.World.MiniDimensions.TryGetValue(subDimId, out var mini) || mini == null) return false;
            BlockPosShipResolver.TryGetShipBySubDimId(capi.World, subDimId, out var shipResolved);

            // Prefer the render-anchor registry; fall back to the ship entity's own behavior.
            var smoothing = ShipRenderAnchorRegistry.LookupSmoothing(subDimId) ?? shipResolved?.GetBehavior<EntityBehaviorShipVisualSmoothing>();
            long elapsedMs = ((IWorldAccessor)capi.World).ElapsedMilliseconds;
            if (shipResolved != null && smoothing != null)
            {
                Vec3d smoothed;
                float interpYaw;
                // When no lerped position is available the smoothing offset is zero, so the result
                // reduces to the rotated raw ship-to-mini-dim offset.
                Vec3d capturedOffset = smoothing.TryGetLerpedPos(elapsedMs, out smoothed, out interpYaw)
                    ? new Vec3d(smoothed.X - shipResolved.Pos.X, smoothed.Y - shipResolved.Pos.Y, smoothed.Z - shipResolved.Pos.Z)
                    : Vec3d.Zero;

                // The rotation uses the mini-dimension's own yaw so the result stays in the
                // same frame as the device's internal coordinates.
                shipYaw = mini.CurrentPos.Yaw;

                Vec3d minDimOffsetUnrotated = MiniDimCoords.OffsetToWorld(
                    dev.Position.X, dev.Position.InternalY, dev.Position.Z, mini);

                // Rotate the ship-to-mini-dim offset (plus the smoothing offset) about Y by the yaw
                // and add it to the unrotated world position.
                double cosYaw = Math.Cos(shipYaw);
                double sinYaw = Math.Sin(shipYaw);
                double dX = (shipResolved.Pos.X - mini.CurrentPos.X) + capturedOffset.X;
                double dY = shipResolved.Pos.Y - mini.CurrentPos.Y + capturedOffset.Y;
                double dZ = (shipResolved.Pos.Z - mini.CurrentPos.Z) + capturedOffset.Z;
                // Y-rotation by yaw, applied to the offset only. Example: yaw pi/2 with dX=1, dZ=0
                // gives rotatedX about 0, rotatedZ -1.
                double rotatedX = cosYaw * dX + sinYaw * dZ;
                double rotatedY = dY;
                double rotatedZ = -sinYaw * dX + cosYaw * dZ;

                worldVec = new Vec3d(
                    minDimOffsetUnrotated.X + rotatedX,
                    minDimOffsetUnrotated.Y + rotatedY,
                    minDimOffsetUnrotated.Z + rotatedZ);
            }
            else if (shipResolved != null)
            {
                shipYaw = mini.CurrentPos.Yaw;
                // The ship's position with the mini-dimension's orientation; the zeroed
                // constructor angles are replaced on the next lines.
                var shipPosYawed = new EntityPos(
                    shipResolved.Pos.X,
                    shipResolved.Pos.Y,
                    shipResolved.Pos.Z,
                    0f, 0f, 0f);
                shipPosYawed.Yaw = shipYaw;
                shipPosYawed.Pitch = mini.CurrentPos.Pitch;
                shipPosYawed.Roll = mini.CurrentPos.Roll;
                worldVec = MiniDimCoords.OffsetToWorld(
                    dev.Position.X, dev.Position.InternalY, dev.Position.Z, mini, shipPosYawed);
            }
            else
            {
                shipYaw = mini.CurrentPos.Yaw;
                worldVec = MiniDimCoords.OffsetToWorld(
                    dev.Position.X, dev.Position.InternalY, dev.Position.Z, mini);
            }

            // Fractional part in [0,1) per axis even for negatives: -2.25 floors to -3, leaving
            // 0.75.
            fracX = (float)(worldVec.X - Math.Floor(worldVec.X));
            fracY = (float)(worldVec.Y - Math.Floor(worldVec.Y));
            fracZ = (float)(worldVec.Z - Math.Floor(worldVec.Z));
            return true;
        }

        /// <summary>Test/internal seam: write a per-index state directly.</summary>
        internal static void SetPerIndexState(int index, bool isMiniDim, float fracX, float fracY, float fracZ)
        {
            // Growing through EnsurePerIndexStateCapacity resets 0..index, so a write that
            // triggers growth also clears earlier seeded entries.
            if (_perIndexState == null || _perIndexState.Length <= index)
            {
                EnsurePerIndexStateCapacity(index + 1);
            }
            _perIndexState![index] = new PerIndexState { IsMiniDim = isMiniDim, FracX = fracX, FracY = fracY, FracZ = fracZ };
        }

        /// <summary>Test/internal seam: stash a yaw value for ApplyMatrixCorrections to consume.</summary>
        internal static void StashShipYawPublic(float yawRad) => StashShipYaw(yawRad);

        /// <summary>Postfix logic: apply per-device world-bias correction to values[]
        /// for mini-dim cells. For world-frame devices the postfix is a no-op (skips).</summary>
        internal static void ApplyMatrixCorrections(float[] values, int index, float axisX, float axisY, float axisZ)
        {
            // Only indices the prefix marked as mini-dim are touched; all others are left as
            // vanilla wrote them.
            var st = ReadPerIndexState(index);
            if (!st.IsMiniDim) return;

            // Each device uses a 20-float stride; the 16 floats from index*20+4 are its 4x4
            // matrix, and offsets 12..14 are the translation.
            int off = index * 20 + 4;

            // Fractional world-position bias on the translation column.
            values[off + 12] += st.FracX;
            values[off + 13] += st.FracY;
            values[off + 14] += st.FracZ;

            // Shift the translation column by the yaw-rotated axis point minus the axis point.
            float yawRad = ReadStashedShipYaw();
            if (!float.IsNaN(yawRad) && st.HasShipYaw) yawRad = st.ShipYaw;
            // Without a stashed yaw only the fractional bias is applied.
            if (!float.IsNaN(yawRad))
            {
                float cosYaw = (float)Math.Cos(yawRad);
                float sinYaw = (float)Math.Sin(yawRad);
                // The axis point's shift under yaw. Example: yaw pi/2, axis (0.5,_,0.5) gives
                // colDx 0, colDz -1.
                float colDx = cosYaw * axisX + sinYaw * axisZ - axisX;
                float colDz = -sinYaw * axisX + cosYaw * axisZ - axisZ;
                values[off + 12] += colDx;
                values[off + 14] += colDz;
            }
        }

        /// <summary>Reset all diagnostics (test scaffolding helper).</summary>
        public static void ResetDiagnostics()
        {
            PrefixFireCount = 0L;
            EarlyReturnNoCapi = 0L;
            EarlyReturnNoDevicesDict = 0L;
            EarlyReturnDevicesDictReachableNonGeneric = 0L;
            EarlyReturnDevicesDictNonGenericTotalCount = 0L;
            EarlyReturnNoDispatcher = 0L;
            DispatcherLookupFallbackHit = 0L;
            DispatcherCreateDelegateThrew = 0L;
            LastStashedShipYaw = float.NaN;
            LastReadShipYawByPostfix = float.NaN;
            ZeroYawPostfixCalls = 0L;
            DevicesProcessed = 0L;
            MiniDimRewrites = 0L;
            WorldFrameDevices = 0L;
            ShipResolveFailed = 0L;
            YawPostRotationsApplied = 0L;
            SmoothingFallback = 0L;
        }

        private static void EnsureScratchInitialized()
        {
            // Created lazily per thread, since [ThreadStatic] initialisers run only on the first
            // thread.
            if (_rotMat == null) _rotMat = Mat4f.Create();
            if (_resultMat == null) _resultMat = Mat4f.Create();
        }

        /// <summary>
        /// Postfix yaw correction: premultiplies the matrix at values[index*20+4..+19]
        /// by T(+pivot) · Ry(yaw) · T(-pivot). Skipped when the stashed yaw is NaN
        /// (no active mini-dim frame) and for world-frame devices.
        /// </summary>
        internal static void ApplyShipYawPostRotation(float[] values, int index, float pivotX, float pivotY, float pivotZ)
        {
            float yawRad = ReadStashedShipYaw();
            if (!float.IsNaN(yawRad))
            {
                // Each device turns by its own ship's yaw; a world-frame device is not turned.
                var st = ReadPerIndexState(index);
                if (st.HasShipYaw) yawRad = st.ShipYaw;
                else if (!st.IsMiniDim) yawRad = float.NaN;
            }
            LastReadShipYawByPostfix = yawRad;
            // NaN means no mini-dim frame is active on this thread or the device is world-frame,
            // so vanilla matrices stay untouched.
            if (float.IsNaN(yawRad)) return;
            // Near-zero yaw still rotates; it is only counted.
            if (Math.Abs(yawRad) < 0.0001f) ZeroYawPostfixCalls++;

            EnsureScratchInitialized();
            // Build: T(+pivot) * Ry(yaw) * T(-pivot).
            Mat4f.Identity(_rotMat!);
            // Order gives T(+p)·Ry·T(-p): applied to a point, translate to the pivot, rotate,
            // translate back.
            Mat4f.Translate(_rotMat!, _rotMat!, pivotX, pivotY, pivotZ);
            Mat4f.RotateY(_rotMat!, _rotMat!, yawRad);
            Mat4f.Translate(_rotMat!, _rotMat!, -pivotX, -pivotY, -pivotZ);

            int baseOff = index * 20 + 4;
            float[] result = _resultMat!;
            // The matrix is copied out first because Mul writes into _rotMat, which is both an
            // input and the output.
            for (int i = 0; i < 16; i++) result[i] = values[baseOff + i];
            // Premultiplies, so the yaw acts after the existing transform, in the frame it
            // produced.
            Mat4f.Mul(_rotMat!, _rotMat!, result);
            for (int i = 0; i < 16; i++) values[baseOff + i] = _rotMat![i];

            YawPostRotationsApplied++;
        }

        /// <summary>Renderer types whose devices are wrapped for mini-dim rendering.
        /// Conservative whitelist; further types can be added via config.</summary>
        private static readonly HashSet<Type> WrapSafeRendererTypes = new()
        {
            typeof(GenericMechBlockRenderer),
            typeof(AngledGearsBlockRenderer),
            typeof(CreativeRotorRenderer),
        };

        /// <summary>Renderer types that are skipped by the frame wrap.</summary>
        private static readonly HashSet<Type> WrapSkipHandledRendererTypes = new()
        {
            typeof(PulverizerRenderer),
            typeof(AngledCageGearRenderer),
            typeof(TransmissionBlockRenderer),
            typeof(ClutchBlockRenderer),
        };

        /// <summary>Unknown renderer types already reported once in the verbose log.</summary>
        private static readonly HashSet<Type> UnknownRendererTypesLogged = new();

        /// <summary>Config-extensible renderer-type whitelist, set by
        /// <c>ShipMechRendererWrapExtraSafeTypes</c>; matches the type's FullName verbatim.</summary>
        private static bool IsConfigWhitelisted(Type rendererType)
        {
            var list = RenteVoModSystem.Config?.ShipMechRendererWrapExtraSafeTypes;
            if (list == null || list.Count == 0) return false;
            string? fullName = rendererType.FullName;
            return fullName != null && list.Contains(fullName);
        }

        /// <summary>Prefix core: replaces renderedDevices with a per-frame dictionary in which every
        /// mini-dim device is wrapped in a MiniDimDeviceWrapper carrying its world position.
        /// Returns the original dictionary for RestoreFrame, or null when nothing was replaced.</summary>
        internal static Dictionary<BlockPos, IMechanicalPowerRenderable>? PrepareFrame(MechBlockRenderer instance)
        {
            // Every early return here leaves renderedDevices unchanged and returns null, so
            // RestoreFrame writes nothing back.
            PrefixFireCount++;
            var capi = CapiField.GetValue(instance) as ICoreClientAPI;
            if (capi == null) { EarlyReturnNoCapi++; return null; }

            var devices = RenderedDevicesField.GetValue(instance);
            var devicesDict = devices as Dictionary<BlockPos, IMechanicalPowerRenderable>;
            if (devicesDict == null)
            {
                EarlyReturnNoDevicesDict++;
                if (devices is System.Collections.IDictionary nonGenericDict)
                {
                    EarlyReturnDevicesDictReachableNonGeneric++;
                    EarlyReturnDevicesDictNonGenericTotalCount += nonGenericDict.Count;
                }
                return null;
            }
            // An empty dictionary needs no wrapping.
            if (devicesDict.Count == 0) return null;

            // Type-whitelist gate: handled types are skipped, unknown types are skipped
            // with a one-time verbose diagnostic.
            var instanceType = instance.GetType();
            // Matching is exact on the runtime type, so subclasses of listed types count as
            // unknown.
            if (WrapSkipHandledRendererTypes.Contains(instanceType)) return null;
            if (!WrapSafeRendererTypes.Contains(instanceType) && !IsConfigWhitelisted(instanceType))
            {
                // HashSet.Add returns false after the first time, so each unknown type is logged
                // once per process.
                if (RenteVoModSystem.Config.VerboseLogging && UnknownRendererTypesLogged.Add(instanceType))
                {
                    ModLog.Debug(capi.Logger,
                        $"[ShipMechRender] Unknown MechBlockRenderer subclass '{instanceType.FullName}' " +
                        $"-- mini-dim wrap skipped (EC-5 whitelist). Its devices on ship decks render invisible " +
                        $"rather than risk a render-thread NRE from a hard cast. If this renderer pattern-matches " +
                        $"its device type (no unchecked cast), add the full type name to " +
                        $"ShipMechRendererWrapExtraSafeTypes in rentevo.json to re-enable on-deck rendering for it.");
                }
                return null;
            }

            long elapsedMs2 = ((IWorldAccessor)capi.World).ElapsedMilliseconds;

            // Each prefix call starts from a clean per-index state.
            EnsurePerIndexStateCapacity(devicesDict.Count);
            Dictionary<BlockPos, IMechanicalPowerRenderable>? replaced = null;
            float firstShipYaw = float.NaN;
            int idx = 0;

            // idx counts dictionary enumeration position and must move on every path, so the
            // postfix's index matches this order.
            foreach (var kvp in devicesDict)
            {
                DevicesProcessed++;
                var dev = kvp.Value;
                int subDimId = Dimensions.SubDimensionIdForPos(dev.Position.X, dev.Position.Z);

                // Sub-dimension ids below 1000000 are world-frame positions.
                if (subDimId < 1000000)
                {
                    WorldFrameDevices++;
                    // Until the first mini-dim device appears no copy exists; earlier passthrough
                    // entries are back-filled when it is made.
                    if (replaced != null) replaced[kvp.Key] = dev;
                    idx++;
                    continue;
                }

                if (!capi.World.MiniDimensions.TryGetValue(subDimId, out var mini) || mini == null)
                {
                    ShipResolveFailed++;
                    // Devices whose mini-dimension is not loaded stay unwrapped, with IsMiniDim
                    // left false.
                    if (replaced != null) replaced[kvp.Key] = dev;
                    idx++;
                    continue;
                }

                BlockPosShipResolver.TryGetShipBySubDimId(capi.World, subDimId, out var ship);

                // Prefer the render-anchor registry; fall back to the ship entity's own behavior.
                var smoothing = ShipRenderAnchorRegistry.LookupSmoothing(subDimId)
                    ?? ship?.GetBehavior<EntityBehaviorShipVisualSmoothing>();
                Vec3d worldVec;
                float shipYaw;
                if (ship != null && smoothing != null)
                {
                    // Smoothed path: rotate the ship-to-mini-dim offset plus the captured
                    // smoothing offset by the mini-dim yaw.
                    if (!smoothing.TryGetLerpedPos(elapsedMs2, out var sPos, out float interpYaw))
                    {
                        // With no lerp sample the ship's own position is used, so the capture
                        // offset below is zero.
                        sPos = new Vec3d(ship.Pos.X, ship.Pos.Y, ship.Pos.Z);
                        interpYaw = ship.Pos.Yaw;
                    }
                    var anchorCaptureOffset = new Vec3d(
                        sPos.X - ship.Pos.X,
                        sPos.Y - ship.Pos.Y,
                        sPos.Z - ship.Pos.Z);
                    shipYaw = mini.CurrentPos.Yaw;
                    worldVec = MiniDimCoords.OffsetToWorld(
                        dev.Position.X, dev.Position.InternalY, dev.Position.Z, mini);
                    // Rotation about Y: R(theta) = [[cos,0,sin],[0,1,0],[-sin,0,cos]].
                    float mainYaw = mini.CurrentPos.Yaw;
                    double cmy = Math.Cos(mainYaw), smy = Math.Sin(mainYaw);
                    double mdx = ship.Pos.X - mini.CurrentPos.X + anchorCaptureOffset.X;
                    double mdy = ship.Pos.Y - mini.CurrentPos.Y + anchorCaptureOffset.Y;
                    double mdz = ship.Pos.Z - mini.CurrentPos.Z + anchorCaptureOffset.Z;
                    double rx = cmy * mdx + smy * mdz;
                    double ry = mdy;
                    double rz = -smy * mdx + cmy * mdz;
                    worldVec = new Vec3d(
                        worldVec.X + rx,
                        worldVec.Y + ry,
                        worldVec.Z + rz);
                }
                else if (ship != null)
                {
                    // No smoothing: transform through the ship's position with the mini-dim orientation.
                    shipYaw = mini.CurrentPos.Yaw;
                    var shipPosYawed = new EntityPos(
                        ship.Pos.X, ship.Pos.Y, ship.Pos.Z, 0f, 0f, 0f);
                    shipPosYawed.Yaw = shipYaw;
                    shipPosYawed.Pitch = mini.CurrentPos.Pitch;
                    shipPosYawed.Roll = mini.CurrentPos.Roll;
                    worldVec = MiniDimCoords.OffsetToWorld(
                        dev.Position.X, dev.Position.InternalY, dev.Position.Z, mini,
                        shipPosYawed);
                    SmoothingFallback++;
                }
                else
                {
                    // Fallback: no ship entity resolved.
                    shipYaw = mini.CurrentPos.Yaw;
                    worldVec = MiniDimCoords.OffsetToWorld(
                        dev.Position.X, dev.Position.InternalY, dev.Position.Z, mini);
                    SmoothingFallback++;
                }

                MiniDimRewrites++;

                if (replaced == null)
                {
                    replaced = new Dictionary<BlockPos, IMechanicalPowerRenderable>(devicesDict.Count);
                    // Back-fills entries enumerated before the current device; the loop stops at
                    // that device by reference.
                    foreach (var earlier in devicesDict)
                    {
                        if (ReferenceEquals(earlier.Value, dev)) break;
                        replaced[earlier.Key] = earlier.Value;
                    }
                    // The first mini-dim device's yaw is stashed to mark the frame active; each
                    // mini-dim device's own yaw is kept in its per-index state.
                    firstShipYaw = shipYaw;
                }

                // The wrapper gets the whole-block position, and the fraction is stored per index
                // for the postfix to add back.
                int floorX = (int)System.Math.Floor(worldVec.X);
                int floorY = (int)System.Math.Floor(worldVec.Y);
                int floorZ = (int)System.Math.Floor(worldVec.Z);
                var newPos = new BlockPos(floorX, floorY, floorZ);
                float fracX = (float)(worldVec.X - floorX);
                float fracY = (float)(worldVec.Y - floorY);
                float fracZ = (float)(worldVec.Z - floorZ);

                // Indices past the array's end get no stored state and read as not mini-dim.
                if (idx < _perIndexState!.Length) // Defensive — sized by EnsurePerIndexStateCapacity.
                    _perIndexState[idx] = new PerIndexState { IsMiniDim = true, FracX = fracX, FracY = fracY, FracZ = fracZ, HasShipYaw = true, ShipYaw = shipYaw };

                var newDev = new MiniDimDeviceWrapper(dev, newPos, shipYaw);
                replaced[kvp.Key] = newDev;

                idx++;
            }

            if (replaced == null) return null;
            // The replaced map is swapped in only for this call; the original goes out via __state
            // for RestoreFrame.
            RenderedDevicesField.SetValue(instance, replaced);
            // Stashed only when something was replaced, so frames with no mini-dim device leave
            // the stash as it was.
            StashShipYaw(firstShipYaw);
            return devicesDict;
        }

        /// <summary>Postfix restore: puts the original renderedDevices dictionary back (when one
        /// was replaced) and clears the stashed yaw.</summary>
        internal static void RestoreFrame(MechBlockRenderer instance, Dictionary<BlockPos, IMechanicalPowerRenderable>? originalDict)
        {
            if (originalDict != null)
                RenderedDevicesField.SetValue(instance, originalDict);
            // Cleared unconditionally so a later call on this thread, including world-only frames,
            // never reuses this frame's yaw.
            StashShipYaw(float.NaN);
        }
    }
}
