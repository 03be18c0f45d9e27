/*
 * Names the two beam patterns: a fixed beam, or one that rotates.
 */
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon;

public enum BeamPattern
{
	Fixed,
	Rotating
}
