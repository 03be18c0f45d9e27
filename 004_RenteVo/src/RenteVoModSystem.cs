/*
 * Holds the state of the mod's main system. This covers client dialogs and HUD overlays, sky and
 * fog renderers, the server API and the handlers that grant clues. It also holds the save keys
 * with their schema versions, ids for pending listeners and callbacks, first-sync flags and public
 * diagnostic counters. Nothing here runs on its own: the values are read and written by the
 * class's methods.
 */
using ProtoBuf;
using RenteVo.Celestial;
using RenteVo.Gui;
using RenteVo.Rendering;
using RenteVo.Shipwright;
using RenteVo.Systems;
using RenteVo.Totem;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;
namespace RenteVo
{
    public partial class RenteVoModSystem : ModSystem
    {
        private GuiDialogGrimoire grimoireDialog;
        /// <summary>
        /// Static, so one reference is shared by every instance of the mod system rather than held
        /// per instance.
        /// </summary>
        internal static GuiDialogRitualConfig ConfigDialogInstance;

        // How long the legend panel stays on screen before auto-closing.
        private const int LEGEND_AUTO_CLOSE_DELAY_MS = 20000;
        /// <summary>
        /// Holds the id of a scheduled callback as a long, the same type as the tick listener id
        /// below; zero until one is stored.
        /// </summary>
        private long _pendingLegendCloseCallback;
        /// <summary>
        /// Must stay equal to the "rentevo:" prefix used by every save key below.
        /// </summary>
        public const string MOD_ID = "rentevo";
        private long ritualTickListenerId;
        private ClueAcquisitionService clueAcquisitionService;
        private MobDropClueHandler mobDropHandler;
        private FossilClueHandler fossilClueHandler;
        private TranslocatorClueHandler translocatorClueHandler;
        private LightningClueHandler lightningClueHandler;
        private TemporalStormSurvivalHandler stormSurvivalHandler;
        private PlayerDeathClueHandler playerDeathHandler;
        private FallDamageClueHandler fallDamageHandler;
        private BarkskinDamageHandler barkskinDamageHandler;
        private DepthMilestoneHandler depthMilestoneHandler;
        private RuinProximityHandler ruinProximityHandler;
        private ICoreServerAPI sapi;
        /// <summary>
        /// Each key is the name the data is stored under in the save. Renaming one leaves data
        /// saved under the old name unread. All keys share the "rentevo:" prefix, which
        /// matches MOD_ID.
        /// </summary>
        private const string SCROLL_UNIQUENESS_SAVEKEY = "rentevo:scroll-uniqueness";
        private const string CLUE_PROGRESSION_SAVEKEY = "rentevo:clue-progression";
        private const string CLUE_COOLDOWN_SAVEKEY = "rentevo:clue-acquisition-cooldown";
        private const string LEYLINE_COOLDOWN_SAVEKEY = "rentevo:leyline-cooldown";
        private const string ZONE_REMINDER_SAVEKEY = "rentevo:zone-reminders";
        private const string SHIP_POSITION_INDEX_SAVEKEY = "rentevo:ship-position-index";
        private const string SHIP_FLUID_RESTORE_QUEUE_SAVEKEY = "rentevo:ship-fluid-restore-queue";
        /// <summary>
        /// Each version pairs by name with one save key above, and all are currently 1.
        /// </summary>
        private const int SCROLL_UNIQUENESS_SCHEMA_VERSION = 1;
        private const int CLUE_PROGRESSION_SCHEMA_VERSION = 1;
        private const int CLUE_COOLDOWN_SCHEMA_VERSION = 1;
        private const int LEYLINE_COOLDOWN_SCHEMA_VERSION = 1;
        private const int ZONE_REMINDER_SCHEMA_VERSION = 1;
        private const int SHIP_POSITION_INDEX_SCHEMA_VERSION = 1;
        private const int SHIP_FLUID_RESTORE_QUEUE_SCHEMA_VERSION = 1;

        private HudRitualAltar hudRitualAltar;
        private HudSanctificationRitual hudSanctificationRitual;
        private HudBoatBlockGrace hudBoatBlockGrace;
        private HudOarRowing hudOarRowing;
        private HudWheelRudder hudWheelRudder;
        private HudBlackoutOverlay hudBlackoutOverlay;
        private HudWardZoneOverlay hudWardZoneOverlay;
        private HudTotemBuffBar hudTotemBuffBar;
        private HudGrimoireIcon hudGrimoireIcon;
        /// <summary>
        /// Both flags start false, so until one is set the matching first sync is still
        /// outstanding.
        /// </summary>
        private bool _clueInitialSyncDone;
        private bool _idolInitialSyncDone;

        private GreenFlashRenderer greenFlashVfx;

        private LeylineFogRenderer leylineFogVfx;
        private LeylineAuroraRenderer leylineAuroraVfx;
        private ConstellationSkyRenderer constellationSky;
        private AstralGuideFx astralGuideVfx;
        private CloudMelter cloudMelter;
        private Shipwright.ShipMapHealSystem shipMapHeal;
        private AstralWitnessFx astralWitnessFx;
        private AstralAnswerDeliverer astralAnswerDeliverer;
        private AstralWitnessStore astralWitnessStore;
        private AstralTriggerHost astralTriggerHost;
        /// <summary>
        /// Setting false explicitly matches the default a bool field would get anyway.
        /// </summary>
        private bool saveGameLoadedCompleted = false;

        // Diagnostics: doBreak probe exceptions observed so far.
        public long Diag_DidBreakProbeThrows;

        // Diagnostics: entity-death probe exceptions observed so far.
        public long Diag_EntityDeathProbeThrows;

        // Diagnostics: ItemCollectedClueHandler exceptions observed so far.
        public long Diag_ItemCollectedThrows;

        // Diagnostics: BoatBlockGraceScanner exceptions observed so far.
        public long Diag_BoatGraceThrows;

        internal Shipwright.ShipyardReadinessMonitor ShipyardReadiness;
        internal Shipwright.ShipyardSurveyService ShipyardSurvey;
        internal Systems.ClueSurveyService ClueSurvey;
        public long Diag_NearMissRegistrations;
        /// <summary>
        /// Fraction of a day: 0.7083333 is 17/24, which on a 24-hour clock falls at 17:00.
        /// </summary>
        internal const float EveningStartFraction = 0.7083333f;

        /// <summary>
        /// 0.9583333 is 23/24, or 23:00. With the start value this gives a span of 6/24, a quarter
        /// of the day.
        /// </summary>
        internal const float EveningEndFraction = 0.9583333f;
    }
}
