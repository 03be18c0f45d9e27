/*
 * Lets an implementer write its own details into a BeaconInfo object it is handed.
 */
using ProtoBuf;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon;

public interface IBeaconInfoContributor
{
    void Contribute(BeaconInfo info);
}
