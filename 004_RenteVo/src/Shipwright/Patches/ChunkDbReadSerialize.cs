using HarmonyLib;
using RenteVo.Util;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Serializes SQLite chunk reads across every connection to a given database with one shared lock.
/// </summary>
internal static class ChunkDbReadSerialize
{
    /// <summary>
    /// The lock every patched GetChunk body holds. One instance, so the v1 and v2 connections serialize against each other as well as against themselves.
    /// </summary>
    internal static readonly object SyncRoot = new object();

    /// <summary>
    /// Enter failing means the lock is not held and the finalizer must not exit it.
    /// </summary>
    internal static void Enter(out bool taken)
    {
        taken = false;
        // The ref-taken overload sets taken only once the lock is actually held, so an exception
        // during Enter leaves it false.
        System.Threading.Monitor.Enter(SyncRoot, ref taken);
    }

    internal static void Exit(bool taken)
    {
        // Exits only when Enter succeeded, which keeps Monitor.Exit from throwing on a lock this
        // thread does not own.
        if (taken) System.Threading.Monitor.Exit(SyncRoot);
    }
}

/// <summary>
/// Prefix/finalizer pair around <c>GetChunk(ulong) -> byte[]</c>.
/// </summary>
[HarmonyPatch(typeof(Vintagestory.Common.Database.SQLiteDbConnectionv2), nameof(Vintagestory.Common.Database.SQLiteDbConnectionv2.GetChunk), new System.Type[] { typeof(ulong) })]
public static class ChunkDbReadSerializeV2Patch
{
    // The lock is released in a finalizer because finalizers also run when GetChunk throws, so the
    // lock cannot leak.
    [HarmonyPrefix]
    public static void Prefix(out bool __state) => ChunkDbReadSerialize.Enter(out __state);

    [HarmonyFinalizer]
    public static void Finalizer(bool __state) => ChunkDbReadSerialize.Exit(__state);
}

/// <summary>
/// Prefix/finalizer pair around v1 <c>GetChunk(ulong) -> byte[]</c>.
/// </summary>
[HarmonyPatch(typeof(Vintagestory.Common.Database.SQLiteDbConnectionv1), nameof(Vintagestory.Common.Database.SQLiteDbConnectionv1.GetChunk), new System.Type[] { typeof(ulong) })]
public static class ChunkDbReadSerializeV1Patch
{
    [HarmonyPrefix]
    public static void Prefix(out bool __state) => ChunkDbReadSerialize.Enter(out __state);

    [HarmonyFinalizer]
    public static void Finalizer(bool __state) => ChunkDbReadSerialize.Exit(__state);
}

/// <summary>
/// Lifecycle installer for the chunk-read serialization patches.
/// </summary>
public static class ChunkDbReadSerializeInstaller
{
    public const string HarmonyId = "rentevo.shipwright.chunkdb.readserialize";

    private static Harmony _harmony;

    /// <summary>
    /// Install on the server side, idempotently. Always patches both connection classes.
    /// </summary>
    public static void Install(ICoreServerAPI sapi)
    {
        if (_harmony != null) return;

        _harmony = new Harmony(HarmonyId);
        // Both classes lock the same SyncRoot, so a v1 read and a v2 read never overlap.
        _harmony.CreateClassProcessor(typeof(ChunkDbReadSerializeV2Patch)).Patch();
        _harmony.CreateClassProcessor(typeof(ChunkDbReadSerializeV1Patch)).Patch();

        // sapi is dereferenced here, so it must be non-null.
        ModLog.Debug(
            sapi.Logger,
            "[shipwright] Chunk-DB read-serialize patch installed: SQLiteDbConnection v1 + v2 GetChunk(ulong) now serialized on a shared lock, so mini-dim ship-chunk reads from the server main thread can no longer race the chunkdbthread on the shared SQLite command.");
    }

    public static void Uninstall()
    {
        _harmony?.UnpatchAll(HarmonyId);
        _harmony = null;
    }
}
