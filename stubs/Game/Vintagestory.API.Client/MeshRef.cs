// Plain stand-in for the game's uploaded mesh handle.
using System;

namespace Vintagestory.API.Client
{
    public class MeshRef : IDisposable
    {
        public MeshData Data;
        public bool Disposed;
        public void Dispose() => Disposed = true;
    }
}
