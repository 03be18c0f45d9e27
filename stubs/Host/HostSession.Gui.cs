// The host's lines for the GUI and the climate: `gui` prints the open dialogs and HUDs with the
// texts their composers hold; `climate <temperature> [worldgen temperature] [rainfall]` sets the
// climate every position reports.
using System.Linq;

namespace ModsHost
{
    public partial class HostSession
    {
        void Gui()
        {
            if (Capi.Gui.OpenedGuis.Count == 0) Out("No dialog open");
            foreach (var dlg in Capi.Gui.OpenedGuis)
                foreach (var (name, composer) in dlg.Composers)
                    foreach (var (key, e) in composer.AllElements())
                        Out($"{dlg.GetType().Name} {name} {key}: {e.Text}");
        }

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
