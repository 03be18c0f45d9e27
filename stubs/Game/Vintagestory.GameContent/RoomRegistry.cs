// Plain stand-in for the game's room registry: fills the air around a position up to 6 blocks
// away; air that reaches that edge makes an exit (open room), solid faces close it.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class RoomRegistry : ModSystem
    {
        ICoreAPI api;
        public override void Start(ICoreAPI api) => this.api = api;

        /// <summary>
        /// Unlike the game's registry, this searches anew on every call, caches nothing, and leaves
        /// PosInRoom and the wall counts unset, so Room.Contains is false for rooms it returns.
        /// </summary>
        public Room GetRoomForPosition(BlockPos pos)
        {
            var acc = api.World.BlockAccessor;
            var room = new Room();
            var seen = new HashSet<BlockPos> { pos.Copy() };
            var queue = new Queue<BlockPos>(seen);
            BlockPos min = pos.Copy(), max = pos.Copy();
            while (queue.Count > 0)
            {
                var p = queue.Dequeue();
                if (Math.Abs(p.X - pos.X) > 6 || Math.Abs(p.Y - pos.Y) > 6 || Math.Abs(p.Z - pos.Z) > 6) { room.ExitCount++; continue; }
                min.Set(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
                max.Set(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
                if (acc.GetRainMapHeightAt(p) > p.Y) room.NonSkylightCount++; else room.SkylightCount++;
                foreach (var face in BlockFacing.ALLFACES)
                {
                    var n = p.AddCopy(face);
                    if (!acc.GetBlock(n).SideSolid[face.Opposite.Index] && seen.Add(n)) queue.Enqueue(n);
                }
            }
            room.Location = new Cuboidi(min.X, min.Y, min.Z, max.X, max.Y, max.Z);
            room.IsSmallRoom = seen.Count < 64;
            return room;
        }
    }
}
