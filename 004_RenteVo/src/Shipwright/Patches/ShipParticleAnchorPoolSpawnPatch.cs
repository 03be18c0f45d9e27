/*
 * On the client, hands particle spawns at mini-dimension positions to ShipAnchorRewritingProvider.
 * Before ParticlePoolQuads.SpawnParticles runs, the provider's position is floored to block X/Z.
 * If that maps to a sub-dimension id of at least 1,000,000 with a matching entry in the pool's
 * ClientMain MiniDimensions, the provider is wrapped. TargetMethod throws when the overload is
 * absent, so patching fails rather than attaching elsewhere.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using RenteVo.Util;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Prefix on ParticlePoolQuads.SpawnParticles(IParticlePropertiesProvider) that
/// swaps the provider for ShipAnchorRewritingProvider when the provider's Pos
/// falls inside a mini-dim subDimId.
/// </summary>
[HarmonyPatch]
public static class ShipParticleAnchorPoolSpawnPatch
{
	private static FieldInfo? gameField;

	[HarmonyTargetMethod]
	public static MethodBase TargetMethod()
	{
		var method = AccessTools.Method(typeof(ParticlePoolQuads), "SpawnParticles",
			new[] { typeof(IParticlePropertiesProvider) });
		if (method == null)
			throw new InvalidOperationException("[shipwright] ParticlePoolQuads.SpawnParticles(IParticlePropertiesProvider) not found -- VS API drift. Particle anchor rewrite cannot install. Re-survey the particle chokepoint per M5.8 Shard B spec.");
		return method;
	}

	[HarmonyPrefix]
	public static void Prefix(ref IParticlePropertiesProvider particleProperties, ParticlePoolQuads __instance)
	{
		// Already-wrapped providers pass through unchanged, so a provider is never wrapped twice.
		if (particleProperties is ShipAnchorRewritingProvider)
			return;

		Vec3d origPos;
		try
		{
			// If reading Pos throws or returns null, the spawn goes ahead with the original
			// provider.
			origPos = particleProperties.Pos;
			if (origPos == null) return;
		}
		catch (Exception)
		{
			return;
		}

		// Math.Floor rounds negatives down: -0.5 becomes -1, where a plain cast would give 0.
		int spawnX = (int)Math.Floor(origPos.X);
		int spawnZ = (int)Math.Floor(origPos.Z);
		int subDimId = Dimensions.SubDimensionIdForPos(spawnX, spawnZ);
		if (subDimId < 1_000_000)
			return;

		ClientMain? game = ResolvePoolGame(__instance);
		if (game == null) return;

		if (!game.MiniDimensions.TryGetValue(subDimId, out IMiniDimension? miniDim) || miniDim == null)
			return;

		// Because particleProperties is a ref parameter, the original method receives the wrapper
		// instead.
		particleProperties = new ShipAnchorRewritingProvider(particleProperties, miniDim);
	}

	private static ClientMain? ResolvePoolGame(ParticlePoolQuads pool)
	{
		try
		{
			// The field is cached after the first lookup. If it is not found, the lookup repeats
			// on each call and null is returned.
			FieldInfo? f = gameField;
			if (f == null)
			{
				f = AccessTools.Field(typeof(ParticlePoolQuads), "game");
				gameField = f;
			}
			return f?.GetValue(pool) as ClientMain;
		}
		catch (Exception)
		{
			return null;
		}
	}
}
