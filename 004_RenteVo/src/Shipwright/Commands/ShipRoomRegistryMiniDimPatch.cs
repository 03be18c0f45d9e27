namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Server-wide counters of the mini-dim room lookups (cached hits, room walks, synthetic
    /// cellars, walks that threw), read by /ra ship dump-be-transitions.
    /// </summary>
    public static class ShipRoomRegistryMiniDimPatch
    {
        public static long CachedHitCount, WalkRoomCount, SyntheticCellarCount, WalkRoomThrewCount;
    }
}
