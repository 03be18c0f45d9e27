using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using RenteVo.Commands;
using RenteVo.Shipwright.Patches;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// /ra ship dump-subblock-il [target] - diagnostic dump of the deployed
/// IL for a renderer method, used to verify whether the sub-block
/// translate patches actually applied to the live runtime method (and at
/// what multiplicity).
///
/// <para>For each target (forge / firepit / anvil / anvilwire / quern /
/// helve / fruitpress) this dumps:</para>
/// <list type="number">
///   <item>The patches Harmony has registered on OnRenderFrame (or
///         RenderRecipeOutLine for anvilwire) and the size of the
///         deployed IL.</item>
///   <item>Frequency count of every `Call`/`Callvirt` instruction in
///         the IL, with matches against
///         <c>ApplyPendingFracAndRotate</c> called out explicitly.</item>
///   <item>A program-counter range around each splice site so the IL
///         around the splice is visible directly in chat.</item>
/// </list>
///
/// <para>Call sites are counted both by signature and by reference
/// equality, since PatchProcessor can return MethodInfo handles that are
/// not reference-equal to the cached one. The install-time splice counts
/// recorded by the patch are listed as well, to show whether the
/// transpiler ran once or multiple times.</para>
/// </summary>
public static class ShipDumpSubBlockIlCommand
{
    private const string CommandLabel = "ship/dump-subblock-il";

    /// <summary>
    /// Maps each accepted target token to the renderer type and method to dump. Lookup is by
    /// lower-cased key, so new entries must use lower-case names; the keys also form the "Valid:"
    /// list shown on a bad token.
    /// </summary>
    private static readonly Dictionary<string, (Type declType, string methodName)> TargetTable = new()
    {
        ["forge"]      = (typeof(ForgeContentsRenderer),      "OnRenderFrame"),
        ["firepit"]    = (typeof(FirepitContentsRenderer),    "OnRenderFrame"),
        ["anvil"]      = (typeof(AnvilWorkItemRenderer),      "OnRenderFrame"),
        ["anvilwire"]  = (typeof(AnvilWorkItemRenderer),      "RenderRecipeOutLine"),
        ["quern"]      = (typeof(QuernTopRenderer),           "OnRenderFrame"),
        ["helve"]      = (typeof(HelveHammerRenderer),        "OnRenderFrame"),
        ["fruitpress"] = (typeof(FruitpressContentsRenderer), "OnRenderFrame"),
    };

    /// <summary>
    /// Builds the whole report in one StringBuilder, then writes it to the server log and returns
    /// it to chat. Every early return is an error result with nothing logged.
    /// </summary>
    public static TextCommandResult HandleDumpSubBlockIl(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player)
        {
            return TestOutput.Error("This command must be run by an in-game player.");
        }
        if (player.Entity?.Api is not ICoreServerAPI sapi)
        {
            return TestOutput.Error("Could not resolve server API.");
        }

        var target = "forge";
        // A missing, blank or whitespace-only argument keeps the default "forge"; any other token
        // is trimmed and lower-cased, so " Forge " selects the forge target.
        if (args.ArgCount >= 1 && args[0] is string tok && !string.IsNullOrWhiteSpace(tok))
        {
            target = tok.Trim().ToLowerInvariant();
        }
        if (!TargetTable.TryGetValue(target, out var pair))
        {
            return TestOutput.Error(
                $"Unknown target '{target}'. Valid: {string.Join(", ", TargetTable.Keys)}");
        }

        MethodInfo? method = AccessTools.Method(pair.declType, pair.methodName);
        // A null result means the renderer no longer declares a method with this name, so nothing
        // can be dumped.
        if (method is null)
        {
            return TestOutput.Error(
                $"Could not resolve {pair.declType.Name}.{pair.methodName} via AccessTools. " +
                $"VS API drift likely.");
        }

        StringBuilder sb = new();
        sb.AppendLine($"M5.16-D/E IL dump for {pair.declType.Name}.{pair.methodName}:");
        sb.AppendLine();

        // 1) Get the deployed IL.
        List<CodeInstruction> instrs;
        try
        {
            // GetCurrentInstructions yields the live, patched body rather than the original IL.
            // ToList takes a snapshot so the passes below index and re-read the same list.
            instrs = PatchProcessor.GetCurrentInstructions(method)
                .Take(int.MaxValue).ToList();
        }
        catch (Exception ex)
        {
            return TestOutput.Error(
                $"PatchProcessor.GetCurrentInstructions failed: {ex.Message}\n{ex.StackTrace}");
        }

        // 2) Per-method patch info: count of patches Harmony has registered
        //    on this method.
        var patchInfo = Harmony.GetPatchInfo(method);
        // GetPatchInfo returns null for a method with no patches, so each count falls back to
        // zero.
        int prefixCount = patchInfo?.Prefixes?.Count ?? 0;
        int postfixCount = patchInfo?.Postfixes?.Count ?? 0;
        int transpilerCount = patchInfo?.Transpilers?.Count ?? 0;

        sb.AppendLine($"  Registered patches on this method: " +
            $"prefixes={prefixCount}, postfixes={postfixCount}, transpilers={transpilerCount}");
        if (patchInfo?.Transpilers is not null && patchInfo.Transpilers.Count > 0)
        {
            foreach (var p in patchInfo.Transpilers)
            {
                sb.AppendLine($"    [transpiler] owner={p.owner}, priority={p.priority}, " +
                    $"patchMethod={p.PatchMethod?.DeclaringType?.Name}.{p.PatchMethod?.Name}");
            }
        }
        sb.AppendLine();

        sb.AppendLine($"  Total IL instructions: {instrs.Count}");

        // 3) Count ApplyPendingFracAndRotate call sites, once by signature and
        //    once by reference equality against the patch's cached handle.
        MethodInfo? applyHelper =
            ShipBeRendererSubBlockTranslatePatch.ApplyPendingFracAndRotateMethod;
        int spliceMatchesBySig = 0;
        var spliceSigSites = new List<int>();
        // A site counts here when DeclaringType, Name and parameter count match the helper,
        // whatever handle the operand carries.
        for (int i = 0; i < instrs.Count; i++)
        {
            if (IsCallTo(instrs[i], applyHelper))
            {
                spliceMatchesBySig++;
                spliceSigSites.Add(i);
            }
        }
        int spliceMatchesByRef = 0;
        // This second pass counts only operands that compare equal to the cached handle. Any gap
        // between the two totals is reported below.
        for (int i = 0; i < instrs.Count; i++)
        {
            if (instrs[i].operand is MethodInfo mi && mi == applyHelper)
            {
                spliceMatchesByRef++;
            }
        }

        sb.AppendLine($"  Match by signature : {spliceMatchesBySig}");
        sb.AppendLine($"  Match by reference : {spliceMatchesByRef}");
        if (spliceMatchesBySig != spliceMatchesByRef)
        {
            // The difference is signature matches minus reference matches. Both passes scan the
            // same list, and IsCallTo also accepts any operand that is equal to the helper.
            sb.AppendLine($"  >>> Reference equality lost {spliceMatchesBySig - spliceMatchesByRef} matches.");
            sb.AppendLine("      Confirms M5.16-B operand-identity pitfall: PatchProcessor returns");
            sb.AppendLine("      MethodInfo handles that aren't reference-equal to our cached one,");
            sb.AppendLine("      even though they refer to the same method.");
        }
        sb.AppendLine();

        // 4) Frequency count of every Call/Callvirt by callee name, top 20.
        Dictionary<string, int> calleeCounts = new();
        foreach (var ins in instrs)
        {
            // Only call and callvirt operands are tallied; newobj and ldftn are skipped.
            if (ins.opcode != OpCodes.Call && ins.opcode != OpCodes.Callvirt)
            {
                continue;
            }
            if (ins.operand is not MethodInfo ci) { continue; }
            // The key is the type name plus the method name, so overloads and same-named types in
            // different namespaces share one bucket.
            string key = (ci.DeclaringType?.Name ?? "?") + "." + ci.Name;
            calleeCounts[key] = calleeCounts.TryGetValue(key, out int c) ? c + 1 : 1;
        }
        sb.AppendLine($"  Top-20 callees in deployed IL (by frequency):");
        foreach (var kv in calleeCounts.OrderByDescending(kv => kv.Value).Take(20))
        {
            // The flag is a suffix match on the method name only, so any other callee with the
            // same name is marked as well.
            string flag = kv.Key.EndsWith("." + applyHelper.Name) ? "  <-- our helper" : "";
            sb.AppendLine($"    {kv.Value,4}  {kv.Key}{flag}");
        }
        sb.AppendLine();

        // 5) Highlight splice-site range: every site that matched by signature.
        sb.AppendLine($"  ApplyPendingFracAndRotate call sites (by signature match): {spliceMatchesBySig}");
        sb.AppendLine();

        // 6) Detection of multi-splice: the forge target expects 2 sites,
        //    every other target 1 site.
        int expectedSiteCount = target is "forge" ? 2 : 1;
        sb.AppendLine($"  Expected for {target}: {expectedSiteCount}");
        if (spliceMatchesBySig == expectedSiteCount)
        {
            sb.AppendLine($"  >>> MATCH. Splice multiplicity is healthy for this method.");
        }
        else if (spliceMatchesBySig > expectedSiteCount && spliceMatchesBySig % expectedSiteCount == 0)
        {
            int multiplier = spliceMatchesBySig / expectedSiteCount;
            sb.AppendLine($"  >>> {multiplier}x EXPECTED. Splice is multi-inserted in the deployed IL.");
            sb.AppendLine($"      This explains the visible {multiplier}x over-application of the");
            // The offsets shown scale linearly with the multiplier, at 0.1 block of Y and 0.3
            // block of X/Z per copy. At 3x this reads ~0.3 and ~0.9.
            sb.AppendLine($"      fractional Translate, which produces the ~{multiplier * 0.1:F1} block");
            sb.AppendLine($"      visible Y offset and ~{multiplier * 0.3:F1} block visible X/Z drift.");
        }
        else
        {
            sb.AppendLine($"  >>> UNEXPECTED splice count -- neither match nor clean multiplier.");
        }
        sb.AppendLine();

        // 7) Splice-site context - for each match by sig, dump 3 instructions
        //    before and 1 after to make the splice visually obvious.
        sb.AppendLine("  Splice site contexts:");
        for (int s = 0; s < spliceSigSites.Count; s++)
        {
            int idx = spliceSigSites[s];
            // The window is three instructions before the site and one after, clamped to the list
            // bounds. A site at index 1 shows indices 0 to 2.
            int lo = Math.Max(0, idx - 3);
            int hi = Math.Min(instrs.Count - 1, idx + 1);
            sb.AppendLine($"  --- splice #{s + 1} (IL index {idx}) ---");
            for (int i = lo; i <= hi; i++)
            {
                CodeInstruction ins = instrs[i];
                string marker = (i == idx) ? "  <-- SPLICE" : "";
                string operand = ins.operand?.ToString() ?? "";
                // Long operand text is cut to 60 characters to keep each chat line short.
                if (operand.Length > 60) { operand = operand[..60] + "..."; }
                sb.AppendLine($"    [{i,4}] {ins.opcode,-12} {operand}{marker}");
            }
        }
        sb.AppendLine();

        // 8) Compare with the install-time splice counts recorded per method
        //    and rolled up across all installs.
        sb.AppendLine("  Per-method transpiler-run counts (counts inserted on the LAST run for each method):");
        // Keys are MethodInfo handles, sorted by declaring-type name for stable output. Methods on
        // the same type keep no guaranteed order between them.
        var byMethod = ShipBeRendererSubBlockTranslatePatch.InstallTimeSpliceCountByMethod;
        if (byMethod.Count == 0)
        {
            sb.AppendLine("    (empty -- transpiler hasn't run yet, or install was skipped)");
        }
        else
        {
            foreach (var kv in byMethod.OrderBy(kv => kv.Key.DeclaringType?.Name ?? ""))
            {
                sb.AppendLine($"    {kv.Key.DeclaringType?.Name}.{kv.Key.Name}: {kv.Value}");
            }
        }
        sb.AppendLine();
        sb.AppendLine($"  Rolled-up InstallTimeSpliceCount: " +
            $"{ShipBeRendererSubBlockTranslatePatch.InstallTimeSpliceCount}");
        sb.AppendLine( "    (sum of all transpiler-run insertions across all installs; if this");
        sb.AppendLine( "     exceeds the sum of the per-method values above, our transpiler has");
        sb.AppendLine( "     been re-invoked by Harmony on subsequent patch installs -- a strong");
        sb.AppendLine( "     signal that the deployed IL has accumulated splices across runs.)");

        string report = sb.ToString();
        CommandLogHelper.DumpToServerLog(sapi, CommandLabel, report);
        return TestOutput.Success(report);
    }

    /// <summary>
    /// Signature-match (DeclaringType + Name + ParameterCount) instead of
    /// reference equality, a known pitfall on persistent-cache lookups.
    /// </summary>
    private static bool IsCallTo(CodeInstruction ci, MethodInfo target)
    {
        // Only call and callvirt can match. Parameter types are not compared, so an overload with
        // the same arity also counts as a hit.
        if (ci.opcode != OpCodes.Call && ci.opcode != OpCodes.Callvirt) { return false; }
        if (ci.operand is not MethodInfo mi) { return false; }
        return mi.DeclaringType == target.DeclaringType
            && mi.Name == target.Name
            && mi.GetParameters().Length == target.GetParameters().Length;
    }
}
