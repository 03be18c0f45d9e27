/*
 * Declares three plate metals and the three results an add attempt can report.
 */
using ProtoBuf;
using Vintagestory.API.Util;

namespace Seamarks.Beacon;

public enum PlateMetal
{
    Gold,
    Silver,
    Electrum,
}

public enum PlateAddResult
{
    Added,
    Full,
    MetalMismatch,
}
