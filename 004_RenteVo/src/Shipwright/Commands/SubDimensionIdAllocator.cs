using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// Hands out mini-dimension (sub-dim) ids for launched ships, minted from 1,000,000 (the ids the
/// ship gates treat as ships) with the next id saved under <c>rentevo:shipwright-subdimid-next</c>.
/// An id is never one this allocator holds or one the server already has a mini-dimension at; ids
/// freed by a deleted ship are handed out again first.
/// </summary>
public class SubDimensionIdAllocator
{
    private readonly ICoreServerAPI sapi;
    private readonly HashSet<int> allocated = new HashSet<int>();
    private readonly SortedSet<int> freed = new SortedSet<int>();

    public SubDimensionIdAllocator(ICoreServerAPI sapi) { this.sapi = sapi; }

    public int AllocatedCount => allocated.Count;

    public const string NextKey = "rentevo:shipwright-subdimid-next";
    public const int FirstId = 1_000_000;

    public int Next()
    {
        var save = sapi.WorldManager.SaveGame;
        int next = System.Math.Max(FirstId, save.GetData(NextKey, FirstId));
        int id = freed.Count > 0 ? freed.Min : next;
        while (freed.Count == 0 && (allocated.Contains(id) || sapi.Server.GetMiniDimension(id) != null)) id++;
        freed.Remove(id);
        allocated.Add(id);
        if (id >= next) save.StoreData(NextKey, id + 1);
        return id;
    }

    public void Free(int id)
    {
        allocated.Remove(id);
        freed.Add(id);
    }
}
