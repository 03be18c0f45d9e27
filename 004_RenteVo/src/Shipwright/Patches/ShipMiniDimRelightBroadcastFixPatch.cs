/*
 * After each server lighting task at a mini-dimension position, marks the surrounding loaded
 * chunks dirty so clients receive the new light values. The postfix reads the chunk provider from
 * a private ChunkIlluminator field through reflection and turns the task position into chunk
 * coordinates. It then marks every loaded chunk in a cube centred on that chunk. The first LogCap
 * mini-dim fires are logged through a shared counter. Exceptions are counted and swallowed, and
 * the installer applies the patch once under its own Harmony id.
 */
using System;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.Server;
using RenteVo.Util;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Postfix on ServerSystemRelight.ProcessLightingTask.
///
/// <para>
/// For lighting tasks whose position lies in a mini-dim (subDimId at or
/// above 1,000,000), every loaded chunk in a 5x5x5 chunk box around the
/// task's position is marked dirty, so the chunks carrying the freshly
/// written BlockLight values are re-sent to clients.
/// </para>
///
/// <para>
/// The box is a conservative over-broadcast; chunks that are not loaded
/// are skipped.
/// </para>
/// </summary>
[HarmonyPatch(typeof(ServerSystemRelight), "ProcessLightingTask")]
public static class ShipMiniDimRelightBroadcastFixPatch
{
	/// <summary>
	/// Positions whose X/Z give a sub-dimension id at or above this value count as mini-dimension
	/// positions; every other position returns early.
	/// </summary>
	private const int MiniDimSubIdThreshold = 1_000_000;
	private const int ChunkMarkRadius = 2; // ±2 = 5 chunks per axis = 125 total casts
	/// <summary>
	/// Resolved once when the class is loaded. If the field does not exist this stays null and
	/// Postfix returns without marking anything.
	/// </summary>
	private static readonly FieldInfo? ChunkProviderField = AccessTools.Field(typeof(ChunkIlluminator), "chunkProvider");
	private static ILogger? Logger;
	/// <summary>
	/// Shared by every call. It is incremented with Interlocked so concurrent callers each get a
	/// distinct fire number, which drives the log cap.
	/// </summary>
	private static int fireCount;
	private const int LogCap = 60;

	/// <summary>
	/// Public count of exceptions swallowed by the postfix. It keeps counting after the trace
	/// budget is spent.
	/// </summary>
	public static long Diag_PostfixThrew;
	/// <summary>
	/// The catch block logs a full trace on an Emit verdict and one notice on Announce; any other
	/// verdict logs nothing.
	/// </summary>
	private static readonly LogBudget PostfixThrewBudget = new(budget: 3, minIntervalMs: 0L);

	internal static void SetLogger(ILogger logger) => Logger = logger;

	[HarmonyPostfix]
	public static void Postfix(ServerSystemRelight __instance, UpdateLightingTask task, BlockPos pos)
	{
		// Harmony passes the original's instance and arguments; a task without a position is left
		// alone.
		if (__instance == null || task?.pos == null) return;

		// The sub-dimension id comes from X and Z only, so Y plays no part in deciding whether the
		// task is in a mini-dim.
		int mapSub = Dimensions.SubDimensionIdForPos(task.pos.X, task.pos.Z);
		if (mapSub < MiniDimSubIdThreshold) return;

		try
		{
			var illum = __instance.chunkIlluminator;
			if (illum == null || ChunkProviderField == null) return;
			// The "as" cast yields null when the provider is not a ServerWorldMap, and that case
			// returns before any chunk is touched.
			var chunkProvider = ChunkProviderField.GetValue(illum) as ServerWorldMap;
			if (chunkProvider == null) return;

			int chunkSide = GlobalConstants.ChunkSize;
			// Integer division yields the chunk index. For example, with a chunk size of 32, X =
			// 16400 gives cx = 512. Vertical uses InternalY rather than Y.
			int cx = task.pos.X / chunkSide;
			int cy = task.pos.InternalY / chunkSide;
			int cz = task.pos.Z / chunkSide;

			// The counter advances on every mini-dim fire, logged or not, so fires past LogCap
			// stay silent.
			int fire = Interlocked.Increment(ref fireCount);
			bool logNow = fire <= LogCap && Logger != null;

			int marked = 0;
			// The loops walk offsets -2..2 on each axis around the centre chunk. Unloaded chunks
			// return null and are skipped, so marked counts only loaded chunks.
			for (int dx = -ChunkMarkRadius; dx <= ChunkMarkRadius; dx++)
				for (int dy = -ChunkMarkRadius; dy <= ChunkMarkRadius; dy++)
					for (int dz = -ChunkMarkRadius; dz <= ChunkMarkRadius; dz++)
					{
						int chX = cx + dx;
						int chY = cy + dy;
						int chZ = cz + dz;
						var ch = chunkProvider.GetServerChunk(chX, chY, chZ);
						if (ch == null) continue;
						marked++;
						chunkProvider.MarkChunkDirty(chX, chY, chZ, true, false, null, true, false);
					}

			if (logNow)
			{
				// With radius 2 this is 5 × 5 × 5 = 125, the box size reported next to the loaded
				// count.
				int total = (ChunkMarkRadius * 2 + 1) * (ChunkMarkRadius * 2 + 1) * (ChunkMarkRadius * 2 + 1);
				Logger?.Notification(
					"[RA:ship/relight-broadcast fire #{0}] ProcessLightingTask postfix: pos=({1},{2},{3}) InternalY={4} subDimId={5} centerChunk=({6},{7},{8}) chunks_marked_dirty={9}/{10} (non-null/total in box) -- TriggerChunkDirty fired for each so broadcast pipeline re-sends.",
					fire, task.pos.X, task.pos.Y, task.pos.Z, task.pos.InternalY, mapSub, cx, cy, cz, marked, total);
				// Equality holds on exactly one fire, so the cap notice is written once.
				if (fire == LogCap)
					Logger?.Notification("[RA:ship/relight-broadcast] log cap ({0}) reached; further postfix fires silenced.", LogCap);
			}
		}
		catch (Exception ex)
		{
			// The exception is not rethrown, so the lighting task's own work finishes as it would
			// without the postfix.
			Diag_PostfixThrew++;
			switch (PostfixThrewBudget.Next())
			{
				case LogVerdict.Emit:
					Logger?.Error("[RA:ship/relight-broadcast] postfix threw, swallowed to preserve relight worker stability: {0}", ex);
					break;
				case LogVerdict.Announce:
					Logger?.Error("[RA:ship/relight-broadcast] postfix-throw budget of {0} traces spent; further throws are counted only in Diag_PostfixThrew. This postfix runs once per lighting task, so a repeating throw is a per-task stack trace.", PostfixThrewBudget.Budget);
					break;
			}
		}
	}
}

/// <summary>Installer.</summary>
public static class ShipMiniDimRelightBroadcastFixPatchInstaller
{
	private const string HarmonyId = "rentevo.shipwright.minidimrelightbroadcast";
	private static Harmony? harmony;

	public static void Install(ICoreServerAPI sapi)
	{
		if (harmony != null) return;
		try
		{
			ShipMiniDimRelightBroadcastFixPatch.SetLogger(sapi.Logger);
			harmony = new Harmony(HarmonyId);
			harmony.CreateClassProcessor(typeof(ShipMiniDimRelightBroadcastFixPatch)).Patch();
			sapi.Logger.Notification(
				"[shipwright M5.17-I install] ProcessLightingTask postfix installed. For mini-dim tasks, the BFS's " +
				"BlockLight writes are now exposed to the broadcast pipeline by firing MarkChunkDirty (with " +
				"TriggerChunkDirty event) for each chunk in a 5x5x5 box around the lantern. Closes the in-session " +
				"stale-broadcast race that prevented new placements from being visible. Diagnostic logging gated to " +
				"first 10 fires per session.");
		}
		catch (Exception ex)
		{
			sapi.Logger.Error("[shipwright M5.17-I] install failed: {0}\n{1}", ex.Message, ex.StackTrace);
			harmony = null;
		}
	}

	public static void Uninstall()
	{
		harmony?.UnpatchAll(HarmonyId);
		harmony = null;
	}
}
