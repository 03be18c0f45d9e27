/*
 * Reports the sub-block translate splice counters as a chat message: the patch's install-time
 * count and three runtime counters from the anchor helper. The message is built before the
 * optional reset, so the reply still shows the values that were cleared.
 */
using RenteVo.Commands;
using RenteVo.Shipwright.Patches;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Commands;

/// <summary>/ra ship verify-subblock-translate [reset]: the BE renderer sub-block fractional-Translate
/// splice counters; 'reset' zeroes the runtime counters after the dump.</summary>
public static class ShipVerifySubBlockTranslateCommand
{
    public static TextCommandResult HandleVerifySubBlockTranslate(TextCommandCallingArgs args)
    {
        string msg = "M5.16-D sub-block translate counters:\n" +
                     $"  Install splice count: {ShipBeRendererSubBlockTranslatePatch.InstallTimeSpliceCount}\n" +
                     $"  FracStashes:          {BeRendererAnchorHelper.FracStashes}\n" +
                     $"  ApplyPendingFracHits: {BeRendererAnchorHelper.ApplyPendingFracHits}\n" +
                     $"  SkippedNoStashHits:   {BeRendererAnchorHelper.SkippedNoStashHits}";
        // Case-insensitive; a missing or non-string argument compares false and leaves the
        // counters alone.
        if ((args[0] as string)?.ToLowerInvariant() == "reset")
        {
            BeRendererAnchorHelper.ResetSubBlockFracCounters();
            msg += "\n  (runtime counters reset)";
        }
        return TestOutput.Success(msg);
    }
}
