/*
 * Serves as the mod's entry point on both sides. Start registers the shared network message types
 * and the block, block entity and behavior classes. The server side loads or creates the config,
 * applies it to the archetype table, creates BeaconServer, mirrors client gaze reports onto player
 * entities and registers slash commands. Those commands act on the beacon the caller is looking
 * at, mostly through LookedAtBeam. The client side creates BeaconClient and adds dot-prefixed
 * debug and live-tuning commands. Dispose tears down whichever of the two sides exists.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Seamarks.Beacon;
using Seamarks.Beacon.Client;
using Seamarks.Beacon.Server;

namespace Seamarks
{
    public class SeamarksModSystem : ModSystem
    {
        public const string Domain = "seamarks";
        /// <summary>
        /// Client and server open the channel by this name, so it has to be identical on both ends.
        /// </summary>
        public const string ChannelName = "seamarks";

        /// <summary>
        /// Set only in StartServerSide, so it is null on a pure client.
        /// </summary>
        public BeaconServer? Server { get; private set; }
        /// <summary>
        /// Set only in StartClientSide, so it is null on a dedicated server.
        /// </summary>
        public BeaconClient? Client { get; private set; }

        public override void Start(ICoreAPI api)
        {
            // Both sides run this same registration sequence, so the channel knows the same five
            // packet types on each end. Adding a packet type means adding it here for both sides.
            api.Network.RegisterChannel(ChannelName)
                .RegisterMessageType(typeof(BeaconInfo))
                .RegisterMessageType(typeof(BeaconRemovePacket))
                .RegisterMessageType(typeof(BeaconFullSyncPacket))
                .RegisterMessageType(typeof(BeaconTuningPacket))
                .RegisterMessageType(typeof(BeaconGazeStatePacket));

            // These registration names are the class names that asset definitions refer to, so
            // renaming one breaks those references.
            api.RegisterBlockClass("BlockBeacon", typeof(BlockBeacon));
            api.RegisterBlockEntityClass("BlockEntityBeacon", typeof(BlockEntityBeacon));
            api.RegisterBlockClass("BlockPrism", typeof(BlockPrism));
            api.RegisterBlockEntityBehaviorClass("BeaconReflector", typeof(BEBehaviorBeaconReflector));
            api.RegisterBlockEntityBehaviorClass("BeaconBeam", typeof(BEBehaviorBeaconBeam));
            api.RegisterBlockEntityBehaviorClass("BeaconRainDouse", typeof(BEBehaviorBeaconRainDouse));
            api.RegisterBlockEntityBehaviorClass("BeaconSound", typeof(BEBehaviorBeaconSound));
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            // When no config file exists, the defaults are used. Storing the result immediately
            // writes the file back, so it exists for later editing.
            SeamarksConfig cfg = api.LoadModConfig<SeamarksConfig>("seamarksbeacons.json") ?? new SeamarksConfig();
            api.StoreModConfig(cfg, "seamarksbeacons.json");
            // Runs before BeaconServer is constructed, so the server starts with the tuned
            // archetype values.
            cfg.ApplyToArchetypes();

            Server = new BeaconServer(api);

            // The client reports whether its player is shielding their eyes; the
            // server plays the same animation on that player's entity.
            api.Network.GetChannel(ChannelName).SetMessageHandler<BeaconGazeStatePacket>((fromPlayer, packet) =>
            {
                // A sender with no entity falls through SetGazing, which ignores a null entity.
                BeaconGaze.SetGazing(fromPlayer?.Entity, packet.Gazing);
            });

            api.ChatCommands
                .Create("seamarksmech").WithDescription($"{Lang.Get("seamarks:cmd-seamarksmech-desc")}")
                .RequiresPlayer()
                .RequiresPrivilege(Privilege.chat)
                .HandleWith((args) =>
                {
                    // Does the same looked-at-block and beacon checks as LookedAtBeam inline, but
                    // with its own wording when the beam behavior is missing.
                    BlockSelection? blockSel = args.Caller.Player?.CurrentBlockSelection;
                    if (blockSel == null)
                    {
                        return TextCommandResult.Error($"{Lang.Get("seamarks:cmd-error-notlookingatblock")}");
                    }

                    if (api.World.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityBeacon beaconEntity)
                    {
                        return TextCommandResult.Error($"{Lang.Get("seamarks:cmd-error-notlookingatbeacon")}");
                    }

                    BEBehaviorBeaconBeam? beamBehavior = beaconEntity.GetBehavior<BEBehaviorBeaconBeam>();
                    if (beamBehavior == null)
                    {
                        return TextCommandResult.Error("That beacon has no mechanical beam.");
                    }

                    // The command only triggers the toggle; the beam behavior owns the resulting
                    // state.
                    beamBehavior.ToggleMechanical();
                    return TextCommandResult.Success($"{Lang.Get("seamarks:cmd-success-mechanicaltoggled")}");
                });

            api.ChatCommands
                .Create("seamarksbeamcount")
                .WithDescription("Set how many evenly-spaced beams the beacon you're looking at has (1-3).")
                .RequiresPlayer()
                .RequiresPrivilege(Privilege.chat)
                .WithArgs(api.ChatCommands.Parsers.IntRange("count", 1, 3))
                .HandleWith((args) =>
                {
                    BEBehaviorBeaconBeam? beamBehavior = LookedAtBeam(api, args, out TextCommandResult error);
                    if (beamBehavior == null) return error;
                    // The parser already restricts the count to 1–3. The reply reports the value
                    // SetBeamCount returns, not the raw argument.
                    int count = beamBehavior.SetBeamCount((int)args[0]);
                    return TextCommandResult.Success($"Beacon set to {count} beam(s).");
                });

            api.ChatCommands
                .Create("seamarksbeamwidth")
                .WithDescription("Set the angular width in degrees (4-90) of one beam of the beacon you're looking at - wider = longer flashes. Beam 0 sets every beam at once; 1-3 sets just that beam.")
                .RequiresPlayer()
                .RequiresPrivilege(Privilege.chat)
                .WithArgs(
                    api.ChatCommands.Parsers.IntRange("beam", 0, 3),
                    api.ChatCommands.Parsers.Float("degrees"))
                .HandleWith((args) =>
                {
                    BEBehaviorBeaconBeam? beamBehavior = LookedAtBeam(api, args, out TextCommandResult error);
                    if (beamBehavior == null) return error;
                    // Beam 0 means every beam at once, and 1–3 address a single beam. The degrees
                    // argument has no parser bounds here, so the reply echoes the width the
                    // behavior returns.
                    int beam = (int)args[0];
                    if (beam == 0)
                    {
                        float applied = beamBehavior.SetAllBeamWidths((float)args[1]);
                        return TextCommandResult.Success($"All beams set to {applied:0.#} degrees wide.");
                    }
                    float set = beamBehavior.SetBeamWidth(beam, (float)args[1]);
                    return TextCommandResult.Success($"Beam {beam} width set to {set:0.#} degrees.");
                });

            api.ChatCommands
                .Create("seamarksbeamcolor")
                .WithDescription("Set the color of one beam (1-3) of the beacon you're looking at: a name (red, orange, cyan...), a hex code like ff8800, or 'reset' for the tier default.")
                .RequiresPlayer()
                .RequiresPrivilege(Privilege.chat)
                .WithArgs(
                    api.ChatCommands.Parsers.IntRange("beam", 1, 3),
                    api.ChatCommands.Parsers.Word("color"))
                .HandleWith((args) =>
                {
                    BEBehaviorBeaconBeam? beamBehavior = LookedAtBeam(api, args, out TextCommandResult error);
                    if (beamBehavior == null) return error;
                    // "reset", "default" or "tier" parse successfully to -1. For example,
                    // "#FF8800" parses to 0xff8800 and a word like "teal" fails.
                    if (!BeamColor.TryParse((string)args[1], out int packed))
                    {
                        return TextCommandResult.Error($"Unknown color '{(string)args[1]}'. Use a name (red, orange, cyan...), a hex code like ff8800, or 'reset'.");
                    }
                    int applied = beamBehavior.SetBeamColor((int)args[0], packed);
                    // Describe prints "tier default" for -1 and otherwise a six-digit lowercase
                    // hex code such as "#ff8800".
                    return TextCommandResult.Success($"Beam {(int)args[0]} color set to {BeamColor.Describe(applied)}.");
                });
        }

        /// <summary>Shared guts of the beam-tuning commands: the directional beam of the
        /// beacon the caller is looking at, or a <see cref="TextCommandResult"/> error.</summary>
        private static BEBehaviorBeaconBeam? LookedAtBeam(ICoreServerAPI api, TextCommandCallingArgs args, out TextCommandResult error)
        {
            // Each failure sets a localized or plain error and returns null.
            BlockSelection? blockSel = args.Caller.Player?.CurrentBlockSelection;
            if (blockSel == null)
            {
                error = TextCommandResult.Error($"{Lang.Get("seamarks:cmd-error-notlookingatblock")}");
                return null;
            }
            if (api.World.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityBeacon beaconEntity)
            {
                error = TextCommandResult.Error($"{Lang.Get("seamarks:cmd-error-notlookingatbeacon")}");
                return null;
            }
            BEBehaviorBeaconBeam? beamBehavior = beaconEntity.GetBehavior<BEBehaviorBeaconBeam>();
            if (beamBehavior == null)
            {
                error = TextCommandResult.Error("That beacon has no directional beam.");
                return null;
            }
            // On success error is set to a null placeholder. Callers read error only when the
            // returned behavior is null.
            error = null!;
            return beamBehavior;
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            // The client gets this mod system so it can reach shared state. Keeping the local
            // variable lets the command lambdas below use it without going through the nullable
            // property.
            BeaconClient client = new(this, api);
            Client = client;

            // Client-side command: report the eye-shield gaze check for the nearest
            // known OilLamp beacon; invoke as .seamarksgaze (client commands aren't
            // prefixed with /).
            api.ChatCommands
                .Create("seamarksgaze")
                .WithDescription("Debug: report the eye-shield gaze check for the nearest known OilLamp beacon. Invoke as .seamarksgaze (client command - dot prefix, not slash).")
                .RequiresPlayer()
                .HandleWith(_ => TextCommandResult.Success(client.GazeWatcher.DescribeNearestLamp()));

            // Client-side: the beam's runtime state - environment, graphics-quality
            // scaling, point-light budget and the nearest directional beacon's
            // render state.
            api.ChatCommands
                .Create("seamarksbeam")
                .WithDescription("Debug: inspect the beam state - environment, graphics-quality scaling, point-light budget, and the nearest directional beacon's heading/rotation/LOD. Invoke as .seamarksbeam.")
                .RequiresPlayer()
                .HandleWith(_ => TextCommandResult.Success(client.BeamDebug.Describe()));

            // Client-side: tune the beam look live - list or dump every tunable
            // value, set one, reset to defaults, or open the tuning panel.
            api.ChatCommands
                .Create("seamarkstune")
                .WithDescription("Live-tune the beam look. '.seamarkstune list' / '.seamarkstune dump' / '.seamarkstune reset' / '.seamarkstune <key> <value>'.")
                .RequiresPlayer()
                .IgnoreAdditionalArgs()
                .HandleWith((args) =>
                {
                    // With no arguments PopWord returns null, which lists the tunables just like
                    // "list" does.
                    string sub = args.RawArgs.PopWord();
                    if (sub == null || sub == "list")
                    {
                        return TextCommandResult.Success(BeamTuning.List());
                    }
                    if (sub == "dump")
                    {
                        return TextCommandResult.Success(BeamTuning.Dump());
                    }
                    if (sub == "reset")
                    {
                        BeamTuning.Reset();
                        return TextCommandResult.Success("Beam tuning reset to defaults.");
                    }
                    if (sub is "panel" or "gui")
                    {
                        client.TuningPanel.TryOpen();
                        return TextCommandResult.Success("Opened the beam tuning panel (toggle with Ctrl+B).");
                    }
                    if (sub == "edit")
                    {
                        // Pick the beam shape being tuned: '.seamarkstune edit lens' / '.seamarkstune edit nolens'.
                        string? scope = args.RawArgs.PopWord();
                        if (scope is "lens" or "focused")
                        {
                            return TextCommandResult.Success(BeamTuning.SetEditingFocused(true));
                        }
                        if (scope is "nolens" or "unfocused")
                        {
                            return TextCommandResult.Success(BeamTuning.SetEditingFocused(false));
                        }
                        return TextCommandResult.Error("Use '.seamarkstune edit lens' or '.seamarkstune edit nolens'.");
                    }
                    // Any other first word is treated as a tuning key that needs a numeric value
                    // after it. TrySet's message becomes the reply in both the success and the
                    // failure case.
                    float? value = args.RawArgs.PopFloat();
                    if (value == null)
                    {
                        return TextCommandResult.Error($"Give a numeric value, e.g. '.seamarkstune {sub} 0.5'.");
                    }
                    if (!BeamTuning.TrySet(sub, value.Value, out string msg))
                    {
                        return TextCommandResult.Error(msg);
                    }
                    return TextCommandResult.Success(msg);
                });
        }

        public override void Dispose()
        {
            // Null-conditional calls cover a process where only one side was started. When both
            // sides run in one process, both are disposed.
            Server?.Dispose();
            Client?.Dispose();
        }
    }
}
