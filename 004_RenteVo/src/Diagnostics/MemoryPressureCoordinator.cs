/*
 * Delegate type for a parameterless callback that returns one memory snapshot entry.
 */
using Vintagestory.API.Server;

namespace RenteVo.Diagnostics;

public delegate MemorySnapshotEntry MemorySnapshotProvider();
