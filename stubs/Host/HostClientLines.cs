// The host's lines for the client's hotkeys and dialogs, and the weather: `key <hotkeycode>`,
// `gui`, `click <button>`, `rain <0..1>` (see README).
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.GameContent;

namespace ModsHost
{
    public partial class HostSession
    {
        void Key(string code)
        {
            if (!Capi.Platform.HotKeyHandlers.TryGetValue(code, out var handler)) { Out("No such hotkey: " + code); return; }
            handler?.Invoke(new KeyCombination());
            Out("Pressed " + code);
        }

        /// <summary>`click <button>`: presses a button (by its text or key, else its text without the padding) of the open dialogs, the last opened first.</summary>
        void Click(string label)
        {
            var onClick = Enumerable.Reverse(Capi.Platform.OpenedGuis).SelectMany(d => d.Composers.Values.Prepend(d.SingleComposer))
                .Select(c => c?.Buttons.GetValueOrDefault(label) ?? c?.Buttons.FirstOrDefault(b => b.Key.Trim() == label).Value).FirstOrDefault(b => b != null);
            if (onClick == null) { Out("No button " + label); return; }
            Out("Clicked " + label);
            onClick();
        }

        void Gui()
        {
            if (Capi.Platform.OpenedGuis.Count == 0) { Out("No dialogs open"); return; }
            foreach (var dialog in Capi.Platform.OpenedGuis.ToList())
            {
                Out($"{dialog.GetType().Name} ({dialog.SingleComposer?.DialogName})");
                foreach (var text in dialog.SingleComposer?.AllTexts() ?? Enumerable.Empty<string>()) Out("  " + text);
                foreach (var (name, composer) in dialog.Composers) foreach (var text in composer.AllTexts()) Out($"  {name}: {text}");
            }
        }

        void Rain(float precipitation)
        {
            foreach (var api in new Vintagestory.Common.CoreApiBase[] { Sapi, Capi })
                if (api.ModLoader.GetModSystem<WeatherSystemBase>() is WeatherSystemBase weather) weather.Precipitation = precipitation;
            Out($"Precipitation {precipitation}");
        }
    }
}
