/*
 * Holds the mod's tunable settings as one object that Json.NET can fill. It has scalar properties
 * with initializer defaults, nested section objects and five string lists, and Normalize is its
 * only logic. Each setting carries ConfigMeta metadata: a description, and for some entries a
 * category path, Advanced and DevOnly flags, and a few with Label, Min/Max/Step or NeedsReload.
 * When the object is populated from JSON, any key missing from the file keeps its initializer
 * value. The list properties use ObjectCreationHandling.Replace, so a list in the file replaces
 * the default list instead of being appended to it. Normalize then removes repeats from those
 * lists in place, so it only has an effect once they hold their loaded contents.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RenteVo.Config;

/// <summary>
/// A plain mutable bag of settings. Every property has a public setter so the serializer can assign
/// it. Nothing here validates or clamps values, so consumers get exactly what the file contains,
/// including negative chances or zero intervals.
/// </summary>
public class RitualConfig
{
    /// <summary>
    /// A compile-time constant used only as the initializer of DevMode. Changing it changes the
    /// default used when a file has no DevMode key, but never a value that is already saved.
    /// </summary>
    private const bool DevHarnessDefault = false;

    /// <summary>
    /// Marked Advanced but given no Category or DevOnly, unlike the Developer/… diagnostics entries
    /// that follow. It is the one switch here whose description covers both a command tree and
    /// logging.
    /// </summary>
    [ConfigMeta(
        Description = "Master switch for the /ra developer command tree and verbose startup logging. Leave off for normal play.",
        Advanced = true)]
    public bool DevMode { get; set; } = DevHarnessDefault;

    /// <summary>
    /// Defaults to false, so unless a file sets it, the behaviour it gates is not restricted to
    /// admins.
    /// </summary>
    [ConfigMeta(Description = "On a dedicated server, when on, only admins can edit World Settings; everyone still gets My Settings.")]
    public bool RestrictConfigMenuToAdmins { get; set; } = false;

    /// <summary>
    /// One of several Advanced troubleshooting toggles that carry no Category. Its false default
    /// means the reload it describes does not happen unless a file turns it on.
    /// </summary>
    [ConfigMeta(
        Description = "Troubleshooting: reload textures once after joining (brief stutter). Leave off unless textures render garbled.",
        Advanced = true)]
    public bool ForceTextureReloadOnJoin { get; set; } = false;

    /// <summary>
    /// This is the first of the entries grouped under the "Developer/Diagnostics &amp; Logging"
    /// category path. Each of them is flagged both Advanced and DevOnly in its metadata.
    /// </summary>
    [ConfigMeta(
        Description = "Writes extra [verbose] diagnostic lines to the log. Handy for bug reports; off for normal play.",
        Category = "Developer/Diagnostics & Logging",
        Advanced = true,
        DevOnly = true)]
    public bool VerboseLogging { get; set; } = false;

    /// <summary>
    /// A bool defaulting to false, like the other per-boot diagnostic toggles in this group. The
    /// description ties it to a file written on each server boot.
    /// </summary>
    [ConfigMeta(
        Description = "Diagnostic: writes a ship-lifecycle trace file every server boot. For debugging boat persistence; leave off.",
        Advanced = true,
        Category = "Developer/Diagnostics & Logging",
        DevOnly = true)]
    public bool LifecycleTraceAlwaysOn { get; set; } = false;

    /// <summary>
    /// The description notes a cost on every inventory write. That is why the default is false,
    /// even though it sits in the same diagnostics group as MemorySnapshotEnabled, which defaults
    /// to true.
    /// </summary>
    [ConfigMeta(
        Description = "Diagnostic: installs the ship firepit/perish file-log patches. Costs a little on every inventory write worldwide; leave off unless chasing a ship-container bug.",
        Advanced = true,
        Category = "Developer/Diagnostics & Logging",
        DevOnly = true)]
    public bool ShipDiagnosticFileLogs { get; set; } = false;

    /// <summary>
    /// Defaults to false. It pairs with LogDropRolls below as an event-level log switch in the same
    /// category.
    /// </summary>
    [ConfigMeta(
        Description = "Diagnostic: logs every ritual start/charge/fail/complete. Noisy; leave off for normal play.",
        Advanced = true,
        Category = "Developer/Diagnostics & Logging",
        DevOnly = true)]
    public bool LogRitualEvents { get; set; } = false;

    /// <summary>
    /// Defaults to false. The rolls it would log are those governed by the many *DropChance
    /// settings further down.
    /// </summary>
    [ConfigMeta(
        Description = "Diagnostic: logs every clue drop-table roll. Noisy; leave off for normal play.",
        Advanced = true,
        Category = "Developer/Diagnostics & Logging",
        DevOnly = true)]
    public bool LogDropRolls { get; set; } = false;

    /// <summary>
    /// A float where 0 is the sentinel for "no override". By its description only values above 0
    /// force a speed, with 60 as the normal rate, so 120 would read as double speed. It is filed
    /// under "Developer/Scaffolding &amp; Bypasses", not under logging.
    /// </summary>
    [ConfigMeta(
        Description = "Testing: forces game-time speed if above 0 (60 = normal). Changes the world clock speed; leave at 0.",
        Advanced = true,
        Category = "Developer/Scaffolding & Bypasses",
        DevOnly = true)]
    public float TimeScaleOverride { get; set; } = 0f;

    /// <summary>
    /// A logging switch for the guide that EnableIdolChiselGuide and
    /// IdolChiselGuideMaxRenderDistance control further down. It defaults to false.
    /// </summary>
    [ConfigMeta(
        Description = "Diagnostic: logs why the carving wireframe is or isn't showing. For bug reports; leave off.",
        Advanced = true,
        Category = "Developer/Diagnostics & Logging",
        DevOnly = true)]
    public bool LogIdolChiselGuideDiagnostics { get; set; } = false;

    /// <summary>
    /// Removes duplicate entries from list-valued settings in place, preserving the first
    /// occurrence and the original order. Case-sensitive.
    /// </summary>
    public void Normalize()
    {
        // Normalize works on the list instances the properties hold right now. If a property is
        // given a new list after this call, that list is not deduplicated until Normalize runs
        // again.
        DistinctInPlace(ShipMechRendererWrapExtraSafeTypes);
        DistinctInPlace(EligibleMobEntityCodes);
        DistinctInPlace(DrifterLootExtraQualifyingDropCodes);
        DistinctInPlace(StabilityPropModIds);
        // These five calls cover every List<string> property declared in this class. A new
        // list-valued setting would need its own call here to get the same deduplication.
        DistinctInPlace(StabilityThresholdRelaxModIds);
    }

    /// <summary>
    /// Compacts the list in one pass. It keeps a running write index and copies each first-seen
    /// value forward, so order is kept and repeats fall out. Example: ["a","b","a","c","b"]. "a"
    /// goes to 0, "b" to 1, the second "a" is skipped, "c" goes to 2 and the second "b" is skipped.
    /// That leaves write = 3, so RemoveRange(3, 2) yields ["a","b","c"].
    /// </summary>
    private static void DistinctInPlace(List<string> list)
    {
        // A null list returns quietly, so Normalize does not throw when the file set a list
        // property to null. A list with zero or one entries cannot contain a repeat, so the pass
        // is skipped.
        if (list == null || list.Count < 2) return;
        // Built with the default string comparer, which is ordinal and case-sensitive, so "Foo"
        // and "foo" are both kept. A HashSet<string> accepts null once, so the first null entry
        // stays and later nulls are dropped like any other repeat.
        var seen = new HashSet<string>();
        // write is the length of the kept prefix and never passes i. Copying list[i] into
        // list[write] therefore never overwrites an entry the loop has not yet read.
        var write = 0;
        for (var i = 0; i < list.Count; i++)
        {
            // HashSet.Add returns false for a value already seen, and that is the only test used
            // to drop an entry.
            if (seen.Add(list[i]))
            {
                // Until the first repeat appears, write equals i, so this assignment just copies
                // an entry onto itself. Entries move down only after a repeat has been skipped.
                list[write++] = list[i];
            }
        }

        // write falls short of Count only when at least one repeat was skipped. In that case the
        // slots from write onward hold leftover values that are already copied or dropped.
        if (write < list.Count)
        {
            // Truncates the leftover tail in one call instead of removing entries one by one
            // inside the loop, which would shift the indices the loop depends on.
            list.RemoveRange(write, list.Count - write);
        }
    }

    /// <summary>
    /// There is no initializer, so the C# default of false applies when a file omits the key. It is
    /// grouped with the other scaffolding bypasses rather than the VFX settings in section I.
    /// </summary>
    [ConfigMeta(
        Description = "Diagnostic only: forces every ley-line pair's fog and aurora fully on, ignoring the schedule. Leave off.",
        Advanced = true,
        Category = "Developer/Scaffolding & Bypasses",
        DevOnly = true)]
    public bool LeylineVfxBypassSchedule { get; set; }

    // ---- A. Server ----

    [ConfigMeta(Description = "When on, altar floor blocks can be mined normally. An admin/testing convenience; default off (unbreakable).")]
    public bool AltarFloorBreakable { get; set; }

    // ---- B. World Anchor + markers ----

    public AnchorConfig Anchor { get; set; } = new();

    // ---- Astral focus (Witness) ----

    public AstralWitnessConfig AstralWitness { get; set; } = new();

    // ---- Astral trigger actions ----

    public AstralTriggersConfig AstralTriggers { get; set; } = new();

    /// <summary>
    /// Initialized with new() so the section is never null when a file omits it. When the key is
    /// present and the object already exists, Json.NET by default fills that existing instance, so
    /// the section's own defaults survive for keys the file leaves out.
    /// </summary>
    public SkyClockConfig SkyClock { get; set; } = new();

    /// <summary>
    /// Like SkyClock, this nested section starts as a fresh instance, so code reading ClueSurvey
    /// can rely on a non-null object after default construction.
    /// </summary>
    public ClueSurveyConfig ClueSurvey { get; set; } = new();

    /// <summary>
    /// Defaults to true, one of several Advanced safeguards in this class that are on unless a file
    /// turns them off.
    /// </summary>
    [ConfigMeta(Description = "Compatibility safeguard that keeps map-icon mods from crashing after a texture reload. Leave on.", Advanced = true)]
    public bool WaypointIconReloadHealEnabled { get; set; } = true;

    /// <summary>
    /// Replace makes a JSON array here overwrite the default list instead of being merged into it.
    /// The default is empty, so only file entries end up in it. Normalize then drops any repeated
    /// type names.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    [ConfigMeta(Description = "Expert compat list: extra mech-renderer type names safe to wrap on ship decks. Leave empty unless advised.", Advanced = true)]
    public List<string> ShipMechRendererWrapExtraSafeTypes { get; set; } = new();

    /// <summary>
    /// One of the few DevOnly diagnostics defaulting to true. Its interval and entry count are the
    /// next two settings.
    /// </summary>
    [ConfigMeta(
        Description = "Diagnostic: periodically logs memory usage to catch slow leaks. Cheap and silent; fine to leave on.",
        Advanced = true,
        Category = "Developer/Diagnostics & Logging",
        DevOnly = true)]
    public bool MemorySnapshotEnabled { get; set; } = true;

    /// <summary>
    /// A double in in-game or real hours, whichever its reader uses. At the default of 2.0 a
    /// snapshot would come every two hours. A zero or negative value is not rejected here.
    /// </summary>
    [ConfigMeta(
        Description = "Hours between memory-usage snapshots in the log. A diagnostic knob; leave as-is.",
        Advanced = true,
        Category = "Developer/Diagnostics & Logging",
        DevOnly = true)]
    public double MemorySnapshotIntervalHours { get; set; } = 2.0;

    /// <summary>
    /// An int count of entries per snapshot, default 15. No upper or lower bound is enforced in
    /// this class.
    /// </summary>
    [ConfigMeta(
        Description = "How many entries the memory snapshot lists in the log. A diagnostic knob; leave as-is.",
        Advanced = true,
        Category = "Developer/Diagnostics & Logging",
        DevOnly = true)]
    public int MemorySnapshotTopN { get; set; } = 15;

    /// <summary>
    /// Defaults to true, so the toast is shown unless a file disables it. It relates to the decode
    /// stages set by DecodeStages.
    /// </summary>
    [ConfigMeta(Description = "When on, you get a chat toast each time a held blueprint advances a decode stage.")]
    public bool AlertOnStageChange { get; set; } = true;

    /// <summary>
    /// An Advanced safeguard defaulting to true. Its description warns that turning it off can pin
    /// a player against moving ship walls.
    /// </summary>
    [ConfigMeta(Description = "Internal ship-collision safeguard. Leave on; turning it off can pin you against moving ship walls.", Advanced = true)]
    public bool RecoveryDirectionalGuardEnabled { get; set; } = true;

    /// <summary>
    /// Defaults to true and sits with the other ship-reload safety nets, such as
    /// RecoveryDirectionalGuardEnabled, that are Advanced and on by default.
    /// </summary>
    [ConfigMeta(Description = "Safety net that redraws ships clients lost after a reload. Leave on to avoid invisible-hull glitches.", Advanced = true)]
    public bool LazarusEnabled { get; set; } = true;

    // ---- C. Ship-bed respawn ----

    [ConfigMeta(Description = "In-game hours you must sleep in a ship bed before it becomes your respawn point. 0 = any nap sets it.")]
    public double BedRespawnMinHours { get; set; } = 6.0;

    /// <summary>
    /// Shares the "BedRespawn" prefix with BedRespawnMinHours, whose 6.0-hour default controls when
    /// the point this toggle announces is set.
    /// </summary>
    [ConfigMeta(Description = "When on, you get a toast when your ship-bed respawn point is set or cleared.")]
    public bool BedRespawnAnnouncements { get; set; } = true;

    /// <summary>
    /// Defaults to true. With it on, the description says a land spawn clears the ship-bed point,
    /// so only one of the two is kept.
    /// </summary>
    [ConfigMeta(Description = "When on, setting a land spawn (temporal gear, etc.) clears your ship-bed respawn point.")]
    public bool BedRespawnClearOnExplicitSpawnSet { get; set; } = true;

    // ---- D. Scroll + blueprint drops ----

    [ConfigMeta(Description = "Chance an eligible creature drops a blueprint on death (0.05 = 5%). 0 = no creature drops.")]
    public float BlueprintDropChance { get; set; } = 0.05f;

    /// <summary>
    /// An int count. At the default of 3, three fragments make one scroll, and with
    /// BlueprintDropChance at 0.05 that is roughly sixty eligible kills on average, since 3 / 0.05
    /// = 60.
    /// </summary>
    [ConfigMeta(Description = "Blueprint fragments needed to assemble one complete, decodeable scroll.")]
    public int BlueprintFragmentsRequired { get; set; } = 3;

    /// <summary>
    /// Defaults to true. When it is off, the description allows a player to receive the same scroll
    /// more than once.
    /// </summary>
    [ConfigMeta(Description = "When on, you never receive a scroll you already got. Off allows duplicates.")]
    public bool PreventDuplicateScrolls { get; set; } = true;

    /// <summary>
    /// Starts empty, so no mob codes are eligible unless the file lists some. Replace keeps the
    /// file's array from being appended to an existing list, and Normalize removes repeated codes.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    [ConfigMeta(Description = "Expert list of mob codes eligible to drop blueprint fragments; each also needs a registered drop table.", Advanced = true)]
    public List<string> EligibleMobEntityCodes { get; set; } = new();

    /// <summary>
    /// The first of several "*ClueTag" strings under "Developer/Clue Wiring". They are plain
    /// strings, so a misspelt tag in the file loads without error.
    /// </summary>
    [ConfigMeta(Description = "Internal tag linking mob-kill drops to their clue set. Leave as-is.", Advanced = true, Category = "Developer/Clue Wiring", DevOnly = true)]
    public string MobDropClueTag { get; set; } = "deep-enemies";

    /// <summary>
    /// One of only two settings here with a Label and explicit Min/Max/Step metadata. It is bounded
    /// 0.0–1.0 in steps of 0.01, so the default 0.01 is the smallest non-zero step.
    /// </summary>
    [ConfigMeta(
        Label = "Fossil drop chance",
        Description = "Chance a qualifying deep rock drops a fossil clue scroll when mined.",
        Min = 0.0, Max = 1.0, Step = 0.01,
        Category = "Drops")]
    public float FossilDropChance { get; set; } = 0.01f;

    /// <summary>
    /// An int height in blocks above bedrock. Raising it widens the band of rock that qualifies.
    /// With the default of 40, rock up to 40 blocks above bedrock counts.
    /// </summary>
    [ConfigMeta(Description = "Rock mined at or below this height above bedrock can drop a fossil clue. Higher = fossils drop nearer the surface.")]
    public int FossilDropBedrockOffset { get; set; } = 40;

    /// <summary>
    /// The tag string for fossil and mining drops, paired with FossilDropChance and
    /// FossilDropBedrockOffset above.
    /// </summary>
    [ConfigMeta(Description = "Internal tag linking fossil/mining drops to their clue set. Leave as-is.", Advanced = true, Category = "Developer/Clue Wiring", DevOnly = true)]
    public string FossilDropClueTag { get; set; } = "mining";

    /// <summary>
    /// A float chance where 0.03 reads as 3%. Unlike FossilDropChance, its metadata gives no
    /// Min/Max, so a value above 1 or below 0 is accepted here.
    /// </summary>
    [ConfigMeta(Description = "Chance using a translocator yields a scroll clue (0.03 = 3%). 0 = off.")]
    public float TranslocatorDropChance { get; set; } = 0.03f;

    /// <summary>
    /// The translocator tag, kept alongside its chance in the same pair layout as the other drop
    /// sources.
    /// </summary>
    [ConfigMeta(Description = "Internal tag linking translocator drops to their clue set. Leave as-is.", Advanced = true, Category = "Developer/Clue Wiring", DevOnly = true)]
    public string TranslocatorDropClueTag { get; set; } = "translocator";

    /// <summary>
    /// Default 0.08, the second-highest of the event drop chances after depth milestones at 0.25
    /// and storm survival at 0.15.
    /// </summary>
    [ConfigMeta(Description = "Chance a nearby lightning strike yields a scroll clue (0.08 = 8%). 0 = off.")]
    public float LightningDropChance { get; set; } = 0.08f;

    /// <summary>
    /// An int radius in blocks, default 12. It is separate from the chance above, which applies
    /// only once a strike is within this range.
    /// </summary>
    [ConfigMeta(Description = "How close (blocks) a lightning strike must be to count as a discovery trigger.")]
    public int LightningDropRadius { get; set; } = 12;

    /// <summary>
    /// The lightning tag string. Like its siblings, it is not checked against any list in this
    /// class.
    /// </summary>
    [ConfigMeta(Description = "Internal tag linking lightning drops to their clue set. Leave as-is.", Advanced = true, Category = "Developer/Clue Wiring", DevOnly = true)]
    public string LightningDropClueTag { get; set; } = "lightning";

    /// <summary>
    /// Default 0.15, which reads as 15% per survived storm.
    /// </summary>
    [ConfigMeta(Description = "Chance surviving a temporal storm yields a scroll clue (0.15 = 15%). 0 = off.")]
    public float StormSurvivalDropChance { get; set; } = 0.15f;

    /// <summary>
    /// The storm-survival tag, under the same "Developer/Clue Wiring" category as the other tags.
    /// </summary>
    [ConfigMeta(Description = "Internal tag linking storm-survival drops to their clue set. Leave as-is.", Advanced = true, Category = "Developer/Clue Wiring", DevOnly = true)]
    public string StormSurvivalDropClueTag { get; set; } = "storm";

    /// <summary>
    /// Default 0.10, which reads as 10% per death, with the drop placed at the death spot according
    /// to the description.
    /// </summary>
    [ConfigMeta(Description = "Chance your death drops a scroll clue at the death spot (0.10 = 10%). 0 = off.")]
    public float PlayerDeathDropChance { get; set; } = 0.10f;

    /// <summary>
    /// The tag for death drops. It is a plain string with no validation here.
    /// </summary>
    [ConfigMeta(Description = "Internal tag linking death drops to their clue set. Leave as-is.", Advanced = true, Category = "Developer/Clue Wiring", DevOnly = true)]
    public string PlayerDeathDropClueTag { get; set; } = "death";

    /// <summary>
    /// Default 0.06. This chance applies only to falls that meet FallDamageMinDamage below.
    /// </summary>
    [ConfigMeta(Description = "Chance a hard fall yields a scroll clue where you land (0.06 = 6%). 0 = off.")]
    public float FallDamageDropChance { get; set; } = 0.06f;

    /// <summary>
    /// A float threshold in HP, default 8. Per the description, falls dealing less than this are
    /// excluded before the 0.06 chance is considered.
    /// </summary>
    [ConfigMeta(Description = "Minimum fall-damage HP that counts for a clue drop, so small hops are excluded.")]
    public float FallDamageMinDamage { get; set; } = 8f;

    /// <summary>
    /// The tag for fall-damage drops.
    /// </summary>
    [ConfigMeta(Description = "Internal tag linking fall-damage drops to their clue set. Leave as-is.", Advanced = true, Category = "Developer/Clue Wiring", DevOnly = true)]
    public string FallDamageDropClueTag { get; set; } = "fall";

    /// <summary>
    /// Default 0.25, the highest of the event drop chances in this section.
    /// </summary>
    [ConfigMeta(Description = "Chance hitting a new depth record yields a scroll clue (0.25 = 25%). 0 = off.")]
    public float DepthMilestoneDropChance { get; set; } = 0.25f;

    /// <summary>
    /// An int interval in blocks below sea level. With the default of 10, milestones fall at 10,
    /// 20, 30 and so on blocks down, each rolling the 0.25 chance above.
    /// </summary>
    [ConfigMeta(Description = "Blocks below sea level between depth milestones (10 = every 10 blocks deeper).")]
    public int DepthMilestoneInterval { get; set; } = 10;

    /// <summary>
    /// The tag for depth-milestone drops.
    /// </summary>
    [ConfigMeta(Description = "Internal tag linking depth-milestone drops to their clue set. Leave as-is.", Advanced = true, Category = "Developer/Clue Wiring", DevOnly = true)]
    public string DepthMilestoneDropClueTag { get; set; } = "depth";

    /// <summary>
    /// Default 0.12. It is applied per newly visited structure, according to the description.
    /// </summary>
    [ConfigMeta(Description = "Chance visiting a new ruin/structure yields a scroll clue (0.12 = 12%). 0 = off.")]
    public float RuinProximityDropChance { get; set; } = 0.12f;

    /// <summary>
    /// An int radius in blocks, default 24, measured to a structure's center according to the
    /// description.
    /// </summary>
    [ConfigMeta(Description = "How close (blocks) you must get to a structure's center to trigger its clue check.")]
    public int RuinProximityRadius { get; set; } = 24;

    /// <summary>
    /// The tag for ruin-proximity drops. It is the last of the tag strings in this group.
    /// </summary>
    [ConfigMeta(Description = "Internal tag linking ruin-proximity drops to their clue set. Leave as-is.", Advanced = true, Category = "Developer/Clue Wiring", DevOnly = true)]
    public string RuinProximityDropClueTag { get; set; } = "ruins";

    /// <summary>
    /// A float in in-game hours. The default 48 is two in-game days between clues for the same
    /// ritual, and 0 removes the wait according to the description.
    /// </summary>
    [ConfigMeta(Description = "In-game hours before another clue for the same ritual can drop to you. 0 = no cooldown.")]
    public float ClueAcquisitionCooldownHours { get; set; } = 48f;

    // ---- E. Clue decode + discovery ----

    [ConfigMeta(Description = "In-game hours of just holding a blueprint before its lore slowly self-decodes. 0 = no passive decode.")]
    public float PassiveDecodeHours { get; set; } = 648f;

    /// <summary>
    /// The description gives a minimum of 1, but no clamp exists in this class.
    /// DecodeStagesInteractive below counts a subset of these stages.
    /// </summary>
    [ConfigMeta(Description = "How many stages a blueprint decodes through before fully legible. More = a slower reveal (min 1).")]
    public int DecodeStages { get; set; } = 3;

    /// <summary>
    /// With the defaults, 1 of the 3 decode stages can come from player actions and the other 2
    /// from passive time. Setting this above DecodeStages is not prevented here.
    /// </summary>
    [ConfigMeta(Description = "How many of the decode stages can be unlocked by player actions rather than passive time.")]
    public int DecodeStagesInteractive { get; set; } = 1;

    /// <summary>
    /// Defaults to true, so tooltips show decode progress unless a file turns it off.
    /// </summary>
    [ConfigMeta(Description = "When on, a blueprint's tooltip shows its current decode stage.")]
    public bool ShowDecodeProgressInTooltip { get; set; } = true;

    /// <summary>
    /// Also 48 in-game hours by default, matching ClueAcquisitionCooldownHours. That one gates new
    /// clues dropping, while this one gates advancement within the same ritual.
    /// </summary>
    [ConfigMeta(Description = "In-game hours after one clue advances before another in the same ritual can. Resets sibling probes.")]
    public float ClueAdvancementCooldownHours { get; set; } = 48f;

    /// <summary>
    /// A third 48-hour default, the delay before a new scroll's hint appears.
    /// </summary>
    [ConfigMeta(Description = "In-game hours after getting a scroll before its cryptic advancement hint appears.")]
    public float HintRevealDelayHours { get; set; } = 48f;

    /// <summary>
    /// A float stability level, default 0.7. The description uses 0 as the off value.
    /// </summary>
    [ConfigMeta(Description = "Temporal stability you're briefly boosted to when a clue advances, so the effect reads clearly. 0 = off.")]
    public float ClueAdvancementStabilityTarget { get; set; } = 0.7f;

    /// <summary>
    /// A float in seconds, default 1. It is the ramp time toward ClueAdvancementStabilityTarget.
    /// </summary>
    [ConfigMeta(Description = "Seconds the clue-advance stability boost takes to ramp up. Faster feels more dramatic.")]
    public float ClueAdvancementStabilitySurgeDuration { get; set; } = 1f;

    /// <summary>
    /// Defaults to true. ClueCompletionMaterialMultiplier below scales what this grants.
    /// </summary>
    [ConfigMeta(Description = "When on, fully decoding an idol clue grants the blocks needed to carve that idol. Off = gather them yourself.")]
    public bool ClueCompletionMaterialGrantEnabled { get; set; } = true;

    /// <summary>
    /// A float multiplier. The description says the result rounds up, so at 2.0 a need of 5 blocks
    /// would grant 10, and at 1.5 a need of 5 would grant 7.5, rounded to 8.
    /// </summary>
    [ConfigMeta(Description = "Multiplier on the granted carving materials (2.0 = double, as mistake headroom). Rounds up.")]
    public float ClueCompletionMaterialMultiplier { get; set; } = 2f;

    /// <summary>
    /// A float stability threshold, default 0.7, the same value as ClueAdvancementStabilityTarget.
    /// StabilityThresholdRelaxBonus below can loosen it when listed mods are present.
    /// </summary>
    [ConfigMeta(Description = "Temporal stability must be below this for the madness decay clue to build. Higher = easier to trigger.")]
    public float StabilityDecayThreshold { get; set; } = 0.7f;

    /// <summary>
    /// In-game hours per step, default 10. It pairs with StabilityDecayThreshold above.
    /// </summary>
    [ConfigMeta(Description = "In-game hours of low, dropping stability needed per advancement step of that clue.")]
    public float StabilityDecayHoursPerStep { get; set; } = 10f;

    /// <summary>
    /// An int offset above bedrock, default 15, which is stricter than DeepMiningBedrockOffset at
    /// 30 and FossilDropBedrockOffset at 40.
    /// </summary>
    [ConfigMeta(Description = "How high above bedrock still counts as 'deep' for the deep-dwell clue. Lower = you must go deeper.")]
    public int DeepDwellBedrockOffset { get; set; } = 15;

    /// <summary>
    /// In-game hours per step at the depth set by DeepDwellBedrockOffset. The default is 5.
    /// </summary>
    [ConfigMeta(Description = "In-game hours spent at deep-dwell depth needed per advancement step.")]
    public float DeepDwellHoursPerStep { get; set; } = 5f;

    /// <summary>
    /// An int offset of 30 blocks above bedrock for the deep-mining clue. It is twice the
    /// deep-dwell offset.
    /// </summary>
    [ConfigMeta(Description = "How high above bedrock still counts as 'deep' for the deep-mining clue. Lower = you must go deeper.")]
    public int DeepMiningBedrockOffset { get; set; } = 30;

    /// <summary>
    /// An int count per step, default 200 blocks. The description counts both mined and placed
    /// blocks.
    /// </summary>
    [ConfigMeta(Description = "Blocks mined or placed at depth needed per advancement step of the deep-mining clue.")]
    public int DeepMiningBlocksPerStep { get; set; } = 200;

    /// <summary>
    /// A float window in seconds after a kill, default 20, during which a pickup still counts
    /// according to the description.
    /// </summary>
    [ConfigMeta(Description = "Seconds after killing a drifter that picking up its rare drop still counts toward the clue.")]
    public float DrifterLootKillWindowSeconds { get; set; } = 20f;

    /// <summary>
    /// An int count of qualifying pickups per step, default 2.
    /// </summary>
    [ConfigMeta(Description = "Qualifying drifter drops you must collect per advancement step.")]
    public int DrifterLootPickupsPerStep { get; set; } = 2;

    /// <summary>
    /// Starts empty. Replace makes a file's array the whole list, and Normalize removes repeated
    /// item codes.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    [ConfigMeta(Description = "Expert list of extra item codes that count as drifter loot, for content mods. Leave empty unless advised.", Advanced = true)]
    public List<string> DrifterLootExtraQualifyingDropCodes { get; set; } = new List<string>();

    /// <summary>
    /// Defaults to true, adding butchered-corpse takes to the drifter-loot count.
    /// </summary>
    [ConfigMeta(Description = "When on, items taken from a butchered drifter's corpse also count toward the drifter-loot clue.")]
    public bool DrifterLootCountHarvestTakes { get; set; } = true;

    /// <summary>
    /// This starts a run of four Advanced compat and cleanup toggles that all default to true.
    /// Their descriptions say they take effect on reload.
    /// </summary>
    [ConfigMeta(Description = "Compat layer that stops chisel-suite mods from destroying idol state. Leave on; applies on reload.", Advanced = true)]
    public bool ChiselSuiteCompatEnabled { get; set; } = true;

    /// <summary>
    /// Defaults to true. Like its neighbours, the description says it applies on reload rather than
    /// live.
    /// </summary>
    [ConfigMeta(Description = "Cleanup that removes broken invisible chiseled blocks as chunks load. Leave on; applies on reload.", Advanced = true)]
    public bool PhantomChiseledBlockSweepEnabled { get; set; } = true;

    /// <summary>
    /// Defaults to true. It is a self-check toggle grouped with the other reload-applied
    /// safeguards.
    /// </summary>
    [ConfigMeta(Description = "Diagnostic that warns if another mod strips RA's patches between worlds. Leave on; applies on reload.", Advanced = true)]
    public bool ForeignUnpatchSelfCheckEnabled { get; set; } = true;

    /// <summary>
    /// Defaults to true. It is the last of the four reload-applied toggles.
    /// </summary>
    [ConfigMeta(Description = "Checks whether another mod steals RA's idol-legend hotkey and warns you. Leave on; applies on reload.", Advanced = true)]
    public bool IdolLegendKeyContentionNoticeEnabled { get; set; } = true;

    /// <summary>
    /// An int distance in blocks, default 2. It is much tighter than the other proximity radii
    /// here, such as lightning at 12 or ruins at 24.
    /// </summary>
    [ConfigMeta(Description = "How close (blocks) to a temporal rift you must be for the rift-exposure clue to count.")]
    public int RiftExposureProximityBlocks { get; set; } = 2;

    /// <summary>
    /// Compared as "at or below" according to the description, while StabilityDecayThreshold is
    /// "below". Default 0.75.
    /// </summary>
    [ConfigMeta(Description = "Temporal stability must be at or below this near a rift for the exposure clue to build.")]
    public float RiftExposureStabilityThreshold { get; set; } = 0.75f;

    /// <summary>
    /// The first-step duration, default 5 continuous seconds.
    /// </summary>
    [ConfigMeta(Description = "Continuous seconds near a rift at low stability for the clue's first advancement step.")]
    public float RiftExposureFirstStepSeconds { get; set; } = 5f;

    /// <summary>
    /// The second-step duration, default 10 seconds. Nothing here enforces that it is at least
    /// RiftExposureFirstStepSeconds.
    /// </summary>
    [ConfigMeta(Description = "Continuous seconds near a rift at low stability for the clue's second advancement step.")]
    public float RiftExposureSecondStepSeconds { get; set; } = 10f;

    /// <summary>
    /// A low default of 0.1, the strictest stability threshold in this class.
    /// </summary>
    [ConfigMeta(Description = "Temporal stability must be at or below this when reading the actions scroll for it to advance.")]
    public float ReadEndangeredStabilityThreshold { get; set; } = 0.1f;

    /// <summary>
    /// An int offset above bedrock, default 30, the same value as DeepMiningBedrockOffset.
    /// </summary>
    [ConfigMeta(Description = "How deep above bedrock you must be when reading the actions scroll for it to count.")]
    public int ReadEndangeredBedrockOffset { get; set; } = 30;

    /// <summary>
    /// Stored as a plain string, default "WhenPropped", not as an enum. An unrecognised value still
    /// loads; how it is read is decided elsewhere.
    /// </summary>
    [ConfigMeta(Description = "Expert mod-compat: when stability clues use ambient instead of your own stability. Leave as-is.", Advanced = true)]
    public string StabilityClueAmbientFallback { get; set; } = "WhenPropped";

    /// <summary>
    /// A float gap, default 0.10, under "Developer/Calibration". It works together with
    /// StabilityPropDetectSeconds.
    /// </summary>
    [ConfigMeta(Description = "Internal tuning for detecting when a mod is propping your stability up. Leave as-is.", Advanced = true, Category = "Developer/Calibration", DevOnly = true)]
    public float StabilityPropToleranceGap { get; set; } = 0.10f;

    /// <summary>
    /// Seconds the detector must agree before acting, default 6.
    /// </summary>
    [ConfigMeta(Description = "Internal tuning: how long the propped-stability detector must agree before it acts. Leave as-is.", Advanced = true, Category = "Developer/Calibration", DevOnly = true)]
    public float StabilityPropDetectSeconds { get; set; } = 6f;

    /// <summary>
    /// The only list here with a non-empty default, seven mod ids. Because of Replace, a file that
    /// lists this key replaces all seven rather than adding to them, so omitting the key is the
    /// only way to keep the defaults.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    [ConfigMeta(Description = "Expert list of mod ids treated as stability-propping for the compat fallback. Leave as-is unless advised.", Advanced = true)]
    public List<string> StabilityPropModIds { get; set; } = new List<string>
    {
        "temporalamulets",
        "xskillsfork", "xskillsxaldisclasses", "xlibxaldisclasses", "slowtox",
        "blushandblacksmith", "specializedclasses",
    };

    /// <summary>
    /// Starts empty. Replace and Normalize treat it the same way as the other list properties.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    [ConfigMeta(Description = "Expert list of mods that rewrite ambient stability; relaxes the madness gates while present. Usually empty.", Advanced = true)]
    public List<string> StabilityThresholdRelaxModIds { get; set; } = new();

    /// <summary>
    /// A float relaxation amount, default 0.10. The description uses 0 to disable it, and it has an
    /// effect only when a mod listed in StabilityThresholdRelaxModIds is present.
    /// </summary>
    [ConfigMeta(Description = "How much the madness stability gates relax while a listed compat mod is present. 0 = disable that hatch.", Advanced = true)]
    public float StabilityThresholdRelaxBonus { get; set; } = 0.10f;

    /// <summary>
    /// An int count of sibling clues, default 6. The description warns that too high a value can
    /// stall progress.
    /// </summary>
    [ConfigMeta(Description = "Sibling clues that must reach stage 2 before The Placement advances. Too high can stall progress; leave as-is.", Advanced = true)]
    public int KnowledgeGateRequiredClues { get; set; } = 6;

    // ---- F. Altar + ritual ----

    [ConfigMeta(Description = "Component slots in a ritual altar. Keep at least as large as the biggest ritual's component list.")]
    public int AltarInventorySize { get; set; } = 12;

    /// <summary>
    /// Defaults to true, so components must match exactly unless a file allows substitutions.
    /// </summary>
    [ConfigMeta(Description = "When on, altar components must match the blueprint exactly. Off allows the ritual's listed substitutions.")]
    public bool StrictComponentValidation { get; set; } = true;

    /// <summary>
    /// A float in seconds, default 30, for the charge before the climax.
    /// </summary>
    [ConfigMeta(Description = "Seconds the altar spends charging before the ritual climax fires. Longer feels weightier.")]
    public float AltarChargeSeconds { get; set; } = 30f;

    /// <summary>
    /// A float in seconds, default 120 (two minutes). It is separate from the tiered
    /// ConsecrationCooldown* values further down.
    /// </summary>
    [ConfigMeta(Description = "Seconds an altar is locked after a failed ritual before it can try again.")]
    public float FailureCooldownSeconds { get; set; } = 120f;

    /// <summary>
    /// An int block radius, default 16. It is twice RitualSearchRadius, which defaults to 8.
    /// </summary>
    [ConfigMeta(Description = "Block radius around the altar affected by world-changing ritual outcomes. Larger = more dramatic and costly.")]
    public int RitualEffectRadius { get; set; } = 16;

    /// <summary>
    /// A float in in-game hours, default 48. The description treats 0 as permanent, not as no
    /// effect.
    /// </summary>
    [ConfigMeta(Description = "In-game hours player buffs/debuffs from a ritual last. 0 = permanent until removed.")]
    public float RitualEffectDurationHours { get; set; } = 48f;

    /// <summary>
    /// Defaults to true, so failure carries a penalty unless a file turns it off.
    /// </summary>
    [ConfigMeta(Description = "When on, failing a ritual penalizes the performer (debuff, item loss). Off = failure is consequence-free.")]
    public bool EnableFailurePenalty { get; set; } = true;

    /// <summary>
    /// A DevOnly scaffolding bypass that, unlike most bypasses here, defaults to true.
    /// </summary>
    [ConfigMeta(Description = "Development scaffold: fakes not-yet-built ritual data so rituals don't fail on stubbed phases. Leave on.", Advanced = true, Category = "Developer/Scaffolding & Bypasses", DevOnly = true)]
    public bool BypassUnimplementedSnapshotGates { get; set; } = true;

    /// <summary>
    /// Also a DevOnly scaffolding setting that defaults to true.
    /// </summary>
    [ConfigMeta(Description = "Registers placeholder idol templates used during development. Leave on unless testing real captures.", Advanced = true, Category = "Developer/Scaffolding & Bypasses", DevOnly = true)]
    public bool RegisterPlaceholderIdolTemplates { get; set; } = true;

    /// <summary>
    /// Defaults to true. Turning it off is described as a testing mode.
    /// </summary>
    [ConfigMeta(Description = "When on, you're only offered idol templates whose pattern you've learned. Off offers any match (testing).")]
    public bool EnforceIdolKnowledgeGate { get; set; } = true;

    /// <summary>
    /// An int interval in milliseconds. At 200 ms that is five checks per second, and lower values
    /// raise the rate.
    /// </summary>
    [ConfigMeta(Description = "How often (ms) idols check their carved shape. Lower is snappier but costs more CPU; leave as-is.", Advanced = true,
        Category = "Developer/Tick Rates", DevOnly = true)]
    public int IdolPopOffTickMs { get; set; } = 200;

    /// <summary>
    /// Defaults to true, under the "Visual Effects/Guides &amp; Overlays" category.
    /// </summary>
    [ConfigMeta(Description = "When on, a wireframe overlay guides idol carving. Turn off to sculpt freehand.", Category = "Visual Effects/Guides & Overlays")]
    public bool EnableIdolChiselGuide { get; set; } = true;

    /// <summary>
    /// An int distance in blocks, default 16, in the same overlay category.
    /// </summary>
    [ConfigMeta(Description = "How far away (blocks) the carving wireframe overlay stays visible before it fades out.", Category = "Visual Effects/Guides & Overlays")]
    public int IdolChiselGuideMaxRenderDistance { get; set; } = 16;

    /// <summary>
    /// Defaults to true. It sets only the starting state for each session, since the description
    /// says it can still be toggled in-game.
    /// </summary>
    [ConfigMeta(Description = "Whether the multiblock footprint guide starts on each session. You can still toggle it in-game.", Category = "Visual Effects/Guides & Overlays")]
    public bool MultiblockFootprintGuideDefaultOn { get; set; } = true;

    // Ship-template auto-save.
    [ConfigMeta(Description = "When on, each ship launch auto-saves a recoverable ship-template backup. Off saves disk on big servers.")]
    public bool SanctificationAutoTemplateSaveEnabled { get; set; } = true;

    /// <summary>
    /// An int count of auto-saved templates to keep, default 10. It applies only while
    /// SanctificationAutoTemplateSaveEnabled is on.
    /// </summary>
    [ConfigMeta(Description = "How many auto-saved ship templates to keep; older ones are pruned. Manually saved templates are safe.")]
    public int SanctificationAutoTemplateRetainCount { get; set; } = 10;

    // ---- G. Ley-line sites (block scan) ----

    [ConfigMeta(Description = "Block radius around a ritual altar searched for a valid ritual circle and anchor stones.")]
    public int RitualSearchRadius { get; set; } = 8;

    /// <summary>
    /// A float in 0–1, default 0.3. The range is given only in the description, not in Min/Max
    /// metadata.
    /// </summary>
    [ConfigMeta(Description = "Minimum ley-line intensity (0-1) a site needs to host any ritual. 0 = anywhere; near 1 = only hotspot cores.")]
    public float LeyLineMinIntensity { get; set; } = 0.3f;

    /// <summary>
    /// One of only two settings with Label and Min/Max/Step metadata, and the only one flagged
    /// NeedsReload. The default 1024 is four 256-block steps, inside the 256–4096 range.
    /// </summary>
    [ConfigMeta(
        Label = "Ley-line tile size (blocks)",
        Description = "Spacing of ley-line hotspots. Changing it rearranges every hotspot; reload the world for a consistent layout.",
        Min = 256, Max = 4096, Step = 256,
        NeedsReload = true,
        Advanced = true,
        Category = "Ley Lines")]
    public int LeyLineTileSize { get; set; } = 1024;

    /// <summary>
    /// An int core radius in blocks, default 16.
    /// </summary>
    [ConfigMeta(Description = "Block radius of a hotspot's full-strength core, where ley-line intensity is at its maximum.")]
    public int LeyLineCoreRadius { get; set; } = 16;

    /// <summary>
    /// An int falloff radius in blocks, default 128. Given a 16-block core, the fade spans about
    /// 112 blocks if the description's "edge" means this radius.
    /// </summary>
    [ConfigMeta(Description = "Block radius over which ley-line intensity fades from full at the core to zero at the edge.")]
    public int LeyLineFalloffRadius { get; set; } = 128;

    /// <summary>
    /// A float in 0–1, default 0.75. The range appears only in the description.
    /// </summary>
    [ConfigMeta(Description = "How far (0-1) each hotspot is nudged from its tile center. Higher = more organic, less even spacing.")]
    public float LeyLineJitter { get; set; } = 0.75f;

    /// <summary>
    /// A float in in-game days, default 7. The description uses 0 for no cooldown.
    /// </summary>
    [ConfigMeta(Description = "In-game days a hotspot must recharge after a successful ritual before it can host another. 0 = no cooldown.")]
    public float LeyLineCooldownDays { get; set; } = 7f;

    /// <summary>
    /// Defaults to true, so rituals that name a moon phase also check it.
    /// </summary>
    [ConfigMeta(Description = "When on, rituals that name a moon phase also check the moon before they will start.")]
    public bool EnableMoonPhaseRequirements { get; set; } = true;

    // ---- H. Green flash ----

    [ConfigMeta(Description = "Master switch for the green-flash-at-sunset hint that points toward the nearest fresh ley-line hotspot.")]
    public bool EnableGreenFlash { get; set; } = true;

    [ConfigMeta(Description = "No longer used: the green flash now fires at true sunset, not a fixed hour. Safe to ignore or delete.", Category = "Developer/Deprecated", DevOnly = true)]
    public float GreenFlashHour { get; set; } = 18f;

    /// <summary>
    /// An int in in-game days, default 10, for skipping a hotspot after it has been pointed at.
    /// </summary>
    [ConfigMeta(Description = "In-game days a hotspot is skipped for the green flash after being pointed at, so the flash rotates around.")]
    public int GreenFlashCooldownDays { get; set; } = 10;

    /// <summary>
    /// An int radius in blocks, default 8000. That is about 7.8 tiles at the default
    /// LeyLineTileSize of 1024.
    /// </summary>
    [ConfigMeta(Description = "Block radius searched for the nearest eligible hotspot at sunset. No hotspot in range = no flash that day.")]
    public int GreenFlashSearchRadius { get; set; } = 8000;

    /// <summary>
    /// A float in real seconds, default 24, for the whole visual.
    /// </summary>
    [ConfigMeta(Description = "How long (real seconds) the green-flash visual lasts, from first rays through the burst and afterglow.")]
    public float GreenFlashDurationSeconds { get; set; } = 24f;

    [ConfigMeta(Description = "No longer used: the flash now pins to the cloud ceiling. Safe to ignore or delete.", Category = "Developer/Deprecated", DevOnly = true)]
    public float GreenFlashSkyHeightAboveSeaLevel { get; set; } = 80f;

    // ---- I. Ley-line VFX ----

    [ConfigMeta(Description = "Master switch for arc-lightning strikes between paired ley-line hotspots during storms.")]
    public bool EnableLeylineArcLightning { get; set; } = true;

    /// <summary>
    /// Defaults to true. It is one of three VFX master switches, together with arc lightning and
    /// aurora.
    /// </summary>
    [ConfigMeta(Description = "Master switch for the drifting ground fog that runs along paired ley-line hotspots.")]
    public bool EnableLeylineFog { get; set; } = true;

    /// <summary>
    /// Defaults to true. The aurora timing settings are in the last part of this section.
    /// </summary>
    [ConfigMeta(Description = "Master switch for the glowing aurora ribbon that arcs across the sky between paired hotspots.")]
    public bool EnableLeylineAurora { get; set; } = true;

    /// <summary>
    /// A double radius in blocks, default 1600. It is larger than LeylineVfxMaxPairDistance at
    /// 1000, so a pair can be linked while one end lies outside a player's radius, depending on how
    /// the radius is applied.
    /// </summary>
    [ConfigMeta(Description = "Block radius around players in which ley-line VFX activate. Larger = more pairs drawn and more cost; leave as-is.", Advanced = true)]
    public double LeylineVfxPlayerRadius { get; set; } = 1600;

    /// <summary>
    /// A double distance in blocks, default 1000. It caps which hotspot pairs are linked.
    /// </summary>
    [ConfigMeta(Description = "Max block distance between two hotspots still linked by VFX. Larger = more pairs and more cost; leave as-is.", Advanced = true)]
    public double LeylineVfxMaxPairDistance { get; set; } = 1000;

    /// <summary>
    /// A float chance per tick, default 0.5.
    /// </summary>
    [ConfigMeta(Description = "Chance per tick a storming pair fires a bolt. Higher = near-constant crackle; lower = rare, punctuating strikes.")]
    public float LeylineArcLightningTickProbability { get; set; } = 0.5f;

    /// <summary>
    /// A float rain level in 0–1, default 0.3.
    /// </summary>
    [ConfigMeta(Description = "Rain level (0-1) a pair needs to count as storming and fire lightning. Higher = only the fiercest storms.")]
    public float LeylineArcLightningStormThreshold { get; set; } = 0.3f;

    /// <summary>
    /// A float chance per storm, default 0.1. The description reads this as about one storm in ten.
    /// </summary>
    [ConfigMeta(Description = "Chance a given pair joins any one storm at all. 0.1 = about 1 storm in 10 lights up; 1 = every storm.")]
    public float LeylineArcLightningStormParticipationChance { get; set; } = 0.1f;

    /// <summary>
    /// A double height above sea level, default 120.
    /// </summary>
    [ConfigMeta(Description = "Height above sea level where each bolt starts. Higher = taller, more dramatic bolts.")]
    public double LeylineArcLightningStrikeSkyOffset { get; set; } = 120;

    /// <summary>
    /// A double period in real seconds, default 240. With LeylineArcLightningBurstActiveSeconds at
    /// 20, a pair fires for 20 of every 240 seconds, one twelfth of the cycle.
    /// </summary>
    [ConfigMeta(Description = "Length (real seconds) of a pair's lightning cycle: a short active burst then a long rest, repeating.")]
    public double LeylineArcLightningBurstPeriodSeconds { get; set; } = 240;

    /// <summary>
    /// A double in real seconds, default 20. Nothing here keeps it below the 240-second period
    /// above.
    /// </summary>
    [ConfigMeta(Description = "How long (real seconds) each lightning burst fires before the pair rests for the rest of the cycle.")]
    public double LeylineArcLightningBurstActiveSeconds { get; set; } = 20;

    /// <summary>
    /// A double radius in blocks, default 80. It is one of the fog performance knobs.
    /// </summary>
    [ConfigMeta(Description = "Block radius around the camera where fog particles spawn. Larger draws more particles; a performance knob.", Advanced = true)]
    public double LeylineFogCameraRadius { get; set; } = 80;

    /// <summary>
    /// An int count of spawn points per pair per tick, default 16.
    /// </summary>
    [ConfigMeta(Description = "Fog spawn points along each pair per tick. Higher = denser fog but more particles; a performance knob.", Advanced = true)]
    public int LeylineFogSamplesPerPair { get; set; } = 16;

    /// <summary>
    /// An int count of particles per point, default 3. At the defaults that is 16 × 3 = 48 fog
    /// particles per pair per tick.
    /// </summary>
    [ConfigMeta(Description = "Fog particles spawned at each point per tick. Higher = thicker fog but more particles; a performance knob.", Advanced = true)]
    public int LeylineFogParticlesPerSample { get; set; } = 3;

    /// <summary>
    /// A double half-width in blocks, so the default 2.0 gives a band about 4 blocks wide.
    /// </summary>
    [ConfigMeta(Description = "Half-width (blocks) of the fog strip. 2 is a subtle band; 6 is a broad ambient-fog zone.")]
    public double LeylineFogBandWidth { get; set; } = 2.0;

    /// <summary>
    /// A double period in in-game days, default 4. That is 96 in-game hours, of which
    /// LeylineFogWindowHours is active.
    /// </summary>
    [ConfigMeta(Description = "In-game days in a fog pair's cycle. Each pair fogs on its own offset within this period.")]
    public double LeylineFogPeriodDays { get; set; } = 4.0;

    /// <summary>
    /// A double in in-game hours, default 6. Within a 96-hour period, fog is active for 6 hours,
    /// one sixteenth of the cycle, including its fades.
    /// </summary>
    [ConfigMeta(Description = "In-game hours the fog stays active within each cycle, with soft fades at both ends.")]
    public double LeylineFogWindowHours { get; set; } = 6.0;

    /// <summary>
    /// A double height above sea level, default 50, for the arc's low anchor points.
    /// </summary>
    [ConfigMeta(Description = "Height above sea level where the aurora arc's endpoints anchor near the ground.")]
    public double LeylineAuroraLowYOffset { get; set; } = 50;

    /// <summary>
    /// A double cull radius in blocks, default 500.
    /// </summary>
    [ConfigMeta(Description = "Cull radius (blocks) for aurora particles; match your view distance. Larger draws more; a performance knob.", Advanced = true)]
    public double LeylineAuroraCameraRadius { get; set; } = 500;

    /// <summary>
    /// A double height above sea level, default 200, which is 150 above LeylineAuroraLowYOffset.
    /// </summary>
    [ConfigMeta(Description = "Height above sea level that steers the aurora arc's peak. Higher = a more sky-bound arch.")]
    public double LeylineAuroraHighYOffset { get; set; } = 200;

    /// <summary>
    /// An int sample count per arc, default 24.
    /// </summary>
    [ConfigMeta(Description = "Points sampled along each aurora arc per tick. Higher = smoother ribbon but more particles; a performance knob.", Advanced = true)]
    public int LeylineAuroraSamplesPerPair { get; set; } = 24;

    /// <summary>
    /// An int count of particles per point, default 2. At the defaults that is 24 × 2 = 48
    /// particles per aurora arc per tick.
    /// </summary>
    [ConfigMeta(Description = "Aurora particles spawned at each point per tick. Higher = thicker ribbon but more particles; a performance knob.", Advanced = true)]
    public int LeylineAuroraParticlesPerSample { get; set; } = 2;

    /// <summary>
    /// An int period in in-game days, default 4. Unlike LeylineFogPeriodDays, which is a double,
    /// this one is an int.
    /// </summary>
    [ConfigMeta(Description = "In-game days in an aurora pair's cycle; each pair lights one night out of every this-many.")]
    public int LeylineAuroraPeriodDays { get; set; } = 4;

    /// <summary>
    /// A double hour, default 21.0. The window runs across midnight to LeylineAuroraNightEndHour.
    /// </summary>
    [ConfigMeta(Description = "In-game hour the aurora starts fading in at dusk. The window runs from here across midnight.")]
    public double LeylineAuroraNightStartHour { get; set; } = 21.0;

    /// <summary>
    /// A double hour, default 3.0. From 21.0 across midnight to 3.0 is a 6-hour window. The
    /// description asks that this be earlier than the start hour, but nothing here checks it.
    /// </summary>
    [ConfigMeta(Description = "In-game hour the aurora finishes fading out by dawn. Must be earlier than the dusk start hour.")]
    public double LeylineAuroraNightEndHour { get; set; } = 3.0;

    /// <summary>
    /// A double in in-game hours, default 0.5, applied at each end. Of the 6-hour window, one hour
    /// in total is spent fading.
    /// </summary>
    [ConfigMeta(Description = "In-game hours of fade at each end of the aurora window, so it eases in and out instead of popping.")]
    public double LeylineAuroraFadeHours { get; set; } = 0.5;

    // ---- J. Astral-trigger tuning ----

    [ConfigMeta(Description = "Full 360-degree spins needed to pass the wheel-spin clue steps. Higher = more deliberate; lower = quicker.")]
    public int WheelSpinRevolutionsPerStep { get; set; } = 4;

    /// <summary>
    /// A float tolerance in degrees, default 90, under "Developer/Calibration".
    /// </summary>
    [ConfigMeta(Description = "Wrong-way wobble (degrees) tolerated before a wheel spin resets. Internal spin-detector tuning; leave as-is.", Advanced = true, Category = "Developer/Calibration", DevOnly = true)]
    public float WheelSpinReversalToleranceDegrees { get; set; } = 90f;

    /// <summary>
    /// A float decay rate in degrees per second, default 20. At that rate, a full 90-degree
    /// tolerance would recover in 4.5 seconds.
    /// </summary>
    [ConfigMeta(Description = "How fast tolerated wrong-way motion fades (deg/sec) during a wheel spin. Internal detector tuning; leave as-is.", Advanced = true, Category = "Developer/Calibration", DevOnly = true)]
    public float WheelSpinReversalBudgetDecayDegreesPerSec { get; set; } = 20f;

    /// <summary>
    /// A float threshold in degrees, default 135.
    /// </summary>
    [ConfigMeta(Description = "Spin-detector wrap-around guard (degrees) for very fast mouse flicks. Internal tuning; leave as-is.", Advanced = true, Category = "Developer/Calibration", DevOnly = true)]
    public float WheelSpinWrapFlipThresholdDegrees { get; set; } = 135f;

    /// <summary>
    /// A float in seconds, default 10, for the seabed dwell.
    /// </summary>
    [ConfigMeta(Description = "Seconds you must stand on the seabed, fully submerged, to pass the Captain's Promise clue.")]
    public float WheelSeabedDwellSeconds { get; set; } = 10f;

    /// <summary>
    /// A float wind strength in 0–1, default 0.7.
    /// </summary>
    [ConfigMeta(Description = "Wind strength (0-1) needed for the storm-sailing clue. Lower fires on a breezy day; higher needs a real gale.")]
    public float SailsStormWindThreshold { get; set; } = 0.7f;

    /// <summary>
    /// A float in seconds, default 5, spent in storm wind.
    /// </summary>
    [ConfigMeta(Description = "Seconds you must stay in storm wind while wearing your own crafted clothing to pass the Sails storm clue.")]
    public float SailsStormDwellSeconds { get; set; } = 5f;

    /// <summary>
    /// An int toggle count, default 10. The description counts each open and each close, so 10
    /// toggles are 5 full open-close cycles.
    /// </summary>
    [ConfigMeta(Description = "Open/close toggles on one door needed for the Back and Forth clue (each open and each close counts).")]
    public int OarsDoorTogglesPerStep { get; set; } = 10;

    /// <summary>
    /// A float rolling window in seconds, default 30. The 10 toggles above must fit inside it.
    /// </summary>
    [ConfigMeta(Description = "Rolling seconds within which the door toggles must add up. Longer = more forgiving pacing.")]
    public float OarsDoorRhythmWindowSeconds { get; set; } = 30f;

    /// <summary>
    /// An int item count, default 8.
    /// </summary>
    [ConfigMeta(Description = "Wood items that must land in water for the Action Equals Reaction clue. One big throw or several small ones.")]
    public int OarsWaterWoodCountPerStep { get; set; } = 8;

    /// <summary>
    /// A float in seconds, default 15. It is how long each thrown item is watched.
    /// </summary>
    [ConfigMeta(Description = "Seconds each thrown wood item is watched for a water landing before it stops counting.")]
    public float OarsWaterWoodSettleWindowSeconds { get; set; } = 15f;

    /// <summary>
    /// Defaults to true, so empty-hand drinks from such mods also count.
    /// </summary>
    [ConfigMeta(Description = "When on, empty-hand drinks from mods like Hydrate/Diedrate also count toward drink clues (e.g. sipping the sea).")]
    public bool DrinkClueCountHandDrinks { get; set; } = true;

    // ---- Shipyard readiness ----

    [ConfigMeta(Description = "When on, warns players in a shipyard that it will not launch yet and highlights the failing spots.")]
    public bool ShipyardReadinessMonitorEnabled { get; set; } = true;

    /// <summary>
    /// A double in seconds, default 300 (five minutes) between repeat warnings.
    /// </summary>
    [ConfigMeta(Description = "Seconds between repeat 'will not launch' warnings while a fault persists. New faults always warn at once.")]
    public double ShipyardReadinessReminderSeconds { get; set; } = 300.0;

    /// <summary>
    /// A double in seconds, default 15, for re-checking an occupied shipyard.
    /// </summary>
    [ConfigMeta(Description = "How often (seconds) an occupied shipyard re-checks itself when no block changes. Performance knob; leave as-is.", Advanced = true, Category = "Developer/Tick Rates", DevOnly = true)]
    public double ShipyardReadinessRecheckSeconds { get; set; } = 15.0;

    /// <summary>
    /// A double in seconds, default 12, under "Visual Effects/Guides &amp; Overlays".
    /// </summary>
    [ConfigMeta(Description = "How long (seconds) the red/orange failure-cell highlights stay visible after a warning.", Category = "Visual Effects/Guides & Overlays")]
    public double ShipyardReadinessHighlightSeconds { get; set; } = 12.0;

    /// <summary>
    /// An int cap on cells per surface, default 300.
    /// </summary>
    [ConfigMeta(Description = "Cap on highlighted failure cells per surface. Bounds the network packet on huge basins; leave as-is.", Advanced = true, Category = "Developer/Calibration", DevOnly = true)]
    public int ShipyardReadinessMaxHighlightCells { get; set; } = 300;

    /// <summary>
    /// A double in seconds, default 120, between survey nudges.
    /// </summary>
    [ConfigMeta(Description = "Seconds between 'go read the Shipwright's Survey' nudges for players stuck in an unsanctifiable shipyard.")]
    public double ShipyardSurveyNudgeSeconds { get; set; } = 120.0;

    /// <summary>
    /// A double in seconds, default 180. It is longer than the 120-second nudge interval, so at
    /// least one more nudge can fall inside it.
    /// </summary>
    [ConfigMeta(Description = "Seconds after leaving an invalid shipyard that survey nudges keep coming (covers stepping out to gather).")]
    public double ShipyardSurveyNudgeRecentSeconds { get; set; } = 180.0;

    // ---- Totems ----

    [ConfigMeta(Description = "Horizontal block radius of a deployed totem's buff aura. Individual totem types can override this.")]
    public float TotemAuraRadius { get; set; } = 10.0f;

    /// <summary>
    /// A float in blocks, default 5. By the description it reaches above and below, giving an aura
    /// about 10 blocks tall beside the 10-block TotemAuraRadius.
    /// </summary>
    [ConfigMeta(Description = "How many blocks above and below a totem its buff aura reaches (the aura is a squat cylinder).")]
    public float TotemAuraHalfHeight { get; set; } = 5.0f;

    /// <summary>
    /// An int interval in milliseconds. The default of 250 gives four sweeps per second.
    /// </summary>
    [ConfigMeta(Description = "How often (ms) the server checks who is in totem auras. Lower is snappier but costs more CPU; leave as-is.", Advanced = true, Category = "Developer/Tick Rates", DevOnly = true)]
    public int TotemAuraSweepIntervalMs { get; set; } = 250;

    /// <summary>
    /// A float in seconds, default 4. It is the linger time after leaving an aura.
    /// </summary>
    [ConfigMeta(Description = "Seconds a totem's buff lingers after you step out of its aura before it drops.")]
    public float TotemGracePeriodSeconds { get; set; } = 4.0f;

    // Pilot-asset values (Ironfang/Stoneshear/Timbersaw/Fletchwind). Charge-and-drain spend.
    [ConfigMeta(Description = "Charge a totem holds when full. Actions in its aura drain this until it is recharged.")]
    public float TotemMaxCharge { get; set; } = 100.0f;

    /// <summary>
    /// A float drain per melee swing, default 0.22. Against TotemMaxCharge of 100, a full totem
    /// covers about 454 swings before tier reduction.
    /// </summary>
    [ConfigMeta(Description = "Totem charge spent per melee swing made in its aura. Higher = the totem empties faster.")]
    public float TotemDrainPerMeleeSwing { get; set; } = 0.22f;

    /// <summary>
    /// A float drain per block mined, default 0.20, which is 500 blocks per full charge of 100.
    /// </summary>
    [ConfigMeta(Description = "Totem charge spent per block mined in its aura. Higher = the totem empties faster.")]
    public float TotemDrainPerBlockMined { get; set; } = 0.20f;

    /// <summary>
    /// A float drain per hit taken, default 0.15, about 666 hits per full charge.
    /// </summary>
    [ConfigMeta(Description = "Totem charge spent per hit taken in its aura (defensive totems like Barkskin). Higher = empties faster.")]
    public float TotemDrainPerHitReceived { get; set; } = 0.15f;

    /// <summary>
    /// A float drain per ranged shot, default 0.27. It is the largest of the four drain rates,
    /// about 370 shots per full charge.
    /// </summary>
    [ConfigMeta(Description = "Totem charge spent per bow/sling shot in its aura (Fletchwind). Higher = the totem empties faster.")]
    public float TotemDrainPerRangedShot { get; set; } = 0.27f;

    /// <summary>
    /// A float fraction per tier, default 0.15. It matches the 0.15 step between the Novice,
    /// Practiced and Skilled resonance weights further down.
    /// </summary>
    [ConfigMeta(Description = "Fraction of the drain removed for each tier above Novice. Master totems never drain.")]
    public float TotemDrainTierReductionPerTier { get; set; } = 0.15f;

    /// <summary>
    /// A float bonus, default 0.20, which reads as +20% per the description.
    /// </summary>
    [ConfigMeta(Description = "Extra melee damage the Ironfang totem grants in its aura (0.20 = +20%).")]
    public float IronfangMeleeDamageBonus { get; set; } = 0.20f;

    /// <summary>
    /// A float bonus, default 0.50 (+50%), the same as TimbersawWoodSpeedBonus.
    /// </summary>
    [ConfigMeta(Description = "Extra stone-mining speed the Stoneshear totem grants in its aura (0.50 = +50%).")]
    public float StoneshearMiningSpeedBonus { get; set; } = 0.50f;

    /// <summary>
    /// A float bonus, default 0.50 (+50%).
    /// </summary>
    [ConfigMeta(Description = "Extra wood/plant chopping speed the Timbersaw totem grants in its aura (0.50 = +50%).")]
    public float TimbersawWoodSpeedBonus { get; set; } = 0.50f;

    /// <summary>
    /// A float bonus, default 0.25 (+25%).
    /// </summary>
    [ConfigMeta(Description = "Extra bow draw speed the Fletchwind totem grants in its aura (0.25 = +25%).")]
    public float FletchwindBowSpeedBonus { get; set; } = 0.25f;

    // Barkskin (Defense).
    [ConfigMeta(Description = "Flat HP removed from each hit while the Barkskin totem's aura protects you.")]
    public float BarkskinFlatDamageReduction { get; set; } = 1.5f;

    /// <summary>
    /// A negative float by default (-0.30). The sign matters: per the description, negative values
    /// mean less durability lost per hit.
    /// </summary>
    [ConfigMeta(Description = "Change to armor wear under Barkskin (-0.30 = 30% less durability lost per hit).")]
    public float BarkskinArmorDurabilityBonus { get; set; } = -0.30f;

    /// <summary>
    /// A float floor in HP, default 1.0. The description uses 0 to allow full immunity.
    /// </summary>
    [ConfigMeta(Description = "Least HP a hit can be reduced to under Barkskin, so nothing is fully blocked. 0 = allow full immunity.")]
    public float BarkskinMinDamageFloor { get; set; } = 1.0f;

    // ---- Totem resonance (stacking soft cap) ----

    [ConfigMeta(Description = "Master switch for the resonance soft-cap that penalizes stacking many totems close together.")]
    public bool ResonanceEnabled { get; set; } = true;

    /// <summary>
    /// A float drain per second, default 0.005.
    /// </summary>
    [ConfigMeta(Description = "Base temporal-stability drain per second when too many totems resonate. Higher = stacking bites harder.")]
    public float ResonanceBaseDrain { get; set; } = 0.005f;

    /// <summary>
    /// A float base, default 1.8. The name and description point to growth per extra totem.
    /// </summary>
    [ConfigMeta(Description = "How sharply the resonance penalty grows per extra totem. Higher = each added totem hurts much more.")]
    public float ResonanceExponentBase { get; set; } = 1.8f;

    /// <summary>
    /// A float multiplier on the counting range, default 1.5.
    /// </summary>
    [ConfigMeta(Description = "Scales the range at which nearby totems count toward resonance. Higher = totems interfere from farther.")]
    public float ResonanceDistanceMultiplier { get; set; } = 1.5f;

    /// <summary>
    /// An int count, default 4. At or above it, distance no longer matters per the description.
    /// </summary>
    [ConfigMeta(Description = "Once this many totems are up, all of them count for resonance regardless of distance.")]
    public int ResonanceAllCountThreshold { get; set; } = 4;

    /// <summary>
    /// A float weight, default 1.0. It is the highest of the four tier weights.
    /// </summary>
    [ConfigMeta(Description = "How much a Novice totem counts toward the resonance total. Higher = it pushes the penalty up faster.")]
    public float ResonanceWeightNovice { get; set; } = 1.0f;

    /// <summary>
    /// A float weight, default 0.85, 0.15 below Novice.
    /// </summary>
    [ConfigMeta(Description = "How much a Practiced totem counts toward the resonance total. Higher = it pushes the penalty up faster.")]
    public float ResonanceWeightPracticed { get; set; } = 0.85f;

    /// <summary>
    /// A float weight, default 0.70, another 0.15 lower.
    /// </summary>
    [ConfigMeta(Description = "How much a Skilled totem counts toward the resonance total. Higher = it pushes the penalty up faster.")]
    public float ResonanceWeightSkilled { get; set; } = 0.70f;

    /// <summary>
    /// A float weight, default 0.50. The gap from Skilled is 0.20, not 0.15.
    /// </summary>
    [ConfigMeta(Description = "How much a Master totem counts toward the resonance total. Higher = it pushes the penalty up faster.")]
    public float ResonanceWeightMaster { get; set; } = 0.50f;

    /// <summary>
    /// Defaults to true. ChargeDrainAccelerationFactor sets its strength.
    /// </summary>
    [ConfigMeta(Description = "When on, resonance also makes totem charge drain faster, not just temporal stability.")]
    public bool ChargeDrainAccelerationEnabled { get; set; } = true;

    /// <summary>
    /// A float factor, default 0.5.
    /// </summary>
    [ConfigMeta(Description = "How strongly resonance speeds up totem charge drain. Higher = charge burns faster when totems stack.")]
    public float ChargeDrainAccelerationFactor { get; set; } = 0.5f;

    /// <summary>
    /// Defaults to true, so creative-mode players skip resonance penalties.
    /// </summary>
    [ConfigMeta(Description = "When on, creative-mode players ignore resonance penalties entirely.")]
    public bool ResonanceCreativeBypass { get; set; } = true;

    // ---- Totem mastery credits ----

    [ConfigMeta(Description = "Successful Novice rituals needed to unlock the Practiced totem wireframe. Higher = a longer grind.")]
    public int TotemMasteryCreditsForPracticed { get; set; } = 3;

    /// <summary>
    /// An int credit count, default 5. It sits between the Practiced (3) and Master (7) values.
    /// </summary>
    [ConfigMeta(Description = "Successful Practiced rituals needed to unlock the Skilled totem wireframe. Higher = a longer grind.")]
    public int TotemMasteryCreditsForSkilled { get; set; } = 5;

    /// <summary>
    /// An int credit count, default 7. The three thresholds add up to 3 + 5 + 7 = 15.
    /// </summary>
    [ConfigMeta(Description = "Successful Skilled rituals needed to unlock the Master totem wireframe. Higher = a longer grind.")]
    public int TotemMasteryCreditsForMaster { get; set; } = 7;

    // ---- Consecration ritual tuning ----

    [ConfigMeta(Description = "Seconds allowed between vertex activations at Practiced tier before the sequence resets. 0 = no timer.")]
    public float ConsecrationVertexTimerPracticedSeconds { get; set; } = 10.0f;

    /// <summary>
    /// A float in seconds, default 6. It is shorter than the Practiced timer of 10.
    /// </summary>
    [ConfigMeta(Description = "Seconds allowed between vertex activations at Skilled and Master tiers. Tighter than Practiced.")]
    public float ConsecrationVertexTimerSkilledSeconds { get; set; } = 6.0f;

    /// <summary>
    /// A float in seconds, default 60, for all tiers.
    /// </summary>
    [ConfigMeta(Description = "Seconds an un-continued vertex activation lasts before the whole sequence resets (all tiers).")]
    public float ConsecrationVertexDecaySeconds { get; set; } = 60.0f;

    /// <summary>
    /// A float base in seconds, default 10. The description says higher tiers add to it.
    /// </summary>
    [ConfigMeta(Description = "Base seconds you must crouch at the altar after lighting the vertices. Skilled/Master add more.")]
    public float ConsecrationSitDurationBaseSeconds { get; set; } = 10.0f;

    /// <summary>
    /// A float in in-game hours, default 6.
    /// </summary>
    [ConfigMeta(Description = "Hours the sacred time-of-day window stays open for Skilled+ consecrations. Keep it at a few hours.")]
    public float ConsecrationTimeWindowHours { get; set; } = 6.0f;

    /// <summary>
    /// A float in seconds, default 2.
    /// </summary>
    [ConfigMeta(Description = "Seconds between finishing the sit and the ritual's outcome resolving.")]
    public float ConsecrationClimaxDelaySeconds { get; set; } = 2.0f;

    /// <summary>
    /// A float in seconds, default 30. It is the first of three tiered cooldowns that double at
    /// each step: 30, 60, 120.
    /// </summary>
    [ConfigMeta(Description = "Seconds the altar is locked after a failed Practiced consecration before you can retry.")]
    public float ConsecrationCooldownPracticedSeconds { get; set; } = 30.0f;

    /// <summary>
    /// A float in seconds, default 60.
    /// </summary>
    [ConfigMeta(Description = "Seconds the altar is locked after a failed Skilled consecration before you can retry.")]
    public float ConsecrationCooldownSkilledSeconds { get; set; } = 60.0f;

    /// <summary>
    /// A float in seconds, default 120, equal to the general FailureCooldownSeconds.
    /// </summary>
    [ConfigMeta(Description = "Seconds the altar is locked after a failed Master consecration before you can retry.")]
    public float ConsecrationCooldownMasterSeconds { get; set; } = 120.0f;

    /// <summary>
    /// An int, default 1. It is compared with the TotemMasteryCreditsFor* thresholds above.
    /// </summary>
    [ConfigMeta(Description = "Mastery credits earned per successful consecration.")]
    public int ConsecrationMasteryCreditsAwarded { get; set; } = 1;

    /// <summary>
    /// A float total budget in seconds, default 75.
    /// </summary>
    [ConfigMeta(Description = "Total seconds to finish a whole Skilled consecration (vertices + sit + climax). The HUD bar drains from this.")]
    public float ConsecrationTotalBudgetSkilledSeconds { get; set; } = 75.0f;

    /// <summary>
    /// A float in seconds, default 60, which is 15 seconds less than Skilled.
    /// </summary>
    [ConfigMeta(Description = "Total seconds to finish a whole Master consecration. Tighter than Skilled.")]
    public float ConsecrationTotalBudgetMasterSeconds { get; set; } = 60.0f;

    /// <summary>
    /// Created with an explicit new SpiritJourneyConfig() instead of new(). It behaves the same as
    /// the other nested sections: non-null by default and filled in place when the key is present.
    /// </summary>
    public SpiritJourneyConfig SpiritJourney { get; set; } = new SpiritJourneyConfig();

    /// <summary>
    /// Defaults to true. The two hour values below apply only while it is on.
    /// </summary>
    [ConfigMeta(Description = "When on, each ward/ley-line zone re-announces only occasionally, not on every crossing. Off = every crossing.")]
    public bool ZoneReminderThrottleEnabled { get; set; } = true;

    /// <summary>
    /// A double whose default is written as 14 * 24 and evaluates to 336 in-game hours. By the
    /// description, 0 or less turns off the throttle.
    /// </summary>
    [ConfigMeta(Description = "In-game hours before a zone on your own claim greets you again. Default ~14 days. 0 or less = no throttle.")]
    public double ZoneReminderHours { get; set; } = 14 * 24;

    /// <summary>
    /// A double, default 12.0 in-game hours, far shorter than the 336 hours used on a player's own
    /// claim.
    /// </summary>
    [ConfigMeta(Description = "In-game hours before a wild zone (off your claims) greets you again. Default half a day. 0 or less = no throttle.")]
    public double ZoneReminderWildHours { get; set; } = 12.0;
}
