// Plain stand-in for the game's multi-texture mesh handle.
using System;

namespace Vintagestory.API.Client
{
    public class MultiTextureMeshRef : IDisposable
    {
        public void Dispose() { }
    }
}
