/*
 * Registers development-only /ra witness subcommands that read and drive the AstralWitnessProbe
 * held in RenteVoModSystem.WitnessProbe. Unlike the trigger commands, this class keeps no state of
 * its own: handlers fetch the probe through the Probe property at call time and return an error
 * while it is null. The on/off toggle changes a static runtime flag without needing the probe
 * instance, and the trace and sim commands also need an in-game calling player.
 */
using RenteVo.Celestial;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    public static class AstralWitnessCommands
    {
        public static void Register(ICoreServerAPI sapi)
        {
            // Nothing is registered when DevMode is off, so none of the handlers below can be
            // reached.
            if (!RenteVoModSystem.Config.DevMode)
            {
                sapi.Logger.Notification("[RA Astral] DevMode off -- /ra witness commands not registered.");
                return;
            }
            var parsers = sapi.ChatCommands.Parsers;
            // GetOrCreate attaches "witness" under the same "ra" root that the trigger commands
            // use, and the gamemode privilege is set on that shared root.
            sapi.ChatCommands.GetOrCreate("ra")
                .RequiresPrivilege(Privilege.gamemode)
                .BeginSubCommand("witness")
                    .WithDescription("Astral Witness gaze-probe test commands (AW-A).")
                    .BeginSubCommand("status")
                        .WithDescription("Probe status: config/runtime enables, store presence, live dwell accumulators per player, and who witnessed what tonight.")
                        .HandleWith(HandleStatus)
                    .EndSubCommand()
                    .BeginSubCommand("on")
                        .WithDescription("Enable the witness probe at runtime.")
                        .HandleWith(_ => HandleToggle(true))
                    .EndSubCommand()
                    .BeginSubCommand("off")
                        .WithDescription("Disable the witness probe at runtime (accumulators decay).")
                        .HandleWith(_ => HandleToggle(false))
                    .EndSubCommand()
                    .BeginSubCommand("trace")
                        .WithDescription("Per-caller gaze trace: one chat line per probe tick (~4/sec) with the live angle from each look-vector interpretation to the nearest constellation, plus raw angles and gate states. Center a constellation in your crosshair -- the column reading ~0 is the interpretation that tracks the camera. Usage: /ra witness trace on|off")
                        .WithArgs(parsers.Word("mode"))
                        .HandleWith(HandleTrace)
                    .EndSubCommand()
                    .BeginSubCommand("sim")
                        .WithDescription("Force-complete YOUR best live dwell accumulator (or, from a cold start, the nearest risen candidate) -- demo shortcut for the full witness pipeline without staring for ten seconds.")
                        .HandleWith(HandleSim)
                    .EndSubCommand()
                .EndSubCommand();
            sapi.Logger.Notification("[RA Astral] /ra witness commands registered.");
        }

        /// <summary>
        /// The probe is read fresh on each call, so commands that run after
        /// RenteVoModSystem.WitnessProbe is assigned see the current instance.
        /// </summary>
        private static AstralWitnessProbe Probe => RenteVoModSystem.WitnessProbe;

        private static TextCommandResult HandleStatus(TextCommandCallingArgs args)
        {
            var probe = Probe;
            if (probe == null) return TestOutput.Error("Witness probe not active (created in StartServerSide).");
            return TestOutput.Success(probe.DescribeStatus());
        }

        /// <summary>
        /// The static RuntimeEnabled flag is set even when no probe instance exists. The note is
        /// added only when turning the probe on while config AstralWitness.Enabled is false; for
        /// example, "on" with config false replies "ON." followed by the NOTE.
        /// </summary>
        private static TextCommandResult HandleToggle(bool on)
        {
            AstralWitnessProbe.RuntimeEnabled = on;
            bool configEnabled = RenteVoModSystem.Config.AstralWitness.Enabled;
            string note = on && !configEnabled
                ? " NOTE: config AstralWitness.Enabled is false, so the probe stays inert until that is turned on (ModConfig/rentevo.json)."
                : "";
            return TestOutput.Success($"Witness probe runtime toggle: {(on ? "ON" : "OFF")}.{note}");
        }

        private static TextCommandResult HandleTrace(TextCommandCallingArgs args)
        {
            var probe = Probe;
            if (probe == null) return TestOutput.Error("Witness probe not active (created in StartServerSide).");
            var caller = args.Caller.Player as IServerPlayer;
            if (caller == null) return TestOutput.Error("Must be run by an in-game player.");
            // The mode is matched case-sensitively, so "ON" or "Off" falls through to the usage
            // error.
            switch ((string)args.Parsers[0].GetValue())
            {
                case "on":
                    // Trace state is keyed by the caller's PlayerUID, so each player turns their
                    // own trace on or off.
                    probe.SetTrace(caller.PlayerUID, true);
                    return TestOutput.Success("Witness trace ON: expect ~4 lines/sec. Look around; the interpretation column reading ~0 deg while a constellation is centered is the one that tracks the camera. /ra witness trace off to stop.");
                case "off":
                    probe.SetTrace(caller.PlayerUID, false);
                    return TestOutput.Success("Witness trace OFF.");
                default:
                    return TestOutput.Error("Usage: /ra witness trace on|off");
            }
        }

        private static TextCommandResult HandleSim(TextCommandCallingArgs args)
        {
            var probe = Probe;
            if (probe == null) return TestOutput.Error("Witness probe not active (created in StartServerSide).");
            var caller = args.Caller.Player as IServerPlayer;
            // Sim needs the caller's entity as well as a server player, and both cases give the
            // same error message.
            if (caller == null || caller.Entity == null) return TestOutput.Error("Must be run by an in-game player.");
            // The probe's returned text becomes the success message as it stands.
            return TestOutput.Success(probe.SimulateBestFor(caller));
        }
    }
}
