/*
 * Removes a list of ship-local cells from a ship's mini-dimension and turns each non-air one into
 * dropped item entities in the world. For each cell, any container inventory is emptied into items
 * at the cell's world-space center. The block's own pick-block stack, or a plain one-block stack,
 * is then dropped with a small random push, and the cell is set to air. The spawned entity ids and
 * positions come back together with the number of cells shed. When anything was shed, a private
 * hull-bounds flag on the ship's physics behavior is cleared by reflection so the hull gets
 * re-measured.
 */
using RenteVo.Shipwright.Behaviors;
using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Util
{
    public static class OrphanedItemShedder
    {
        /// <summary>
        /// Returns zero and empty lists for null arguments, an empty cell list or a ship without a
        /// dimension. The two lists are parallel: ids[i] was spawned at positions[i].
        /// </summary>
        public static (int Shed, List<long> EntityIds, List<Vec3d> Positions)
            ShedOrphans(IServerWorldAccessor sapi, EntityChunkyShip ship, IReadOnlyList<Vec3i> orphans)
        {
            var ids = new List<long>();
            var positions = new List<Vec3d>();
            if (sapi == null || ship == null || orphans == null || orphans.Count == 0)
            {
                return (0, ids, positions);
            }
            IMiniDimension dim = ship.Dimension;
            if (dim == null)
            {
                return (0, ids, positions);
            }

            int shed = 0;
            BlockPos probe = new BlockPos(0, 0, 0, 0);
            // The seed combines the ship id with the low 31 bits of elapsed milliseconds, and the
            // int cast keeps only the low 32 bits of the result.
            var rng = new Random((int)(ship.EntityId ^ (sapi.ElapsedMilliseconds & 0x7FFFFFFF)));

            for (int i = 0; i < orphans.Count; i++)
            {
                Vec3i cell = orphans[i];
                int x = cell.X, y = cell.Y, z = cell.Z;
                probe.Set(x, y, z);
                // The local cell is moved into the ship's sub-dimension and tagged dimension 1
                // before any read, the same way the other mini-dimension probes do.
                dim.AdjustPosForSubDimension(probe);
                probe.SetDimension(1);

                Block b = dim.GetBlockOrNull(probe.X, probe.InternalY, probe.Z, 1);
                // Air and unreadable cells are neither counted nor cleared.
                if (b == null || b.BlockId == 0) continue;

                BlockEntity be = dim.GetBlockEntity(probe);

                // The +0.5 offsets place drops at the center of the cell rather than its corner.
                Vec3d centerWorld = MiniDimCoords.LocalArrayToWorld(x + 0.5, y + 0.5, z + 0.5, dim);

                if (be is BlockEntityContainer container && container.Inventory != null)
                {
                    foreach (ItemSlot slot in container.Inventory)
                    {
                        if (slot?.Itemstack == null) continue;
                        // Container items spawn with no velocity. The slot is cleared whether or
                        // not the spawn returned an id.
                        long eid = SpawnItemEntityCapturingId(sapi, slot.Itemstack, centerWorld, null);
                        if (eid != 0)
                        {
                            ids.Add(eid);
                            positions.Add(new Vec3d(centerWorld.X, centerWorld.Y, centerWorld.Z));
                        }
                        slot.Itemstack = null;
                        slot.MarkDirty();
                    }
                }

                ItemStack drop;
                // An exception from OnPickBlock is treated as no drop, and a one-block stack of
                // the block itself is used instead.
                try { drop = b.OnPickBlock(sapi, probe); }
                catch { drop = null; }
                if (drop == null)
                {
                    drop = new ItemStack(b, 1);
                }

                // Each horizontal component falls in [-0.05, 0.05); the upward component is always
                // 0.1.
                Vec3d velocity = new Vec3d(
                    (rng.NextDouble() - 0.5) * 0.1,
                    0.1,
                    (rng.NextDouble() - 0.5) * 0.1);

                long blockEid = SpawnItemEntityCapturingId(sapi, drop, centerWorld, velocity);
                if (blockEid != 0)
                {
                    ids.Add(blockEid);
                    positions.Add(new Vec3d(centerWorld.X, centerWorld.Y, centerWorld.Z));
                }

                // Air is written only after the drops are made, so OnPickBlock still sees the
                // block in place.
                dim.SetBlock(0, probe);
                shed++;
            }

            // A rescan is requested only when at least one cell was actually removed.
            if (shed > 0)
            {
                ForceM2Rescan(ship);
            }

            return (shed, ids, positions);
        }

        /// <summary>
        /// Returns the new entity's id after spawning. Returns 0 if the registry gives back no
        /// EntityItem or if any step throws, and callers skip recording those.
        /// </summary>
        private static long SpawnItemEntityCapturingId(IServerWorldAccessor world, ItemStack stack, Vec3d position, Vec3d velocity)
        {
            try
            {
                var entity = world.ClassRegistry.CreateEntity("EntityItem") as EntityItem;
                if (entity == null) return 0;
                entity.Itemstack = stack;
                entity.Pos.X = position.X;
                entity.Pos.Y = position.Y;
                entity.Pos.Z = position.Z;
                if (velocity != null)
                {
                    entity.Pos.Motion.X = velocity.X;
                    entity.Pos.Motion.Y = velocity.Y;
                    entity.Pos.Motion.Z = velocity.Z;
                }
                world.SpawnEntity(entity);
                return entity.EntityId;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Does nothing if the ship lacks the physics behavior. A missing field or a reflection
        /// failure only produces a debug log, so shedding itself never fails here.
        /// </summary>
        private static void ForceM2Rescan(EntityChunkyShip ship)
        {
            var m2 = ship.GetBehavior<EntityBehaviorShipPhysics>();
            if (m2 == null)
            {
                return;
            }
            try
            {
                var f = m2.GetType().GetField("_hullBoundsInitialized",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                {
                    f.SetValue(m2, false);
                }
                else
                {
                    ship.Api?.Logger?.Debug(
                        "[Shipwright] OrphanedItemShedder: M2 _hullBoundsInitialized field not found; rescan will happen on M2's next periodic refresh.");
                }
            }
            catch (Exception ex)
            {
                ship.Api?.Logger?.Debug(
                    "[Shipwright] OrphanedItemShedder: failed to invalidate M2 hull bounds: {0}", ex.Message);
            }
        }
    }
}
