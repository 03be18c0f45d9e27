using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RenteVo.Shipwright.Shipyard;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Animation anchor rewrite. Mini-dim BlockEntity
/// animations driven by <see cref="AnimatableRenderer"/> compute their
/// pose from <c>AnimatableRenderer.pos</c>, which holds the offset coord.
///
/// The patch rewrites <c>renderer.pos</c> (and <c>renderer.rotationDeg.Y</c>
/// + the <c>CustomTransform</c> matrix) to the rendered hull's pose in a
/// Prefix on <c>OnRenderFrame</c>, then restores them in the Postfix so
/// the client-side override doesn't carry into other code paths.
///
/// Anchor source:
///   - a live ship for the subdim -> that ship's pose (smoothed
///     translation when the smoothing registry has samples).
///   - else -> the MiniDimension's own pose.
///
/// Cache: the offset coord + subdim id of <c>AnimatableRenderer.pos</c>
/// is captured on the first frame the patch fires and reused on later
/// frames; the entry is dropped when the renderer is disposed.
/// </summary>
public static class ShipAnimationAnchorPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.animationanchor";
    private static Harmony? harmony;

    /// <summary>
    /// Install the animation anchor patch.
    /// </summary>
    public static void Install(ICoreClientAPI capi)
    {
        // Install does nothing while a Harmony instance exists.
        if (harmony != null) return;

        try
        {
            harmony = new Harmony(HarmonyId);

            // Prefix and Postfix on OnRenderFrame so the pose mutation
            // fences the entire OnRenderFrame body.
            harmony.CreateClassProcessor(typeof(ShipAnimationAnchorOnRenderFramePatch)).Patch();

            // Dispose-time OffsetCache entry cleanup.
            harmony.CreateClassProcessor(typeof(ShipAnimationAnchorDisposePatch)).Patch();

            capi.Logger.Notification(
                "[shipwright] Animation anchor rewrite installed (M5.8 Shard D): mini-dim BlockEntity animations now render at the rendered hull's pose, not the offset coord.");
        }
        catch (Exception ex)
        {
            capi.Logger.Error(
                "[shipwright] Animation anchor patch failed to install: {0}\n" +
                "Mini-dim BE animations will continue to render at the offset coord (invisible). " +
                "Other Shipwright features unaffected.\n{1}",
                ex.Message,
                ex.StackTrace);
            // Resetting to null lets a later Install call try again.
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}

/// <summary>
/// Prefix + Postfix on <see cref="AnimatableRenderer.OnRenderFrame(float, EnumRenderStage)"/>.
/// Mutates <c>AnimatableRenderer.pos</c> + <c>rotationDeg.Y</c> +
/// <c>CustomTransform</c> to the rendered hull's pose at the top of the
/// frame, restores them at the bottom. Captures the previous values in
/// a per-frame struct stashed by the prefix and unpacked by the postfix.
///
/// <c>__state</c> carries the original values across the call boundary
/// so the Postfix can restore them.
/// </summary>
[HarmonyPatch]
public static class ShipAnimationAnchorOnRenderFramePatch
{
    /// <summary>
    /// Resolved in the static initializer, so a missing field throws the first time the class is
    /// used, which happens inside Install's try block.
    /// </summary>
    private static readonly FieldInfo PosField = ResolvePosField();
    /// <summary>
    /// Keyed by renderer reference, and every access goes through OffsetCacheLock. Entries leave
    /// only through the Dispose postfix, so an undisposed renderer keeps its entry.
    /// </summary>
    private static readonly Dictionary<AnimatableRenderer, OffsetSnapshot> OffsetCache = new();
    private static readonly object OffsetCacheLock = new();
    private static readonly FieldInfo CapiField = ResolveCapiField();

    /// <summary>Drops the cached offset snapshot for a renderer.</summary>
    public static void RemoveFromOffsetCache(AnimatableRenderer renderer)
    {
        lock (OffsetCacheLock)
        {
            OffsetCache.Remove(renderer);
        }
    }

    private static FieldInfo ResolvePosField()
    {
        var posInfo = AccessTools.Field(typeof(AnimatableRenderer), "pos");
        if (posInfo == null)
        {
            throw new InvalidOperationException(
                "[shipwright] AnimatableRenderer.pos field not found -- VS API drift. " +
                "Animation anchor rewrite cannot install. " +
                "Re-survey the renderer's field layout per M5.8 Shard D spec.");
        }
        return posInfo;
    }

    private static FieldInfo ResolveCapiField()
    {
        var capiInfo = AccessTools.Field(typeof(AnimatableRenderer), "capi");
        if (capiInfo == null)
        {
            throw new InvalidOperationException(
                "[shipwright] AnimatableRenderer.capi field not found -- VS API drift. " +
                "Animation anchor rewrite cannot install. " +
                "Re-survey the renderer's field layout per M5.8 Shard D spec.");
        }
        return capiInfo;
    }

    /// <summary>Cached offset-coord snapshot, populated on first frame.</summary>
    private struct OffsetSnapshot
    {
        /// <summary>
        /// Captured on the first frame, before any rewrite, so these hold the offset coord and base
        /// rotation rather than a mutated pose.
        /// </summary>
        public double OffsetX;
        public double OffsetY;
        public double OffsetZ;
        public int SubId;
        public float BaseRotY;
    }

    [HarmonyTargetMethod]
    public static System.Reflection.MethodBase TargetMethod()
    {
        var method = AccessTools.Method(
            typeof(AnimatableRenderer),
            "OnRenderFrame",
            new[] { typeof(float), typeof(EnumRenderStage) });
        if (method == null)
        {
            throw new InvalidOperationException(
                "[shipwright] AnimatableRenderer.OnRenderFrame(float, EnumRenderStage) not found -- " +
                "VS API drift. Animation anchor rewrite cannot install. " +
                "Re-survey the renderer's render entry point per M5.8 Shard D spec.");
        }
        return method;
    }

    /// <summary>
    /// State the Prefix stashes for the Postfix to restore.
    /// </summary>
    public struct OriginalPose
    {
        /// <summary>
        /// Postfix restores only when this is true, and Prefix sets it last, so any early return
        /// leaves the renderer untouched.
        /// </summary>
        public bool Mutated;
        public double OriginalX;
        public double OriginalY;
        public double OriginalZ;
        public float OriginalRotY;
        public float[]? OriginalCustomTransform;
        public float OriginalScaleX;
    }

    [HarmonyPrefix]
    public static void Prefix(
        AnimatableRenderer __instance,
        out OriginalPose __state)
    {
        // Defaulting here means every early return below leaves Mutated false.
        __state = default;

        // Cheap early-out: skip when the renderer isn't going to draw
        // this frame anyway.
        if (!__instance.ShouldRender) return;

        // pos is a `Vec3d`; reference field. If somehow null, we just skip.
        var posVec = PosField.GetValue(__instance) as Vec3d;
        if (posVec == null) return;

        OffsetSnapshot snap;
        bool cached;
        lock (OffsetCacheLock)
        {
            cached = OffsetCache.TryGetValue(__instance, out snap);
        }

        if (!cached)
        {
            // First-frame populate: if the renderer's pos is inside
            // a subdim, cache the offset coord + subdim id for future
            // frames.
            int offX = (int)Math.Floor(posVec.X);
            int offZ = (int)Math.Floor(posVec.Z);
            int sub = Dimensions.SubDimensionIdForPos(offX, offZ);
            // Renderers below the threshold are never cached, so they repeat this floor-and-lookup
            // check every frame.
            if (sub < ShipBedRespawnConstants.MiniDimSubIdThreshold)
            {
                // Not a mini-dim renderer; skip.
                return;
            }

            snap = new OffsetSnapshot
            {
                OffsetX = posVec.X,
                OffsetY = posVec.Y,
                OffsetZ = posVec.Z,
                SubId = sub,
                BaseRotY = __instance.rotationDeg?.Y ?? 0f,
            };
            lock (OffsetCacheLock)
            {
                OffsetCache[__instance] = snap;
            }
        }

        var capi = (ICoreClientAPI?)CapiField.GetValue(__instance);
        if (capi == null) return;

        // The cached SubId survives the hull going away. Returning here skips the rewrite until
        // the mini-dimension is back.
        if (!capi.World.MiniDimensions.TryGetValue(snap.SubId, out var miniDim) || miniDim == null)
        {
            // Hull despawned or removed since last frame. Leave the
            // renderer at its offset coord.
            return;
        }

        EntityChunkyShip? ship = null;
        if (BlockPosShipResolver.TryGetShipBySubDimId(capi.World, snap.SubId, out var resolvedShip))
        {
            ship = resolvedShip;
        }

        // Smoothed-correction drift compensation for animations; see
        // ShipRenderAnchorRegistry.cs.
        var smoothing = ShipRenderAnchorRegistry.LookupSmoothing(snap.SubId);

        // Capture original values for the Postfix to restore.
        __state.OriginalX = posVec.X;
        __state.OriginalY = posVec.Y;
        __state.OriginalZ = posVec.Z;
        __state.OriginalRotY = __instance.rotationDeg?.Y ?? 0f;

        // Compute the world position via OffsetToWorld on the rendered
        // pose. The + 0.5 on X/Z moves the cell corner to the cube
        // center for the transform and is taken off again afterwards.
        // When the smoother is present, the anchor translation is the
        // lerped position (if it has samples) with the ship's rotation.
        Vec3d worldPos;
        float renderYawDeg;
        float worldPosRelYawRad = 0f;
        float smoothingYawOffset = 0f;
        if (ship != null && smoothing != null)
        {
            long smoothNowMs = capi.World.ElapsedMilliseconds;
            // This offset only feeds the trace output; renderYawDeg does not include it.
            float smoothingYawOffsetValue = smoothing.GetRenderYawOffset(smoothNowMs);
            EntityPos anchorPose;
            // Only the translation is smoothed; yaw, pitch and roll always come from the live ship
            // pose.
            if (smoothing.TryGetLerpedPos(smoothNowMs, out var lerpedTranslation, out _))
            {
                anchorPose = new EntityPos(
                    lerpedTranslation.X, lerpedTranslation.Y, lerpedTranslation.Z,
                    0f, 0f, 0f);
            }
            else
            {
                anchorPose = new EntityPos(
                    ship.Pos.X, ship.Pos.Y, ship.Pos.Z,
                    0f, 0f, 0f);
            }
            anchorPose.Yaw = ship.Pos.Yaw;
            anchorPose.Pitch = ship.Pos.Pitch;
            anchorPose.Roll = ship.Pos.Roll;
            worldPos = MiniDimCoords.OffsetToWorld(
                snap.OffsetX + 0.5,
                snap.OffsetY,
                snap.OffsetZ + 0.5,
                miniDim,
                anchorPose);
            worldPos.X -= 0.5;
            worldPos.Z -= 0.5;
            // Yaw is held in radians; a yaw of π/2 gives 90 degrees.
            renderYawDeg = (float)(anchorPose.Yaw * 180.0 / Math.PI);
            worldPosRelYawRad = ship.Pos.Yaw;
            smoothingYawOffset = smoothingYawOffsetValue;
        }
        else if (ship != null)
        {
            // Smoothing registry cold for this subdim: use the live
            // ship pose.
            worldPos = MiniDimCoords.OffsetToWorld(
                snap.OffsetX + 0.5,
                snap.OffsetY,
                snap.OffsetZ + 0.5,
                miniDim,
                ship.Pos);
            worldPos.X -= 0.5;
            worldPos.Z -= 0.5;
            renderYawDeg = (float)(ship.Pos.Yaw * 180.0 / Math.PI);
            worldPosRelYawRad = ship.Pos.Yaw;
        }
        else
        {
            // MiniDimension fallback: no ship for this subdim, so the
            // only anchor we can read is its own CurrentPos.
            worldPos = MiniDimCoords.OffsetToWorld(
                snap.OffsetX + 0.5,
                snap.OffsetY,
                snap.OffsetZ + 0.5,
                miniDim);
            worldPos.X -= 0.5;
            worldPos.Z -= 0.5;
            renderYawDeg = (float)(miniDim.CurrentPos.Yaw * 180.0 / Math.PI);
            worldPosRelYawRad = miniDim.CurrentPos.Yaw;
        }

        // pos is the renderer's own Vec3d, so writing its components moves the renderer without a
        // field write; Postfix restores the same object.
        posVec.X = worldPos.X;
        posVec.Y = worldPos.Y;
        posVec.Z = worldPos.Z;

        // Sync rotationDeg.Y so downstream code that reads it computes
        // correctly. Adds to base rotY.
        if (__instance.rotationDeg != null)
        {
            // The hull yaw is added to the block's own rotation, e.g. base 90 plus hull 45 gives
            // 135.
            __instance.rotationDeg.Y = snap.BaseRotY + renderYawDeg;
        }

        // ScaleX mirror compensation (S-x-flip around the unit-cube pivot).
        // Snapshot the original CustomTransform so the Postfix can
        // restore it -- composing onto a per-frame mutated array
        // would compound across frames.
        __state.OriginalScaleX = __instance.ScaleX;
        __state.OriginalCustomTransform = __instance.CustomTransform;

        // The tolerance keeps float noise from taking the mirror path; any ScaleX meaningfully
        // away from 1 does.
        bool needsMirror = Math.Abs(__instance.ScaleX - 1f) > 0.0001f;
        bool hasOriginalRot = __instance.CustomTransform != null;
        bool renderRot = false;

        if (needsMirror)
        {
            float baseRotYRad = snap.BaseRotY * 0.017453292f;
            float yawRad = (float)(renderYawDeg * Math.PI / 180.0);
            float sx = __instance.ScaleX;

            // The whole pose pivots on the cube centre (0.5, 0, 0.5): base rotation, then the X
            // mirror, then hull yaw. Changing the order mirrors across the wrong axis.
            var mat = new Matrixf();
            mat.Translate(0.5f, 0f, 0.5f)
               .RotateY(yawRad)
               .Scale(sx, 1f, 1f)
               .RotateY(baseRotYRad)
               .Translate(-0.5f, 0f, -0.5f);
            __instance.CustomTransform = mat.Values;
            renderRot = true;

            if (__instance.rotationDeg != null)
            {
                // The hull yaw now lives in CustomTransform; keeping base plus yaw in rotationDeg
                // would apply it twice.
                __instance.rotationDeg.Y = snap.BaseRotY;
            }
        }
        else if (hasOriginalRot)
        {
            // Unmirrored with an existing transform: pre-multiply the
            // hull yaw rotation onto the original TRS.
            var origTrs = __instance.CustomTransform!;
            float yawRad = (float)(renderYawDeg * Math.PI / 180.0);

            var compose = new Matrixf();
            compose.Translate(0.5f, 0f, 0.5f)
                   .RotateY(yawRad)
                   .Translate(-0.5f, 0f, -0.5f);
            // The product is written into compose.Values, so the original array stays intact for
            // the Postfix to put back.
            Mat4f.Multiply(compose.Values, compose.Values, origTrs);
            __instance.CustomTransform = compose.Values;
            renderRot = true;

            if (__instance.rotationDeg != null)
            {
                __instance.rotationDeg.Y = snap.BaseRotY;
            }
        }

        // Tracing sits in an empty catch so it can never disturb rendering.
        if (RendererFrameAnchorTrace.IsActive)
        {
            try
            {
                var offsetBp = new Vintagestory.API.MathTools.BlockPos(
                    (int)Math.Floor(snap.OffsetX),
                    (int)Math.Floor(snap.OffsetY) % 32768,
                    (int)Math.Floor(snap.OffsetZ),
                    1);
                var worldBp = new Vintagestory.API.MathTools.BlockPos(
                    (int)Math.Floor(worldPos.X),
                    (int)Math.Floor(worldPos.Y),
                    (int)Math.Floor(worldPos.Z),
                    0);

                double eyeDist = double.NaN;
                var player = ((IPlayer?)capi.World.Player)?.Entity;
                if (player != null)
                {
                    double dx = worldPos.X - player.Pos.X;
                    double dy = worldPos.Y - player.Pos.Y;
                    double dz = worldPos.Z - player.Pos.Z;
                    eyeDist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                }

                long legacyKey = offsetBp.GetHashCode();
                string attachableTypeName = __instance.GetType().Name;
                long shipEntityId = ship?.EntityId ?? -1L;

                RendererFrameAnchorTrace.EmitAnimationAnchor(
                    attachableTypeName,
                    legacyKey,
                    offsetBp,
                    worldBp,
                    true,
                    eyeDist,
                    shipEntityId,
                    ClientRenderFrameCounter.Counter,
                    worldPosRelYawRad,
                    smoothingYawOffset,
                    renderYawDeg,
                    renderRot,
                    __state.OriginalScaleX);
            }
            catch
            {
            }
        }

        // Set only after every mutation above has been made.
        __state.Mutated = true;
    }

    [HarmonyPostfix]
    public static void Postfix(AnimatableRenderer __instance, OriginalPose __state)
    {
        if (!__state.Mutated) return;

        // The field is re-read rather than taken from __state; a null pos skips only the position
        // restore.
        var posVec = PosField.GetValue(__instance) as Vec3d;
        if (posVec != null)
        {
            posVec.X = __state.OriginalX;
            posVec.Y = __state.OriginalY;
            posVec.Z = __state.OriginalZ;
        }

        if (__instance.rotationDeg != null)
        {
            __instance.rotationDeg.Y = __state.OriginalRotY;
        }

        // Restore CustomTransform + ScaleX to their original pre-mutation
        // values. Leaving our overlay in place would compound onto the
        // next frame's mutation.
        __instance.CustomTransform = __state.OriginalCustomTransform;
        __instance.ScaleX = __state.OriginalScaleX;
    }
}
