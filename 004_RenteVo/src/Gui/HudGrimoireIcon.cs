/*
 * Keeps a small clickable button in the screen corner in step with the client's clue and idol
 * caches. Each cache change re-runs Refresh, which hides the button while nothing is known and
 * otherwise rebuilds it with a fresh label.
 */
using System;
using RenteVo.Idol;
using RenteVo.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace RenteVo.Gui;

/// <summary>
/// The always-on Grimoire button: shown once the player knows any clue or pattern, marked while
/// clues arrived unseen; clicking it opens the Grimoire as the G key does.
/// </summary>
public class HudGrimoireIcon : HudElement
{
    private readonly ClientClueStateCache _clues;
    private readonly ClientIdolStateCache _idols;
    private readonly Action _onClick;

    public HudGrimoireIcon(ICoreClientAPI capi, ClientClueStateCache clues, ClientIdolStateCache idols, Action onClick) : base(capi)
    {
        _clues = clues;
        _idols = idols;
        _onClick = onClick;
        // Either cache may be null, and the icon then depends only on the other one.
        if (_clues != null) _clues.StateChanged += Refresh;
        if (_idols != null) _idols.StateChanged += Refresh;
        Refresh();
    }

    public override string ToggleKeyCombinationCode => null;
    public override double DrawOrder => 0.05;

    private void Refresh()
    {
        bool known = (_clues?.HasAnyClues ?? false) || (_idols?.HasAnyKnownPatterns ?? false);
        if (!known) { TryClose(); return; }
        string label = Lang.Get("rentevo:grimoire-icon", "Grimoire") + (_clues?.HasUnseen == true ? " (!)" : "");
        // The composer is rebuilt on every refresh rather than updated, so the label's "(!)"
        // marker follows the unseen-clue flag.
        SingleComposer = capi.Gui.CreateCompo("rentevo-grimoire-icon", ElementBounds.Fixed(10, 60, 48, 48))
            .AddSmallButton(label, () => { _onClick?.Invoke(); return true; }, ElementBounds.Fixed(0, 0, 48, 48), EnumButtonStyle.Small, "open")
            .Compose();
        TryOpen();
    }

    public override void Dispose()
    {
        // Unsubscribing here stops the caches from calling Refresh on a disposed element.
        if (_clues != null) _clues.StateChanged -= Refresh;
        if (_idols != null) _idols.StateChanged -= Refresh;
    }
}
