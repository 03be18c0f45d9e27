// Plain stand-in for the game's two-int vector (chunk column coordinates).
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.MathTools
{
    public class Vec2i
    {
        public int X, Y;
        public Vec2i() { }
        public Vec2i(int x, int y) { X = x; Y = y; }
    }
}
