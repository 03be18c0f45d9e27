using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using GardaRio.Config;
using GardaRio.Gui;
using GardaRio.Helpers;
using GardaRio.Inventory;
using GardaRio.Networking;
using GardaRio.Renderers;

namespace GardaRio.BlockEntities
{
    /// <summary>
    /// Canning pot block entity.
    /// Holds 6 slots: 4 jar slots, 1 water container, 1 fuel.
    /// Has fuel/temperature system: combustible fuel burns to heat the pot.
    /// Cooks jar contents at >= 120°C for 90 seconds using water portions.
    /// </summary>
    public class BlockEntityCanningPot : BlockEntityContainer, IHeatSource
    {
        #region Constants

        private const float MinTempToCook = 120f;
        private const float CookSecondsRequired = 90f;
        private const float LitresPerJar = 1f;
        private const float AmbientTemperature = 20f;
        private const float JarOutputTemperature = 300f;
        private const float JarCooldownSpeed = 30f;       // °C/sec for jar cooldown via ApplyHeatToOutput
        private const float PotCoolingDivisor = 200f;      // Factor for pot cooldown speed (higher = slower cooldown)
        private const float ProgressSendInterval = 0.25f;  // Seconds between periodic progress packets
        private float progressSendAccum = 0f;
        private static readonly int[] JarSlotIndices = { 2, 3, 4, 5 };

        private static readonly AnimationMetaData LidAnimMeta = new AnimationMetaData
        {
            Code = "lidmovement",
            Animation = "lidmovement",
            AnimationSpeed = 0.8f,
            EaseInSpeed = 999f,
            EaseOutSpeed = 4f
        };

        #endregion

        #region Fields

        public float FurnaceTemperature = AmbientTemperature;

        private InventoryCanningPot inv = null!;
        private float maxTemperature;
        private float fuelBurnTime;
        private float maxFuelBurnTime;
        private float cookTime;
        private bool isLit;

        // Reused list of jar slots eligible for cooking this tick
        private readonly List<int> eligibleSlotsCache = new List<int>(4);

        // Tick listener (cleaned up on block removal)
        private long tickListenerId;

        // Client-side animation and rendering systems
        private CanningPotRenderer? renderer;
        private BEBehaviorAnimatable? animBehavior;
        private ILoadedSound? cookingSound;
        private ILoadedSound? fireplaceSound;

        /// <summary>
        /// Client-side point light emitted while the pot is lit.
        /// </summary>
        private IPointLight? potPointLight;
        private bool potPointLightAdded;
        private long lightTickId;
        private float lightRefreshAccum;
        private const float LightRefreshInterval = 0.5f;

        private class PotPointLight : IPointLight
        {
            public Vec3f? Color { get; set; }
            public Vec3d? Pos { get; set; }
        }

        #endregion

        #region Properties

        public override InventoryBase Inventory => inv;

        public override string InventoryClassName => "canningpot";

        /// <summary>
        /// Returns true if the pot has fuel lit and burning.
        /// </summary>
        public bool IsLit => isLit;

        /// <summary>
        /// Client-side pot temperature (updated from progress packets).
        /// </summary>
        public float ClientTemperature { get; set; } = AmbientTemperature;

        /// <summary>
        /// Client-side: Cooking progress from 0 to 1.
        /// </summary>
        public float ClientCookProgress { get; set; }

        /// <summary>
        /// Client-side: True if pot cooking is active.
        /// </summary>
        public bool ClientIsCooking { get; set; }

        /// <summary>
        /// Client-side: True if the pot fuel is currently lit/burning.
        /// </summary>
        public bool ClientIsLit { get; set; }

        /// <summary>
        /// Client-side: Remaining burn progress of the current fuel item, from 0 to 1.
        /// </summary>
        public float ClientFuelBurnProgress { get; set; }

        /// <summary>
        /// Client-side water litres.
        /// </summary>
        public float ClientWaterLitres { get; set; }

        /// <summary>
        /// Client-side water litres required.
        /// </summary>
        public float ClientWaterLitresRequired { get; set; }

        /// <summary>
        /// True if the pot is lit and fuel is currently burning.
        /// </summary>
        public bool IsBurning => isLit && fuelBurnTime > 0f;

        #endregion

        #region Client Lighting

        /// <summary>
        /// Client-side: Upserts or removes the pot point light based on lit state.
        /// </summary>
        private void UpdatePointLight(ICoreClientAPI capi, bool forceRefresh = false)
        {
            if (capi == null || Pos == null)
            {
                return;
            }

            if (isLit)
            {
                // The forced refresh removes the light and adds it again, because a position or
                // state change may otherwise not reach the renderer. OnLightClientTick does this
                // every 0.5 s.
                if (forceRefresh && potPointLightAdded && potPointLight != null)
                {
                    capi.Render.RemovePointLight(potPointLight);
                    potPointLightAdded = false;
                }

                if (potPointLight == null)
                {
                    potPointLight = new PotPointLight
                    {
                        Color = new Vec3f(0.3f, 0.7f, 1.15f),
                        Pos = Pos.ToVec3d().Add(0.5, 0.18, 0.5)
                    };
                }
                else
                {
                    ((PotPointLight)potPointLight).Pos = Pos.ToVec3d().Add(0.5, 0.18, 0.5);
                }

                if (!potPointLightAdded)
                {
                    capi.Render.AddPointLight(potPointLight);
                    potPointLightAdded = true;
                }
            }
            else if (potPointLightAdded && potPointLight != null)
            {
                capi.Render.RemovePointLight(potPointLight);
                potPointLightAdded = false;
            }
        }

        /// <summary>
        /// Client-side: Periodically refreshes the point light.
        /// </summary>
        private void OnLightClientTick(float dt)
        {
            if (Api?.Side != EnumAppSide.Client || Api is not ICoreClientAPI capi)
            {
                return;
            }

            lightRefreshAccum += dt;
            // The tick runs every 50 ms, but the light is only rebuilt every 0.5 s, which is one
            // in ten ticks.
            if (lightRefreshAccum < LightRefreshInterval)
            {
                return;
            }
            lightRefreshAccum = 0f;
            UpdatePointLight(capi, forceRefresh: true);
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Creates the inventory with 6 slots if it doesn't exist yet.
        /// Uses placeholder ID; LateInitialize renames it with block position.
        /// </summary>
        private void EnsureInventory(ICoreAPI api)
        {
            if (inv != null) return;

            inv = new InventoryCanningPot(
                "gardario:canningpot-temp",
                api
            );
            inv.SlotModified += OnSlotModified;
            if (Pos != null) inv.Pos = Pos;
        }

        /// <summary>
        /// This handler is removed in Cleanup. Because EnsureInventory skips creation when inv
        /// already exists, it is attached only once.
        /// </summary>
        private void OnSlotModified(int slotId)
        {
            // Server persists via MarkDirty; client uses BlockEntityPacket
            MarkDirty(Api?.Side == EnumAppSide.Server);
        }

        /// <summary>
        /// Block entity initialization.
        /// Calls base.Initialize() first, then initializes the inventory with a unique per-block ID.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            // The inventory has to exist and have its position before base.Initialize, which works
            // with Inventory. The real per-block ID is only set afterwards, through
            // LateInitialize.
            EnsureInventory(api);
            if (Pos != null)
            {
                inv.Pos = Pos;
            }

            base.Initialize(api);

            inv.LateInitialize(InventoryClassName + "-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);

            // Server: Start server-side tick listener for fuel burn, temperature, and cooking progress
            if (api.Side == EnumAppSide.Server && tickListenerId == 0)
            {
                tickListenerId = RegisterGameTickListener(OnServerTick, 50);
            }

            // Client: Initialize renderer and animation system
            if (api.Side == EnumAppSide.Client && api is ICoreClientAPI capi)
            {
                // Create renderer
                renderer = new CanningPotRenderer(capi, Pos, Block);
                capi.Event.RegisterRenderer(renderer, EnumRenderStage.Opaque);

                // Initialize animation behavior and animator
                animBehavior = GetBehavior<BEBehaviorAnimatable>();
                if (animBehavior?.animUtil != null)
                {
                    // Load the full shape (includes lid and animations)
                    AssetLocation shapePath = new AssetLocation("gardario", "shapes/block/machines/canningpot/canningpot-full.json");
                    IAsset? shapeAsset = capi.Assets.TryGet(shapePath);
                    if (shapeAsset != null)
                    {
                        Vintagestory.API.Common.Shape? shape = shapeAsset.ToObject<Vintagestory.API.Common.Shape>();
                        ITexPositionSource? textureSource = capi.Tesselator.GetTextureSource(Block);
                        if (shape != null && textureSource != null)
                        {
                            animBehavior.animUtil.InitializeAnimator(
                                "gardario:canningpot-full",
                                shape,
                                textureSource,
                                Vec3f.Zero
                            );
                        }
                    }
                }

                // Create sound instances (looped, client-managed)
                cookingSound = capi.World.LoadSound(new SoundParams
                {
                    Location = new AssetLocation("gardario", "sounds/blocks/canningpot-cooking"),
                    ShouldLoop = true,
                    Position = Pos.ToVec3f().Add(0.5f, 0.25f, 0.5f),
                    DisposeOnFinish = false,
                    Volume = 0.35f,
                    Range = 8f
                });

                fireplaceSound = capi.World.LoadSound(new SoundParams
                {
                    Location = new AssetLocation("game", "sounds/environment/fireplace"),
                    ShouldLoop = true,
                    Position = Pos.ToVec3f().Add(0.5f, 0.25f, 0.5f),
                    DisposeOnFinish = false,
                    Volume = 0.55f,
                    Range = 8f
                });

                // Initialize point light immediately on client init
                UpdatePointLight(capi, forceRefresh: false);

                // Register short tick so the point light stays synced after block updates.
                if (lightTickId == 0)
                {
                    lightTickId = RegisterGameTickListener(OnLightClientTick, 50);
                }
            }
        }

        #endregion

        #region Client Visuals

        /// <summary>
        /// Client-side: Updates visual and sound state from server-sent progress data.
        /// </summary>
        public void ApplyClientState(float temperature, float cookProgress, bool isCooking, float fuelProgress, float waterLitres, float waterLitresRequired, bool lit)
        {
            bool wasCooking = ClientIsCooking;

            ClientTemperature = temperature;
            ClientCookProgress = GameMath.Clamp(cookProgress, 0f, 1f);
            ClientIsCooking = isCooking;
            ClientIsLit = lit;
            ClientFuelBurnProgress = GameMath.Clamp(fuelProgress, 0, 1f);
            ClientWaterLitres = waterLitres;
            ClientWaterLitresRequired = waterLitresRequired;

            // Animation: start/stop the lid movement animation
            if (animBehavior?.animUtil != null)
            {
                // The lid animation only reacts to a change in cooking state, so repeated progress
                // packets do not restart it.
                if (isCooking && !wasCooking)
                {
                    var anim = LidAnimMeta;
                    animBehavior.animUtil.StartAnimation(anim);
                }
                else if (!isCooking && wasCooking)
                {
                    animBehavior.animUtil.StopAnimation("lidmovement");
                }
            }

            // Cooking sound: start/stop based on cook state
            if (cookingSound != null)
            {
                if (isCooking && !cookingSound.IsPlaying)
                {
                    cookingSound.Start();
                }
                else if (!isCooking && cookingSound.IsPlaying)
                {
                    cookingSound.Stop();
                }
            }
            UpdateFireplaceSound(lit, isCooking);
        }

        /// <summary>
        /// Client-side: Updates the fireplace burn sound based on lit state and cooking state.
        /// Volume ducks to background level while cooking.
        /// </summary>
        private void UpdateFireplaceSound(bool lit, bool cooking)
        {
            if (fireplaceSound == null)
            {
                return;
            }

            if (lit)
            {
                // The fire volume is set on every update, so it follows the cooking state even
                // while the sound is already playing.
                fireplaceSound.SetVolume(cooking ? 0.1f : 0.35f);
                if (!fireplaceSound.IsPlaying)
                {
                    fireplaceSound.Start();
                }
            }
            else if (fireplaceSound.IsPlaying)
            {
                fireplaceSound.Stop();
            }
        }

        /// <summary>
        /// Server-side: Lights the pot fuel.
        /// </summary>
        public void IgniteFuel()
        {
            isLit = true;
            MarkDirty(true);
        }

        #endregion

        #region Server Tick (Fuel Burn + Temperature + Cooking)

        /// <summary>
        /// Server-side: Main game tick loop.
        /// Handles fuel burn countdown, furnace temperature, and cooking progress.
        /// </summary>
        private void OnServerTick(float dt)
        {
            if (Api?.Side != EnumAppSide.Server) return;

            bool fuelChanged = false;
            eligibleSlotsCache.Clear();

            // === FUEL BURN AND TEMPERATURE SYSTEM ===
            if (isLit)
            {
                // Fuel burning countdown (real-time seconds for immediate responsiveness)
                if (fuelBurnTime > 0)
                {
                    fuelBurnTime -= dt;
                    if (fuelBurnTime <= 0f)
                    {
                        fuelBurnTime = 0;
                    }
                    fuelChanged = true;
                }

                // Consume new fuel item if current fuel is finished
                if (fuelBurnTime <= 0 && !inv[0].Empty)
                {
                    ItemStack? fuelStack = inv[0].Itemstack;
                    CombustibleProperties? combustProps = fuelStack?.Collectible?.CombustibleProps;

                    if (combustProps != null && combustProps.BurnDuration > 0 && combustProps.BurnTemperature > 0)
                    {
                        maxFuelBurnTime = combustProps.BurnDuration;
                        fuelBurnTime = maxFuelBurnTime;
                        maxTemperature = combustProps.BurnTemperature;
                        inv[0].TakeOut(1);
                        inv[0].MarkDirty();
                        fuelChanged = true;
                    }
                }

                // All fuel consumed → extinguish
                if (fuelBurnTime <= 0f && inv[0].Empty)
                {
                    isLit = false;
                    fuelChanged = true;
                }

                // Gradually increase furnace temperature toward burn target (capped at 1200°C)
                if (fuelBurnTime > 0f)
                {
                    float burnTarget = Math.Min(maxTemperature, 1200f);
                    if (FurnaceTemperature < burnTarget)
                    {
                        // Heating closes a share of the gap to the burn target each second, at
                        // least 1°C per second. JarCooldownSpeed (30) sets the share here too, so
                        // changing the jar cooldown also changes how fast the pot heats. Example:
                        // pot at 20°C with a 1000°C target gives max(1, 980/30) ≈ 32.7°C/s, so a
                        // 50 ms tick adds about 1.63°C.
                        float increaseAmount = Math.Max(1f, (burnTarget - FurnaceTemperature) / JarCooldownSpeed) * dt;
                        FurnaceTemperature = Math.Min(FurnaceTemperature + increaseAmount, burnTarget);
                        fuelChanged = true; // Temperature changed — needs reliable packet delivery
                    }
                }
                else
                {
                    // No fuel burning—gradually cool toward ambient
                    if (FurnaceTemperature > AmbientTemperature)
                    {
                        // Cooling drops a 1/200 share of the gap above ambient each second, with a
                        // floor of 0.5°C per second. The floor lets the pot actually reach 20°C
                        // instead of only approaching it. Example: 220°C gives max(0.5, 200/200) =
                        // 1°C/s, and 60°C gives max(0.5, 0.2) = 0.5°C/s.
                        float drop = Math.Max(0.5f, (FurnaceTemperature - AmbientTemperature) / PotCoolingDivisor) * dt;
                        FurnaceTemperature = Math.Max(FurnaceTemperature - drop, AmbientTemperature);
                        fuelChanged = true; // Temperature changed — needs reliable packet delivery
                    }
                }

                // === COOKING AND PERSERVATION SYSTEM (only when lit) ===
                var eligible = GetEligibleJarSlots();
                eligibleSlotsCache.AddRange(eligible);

                // The check and the timer run together for every eligible jar. Adding a jar or
                // taking too much water mid-cycle makes the condition fail, and the whole timer
                // then resets to zero.
                if (FurnaceTemperature >= MinTempToCook && eligibleSlotsCache.Count > 0 && HasSufficientWater(eligibleSlotsCache.Count))
                {
                    cookTime += dt;
                    if (cookTime >= CookSecondsRequired)
                    {
                        int processed = 0;
                        // Water is charged only for the jars that actually converted. A jar whose
                        // preserved block is not registered stays sealed and costs nothing.
                        foreach (int slotIdx in eligibleSlotsCache)
                        {
                            if (TryPreserveJar(slotIdx))
                            {
                                processed++;
                            }
                        }
                        if (processed > 0)
                        {
                            ConsumeWater(processed);
                            fuelChanged = true; // Jars/water changed — needs reliable packet delivery
                        }
                        // The timer resets even when no jar converted, so a failed cycle starts
                        // over from zero rather than retrying every tick.
                        cookTime = 0;
                    }
                }
                else if (cookTime > 0)
                {
                    cookTime = 0;
                    fuelChanged = true; // Cook time reset — needs reliable packet delivery
                }

                // Drive jar temperature while lit:
                // - Cooking jars track pot temp and advance their timers
                // - Non-cooking jars drive toward pot temp via ApplyHeatToOutput
                HeatableContainerHelper.HeatJarsWhileCooking(inv, JarSlotIndices,
                    Api.World, FurnaceTemperature, JarOutputTemperature, JarCooldownSpeed, dt);
                HeatableContainerHelper.KeepHot(inv, JarSlotIndices,
                    Api.World, FurnaceTemperature, JarCooldownSpeed, JarOutputTemperature);
            }
            else
            {
                // Not lit → gradually cool furnace to ambient
                if (FurnaceTemperature > AmbientTemperature)
                {
                    float drop = Math.Max(0.5f, (FurnaceTemperature - AmbientTemperature) / PotCoolingDivisor) * dt;
                    FurnaceTemperature = Math.Max(FurnaceTemperature - drop, AmbientTemperature);
                    fuelChanged = true; // Temperature changed — needs reliable packet delivery
                }

                // Cooking cannot proceed without lit fuel
                if (cookTime > 0f)
                {
                    cookTime = 0f;
                    fuelChanged = true; // Cook time reset — needs reliable packet delivery
                }
            }

            // === SEND PROGRESS TO CLIENTS ===
            // State changes are sent immediately; otherwise progress is sent periodically.
            // When nothing is happening at all (unlit + cold + not cooking), skip periodic packets to save bandwidth.
            bool idleSkip = !isLit && FurnaceTemperature <= AmbientTemperature + 0.5f && cookTime <= 0f;
            progressSendAccum += dt;
            // State changes go out at once and are persisted with MarkDirty(true). Otherwise the
            // accumulator limits packets to one every 0.25 s.
            if (fuelChanged || (!idleSkip && progressSendAccum >= ProgressSendInterval))
            {
                progressSendAccum = 0f;
                SendProgress(eligibleSlotsCache);
                if (fuelChanged)
                {
                    MarkDirty(true);
                }
            }
        }

        // Multi-jar cooking: each eligible jar holds its own contents independently (not shared).
        // Water is scaled by the number of jars to preserve individual per-jar costs.

        /// <summary>
        /// Gets indices of jar slots containing eligible cooking recipe jars.
        /// </summary>
        private List<int> GetEligibleJarSlots()
        {
            var result = new List<int>();

            for (int i = 2; i <= 5; i++)
            {
                ItemStack? slotStack = inv[i]?.Itemstack;
                if (slotStack == null) continue;

                AssetLocation? code = slotStack.Collectible?.Code;
                if (code?.Domain != "gardario") continue;

                // A jar is eligible only if it is sealed and carries a recipeCode, a positive
                // quantityServings and a contents tree. The same suffixes decide the target block
                // in TryPreserveJar, so the two lists must stay matched.
                bool isSealed = code.Path.EndsWith("-woodsealed") || code.Path.EndsWith("-metalsealed");
                if (!isSealed) continue;

                string? recipeCode = slotStack.Attributes?.GetString("recipeCode");
                float qty = slotStack.Attributes?.GetFloat("quantityServings", 0) ?? 0;
                var contents = slotStack.Attributes?["contents"] as ITreeAttribute;

                if (!string.IsNullOrEmpty(recipeCode) && qty > 0 && contents != null)
                {
                    result.Add(i);
                }
            }

            return result;
        }

        /// <summary>
        /// Checks if water slot has enough for N jars.
        /// </summary>
        private bool HasSufficientWater(int jarCount)
        {
            ItemStack? waterStack = inv[1]?.Itemstack;
            if (waterStack == null) return false;

            AssetLocation? code = waterStack.Collectible?.Code;
            // Only game:waterportion counts as water. Other liquids in the slot never allow
            // cooking, even if the stack is large.
            if (code?.Domain != "game" || code.Path != "waterportion") return false;

            var containable = BlockLiquidContainerBase.GetContainableProps(waterStack);
            float itemsPerLitre = containable?.ItemsPerLitre ?? 1f;
            // The amount is rounded to whole items per jar. Example: 100 items per litre and 3
            // jars need 300 portion items. Without containable props, one item counts as one
            // litre.
            int requiredItems = (int)Math.Round(itemsPerLitre * LitresPerJar * jarCount);

            return inv[1].StackSize >= requiredItems;
        }

        /// <summary>
        /// Consume water from slot 1 for the given number of jars.
        /// </summary>
        private void ConsumeWater(int count)
        {
            ItemStack? waterStack = inv[1]?.Itemstack;
            if (waterStack == null) return;

            var containable = BlockLiquidContainerBase.GetContainableProps(waterStack);
            float itemsPerLitre = containable?.ItemsPerLitre ?? 1f;
            // This uses the same formula as HasSufficientWater, so a cycle never takes more items
            // than the check required for that jar count.
            int itemsToConsume = (int)Math.Round(itemsPerLitre * LitresPerJar * count);

            inv[1].TakeOut(itemsToConsume);
            inv[1].MarkDirty();
        }

        /// <summary>
        /// Attempt to preserve one jar in the given slot. Returns true on success.
        /// Preserves the jar's current contents.
        /// </summary>
        private bool TryPreserveJar(int slotIdx)
        {
            ItemStack? jarStack = inv[slotIdx]?.Itemstack;
            if (jarStack == null) return false;

            AssetLocation? code = jarStack.Collectible?.Code;
            if (code?.Domain != "gardario") return false;

            string newPath;
            // Only the suffix is swapped and the domain stays gardario. The sealed and preserved
            // block codes therefore have to differ only in this suffix.
            if (code.Path.EndsWith("-woodsealed"))
                newPath = code.Path.Replace("-woodsealed", "-woodpreserved");
            else if (code.Path.EndsWith("-metalsealed"))
                newPath = code.Path.Replace("-metalsealed", "-metalpreserved");
            else
                return false;

            Vintagestory.API.Common.Block? targetBlock = Api.World.GetBlock(new AssetLocation("gardario", newPath));
            if (targetBlock == null) return false;

            ItemStack newJarStack = new ItemStack(targetBlock);
            TreeAttribute? oldAttrs = jarStack.Attributes as TreeAttribute;
            if (oldAttrs != null)
            {
                // The attributes are cloned so the content edits below do not touch the attributes
                // of the old stack.
                newJarStack.Attributes = (TreeAttribute)oldAttrs.Clone();
            }

            // Scale expiry using the preservation multiplier
            float multiplier = newPath.Contains("-metalpreserved")
                ? ModSystemCannedGoodsConfig.MetalLidJarMultiplier
                : ModSystemCannedGoodsConfig.WoodLidJarMultiplier;

            // Scale transition state for each preserved content item.
            if (newJarStack.Attributes["contents"] is TreeAttribute contents)
            {
                // The fresh and transition hours of each content stack are scaled by the lid
                // multiplier. The timestamps are set to now, so time that passed before preserving
                // is not charged against the stretched timings.
                foreach (string key in contents.Keys)
                {
                    if (contents[key] is ItemstackAttribute itemAttr)
                    {
                        ItemStack? itemStack = itemAttr.value;
                        if (itemStack != null)
                        {
                            itemStack.ResolveBlockOrItem(Api.World);
                            if (itemStack.Attributes?["transitionstate"] is ITreeAttribute ts)
                            {
                                FloatArrayAttribute? freshHoursAttr = ts["freshHours"] as FloatArrayAttribute;
                                if (freshHoursAttr?.value != null)
                                {
                                    for (int vi = 0; vi < freshHoursAttr.value.Length; vi++)
                                    {
                                        freshHoursAttr.value[vi] *= multiplier;
                                    }
                                }

                                FloatArrayAttribute? transHoursAttr = ts["transitionHours"] as FloatArrayAttribute;
                                if (transHoursAttr?.value != null)
                                {
                                    for (int vi = 0; vi < transHoursAttr.value.Length; vi++)
                                    {
                                        transHoursAttr.value[vi] *= multiplier;
                                    }
                                }

                                // Reset the transition timestamps to the current time.
                                ts.SetDouble("createdTotalHours", Api.World.Calendar.TotalHours);
                                ts.SetDouble("lastUpdatedTotalHours", Api.World.Calendar.TotalHours);
                            }
                        }
                    }
                }
            }

            // Record when the jar was preserved.
            newJarStack.Attributes.SetDouble("preservedTotalDays", Api.World.Calendar.TotalDays);

            // Build a scaled transition state for the jar.
            // Reads base values from the recipe (avg as baseline) rather than inline items,
            // since inline items may have inflated/stale transition state.
            WriteJarPreservedTransitionState(newJarStack, newPath);

            // The preserved jar leaves the pot hot and cools down over time
            HeatableContainerHelper.ApplyHeatToOutput(Api.World, newJarStack, JarOutputTemperature, JarCooldownSpeed);

            inv[slotIdx].Itemstack = newJarStack;
            inv[slotIdx].MarkDirty();
            return true;
        }

        /// <summary>
        /// Read base perishable timings from the cooking recipe and build a transition state
        /// scaled by the jar's preservation multiplier. Uses recipe avg values rather than
        /// inline items, since inline items may carry inflated/stale transition state.
        /// </summary>
        private void WriteJarPreservedTransitionState(ItemStack jarStack, string newPath)
        {
            // Read base perishable values from the recipe
            string? recipeCode = jarStack.Attributes?.GetString("recipeCode");
            // Recipe averages are preferred. Inline content values were already scaled in the loop
            // above, so reading them here would scale them a second time.
            CookingRecipe? recipe = !string.IsNullOrEmpty(recipeCode)
                ? ApiAdditions.GetCookingRecipe(Api, recipeCode)
                : null;

            float baseFreshHours;
            float baseTransitionHours;

            if (recipe?.PerishableProps != null)
            {
                baseFreshHours = recipe.PerishableProps.FreshHours.avg;
                baseTransitionHours = recipe.PerishableProps.TransitionHours.avg;
            }
            else
            {
                // Fallback: read from inline contents
                float minFreshHours = float.MaxValue;
                TreeAttribute? contents = jarStack.Attributes?["contents"] as TreeAttribute;
                if (contents != null)
                {
                    foreach (string key in contents.Keys)
                    {
                        if (contents[key] is ItemstackAttribute itemAttr)
                        {
                            ITreeAttribute? contentTs = itemAttr.value?.Attributes?["transitionstate"] as ITreeAttribute;
                            if (contentTs != null)
                            {
                                float fh = (contentTs["freshHours"] as FloatArrayAttribute)?.value?[0] ?? -1f;
                                // Values of 720 hours or more, and values not above zero, are
                                // ignored. The smallest remaining content freshness wins. With
                                // nothing usable the base is 168 fresh hours, which gives 24
                                // transition hours (168 / 7).
                                if (fh > 0f && fh < 720f)
                                {
                                    minFreshHours = Math.Min(minFreshHours, fh);
                                }
                            }
                        }
                    }
                }
                baseFreshHours = minFreshHours < float.MaxValue ? minFreshHours : 168f;
                baseTransitionHours = baseFreshHours / 7f;
            }

            float multiplier = newPath.Contains("-metalpreserved")
                ? ModSystemCannedGoodsConfig.MetalLidJarMultiplier
                : ModSystemCannedGoodsConfig.WoodLidJarMultiplier;

            // Example: 168 fresh hours with a multiplier of 4 gives 672 preserved fresh hours and
            // 96 transition hours.
            float preservedFreshHours = baseFreshHours * multiplier;
            float preservedTransHours = baseTransitionHours * multiplier;

            jarStack.Attributes.RemoveAttribute("transitionstate");
            TreeAttribute ts = new TreeAttribute();
            ts["freshHours"] = new FloatArrayAttribute(new float[] { preservedFreshHours });
            ts["transitionHours"] = new FloatArrayAttribute(new float[] { preservedTransHours });
            ts["transitionedHours"] = new FloatArrayAttribute(new float[] { 0f });
            ts.SetDouble("createdTotalHours", Api.World.Calendar.TotalHours);
            ts.SetDouble("lastUpdatedTotalHours", Api.World.Calendar.TotalHours);
            jarStack.Attributes["transitionstate"] = ts;
        }

        /// <summary>
        /// Server-side: Send cooking progress to nearby clients.
        /// </summary>
        private void SendProgress(List<int> eligible)
        {
            if (Api is not ICoreServerAPI sapi || Pos == null) return;
            // The required water is based on the eligible jars. The cache is only filled while
            // lit, so an unlit pot reports 0 litres required.
            float maxLitres = LitresPerJar * eligible.Count;

            NetworkBroadcastHelper.SendToNearbyPlayers(sapi, Pos, new CanningPotProgressPacket
            {
                X = Pos.X, Y = Pos.Y, Z = Pos.Z,
                Temperature = FurnaceTemperature,
                CookProgress = GameMath.Clamp(cookTime / CookSecondsRequired, 0, 1f),
                IsCooking = cookTime > 0,
                FuelBurnProgress = maxFuelBurnTime > 0 ? GameMath.Clamp(fuelBurnTime / maxFuelBurnTime, 0, 1f) : 0,
                WaterLitres = GetWaterLitres(),
                WaterLitresRequired = maxLitres,
                IsLit = isLit
            }, 24f);
        }

        #endregion

        #region Serialization

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetFloat("furnaceTemperature", FurnaceTemperature);
            tree.SetFloat("maxTemperature", maxTemperature);
            tree.SetFloat("fuelBurnTime", fuelBurnTime);
            tree.SetFloat("maxFuelBurnTime", maxFuelBurnTime);
            tree.SetFloat("cookTime", cookTime);
            tree.SetBool("isLit", isLit);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            EnsureInventory(worldAccessForResolve.Api);
            base.FromTreeAttributes(tree, worldAccessForResolve);

            FurnaceTemperature = tree.GetFloat("furnaceTemperature", AmbientTemperature);
            maxTemperature = tree.GetFloat("maxTemperature", 0f);
            fuelBurnTime = tree.GetFloat("fuelBurnTime", 0f);
            maxFuelBurnTime = tree.GetFloat("maxFuelBurnTime", 0f);
            cookTime = tree.GetFloat("cookTime", 0f);
            isLit = tree.GetBool("isLit", false);

            // The client's light follows the isLit value synced from the server here.
            // UpdatePointLight reads isLit and not ClientIsLit.
            if (Api?.Side == EnumAppSide.Client)
            {
                if (Api is ICoreClientAPI capi)
                {
                    UpdatePointLight(capi);
                }
            }

            // Initialize visual state from loaded tree attributes
            ClientTemperature = FurnaceTemperature;
            ClientCookProgress = GameMath.Clamp(cookTime / CookSecondsRequired, 0f, 1f);
            ClientIsCooking = cookTime > 0;
            ClientIsLit = isLit;
            ClientFuelBurnProgress = maxFuelBurnTime > 0 ? GameMath.Clamp(fuelBurnTime / maxFuelBurnTime, 0f, 1f) : 0;
            ClientWaterLitres = GetWaterLitres();

            // Restore lid animation state if cooking
            if (Api?.Side == EnumAppSide.Client)
            {
                UpdateFireplaceSound(isLit, ClientIsCooking);
                if (animBehavior?.animUtil != null)
                {
                    if (ClientIsCooking)
                    {
                        animBehavior.animUtil.StartAnimation(LidAnimMeta);
                    }
                    else
                    {
                        animBehavior.animUtil.StopAnimation("lidmovement");
                    }
                }
            }
        }

        #endregion

        #region Block Info Display

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);

            // The client has no server tick, so it shows the synced value. The server reads its
            // own field.
            float tempDisplay = (Api?.Side == EnumAppSide.Client) ? ClientTemperature : FurnaceTemperature;
            dsc.AppendLine(Lang.Get("Temperature: {0}°C", (int)tempDisplay));

            // Hint when fuel slot has something but pot is not lit
            if (!isLit && !inv[0].Empty)
            {
                dsc.AppendLine(Lang.Get("Not lit - use a torch or fire starter"));
            }

            // Clients use the synced values; the server uses its own state.
            if (Api?.Side == EnumAppSide.Client)
            {
                if (ClientFuelBurnProgress > 0f)
                {
                    dsc.AppendLine(Lang.Get("Fuel: Burning"));
                }

                if (ClientIsCooking)
                {
                    dsc.AppendLine(Lang.Get("Cooking: {0}%", (int)(ClientCookProgress * 100)));
                }
            }
            else
            {
                if (fuelBurnTime > 0f)
                {
                    dsc.AppendLine(Lang.Get("Fuel: Burning"));
                }
                if (cookTime > 0f)
                {
                    dsc.AppendLine(Lang.Get("Cooking: {0}%", (int)((cookTime / CookSecondsRequired) * 100)));
                }
            }
        }

        #endregion
        #region Helpers

        /// <summary>
        /// Returns the volume of water in litres.
        /// </summary>
        public float GetWaterLitres()
        {
            ItemStack? waterStack = inv?[1]?.Itemstack;
            if (waterStack == null) return 0f;

            var containable = BlockLiquidContainerBase.GetContainableProps(waterStack);
            if (containable != null && containable.ItemsPerLitre > 0f)
            {
                return waterStack.StackSize / containable.ItemsPerLitre;
            }

            AssetLocation? code = waterStack.Collectible?.Code;
            if (code?.Domain == "game" && code.Path == "waterportion")
            {
                return waterStack.StackSize;
            }

            return 0f;
        }

        #endregion

        #region Cleanup
        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            Cleanup();
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            Cleanup();
        }

        /// <summary>
        /// Cleanup runs on removal and on unload. Every step is guarded or null-safe so that both
        /// paths can run it.
        /// </summary>
        private void Cleanup()
        {
            // Client-side cleanup
            cookingSound?.Stop();
            cookingSound?.Dispose();
            cookingSound = null;

            fireplaceSound?.Stop();
            fireplaceSound?.Dispose();
            fireplaceSound = null;

            // Remove point light if we added one (client side only)
            if (Api is ICoreClientAPI capiLight && potPointLightAdded && potPointLight != null)
            {
                capiLight.Render.RemovePointLight(potPointLight);
                potPointLightAdded = false;
            }

            if (tickListenerId != 0)
            {
                UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }

            if (lightTickId != 0)
            {
                UnregisterGameTickListener(lightTickId);
                lightTickId = 0;
            }

            if (inv != null)
            {
                inv.SlotModified -= OnSlotModified;
            }

            // Close GUI dialog if open for this block entity
            if (Api is ICoreClientAPI capi)
            {
                capi.Event.UnregisterRenderer(renderer, EnumRenderStage.Opaque);

                // The open dialogs are copied first, because TryClose can change the collection
                // while it is being looped over.
                GuiDialog[] openedGuis = capi.Gui.OpenedGuis.ToArray();
                foreach (GuiDialog? gui in openedGuis)
                {
                    if (gui is GuiDialogCanningPot pot)
                    {
                        gui.TryClose();
                        break;
                    }
                }
            }

            // Dispose renderer on client
            renderer?.Dispose();
            renderer = null;
        }
        #endregion

        #region IHeatSource

        float IHeatSource.GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos)
        {
            // The heat strength is a fixed 10 whenever the pot is lit, whatever the pot's
            // temperature and even when no fuel is currently burning.
            if (!IsLit)
            {
                return 0;
            }

            return 10;
        }

        #endregion
    }
}
