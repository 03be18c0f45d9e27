namespace Seamarks.Beacon;

/// <summary>
/// BeamRenderer casts array indices in BeaconArchetypeData.ByTier to this enum, so member order
/// must match that array.
/// </summary>
public enum BeaconTier
{
	Fire,
	OilLamp
}
