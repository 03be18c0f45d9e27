/*
 * Holds one object for every particle effect class that the code refers to, as public fields that
 * callers read by name. The empty constructor leaves every reference field null, so
 * InitEntityParticles must run before any effect field is read. That method builds a new object
 * for every field and sets oneSecAccum back to 0. Many fields share a class, such as the
 * spell-effect ring, point, area and burst classes, but each field gets its own object, so
 * changing one field's object never changes another's. A block of private float counters sits
 * beside the effects, and oneSecAccum is the only one of them that initialization resets.
 */
using rustboundmagic.src.client;
using rustboundmagic.src.client.particle.block.magicstation;
using rustboundmagic.src.client.particle.block.utility;
using rustboundmagic.src.client.particle.spelleffect;
using rustboundmagic.src.client.particle.spelleffect.buff;
using rustboundmagic.src.client.particle.spellcasting.innate;
using rustboundmagic.src.client.particle.spelleffect.toolresonator;
using rustboundmagic.src.client.particle.spelleffect.world;
using Vintagestory.API.Common;

namespace rustboundmagic.src.common.particle
{
    public partial class ParticleSystemRM
    {
        /// <summary>
        /// Null until InitEntityParticles assigns it, like every other effect field here. Callers
        /// that read it earlier, for example between construction and initialization, get a null
        /// reference.
        /// </summary>
        public WaterSplashParticles SplashParticleProps;

        

        /// <summary>
        /// The two area effects here are built at the top of InitEntityParticles, ahead of the
        /// ritual region, and no other field in this class depends on them.
        /// </summary>
        public ParticleRustCrystalConversionArea particleRustCrystalConversionArea;
        public ParticleRiftbloomFastGrowingArea particleRiftbloomFastGrowingArea;



        /// <summary>
        /// Both fields share the ritual ring class, but InitEntityParticles calls new for each one.
        /// They are therefore two distinct objects, and any setting applied to the Type1 instance
        /// does not carry over to the Type2 instance.
        /// </summary>
        public ParticleSpellEffectRitualCustomRing ParticleSpellEffectRitualCustomRing_SolidRing1Type1;
        public ParticleSpellEffectRitualCustomRing ParticleSpellEffectRitualCustomRing_SolidRing1Type2;

        






        /// <summary>
        /// The three workbench fields have separate classes rather than one shared class. Each is
        /// therefore replaced on its own line during initialization, and adding a fourth variant
        /// needs both a field and a matching assignment.
        /// </summary>
        public ParticleThaumicWorkbenchAreaNeutral particleThaumicWorkbenchAreaNeutral;
        public ParticleThaumicWorkbenchAreaLight particleThaumicWorkbenchAreaLight;
        public ParticleThaumicWorkbenchAreaDark particleThaumicWorkbenchAreaDark;

        /// <summary>
        /// Every field from here to particleMagicBridgeArea is assigned inside the rituals region
        /// of InitEntityParticles. That region follows the declaration order closely, which makes a
        /// missing assignment easy to spot when fields are added.
        /// </summary>
        public ParticleRitualAltarArea particleRitualAltarArea;
        public ParticleOculusPedestalBurst particleOculusPedestalBurst;
        public ParticleOculusPortalCreationBurst particleOculusPortalCreationBurst;
       
        /// <summary>
        /// The three nexus processing fields follow the same pattern as the workbench fields: one
        /// class per variant, each created with its own new call.
        /// </summary>
        public ParticleOculusPortalArea particleOculusPortalArea;
        public ParticleNexusNeutralProcessing particleNexusNeutralProcessing;
        public ParticleNexusLightProcessing particleNexusLightProcessing;
        public ParticleNexusDarkProcessing particleNexusDarkProcessing;


        /// <summary>
        /// Created in the rituals region right after the processing variants. It is an independent
        /// object and is not built from them.
        /// </summary>
        public ParticleNexusOnArea particleNexusOnArea;

        /// <summary>
        /// Both of these are created in one step each with no arguments. Nothing in this class sets
        /// any property on them after construction.
        /// </summary>
        public ParticleManastreamGeneratorArea particleManastreamGeneratorArea;
        public ParticleStabilityStabilizerArea particleStabilityStabilizerArea;

        /// <summary>
        /// Burst and ready effects are declared beside area effects but are built the same way.
        /// Holding one instance per field means repeated use goes through the same object rather
        /// than a new one each time.
        /// </summary>
        public ParticleSpellforgeBurst particleSpellforgeBurst;
        public ParticleSanctumUpgradeReady particleSanctumUpgradeReady;

        /// <summary>
        /// Initialized as a pair in the rituals region, with the duplication area effect first and
        /// the weaver effect second.
        /// </summary>
        public ParticlePrismOfDuplicationArea particlePrismOfDuplicationArea;
        public ParticleRiftWeaverReady particleRiftWeaverReady;

        /// <summary>
        /// The two numbered matrix areas are separate classes, unlike the Type1 and Type2
        /// spell-effect fields that share a class. Together with the burst below they make up three
        /// independent objects.
        /// </summary>
        public ParticleBotanicalMatrix1Area particleBotanicalMatrix1Area;
        public ParticleBotanicalMatrix2Area particleBotanicalMatrix2Area;
        public ParticleBotanicalMatrixBurst particleBotanicalMatrixBurst;


        /// <summary>
        /// Both are created near the end of the rituals region, just before
        /// particleMagicBridgeArea.
        /// </summary>
        public ParticleEssenceNexusBurst particleEssenceNexusBurst;
        public ParticleMagicWardArea particleMagicWardArea;


        /// <summary>
        /// The last field assigned inside the rituals region of InitEntityParticles.
        /// </summary>
        public ParticleMagicBridgeArea particleMagicBridgeArea;






        /// <summary>
        /// Assigned in the items region, two ring objects followed by one burst object, each of its
        /// own class.
        /// </summary>
        public ParticleItemInertRing1 particleItemInertRing1;
        public ParticleItemInertRing2 particleItemInertRing2;
        public ParticleItemInertBurst particleItemInertBurst;


        /// <summary>
        /// The connect, disconnect and viewer groups each have six fields: one area, four numbered
        /// rings and one burst, and every field has its own class. InitEntityParticles assigns them
        /// in the same order, group by group, so a new ring level needs a field and an assignment
        /// in matching places.
        /// </summary>
        public ParticleSpellEffectToolResonatorConnectArea particleSpellEffectToolResonatorConnectArea;
        public ParticleSpellEffectToolResonatorConnectRing1 particleSpellEffectToolResonatorConnectRing1;
        public ParticleSpellEffectToolResonatorConnectRing2 particleSpellEffectToolResonatorConnectRing2;
        public ParticleSpellEffectToolResonatorConnectRing3 particleSpellEffectToolResonatorConnectRing3;
        public ParticleSpellEffectToolResonatorConnectRing4 particleSpellEffectToolResonatorConnectRing4;
        public ParticleSpellEffectToolResonatorConnectBurst particleSpellEffectToolResonatorConnectBurst;

        /// <summary>
        /// The disconnect group mirrors the connect group one to one. If one group changes shape,
        /// the other has to change the same way to keep them matching.
        /// </summary>
        public ParticleSpellEffectToolResonatorDisconnectArea particleSpellEffectToolResonatorDisconnectArea;
        public ParticleSpellEffectToolResonatorDisconnectRing1 particleSpellEffectToolResonatorDisconnectRing1;
        public ParticleSpellEffectToolResonatorDisconnectRing2 particleSpellEffectToolResonatorDisconnectRing2;
        public ParticleSpellEffectToolResonatorDisconnectRing3 particleSpellEffectToolResonatorDisconnectRing3;
        public ParticleSpellEffectToolResonatorDisconnectRing4 particleSpellEffectToolResonatorDisconnectRing4;
        public ParticleSpellEffectToolResonatorDisconnectBurst particleSpellEffectToolResonatorDisconnectBurst;

        /// <summary>
        /// The viewer group completes the set of three tool groups and is the last part of the
        /// spell effects utility region.
        /// </summary>
        public ParticleSpellEffectToolResonatorViewerArea particleSpellEffectToolResonatorViewerArea;
        public ParticleSpellEffectToolResonatorViewerRing1 particleSpellEffectToolResonatorViewerRing1;
        public ParticleSpellEffectToolResonatorViewerRing2 particleSpellEffectToolResonatorViewerRing2;
        public ParticleSpellEffectToolResonatorViewerRing3 particleSpellEffectToolResonatorViewerRing3;
        public ParticleSpellEffectToolResonatorViewerRing4 particleSpellEffectToolResonatorViewerRing4;
        public ParticleSpellEffectToolResonatorViewerBurst particleSpellEffectToolResonatorViewerBurst;




        /// <summary>
        /// Both world effects are assigned in their own region, after the utility tool groups and
        /// before the buff spell effects.
        /// </summary>
        public ParticleSpellEffectWorldRustArea particleSpellEffectWorldRustArea;
        public ParticleSpellEffectWorldRustBurst particleSpellEffectWorldRustBurst;






        /// <summary>
        /// Every ring field from here to BottomRingTwinkleType2 is declared as
        /// ParticleSpellEffectCustomRing, and so are the wisp fields. Initialization does not
        /// assign them in declaration order: it groups them by Type1 and then Type2. A field
        /// renamed or added here must also be added to the matching type region of
        /// InitEntityParticles, or it stays null.
        /// </summary>
        public ParticleSpellEffectCustomRing ParticleSpellEffect_SolidRing1Type1;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_SolidRing2Type1;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_SolidRing1Type2;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_SolidRing2Type2;

        public ParticleSpellEffectCustomRing ParticleSpellEffect_RotatingRing1Type1;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_RotatingRing2Type1;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_RotatingRing1Type2;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_RotatingRing2Type2;

        public ParticleSpellEffectCustomRing ParticleSpellEffect_SingleRotatingRing1Type1;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_SingleRotatingRing2Type1;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_SingleRotatingRing1Type2;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_SingleRotatingRing2Type2;

        public ParticleSpellEffectCustomRing ParticleSpellEffect_ReverseRotatingRing1Type1;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_ReverseRotatingRing2Type1;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_ReverseRotatingRing1Type2;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_ReverseRotatingRing2Type2;

        public ParticleSpellEffectCustomRing ParticleSpellEffect_RisingRotatingRing1Type1;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_RisingRotatingRing2Type1;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_RisingRotatingRing1Type2;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_RisingRotatingRing2Type2;

        /// <summary>
        /// Three point fields share ParticleSpellEffectCustomPoint. Unlike the ring fields, which
        /// have two type variants, this group runs to a third variant.
        /// </summary>
        public ParticleSpellEffectCustomPoint ParticleSpellEffect_HandBurstPoint1Type1;
        public ParticleSpellEffectCustomPoint ParticleSpellEffect_HandBurstPoint1Type2;
        public ParticleSpellEffectCustomPoint ParticleSpellEffect_HandBurstPoint1Type3;

        /// <summary>
        /// The wisp fields use the same ring class as the rings above. InitEntityParticles creates
        /// them inside the Type1 and Type2 ring regions, not in a separate region of their own.
        /// </summary>
        public ParticleSpellEffectCustomRing ParticleSpellEffect_AreaOfEffectSuspendedWisps1Type1;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_AreaOfEffectSuspendedWisps2Type1;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_AreaOfEffectSuspendedWisps1Type2;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_AreaOfEffectSuspendedWisps2Type2;

        /// <summary>
        /// Only one twinkle field exists per type, and it is created last in each type region.
        /// </summary>
        public ParticleSpellEffectCustomRing ParticleSpellEffect_BottomRingTwinkleType1;
        public ParticleSpellEffectCustomRing ParticleSpellEffect_BottomRingTwinkleType2;

        /// <summary>
        /// Area and area-down fields come in three type variants, each with its own class.
        /// InitEntityParticles assigns them in the aoe region, with the area fields before the
        /// area-down fields.
        /// </summary>
        public ParticleSpellEffectCustomArea ParticleSpellEffect_AreaOfEffect1Type1;
        public ParticleSpellEffectCustomArea ParticleSpellEffect_AreaOfEffect1Type2;
        public ParticleSpellEffectCustomArea ParticleSpellEffect_AreaOfEffect1Type3;

        public ParticleSpellEffectCustomAreaDown ParticleSpellEffect_AreaOfEffectDown1Type1;
        public ParticleSpellEffectCustomAreaDown ParticleSpellEffect_AreaOfEffectDown1Type2;
        public ParticleSpellEffectCustomAreaDown ParticleSpellEffect_AreaOfEffectDown1Type3;

        /// <summary>
        /// Burst and burst-down fields have two type variants each and are the final fields created
        /// by InitEntityParticles.
        /// </summary>
        public ParticleSpellEffectCustomBurst ParticleSpellEffect_Burst1Type1;
        public ParticleSpellEffectCustomBurst ParticleSpellEffect_Burst1Type2;

        public ParticleSpellEffectCustomBurstDown ParticleSpellEffect_BurstDown1Type1;
        public ParticleSpellEffectCustomBurstDown ParticleSpellEffect_BurstDown1Type2;

        #region counter variables
        /// <summary>
        /// The counters are private auto-properties, so they start at 0f when the object is
        /// constructed. InitEntityParticles does not touch any counter in this list, so the values
        /// they hold carry over when effects are re-initialized.
        /// </summary>
        float counter_Generic { get; set; }
        float counter_SolidRing1Type1 { get; set; }
        float counter_SolidRing2Type1 { get; set; }
        float counter_SolidRing1Type2 { get; set; }
        float counter_SolidRing2Type2 { get; set; }
        float counter_ReverseRotatingRing1Type1 { get; set; }
        float counter_ReverseRotatingRing2Type1 { get; set; }
        float counter_ReverseRotatingRing1Type2 { get; set; }
        float counter_ReverseRotatingRing2Type2 { get; set; }
        float counter_SingleRotatingRing1Type1 { get; set; }
        float counter_SingleRotatingRing1Type2 { get; set; }
        float counter_RotatingRing1Type1 { get; set; }
        float counter_RotatingRing2Type1 { get; set; }
        float counter_RotatingRing1Type2 { get; set; }
        float counter_RotatingRing2Type2 { get; set; }
        float counter_RisingRotatingRing1Type1 { get; set; }
        float counter_RisingRotatingRing2Type1 { get; set; }
        float counter_RisingRotatingRing1Type2 { get; set; }
        float counter_RisingRotatingRing2Type2 { get; set; }
        float counter_AreaOfEffectSuspendedWisps1Type1 { get; set; }
        float counter_AreaOfEffectSuspendedWisps1Type2 { get; set; }
        float counter_BottomRingTwinkleType1 { get; set; }
        float counter_BottomRingTwinkleType2 { get; set; }

        #endregion counter variables
        #region counter controller
        /// <summary>
        /// InitEntityParticles sets this to 0f after it has rebuilt every effect, so each
        /// initialization starts this accumulator from zero.
        /// </summary>
        float oneSecAccum { get; set; }

        /// <summary>
        /// Performs no setup. Until InitEntityParticles is called, every public effect field is
        /// null and every counter, including oneSecAccum, holds its default of 0f.
        /// </summary>
        public ParticleSystemRM()
        {
            
        }
        #endregion counter controller
        #region Particle Initiation

        /// <summary>
        /// Gives every effect field a new, independent instance, replacing whatever the field held
        /// before. Calling it twice discards all state set on the earlier objects, while callers
        /// that kept a reference to an old object still hold that old object. It takes no arguments
        /// and returns nothing.
        /// </summary>
        public void InitEntityParticles()
        {


            // The first field created. It sits outside every region block, next to the two area
            // effects that follow it.
            SplashParticleProps = new WaterSplashParticles();

            particleRustCrystalConversionArea = new ParticleRustCrystalConversionArea();
            particleRiftbloomFastGrowingArea = new ParticleRiftbloomFastGrowingArea();

            #region rituals

            // Two separate new calls are needed here. Assigning one object to both fields would
            // make Type1 and Type2 share all of their state.
            ParticleSpellEffectRitualCustomRing_SolidRing1Type1 = new ParticleSpellEffectRitualCustomRing();
            ParticleSpellEffectRitualCustomRing_SolidRing1Type2 = new ParticleSpellEffectRitualCustomRing();



            // The rituals region builds the block-based effects in almost exactly the order they
            // are declared, from the workbench variants through the magic bridge area.
            particleThaumicWorkbenchAreaNeutral = new ParticleThaumicWorkbenchAreaNeutral();
            particleThaumicWorkbenchAreaLight = new ParticleThaumicWorkbenchAreaLight();
            particleThaumicWorkbenchAreaDark = new ParticleThaumicWorkbenchAreaDark();
            particleRitualAltarArea = new ParticleRitualAltarArea();
            particleOculusPedestalBurst = new ParticleOculusPedestalBurst();
            particleOculusPortalCreationBurst = new ParticleOculusPortalCreationBurst();

            particleOculusPortalArea = new ParticleOculusPortalArea();
            particleNexusNeutralProcessing = new ParticleNexusNeutralProcessing();
            particleNexusLightProcessing = new ParticleNexusLightProcessing();
            particleNexusDarkProcessing = new ParticleNexusDarkProcessing();

            particleNexusOnArea = new ParticleNexusOnArea();

            particleManastreamGeneratorArea = new ParticleManastreamGeneratorArea();
            particleStabilityStabilizerArea = new ParticleStabilityStabilizerArea();
            particleSpellforgeBurst = new ParticleSpellforgeBurst();
            particleSanctumUpgradeReady = new ParticleSanctumUpgradeReady();

            particlePrismOfDuplicationArea = new ParticlePrismOfDuplicationArea();
            particleRiftWeaverReady = new ParticleRiftWeaverReady();

            particleBotanicalMatrix1Area = new ParticleBotanicalMatrix1Area();
            particleBotanicalMatrix2Area = new ParticleBotanicalMatrix2Area();
            particleBotanicalMatrixBurst = new ParticleBotanicalMatrixBurst();


            particleEssenceNexusBurst = new ParticleEssenceNexusBurst();
            particleMagicWardArea = new ParticleMagicWardArea();
            particleMagicBridgeArea = new ParticleMagicBridgeArea();






            #endregion
            
            #region items
            // The items region holds only these three assignments.
            particleItemInertRing1 = new ParticleItemInertRing1();
            particleItemInertRing2 = new ParticleItemInertRing2();
            particleItemInertBurst = new ParticleItemInertBurst();

            #endregion
            #region spellcasting
            #region spell effects utility
            // Each of the eighteen tool effect assignments creates an object of a different class.
            // A missed line leaves only that one field null and does not affect the others.
            particleSpellEffectToolResonatorConnectArea = new ParticleSpellEffectToolResonatorConnectArea();
            particleSpellEffectToolResonatorConnectRing1 = new ParticleSpellEffectToolResonatorConnectRing1();
            particleSpellEffectToolResonatorConnectRing2 = new ParticleSpellEffectToolResonatorConnectRing2();
            particleSpellEffectToolResonatorConnectRing3 = new ParticleSpellEffectToolResonatorConnectRing3();
            particleSpellEffectToolResonatorConnectRing4 = new ParticleSpellEffectToolResonatorConnectRing4();
            particleSpellEffectToolResonatorConnectBurst = new ParticleSpellEffectToolResonatorConnectBurst();

            particleSpellEffectToolResonatorDisconnectArea = new ParticleSpellEffectToolResonatorDisconnectArea();
            particleSpellEffectToolResonatorDisconnectRing1 = new ParticleSpellEffectToolResonatorDisconnectRing1();
            particleSpellEffectToolResonatorDisconnectRing2 = new ParticleSpellEffectToolResonatorDisconnectRing2();
            particleSpellEffectToolResonatorDisconnectRing3 = new ParticleSpellEffectToolResonatorDisconnectRing3();
            particleSpellEffectToolResonatorDisconnectRing4 = new ParticleSpellEffectToolResonatorDisconnectRing4();
            particleSpellEffectToolResonatorDisconnectBurst = new ParticleSpellEffectToolResonatorDisconnectBurst();


            particleSpellEffectToolResonatorViewerArea = new ParticleSpellEffectToolResonatorViewerArea();
            particleSpellEffectToolResonatorViewerRing1 = new ParticleSpellEffectToolResonatorViewerRing1();
            particleSpellEffectToolResonatorViewerRing2 = new ParticleSpellEffectToolResonatorViewerRing2();
            particleSpellEffectToolResonatorViewerRing3 = new ParticleSpellEffectToolResonatorViewerRing3();
            particleSpellEffectToolResonatorViewerRing4 = new ParticleSpellEffectToolResonatorViewerRing4();
            particleSpellEffectToolResonatorViewerBurst = new ParticleSpellEffectToolResonatorViewerBurst();
            #endregion
            #region world spell effects
            // Both world spell effect objects are created here, before any buff spell effect.
            particleSpellEffectWorldRustArea = new ParticleSpellEffectWorldRustArea();
            particleSpellEffectWorldRustBurst = new ParticleSpellEffectWorldRustBurst();
            #endregion
            #region buff spelleffect
            #region rings
            #region type 1

            // The Type1 ring region creates the solid, rotating, single, reverse and rising ring
            // pairs, then the two wisp fields and one twinkle field. Every one of these is a
            // separate ParticleSpellEffectCustomRing object.
            ParticleSpellEffect_SolidRing1Type1 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_SolidRing2Type1 = new ParticleSpellEffectCustomRing();

            ParticleSpellEffect_RotatingRing1Type1 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_RotatingRing2Type1 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_SingleRotatingRing1Type1 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_SingleRotatingRing2Type1 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_ReverseRotatingRing1Type1 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_ReverseRotatingRing2Type1 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_RisingRotatingRing1Type1 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_RisingRotatingRing2Type1 = new ParticleSpellEffectCustomRing();

            ParticleSpellEffect_AreaOfEffectSuspendedWisps1Type1 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_AreaOfEffectSuspendedWisps2Type1 = new ParticleSpellEffectCustomRing();

            ParticleSpellEffect_BottomRingTwinkleType1 = new ParticleSpellEffectCustomRing();
            #endregion
            #region type 2

            // The Type2 region repeats the Type1 field list line for line, so the two type
            // variants have matching sets of separately constructed objects.
            ParticleSpellEffect_SolidRing1Type2 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_SolidRing2Type2 = new ParticleSpellEffectCustomRing();

            ParticleSpellEffect_RotatingRing1Type2 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_RotatingRing2Type2 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_SingleRotatingRing1Type2 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_SingleRotatingRing2Type2 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_ReverseRotatingRing1Type2 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_ReverseRotatingRing2Type2 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_RisingRotatingRing1Type2 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_RisingRotatingRing2Type2 = new ParticleSpellEffectCustomRing();

            ParticleSpellEffect_AreaOfEffectSuspendedWisps1Type2 = new ParticleSpellEffectCustomRing();
            ParticleSpellEffect_AreaOfEffectSuspendedWisps2Type2 = new ParticleSpellEffectCustomRing();

            ParticleSpellEffect_BottomRingTwinkleType2 = new ParticleSpellEffectCustomRing();
            #endregion
            #endregion
            #region points
            // A fresh point object for each of the three variants.
            ParticleSpellEffect_HandBurstPoint1Type1 = new ParticleSpellEffectCustomPoint();
            ParticleSpellEffect_HandBurstPoint1Type2 = new ParticleSpellEffectCustomPoint();
            ParticleSpellEffect_HandBurstPoint1Type3 = new ParticleSpellEffectCustomPoint();
            #endregion
            #region aoe
            #region area
            // Both aoe regions give each of the three type variants its own object of that
            // region's class.
            ParticleSpellEffect_AreaOfEffect1Type1 = new ParticleSpellEffectCustomArea();
            ParticleSpellEffect_AreaOfEffect1Type2 = new ParticleSpellEffectCustomArea();
            ParticleSpellEffect_AreaOfEffect1Type3 = new ParticleSpellEffectCustomArea();

            #endregion
            #region areadown
            // The area-down variants are built right after the plain area variants and with the
            // same count, three.
            ParticleSpellEffect_AreaOfEffectDown1Type1 = new ParticleSpellEffectCustomAreaDown();
            ParticleSpellEffect_AreaOfEffectDown1Type2 = new ParticleSpellEffectCustomAreaDown();
            ParticleSpellEffect_AreaOfEffectDown1Type3 = new ParticleSpellEffectCustomAreaDown();
            #endregion
            #endregion
            #region bursts
            #region burst
            // The plain bursts are created before the burst-down variants, with two objects in
            // each group.
            ParticleSpellEffect_Burst1Type1 = new ParticleSpellEffectCustomBurst();
            ParticleSpellEffect_Burst1Type2 = new ParticleSpellEffectCustomBurst();
            #endregion
            #region burstdown
            // These are the final effect assignments. By this point every public effect field
            // declared in this class holds a non-null object.
            ParticleSpellEffect_BurstDown1Type1 = new ParticleSpellEffectCustomBurstDown();
            ParticleSpellEffect_BurstDown1Type2 = new ParticleSpellEffectCustomBurstDown();
            #endregion
            #endregion
            #endregion  

            #endregion







            // This reset runs only after every effect has been built, and it is the only counter
            // that this method assigns.
            oneSecAccum = 0f;
        }

        #endregion Particle Initiation
    }
}
