using RenteVo.Totem.Altar;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Idol
{
    // =====================================================================
    // Single source of truth for "is this the kind of ley line spot where a
    // player would carve an idol?".
    //
    // A site is eligible when:
    //   1. the column is ON a ley line (per LeyLineSystem.IsLeyLineSite),
    //   2. a pentagram altar in primed-or-higher phase is within
    //      SearchRadiusXZ x SearchRadiusY of pos.
    //
    // The search is a naive 3D bounding-volume scan because the altar might
    // sit a few blocks off to the side of the column (e.g. slanted enclosure).
    // The scan only reads already-loaded chunks via IWorldAccessor.BlockAccessor.
    // We never go to disk or store an index, so the gate is read-only.
    //
    // Eligibility is intentionally NOT cached anywhere: the altar's pentagram
    // block can be broken/rebuilt during the carving window. Re-querying per
    // call gives "if the altar disappears mid-carve, the gate visibly changes".
    // =====================================================================
    public static class GemCarvingSite
    {
        // Cube bounds we'll accept a primed pentagram altar from. Tuned for
        // "stand at the foot of the enclosure" - a normal Phase-3 enclosure is
        // ~5x5x5, so 24 XZ / 8 Y is generous without being lazy.
        public const int SearchRadiusXZ = 24;
        public const int SearchRadiusY = 8;

        // Readiness tier floor. NoviceReady (not FullReady) is intentional:
        // a low-skill ritual can run on a small site, so FullReady is too
        // strict for the carving gate, while PulseReady is too weak.
        public const ReadinessTier MinReadiness = ReadinessTier.NoviceReady;

        // Phase floor. Primed means the player paid the catalyst cost; Active
        // and Primed both qualify. A purely Scryed altar doesn't count - the
        // player hasn't committed materials.
        public const AltarPhase MinPhase = AltarPhase.Primed;

        public static bool IsEligible(ICoreServerAPI sapi, BlockPos pos)
            => IsEligible(sapi, pos, out _);

        public static bool IsEligible(ICoreServerAPI sapi, BlockPos pos, out string reason)
        {
            if (sapi == null || pos == null)
            {
                reason = "no server api / position";
                return false;
            }
            if (!IsOnLeyLine(sapi, pos))
            {
                reason = "not on a ley line";
                return false;
            }
            // The ley-line check runs first and is cheaper; the altar scan only runs for columns
            // on a line.
            if (FindPrimedAltarNear(sapi, pos) == null)
            {
                reason = $"no primed pentagram altar within {SearchRadiusXZ}xz/{SearchRadiusY}y " +
                         $"(need readiness >= {MinReadiness}, phase >= {MinPhase})";
                return false;
            }
            reason = "eligible";
            return true;
        }

        // Just the ley-line half of the gate.
        private static bool IsOnLeyLine(ICoreServerAPI sapi, BlockPos pos)
        {
            var cfg = RenteVoModSystem.Config;
            // With no config loaded, no position counts as a ley line.
            if (cfg == null) return false;
            return Systems.LeyLineSystem.IsLeyLineSite(
                sapi.World.Seed, pos.X, pos.Z,
                cfg.LeyLineMinIntensity, cfg.LeyLineTileSize,
                cfg.LeyLineCoreRadius, cfg.LeyLineFalloffRadius, cfg.LeyLineJitter);
        }

        // Walk a chunk-resident box around `pos` and return the first
        // BEBehaviorAltarDias whose phase >= MinPhase AND readiness >=
        // MinReadiness. Returns null when no such altar is in range.
        //
        // Only loaded chunks are sampled (BlockAccessor.GetChunkAtBlockPos
        // returns null for unloaded chunks, and we just continue). This keeps
        // the gate cheap and avoids loading surrounding chunks just to
        // check eligibility.
        public static BEBehaviorAltarDias? FindPrimedAltarNear(ICoreServerAPI sapi, BlockPos pos)
        {
            if (sapi == null || pos == null) return null;
            var accessor = sapi.World.BlockAccessor;
            // Chunk size is 32. One scan per chunk-cube that overlaps
            // [pos - radius, pos + radius] so we don't iterate empty
            // block coordinates across whole air chunks.
            const int ChunkSize = 32;
            int minX = pos.X - SearchRadiusXZ, maxX = pos.X + SearchRadiusXZ;
            int minY = pos.Y - SearchRadiusY,   maxY = pos.Y + SearchRadiusY;
            int minZ = pos.Z - SearchRadiusXZ, maxZ = pos.Z + SearchRadiusXZ;

            // Radius squared for the XZ check; we use a Euclidean cap
            // so a diagonal corner of the box doesn't count as inside.
            long XZsq = (long)SearchRadiusXZ * SearchRadiusXZ;

            // Track visited chunks so we don't redo the same chunk for a
            // corner that lies in a neighbor.
            var visited = new System.Collections.Generic.HashSet<long>();
            // Bounds run one chunk past max and are clamped back, so a box edge lying in a chunk
            // the stride would skip still gets sampled.
            for (int cx = minX; cx <= maxX + ChunkSize; cx += ChunkSize)
            for (int cy = minY; cy <= maxY + ChunkSize; cy += ChunkSize)
            for (int cz = minZ; cz <= maxZ + ChunkSize; cz += ChunkSize)
            {
                int rx = GameMath.Clamp(cx, minX, maxX);
                int ry = GameMath.Clamp(cy, minY, maxY);
                int rz = GameMath.Clamp(cz, minZ, maxZ);
                // The key packs chunk coordinates into 21-bit fields; division truncates toward
                // zero, so at negative coordinates -1/32 and 1/32 give the same index.
                long chunkKey = ((long)(rx / ChunkSize) << 42) ^
                                ((long)(ry / ChunkSize) << 21) ^
                                (rz / ChunkSize);
                // Several clamped probes can fall into one chunk, and the set keeps each chunk to
                // one scan.
                if (!visited.Add(chunkKey)) continue;
                var chunk = accessor.GetChunkAtBlockPos(rx, ry, rz);
                // Unloaded chunks come back null and are skipped, so an altar in an unloaded chunk
                // is never found.
                if (chunk?.BlockEntities == null) continue;
                foreach (var kvp in chunk.BlockEntities)
                {
                    var beosPos = kvp.Key;
                    if (beosPos == null) continue;
                    // The chunk's block entities are filtered by the real distance to pos: a
                    // vertical band and an XZ circle of radius 24, so XZ offsets (24,0) pass and
                    // (17,17) fail.
                    if (System.Math.Abs(beosPos.Y - pos.Y) > SearchRadiusY) continue;
                    long dx = beosPos.X - pos.X, dz = beosPos.Z - pos.Z;
                    if (dx * dx + dz * dz > XZsq) continue;
                    var be = kvp.Value;
                    var dias = be?.GetBehavior<BEBehaviorAltarDias>();
                    if (dias == null) continue;
                    if (!IsPrimed(dias)) continue;
                    // The first match in iteration order is returned, not the nearest.
                    return dias;
                }
            }
            return null;
        }

        // Eligibility predicate split out so other callers can reuse it.
        public static bool IsPrimed(BEBehaviorAltarDias dias)
        {
            if (dias == null) return false;
            // Both readiness and phase must meet their floors; enum comparison depends on the
            // declared member order.
            return dias.GetReadinessTier() >= MinReadiness
                && dias.Phase >= MinPhase;
        }
    }
}
