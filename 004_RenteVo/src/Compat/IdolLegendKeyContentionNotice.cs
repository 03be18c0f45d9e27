using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using RenteVo.Util;

namespace RenteVo.Compat
{
    /// <summary>
    /// Detects whether a hotkey registered before the Idol Legend hotkey uses
    /// the same key combination, and emits a once-per-session notice when
    /// contention is found.
    ///
    /// Detection runs on LevelFinalize, after hotkey registration has
    /// completed, and reads each hotkey's CurrentMapping so player rebinds
    /// are taken into account. The notice is shown at most once per session.
    /// </summary>
    public static class IdolLegendKeyContentionNotice
    {
        private const string LegendHotkeyCode = "rentevo-idollegend";

        private static bool _noticeShown;

        public static void Install(ICoreClientAPI capi)
        {
            if (capi == null) return;
            // Reset on each Install so a new session can show the notice again.
            _noticeShown = false;

            // LevelFinalize handler runs after key registration completes.
            capi.Event.LevelFinalize += () => DetectAndNotify(capi);
        }

        private static void DetectAndNotify(ICoreClientAPI capi)
        {
            // The guard matters if LevelFinalize fires more than once.
            if (_noticeShown) return;
            if (!RenteVoModSystem.Config.IdolLegendKeyContentionNoticeEnabled) return;

            // CurrentMapping rather than DefaultMapping: if the player has
            // rebound the key, the resolved combo lives there.
            HotKey mine = capi.Input.GetHotKeyByCode(LegendHotkeyCode);
            // An unbound legend key cannot clash with anything.
            if (mine?.CurrentMapping == null) return;

            // Walk the registered hotkeys in order up to our own and collect
            // those that share our (KeyCode + modifiers) combo.
            var contenders = new List<HotKey>();
            bool foundSelf = false;
            // ValuesOrdered follows registration order. Only hotkeys before ours count as
            // contenders, and the loop stops once ours is reached.
            foreach (var entry in capi.Input.HotKeys.ValuesOrdered)
            {
                if (entry?.CurrentMapping == null) continue;
                if (entry.Code == LegendHotkeyCode)
                {
                    foundSelf = true;
                    break;
                }
                if (SameCombo(entry.CurrentMapping, mine.CurrentMapping))
                    contenders.Add(entry);
            }
            // If our own entry never appeared in the walk, the earlier-versus-later ordering
            // cannot be established, so nothing is reported.
            if (!foundSelf || contenders.Count == 0) return;  // no contention; nothing to flag

            // Build the warning lines listing the conflicting hotkey names.
            string keyLabel = mine.CurrentMapping.PrimaryAsString();
            string names = string.Join(", ", contenders.Select(c => "\"" + c.Name + "\""));

            ModLog.Warn(
                capi.Logger,
                $"Idol-legend hotkey ('{keyLabel}') is shadowed by earlier-registered "
                + $"hotkey(s): {names}. The legend will not open on '{keyLabel}' until one "
                + $"side is rebound (Settings > Controls)."
            );

            // Once per session, player-facing chat notice.
            capi.ShowChatMessage(
                $"[RenteVo] Your \"Show Idol Legend\" key ({keyLabel}) is also "
                + $"used by {names}, which takes priority, so the legend may not open. "
                + $"Rebind either one in Settings > Controls (search \"Idol Legend\")."
            );

            // Set only after a notice is actually shown, so an earlier bail allows a retry on a
            // later LevelFinalize.
            _noticeShown = true;
        }

        // Returns true if both combinations use the same keys and modifiers.
        private static bool SameCombo(KeyCombination a, KeyCombination b)
        {
            // The second key is compared too, so a two-key chord never matches a single key that
            // shares its first key.
            return a.KeyCode == b.KeyCode
                && a.Ctrl == b.Ctrl
                && a.Alt == b.Alt
                && a.Shift == b.Shift
                && a.SecondKeyCode == b.SecondKeyCode;
        }

    }
}
