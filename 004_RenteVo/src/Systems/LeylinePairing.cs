/*
 * Fetches every hotspot within the pair distance plus the player radius of the camera. Any segment
 * that is short enough and passes close enough has both ends inside that circle. Each unordered
 * pair is then tested once: it is kept when its nearest point to the camera lies within the player
 * radius.
 */
using System;
using System.Collections.Generic;

namespace RenteVo.Systems
{
    /// <summary>
    /// Which ley lines a viewer sees: pairs of hotspots no farther apart than the pair distance
    /// whose joining segment passes within the player radius of the viewer.
    /// </summary>
    public static class LeylinePairing
    {
        public static List<LeylinePair> FindVisiblePairs(long worldSeed, double camX, double camZ, double playerRadius, double maxPairDistance, int tileSize, double jitterFraction)
        {
            var spots = LeyLineSystem.FindHotspotsInRadius(worldSeed, camX, camZ, maxPairDistance + playerRadius, tileSize, jitterFraction);
            var pairs = new List<LeylinePair>();
            for (int i = 0; i < spots.Count; i++)
                for (int j = i + 1; j < spots.Count; j++)
                {
                    // Ordering gives a line the same A and B whichever order its hotspots arrive
                    // in.
                    var (a, b) = Order(spots[i], spots[j]);
                    double dx = b.X - a.X, dz = b.Z - a.Z, lenSq = dx * dx + dz * dz;
                    // A zero-length pair is skipped because it would divide by zero on the next
                    // line.
                    if (lenSq > maxPairDistance * maxPairDistance || lenSq == 0) continue;
                    // t is the camera's projection onto the segment, clamped to the ends; a=(0,0),
                    // b=(10,0), camera (15,3) gives t=1.5, clamped to 1, so the distance is
                    // measured to b: 25+9=34.
                    double t = Math.Clamp(((camX - a.X) * dx + (camZ - a.Z) * dz) / lenSq, 0, 1);
                    double px = a.X + t * dx - camX, pz = a.Z + t * dz - camZ;
                    if (px * px + pz * pz <= playerRadius * playerRadius) pairs.Add(new LeylinePair(a.X, a.Z, b.X, b.Z));
                }
            return pairs;
        }

        /// <summary>
        /// Ties on x fall to z, and identical points keep p as A.
        /// </summary>
        static ((double X, double Z) a, (double X, double Z) b) Order((double x, double z, double distSq) p, (double x, double z, double distSq) q)
            => p.x < q.x || (p.x == q.x && p.z <= q.z) ? ((p.x, p.z), (q.x, q.z)) : ((q.x, q.z), (p.x, p.z));
    }
}
