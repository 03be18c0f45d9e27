namespace Seamarks.Beacon;

/// <summary>
/// BeamRenderer casts array indices in BeaconArchetypeData.ByTier to this enum, so member order
/// must match that array.
/// </summary>
public enum BeaconTier
{
	Fire,
	// The fire tier's name in the block code's hints and help.
	WillowMatch = Fire,
	OilLamp
}
