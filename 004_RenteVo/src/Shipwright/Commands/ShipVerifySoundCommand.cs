using RenteVo.Commands;

using RenteVo.Shipwright.Patches;

using System;

using System.Text;

using Vintagestory.API.Common;

using Vintagestory.API.Server;



namespace RenteVo.Shipwright.Commands;
/// <summary>
/// <c>/ra ship verify-sound [reset]</c> -- diagnostic. Reads against the
/// static counters on <see cref="ShipMiniDimSoundAnchor"/> and reports how many
/// mini-dim sound calls the postfix has remapped so far, plus the captured
/// "last" input and output coordinates of the most recent successful remap.
///
/// <para>Read-only by default. Pass <c>reset</c> as the single arg to zero the
/// counters and last-snapshot fields after capturing the dump -- useful when
/// running an experiment ("walk near the hammer for 5s, then dump") so the
/// numbers reflect only the experiment window.</para>
///
/// <para>Diagnostic value: the smoking-gun signal is
/// <c>TotalSoundCalls &gt; 0</c> but <c>SoundsRemapped = 0</c> -- that proves
/// the prefix is firing but the gate isn't matching, which means the issue is
/// either (a) the wrapper classes we identified aren't the actual sound entry
/// points, (b) the dim ID at the call site is something other than 1, or
/// (c) the BE-side code path that calls PlaySoundAt is bailing out earlier
/// (e.g., helve hammer's targetAnvil lookup is silently null on a dim-naive
/// accessor).</para>
/// </summary>
public static class ShipVerifySoundCommand
{
    /// <summary>
    /// Dumps static counters from the sound-anchor and anvil-lookup patches; it needs a player
    /// caller only to reach the server API for logging.
    /// </summary>
    public static TextCommandResult HandleVerifySound(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player)
        {
            return TestOutput.Error("This command must be run by an in-game player.");
        }

        var sapi = (player.Entity?.Api as ICoreServerAPI);

        if (sapi == null)
        {
            return TestOutput.Error("Could not resolve server API.");
        }

        // Optional 1st arg: "reset" zeros the counters + last-snapshot fields
        // after dumping. Anything else is treated as plain dump.
        bool shouldReset = args.ArgCount >= 1
            && args[0] is string resetArg
            && string.Equals(resetArg, "reset", StringComparison.OrdinalIgnoreCase);

        var sb = new StringBuilder();
        sb.AppendLine("M5.19 mini-dim sound anchor counters:");
        sb.AppendLine($"  TotalSoundCalls           = {ShipMiniDimSoundAnchor.TotalSoundCalls}");
        sb.AppendLine($"  SoundsRemapped            = {ShipMiniDimSoundAnchor.SoundsRemapped}");
        sb.AppendLine($"  SoundsMiniDimResolveFailed= {ShipMiniDimSoundAnchor.SoundsMiniDimResolveFailed}");
        sb.AppendLine($"  LoadedSoundsRemapped      = {ShipMiniDimSoundAnchor.LoadedSoundsRemapped}");
        sb.AppendLine();
        sb.AppendLine("Last PlaySoundAt remap (helve hammer one-shots land here):");
        // A null asset name means no PlaySoundAt remap has been recorded since start or since the
        // last reset.
        if (ShipMiniDimSoundAnchor.LastPlayAssetName == null)
        {
            sb.AppendLine("  (no remap captured yet -- prefix has never gated a mini-dim PlaySoundAt call)");
        }
        else
        {
            sb.AppendLine($"  Asset: {ShipMiniDimSoundAnchor.LastPlayAssetName}");
            sb.AppendLine($"  In:  ({ShipMiniDimSoundAnchor.LastPlayInX:F2}, {ShipMiniDimSoundAnchor.LastPlayInY:F2}, {ShipMiniDimSoundAnchor.LastPlayInZ:F2})  (offset coord)");
            sb.AppendLine($"  Out: ({ShipMiniDimSoundAnchor.LastPlayOutX:F2}, {ShipMiniDimSoundAnchor.LastPlayOutY:F2}, {ShipMiniDimSoundAnchor.LastPlayOutZ:F2})  (world coord; should be near ship CurrentPos)");
        }
        sb.AppendLine();
        sb.AppendLine("Last LoadSound remap (quern ambient loop lands here):");
        if (ShipMiniDimSoundAnchor.LastLoadAssetName == null)
        {
            sb.AppendLine("  (no remap captured yet -- prefix has never gated a mini-dim LoadSound call)");
        }
        else
        {
            sb.AppendLine($"  Asset: {ShipMiniDimSoundAnchor.LastLoadAssetName}");
            sb.AppendLine($"  In:  ({ShipMiniDimSoundAnchor.LastLoadInX:F2}, {ShipMiniDimSoundAnchor.LastLoadInY:F2}, {ShipMiniDimSoundAnchor.LastLoadInZ:F2})  (offset coord)");
            sb.AppendLine($"  Out: ({ShipMiniDimSoundAnchor.LastLoadOutX:F2}, {ShipMiniDimSoundAnchor.LastLoadOutY:F2}, {ShipMiniDimSoundAnchor.LastLoadOutZ:F2})  (world coord)");
        }

        sb.AppendLine();
        sb.AppendLine("M5.19-D helve hammer anvil-lookup counters (postfix on CheckValidToggleAndNotObstructed):");
        sb.AppendLine($"  InvocationsTotal          = {ShipHelveHammerAnvilLookup.InvocationsTotal}");
        sb.AppendLine($"  AnvilNullPostVanilla      = {ShipHelveHammerAnvilLookup.AnvilNullPostVanilla}");
        sb.AppendLine($"  FallbackResolvedAnvil     = {ShipHelveHammerAnvilLookup.FallbackResolvedAnvil}");
        sb.AppendLine($"  FallbackFailedToResolve   = {ShipHelveHammerAnvilLookup.FallbackFailedToResolve}");

        // Interpretation hints. These read like the runbook so a future operator
        // doesn't need to dig deep into the code to know what to check.
        sb.AppendLine();
        sb.AppendLine("Interpretation:");
        // The hints are checked in order, so the "not seen" case applies only when calls happened
        // but neither remap counter moved.
        if (ShipMiniDimSoundAnchor.TotalSoundCalls == 0)
        {
            sb.AppendLine("  TotalSoundCalls = 0 -- prefix never fired. Either no sounds are playing (no other mods/code is calling PlaySoundAt), OR the Harmony patch failed to bind silently. Check client-main.log for the '[shipwright] M5.19 ... installed' banner.");
        }
        else if (ShipMiniDimSoundAnchor.SoundsRemapped == 0 && ShipMiniDimSoundAnchor.LoadedSoundsRemapped == 0)
        {
            sb.AppendLine("  Prefix is firing (TotalSoundCalls > 0) but NO mini-dim sounds have been seen. Either you weren't near a ship when sounds played, OR the BE-side sound code path never reached PlaySoundAt (e.g., helve hammer's targetAnvil lookup is silently returning null on a dim-naive accessor, or the quern's updateGrindingState transition didn't fire). Walk near a running helve hammer and re-run the command.");
        }
        else
        {
            sb.AppendLine("  Remap IS firing on mini-dim sound calls. If sounds are still silent, check: (a) the Out coords match the ship's CurrentPos (if not, the math is wrong); (b) the asset path resolved (look for 'Audio File not found' in the client log); (c) the OpenAL max-concurrent-sounds cap (250) hasn't been hit.");
        }

        // The reset happens after the report text is built, so this dump still shows the values
        // from before the reset.
        if (shouldReset)
        {
            // Both patch classes are reset together, so their counters describe the same
            // experiment window.
            ShipMiniDimSoundAnchor.ResetDiagnostics();
            ShipHelveHammerAnvilLookup.ResetDiagnostics();
            sb.AppendLine();
            sb.AppendLine("(counters + snapshots reset to zero -- M5.19 + M5.19-D)");
        }
        else
        {
            sb.AppendLine();
            sb.AppendLine("(pass 'reset' to zero counters after dump)");
        }

        string report = sb.ToString();
        CommandLogHelper.DumpToServerLog(sapi, "ship/verify-sound", report);

        return TestOutput.Success(report);
    }
} // end ShipVerifySoundCommand
