/*
 * Installs the Harmony patch class ShipMiniDimRelightBoundsExpansionPatch once per session. It
 * hands the server logger to the patch before patching, so the patch can log from its first call.
 * It then applies every patch attribute in that class under a fixed Harmony id. On failure it logs
 * the error and leaves the installer ready to try again, and Uninstall removes only the patches
 * registered under its own id.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Server;
using RenteVo.Util;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Installs <see cref="ShipMiniDimRelightBoundsExpansionPatch"/> on
/// ServerSystemRelight.ProcessLightingTask.
/// </summary>
public static class ShipMiniDimRelightBoundsExpansionPatchInstaller
{
	private const string HarmonyId = "rentevo.shipwright.minidimrelightbounds";
	private static Harmony? harmony;

	public static void Install(ICoreServerAPI sapi)
	{
		// A second Install call returns here, so the patch is never applied twice.
		if (harmony != null) return;
		try
		{
			ShipMiniDimRelightBoundsExpansionPatch.SetLogger(sapi.Logger);
			harmony = new Harmony(HarmonyId);
			harmony.CreateClassProcessor(typeof(ShipMiniDimRelightBoundsExpansionPatch)).Patch();
			sapi.Logger.Notification(
				"[shipwright M5.17-E install] ServerSystemRelight.ProcessLightingTask prefix+finalizer installed. " +
				"For mini-dim tasks, ChunkIlluminator.mapsizex/mapsizez are temporarily raised to int.MaxValue during " +
				"processing so the internal BFS bounds checks don't reject mini-dim XZ. Diagnostic logging gated to " +
				"first 20 fires per session.");
		}
		catch (Exception ex)
		{
			sapi.Logger.Error(
				"[shipwright M5.17-E] patch failed to install: {0}\n" +
				"Mini-dim emitter blocks will continue to not propagate light visibly. Other Shipwright features unaffected.\n{1}",
				ex.Message, ex.StackTrace);
			// Clearing the instance lets a later Install call get past the guard and retry.
			harmony = null;
		}
	}

	public static void Uninstall()
	{
		// UnpatchAll with this id removes only this installer's patches, not those of other
		// Harmony instances on the same methods.
		harmony?.UnpatchAll(HarmonyId);
		harmony = null;
	}
}
