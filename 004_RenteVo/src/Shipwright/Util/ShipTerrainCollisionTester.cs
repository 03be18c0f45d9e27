using System;
using System.Collections.Generic;
using RenteVo.Shipwright.Behaviors;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Discrete-stepping collision and scrape tester for the chunky ship. Given a
    /// cached hull-surface result, the current local→world mapping of the ship's
    /// mini dimension, and a single tick's proposed motion, this class reports how
    /// much of the motion each axis may take, which kind of contact stopped it, a
    /// world-space anchor for the visual feedback, and the breakable vegetation
    /// the probes passed through.
    ///
    /// Motion is resolved into four independent candidates:
    ///   kX   — translation along world X          (uses FacePlusX or FaceMinusX)
    ///   kY   — translation along world Y          (uses FacePlusY or FaceMinusY)
    ///   kZ   — translation along world Z          (uses FacePlusZ or FaceMinusZ)
    ///   kYaw — yaw rotation                       (uses FacePlusX and FaceMinusX)
    /// Each translation candidate is clamped independently against its own
    /// leading face only.
    ///
    /// The tester does not change world blocks. The yaw probe temporarily changes
    /// the dimension's yaw and restores it before returning. The caller consumes
    /// the returned <see cref="CollisionResult"/>.
    /// </summary>
    public static class ShipTerrainCollisionTester
    {
        // Axis-bit flags stored on CollisionResult.ContactAxes.
        public const byte AxisBitX = 1 << 0;
        public const byte AxisBitY = 1 << 1;
        public const byte AxisBitZ = 1 << 2;
        public const byte AxisBitYaw = 1 << 3;

        // Fractions this small are snapped to zero travel.
        private const double ResolvedFractionFloor = 1e-4;

        /// <summary>Scrape band height above the hull keel (world Y).</summary>
        public const double ScrapeBandHeight = 1.5;

        /// <summary>
        /// Probes each non-zero axis of <paramref name="proposed"/> separately.
        /// Translation axes march a voxel ray from every cell of the leading face;
        /// yaw is bisected over the ±X faces. Each k is the admissible fraction of
        /// that axis' motion, in [0,1].
        /// </summary>
        public static CollisionResult Probe(
            IWorldAccessor world,
            EntityChunkyShip ship,
            HullSurfaceResult surface,
            ProposedMotion proposed)
        {
            // A missing world or ship yields full travel on every axis rather than a stop, so
            // callers never freeze a ship for lack of context.
            if (world == null || ship == null) return CollisionResult.NoContact;

            IMiniDimension dim = ship.Dimension;
            if (dim == null) { return CollisionResult.NoContact; }
            // A hull with no solid voxels has no faces to probe, so it moves freely.
            if (surface == null || surface.SolidVoxelCount == 0) return CollisionResult.NoContact;

            bool translationPending = proposed.DeltaX != 0.0 || proposed.DeltaY != 0.0 || proposed.DeltaZ != 0.0;
            bool yawPending = proposed.DeltaYaw != 0.0f;
            if (!translationPending && !yawPending) return CollisionResult.NoContact;

            IBlockAccessor blockAccess = world.BlockAccessor;
            if (blockAccess == null) return CollisionResult.NoContact;

            double keelWorldY = ComputeKeelWorldY(ship);

            double kX = 1.0, kY = 1.0, kZ = 1.0, kYaw = 1.0;
            ContactKind kindX = ContactKind.None;
            ContactKind kindY = ContactKind.None;
            ContactKind kindZ = ContactKind.None;
            ContactKind kindYaw = ContactKind.None;
            Vec3d contactX = null, contactY = null, contactZ = null, contactYaw = null;

            HashSet<BlockPos> breakableSet = null;

            if (proposed.DeltaX != 0.0)
            {
                // Each axis is probed on its own from the current pose, so diagonal motion can
                // slide along a wall: X blocked at 0 still lets Z take its full 1.0.
                ProbeLinearAxis(blockAccess, dim, surface,
                    proposed.DeltaX, 0.0, 0.0, isVerticalAxis: false, keelWorldY: keelWorldY,
                    breakableSet: ref breakableSet, out kX, out kindX, out contactX);
            }
            if (proposed.DeltaY != 0.0)
            {
                ProbeLinearAxis(blockAccess, dim, surface,
                    0.0, proposed.DeltaY, 0.0, isVerticalAxis: true, keelWorldY: keelWorldY,
                    breakableSet: ref breakableSet, out kY, out kindY, out contactY);
            }
            if (proposed.DeltaZ != 0.0)
            {
                ProbeLinearAxis(blockAccess, dim, surface,
                    0.0, 0.0, proposed.DeltaZ, isVerticalAxis: false, keelWorldY: keelWorldY,
                    breakableSet: ref breakableSet, out kZ, out kindZ, out contactZ);
            }
            if (yawPending)
            {
                // Yaw runs last and mutates the dimension's yaw during the probe; the translation
                // probes above see the unrotated pose.
                ProbeYawAxis(blockAccess, dim, ship, surface, proposed.DeltaYaw, keelWorldY,
                    ref breakableSet, out kYaw, out kindYaw, out contactYaw);
            }

            // Snap tiny positive fractions to zero so float noise from a contact right at the
            // start does not creep the hull into the solid a hair per tick; exact zero and values
            // at or above the floor pass through.
            if (kX > 0.0 && kX < ResolvedFractionFloor) kX = 0.0;
            if (kY > 0.0 && kY < ResolvedFractionFloor) kY = 0.0;
            if (kZ > 0.0 && kZ < ResolvedFractionFloor) kZ = 0.0;
            if (kYaw > 0.0 && kYaw < ResolvedFractionFloor) kYaw = 0.0;

            // The set is copied to a list so the result does not share the live set; duplicate
            // positions from several probes are already merged by the set.
            IReadOnlyList<BlockPos> breakable = breakableSet == null
                ? Array.Empty<BlockPos>()
                : new List<BlockPos>(breakableSet);

            bool anyContact = kindX != ContactKind.None
                           || kindY != ContactKind.None
                           || kindZ != ContactKind.None
                           || kindYaw != ContactKind.None;

            if (!anyContact && breakable.Count == 0)
            {
                return CollisionResult.NoContact;
            }

            // Vegetation was met but nothing blocks, so all k stay 1.0 and only the breakable list
            // matters.
            if (!anyContact)
            {
                return new CollisionResult(kX, kY, kZ, kYaw,
                    ContactKind.None, ContactKind.None, ContactKind.None, ContactKind.None,
                    Array.Empty<Vec3d>(), breakable);
            }

            // Use the first non-null contact point for the highlight anchor:
            // X, then Y, then Z, then Yaw.
            Vec3d chosenContact = contactX ?? contactY ?? contactZ ?? contactYaw;
            // Only one anchor is reported even when several axes clamped, and it can be empty if
            // every clamped axis lacked a point.
            IReadOnlyList<Vec3d> contactPoints = chosenContact != null
                ? new List<Vec3d>(1) { chosenContact }
                : Array.Empty<Vec3d>();

            return new CollisionResult(kX, kY, kZ, kYaw,
                kindX, kindY, kindZ, kindYaw,
                contactPoints, breakable);
        }

        /// <summary>
        /// Ray-march the proposed delta for a single translation axis from every
        /// cell of the leading-motion face, stepping one voxel at a time via
        /// Amanatides–Woo DDA. The smallest hit fraction wins and produces
        /// <c>fraction</c>, <c>contact</c> (the swept world point where that
        /// face cell meets the solid) and <c>kind</c>.
        ///
        /// Breakable vegetation walked through populates
        /// <paramref name="breakableSet"/> (lazily created).
        /// </summary>
        private static void ProbeLinearAxis(
            IBlockAccessor blockAccess,
            IMiniDimension dim,
            HullSurfaceResult surface,
            double deltaX,
            double deltaY,
            double deltaZ,
            bool isVerticalAxis,
            double keelWorldY,
            ref HashSet<BlockPos> breakableSet,
            out double fraction,
            out ContactKind kind,
            out Vec3d contact)
        {
            fraction = 1.0;
            kind = ContactKind.None;
            contact = null;

            IReadOnlyList<Vec3i> leadingFace = SelectLeadingFace(surface, deltaX, deltaY, deltaZ);
            // A missing face on the moving side means nothing leads in that direction, so the axis
            // is left unclamped.
            if (leadingFace.Count == 0) return; // degenerate hull shape — no face on this axis

            double spatialSq = deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ;
            if (spatialSq <= 0.0) return;

            BlockPos scratch = new BlockPos(0);
            double bestFraction = 1.0;
            Vec3d bestPoint = null;

            // Pick the smallest fraction across all leading-face cells.
            for (int fi = 0; fi < leadingFace.Count; fi++)
            {
                Vec3i f = leadingFace[fi];
                // Rays start at the cell centre, so a 0.5 offset means a wall half a block ahead
                // is reached at t = 0.5 / |delta| per block of delta.
                Vec3d origin = MiniDimCoords.LocalArrayToWorld(f.X + 0.5, f.Y + 0.5, f.Z + 0.5, dim);
                double m = SweepDdaToFirstSolid(blockAccess, scratch,
                    origin.X, origin.Y, origin.Z,
                    deltaX, deltaY, deltaZ,
                    ref breakableSet,
                    out Vec3d cellContact);
                if (m < bestFraction)
                {
                    bestFraction = m;
                    bestPoint = cellContact;
                    // Zero is the lowest possible fraction, so the remaining face cells cannot
                    // improve it.
                    if (m <= 0.0) break;
                }
            }

            // No face cell hit anything inside the segment, so kind stays None and fraction stays
            // 1.0.
            if (bestFraction >= 1.0) return;

            // Vertical contact is always a wall; horizontal contact is classified
            // by its height above the keel.
            fraction = bestFraction;
            contact = bestPoint;

            // Vertical motion into terrain is never a scrape, whatever its height.
            if (isVerticalAxis)
            {
                kind = ContactKind.Wall;
                return;
            }
            // With a NaN height the comparison in ClassifyContact is false, so the contact is
            // treated as a wall.
            double czY = bestPoint != null ? bestPoint.Y : double.NaN;
            kind = ClassifyContact(czY, keelWorldY);
        }

        /// <summary>
        /// Pick the face boundary list that matches the sign of the first non-zero
        /// component of the proposed motion (X, then Y, then Z), or an empty list
        /// when all components are zero.
        /// </summary>
        private static IReadOnlyList<Vec3i> SelectLeadingFace(
            HullSurfaceResult surface,
            double dx, double dy, double dz)
        {
            // Only one component is expected to be non-zero per call; with several, X wins, then
            // Y, then Z.
            if (dx > 0.0) return surface.FacePlusX;
            if (dx < 0.0) return surface.FaceMinusX;
            if (dy > 0.0) return surface.FacePlusY;
            if (dy < 0.0) return surface.FaceMinusY;
            if (dz > 0.0) return surface.FacePlusZ;
            if (dz < 0.0) return surface.FaceMinusZ;
            return Array.Empty<Vec3i>();
        }

        /// <summary>
        /// Amanatides–Woo voxel walk from the origin along the proposed delta
        /// <paramref name="dx"/>,<paramref name="dy"/>,<paramref name="dz"/>.
        /// Reports the first collision-solid cell within the proposed segment and
        /// returns the entry fraction (0 = at the start cell, 1 = full motion) with
        /// the contact world-point at the swept position.
        /// A zero-length segment returns <c>fraction = 1, contact = null</c>.
        /// </summary>
        private static double SweepDdaToFirstSolid(
            IBlockAccessor blockAccess,
            BlockPos scratch,
            double originX, double originY, double originZ,
            double dx, double dy, double dz,
            ref HashSet<BlockPos> breakableSet,
            out Vec3d contact)
        {
            contact = null;

            double spatialSq = dx * dx + dy * dy + dz * dz;
            // Segments shorter than 1e-9 blocks are treated as no motion, avoiding huge 1/d step
            // sizes.
            if (spatialSq < 1e-18) return 1.0;

            int cx = (int)Math.Floor(originX);
            int cy = (int)Math.Floor(originY);
            int cz = (int)Math.Floor(originZ);

            int stepX = dx > 0.0 ? 1 : (dx < 0.0 ? -1 : 0);
            int stepY = dy > 0.0 ? 1 : (dy < 0.0 ? -1 : 0);
            int stepZ = dz > 0.0 ? 1 : (dz < 0.0 ? -1 : 0);

            double tMaxX = NextBoundaryT(originX, cx, stepX, dx);
            double tMaxY = NextBoundaryT(originY, cy, stepY, dy);
            double tMaxZ = NextBoundaryT(originZ, cz, stepZ, dz);

            // tDelta is the t spent crossing one whole cell on that axis; with dx = 0.25 a cell
            // takes t = 4, so the segment never leaves the cell on that axis.
            double tDeltaX = stepX != 0 ? Math.Abs(1.0 / dx) : double.PositiveInfinity;
            double tDeltaY = stepY != 0 ? Math.Abs(1.0 / dy) : double.PositiveInfinity;
            double tDeltaZ = stepZ != 0 ? Math.Abs(1.0 / dz) : double.PositiveInfinity;

            // Origin cell can already be solid — treat as immediate stop.
            scratch.Set(cx, cy, cz);
            // Terrain is always read in the main world dimension, not the ship's own mini
            // dimension.
            scratch.SetDimension(0);
            Block startBlock = blockAccess.GetBlock(scratch, BlockLayersAccess.Solid);
            // Vegetation in the start cell is collected, not treated as a stop, so a hull sitting
            // in seaweed can still move.
            if (IsBreakableVegetation(startBlock))
            {
                AddBreakable(ref breakableSet, scratch);
            }
            else if (IsCollisionSolid(startBlock))
            {
                contact = new Vec3d(originX, originY, originZ);
                return 0.0;
            }

            // Caps the walk at 64 cell crossings; a segment longer than that is reported as
            // unblocked past the cap.
            const int MaxIterations = 64;
            for (int iter = 0; iter < MaxIterations; iter++)
            {
                double t;
                // Ties go to X, then Y, so an exact edge crossing advances one axis per iteration
                // and no diagonal cell is skipped.
                if (tMaxX <= tMaxY && tMaxX <= tMaxZ)
                {
                    t = tMaxX;
                    cx += stepX;
                    tMaxX += tDeltaX;
                }
                else if (tMaxY <= tMaxZ)
                {
                    t = tMaxY;
                    cy += stepY;
                    tMaxY += tDeltaY;
                }
                else
                {
                    t = tMaxZ;
                    cz += stepZ;
                    tMaxZ += tDeltaZ;
                }

                // The next boundary lies beyond the proposed motion, so the rest of the segment is
                // free.
                if (t > 1.0) return 1.0;

                scratch.Set(cx, cy, cz);
                scratch.SetDimension(0);
                Block b = blockAccess.GetBlock(scratch, BlockLayersAccess.Solid);
                if (IsBreakableVegetation(b))
                {
                    AddBreakable(ref breakableSet, scratch);
                    // Plants have no collision boxes and the walk keeps going, so every plant
                    // along the path is collected.
                    continue;
                }
                if (IsCollisionSolid(b))
                {
                    // The contact is on the ray at the boundary entry, not at the block centre.
                    contact = new Vec3d(
                        originX + dx * t,
                        originY + dy * t,
                        originZ + dz * t);
                    return t;
                }
            }
            return 1.0;
        }

        /// <summary>
        /// Voxel-crossing t for the Amanatides–Woo walker. For a positive step the
        /// next face crossed is at integer (cellIndex + 1); for a negative step at
        /// cellIndex; for a zero step the walker will never advance along that
        /// axis and we return +∞.
        /// </summary>
        private static double NextBoundaryT(double origin, int cellIndex, int step, double dir)
        {
            if (step == 0) return double.PositiveInfinity;
            // Example: origin 3.5 stepping +1 with dir 2.0 reaches boundary 4 at t = 0.25.
            return (((step > 0 ? cellIndex + 1 : cellIndex) - origin) / dir);
        }

        /// <summary>
        /// Compute the world-Y of the ship's hull keel (entity-pos.Y plus the
        /// minimum Y of its HullBounds). Used as the classification
        /// reference for scrape-vs-wall routing.
        /// </summary>
        private static double ComputeKeelWorldY(EntityChunkyShip ship)
        {
            RenteVo.Shipwright.Behaviors.EntityBehaviorShipPhysics phys =
                ship.GetBehavior<RenteVo.Shipwright.Behaviors.EntityBehaviorShipPhysics>();
            Cuboidi hullBounds = phys?.HullBounds;
            // Without hull bounds the keel height is NaN, which makes every horizontal contact a
            // wall.
            if (hullBounds == null) return double.NaN;
            return ship.Pos.Y + hullBounds.MinY;
        }

        /// <summary>
        /// Classifier: a contact whose height above the keel is within the
        /// scrape band counts as scrape; everything else is wall.
        /// </summary>
        private static ContactKind ClassifyContact(double contactWorldY, double keelWorldY)
        {
            // Contacts at or below the keel count as scrape too, since only the upper limit is
            // checked.
            if (contactWorldY - keelWorldY <= ScrapeBandHeight) return ContactKind.Scrape;
            return ContactKind.Wall;
        }

        /// <summary>
        /// True iff the block is a non-air, non-liquid block with collision boxes.
        /// A block without collision boxes is treated as passable.
        /// </summary>
        private static bool IsCollisionSolid(Block block)
        {
            if (block == null) return false;
            if (block.BlockId == 0) return false;
            // Liquids are passable even if they carry collision boxes.
            if (block.IsLiquid()) return false;
            var boxes = block.CollisionBoxes;
            if (boxes == null || boxes.Length == 0) return false;
            return true;
        }

        /// <summary>
        /// True iff the block is a water plant without collision boxes
        /// (seaweed, seagrass, tallplant, watercrowfoot, waterlily).
        /// </summary>
        private static bool IsBreakableVegetation(Block block)
        {
            if (block == null) return false;
            if (block.BlockId == 0) return false;
            var boxes = block.CollisionBoxes;
            // A plant with collision boxes is solid, not breakable, so the two checks never both
            // match a block.
            if (boxes != null && boxes.Length > 0) return false;
            string pathStr = block.Code?.Path;
            if (string.IsNullOrEmpty(pathStr)) return false;
            // Dispatch on the first character so most block codes are rejected without any prefix
            // comparison.
            return pathStr[0] switch
            {
                's' => pathStr.StartsWith("seaweed-", StringComparison.Ordinal) ||
                       pathStr.StartsWith("seagrass-", StringComparison.Ordinal),
                'w' => pathStr.StartsWith("watercrowfoot-", StringComparison.Ordinal) ||
                       pathStr.StartsWith("waterlily-", StringComparison.Ordinal),
                't' => pathStr.StartsWith("tallplant-", StringComparison.Ordinal),
                _ => false,
            };
        }

        /// <summary>
        /// Discrete-step yaw probe. Bisects the proposed yaw over six iterations,
        /// testing the ±X face cells of <paramref name="surface"/> at each
        /// candidate yaw, and restores the original yaw afterwards.
        /// </summary>
        private static void ProbeYawAxis(
            IBlockAccessor blockAccess,
            IMiniDimension dim,
            EntityChunkyShip ship,
            HullSurfaceResult surface,
            float dyaw,
            double keelWorldY,
            ref HashSet<BlockPos> breakableSet,
            out double fraction,
            out ContactKind kind,
            out Vec3d contact)
        {
            fraction = 1.0;
            kind = ContactKind.None;
            contact = null;

            if (surface.FacePlusX.Count == 0 && surface.FaceMinusX.Count == 0)
            {
                // No X faces to test — treat as no contact.
                return;
            }

            EntityPos entityPos = dim.CurrentPos;
            float originalYaw = entityPos.Yaw;

            // The bisection keeps lo as the largest fraction known to be clear and hi as the next
            // candidate; six rounds give a resolution of about 1/64 of the yaw step.
            double lo = 0.0;
            double hi = 1.0;
            // Starting at 0 means that if every candidate hits, the yaw is fully blocked.
            double bestContactFraction = 0.0;
            Vec3d bestContact = null;

            try
            {
                for (int iter = 0; iter < 6; iter++)
                {
                    entityPos.Yaw = originalYaw + dyaw * (float)hi;
                    bool contactFound = TestYawCandidate(blockAccess, dim, surface,
                        ref breakableSet, out Vec3d cand);
                    if (!contactFound)
                    {
                        bestContactFraction = hi;
                        // The full yaw was tested clear on the first try, so the defaults already
                        // mean no contact; finally still restores yaw.
                        if (hi >= 1.0) return;  // yaw didn't kill motion
                        lo = hi;
                        hi = (lo + 1.0) * 0.5;
                    }
                    else
                    {
                        bestContact = cand;
                        hi = (lo + hi) * 0.5;
                    }
                }

                if (bestContactFraction < 1.0)
                {
                    fraction = bestContactFraction;
                    contact = bestContact;
                    double cz = bestContact != null ? bestContact.Y : double.NaN;
                    kind = ClassifyContact(cz, keelWorldY);
                }
            }
            finally
            {
                // The dimension's yaw must be restored on every path, including exceptions,
                // because later code reads the live pose.
                entityPos.Yaw = originalYaw;
            }
        }

        /// <summary>
        /// Test whether any ±X face cell, mapped to world space at the candidate
        /// yaw, lands on a collision-solid block. The caller supplies the
        /// <paramref name="dim"/> whose CurrentPos has already been set to the
        /// candidate yaw.
        /// </summary>
        private static bool TestYawCandidate(
            IBlockAccessor blockAccess,
            IMiniDimension dim,
            HullSurfaceResult surface,
            ref HashSet<BlockPos> breakableSet,
            out Vec3d hitPoint)
        {
            hitPoint = null;
            // Yaw only checks the cell each face centre lands in at the candidate yaw, not the
            // sweep between yaws, so a thin obstacle crossed mid-turn can be missed.
            BlockPos scratch = new BlockPos(0);

            for (int side = 0; side < 2; side++)
            {
                IReadOnlyList<Vec3i> face = side == 0 ? surface.FacePlusX : surface.FaceMinusX;
                for (int fi = 0; fi < face.Count; fi++)
                {
                    Vec3i f = face[fi];
                    Vec3d world = MiniDimCoords.LocalArrayToWorld(f.X + 0.5, f.Y + 0.5, f.Z + 0.5, dim);
                    int wx = (int)Math.Floor(world.X);
                    int wy = (int)Math.Floor(world.Y);
                    int wz = (int)Math.Floor(world.Z);

                    scratch.Set(wx, wy, wz);
                    scratch.SetDimension(0);
                    Block block = blockAccess.GetBlock(scratch, BlockLayersAccess.Solid);
                    if (IsBreakableVegetation(block))
                    {
                        AddBreakable(ref breakableSet, scratch);
                        // Vegetation is recorded for every candidate yaw tested, including ones
                        // later rejected.
                        continue;
                    }
                    if (IsCollisionSolid(block))
                    {
                        hitPoint = world;
                        return true;
                    }
                }
            }

            return false;
        }

        private static void AddBreakable(ref HashSet<BlockPos> set, BlockPos scratch)
        {
            if (set == null) set = new HashSet<BlockPos>();
            // A fresh copy is stored because the scratch position is overwritten by the next cell.
            set.Add(new BlockPos(scratch.X, scratch.Y, scratch.Z, scratch.dimension));
        }
    }
}
