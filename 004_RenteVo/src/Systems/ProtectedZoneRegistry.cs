using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Systems
{
    /// <summary>
    /// Helpers for <see cref="BowDirection"/>: yaw angle, cardinal index and the number of quarter
    /// turns between two directions.
    /// </summary>
    public static class BowDirectionExtensions
    {
        /// <summary>
        /// Yaw angle (radians) for each cardinal bow direction. Every cardinal direction is a pure
        /// multiple of pi/2; South and <see cref="BowDirection.None"/> map to 0.
        /// </summary>
        public static float ToYawRadians(this BowDirection bow)
        {
            switch (bow)
            {
                // North is pi and South is 0, so East and West are +pi/2 and -pi/2 on the same yaw
                // convention.
                case BowDirection.North: return (float)Math.PI;
                case BowDirection.East: return (float)Math.PI / 2f;
                case BowDirection.South: return 0f;
                case BowDirection.West: return (float)-Math.PI / 2f;
                case BowDirection.None:
                default: return 0f;
            }
        }

        /// <summary>
        /// Zero-based index into the <c>N -> E -> S -> W</c> ordering, or <c>-1</c> for
        /// <see cref="BowDirection.None"/>.
        /// </summary>
        public static int CardinalIndex(this BowDirection bow)
        {
            switch (bow)
            {
                case BowDirection.North: return 0;
                case BowDirection.East: return 1;
                case BowDirection.South: return 2;
                case BowDirection.West: return 3;
                case BowDirection.None:
                default: return -1;
            }
        }

        /// <summary>
        /// How many +90-degree rotations (0..3) are needed to rotate the <paramref name="source"/> bow
        /// direction so it lines up with <paramref name="destination"/>. Returns <c>-1</c> when either
        /// value is <see cref="BowDirection.None"/>.
        /// </summary>
        public static int RotationsToAlign(BowDirection source, BowDirection destination)
        {
            int from = source.CardinalIndex();
            int to = destination.CardinalIndex();
            if (from < 0 || to < 0) return -1;
            // Adding 4 before the second modulo keeps the result in 0..3, because C# % keeps the
            // sign of a negative left operand. Example: source West (3) to destination North (0)
            // gives ((0 - 3) % 4 + 4) % 4 = 1 quarter turn.
            return ((to - from) % 4 + 4) % 4;
        }
    }

    /// <summary>
    /// A single protected zone: either a seal zone described by its centroid and half-extents, or a
    /// ritual formation zone whose horizontal bounds are defined by its four bow corner positions
    /// (stored in <see cref="CornerCoords"/> as a flat (x,y,z) list). <see cref="CentroidX"/> /
    /// <see cref="CentroidZ"/> / <see cref="HalfExtentXZ"/> are used as the fallback when no corner
    /// data is present.
    /// </summary>
    [ProtoContract]
    public sealed class ProtectedZone
    {
        /// <summary>Unique id assigned by the registry when the zone is registered.</summary>
        [ProtoMember(1)]
        public long Id;

        /// <summary>Id of the formation template this zone implements; empty string by default.</summary>
        [ProtoMember(2)]
        public string TemplateId = "";

        /// <summary>Formation tier; empty string by default.</summary>
        [ProtoMember(3)]
        public string FormationTier = "";

        /// <summary>Max edge allowed for this tier.</summary>
        [ProtoMember(12)]
        public int TierMaxEdge;

        /// <summary>World in-game-hour timestamp after which this zone's grace period has elapsed.</summary>
        [ProtoMember(11)]
        public double? GracePeriodExpiryHour;

        /// <summary>
        /// Field numbers are not in declaration order (11, 12, 15 came after others); the numbers,
        /// not the order, define the wire format, so none may be reused or renumbered.
        /// </summary>
        [ProtoMember(4)]
        public int InnerSide;

        /// <summary>X of the zone's centroid; fallback center when no corner data is present.</summary>
        [ProtoMember(5)]
        public int CentroidX;

        /// <summary>Y of the zone's centroid.</summary>
        [ProtoMember(6)]
        public int CentroidY;

        /// <summary>Z of the zone's centroid; fallback center when no corner data is present.</summary>
        [ProtoMember(7)]
        public int CentroidZ;

        /// <summary>Half-extent in X (and in Z when <see cref="HalfExtentZ"/> is not set) used when no
        /// corner data is present.</summary>
        [ProtoMember(8)]
        public int HalfExtentXZ;

        /// <summary>Half-height of the protected area in Y.</summary>
        [ProtoMember(9)]
        public int HalfExtentY;

        /// <summary>
        /// X,Y,Z triples for the bow corners: [x0,y0,z0,x1,y1,z1,...]. When it holds at least four
        /// corners the zone is a formation zone and its horizontal build bounds are derived from them.
        /// </summary>
        [ProtoMember(10)]
        public System.Collections.Generic.List<int> CornerCoords = new System.Collections.Generic.List<int>();

        /// <summary>
        /// Per-axis Z half-extent of the zone, which may differ from <see cref="HalfExtentXZ"/>.
        /// Legacy saves (deserialized without this field) leave it at 0, which readers must treat as
        /// "fall back to <see cref="HalfExtentXZ"/>".
        /// </summary>
        [ProtoMember(15)]
        public int HalfExtentZ;

        /// <summary>Effective Z half-extent: <see cref="HalfExtentZ"/> when set, otherwise
        /// <see cref="HalfExtentXZ"/>.</summary>
        public int EffectiveHalfExtentZ => HalfExtentZ > 0 ? HalfExtentZ : HalfExtentXZ;

        /// <summary>
        /// Which geometric shape this zone was derived from. Legacy saves that predate the field
        /// deserialize with the default value.
        /// </summary>
        [ProtoMember(13)]
        public ZoneKind Kind;

        /// <summary>
        /// Which way the formation's bow was facing when the zone was sealed.
        /// </summary>
        [ProtoMember(14)]
        public BowDirection BowFacing;

        /// <summary>True when no grace period expiry has been set.</summary>
        public bool IsIntact => !GracePeriodExpiryHour.HasValue;

        /// <summary>True when this zone holds at least four bow corners.</summary>
        public bool IsFormationZone => CornerCoords != null && CornerCoords.Count >= 12;

        /// <summary>
        /// Horizontal build bounds in block coordinates, one block inside the bow corner markers.
        /// Zones without corner data fall back to centroid + half-extent.
        /// </summary>
        public int BuildMinX
        {
            get
            {
                // Fallback boxes are centroid +/- half-extent with both ends inclusive, unlike the
                // formation path which shrinks by one block on each side.
                if (!IsFormationZone)
                    return CentroidX - HalfExtentXZ;

                int min = int.MaxValue;
                for (int i = 0; i < CornerCoords.Count; i += 3)
                {
                    int x = CornerCoords[i];
                    if (x < min) min = x;
                }
                // The inner bound sits one block inside the corner markers, so the markers
                // themselves are outside the build area. Corners at x = 10 and x = 20 give build X
                // from 11 to 19.
                return min + 1;
            }
        }

        public int BuildMaxX
        {
            get
            {
                if (!IsFormationZone)
                    return CentroidX + HalfExtentXZ;

                int max = int.MinValue;
                // Only every third entry is read (the X of each triple), so a list whose length is
                // not a multiple of 3 still reads X values at triple offsets.
                for (int i = 0; i < CornerCoords.Count; i += 3)
                {
                    int x = CornerCoords[i];
                    if (x > max) max = x;
                }
                // Mirrors the +1 on the minimum side; corners only two blocks apart give a max
                // below the min, an empty range.
                return max - 1;
            }
        }

        public int BuildMinZ
        {
            get
            {
                // Z uses EffectiveHalfExtentZ so saves with HalfExtentZ = 0 still get the square
                // footprint from HalfExtentXZ.
                if (!IsFormationZone)
                    return CentroidZ - EffectiveHalfExtentZ;

                int min = int.MaxValue;
                for (int i = 0; i < CornerCoords.Count; i += 3)
                {
                    // Offset +2 picks the Z of each (x,y,z) triple; this requires at least Count -
                    // 1 entries, which holds when Count is a multiple of 3.
                    int z = CornerCoords[i + 2];
                    if (z < min) min = z;
                }
                return min + 1;
            }
        }

        public int BuildMaxZ
        {
            get
            {
                if (!IsFormationZone)
                    return CentroidZ + EffectiveHalfExtentZ;

                int max = int.MinValue;
                for (int i = 0; i < CornerCoords.Count; i += 3)
                {
                    int z = CornerCoords[i + 2];
                    if (z > max) max = z;
                }
                return max - 1;
            }
        }

        /// <summary>
        /// Integer division truncates: build X 11..19 gives (19 - 11) / 2 = 4, while 11..18 also
        /// gives 3 after dropping the half block.
        /// </summary>
        public int BuildHalfExtentX => (BuildMaxX - BuildMinX) / 2;
        public int BuildHalfExtentZ => (BuildMaxZ - BuildMinZ) / 2;
    }

    /// <summary>Protobuf wire type for the protected zone registry's world save data.</summary>
    [ProtoContract]
    public sealed class ProtectedZoneRegistrySnapshot
    {
        /// <summary>
        /// Ids start at 1, so 0 is left free as the default of an unassigned ProtectedZone.Id.
        /// </summary>
        [ProtoMember(1)]
        public long NextId = 1;

        [ProtoMember(2)]
        public List<ProtectedZone> Zones = new List<ProtectedZone>();
    }
}
