/*
 * Runs a fuel-fired pressure cooker block that turns sealed cans in slots 2 to 5 into preserved
 * cans, and mirrors its state to clients for tooltips, sound, light and steam. On the server, a 50
 * ms tick burns fuel from slot 0 and moves the temperature toward the fuel's burn temperature.
 * While the cooker is hot enough and slot 1 holds enough water, the tick counts cook time; after
 * 90 seconds each eligible can is rebuilt with fresh spoilage timers and water is removed.
 * Progress packets reach clients through ApplyClientState, and saved state travels through
 * ToTreeAttributes and FromTreeAttributes. Client tick listeners animate steam and refresh a point
 * light.
 */
using GardaRio.Gui;
using GardaRio.Helpers;
using GardaRio.Inventory;
using GardaRio.Networking;
using GardaRio.Renderers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GardaRio.BlockEntities
{
    /// <summary>
    /// Server fields (fuel, temperature, cook time, lit flag) drive the logic, while the Client*
    /// properties hold the copy received from packets or tree sync and are what client visuals and
    /// tooltips read.
    /// </summary>
    public class BlockEntityPressureCooker : BlockEntityContainer, IHeatSource
    {
        /// <summary>
        /// Created lazily by EnsureInventory from either Initialize or FromTreeAttributes,
        /// whichever runs first.
        /// </summary>
        private InventoryPressureCooker inv;
        /// <summary>
        /// Server-side furnace temperature in °C; it starts at 20 and OnServerTick keeps it between
        /// 20 and at most 1200.
        /// </summary>
        public float FurnaceTemperature = AmbientTemperature;
        public float ClientTemperature { get; set; } = AmbientTemperature;
        /// <summary>
        /// Burn temperature of the fuel item last consumed; it stays set after that fuel runs out
        /// and is capped at 1200 only where it is used.
        /// </summary>
        private float maxTemperature = 0f;

        private float fuelBurnTime = 0f; // Current fuel remaining
        private float maxFuelBurnTime = 0f; // Total fuel burn time
        /// <summary>
        /// Seconds of continuous cooking so far; it returns to zero whenever a cooking condition
        /// fails or a batch completes, so interrupted progress is lost rather than paused.
        /// </summary>
        private float cookTime = 0f;

        /// <summary>
        /// Set only by IgniteFuel, and cleared once fuel time and slot 0 are both empty; while
        /// false the server tick only cools and resets cook time.
        /// </summary>
        private bool isLit = false;

        // We use a fixed number of slots: 0=fuel, 1=water, 2-5=can slots
        private static readonly int[] CanSlotIndices = { 2, 3, 4, 5 };
        /// <summary>
        /// Cleared at the start of every server tick; when the cooker is unlit it stays empty and
        /// is what gets sent, so clients see zero litres required.
        /// </summary>
        private readonly List<int> eligibleSlotsCache = new List<int>(4);

        // Cooking parameters
        private const float MinTempToCook = 250f;
        /// <summary>
        /// A batch completes after 90 seconds of accumulated dt, about 1800 server ticks at 50 ms.
        /// </summary>
        private const float CookSecondsRequired = 90f;
        /// <summary>
        /// Water demand scales linearly: 3 eligible cans need 3 litres, which is then converted to
        /// items through the water's ItemsPerLitre.
        /// </summary>
        private const float LitresPerCan = 1f;
        private const float AmbientTemperature = 20f;
        /// <summary>
        /// Temperature stamped onto cans leaving the cooker and passed to the heat helper calls.
        /// </summary>
        private const float CanOutputTemperature = 400f;
        private const float CanCooldownSpeed = 30f;
        /// <summary>
        /// Without a dirty change, progress packets go out at most every 0.25 s, which is every
        /// fifth 50 ms tick.
        /// </summary>
        private const float ProgressSendInterval = 0.25f;
        private float progressSendAccum = 0f;

        /// <summary>
        /// Zero means no server tick is registered; Initialize checks this so a repeated call does
        /// not add a second listener.
        /// </summary>
        private long tickListenerId = 0;

        public override InventoryBase Inventory => inv;
        public override string InventoryClassName => "pressurecooker";

        // Client renderer
        private PressureCookerRenderer renderer;

        // Sound
        private ILoadedSound cookingSound;
        private ILoadedSound fireplaceSound;

        // Dynamic point light while cooking
        private class CookerPointLight : IPointLight
        {
            /// <summary>
            /// Plain holder for the light's color and world position; the position is rewritten on
            /// each refresh instead of building a new light.
            /// </summary>
            public Vec3f Color { get; set; }
            public Vec3d Pos { get; set; }
        }

        private CookerPointLight cookerPointLight;
        /// <summary>
        /// Tracks whether the light is currently registered with the renderer, so add and remove
        /// calls stay paired.
        /// </summary>
        private bool cookerPointLightAdded;
        private long cookerLightTickListenerId = 0;
        private float cookerLightRefreshAccum = 0f;
        /// <summary>
        /// With the 50 ms light tick, this interval gives a refresh about every tenth tick.
        /// </summary>
        private const float CookerLightRefreshInterval = 0.5f;

        /// <summary>
        /// Server-side lit flag; on the client it reflects the last tree sync.
        /// </summary>
        public bool IsLit => isLit;
        public float ClientCookProgress { get; set; }
        public bool ClientIsCooking { get; set; }
        public bool ClientIsLit { get; set; }
        public float ClientFuelBurnProgress { get; set; }
        public float ClientWaterLitres { get; set; }
        public float ClientWaterLitresRequired { get; set; }

        // Burn progress (server-side for logic)
        public bool IsBurning => isLit && fuelBurnTime > 0f;
        /// <summary>
        /// Adds, moves or removes the client point light to match isLit, which on the client comes
        /// from FromTreeAttributes. The light sits at the block center, 0.18 above the block's
        /// base. With forceRefresh an already added light is removed and re-added so the renderer
        /// takes the updated position; without it an added light is only repositioned in place.
        /// </summary>
        private void UpdateCookerPointLight(ICoreClientAPI capi, bool forceRefresh = false)
        {
            if (capi == null || Pos == null)
            {
                return;
            }

            if (isLit)
            {                
                if (forceRefresh && cookerPointLightAdded && cookerPointLight != null)
                {
                    capi.Render.RemovePointLight(cookerPointLight);
                    cookerPointLightAdded = false;
                }
                if (cookerPointLight == null)
                {
                    cookerPointLight = new CookerPointLight
                    {
                        Color = new Vec3f(0.30f, 0.70f, 1.15f),
                        Pos = Pos.ToVec3d().Add(0.5, 0.18, 0.5)
                    };
                }
                else
                {
                    cookerPointLight.Pos = Pos.ToVec3d().Add(0.5, 0.18, 0.5);
                }
                
                if (!cookerPointLightAdded)
                {
                    capi.Render.AddPointLight(cookerPointLight);
                    cookerPointLightAdded = true;
                }
            }
            else if (cookerPointLightAdded && cookerPointLight != null)
            {
                capi.Render.RemovePointLight(cookerPointLight);
                cookerPointLightAdded = false;
            }
        }

        /// <summary>
        /// Runs every 50 ms on the client but refreshes the light only once 0.5 s has accumulated;
        /// for example ten ticks of 0.05 s reach the threshold and reset the counter.
        /// </summary>
        private void OnCookerLightClientTick(float dt)
        {
            if (Api?.Side != EnumAppSide.Client)
            {
                return;
            }
            if (Api is not ICoreClientAPI capi)
            {
                return;
            }

            cookerLightRefreshAccum += dt;
            if (cookerLightRefreshAccum < CookerLightRefreshInterval)
            {
                return;
            }
            cookerLightRefreshAccum = 0f;
            UpdateCookerPointLight(capi, forceRefresh: true);
        }

        /// <summary>
        /// Steam timeline over a 10 s loop: each index pairs a start with an end, giving windows
        /// such as 2.58 to 3.43 s of continuous puffs, while each entry of SteamBurstTimes is a
        /// single instant that fires one burst when the loop time passes it.
        /// </summary>
        private static readonly float[] SteamLongStarts = { 2.58f, 6.77f, 8.23f, 9.83f };
        private static readonly float[] SteamLongEnds = { 3.43f, 7.59f, 9.80f, 9.999f };
        private static readonly float[] SteamBurstTimes = { 0.883f, 1.247f, 1.532f, 1.806f, 2.125f, 4.235f, 4.515f, 4.789f, 5.118f, 6.859f, 6.999f, 7.094f, 7.244f, 7.343f, 7.478f, 7.563f, 7.668f, 7.767f, 8.171f };
        /// <summary>
        /// Spawn box size: with MinPos set at offset (0.32, 0.95, 0.22) from the block corner,
        /// particles appear between (0.32, 0.95, 0.22) and (0.48, 1.01, 0.38).
        /// </summary>
        private static readonly Vec3d SteamAddPos = new Vec3d(0.16, 0.06, 0.16);
        /// <summary>
        /// Long-window puffs rise at 0.03 to 0.09 with sideways spread from -0.01 to 0.01; bursts
        /// use faster ranges, 0.05 to 0.17 upward and -0.02 to 0.03 sideways.
        /// </summary>
        private static readonly Vec3f LongSteamMinVel = new Vec3f(-0.01f, 0.03f, -0.01f);
        private static readonly Vec3f LongSteamAddVel = new Vec3f(0.02f, 0.06f, 0.02f);
        private static readonly Vec3f BurstSteamMinVel = new Vec3f(-0.02f, 0.05f, -0.02f);
        private static readonly Vec3f BurstSteamAddVel = new Vec3f(0.05f, 0.12f, 0.05f);
        private const float SteamLoopLength = 10f;
        private const float LongSteamInterval = 0.1f; // ~10/s
        /// <summary>
        /// Steam tick period; with dt near 0.1 s, a long window spawns roughly once per tick.
        /// </summary>
        private const int SteamTickMs = 100;

        private long steamTickListenerId = 0;
        private SimpleParticleProperties steamParticles;
        /// <summary>
        /// Current and previous positions in the 10 s loop, kept so a burst fires when the loop
        /// passes its instant even though no tick lands exactly on it.
        /// </summary>
        private float steamLoopTime;
        private float prevSteamLoopTime;
        private float longSteamAccum;
        /// <summary>
        /// Reused for MinPos on every steam tick instead of allocating a new vector.
        /// </summary>
        private readonly Vec3d minPosBuf = new Vec3d();

        /// <summary>
        /// Builds the shared particle template once and keeps it; callers overwrite MinPos and the
        /// velocities before each spawn. The Cube model passed to the constructor is replaced by
        /// Quad in the initializer, and the slight negative gravity makes the steam rise during its
        /// 1.2 s life.
        /// </summary>
        private void EnsureSteamParticles(ICoreClientAPI capi)
        {
            if (steamParticles != null)
            {
                return;
            }

            steamParticles = new SimpleParticleProperties(
                6.0f,
                12.0f,
                ColorUtil.ColorFromRgba(255, 255, 255, 210),
                new Vec3d(),
                new Vec3d(),
                new Vec3f(),
                new Vec3f(),
                1f,
                1f,
                1f,
                1f,
                EnumParticleModel.Cube
            )
            {
                ParticleModel = EnumParticleModel.Quad,
                GravityEffect = -0.02f,
                LifeLength = 1.2f,
                MinSize = 0.12f,
                MaxSize = 0.24f,
                SelfPropelled = true,
                WindAffected = true,
            };
            // The spread is fixed here once; only MinPos changes per tick.
            steamParticles.AddPos = SteamAddPos;
        }

        /// <summary>
        /// True while t lies inside any start/end window, bounds included; for example 3.0 falls in
        /// the 2.58 to 3.43 window while 5.0 falls in none.
        /// </summary>
        private bool InLongSteamWindow(float t)
        {
            for (int i = 0; i < SteamLongStarts.Length && i < SteamLongEnds.Length; i++)
            {
                if (t >= SteamLongStarts[i] && t <= SteamLongEnds[i])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tells whether moving from prev to cur passed target, allowing for the loop wrap. Without
        /// a wrap (prev 1.2, cur 1.3) only targets in [1.2, 1.3] count, so 1.247 fires. After a
        /// wrap (prev 9.95, cur 0.05) targets from 9.95 upward or from 0 to 0.05 count, so 0.883
        /// does not fire yet.
        /// </summary>
        private static bool CrossedTime(float prev, float cur, float target)
        {
            if (prev <= cur)
            {
                return prev <= target && cur >= target;
            }
            return target >= prev || target <= cur;
        }

        /// <summary>
        /// Client steam driver that does nothing unless the last packet or tree sync reported
        /// cooking. It advances the loop clock by dt, wrapping past 10 s, then spawns long-window
        /// puffs and any bursts whose instant was crossed.
        /// </summary>
        private void OnSteamClientTick(float dt)
        {
            if (Api?.Side != EnumAppSide.Client)
            {
                return;
            }
            if (!ClientIsCooking)
            {
                return;
            }
            if (Pos == null)
            {
                return;
            }
            if (Api is not ICoreClientAPI capi)
            {
                return;
            }

            EnsureSteamParticles(capi);

            prevSteamLoopTime = steamLoopTime;
            steamLoopTime += dt;
            if (steamLoopTime >= SteamLoopLength)
            {
                // Subtracting instead of zeroing keeps the overshoot, e.g. 9.95 + 0.1 becomes
                // 0.05, so the loop stays in step with elapsed time.
                steamLoopTime -= SteamLoopLength;
            }

            // Jitter base point around top of cooker.
            minPosBuf.X = Pos.X + 0.32;
            minPosBuf.Y = Pos.Y + 0.95;
            minPosBuf.Z = Pos.Z + 0.22;
            steamParticles.MinPos = minPosBuf;

            // continuous short bursts during long windows
            if (InLongSteamWindow(steamLoopTime))
            {
                // The accumulator grows only inside a window and keeps its leftover between
                // windows; each spawn sets it back to zero rather than reducing it.
                longSteamAccum += dt;
                if (longSteamAccum >= LongSteamInterval)
                {
                    longSteamAccum = 0f;
                    steamParticles.MinVelocity = LongSteamMinVel;
                    steamParticles.AddVelocity = LongSteamAddVel;
                    capi.World.SpawnParticles(steamParticles);
                }
            }
            // Several bursts can fire in one tick when their instants are close, e.g. a step from
            // 6.99 to 7.10 crosses both 6.999 and 7.094.
            for (int i = 0; i < SteamBurstTimes.Length; i++)
            {
                float spawnTime = SteamBurstTimes[i];
                if (!CrossedTime(prevSteamLoopTime, steamLoopTime, spawnTime))
                {
                    continue;
                }

                steamParticles.MinVelocity = BurstSteamMinVel;
                steamParticles.AddVelocity = BurstSteamAddVel;
                capi.World.SpawnParticles(steamParticles);
            }
        }

        /// <summary>
        /// Creates the inventory once and subscribes to its slot changes; later calls do nothing.
        /// Initialize later gives it a position-based ID through LateInitialize.
        /// </summary>
        private void EnsureInventory(ICoreAPI api)
        {
            if (inv != null) return;

            inv = new InventoryPressureCooker("gardario:pressurecooker-temp", api);
            inv.SlotModified += OnInvSlotModified;
            if (Pos != null) inv.Pos = Pos;
        }

        /// <summary>
        /// Any slot change marks the block entity dirty: with a client redraw on the server,
        /// without one on the client, and with one when Api is not yet set.
        /// </summary>
        private void OnInvSlotModified(int slotId)
        {
            if (Api != null)
            {
                MarkDirty(Api.Side == EnumAppSide.Server);
                return;
            }

            MarkDirty(true);
        }

        /// <summary>
        /// Order matters here: the inventory must exist and carry the position before
        /// base.Initialize, then receives an ID of the form pressurecooker-X/Y/Z. The server
        /// registers the 50 ms logic tick. The client builds the renderer, two looping sounds a
        /// quarter block above the block center, the point light, and the light and steam tick
        /// listeners. The sounds are loaded but not started; ApplyClientState and
        /// FromTreeAttributes start them.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            EnsureInventory(api);
            if (inv != null && Pos != null)
            {
                inv.Pos = Pos;
            }

            base.Initialize(api);

            if (inv != null && Pos != null)
            {
                inv.LateInitialize(InventoryClassName + "-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
            }

            if (api.Side == EnumAppSide.Server && tickListenerId == 0)
            {
                tickListenerId = RegisterGameTickListener(OnServerTick, 50);
            }

            if (api.Side == EnumAppSide.Client)
            {
                if (api is ICoreClientAPI capi)
                {
                    renderer = new PressureCookerRenderer(capi, this.Pos, this.Block);
                    capi.Event.RegisterRenderer(renderer, EnumRenderStage.Opaque);

                    cookingSound = capi.World.LoadSound(new SoundParams()
                    {
                        Location = new AssetLocation("gardario", "sounds/blocks/pressure-cooker-cooking"),
                        ShouldLoop = true,
                        Position = Pos.ToVec3f().Add(0.5f, 0.25f, 0.5f),
                        DisposeOnFinish = false,
                        Volume = 0.5f,
                        Range = 8f
                    });

                    fireplaceSound = capi.World.LoadSound(new SoundParams()
                    {
                        Location = new AssetLocation("game", "sounds/environment/fireplace"),
                        ShouldLoop = true,
                        Position = Pos.ToVec3f().Add(0.5f, 0.25f, 0.5f),
                        DisposeOnFinish = false,
                        Volume = 0.55f,
                        Range = 8f
                    });
                    UpdateCookerPointLight(capi);
                    
                    if (cookerLightTickListenerId == 0)
                    {
                        cookerLightTickListenerId = RegisterGameTickListener(OnCookerLightClientTick, 50);
                    }

                    EnsureSteamParticles(capi);
                    if (steamTickListenerId == 0)
                    {
                        steamTickListenerId = RegisterGameTickListener(OnSteamClientTick, SteamTickMs);
                    }
                }
            }
        }

        // Called from packet on client — accepts fuel state so UI tooltip can show it
        public void ApplyClientState(float temperature, float cookProgress, bool isCooking, float fuelProgress, float waterLitres, float waterLitresRequired, bool isLit)
        {
            // Temperature, water and the lit flag are stored as sent; only the two progress values
            // are clamped to 0..1.
            ClientTemperature = temperature;
            ClientCookProgress = GameMath.Clamp(cookProgress, 0f, 1f);
            // The previous cooking flag is kept so a change from not cooking to cooking restarts
            // the steam loop at 0, and each session begins with the same puff sequence.
            bool wasCooking = ClientIsCooking;
            ClientIsCooking = isCooking;
            ClientIsLit = isLit;
            if (!wasCooking && ClientIsCooking)
            {
                steamLoopTime = 0f;
                prevSteamLoopTime = 0f;
                longSteamAccum = 0f;
            }
            ClientFuelBurnProgress = GameMath.Clamp(fuelProgress, 0f, 1f);
            ClientWaterLitres = waterLitres;
            ClientWaterLitresRequired = waterLitresRequired;

            // Start/stop water cooking loop sound based on cooking state
            if (cookingSound != null)
            {
                // The cooking loop follows the isCooking flag only; IsPlaying guards both
                // directions, so repeated packets with the same state change nothing.
                if (isCooking && !cookingSound.IsPlaying)
                {
                    cookingSound.Start();
                }
                else if (!isCooking && cookingSound.IsPlaying)
                {
                    cookingSound.Stop();
                }
            }

            UpdateFireplaceSound(isLit, isCooking);
        }

        /// <summary>
        /// The fireplace loop plays whenever the cooker is lit, at volume 0.1 while cooking and
        /// 0.35 while only burning. The volume is reapplied on every call, so a change in cooking
        /// state adjusts a sound that is already playing.
        /// </summary>
        private void UpdateFireplaceSound(bool lit, bool cooking)
        {
            if (fireplaceSound == null)
            {
                return;
            }

            if (lit)
            {
                float volume = cooking ? 0.1f : 0.35f;
                fireplaceSound.SetVolume(volume);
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
        /// Only sets the flag; fuel is taken from slot 0 on the next server tick, and if slot 0 is
        /// empty and no fuel time remains, that tick puts the fire out again.
        /// </summary>
        public void IgniteFuel()
        {
            isLit = true;
            MarkDirty(true);
        }

        /// <summary>
        /// Server logic per 50 ms tick, in order: burn down fuel, pull the next fuel item when time
        /// runs out, go out when both are gone, move the temperature, advance or reset cook time,
        /// heat cans, then send progress. dirty collects every change that should be saved and
        /// sent.
        /// </summary>
        private void OnServerTick(float dt)
        {
            if (Api == null || inv == null) return;
            if (Api.Side != EnumAppSide.Server) return;

            bool dirty = false;
            eligibleSlotsCache.Clear();
            List<int> eligibleSlots = eligibleSlotsCache;

            if (isLit)
            {
                // Burn fuel
                if (fuelBurnTime > 0f)
                {
                    // Burning down before refuelling means a fuel item that ends in this tick is
                    // followed by the next one in the same tick, with no gap.
                    fuelBurnTime -= dt;
                    if (fuelBurnTime <= 0f) fuelBurnTime = 0f;
                    dirty = true;
                }

                // Try to consume next fuel item
                if (fuelBurnTime <= 0f && !inv[0].Empty)
                {
                    var combustibleProps = inv[0].Itemstack?.Collectible?.CombustibleProps;
                    // An item without positive burn duration and burn temperature stays in slot 0
                    // untouched; with it there the fire stays lit with zero fuel time and the
                    // cooker cools.
                    if (combustibleProps != null && combustibleProps.BurnDuration > 0 && combustibleProps.BurnTemperature > 0)
                    {
                        // A fresh item resets both counters, so fuel progress reads 1.0 and the
                        // target temperature switches to this item's BurnTemperature.
                        maxFuelBurnTime = combustibleProps.BurnDuration;
                        fuelBurnTime = maxFuelBurnTime;
                        maxTemperature = combustibleProps.BurnTemperature;

                        // Consume one fuel item
                        inv[0].TakeOut(1);
                        inv[0].MarkDirty();
                        dirty = true;
                    }
                }

                // Reset when fuel runs out if slot 0 is now empty
                if (fuelBurnTime <= 0f && inv[0].Empty)
                {
                    isLit = false;
                    dirty = true;
                }

                // Smoothly approach target temperature
                if (fuelBurnTime > 0f)
                {
                    // Heating runs at 1/30 of the remaining gap per second, but at least 1 °C per
                    // second: from 20 toward 1200 that is 39.3 °C/s, about 2 °C per 50 ms tick,
                    // falling to the 1 °C/s floor within 30 °C of the target. Min stops the step
                    // at the target.
                    float clampedMax = Math.Min(maxTemperature, 1200f);
                    if (FurnaceTemperature < clampedMax)
                    {
                        float diff = Math.Max(1f, (clampedMax - FurnaceTemperature) / 30f) * dt;
                        FurnaceTemperature = Math.Min(FurnaceTemperature + diff, clampedMax);
                        dirty = true;
                    }
                }
                else
                {
                    // Lit but out of fuel time, the cooker cools with the same curve as the unlit
                    // branch.
                    if (FurnaceTemperature > AmbientTemperature)
                    {
                        // Cooling runs at 1/50 of the excess over 20 °C per second, at least 0.5
                        // °C/s: at 400 °C that is 7.6 °C/s, or 0.38 per tick; near ambient the
                        // floor applies and Max stops it at exactly 20.
                        float diff = Math.Max(0.5f, (FurnaceTemperature - AmbientTemperature) / 50f) * dt;
                        FurnaceTemperature = Math.Max(FurnaceTemperature - diff, AmbientTemperature);
                        dirty = true;
                    }
                }

                // Gather eligible can stacks (slots 2-5)
                eligibleSlots = GetEligibleSealedCanSlotIndices();

                // Can cook if temp constraints satisfied and enough water
                if (FurnaceTemperature >= MinTempToCook && eligibleSlots.Count > 0 && HasSufficientWater(eligibleSlots.Count))
                {
                    // Three conditions must hold on every tick: at least 250 °C, one or more
                    // eligible cans, and water for every eligible can at once, e.g. 4 cans need 4
                    // litres.
                    cookTime += dt;

                    if (cookTime >= CookSecondsRequired)
                    {
                        // Convert eligible cans and consume water
                        int convertedCount = 0;
                        // Each eligible slot is converted on its own; a slot whose preserved block
                        // cannot be found stays sealed and uses no water.
                        foreach (int idx in eligibleSlots)
                        {
                            if (TryPreserveCanInSlot(idx))
                            {
                                convertedCount++;
                            }
                        }

                        if (convertedCount > 0)
                        {
                            // Water is charged for converted cans only: 3 conversions remove
                            // round(3 × ItemsPerLitre) items from slot 1.
                            ConsumeWater(convertedCount);
                            dirty = true;
                        }

                        // The reset happens even when nothing converted, so the next batch starts
                        // from zero either way.
                        cookTime = 0f; // reset for next cycle
                    }
                }
                else
                {
                    // A failed condition discards accumulated progress; the next qualifying tick
                    // starts again from 0.
                    if (cookTime > 0f)
                    {
                        cookTime = 0f;
                        dirty = true;
                    }
                }

                // Heat unsealed cans while cooking
                HeatableContainerHelper.HeatCansWhileCooking(inv, CanSlotIndices, Api.World, FurnaceTemperature, CanOutputTemperature, CanCooldownSpeed, dt);

                // Heat eligible can stacks while cooking regardless of cook completion
                HeatableContainerHelper.KeepHot(inv, CanSlotIndices, Api.World, FurnaceTemperature, CanCooldownSpeed, CanOutputTemperature);
            }
            else
            {
                // If not lit, cool down the furnace
                if (FurnaceTemperature > AmbientTemperature)
                {
                    // Unlit cooling uses the same curve as the lit, fuel-less case.
                    float diff = Math.Max(0.5f, (FurnaceTemperature - AmbientTemperature) / 50f) * dt;
                    FurnaceTemperature = Math.Max(FurnaceTemperature - diff, AmbientTemperature);
                    dirty = true;
                }

                // Cook progress is cleared as soon as the fire is out.
                if (cookTime > 0f)
                {
                    cookTime = 0f;
                    dirty = true;
                }
            }

            // Send progress packet to nearby clients to keep tooltip and bar updated smoothly
            bool doneCooling = (!isLit && FurnaceTemperature <= 20.5f && cookTime <= 0f);
            // When unlit, at or below 20.5 °C and not cooking, only dirty changes send a packet;
            // otherwise packets go out every 0.25 s so client temperature and progress bars keep
            // moving.
            progressSendAccum += dt;
            if (dirty || (!doneCooling && progressSendAccum >= ProgressSendInterval))
            {
                progressSendAccum = 0f;
                SendProgressToClients(eligibleSlots);
                if (dirty)
                {
                    // Only real state changes mark the block entity dirty; timed packets alone do
                    // not.
                    MarkDirty(true);
                }
            }
        }

        // Returns the list of work slots (2-5) that contain a sealed can with content
        private List<int> GetEligibleSealedCanSlotIndices()
        {
            // A slot qualifies only if its block code is in the gardario domain with a path
            // starting can-sealed and its attributes hold a non-empty recipeCode, a positive
            // quantityServings and a contents tree. A new list is returned on each call.
            List<int> result = new List<int>();
            for (int slotIdx = 2; slotIdx <= 5; slotIdx++)
            {
                ItemStack stack = inv[slotIdx]?.Itemstack;
                if (stack == null) continue;

                AssetLocation code = stack.Collectible?.Code;
                if (code == null || code.Domain != "gardario" || !code.Path.StartsWith("can-sealed")) continue;

                string recipeCode = stack.Attributes?.GetString("recipeCode");
                float servings = stack.Attributes?.GetFloat("quantityServings", 0f) ?? 0f;
                ITreeAttribute contents = stack.Attributes?["contents"] as ITreeAttribute;

                if (string.IsNullOrEmpty(recipeCode) || servings <= 0f || contents == null) continue;

                result.Add(slotIdx);
            }

            return result;
        }

        /// <summary>
        /// Linear at 1 litre per can; zero cans need zero litres.
        /// </summary>
        private float GetWaterLitresRequired(int canCount)
        {
            return LitresPerCan * canCount;
        }

        /// <summary>
        /// Only game:waterportion in slot 1 counts. Litres become items with rounding: at 100 items
        /// per litre, 2 cans need 200 items. Without containable props one item per litre is
        /// assumed.
        /// </summary>
        private bool HasSufficientWater(int canCount)
        {
            ItemStack waterStack = inv[1]?.Itemstack;
            if (waterStack == null) return false;

            AssetLocation waterCode = waterStack.Collectible?.Code;
            if (waterCode == null || waterCode.Domain != "game" || waterCode.Path != "waterportion") return false;

            // ItemsPerLitre from the liquid's WaterTightContainableProps
            float itemsPerLitre = BlockLiquidContainerBase.GetContainableProps(waterStack)?.ItemsPerLitre ?? 1f;
            int needed = (int)Math.Round(itemsPerLitre * GetWaterLitresRequired(canCount));
            return inv[1].StackSize >= needed;
        }

        /// <summary>
        /// Uses the same conversion as HasSufficientWater, so the amount removed matches what that
        /// check demanded for the same number of cans; the water type was already checked earlier
        /// in the same tick.
        /// </summary>
        private void ConsumeWater(int convertedCount)
        {
            ItemStack waterStack = inv[1]?.Itemstack;
            if (waterStack == null) return;

            float itemsPerLitre = BlockLiquidContainerBase.GetContainableProps(waterStack)?.ItemsPerLitre ?? 1f;
            int toTake = (int)Math.Round(itemsPerLitre * GetWaterLitresRequired(convertedCount));

            inv[1].TakeOut(toTake);
            inv[1].MarkDirty();
        }

        // Attempt to preserve the can currently in the given inventory slot index
        private bool TryPreserveCanInSlot(int slotIdx)
        {
            // Replaces the sealed can in one slot with a preserved can carrying the same
            // attributes. Ingredients are swapped for their cooked forms and lose old spoilage,
            // the can gets a fresh transition state sized from the recipe or the ingredients and
            // scaled by the config multiplier, and it leaves hot. Returns false without changes
            // when the slot has no sealed gardario can or no matching preserved block exists.
            ItemStack stack = inv[slotIdx]?.Itemstack;
            if (stack == null) return false;

            AssetLocation code = stack.Collectible?.Code;
            if (code == null || code.Domain != "gardario" || !code.Path.StartsWith("can-sealed")) return false;

            // Whatever follows can-sealed in the path is carried over: can-sealed maps to
            // can-preserved, and any trailing variant text is appended unchanged.
            string sizeSuffix = code.Path.Length > "can-sealed".Length ? code.Path.Substring("can-sealed".Length) : "";
            AssetLocation preservedCode = new AssetLocation("gardario", "can-preserved" + sizeSuffix);
            Block preservedBlock = Api.World.GetBlock(preservedCode);
            if (preservedBlock == null) return false;

            ItemStack converted = new ItemStack(preservedBlock, 1);
            if (stack.Attributes is TreeAttribute originalTree)
            {
                // Cloning leaves the original stack's attributes untouched while the copy is
                // edited below.
                converted.Attributes = (ITreeAttribute)originalTree.Clone();
            }
            converted.Attributes.SetBool("sealed", true);

            // Transfer de-rotted ingredients into the preserved can's contents
            TreeAttribute contentsTree = converted.Attributes["contents"] as TreeAttribute;
            if (contentsTree != null)
            {
                foreach (string key in contentsTree.Keys)
                {
                    // Every content entry holding an item stack is processed; other attribute
                    // types are skipped.
                    if (contentsTree[key] is ItemstackAttribute attr && attr.value != null)
                    {
                        ItemStack ingredientStack = attr.value;
                        ingredientStack.ResolveBlockOrItem(Api.World);

                        CombustibleProperties combustibleProps = ingredientStack.Collectible?.CombustibleProps;
                        // Only ingredients whose smelting type is Cook are replaced by their
                        // smelted output, sized as stack size times SmeltedRatio with a minimum of
                        // 1; e.g. 2 raw items with ratio 1 become 2 cooked items.
                        if (combustibleProps?.SmeltedStack != null
                            && combustibleProps.SmeltingType == EnumSmeltType.Cook)
                        {
                            // The smelted stack is resolved on demand when no resolved stack
                            // exists yet.
                            if (combustibleProps.SmeltedStack.ResolvedItemstack == null)
                            {
                                combustibleProps.SmeltedStack.Resolve(Api.World, "ICG pressure cooker");
                            }

                            if (combustibleProps.SmeltedStack.ResolvedItemstack != null)
                            {
                                ItemStack smeltedStack = combustibleProps.SmeltedStack.ResolvedItemstack.Clone();
                                smeltedStack.StackSize = Math.Max(1, ingredientStack.StackSize * combustibleProps.SmeltedRatio);
                                smeltedStack.ResolveBlockOrItem(Api.World);
                                ingredientStack = smeltedStack;
                                // Writing back into attr.value is what places the cooked stack in
                                // the can's contents tree.
                                attr.value = ingredientStack;
                            }
                        }

                        // Dropping transitionstate and then asking the collectible to update it
                        // builds a fresh state, so the ingredient loses accumulated rot.
                        ingredientStack.Attributes?.RemoveAttribute("transitionstate");

                        // De-rot ingredient (for inventory saving)
                        DummyInventory dummyInv = new DummyInventory(Api, 1);
                        // UpdateAndGetTransitionStates needs a slot, so a throwaway one-slot
                        // inventory wraps the stack.
                        DummySlot dummySlot = new DummySlot(ingredientStack, dummyInv);
                        ingredientStack.Collectible?.UpdateAndGetTransitionStates(Api.World, dummySlot);

                        if (ingredientStack.Attributes?["transitionstate"] is ITreeAttribute transTree)
                        {
                            // Both timestamps are pinned to now, so the fresh state counts from
                            // the moment of preserving.
                            transTree.SetDouble("createdTotalHours", Api.World.Calendar.TotalHours);
                            transTree.SetDouble("lastUpdatedTotalHours", Api.World.Calendar.TotalHours);
                            float? freshHours = (transTree["freshHours"] as FloatArrayAttribute)?.value?[0];
                            _ = freshHours.GetValueOrDefault(-1);
                        }
                    }
                }
            }

            // The output is set to exactly one can.
            converted.StackSize = 1;

            // Record preserved timestamp
            converted.Attributes.SetDouble("preservedTotalDays", Api.World.Calendar.TotalDays);

            // Set transition state using ingredient freshness multiplied by multiplier
            string recipeCode = converted.Attributes?.GetString("recipeCode");

            // Get cooking recipe shelf life
            CookingRecipe recipe = !string.IsNullOrEmpty(recipeCode) ? ApiAdditions.GetCookingRecipe(Api, recipeCode) : null;
            // When the recipe is found with perishable props, shelf life uses the average of its
            // fresh and transition ranges.
            float shelfHours;
            float transitionHours;

            if (recipe?.PerishableProps != null)
            {
                shelfHours = recipe.PerishableProps.FreshHours.avg;
                transitionHours = recipe.PerishableProps.TransitionHours.avg;
            }
            else
            {
                // Fallback: use shortest ingredient freshness, or 1 week default
                float minFresh = float.MaxValue;
                // The fallback takes the shortest fresh time among ingredients, ignoring values at
                // or below 0 and those of 720 hours or more; e.g. ingredients at 48 and 96 hours
                // give 48 shelf hours and 48 / 7 ≈ 6.9 transition hours. With nothing usable the
                // defaults are 168 and 24 hours.
                TreeAttribute fallbackContentsTree = converted.Attributes["contents"] as TreeAttribute;
                if (fallbackContentsTree != null)
                {
                    foreach (string key in fallbackContentsTree.Keys)
                    {
                        if (fallbackContentsTree[key] is ItemstackAttribute attr && attr.value != null)
                        {
                            ITreeAttribute transTree = attr.value.Attributes?["transitionstate"] as ITreeAttribute;
                            if (transTree != null)
                            {
                                float? fresh = (transTree["freshHours"] as FloatArrayAttribute)?.value?[0];
                                float freshVal = fresh.GetValueOrDefault(-1);
                                if (freshVal > 0f && freshVal < 720f)
                                {
                                    minFresh = Math.Min(minFresh, freshVal);
                                }
                            }
                        }
                    }
                }

                shelfHours = minFresh < float.MaxValue ? minFresh : (24f * 7f); // 1 week default
                transitionHours = shelfHours / 7f;
            }

            // Apply multiplier
            float multiplier = Math.Max(1f, GardaRio.Config.ModSystemCannedGoodsConfig.PreservedMultiplier);
            float newFreshHours = shelfHours * multiplier;
            float newTransitionHours = transitionHours * multiplier;

            // Remove existing transition state, then set new one (don't atomically add, override it)
            converted.Attributes.RemoveAttribute("transitionstate");
            // The new state starts with zero transitioned hours and timestamps at now, so spoilage
            // counts from this conversion.
            ITreeAttribute newTransitionTree = new TreeAttribute();
            newTransitionTree["freshHours"] = new FloatArrayAttribute(new float[] { newFreshHours });
            newTransitionTree["transitionHours"] = new FloatArrayAttribute(new float[] { newTransitionHours });
            newTransitionTree["transitionedHours"] = new FloatArrayAttribute(new float[] { 0f });
            newTransitionTree.SetDouble("createdTotalHours", Api.World.Calendar.TotalHours);
            newTransitionTree.SetDouble("lastUpdatedTotalHours", Api.World.Calendar.TotalHours);
            converted.Attributes["transitionstate"] = newTransitionTree;

            // Stamps 400 °C and the cooldown speed onto the output stack.
            GardaRio.Helpers.HeatableContainerHelper.ApplyHeatToOutput(Api.World, converted, CanOutputTemperature, CanCooldownSpeed);

            // Assigning the stack and marking the slot raises SlotModified, which marks the block
            // entity dirty.
            inv[slotIdx].Itemstack = converted;
            inv[slotIdx].MarkDirty();

            return true;
        }

        /// <summary>
        /// Builds the progress packet from server state and broadcasts it to players within 24
        /// blocks. Cook progress is cookTime / 90 clamped, e.g. 45 s gives 0.5; fuel progress is
        /// remaining over total burn time, or 0 when no fuel was ever used; required water covers
        /// the slots passed in.
        /// </summary>
        private void SendProgressToClients(List<int> eligibleSlots)
        {
            if (Api == null || Pos == null)
            {
                return;
            }

            if (Api is not ICoreServerAPI sapi)
            {
                return;
            }

            float clampedProgress = GameMath.Clamp(cookTime / CookSecondsRequired, 0f, 1f);
            float burnProgress = maxFuelBurnTime > 0f ? GameMath.Clamp(fuelBurnTime / maxFuelBurnTime, 0f, 1f) : 0f;
            float waterRequired = GetWaterLitresRequired(eligibleSlots.Count);

            var packet = new PressureCookerProgressPacket
            {
                X = Pos.X,
                Y = Pos.Y,
                Z = Pos.Z,
                Temperature = FurnaceTemperature,
                CookProgress = clampedProgress,
                IsCooking = cookTime > 0f,
                FuelBurnProgress = burnProgress,
                WaterLitres = GetWaterLitres(),
                WaterLitresRequired = waterRequired,
                IsLit = isLit
            };

            NetworkBroadcastHelper.SendToNearbyPlayers(sapi, Pos, packet, 24f);
        }

        /// <summary>
        /// Saves every server field the tick depends on, so a reloaded cooker resumes burning and
        /// cooking where it stopped.
        /// </summary>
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
            // The inventory must exist before base.FromTreeAttributes so the base container has
            // one to load slots into; this can be the first call on a new instance.
            EnsureInventory(worldAccessForResolve.Api);
            base.FromTreeAttributes(tree, worldAccessForResolve);
            FurnaceTemperature = tree.GetFloat("furnaceTemperature", AmbientTemperature);
            maxTemperature = tree.GetFloat("maxTemperature", 0f);
            fuelBurnTime = tree.GetFloat("fuelBurnTime", 0f);
            maxFuelBurnTime = tree.GetFloat("maxFuelBurnTime", 0f);
            cookTime = tree.GetFloat("cookTime", 0f);
            isLit = tree.GetBool("isLit", false);

            // The client light follows the synced lit flag right away.
            if (Api?.Side == EnumAppSide.Client && Api is ICoreClientAPI capi)
            {
                UpdateCookerPointLight(capi);
            }

            // Seeding the client values here gives tooltips and visuals correct numbers before the
            // first progress packet; the required water litres keep their previous value.
            ClientTemperature = FurnaceTemperature;
            ClientCookProgress = GameMath.Clamp(cookTime / CookSecondsRequired, 0f, 1f);
            ClientIsCooking = cookTime > 0f;
            ClientIsLit = isLit;
            ClientFuelBurnProgress = maxFuelBurnTime > 0f ? GameMath.Clamp(fuelBurnTime / maxFuelBurnTime, 0f, 1f) : 0f;
            ClientWaterLitres = GetWaterLitres();

            if (Api?.Side == EnumAppSide.Client)
            {
                UpdateFireplaceSound(isLit, ClientIsCooking);
            }
        }

        /// <summary>
        /// On the client the tooltip uses packet-fed values and on the server the live fields; both
        /// show cook percent as truncated cookTime / 90, e.g. 45 s shows 50%.
        /// </summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);

            float shownTemp = Api?.Side == EnumAppSide.Client ? ClientTemperature : FurnaceTemperature;
            dsc.AppendLine(Lang.Get("Temperature: {0}°C", (int)shownTemp));
            // The not-lit hint reads isLit and slot 0 directly on either side.
            if (!isLit && !inv[0].Empty)
            {
                dsc.AppendLine(Lang.Get("Not lit - use a torch or fire starter"));
            }

            if (Api?.Side == EnumAppSide.Client)
            {
                if (ClientFuelBurnProgress > 0f)
                {
                    dsc.AppendLine(Lang.Get("Fuel: Burning"));
                }

                if (ClientIsCooking)
                {
                    dsc.AppendLine(Lang.Get("Cooking: {0}%", (int)(ClientCookProgress * 100f)));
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
                    dsc.AppendLine(Lang.Get("Cooking: {0}%", (int)((cookTime / CookSecondsRequired) * 100f)));
                }
            }
        }

        /// <summary>
        /// Converts the water slot's item count to litres with the liquid's ItemsPerLitre, e.g. 250
        /// items at 100 per litre is 2.5 litres. Unlike HasSufficientWater it accepts any liquid
        /// with containable props. Without props only game:waterportion counts, at one item per
        /// litre; anything else reads as 0.
        /// </summary>
        public float GetWaterLitres()
        {
            ItemStack waterStack = inv?[1]?.Itemstack;
            if (waterStack == null) return 0f;

            // Use the block's actual ItemsPerLitre (covers waterportion, rain puddle, etc.)
            WaterTightContainableProps waterProps = BlockLiquidContainerBase.GetContainableProps(waterStack);
            if (waterProps != null && waterProps.ItemsPerLitre > 0f)
            {
                return waterStack.StackSize / waterProps.ItemsPerLitre;
            }

            // Fallback: game waterportion = 1 item per litre
            AssetLocation code = waterStack.Collectible?.Code;
            if (code != null && code.Domain == "game" && code.Path == "waterportion")
            {
                return waterStack.StackSize;
            }

            return 0f;
        }

        /// <summary>
        /// Full teardown: stops and disposes both sounds, removes the light, unregisters all three
        /// tick listeners, unsubscribes from slot changes, unregisters and disposes the renderer,
        /// and closes an open pressure cooker dialog. The sound fields are nulled so later
        /// ApplyClientState calls skip them.
        /// </summary>
        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();

            cookingSound?.Stop();
            cookingSound?.Dispose();
            cookingSound = null;

            fireplaceSound?.Stop();
            fireplaceSound?.Dispose();
            fireplaceSound = null;

            if (Api is ICoreClientAPI capiTeardown && cookerPointLightAdded && cookerPointLight != null)
            {
                capiTeardown.Render.RemovePointLight(cookerPointLight);
                cookerPointLightAdded = false;
            }

            if (tickListenerId != 0)
            {
                UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }

            if (steamTickListenerId != 0)
            {
                UnregisterGameTickListener(steamTickListenerId);
                steamTickListenerId = 0;
            }

            if (cookerLightTickListenerId != 0)
            {
                UnregisterGameTickListener(cookerLightTickListenerId);
                cookerLightTickListenerId = 0;
            }

            if (inv != null)
            {
                inv.SlotModified -= OnInvSlotModified;
            }

            if (Api is ICoreClientAPI capi)
            {
                capi.Event.UnregisterRenderer(renderer, EnumRenderStage.Opaque);

                // Close the GUI if it's open
                foreach (var gui in capi.Gui.OpenedGuis.ToArray())
                {
                    // The loop walks a copy of the open list and stops after the first dialog of
                    // this type is closed.
                    if (gui is GuiDialogPressureCooker)
                    {
                        gui.TryClose();
                        break;
                    }
                }
            }
            renderer?.Dispose();
            renderer = null;
        }

        /// <summary>
        /// Unload teardown releases the sounds, the light, the steam and light tick listeners and
        /// the renderer.
        /// </summary>
        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();

            cookingSound?.Stop();
            cookingSound?.Dispose();
            cookingSound = null;

            fireplaceSound?.Stop();
            fireplaceSound?.Dispose();
            fireplaceSound = null;

            if (Api is ICoreClientAPI capi && cookerPointLightAdded && cookerPointLight != null)
            {
                capi.Render.RemovePointLight(cookerPointLight);
                cookerPointLightAdded = false;
            }

            if (steamTickListenerId != 0)
            {
                UnregisterGameTickListener(steamTickListenerId);
                steamTickListenerId = 0;
            }

            if (cookerLightTickListenerId != 0)
            {
                UnregisterGameTickListener(cookerLightTickListenerId);
                cookerLightTickListenerId = 0;
            }

            if (Api is ICoreClientAPI capi2)
            {
                capi2.Event.UnregisterRenderer(renderer, EnumRenderStage.Opaque);
            }
            renderer?.Dispose();
            renderer = null;
        }

        /// <summary>
        /// Reports a fixed strength of 10 to heat receivers while lit and 0 otherwise; the furnace
        /// temperature plays no part.
        /// </summary>
        float IHeatSource.GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos)
        {
            if (!IsLit) return 0;
            return 10f;
        }
    }
}
