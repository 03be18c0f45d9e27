// Plain stand-in for the game's uploaded mesh handle.
using System;

namespace Vintagestory.API.Client
{
    public class MeshRef : IDisposable
    {
        public void Dispose() { }
    }
}
