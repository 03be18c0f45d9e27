// Plain stand-in for the game's temporal stability system: the storm state and the stability
// at a position, which listeners may change.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public delegate float GetTemporalStabilityDelegate(float stability, double x, double y, double z);

    public class TemporalStormRunTimeData
    {
        public bool nowStormActive;
        public float stormGlitchStrength;
    }

    public class SystemTemporalStability : ModSystem
    {
        public TemporalStormRunTimeData StormData = new TemporalStormRunTimeData();
        public event GetTemporalStabilityDelegate OnGetTemporalStability;

        public float GetTemporalStability(double x, double y, double z)
        {
            float stability = 1;
            if (OnGetTemporalStability != null)
                foreach (GetTemporalStabilityDelegate d in OnGetTemporalStability.GetInvocationList()) stability = d(stability, x, y, z);
            return stability;
        }
    }
}
