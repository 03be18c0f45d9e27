/*
 * Builds a plain-text diagnostic report from static counters kept by the mech block renderer
 * anchor helper and the registration probe helper, then writes it to the server log and returns it
 * as the command result. The handler first copies the anchor counters into locals. It then formats
 * them with the registration counters and appends a reflection walk over the client's mechanical
 * power renderer list and the types of its entries. Derived percentages and fixed expectations
 * follow. Any reset of the counters happens only after the whole report has been built, so the
 * output always shows the values as they were before zeroing.
 */
using System;
using System.Reflection;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Patches;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent.Mechanics;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// RUNTIME PROBE -- dumps the per-tick counters from the
/// <c>MechBlockRenderer.UpdateLightAndTransformMatrix</c> Harmony postfix
/// (<see cref="ShipMechBlockRendererAnchorHelper"/>) so the architect can
/// confirm:
/// <list type="bullet">
/// <item>The patch installed (PrefixFireCount non-zero = the method ran).</item>
/// <item>Devices on a launched ship have been routed through the rewrite
///   (MiniDimRewrites non-zero on a loaded chunky-ship).</item>
/// <item>The yaw is being post-applied to mini-dim worldMatrix
///   (YawPostRotationsApplied similar order of magnitude to MiniDimRewrites).</item>
/// </list>
///
/// If <c>MiniDimRewrites</c> grows but gears still ghost, the hull-ID is wrong
/// (<c>GetHullIdForDevice</c> resolved a wrong attachment-point id, so no anchor
/// snapshots under that key). Cross-check by reading the captured ship id from
/// another subsystem and comparing.
///
/// If <c>PrefixFireCount</c> stays at zero on a known chunky-ship, the patch
/// didn't actually install -- restart with a fresh server log, look for the
/// mech block renderer patch install line, and verify the VS dll hash hasn't drifted.
/// </summary>
public static class ShipVerifyMechRenderCommand
{
    /// <summary>
    /// Command entry point. It refuses callers that are not in-game players and cases where no
    /// server API can be found before it reads any counter, so a failed call changes no state.
    /// </summary>
    public static TextCommandResult HandleVerifyMechRender(TextCommandCallingArgs args)
    {
        // The cast gives null for callers with no server player behind them, such as a console, so
        // those stop here with an error result.
        var player = args.Caller.Player as IServerPlayer;
        if (player is null)
            return TestOutput.Error("This command must be run by an in-game player.");

        // The server API comes from the player's entity and is used only for the log write near
        // the end. If either the entity or the cast is missing, nothing is reported.
        var api = player.Entity?.Api as ICoreServerAPI;
        if (api is null) return TestOutput.Error("Could not resolve server API.");

        // The check short-circuits, so args[0] is never read when there are no arguments. Matching
        // trims spaces and ignores case, so " RESET " counts as a request to reset. Any other
        // first argument leaves the counters alone.
        bool resetCounters = args.ArgCount >= 1 && args[0] is string s &&
                             string.Equals(s.Trim(), "reset", StringComparison.OrdinalIgnoreCase);

        // Each anchor counter is read once into a local so that the printed line and the
        // percentages below are computed from the same value.
        long fires = ShipMechBlockRendererAnchorHelper.PrefixFireCount;
        long noCapi = ShipMechBlockRendererAnchorHelper.EarlyReturnNoCapi;
        long noDict = ShipMechBlockRendererAnchorHelper.EarlyReturnNoDevicesDict;
        long dictReached = ShipMechBlockRendererAnchorHelper.EarlyReturnDevicesDictReachableNonGeneric;
        long dictCount = ShipMechBlockRendererAnchorHelper.EarlyReturnDevicesDictNonGenericTotalCount;
        long noDispatcher = ShipMechBlockRendererAnchorHelper.EarlyReturnNoDispatcher;
        long dispatcherArityFallback = ShipMechBlockRendererAnchorHelper.DispatcherLookupFallbackHit;
        long dispatcherCreateThrew = ShipMechBlockRendererAnchorHelper.DispatcherCreateDelegateThrew;
        long devicesProcessed = ShipMechBlockRendererAnchorHelper.DevicesProcessed;
        long mini = ShipMechBlockRendererAnchorHelper.MiniDimRewrites;
        long world = ShipMechBlockRendererAnchorHelper.WorldFrameDevices;
        long failed = ShipMechBlockRendererAnchorHelper.ShipResolveFailed;
        long yawApplied = ShipMechBlockRendererAnchorHelper.YawPostRotationsApplied;
        long smoothing = ShipMechBlockRendererAnchorHelper.SmoothingFallback;

        // Read back the last-stashed yaw + last read yaw to confirm
        // the prefix stash and postfix matrix-rotation are correlated.
        // Both at 0 with MiniDimRewrites > 0 = stash read nothing (zero-yaw
        // skip path). Stash non-zero + read 0 = postfix didn't observe the
        // stash (eg. wrong field name).
        float lastStashed = ShipMechBlockRendererAnchorHelper.LastStashedShipYaw;
        float lastRead = ShipMechBlockRendererAnchorHelper.LastReadShipYawByPostfix;
        // This counts postfix calls whose yaw was below the threshold printed on its report line,
        // so it can be compared against MiniDimRewrites.
        long zeroYawSkips = ShipMechBlockRendererAnchorHelper.ZeroYawPostfixCalls;

        var sb = new StringBuilder();
        sb.AppendLine("M5.16-A mech block renderer anchor counters (CLIENT side):");
        sb.AppendLine($"  PrefixFireCount:         {fires}   (M5.16-G: prefix entries, regardless of dict contents)");
        sb.AppendLine($"  EarlyReturnNoCapi:         {noCapi}   (M5.16-H: bail at capi cast)");
        sb.AppendLine($"  EarlyReturnNoDevicesDict:  {noDict}   (M5.16-H: bail at Dictionary<,> pattern match)");
        sb.AppendLine($"    ... reachable via IDictionary: {dictReached}");
        sb.AppendLine($"    ... non-generic total Count:   {dictCount}");
        sb.AppendLine($"  EarlyReturnNoDispatcher:   {noDispatcher}   (M5.16-H: bail at ResolveDispatcher null)");
        sb.AppendLine($"    ... arity-fallback hit:  {dispatcherArityFallback}   (M5.16-J: strict lookup missed, arity walk rescued)");
        sb.AppendLine($"    ... CreateDelegate threw: {dispatcherCreateThrew}   (M5.16-J: signature mismatch on bind)");
        sb.AppendLine($"  DevicesProcessed:        {devicesProcessed}");
        sb.AppendLine($"  MiniDimRewrites:         {mini}");
        sb.AppendLine($"  WorldFrameDevices:       {world}");
        sb.AppendLine($"  YawPostRotationsApplied: {yawApplied}");
        sb.AppendLine($"  ShipResolveFailed:       {failed}");
        sb.AppendLine($"  SmoothingFallback:       {smoothing}");
        // Empirical correlation readings.
        sb.AppendLine($"  LastStashedShipYaw:      {lastStashed:F4} rad   (M5.16-Q: what PrepareFrame last stashed)");
        sb.AppendLine($"  LastReadShipYawByPostfix: {lastRead:F4} rad   (M5.16-Q: what matrix postfix last read)");
        sb.AppendLine($"  ZeroYawPostfixCalls:     {zeroYawSkips}   (M5.16-Q: postfix calls with |yaw| < 0.0001)");
        sb.AppendLine();
        sb.AppendLine("M5.16-G registration probe counters:");
        // The registration probe counters are read straight from their fields while each line is
        // formatted rather than copied into locals first. Nothing derived is computed from them.
        sb.AppendLine($"  AddDeviceForRenderCalls:               {ShipMechRegistrationProbeHelper.AddDeviceForRenderCalls}");
        sb.AppendLine($"    ... Renderer null at call site:      {ShipMechRegistrationProbeHelper.AddDeviceForRenderRendererNull}");
        sb.AppendLine($"  MechBlockRenderer.AddDevice calls:     {ShipMechRegistrationProbeHelper.MechBlockRendererAddDeviceCalls}");
        sb.AppendLine($"    ... Shape null at call site:         {ShipMechRegistrationProbeHelper.MechBlockRendererAddDeviceShapeNullCount}");
        sb.AppendLine();
        sb.AppendLine("MechanicalPowerMod state (client-side, via cached capi):");
        // The walk writes one explanatory line and returns at the first missing piece, so the
        // interpretation section below is always appended whatever the walk finds.
        AppendRendererStateWalk(sb);
        sb.AppendLine();

        // Interpretation hints.
        if (devicesProcessed > 0)
        {
            // The devicesProcessed > 0 guard keeps the divisor non-zero, and 100.0 forces floating
            // division. For example, 198 mini, 2 world and 0 failed out of 200 prints 99.0%, 1.0%
            // and 0.00%. Plain long division would give 0 for 198/200.
            double miniPct = 100.0 * mini / devicesProcessed;
            double worldPct = 100.0 * world / devicesProcessed;
            double failPct = 100.0 * failed / devicesProcessed;
            sb.AppendLine($"  Mini-dim share:    {miniPct:F1}%  (expected ~100% on a furnished hull)");
            sb.AppendLine($"  World-frame share: {worldPct:F1}%  (non-zero only if shore windmill in view)");
            sb.AppendLine($"  Resolve-fail share: {failPct:F2}%  (steady state ~0%; transient OK during ship spawn)");
            sb.AppendLine();
            if (mini > 0)
            {
                // This is guarded by mini > 0 so the divisor is non-zero. For example, 190 yaw
                // rotations over 198 rewrites gives 95.96…, printed as 96.0%.
                double yawPct = 100.0 * yawApplied / mini;
                sb.AppendLine($"  Postfix coverage:  {yawPct:F1}%  (MiniDimRewrites -> YawPostRotationsApplied)");
                sb.AppendLine("  (Healthy: ~100%. If significantly < 100%, a MechBlockRenderer subclass");
                sb.AppendLine("   is using an UpdateLightAndTransformMatrix overload our postfix doesn't target.");
                sb.AppendLine("   The pulverizer 8-arg overload is the most likely culprit -- check that");
                sb.AppendLine("   PulverizerRendererUpdateLightAndTransformMatrixPostfix installed cleanly.)");
            }
        }
        else
        {
            // This branch runs when the DevicesProcessed snapshot is zero. That includes the first
            // dump after a reset, because a reset zeroes every counter at once.
            sb.AppendLine("  (No devices processed yet. Stand on a chunky-ship deck with at least one");
            sb.AppendLine("   gear / axle / clutch / windmill / pulverizer in view, then re-run this");
            sb.AppendLine("   command. If counters still don't grow, the patch install may have failed --");
            sb.AppendLine("   check server-main.log for the '[shipwright] M5.16-A ... installed' line.)");
        }

        sb.AppendLine();
        sb.AppendLine("Expected on a launched chunky-ship with mech blocks in view:");
        sb.AppendLine("  - PrefixFireCount grows at (subclass instances) * 60 / sec.");
        sb.AppendLine("  - DevicesProcessed grows at (visible devices) * 60 / sec.");
        sb.AppendLine("  - MiniDimRewrites ~= DevicesProcessed (every BE on the ship is mini-dim).");
        sb.AppendLine("  - YawPostRotationsApplied within a few frames of MiniDimRewrites.");
        sb.AppendLine("  - ShipResolveFailed = 0 once the ship entity is fully replicated (~1 sec post-spawn).");
        sb.AppendLine("  - SmoothingFallback = 0 (chunkyship.json includes EntityBehaviorShipVisualSmoothing).");
        sb.AppendLine("  - AddDeviceForRenderCalls grows by (new mech BEs registered) per session.");
        sb.AppendLine("  - MechBlockRenderer.AddDevice calls track AddDeviceForRenderCalls minus");
        sb.AppendLine("    (Renderer null at call site).");

        // The reset comes after the report text is complete, so the dump shows the values before
        // zeroing. Both helpers are reset together, which keeps their counts comparable on the
        // next dump.
        if (resetCounters)
        {
            ShipMechBlockRendererAnchorHelper.ResetDiagnostics();
            ShipMechRegistrationProbeHelper.ResetDiagnostics();
            sb.AppendLine();
            sb.AppendLine("(counters reset to zero -- M5.16-A + M5.16-G probe)");
        }
        else
        {
            sb.AppendLine();
            sb.AppendLine("(pass 'reset' to zero counters after dump)");
        }

        // The same text goes to the server log under the command's name and back to the caller as
        // a success result.
        string report = sb.ToString();
        CommandLogHelper.DumpToServerLog(api, "ship/verify-mech-render", report);
        return TestOutput.Success(report);
    }

    /// <summary>
    /// Walks the cached <c>MechanicalPowerMod.Renderer.MechBlockRenderer</c>
    /// list via reflection and reports per-renderer dictionary count + type
    /// name. Confirms whether CustomMechBlockRenderer (or
    /// any subclass) populates its per-shape dict on a chunky-ship in real
    /// mp client session.
    /// </summary>
    private static void AppendRendererStateWalk(StringBuilder sb)
    {
        // The client API cached by the registration probe is the only route to the mod system
        // here. If it is null, the walk prints one note and adds nothing else.
        var capi = ShipMechRegistrationProbeHelper.CachedCapi;
        if (capi is null)
        {
            sb.AppendLine("  (CachedCapi null -- probe not installed, or running on dedicated server)");
            return;
        }

        MechanicalPowerMod mpm;
        try
        {
            // The lookup sits in a try block so that an exception ends the walk as a single report
            // line instead of failing the whole command.
            mpm = capi.ModLoader.GetModSystem<MechanicalPowerMod>(true);
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  (ModLoader.GetModSystem<MechanicalPowerMod>() threw: {ex.GetType().Name}: {ex.Message})");
            return;
        }
        if (mpm is null)
        {
            sb.AppendLine("  (MechanicalPowerMod not loaded on the client -- vanilla survival mod missing?)");
            return;
        }

        // A null Renderer stops the walk here, and the printed hint points the reader to the
        // AddDeviceForRenderRendererNull counter to see how many registrations met that state.
        var renderer = mpm.Renderer;
        if (renderer is null)
        {
            sb.AppendLine("  Renderer field on MechanicalPowerMod: NULL");
            sb.AppendLine("  (= MechanicalPowerMod.onLoaded() has not fired yet, OR the renderer was disposed.)");
            sb.AppendLine("  (Implication: any mini-dim BE that called manager.AddDeviceForRender(this)");
            sb.AppendLine("   from BEBehaviorMPBase.Initialize hit the `Renderer?.AddDevice` null-conditional");
            sb.AppendLine("   and was silently dropped. Check the AddDeviceForRenderRendererNull counter above.)");
            return;
        }
        sb.AppendLine("  Renderer field on MechanicalPowerMod: present");

        // The FieldInfo is resolved and cached by the probe helper, not here. Null means that
        // lookup found no matching field, and the walk cannot go further.
        var listField = ShipMechRegistrationProbeHelper.MechBlockRendererListField;
        if (listField is null)
        {
            sb.AppendLine("  (Cached FieldInfo for MechNetworkRenderer.MechBlockRenderer is null -- VS API drift.)");
            return;
        }

        System.Collections.IList? renderers;
        try
        {
            // The "as" cast turns both a null field value and a value that is not an IList into
            // null, and both cases land in the check below.
            renderers = listField.GetValue(renderer) as System.Collections.IList;
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  (Reading MechNetworkRenderer.MechBlockRenderer threw: {ex.GetType().Name}: {ex.Message})");
            return;
        }

        if (renderers is null)
        {
            sb.AppendLine("  (MechNetworkRenderer.MechBlockRenderer reflection returned null.)");
            return;
        }

        // An empty list ends the walk before the method listing, because there are no instance
        // types to inspect.
        sb.AppendLine($"  MechBlockRenderer subclass instance count: {renderers.Count}");
        if (renderers.Count == 0)
        {
            sb.AppendLine("  (= No mech block has ever called MechBlockRenderer.AddDevice on this");
            sb.AppendLine("   client. The list is populated lazily on first device per shape; an");
            sb.AppendLine("   empty list means NO mech BE has reached the registration site --");
            sb.AppendLine("   cross-check with the MechBlockRenderer.AddDevice calls counter above.)");
            return;
        }

        // The dictionary FieldInfo may be null. In that case every entry still gets a line, with a
        // size of -1.
        var dictField = ShipMechRegistrationProbeHelper.RenderedDevicesField;
        for (int i = 0; i < renderers.Count; i++)
        {
            var r = renderers[i];
            string type = r?.GetType().Name ?? "<null>";
            // -1 marks a count that could not be read, keeping it apart from a real empty
            // dictionary (0). That happens for a null entry, a null FieldInfo, a value that is not
            // an IDictionary, or an exception while reading.
            int dictSize = -1;
            if (r is not null && dictField is not null)
            {
                // A read failure on one entry is swallowed so the remaining entries are still
                // listed.
                try
                {
                    var dict = dictField.GetValue(r) as System.Collections.IDictionary;
                    if (dict is not null) dictSize = dict.Count;
                }
                catch { /* dict field missing on subclass; leave -1 */ }
            }
            sb.AppendLine($"    [{i}] {type}: renderedDevices.Count = {dictSize}");
        }

        // Method enumeration per distinct subclass type. Lets the
        // architect confirm whether the subclass declares (or overrides) an
        // `UpdateLightAndTransformMatrix` method anywhere in its
        // declared-methods chain.
        sb.AppendLine();
        sb.AppendLine("M5.16-K method enumeration (per distinct subclass type):");
        // The set removes duplicates, so three renderer instances of two classes print two type
        // blocks. Null entries add nothing.
        var distinctTypes = new System.Collections.Generic.HashSet<Type>();
        for (int i = 0; i < renderers.Count; i++)
        {
            var rtype = renderers[i]?.GetType();
            if (rtype is not null) distinctTypes.Add(rtype);
        }
        foreach (var t in distinctTypes)
        {
            sb.AppendLine($"  Type: {t.FullName}");
            sb.AppendLine($"    AssemblyQualifiedName: {t.AssemblyQualifiedName}");
            var current = t;
            int depth = 0;
            int matchCount = 0;
            // The loop walks up the base types, stopping before object. Depth 0 is the runtime
            // type itself. DeclaredOnly lists each method only at the level that declares it, so
            // inherited methods are not repeated at every depth.
            while (current is not null && current != typeof(object))
            {
                MethodInfo[] methods;
                try
                {
                    methods = current.GetMethods(
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"    [{depth}] {current.Name}: GetMethods threw {ex.GetType().Name}: {ex.Message}");
                    // A failure stops the chain walk for this type only. If nothing matched before
                    // it, the no-match notes below are still printed.
                    break;
                }
                foreach (var m in methods)
                {
                    // Matching is by exact name only, so every overload is listed whatever its
                    // arity, and matchCount sums them across the whole chain.
                    if (m.Name != "UpdateLightAndTransformMatrix") continue;
                    matchCount++;
                    // Each parameter is written as its CLR type name and parameter name, so a
                    // method taking a float and an int prints something like "Single a, Int32 b".
                    string args = string.Join(", ", System.Linq.Enumerable.Select(
                        m.GetParameters(),
                        p => p.ParameterType.Name + " " + p.Name));
                    sb.AppendLine($"    [{depth}] {m.DeclaringType?.Name}.UpdateLightAndTransformMatrix" +
                                  $" abstract={m.IsAbstract} virtual={m.IsVirtual}" +
                                  $" arity={m.GetParameters().Length}");
                    sb.AppendLine($"        params=({args})");
                }
                current = current.BaseType;
                depth++;
            }
            // This block is reached only when no level of the chain declared a method with that
            // name, including when GetMethods failed at depth 0.
            if (matchCount == 0)
            {
                sb.AppendLine($"    (NO methods named 'UpdateLightAndTransformMatrix' found anywhere" +
                              $" in the type's declared-method chain.)");
                sb.AppendLine($"    Possible causes:");
                sb.AppendLine($"      - The runtime VS has different class structure than the decompile.");
                sb.AppendLine($"      - GetMethods(DeclaredOnly | NonPublic | Instance) is somehow");
                sb.AppendLine($"        excluding the override.");
                sb.AppendLine($"      - The MethodInfo for the override has a different Name (e.g.,");
                sb.AppendLine($"        explicit interface impl).");
                sb.AppendLine($"    Cross-check: read the runtime VS DLLs directly to see what's");
                sb.AppendLine($"    actually shipped.");
            }
        }
    }
}
