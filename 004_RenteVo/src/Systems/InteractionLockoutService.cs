using System.Collections.Generic;

namespace RenteVo.Systems
{
    /// <summary>
    /// Locks sets of block cells against building, breaking and/or use until an expiry (world
    /// seconds); the start's block access test refuses what a live lock covers.
    /// </summary>
    public class InteractionLockoutService
    {
        private sealed record Lockout(HashSet<(int, int, int)> Cells, LockoutAccessFlags Flags, double ExpiresAtSeconds, string OwnerUid);

        private readonly List<Lockout> _locks = new();

        public void Lock(IEnumerable<(int, int, int)> cells, LockoutAccessFlags flags, double expiresAtSeconds, string ownerUid)
            => _locks.Add(new Lockout(new HashSet<(int, int, int)>(cells), flags, expiresAtSeconds, ownerUid));

        /// <summary>True while a lock on the cell covers the access; expired locks are dropped.</summary>
        public bool IsLocked(int x, int y, int z, LockoutAccessFlags access, double nowSeconds)
        {
            _locks.RemoveAll(l => l.ExpiresAtSeconds <= nowSeconds);
            foreach (var l in _locks)
                if ((l.Flags & access) != 0 && l.Cells.Contains((x, y, z))) return true;
            return false;
        }

        public void ReleaseOwner(string ownerUid) => _locks.RemoveAll(l => l.OwnerUid == ownerUid);

        public int ActiveCount => _locks.Count;
    }
}
