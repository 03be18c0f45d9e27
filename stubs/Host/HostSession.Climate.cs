// The host's line for the climate: `climate <temperature> [worldgen temperature] [rainfall]` sets
// the climate every position reports.
namespace ModsHost
{
    public partial class HostSession
    {
        void SetClimate(string[] a)
        {
            var c = Universe.Climate;
            c.Temperature = F(a[0]);
            c.WorldGenTemperature = a.Length > 1 ? F(a[1]) : c.Temperature;
            if (a.Length > 2) c.Rainfall = F(a[2]);
            Out($"Climate {c.Temperature} (worldgen {c.WorldGenTemperature}), rainfall {c.Rainfall}");
        }
    }
}
