/*
 * Runs a multiblock blast furnace from its controller block. A one-second server tick checks the
 * structure, pulls ore, fuel and flux item entities out of the shaft column, burns fuel against
 * the in-game calendar, moves the temperature toward a target and advances smelting batches that
 * turn charged ore into molten metal units. The state the server sets (formed, burning, counts,
 * temperature, batch progress) is written to tree attributes and read back on the client, which
 * uses it for particles, the looping fire sound and the info text. Offsets are written for a
 * north-facing block and rotated by GetRotatedPos from the block's side variant. Molten metal is
 * poured by TryTapMoltenMetal, reached through OnInteract, into a liquid metal sink below and in
 * front; dismantling drops the held charge and discards heat and molten metal.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// The blast furnace's controller block. Tracks structure validity, temperature, the ore, fuel and
/// flux charge, smelting progress and the molten metal it produces.
///
/// Ore, fuel and flux dropped into the shaft column above the controller are taken in whenever a
/// full 200-unit portion of all three is present. Once lit, fuel burns one piece per in-game hour;
/// above the recipe's melting point the charge smelts in batches into molten metal, which is tapped
/// with a hammer into casting sand in front of the furnace.
/// </summary>
public class BlockEntityBlastFurnace : BlockEntity, IMultiblockCore, IBellowsAirReceiver, IHeatSource
{
    /// <summary>
    /// 900 is also the burning target with no bellows air; with the boost at MaxExtraHeatRate the
    /// target becomes 900 × (1 + 0.5555556) = 1400, this cap.
    /// </summary>
    public const int BaseTempCap = 900;
    public const int MaxTempCap = 1400;
    /// <summary>
    /// Upper bound for extraOxygenRate in BlowAirInto; the burning target temperature is
    /// BaseTempCap multiplied by one plus this rate.
    /// </summary>
    private const float MaxExtraHeatRate = 0.5555556f;
    /// <summary>
    /// One batch smelts at most 400 ore units, which takes 400 / SmeltUnitsPerHour = 2 in-game
    /// hours, 4 fuel items and 2 flux items.
    /// </summary>
    public const int UnitsPerBatch = 400;
    public const int SmeltUnitsPerHour = 200;
    /// <summary>
    /// Smallest batch and the size of one charge portion: 200 units is 40 ore items at 5 units
    /// each, plus 2 fuel items and 1 flux item.
    /// </summary>
    public const int MinChargeUnits = 200;
    /// <summary>
    /// Up to 2400 ore units, i.e. 480 ore items, which fills all six shaft rows at 400 units per
    /// row in UpdateStackColumn.
    /// </summary>
    public const int StackUnitCapacity = 2400;
    /// <summary>
    /// TryStartBatch refuses a batch that would push moltenUnits past this, so the pool holds four
    /// full batches.
    /// </summary>
    public const int MoltenUnitCapacity = 1600;
    public const float FuelBurnHours = 1f;       // one piece lasts one in-game hour
    /// <summary>
    /// Temperature handed to the sink with each poured portion, independent of furnaceTemperature.
    /// </summary>
    public const float TapTemperature = 1250f;

    /// <summary>
    /// The "-lit" or "-cold" suffix is appended in UpdateStackColumn to pick the filler block shown
    /// in the shaft.
    /// </summary>
    private const string ContentsBlockCode = "industrialstory:blastfurnacecontents";
    private const string FluxItemCode = "game:lime";
    /// <summary>
    /// Only one fuel code is held at a time (fuelCode); while it is set, items of the other code
    /// are left in the column by ChargeFromColumn.
    /// </summary>
    private static readonly string[] FuelItemCodes = { "game:charcoal", "game:coke" };

    /// <summary>
    /// Shared by every furnace instance; OnClientTick400ms rewrites its quantity and position
    /// before each spawn, so no position carries over between furnaces.
    /// </summary>
    private static readonly SimpleParticleProperties smoke = new(
        1f, 2f, ColorUtil.ToRgba(128, 110, 110, 110),
        new Vec3d(), new Vec3d(),
        new Vec3f(-0.2f, 0.5f, -0.2f), new Vec3f(0.2f, 0.7f, 0.2f),
        3f, 0f, 0.75f, 1.25f, EnumParticleModel.Quad)
    {
        SelfPropelled = true,
        OpacityEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -255f),
        SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, 2f)
    };

    /// <summary>
    /// Ambient starting value; also the cold target when not burning and the reset value on
    /// dismantling.
    /// </summary>
    private float furnaceTemperature = 20f;
    /// <summary>
    /// Kept so DropCharge can return the exact ore items; oreItemCount is kept equal to the sum of
    /// these counts.
    /// </summary>
    private readonly Dictionary<string, int> oreItems = new(); // ore items held at the controller, by item code

    /// <summary>
    /// With dt of one second and the default 0.72, the bellows boost keeps 28% of its value each
    /// tick.
    /// </summary>
    private float airDecayPerSecond = 0.72f;          // from block attributes

    /// <summary>
    /// Index 0 is the bottom row; each entry comes from the local offset (0, 1 + i, -1).
    /// </summary>
    private BlockPos[] stackPositions = null!;       // the shaft column: rows 1-6 behind the controller
    /// <summary>
    /// Row-1 positions one and two blocks to either side of the shaft, at local x of -2, -1, 1 and
    /// 2.
    /// </summary>
    private BlockPos[] tuyerePositions = null!;
    private BlockPos smokePos = null!;                  // smoke emitter position above the column
    private ILoadedSound? ambientSound;                  // fire.ogg while the column is lit

    /// <summary>
    /// Added as a fraction to the target temperature; capped at MaxExtraHeatRate and zeroed
    /// whenever the furnace is not burning.
    /// </summary>
    private float extraOxygenRate;                    // bellows boost, decays each tick while burning
    private double lastTickTotalHours;                  // last OnServerTick1s's calendar time, for fuel-burn elapsed

    /// <summary>
    /// Set by the multiblock callbacks and saved with the tree; every tick handler returns early
    /// while it is false.
    /// </summary>
    public bool IsFormed { get; private set; }

    /// <summary>
    /// Turned on by TryIgnite, off by BurnFuel when no spare fuel is left, or by dismantling.
    /// </summary>
    public bool IsBurning { get; private set; }

    public float FurnaceTemperature => furnaceTemperature;

    public int MoltenUnits => moltenUnits;

    public string? MoltenMetal => moltenMetal;

    /// <summary>
    /// Each held ore item counts as 5 units, so 40 items make one 200-unit portion.
    /// </summary>
    public int OreUnits => oreItemCount * 5;

    /// <summary>
    /// Looked up through the mod system on every access; the null-conditional chain yields null
    /// while Api is not yet set.
    /// </summary>
    private BlastFurnaceRecipeRegistry? Registry =>
        Api?.ModLoader?.GetModSystem<IndustrialStoryModSystem>(true)?.BlastFurnaceRecipeRegistry;

    /// <summary>
    /// Resolved from chargeRecipeCode on every access rather than cached.
    /// </summary>
    public BlastFurnaceRecipe? ChargeRecipe => Registry?.GetRecipeByCode(chargeRecipeCode);

    /// <summary>
    /// Recipe of the held ore; only ore of this recipe is accepted until the charge is used up in
    /// CompleteBatch or dropped.
    /// </summary>
    private string? chargeRecipeCode;
    private string? fuelCode;                   // item code of the burning fuel (charcoal or coke)
    /// <summary>
    /// Spare fuel pieces not yet lit; the burning piece is tracked by fuelHoursRemaining instead.
    /// </summary>
    private int fuelCount;
    private int fluxCount;
    private float fuelHoursRemaining;                 // remaining burn-time of the piece in progress
    private int oreItemCount;
    private string? chargeMetal;
    /// <summary>
    /// Nonzero while a batch runs; 0 means no batch, which makes AdvanceSmelting try to start one.
    /// </summary>
    private int batchUnits;
    private float batchProgressHours;
    /// <summary>
    /// Fuel pieces lit while this batch ran, credited against the batch's fuel cost in
    /// CompleteBatch.
    /// </summary>
    private int fuelBurnedThisBatch;
    private int moltenUnits;
    private string? moltenMetal;
    /// <summary>
    /// Decremented once per server tick; the structure is rechecked when it reaches zero, then it
    /// is reset to 5.
    /// </summary>
    private int structureCheckCountdown;

    public BlockPos[] StackPositions => stackPositions;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        // Starting from the current calendar time keeps the first server tick from treating all
        // earlier world time as elapsed burning hours.
        lastTickTotalHours = api.World.Calendar.TotalHours;
        airDecayPerSecond = Block.Attributes?["airDecayPerSecond"].AsFloat(0.72f) ?? 0.72f;

        // Positions depend on Pos and the side variant, so they can only be computed once the
        // block is placed and initialized.
        stackPositions = new BlockPos[6];
        for (int i = 0; i < 6; i++)
        {
            stackPositions[i] = GetRotatedPos(0, 1 + i, -1);
        }
        tuyerePositions = new[]
        {
            GetRotatedPos(-2, 1, -1), GetRotatedPos(-1, 1, -1), GetRotatedPos(1, 1, -1), GetRotatedPos(2, 1, -1)
        };
        // One block above the top shaft row, where the smoke and the largest fire column appear.
        smokePos = GetRotatedPos(0, 7, -1);

        // The server runs only the simulation tick; the client gets the two particle ticks and
        // starts the sound that matches the state it was loaded with.
        if (api.Side == EnumAppSide.Server)
        {
            RegisterGameTickListener(OnServerTick1s, 1000);
            return;
        }

        RegisterGameTickListener(OnClientTick400ms, 400);
        RegisterGameTickListener(OnFireTick50ms, 50);
        updateSoundState();
    }

    /// <summary>
    /// Maps the side variant to a rotation in degrees; a missing variant is treated as north, 0.
    /// </summary>
    private int GetRotationY()
    {
        string side = Block.Variant["side"] ?? "north";
        return side switch
        {
            "east" => 270,
            "south" => 180,
            "west" => 90,
            _ => 0
        };
    }

    /// <summary>
    /// Rotates a local offset written for a north-facing furnace, where negative z is the shaft
    /// side and positive z the front. Example facing east (270): the shaft offset (0, 1, -1)
    /// becomes (1, 1, 0) and the front (0, 0, 1) becomes (-1, 0, 0), matching FrontFacing's WEST.
    /// </summary>
    private BlockPos GetRotatedPos(int x, int y, int z)
    {
        return GetRotationY() switch
        {
            90 => Pos.AddCopy(z, y, -x),
            180 => Pos.AddCopy(-x, y, -z),
            270 => Pos.AddCopy(-z, y, x),
            _ => Pos.AddCopy(x, y, z)
        };
    }

    /// <summary>
    /// Above 900 °C at least two smoke particles spawn instead of one; the spawn box starts 0.3 in
    /// from the block corner and spans 0.4 × 0.2 × 0.4.
    /// </summary>
    private void OnClientTick400ms(float dt)
    {
        if (!IsFormed || !IsBurning) return;

        bool hot = furnaceTemperature > 900f;
        smoke.MinQuantity = hot ? 2 : 1;
        smoke.MinPos.Set(smokePos.X + 0.3, smokePos.Y, smokePos.Z + 0.3);
        smoke.AddPos.Set(0.4, 0.2, 0.4);
        Api.World.SpawnParticles(smoke);
    }

    /// <summary>
    /// Fire columns at rows 0, 2 and 4 and at the smoke position; above 900 °C each column's
    /// strength rises by half.
    /// </summary>
    private void OnFireTick50ms(float dt)
    {
        if (!IsFormed || !IsBurning) return;

        float intensity = furnaceTemperature > 900f ? 1.5f : 1f;
        FurnaceFireParticles.SpawnFireColumn(Api.World, stackPositions[0], 1.5f * intensity, 1f);
        FurnaceFireParticles.SpawnFireColumn(Api.World, stackPositions[2], intensity, 1f);
        FurnaceFireParticles.SpawnFireColumn(Api.World, stackPositions[4], intensity, 1f);
        FurnaceFireParticles.SpawnFireColumn(Api.World, smokePos, 2f * intensity, 1.5f);
    }

    /// <summary>
    /// Called at initialization and when the loaded burning flag flips, keeping the loop in step
    /// with IsBurning.
    /// </summary>
    private void updateSoundState()
    {
        if (IsBurning)
        {
            startSound();
            return;
        }
        stopSound();
    }

    private void startSound()
    {
        // Prevents a second loop from being loaded and keeps the server from reaching the cast to
        // the client API.
        if (ambientSound != null || Api?.Side != EnumAppSide.Client) return;

        ambientSound = ((ICoreClientAPI)Api).World.LoadSound(new SoundParams
        {
            Location = new AssetLocation("sounds/environment/fire.ogg"),
            ShouldLoop = true,
            Position = Pos.ToVec3f().Add(0.5f, 1.5f, 0.5f),
            DisposeOnFinish = false,
            Volume = 0.5f,
            Range = 12f
        });
        ambientSound?.Start();
    }

    private void stopSound()
    {
        // Disposing and clearing the field lets startSound load a fresh sound the next time
        // burning starts.
        ambientSound?.Stop();
        ambientSound?.Dispose();
        ambientSound = null;
    }

    /// <summary>
    /// Order each second: structure check, charging and the column display, then calendar-based
    /// fuel burn, temperature, boost decay and smelting, with one MarkDirty at the end if anything
    /// changed.
    /// </summary>
    private void OnServerTick1s(float dt)
    {
        // Everything pauses while unformed; the fields keep their values until dismantling resets
        // them.
        if (!IsFormed) return;

        // Every fifth tick the structure is compared with the world; any missing block dismantles
        // the furnace and ends this tick.
        if (--structureCheckCountdown <= 0)
        {
            structureCheckCountdown = 5;
            MultiblockBehavior? behavior = Block.GetBehavior<MultiblockBehavior>();
            if (behavior?.Structure != null && behavior.Structure.InCompleteBlockCountFormed(Api.World, Pos) > 0)
            {
                behavior.DismantleMultiblock(Api.World, Pos, null);
                return;
            }
        }

        // Charging and the column display run every tick, even on ticks where no calendar time has
        // passed.
        ChargeFromColumn();
        UpdateStackColumn();

        // Elapsed time is taken from the calendar rather than dt, so fuel and smelting follow game
        // time; a zero or negative difference ends the tick before burning, heating or smelting.
        double hoursPassed = Api.World.Calendar.TotalHours - lastTickTotalHours;
        if (hoursPassed <= 0d) return;
        lastTickTotalHours = Api.World.Calendar.TotalHours;

        bool dirty = BurnFuel(hoursPassed);

        // Example: burning with extraOxygenRate 0.2 gives a target of 900 × 1.2 = 1080; not
        // burning, the furnace cools toward 20.
        float targetTemp = IsBurning ? BaseTempCap * (1f + extraOxygenRate) : 20f;
        float newTemp = ChangeTemperature(furnaceTemperature, targetTemp, dt);
        // Changes of half a degree or less are not applied, so tiny drifts don't mark the block
        // dirty every second.
        if (Math.Abs(furnaceTemperature - newTemp) > 0.5f)
        {
            furnaceTemperature = newTemp;
            dirty = true;
        }

        if (!IsBurning)
        {
            extraOxygenRate = 0f;
        }
        else
        {
            // Decays only while burning; Math.Max keeps the factor from going negative when dt ×
            // airDecayPerSecond exceeds 1.
            extraOxygenRate *= Math.Max(0f, 1f - dt * airDecayPerSecond);
        }

        // Runs after BurnFuel, so a batch stops advancing on the same tick its fuel runs out.
        dirty |= AdvanceSmelting(hoursPassed);
        if (dirty)
        {
            MarkDirty(false);
        }
    }

    /// <summary>
    /// Steps toward the target by dt plus dt × gap / 28, so the step grows with the distance.
    /// Example: from 20 toward 900 with dt 1 the gap of 880 gives a step of about 32.4, landing at
    /// 52.4; from 890 the step is about 1.36. It snaps to the target when the gap is smaller than
    /// the step or under 1 degree.
    /// </summary>
    private static float ChangeTemperature(float fromTemp, float toTemp, float dt)
    {
        float diff = Math.Abs(fromTemp - toTemp);
        dt += dt * (diff / 28f);
        if (diff < dt) return toTemp;
        if (fromTemp > toTemp) dt = -dt;
        if (Math.Abs(fromTemp - toTemp) < 1f) return toTemp;
        return fromTemp + dt;
    }

    /// <summary>
    /// Ignition needs a formed furnace, at least one spare fuel piece and no fire already burning.
    /// </summary>
    public bool CanIgnite()
    {
        return IsFormed && !IsBurning && fuelCount > 0;
    }

    /// <summary>
    /// The lit piece is taken from fuelCount at once; on the client the call returns at the guard
    /// without changing anything.
    /// </summary>
    public void TryIgnite()
    {
        if (!CanIgnite() || Api.Side != EnumAppSide.Server) return;

        fuelCount--;
        fuelHoursRemaining = FuelBurnHours;
        IsBurning = true;
        // Resetting here keeps hours spent cold before lighting from being burned off the new
        // piece on the next tick.
        lastTickTotalHours = Api.World.Calendar.TotalHours;
        MarkDirty(true);
    }

    /// <summary>
    /// Subtracts elapsed hours from the current piece and lights spare pieces until the remainder
    /// is positive. Example: 0.3 h left and 2.5 h elapsed gives -2.2, so three spare pieces bring
    /// it to 0.8; with only two, burning stops at -0.2 and the remainder is set to 0.
    /// </summary>
    private bool BurnFuel(double hoursPassed)
    {
        if (!IsBurning) return false;

        fuelHoursRemaining -= (float)hoursPassed;
        bool changed = false;
        while (fuelHoursRemaining <= 0f)
        {
            if (fuelCount > 0)
            {
                fuelCount--;
                fuelHoursRemaining += FuelBurnHours;
                // Only pieces lit while a batch runs count toward that batch's fuel cost.
                if (batchUnits > 0)
                {
                    fuelBurnedThisBatch++;
                }
                changed = true;
            }
            else
            {
                IsBurning = false;
                fuelHoursRemaining = 0f;
                changed = true;
                break;
            }
        }
        return changed;
    }

    /// <summary>
    /// Starts a batch when none runs, then advances it only while burning at or above the recipe's
    /// melting point; progress counts calendar hours and the batch completes at batchUnits / 200
    /// hours.
    /// </summary>
    private bool AdvanceSmelting(double hoursPassed)
    {
        BlastFurnaceRecipe? recipe = ChargeRecipe;
        if (recipe == null) return false;

        bool changed = false;
        if (batchUnits == 0)
        {
            changed = TryStartBatch(recipe);
            if (batchUnits == 0) return changed;
        }

        // A running batch that loses heat or fire keeps its progress and resumes once both return.
        if (!IsBurning || furnaceTemperature < recipe.MeltingPoint) return changed;

        batchProgressHours += (float)hoursPassed;
        changed = true;
        // Example: a 400-unit batch needs 2 hours, a 200-unit batch 1 hour.
        float batchHours = batchUnits / (float)SmeltUnitsPerHour;
        if (batchProgressHours >= batchHours)
        {
            CompleteBatch(recipe);
        }
        return changed;
    }

    /// <summary>
    /// One fuel item per 100 ore units, rounded down: 400 → 4, 300 → 3, 200 → 2.
    /// </summary>
    private static int BatchFuelItems(int units)
    {
        return units / 100;
    }

    /// <summary>
    /// One flux item per 200 units, rounded down: 400 → 2, 300 → 1.
    /// </summary>
    private static int BatchFluxItems(int units)
    {
        return units / 200;
    }

    /// <summary>
    /// A batch needs fire at the melting point, at least 200 units held, room in the molten pool, a
    /// pool that is empty or of the same metal, and the full fuel and flux cost on hand. Example:
    /// 300 units held give a 300-unit batch needing 3 fuel and 1 flux.
    /// </summary>
    private bool TryStartBatch(BlastFurnaceRecipe recipe)
    {
        if (!IsBurning || furnaceTemperature < recipe.MeltingPoint) return false;

        // Takes at most 400 units, so a charge of 600 smelts as 400 and then 200.
        int units = Math.Min(UnitsPerBatch, OreUnits);
        if (units < MinChargeUnits) return false;
        if (moltenUnits + units > MoltenUnitCapacity) return false;
        // Keeps the pool to one metal; a different recipe waits until the pool has been tapped
        // empty.
        if (moltenUnits > 0 && moltenMetal != null && moltenMetal != recipe.OutputMetal) return false;
        if (fuelCount < BatchFuelItems(units)) return false;
        if (fluxCount < BatchFluxItems(units)) return false;

        batchUnits = units;
        batchProgressHours = 0f;
        fuelBurnedThisBatch = 0;
        return true;
    }

    /// <summary>
    /// Ore and flux are deducted only at completion; the fuel lit during the batch is subtracted
    /// from its cost so no piece is charged twice. Example: a 400-unit batch costing 4 that lit 2
    /// pieces takes 2 more from fuelCount.
    /// </summary>
    private void CompleteBatch(BlastFurnaceRecipe recipe)
    {
        ConsumeOreItems(batchUnits / 5);
        fluxCount = Math.Max(0, fluxCount - BatchFluxItems(batchUnits));
        int fuelStillOwed = Math.Max(0, BatchFuelItems(batchUnits) - fuelBurnedThisBatch);
        fuelCount = Math.Max(0, fuelCount - fuelStillOwed);

        moltenUnits += batchUnits;
        moltenMetal = recipe.OutputMetal;

        batchUnits = 0;
        batchProgressHours = 0f;
        fuelBurnedThisBatch = 0;

        // Clearing the recipe once the ore runs out lets the column accept a different ore on the
        // next charge.
        if (oreItemCount == 0)
        {
            chargeRecipeCode = null;
            chargeMetal = null;
        }
    }

    /// <summary>
    /// Removes ore items across codes, taking from whichever code the dictionary enumerates first,
    /// until the request is met or no ore is held; oreItemCount is lowered in step.
    /// </summary>
    private void ConsumeOreItems(int items)
    {
        while (items > 0 && oreItemCount > 0)
        {
            string? code = null;
            foreach (string key in oreItems.Keys)
            {
                code = key;
                break;
            }
            if (code == null) break;

            int held = oreItems[code];
            int taken = Math.Min(held, items);
            if (taken >= held)
            {
                oreItems.Remove(code);
            }
            else
            {
                oreItems[code] = held - taken;
            }
            oreItemCount -= taken;
            items -= taken;
        }
    }

    /// <summary>
    /// Gathers live item entities in the shaft's block column, sorts them into flux, fuel of the
    /// current fuel code and ore of the current recipe, then pulls in as many whole portions as all
    /// three and the free space allow. Example: an empty column with 100 ore items, 5 fuel and 3
    /// flux gives min(12, 2, 2, 3) = 2 portions: 80 ore, 4 fuel, 2 flux.
    /// </summary>
    private void ChargeFromColumn()
    {
        BlockPos bottom = stackPositions[0];
        BlockPos top = stackPositions[5];
        Vec3d colCenter = new Vec3d(bottom.X + 0.5, (bottom.Y + top.Y) / 2d + 0.5, bottom.Z + 0.5);
        // Whole 200-unit portions that still fit; with 1000 units held that is (2400 - 1000) / 200
        // = 7.
        int freePortions = (StackUnitCapacity - OreUnits) / MinChargeUnits;

        // The search box reaches beyond the column, so entities are filtered below to its exact x
        // and z and to rows from one below the bottom to one above the top.
        Entity[] found = Api.World.GetEntitiesAround(colCenter, 1.5f, 4.5f, e => e is EntityItem item && item.Alive);

        List<EntityItem> oreEntities = new();
        List<EntityItem> fuelEntities = new();
        List<EntityItem> fluxEntities = new();
        BlastFurnaceRecipe? recipe = ChargeRecipe;
        // When fuelCode is unset the first fuel seen decides the code, and fuel of the other code
        // in the same pass is left lying.
        string? columnFuelCode = fuelCode;

        foreach (EntityItem entityItem in found)
        {
            ItemStack? stack = entityItem.Itemstack;
            if (stack == null || stack.StackSize <= 0) continue;

            EntityPos pos = entityItem.ServerPos;
            if ((int)Math.Floor(pos.X) != bottom.X || (int)Math.Floor(pos.Z) != bottom.Z) continue;

            int y = (int)Math.Floor(pos.Y);
            if (y < bottom.Y - 1 || y > top.Y + 1) continue;

            string code = stack.Collectible.Code.ToString();
            if (code == FluxItemCode)
            {
                fluxEntities.Add(entityItem);
                continue;
            }

            bool isFuel = false;
            foreach (string fuelItemCode in FuelItemCodes)
            {
                if (code != fuelItemCode) continue;

                columnFuelCode ??= code;
                if (code == columnFuelCode)
                {
                    fuelEntities.Add(entityItem);
                }
                isFuel = true;
                break;
            }

            if (!isFuel)
            {
                BlastFurnaceRecipe? itemRecipe = Registry?.GetRecipeForItem(stack);
                if (itemRecipe != null)
                {
                    // Likewise the first ore with a recipe fixes the recipe when no charge is
                    // held; ores of other recipes stay in the column.
                    recipe ??= itemRecipe;
                    if (itemRecipe.Code == recipe.Code)
                    {
                        oreEntities.Add(entityItem);
                    }
                }
            }
        }

        int orePerPortion = 40;
        int fuelPerPortion = BatchFuelItems(MinChargeUnits);
        int fluxPerPortion = BatchFluxItems(MinChargeUnits);
        // With no recipe no portion is taken, even when fuel and flux are present.
        int portions = recipe == null
            ? 0
            : GameMath.Min(freePortions, CountItems(oreEntities) / orePerPortion, CountItems(fuelEntities) / fuelPerPortion, CountItems(fluxEntities) / fluxPerPortion);

        bool charged = false;
        if (portions > 0)
        {
            TakeFromEntities(oreEntities, portions * orePerPortion, (code, taken) =>
            {
                oreItems.TryGetValue(code, out int held);
                oreItems[code] = held + taken;
                oreItemCount += taken;
            });
            TakeFromEntities(fuelEntities, portions * fuelPerPortion, (_, taken) => fuelCount += taken);
            TakeFromEntities(fluxEntities, portions * fluxPerPortion, (_, taken) => fluxCount += taken);

            // recipe is non-null here because portions can only be positive when it is.
            chargeRecipeCode = recipe!.Code;
            chargeMetal = recipe.OutputMetal;
            fuelCode = columnFuelCode;
            charged = true;
        }

        // Tops fuel up toward what all held ore will need, even when no whole portion was charged.
        // Example: 600 units need 6 pieces; with 4 held, up to 2 more are taken.
        int fuelShortfall = BatchFuelItems(OreUnits) - fuelCount;
        if (fuelShortfall > 0 && CountItems(fuelEntities) > 0)
        {
            TakeFromEntities(fuelEntities, fuelShortfall, (_, taken) => fuelCount += taken);
            fuelCode = columnFuelCode;
            charged = true;
        }

        if (charged)
        {
            FinishChargeOperation(colCenter);
        }
    }

    /// <summary>
    /// Plays the charging sound at the column centre and syncs the new counts to clients.
    /// </summary>
    private void FinishChargeOperation(Vec3d colCenter)
    {
        Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/gravel"), colCenter.X, colCenter.Y, colCenter.Z, null, true, 32f, 1f);
        MarkDirty(false);
    }

    /// <summary>
    /// Sums stack sizes across the entities, not the number of entities.
    /// </summary>
    private static int CountItems(List<EntityItem> list)
    {
        int count = 0;
        foreach (EntityItem entityItem in list)
        {
            count += entityItem.Itemstack?.StackSize ?? 0;
        }
        return count;
    }

    /// <summary>
    /// Takes up to count items in list order, reporting each amount with its item code; an emptied
    /// entity is removed from the world, and a partly used one gets its reduced stack assigned
    /// back.
    /// </summary>
    private void TakeFromEntities(List<EntityItem> list, int count, Action<string, int> onTaken)
    {
        foreach (EntityItem entityItem in list)
        {
            if (count <= 0) return;

            ItemStack? stack = entityItem.Itemstack;
            if (stack == null || stack.StackSize <= 0) continue;

            int taken = Math.Min(count, stack.StackSize);
            onTaken(stack.Collectible.Code.ToString(), taken);
            count -= taken;

            if (taken >= stack.StackSize)
            {
                entityItem.Itemstack = null;
                entityItem.Die(EnumDespawnReason.Removed);
            }
            else
            {
                stack.StackSize -= taken;
                entityItem.Itemstack = stack;
            }
        }
    }

    /// <summary>
    /// One row is filled per started 400 units, capped at six: 600 units fill 2 rows and 2400 fill
    /// all 6. Rows are set only on air or on filler of the wrong lit/cold state, so other blocks in
    /// the shaft are never overwritten, and filler above the filled rows is removed.
    /// </summary>
    private void UpdateStackColumn()
    {
        int filledRows = Math.Min(stackPositions.Length, (OreUnits + UnitsPerBatch - 1) / UnitsPerBatch);
        string state = IsBurning ? "lit" : "cold";
        IBlockAccessor blockAccessor = Api.World.BlockAccessor;
        Block? contentsBlock = null;

        for (int i = 0; i < stackPositions.Length; i++)
        {
            Block block = blockAccessor.GetBlock(stackPositions[i]);
            bool isContents = block.Code?.Path.StartsWith("blastfurnacecontents") ?? false;

            if (i < filledRows)
            {
                if ((!isContents || block.Variant["state"] != state) && (isContents || block.Id == 0))
                {
                    // The filler block is looked up at most once per call, and only when a row
                    // needs changing.
                    contentsBlock ??= Api.World.GetBlock(new AssetLocation(ContentsBlockCode + "-" + state));
                    if (contentsBlock != null)
                    {
                        blockAccessor.SetBlock(contentsBlock.Id, stackPositions[i]);
                    }
                }
            }
            else if (isContents)
            {
                blockAccessor.SetBlock(0, stackPositions[i]);
            }
        }
    }

    /// <summary>
    /// Removes only filler blocks, leaving anything else in the shaft in place.
    /// </summary>
    private void ClearStackColumn()
    {
        IBlockAccessor blockAccessor = Api.World.BlockAccessor;
        foreach (BlockPos pos in stackPositions)
        {
            if (blockAccessor.GetBlock(pos).Code?.Path.StartsWith("blastfurnacecontents") ?? false)
            {
                blockAccessor.SetBlock(0, pos);
            }
        }
    }

    /// <summary>
    /// Spawns the held charge one block in front of the controller, ore split into stacks no larger
    /// than each item's max stack size and fuel and flux as single stacks, then zeroes every charge
    /// field.
    /// </summary>
    private void DropCharge()
    {
        Vec3d dropPos = GetRotatedPos(0, 0, 1).ToVec3d().Add(0.5, 0.5, 0.5);

        foreach (var (code, count) in oreItems)
        {
            Item? item = Api.World.GetItem(new AssetLocation(code));
            // Ore whose code no longer resolves to an item is skipped, and its count is discarded
            // when the dictionary is cleared.
            if (item == null) continue;

            int remaining = count;
            while (remaining > 0)
            {
                int size = Math.Min(remaining, item.MaxStackSize);
                Api.World.SpawnItemEntity(new ItemStack(item, size), dropPos);
                remaining -= size;
            }
        }

        if (fuelCount > 0 && fuelCode != null)
        {
            Item? fuelItem = Api.World.GetItem(new AssetLocation(fuelCode));
            if (fuelItem != null)
            {
                Api.World.SpawnItemEntity(new ItemStack(fuelItem, fuelCount), dropPos);
            }
        }

        if (fluxCount > 0)
        {
            Item? fluxItem = Api.World.GetItem(new AssetLocation(FluxItemCode));
            if (fluxItem != null)
            {
                Api.World.SpawnItemEntity(new ItemStack(fluxItem, fluxCount), dropPos);
            }
        }

        oreItems.Clear();
        oreItemCount = 0;
        chargeRecipeCode = null;
        chargeMetal = null;
        fuelCode = null;
        fuelCount = 0;
        fluxCount = 0;
    }

    /// <summary>
    /// Needs both units and a known metal; TryTapMoltenMetal also requires that the metal resolves
    /// to an item.
    /// </summary>
    public bool CanTap => moltenUnits > 0 && moltenMetal != null;

    /// <summary>
    /// Direction of the local +z front for each rotation: the face the player must hammer and the
    /// side GetTapTarget looks at.
    /// </summary>
    public BlockFacing FrontFacing => GetRotationY() switch
    {
        90 => BlockFacing.EAST,
        180 => BlockFacing.NORTH,
        270 => BlockFacing.WEST,
        _ => BlockFacing.SOUTH
    };

    /// <summary>
    /// Looks one block down and one in front; casting sand is returned here only when it is a
    /// channel, otherwise any liquid metal sink found there is used.
    /// </summary>
    private ILiquidMetalSink? GetTapTarget()
    {
        BlockPos targetPos = GetRotatedPos(0, -1, 1);
        BlockEntity? blockEntity = Api.World.BlockAccessor.GetBlockEntity(targetPos);
        if (blockEntity is BlockEntityCastingSand castingSand && castingSand.IsChannel)
        {
            return castingSand;
        }
        if (blockEntity is ILiquidMetalSink sink)
        {
            return sink;
        }
        return null;
    }

    /// <summary>
    /// One-item stack naming the molten metal for the sink; null when MetalResolve finds no item
    /// for it.
    /// </summary>
    private ItemStack? MakeMetalStack()
    {
        Item? item = MetalResolve.BitItem(Api.World, moltenMetal);
        return item != null ? new ItemStack(item, 1) : null;
    }

    /// <summary>
    /// On the client this only runs the checks, shows an error when there is no sink or no room,
    /// and returns true to claim the interaction; the server pours the pool two units at a time
    /// until the sink stops accepting or the pool is empty. Example: 7 units into a sink that keeps
    /// accepting pour as 2, 2, 2, 1.
    /// </summary>
    public bool TryTapMoltenMetal(IPlayer byPlayer)
    {
        if (!CanTap || MakeMetalStack() == null) return false;

        ILiquidMetalSink? target = GetTapTarget();
        if (target == null)
        {
            if (Api.Side == EnumAppSide.Client)
            {
                ((ICoreClientAPI)Api).TriggerIngameError(this, "nocastingsand", "industrialstory:ingameerror-nocastingsand");
            }
            return false;
        }

        if (!target.CanReceive(MakeMetalStack()))
        {
            if (Api.Side == EnumAppSide.Client)
            {
                ((ICoreClientAPI)Api).TriggerIngameError(this, "nomolds", "industrialstory:ingameerror-nomolds");
            }
            return false;
        }

        if (Api.Side != EnumAppSide.Server) return true;

        target.BeginFill(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        while (moltenUnits > 0 && target.CanReceive(MakeMetalStack()))
        {
            int offered = Math.Min(2, moltenUnits);
            int left = offered;
            target.ReceiveLiquidMetal(MakeMetalStack(), ref left, TapTemperature);
            int poured = offered - left;
            // A sink that accepts nothing ends the loop, leaving the rest in the pool.
            if (poured <= 0) break;
            moltenUnits -= poured;
        }
        target.OnPourOver();

        if (moltenUnits <= 0)
        {
            moltenUnits = 0;
            moltenMetal = null;
        }

        Api.World.PlaySoundAt(new AssetLocation("sounds/pourmetal"), Pos, 0.5, byPlayer, true, 32f, 1f);
        MarkDirty(false);
        return true;
    }

    /// <summary>
    /// Tapping needs sneaking, a hammer in the active slot and a click on the front face; when any
    /// of these fails, TryTapMoltenMetal is not called and false is returned.
    /// </summary>
    public bool OnInteract(IPlayer byPlayer, BlockSelection blockSel)
    {
        ItemStack? heldStack = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack;
        return byPlayer.Entity.Controls.ShiftKey
            && heldStack != null
            && heldStack.Collectible.Tool.GetValueOrDefault() == EnumTool.Hammer
            && blockSel.Face == FrontFacing
            && TryTapMoltenMetal(byPlayer);
    }

    /// <summary>
    /// MarkDirty(true) sends the formed flag so the client starts its particle ticks.
    /// </summary>
    public void OnMultiblockFormed()
    {
        IsFormed = true;
        MarkDirty(true);
    }

    /// <summary>
    /// Resets heat, fire, batch and molten pool on both sides; only the server edits the world by
    /// clearing filler blocks and dropping the charge, and MarkDirty(true) syncs the reset state.
    /// </summary>
    public void OnMultiblockDismantled()
    {
        IsFormed = false;
        IsBurning = false;
        furnaceTemperature = 20f;
        extraOxygenRate = 0f;
        fuelHoursRemaining = 0f;
        batchUnits = 0;
        batchProgressHours = 0f;
        fuelBurnedThisBatch = 0;
        moltenUnits = 0;
        moltenMetal = null;

        if (Api?.Side == EnumAppSide.Server)
        {
            ClearStackColumn();
            DropCharge();
        }
        MarkDirty(true);
    }

    /// <summary>
    /// Bellows air counts only while formed and burning; each call adds its amount up to the cap,
    /// so 0.3 and then 0.3 gives 0.5555556 rather than 0.6.
    /// </summary>
    public void BlowAirInto(IWorldAccessor world, BlockPos pos, float amount, BlockFacing direction)
    {
        if (!IsFormed || !IsBurning) return;

        extraOxygenRate = Math.Min(MaxExtraHeatRate, extraOxygenRate + amount);
        MarkDirty(false);
    }

    /// <summary>
    /// Fixed strength of 7 while burning and none otherwise, regardless of temperature.
    /// </summary>
    public float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos)
    {
        return IsBurning ? 7 : 0;
    }

    /// <summary>
    /// Shows formed status, charge out of 2400 units, batch percent, the molten pool, and
    /// temperature once it is above 25 °C.
    /// </summary>
    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);

        if (!IsFormed)
        {
            dsc.AppendLine(Lang.Get("industrialstory:blastfurnace-not-formed"));
            return;
        }

        if (OreUnits > 0)
        {
            dsc.AppendLine(Lang.Get("industrialstory:blastfurnace-charge", OreUnits, StackUnitCapacity, MetalResolve.Name(chargeMetal)));
        }
        else
        {
            dsc.AppendLine(Lang.Get("industrialstory:blastfurnace-ready"));
        }

        if (batchUnits > 0)
        {
            // Example: 1 hour into a 400-unit batch of 2 hours shows 50%.
            int percent = (int)GameMath.Clamp(batchProgressHours / (batchUnits / (float)SmeltUnitsPerHour) * 100f, 0f, 100f);
            dsc.AppendLine(Lang.Get("industrialstory:blastfurnace-smelting", percent));
        }

        if (moltenUnits > 0 && moltenMetal != null)
        {
            dsc.AppendLine(Lang.Get("industrialstory:blastfurnace-molten", moltenUnits, MetalResolve.Name(moltenMetal)));
        }

        if (furnaceTemperature > 25f)
        {
            dsc.AppendLine(Lang.Get("Temperature: {0}°C", (int)furnaceTemperature));
        }
    }

    /// <summary>
    /// Null strings are written as empty strings; ore is saved as a subtree keyed by item code.
    /// </summary>
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetBool("isFormed", IsFormed);
        tree.SetBool("isBurning", IsBurning);
        tree.SetFloat("furnaceTemperature", furnaceTemperature);
        tree.SetFloat("extraOxygenRate", extraOxygenRate);
        tree.SetString("chargeRecipeCode", chargeRecipeCode ?? "");
        tree.SetString("chargeMetal", chargeMetal ?? "");
        tree.SetString("fuelCode", fuelCode ?? "");
        tree.SetInt("fuelCount", fuelCount);
        tree.SetInt("fluxCount", fluxCount);
        tree.SetFloat("fuelHoursRemaining", fuelHoursRemaining);
        tree.SetInt("batchUnits", batchUnits);
        tree.SetFloat("batchProgressHours", batchProgressHours);
        tree.SetInt("fuelBurnedThisBatch", fuelBurnedThisBatch);
        tree.SetInt("moltenUnits", moltenUnits);
        tree.SetString("moltenMetal", moltenMetal ?? "");

        TreeAttribute oreTree = new TreeAttribute();
        foreach (var (code, count) in oreItems)
        {
            oreTree.SetInt(code, count);
        }
        tree["oreItems"] = oreTree;
    }

    /// <summary>
    /// Runs on both sides; on the client it also drives the fire sound.
    /// </summary>
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);

        // Compared before overwriting so the client starts or stops the fire loop only when
        // burning actually changes.
        bool wasBurning = IsBurning;
        IsFormed = tree.GetBool("isFormed");
        IsBurning = tree.GetBool("isBurning");
        if (Api?.Side == EnumAppSide.Client && wasBurning != IsBurning)
        {
            updateSoundState();
        }

        furnaceTemperature = tree.GetFloat("furnaceTemperature", 20f);
        extraOxygenRate = tree.GetFloat("extraOxygenRate");

        chargeRecipeCode = tree.GetString("chargeRecipeCode", null);
        // Empty strings written by ToTreeAttributes for null fields are mapped back to null here
        // and below.
        if (string.IsNullOrEmpty(chargeRecipeCode)) chargeRecipeCode = null;

        chargeMetal = tree.GetString("chargeMetal", null);
        if (string.IsNullOrEmpty(chargeMetal)) chargeMetal = null;

        fuelCode = tree.GetString("fuelCode", null);
        if (string.IsNullOrEmpty(fuelCode)) fuelCode = null;

        fuelCount = tree.GetInt("fuelCount");
        fluxCount = tree.GetInt("fluxCount");
        fuelHoursRemaining = tree.GetFloat("fuelHoursRemaining");
        batchUnits = tree.GetInt("batchUnits");
        batchProgressHours = tree.GetFloat("batchProgressHours");
        fuelBurnedThisBatch = tree.GetInt("fuelBurnedThisBatch");
        moltenUnits = tree.GetInt("moltenUnits");

        moltenMetal = tree.GetString("moltenMetal", null);
        if (string.IsNullOrEmpty(moltenMetal)) moltenMetal = null;

        // Ore is rebuilt from the subtree, skipping non-positive counts, and oreItemCount is
        // recomputed as their sum.
        oreItems.Clear();
        oreItemCount = 0;
        if (tree["oreItems"] is ITreeAttribute oreTree)
        {
            foreach (KeyValuePair<string, IAttribute> entry in oreTree)
            {
                int count = oreTree.GetInt(entry.Key);
                if (count > 0)
                {
                    oreItems[entry.Key] = count;
                    oreItemCount += count;
                }
            }
        }
    }

    /// <summary>
    /// Stops the fire loop when the block is removed; stopSound does nothing when no sound is
    /// loaded.
    /// </summary>
    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        stopSound();
    }

    /// <summary>
    /// Stops the fire loop when the chunk unloads, so no sound is left playing for a block that is
    /// gone.
    /// </summary>
    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        stopSound();
    }
}
