// Plain stand-in for the game's room: the enclosed (or open) air around a position, with its bounds and the cells it holds.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public class Room
    {
        public int ExitCount;
        public bool IsSmallRoom;
        public int SkylightCount;
        public int NonSkylightCount;
        public int CoolingWallCount;
        public int NonCoolingWallCount;
        public Cuboidi Location;
        /// <summary>One bit per cell of Location (x, then z, then y), set where the cell is in the room.</summary>
        public byte[] PosInRoom;
        public int AnyChunkUnloaded;
        public bool Contains(BlockPos pos)
        {
            if (Location == null || PosInRoom == null) return false;
            if (pos.X < Location.MinX || pos.X > Location.MaxX || pos.Y < Location.MinY || pos.Y > Location.MaxY || pos.Z < Location.MinZ || pos.Z > Location.MaxZ) return false;
            int sx = Location.SizeX + 1, sz = Location.SizeZ + 1;
            int i = ((pos.Y - Location.MinY) * sz + (pos.Z - Location.MinZ)) * sx + (pos.X - Location.MinX);
            return i / 8 < PosInRoom.Length && (PosInRoom[i / 8] & (1 << (i % 8))) != 0;
        }
    }
}
