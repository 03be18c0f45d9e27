/*
 * Registers a tree of chat subcommands under the "ra" root and answers them by querying and
 * modifying battle totems through the TotemAuraRegistry mod system. Each handler follows the same
 * pattern: resolve the server API, the calling player and the registry, and return an error result
 * as soon as one is missing. Only then does it read or change registry state and report back. The
 * "give" path can also register a placeholder idol template when none exists for the requested
 * type. The resonance report recomputes weighted resonance locally from the player's deployed
 * totems and the RitualConfig values, and derives drain figures from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenteVo.Config;
using RenteVo.Idol;
using RenteVo.Totem;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Commands;

/// <summary>
/// Testing commands for battle totems.
/// All commands live under /ra totem.
/// All commands require gamemode privilege.
///
/// /ra totem give [type] [tier]
///   Give yourself a fully charged test totem. type defaults to "ironfang",
///   tier defaults to "novice".
///
/// /ra totem info
///   Show all currently deployed totems and their state.
///
/// /ra totem charge
///   Recharge the nearest deployed totem to full (debug).
///
/// /ra totem drain [amount]
///   Drain charge from the nearest deployed totem (debug). Default: 10.
///
/// /ra totem resonance
///   Show resonance soft-cap status for current player: deployed totem count,
///   resonance value, drain multipliers, and current temporal stability.
/// </summary>
public static class TotemTestCommands
{
    /// <summary>
    /// Builds the whole command tree in a single fluent chain, so every Begin must stay paired with
    /// its End. Handlers read arguments by position through args.Parsers, so the order of each
    /// WithArgs list is a contract: reordering the type and tier words, for example, would silently
    /// swap what HandleGive reads.
    /// </summary>
    public static void Register(ICoreServerAPI sapi)
    {
        // Holds the parser factory in a local so the WithArgs calls below stay short.
        CommandArgumentParsers parsers = sapi.ChatCommands.Parsers;

        // The gamemode privilege is set on the "ra" root node, so it covers every subcommand added
        // beneath it, including the mastery group. Each handler is wrapped with a tag string that
        // matches the tag its own Err and Ok results use.
        sapi.ChatCommands
            .GetOrCreate("ra")
            .RequiresPrivilege(Privilege.gamemode)
            .BeginSubCommand("totem")
                .WithDescription("Battle totem test commands.")

                .BeginSubCommand("give")
                    .WithDescription(
                        "Give yourself a fully charged test totem. " +
                        "Type defaults to 'ironfang', tier defaults to 'novice'. " +
                        "Usage: /ra totem give [type] [novice|practiced|skilled|master]")
                    .WithArgs(parsers.OptionalWord("type"), parsers.OptionalWord("tier"))
                    .HandleWith(CommandFeedback.Wrap(HandleGive, "totem/give"))
                .EndSubCommand()

                .BeginSubCommand("info")
                    .WithDescription("Show all currently deployed totems and their state.")
                    .HandleWith(CommandFeedback.Wrap(HandleInfo, "totem/info"))
                .EndSubCommand()

                .BeginSubCommand("charge")
                    .WithDescription("Recharge the nearest deployed totem to full.")
                    .HandleWith(CommandFeedback.Wrap(HandleCharge, "totem/charge"))
                .EndSubCommand()

                .BeginSubCommand("drain")
                    .WithDescription(
                        "Drain charge from the nearest deployed totem. " +
                        "Usage: /ra totem drain [amount]. Default: 10.")
                    .WithArgs(parsers.OptionalFloat("amount"))
                    .HandleWith(CommandFeedback.Wrap(HandleDrain, "totem/drain"))
                .EndSubCommand()

                .BeginSubCommand("resonance")
                    .WithDescription(
                        "Show resonance soft-cap status for the current player. " +
                        "Displays deployed totem count, resonance value, drain multipliers, " +
                        "and current temporal stability.")
                    .HandleWith(CommandFeedback.Wrap(HandleResonance, "totem/resonance"))
                .EndSubCommand()

                // ---- mastery sub-command group ----
                .BeginSubCommand("mastery")
                    .WithDescription("Inspect or override per-totem-type mastery progression.")

                    .BeginSubCommand("list")
                        .WithDescription(
                            "Show mastery tier, credits, and wireframe unlock per totem type.")
                        .HandleWith(CommandFeedback.Wrap(
                            TotemMasteryCommands.HandleMasteryList, "totem/mastery/list"))
                    .EndSubCommand()

                    .BeginSubCommand("set")
                        .WithDescription(
                            "Force mastery tier for a totem type. " +
                            "Args: <type> <tier novice|practiced|skilled|master> [syncCredits bool]")
                        .WithArgs(
                            parsers.Word("type"),
                            parsers.Word("tier"),
                            parsers.OptionalBool("syncCredits", "on"))
                        .HandleWith(CommandFeedback.Wrap(
                            TotemMasteryCommands.HandleMasterySet, "totem/mastery/set"))
                    .EndSubCommand()

                    .BeginSubCommand("reset")
                        .WithDescription(
                            "Clear mastery state. Args: [type] (omit to reset all types).")
                        .WithArgs(parsers.OptionalWord("type"))
                        .HandleWith(CommandFeedback.Wrap(
                            TotemMasteryCommands.HandleMasteryReset, "totem/mastery/reset"))
                    .EndSubCommand()
                .EndSubCommand()  // end mastery

                // ---- stat introspection (diagnostics) ----
                .BeginSubCommand("stats")
                    .WithDescription(
                        "Dump the calling player's blended entity stats for all " +
                        "totem-relevant stat categories. Shows the final blended " +
                        "value and all per-source contributions (base, gear, RA totem, etc).")
                    .HandleWith(CommandFeedback.Wrap(HandleStats, "totem/stats"))
                .EndSubCommand()

            .EndSubCommand();
    }

    // -------------------------------------------------------------------------
    // /ra totem give [type] [novice|practiced|skilled|master]
    // -------------------------------------------------------------------------

    private static TextCommandResult HandleGive(TextCommandCallingArgs args)
    {
        // The server API comes from the caller's entity, so a caller with no entity, such as a
        // console, fails here before the player check runs.
        ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
        if (sapi == null)
            return CommandFeedback.Err(args, "Server API unavailable.", "totem/give");

        IServerPlayer? splayer = args.Caller.Player as IServerPlayer;
        if (splayer == null)
            return CommandFeedback.Err(args, "Must be run by a player.", "totem/give");

        // Both arguments are optional words. A missing argument yields null, which the ?? turns
        // into the default. Lower-casing makes "IronFang" and "ironfang" resolve alike for the
        // registry lookup and the template id.
        string totemType   = (args.Parsers[0].GetValue() as string ?? "ironfang").ToLowerInvariant();
        string tier        = (args.Parsers[1].GetValue() as string ?? "novice").ToLowerInvariant();

        // Validate tier
        if (tier != "novice" && tier != "practiced" && tier != "skilled" && tier != "master")
            return CommandFeedback.Err(args, $"Unknown tier '{tier}'. Valid tiers: novice, practiced, skilled, master", "totem/give");

        // Tier is validated before the registry is touched, so a bad tier reports its own error
        // even when the registry is missing.
        TotemAuraRegistry? registry = sapi.ModLoader.GetModSystem<TotemAuraRegistry>(true);
        if (registry == null)
            return CommandFeedback.Err(args, "TotemAuraRegistry not loaded.", "totem/give");

        // A null handler means the registry has no effect handler for this type id. The error
        // message lists a fixed set of names written into the string, not names read from the
        // registry.
        TotemEffectHandler? handler = registry.GetHandler(totemType);
        if (handler == null)
            return CommandFeedback.Err(args, $"Unknown totem type '{totemType}'. Known types: {string.Join(", ", "ironfang", "stoneshear", "timbersaw", "fletchwind", "barkskin")}", "totem/give");

        // Template ids are derived from the type, so "stoneshear" maps to
        // "battle-totem-stoneshear".
        string templateId = $"battle-totem-{totemType}";
        IdolTemplate? template = RenteVoModSystem.IdolTemplates.Get(templateId);

        if (template == null)
        {
            // Create a placeholder template for this totem type so testing can proceed
            // before the real content-only totem templates are authored.
            template = CreatePlaceholderTemplate(templateId, totemType, handler);
            // The placeholder is added to the shared template store under templateId, and the
            // registration is logged at notification level.
            RenteVoModSystem.IdolTemplates.Register(template);
            sapi.Logger.Notification($"[RA Totem] Registered placeholder template '{templateId}'");
        }

        // Get granite block ID for palette slot 0 (rockpolished-granite as a safe default)
        int graniteId = (sapi.World.GetBlock(new AssetLocation("game", "rockpolished-granite")))?.Id ?? 0;
        // A one-entry palette built from the polished granite block id. If that block lookup
        // returns null, the id falls back to 0.
        int[] nativePalette = [graniteId];

        // A null stack ends the command with an error, and nothing is given to the player.
        ItemStack? stack = IdolItem.CreateIdolStack(
            sapi, template, tier, nativePalette);

        if (stack == null)
            return CommandFeedback.Err(args, "Failed to create idol stack. Is the idol item registered?", "totem/give");

        RitualConfig cfg = RenteVoModSystem.Config;

        // If the inventory cannot take the stack, it is dropped as an item entity at the player's
        // position, so the item is not lost either way.
        bool given = splayer.InventoryManager.TryGiveItemstack(stack, false);
        if (!given)
            sapi.World.SpawnItemEntity(stack, splayer.Entity.Pos.XYZ);

        // The reported charge is the configured TotemMaxCharge shown twice, formatted without
        // decimals.
        return CommandFeedback.Ok(args,
            $"Gave {handler.DisplayName} battle totem (tier: {tier}, " +
            $"charge: {cfg.TotemMaxCharge:F0}/{cfg.TotemMaxCharge:F0})",
            "totem/give");
    }

    // -------------------------------------------------------------------------
    // /ra totem info
    // -------------------------------------------------------------------------

    private static TextCommandResult HandleInfo(TextCommandCallingArgs args)
    {
        ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
        if (sapi == null)
            return CommandFeedback.Err(args, "Server API unavailable.", "totem/info");

        TotemAuraRegistry? registry = sapi.ModLoader.GetModSystem<TotemAuraRegistry>(true);
        if (registry == null)
            return CommandFeedback.Err(args, "TotemAuraRegistry not loaded.", "totem/info");

        // Deployed totems are keyed by a long id. An empty map returns early with a plain message
        // instead of a header with no rows.
        IReadOnlyDictionary<long, DeployedTotem> all = registry.AllDeployed;

        if (all.Count == 0)
            return CommandFeedback.Ok(args, "No totems deployed.", "totem/info");

        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"Deployed totems ({all.Count}):");

        foreach (KeyValuePair<long, DeployedTotem> kvp in all)
        {
            DeployedTotem t = kvp.Value;
            // Current charge shows one decimal and the maximum shows none, for example "7.5/100".
            string chargeStr = $"{t.Charge:F1}/{t.MaxCharge:F0}";
            // A totem with no owner UID is listed as "unknown".
            string ownerStr  = t.OwnerPlayerUid ?? "unknown";

            sb.AppendLine($"  {t.TotemTypeId} at ({t.Pos.X},{t.Pos.Y},{t.Pos.Z}) " +
                          $"tier={t.Tier} charge={chargeStr} owner={ownerStr}");
        }

        // TrimEnd removes the newline left by the last AppendLine, so the reply does not end with
        // a blank line.
        return CommandFeedback.Ok(args, sb.ToString().TrimEnd(), "totem/info");
    }

    // -------------------------------------------------------------------------
    // /ra totem charge
    // -------------------------------------------------------------------------

    private static TextCommandResult HandleCharge(TextCommandCallingArgs args)
    {
        ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
        if (sapi == null)
            return CommandFeedback.Err(args, "Server API unavailable.", "totem/charge");

        IServerPlayer? splayer = args.Caller.Player as IServerPlayer;
        if (splayer == null)
            return CommandFeedback.Err(args, "Must be run by a player.", "totem/charge");

        TotemAuraRegistry? registry = sapi.ModLoader.GetModSystem<TotemAuraRegistry>(true);
        if (registry == null)
            return CommandFeedback.Err(args, "TotemAuraRegistry not loaded.", "totem/charge");

        // Nearest is measured from the player's entity position. A null result means there is no
        // deployed totem to act on.
        Vec3d playerPos = splayer.Entity.Pos.XYZ;
        DeployedTotem?                  nearest = registry.FindNearest(playerPos);
        if (nearest == null)
            return CommandFeedback.Err(args, "No totems deployed.", "totem/charge");

        // The registry is addressed by the totem's block position, not by the object found, while
        // the reply text is built from that same found object.
        registry.RechargeTotem(nearest.Pos);

        return CommandFeedback.Ok(args,
            $"Recharged {nearest.TotemTypeId} at " +
            $"({nearest.Pos.X},{nearest.Pos.Y},{nearest.Pos.Z}) to full.",
            "totem/charge");
    }

    // -------------------------------------------------------------------------
    // /ra totem drain [amount]
    // -------------------------------------------------------------------------

    private static TextCommandResult HandleDrain(TextCommandCallingArgs args)
    {
        ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
        if (sapi == null)
            return CommandFeedback.Err(args, "Server API unavailable.", "totem/drain");

        IServerPlayer? splayer = args.Caller.Player as IServerPlayer;
        if (splayer == null)
            return CommandFeedback.Err(args, "Must be run by a player.", "totem/drain");

        TotemAuraRegistry? registry = sapi.ModLoader.GetModSystem<TotemAuraRegistry>(true);
        if (registry == null)
            return CommandFeedback.Err(args, "TotemAuraRegistry not loaded.", "totem/drain");

        // A missing argument gives null, so the 10 default applies. Negative amounts are passed
        // through unchanged.
        float amount = (args.Parsers[0].GetValue() as float?) ?? 10f;

        Vec3d playerPos = splayer.Entity.Pos.XYZ;
        DeployedTotem?                  nearest = registry.FindNearest(playerPos);
        if (nearest == null)
            return CommandFeedback.Err(args, "No totems deployed.", "totem/drain");

        // Charge is captured before the drain because the after value is read back from the same
        // DeployedTotem reference once DrainTotemPublic returns.
        float chargeBefore = nearest.Charge;
        registry.DrainTotemPublic(nearest.Pos, amount);

        return CommandFeedback.Ok(args,
            $"Drained {amount:F1} from {nearest.TotemTypeId}: {chargeBefore:F1} -> {nearest.Charge:F1}",
            "totem/drain");
    }

    // -------------------------------------------------------------------------
    // /ra totem resonance
    // -------------------------------------------------------------------------

    private static TextCommandResult HandleResonance(TextCommandCallingArgs args)
    {
        ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
        if (sapi == null)
            return CommandFeedback.Err(args, "Server API unavailable.", "totem/resonance");

        IServerPlayer? splayer = args.Caller.Player as IServerPlayer;
        if (splayer == null)
            return CommandFeedback.Err(args, "Must be run by a player.", "totem/resonance");

        TotemAuraRegistry? registry = sapi.ModLoader.GetModSystem<TotemAuraRegistry>(true);
        if (registry == null)
            return CommandFeedback.Err(args, "TotemAuraRegistry not loaded.", "totem/resonance");

        RitualConfig cfg = RenteVoModSystem.Config;

        // With resonance disabled, the command reports that and stops before gathering any totems.
        if (!cfg.ResonanceEnabled)
            return CommandFeedback.Ok(args, "Resonance soft-cap is disabled (ResonanceEnabled = false).", "totem/resonance");

        // Materialized into a list because the collection is counted, iterated for display, and
        // iterated again inside CalculateResonance.
        List<DeployedTotem> playerTotems =
            registry.GetPlayerDeployedTotems(splayer.PlayerUID).ToList();

        if (playerTotems.Count == 0)
            return CommandFeedback.Ok(args, "No totems deployed. Resonance: 0 (no soft-cap effect).", "totem/resonance");

        StringBuilder sb = new StringBuilder();

        // Header
        sb.AppendLine($"=== Resonance Status for {splayer.PlayerName} ===");
        sb.AppendLine($"Deployed Totems: {playerTotems.Count}");
        sb.AppendLine();

        // Deployed totems list with range status
        Vec3d playerPos = splayer.Entity.Pos.XYZ;
        // The threshold compares the count of all the player's deployed totems, including depleted
        // ones. At or above it, distance is ignored both in the listing and in the resonance sum.
        bool countAll = playerTotems.Count >= cfg.ResonanceAllCountThreshold;

        foreach (DeployedTotem t in playerTotems)
        {
            // Totems with no charge are left out of the listing and add nothing to resonance,
            // although the header count above still includes them.
            if (t.Charge <= 0) continue;

            // The effective radius scales the aura radius by the resonance distance multiplier.
            // With radius 10 and multiplier 1.5, a totem counts within 15 blocks.
            float effectiveRadius = registry.GetAuraRadius(t, cfg) * cfg.ResonanceDistanceMultiplier;
            double distSq = t.Pos.DistanceSqTo(playerPos.X, playerPos.Y, playerPos.Z);
            // The square root is taken only for display. Comparing dist against the radius gives
            // the same result as the squared comparison in CalculateResonance, and both count a
            // totem lying exactly on the edge.
            double dist = Math.Sqrt(distSq);
            
            string inRange = "no";
            if (countAll)
                inRange = "yes (4+ threshold)";
            else if (dist <= effectiveRadius)
                inRange = "yes";

            sb.AppendLine($"  {t.TotemTypeId} @ ({t.Pos.X},{t.Pos.Y},{t.Pos.Z}) tier={t.Tier} charge={t.Charge:F1} dist={dist:F1} range={inRange}");
        }
        sb.AppendLine();

        // Calculate weighted resonance
        float resonance = CalculateResonance(playerTotems, playerPos, registry, cfg, countAll);
        
        // Calculate performance multipliers
        float chargeDrainMultiplier = 1f + MathF.Max(0, resonance - 1f) * cfg.ChargeDrainAccelerationFactor;
        float baseStabilityDrain = 0f;
        if (resonance > 1f)
        {
            float excess = resonance - 1f;
            // Stability drain grows exponentially with the excess over 1. With, say, base drain
            // 0.001, exponent base 2 and resonance 2.5, the result is 0.001 × 2^1.5 ≈ 0.00283 per
            // second.
            baseStabilityDrain = cfg.ResonanceBaseDrain * (float)Math.Pow(cfg.ResonanceExponentBase, excess);
        }
        
        // Get temporal stability
        TreeAttribute? watched = splayer.Entity.WatchedAttributes;
        // Stability is read from the entity's watched attributes. It defaults to 1.0 when the
        // attribute is absent.
        double temporalStability = watched.GetDouble("temporalStability", 1.0);

        sb.AppendLine($"Weighted Resonance: {resonance:F2}");
        sb.AppendLine($"Charge Drain Multiplier: {chargeDrainMultiplier:F2}x");
        sb.AppendLine($"Stability Drain Rate: {baseStabilityDrain:F6}/sec");
        sb.AppendLine($"Current Stability: {temporalStability:F4}");
        
        // Soft-cap status
        if (resonance > 1f)
        {
            sb.AppendLine();
            sb.AppendLine(">> Soft-cap ACTIVE: resonance penalties apply!");
        }
        else
        {
            sb.AppendLine();
            sb.AppendLine(">> No soft-cap (resonance <= 1): first totem is FREE");
        }

        return CommandFeedback.Ok(args, sb.ToString().TrimEnd(), "totem/resonance");
    }

    /// <summary>
    /// Calculate weighted resonance for a player's deployed totems.
    /// Duplicated from TotemAuraRegistry.CalculateResonance logic for command use.
    /// </summary>
    private static float CalculateResonance(
        List<DeployedTotem> playerTotems,
        Vec3d playerPos,
        TotemAuraRegistry registry,
        RitualConfig config,
        bool countAllRegardlessOfDistance)
    {
        // Resonance is a sum of tier weights over charged totems in range. If novice weighs 1 and
        // master weighs 2, one in-range novice and one in-range master give 3, and an empty or
        // fully depleted list gives 0.
        float resonance = 0f;
        
        foreach (DeployedTotem t in playerTotems)
        {
            if (t.Charge <= 0) continue;
            
            // When the all-count threshold has been met, this block is skipped and every charged
            // totem counts at any distance.
            if (!countAllRegardlessOfDistance)
            {
                float effectiveRadius = registry.GetAuraRadius(t, config) * config.ResonanceDistanceMultiplier;
                double distSq = t.Pos.DistanceSqTo(playerPos.X, playerPos.Y, playerPos.Z);
                // Squared distances are compared so no square root is needed. A radius of 15
                // becomes a limit of 225.
                if (distSq > effectiveRadius * effectiveRadius)
                    continue;
            }
            
            float tierWeight = GetTierWeightForCmd(t.Tier, config);
            resonance += tierWeight;
        }
        
        return resonance;
    }
    
    /// <summary>
    /// Get tier weight for command display. Same logic as TotemAuraRegistry.GetTierWeight.
    /// </summary>
    private static float GetTierWeightForCmd(string tier, RitualConfig config)
    {
        // A null or empty tier falls back to the novice weight, as does any unrecognised tier name
        // in the switch below.
        if (string.IsNullOrEmpty(tier))
            return config.ResonanceWeightNovice;
            
        // Matching is case-insensitive because the tier is lower-cased before the switch, so
        // "Master" and "master" give the same weight.
        return tier.ToLowerInvariant() switch
        {
            "novice"    => config.ResonanceWeightNovice,
            "practiced" => config.ResonanceWeightPracticed,
            "skilled"   => config.ResonanceWeightSkilled,
            "master"    => config.ResonanceWeightMaster,
            _           => config.ResonanceWeightNovice
        };
    }

    // -------------------------------------------------------------------------
    // /ra totem stats — dump blended entity stats for the calling player
    // -------------------------------------------------------------------------

    /// <summary>
    /// Stat categories the totem system modifies, with their display names.
    /// </summary>
    private static readonly (string key, string display)[] TotemStatKeys =
    [
        ("meleeWeaponsDamage",       "Melee Damage"),
        ("raFlatDamageReduction",    "Flat Damage Reduction (RA)"),
        ("armorDurabilityLoss",      "Armor Durability Loss"),
        ("rangedWeaponsSpeed",       "Ranged Weapon Speed"),
        ("miningSpeedMul",           "Mining Speed (Ore/Stone)"),
        ("woodMiningSpeedMul",       "Mining Speed (Wood/Plant)"),
    ];

    /// <summary>
    /// Reports each stat in the order of the TotemStatKeys table. Each stat gets its blended value
    /// followed by every contributing source from the entity's stat bucket.
    /// </summary>
    private static TextCommandResult HandleStats(TextCommandCallingArgs args)
    {
        // Only the API type is checked here. The API object itself is not needed by this handler.
        if (args.Caller.Entity?.Api is not ICoreServerAPI)
            return CommandFeedback.Err(args, "Server API unavailable.", "totem/stats");

        if (args.Caller.Player is not IServerPlayer splayer)
            return CommandFeedback.Err(args, "Must be run by a player.", "totem/stats");

        EntityPlayer? entity = splayer.Entity;
        if (entity == null)
            return CommandFeedback.Err(args, "Player entity is null.", "totem/stats");

        StringBuilder sb = new StringBuilder();
        sb.AppendLine("=== Totem-Relevant Entity Stats ===");

        foreach ((string key, string display) in TotemStatKeys)
        {
            // The blended value is read before the bucket lookup, outside the try block.
            float blended = entity.Stats.GetBlended(key);
            sb.AppendLine($"{display}  ({key})");
            sb.AppendLine($"  Blended value: {blended:F4}");

            // Inspect the underlying entity stat bucket
            try
            {
                // The indexer throws KeyNotFoundException for a stat the entity does not have. The
                // catch below turns that into a note, so the loop continues with the remaining
                // stats.
                Vintagestory.API.Common.EntityFloatStats bucket = entity.Stats[key];
                sb.AppendLine($"  Blend type: {bucket.BlendType}");
                sb.AppendLine($"  Sources ({bucket.ValuesByKey.Count}):");
                foreach (KeyValuePair<string, Vintagestory.API.Common.EntityStat<float>> kvp in bucket.ValuesByKey)
                {
                    // Sources whose key starts with "ra-totem-" get an arrow marker, so the totem
                    // contributions stand out from base and gear entries.
                    bool isRaTotem = kvp.Key.StartsWith("ra-totem-");
                    string marker = isRaTotem ? "→ " : "    ";
                    sb.AppendLine($"{marker}{kvp.Key} = {kvp.Value.Value:F4} (persistent={kvp.Value.Persistent})");
                }
            }
            catch (KeyNotFoundException)
            {
                sb.AppendLine("  (stat not registered on this entity)");
            }

            sb.AppendLine();
        }

        // Unlike the other reports, the text is not trimmed, so it ends with the blank separator
        // line from the final stat.
        return CommandFeedback.Ok(args, sb.ToString(), "totem/stats");
    }

    // -------------------------------------------------------------------------
    // Placeholder template factory
    // -------------------------------------------------------------------------

    /// <summary>
    /// Build a minimal placeholder template for a totem type that has no real
    /// content-only template registered yet.  Used only by the /ra totem give
    /// test command.
    /// </summary>
    private static IdolTemplate CreatePlaceholderTemplate(
        string templateId, string totemType, TotemEffectHandler handler)
    {
        // Config values are read once when the template is built, so the tier radii are fixed at
        // that moment. A later config change does not alter a template that is already registered.
        RitualConfig cfg = RenteVoModSystem.Config;

        // Aura radius grows by 5 per tier above novice. With TotemAuraRadius 10 the tiers get 10,
        // 15, 20 and 25. Mastery unlock counts are set only for the three tiers above novice, at 3
        // each.
        IdolTemplate template = new IdolTemplate
        {
            TemplateId            = templateId,
            DisplayNameLangKey    = $"rentevo:totem-{totemType}",
            Category              = "battle",
            TotemTypeId           = totemType,
            RitualAssociation     = "battle-totem-consecration",
            DesignComplexity      = 1,
            RequiredMaterials     = ["game:rockpolished-granite"],
            MaterialPalette       = ["game:rockpolished-granite"],
            RuinThreshold         = 0.5f,
            FormationSpec         = new SingleIdolFormationSpec(),
            LightHsv              = TotemVisualConfig.GetDefaultLightHsv(totemType),
            TierEffects = new Dictionary<string, TierEffectEntry>
            {
                ["novice"]    = new TierEffectEntry { EffectRadius = cfg.TotemAuraRadius },
                ["practiced"] = new TierEffectEntry { EffectRadius = cfg.TotemAuraRadius + 5f },
                ["skilled"]   = new TierEffectEntry { EffectRadius = cfg.TotemAuraRadius + 10f },
                ["master"]    = new TierEffectEntry { EffectRadius = cfg.TotemAuraRadius + 15f },
            },
            MasteryUnlockCounts = new Dictionary<string, int>
            {
                ["practiced"] = 3,
                ["skilled"]   = 3,
                ["master"]    = 3,
            },
        };

        uint[] goldVoxels = [0xFFF000u];

        // All four tiers are given the same array instance, so a change to one tier's voxel array
        // would show up in every tier.
        template.TierCanonicalVoxels["novice"]    = goldVoxels;
        template.TierCanonicalVoxels["practiced"] = goldVoxels;
        template.TierCanonicalVoxels["skilled"]   = goldVoxels;
        template.TierCanonicalVoxels["master"]    = goldVoxels;

        return template;
    }
}
