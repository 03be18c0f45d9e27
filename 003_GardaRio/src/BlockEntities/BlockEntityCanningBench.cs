/*
 * Runs a six-slot bench that turns a container item and up to four ingredient stacks into one
 * packed food item after a two-second timer on the server. A player begins through OnPackingStart,
 * which checks CanStartPacking and records that player; a 50 ms server tick then adds elapsed
 * time, throttles progress packets to nearby clients, and at two seconds calls DoPackingResult and
 * resets state. DoPackingResult picks the highest-scoring matching cooking recipe and builds a can
 * item or filled jar block carrying recipe, serving, name, texture and packed-ingredient
 * attributes. It then consumes the inputs and fills the result slot. Slot changes on the server
 * reach UpdateBenchBlockVisual through OnInvSlotModified, which exchanges the block for the
 * variant matching the container and fill state. Clients learn progress only through
 * ApplyClientProgress, which also starts and stops the bench sound.
 */
using System;
using GardaRio.Config;
using GardaRio.Inventory;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GardaRio.BlockEntities;

/// <summary>
/// Manages the canning bench: shared inventory, packing timer, and block visual swapping.
/// The bench has 6 inventory slots:
///   0     — Container slot: accepts empty can or empty jar
///   1-4   — Ingredient slots: cooked meal ingredients
///   5     — Result slot: completed canned/jarred food
/// </summary>
public class BlockEntityCanningBench : BlockEntityContainer
{
    /// <summary>
    /// Created lazily by EnsureInventory, because FromTreeAttributes may run before Initialize and
    /// needs somewhere to load saved slots into.
    /// </summary>
    private InventoryCanningBench inv;

    private const float PackSeconds = 2f;
    /// <summary>
    /// Seconds accumulated by OnServerTick for the current pack; reset to zero on start, completion
    /// and cancel.
    /// </summary>
    private float packElapsedSeconds;
    /// <summary>
    /// Server-side packing flag, set only in OnPackingStart and cleared on completion or by
    /// OnPackingStop.
    /// </summary>
    private bool isPacking;
    /// <summary>
    /// UID of the player who started the current pack; while set, other players are refused by
    /// CanStartPacking and ignored by the step and stop handlers.
    /// </summary>
    private string packingPlayerUid;

    private ILoadedSound benchSound;
    /// <summary>
    /// Zero means no listener is registered; Initialize tests it so a second Initialize adds no
    /// second listener, and the remove and unload handlers set it back to zero.
    /// </summary>
    private long tickListenerId;

    /// <summary>
    /// With 50 ms ticks, the accumulator reaches 0.1 s roughly every second tick, so about ten
    /// progress packets go out per second during a pack.
    /// </summary>
    private const float ProgressSendInterval = 0.1f;
    private float progressSendAccum;

    /// <summary>
    /// Set while UpdateBenchBlockVisual exchanges the block, so any nested call during the exchange
    /// returns at once instead of starting a second swap.
    /// </summary>
    private bool isExchangingBlock;

    /// <summary>
    /// GetDesiredVisualState derives a value from slot 0's container type and whether any
    /// ingredient slot is filled; UpdateBenchBlockVisual maps each value to a block code prefix.
    /// </summary>
    private enum BenchVisualState
    {
        Empty = 0,
        HasCan = 1,
        Filled = 2,
        HasJar = 3,
        JarFilled = 4
    }

    /// <summary>
    /// Starts at -1, which matches no member, so the first UpdateBenchBlockVisual call never takes
    /// the unchanged-state shortcut and always inspects the block code.
    /// </summary>
    private BenchVisualState lastVisualState = (BenchVisualState)(-1);

    public override InventoryBase Inventory => inv;

    /// <summary>
    /// Also forms the inventory id in Initialize; a bench at 10/64/-5 gets "canningbench-10/64/-5".
    /// </summary>
    public override string InventoryClassName => "canningbench";

    /// <summary>
    /// Fraction from 0 to 1. The server writes it in OnServerTick, clients write it clamped in
    /// ApplyClientProgress, and FromTreeAttributes resets it to 0 on every sync.
    /// </summary>
    public float ClientProgress { get; private set; }

    public bool IsPackingClient { get; private set; }

    public bool IsPackingServer => isPacking;

    /// <summary>
    /// Returns at once when the inventory exists, so Initialize and FromTreeAttributes can both
    /// call it in either order without a second inventory or a duplicate slot subscription.
    /// LateInitialize in Initialize later replaces the temporary id.
    /// </summary>
    private void EnsureInventory(ICoreAPI api)
    {
        if (inv != null) return;

        inv = new InventoryCanningBench("gardario:canningbench-temp", api);

        // Wire up slot-modified listener so visual updates on inventory changes
        inv.SlotModified += OnInvSlotModified;

        // Pos can still be null when FromTreeAttributes runs first; Initialize assigns it again in
        // that case.
        if (Pos != null)
        {
            inv.Pos = Pos;
        }
    }

    private void OnInvSlotModified(int slotId)
    {
        // Api is null before Initialize, for example while FromTreeAttributes loads saved slots.
        // The visual then waits for Initialize, which calls UpdateBenchBlockVisual on the server.
        if (Api != null)
        {
            // The block swap happens before MarkDirty, so the dirty update is sent after the
            // variant has changed.
            if (Api.Side == EnumAppSide.Server)
            {
                // Server side: set dirty flag and update visual immediately
                UpdateBenchBlockVisual();
                MarkDirty(true);
            }
            else
            {
                // Client side: mark dirty but don't update visual.
                // Let the server's visual update (via FromTreeAttributes) reach the client first.
                MarkDirty(false);
            }
        }
        else
        {
            // Not fully initialized, wait for Initialize() to complete
            MarkDirty(true);
        }
    }

    /// <summary>
    /// Determine the desired visual state based on current inventory contents.
    /// </summary>
    private BenchVisualState GetDesiredVisualState()
    {
        if (inv == null)
            return BenchVisualState.Empty;

        // An empty container slot always shows the base bench, even if ingredients are still in
        // slots 1-4.
        if (inv[0].Empty)
            return BenchVisualState.Empty;

        AssetLocation containerCode = inv[0].Itemstack?.Collectible?.Code;
        // Only gardario codes whose path starts with "jar-" count as jars; every other container,
        // from any domain, falls into the can states.
        bool isJar = containerCode != null && containerCode.Domain == "gardario" && containerCode.Path.StartsWith("jar-");
        bool hasIngredients = false;
        // One non-empty ingredient slot is enough; the loop stops at the first.
        for (int i = 1; i <= 4; i++)
        {
            if (!inv[i].Empty)
            {
                hasIngredients = true;
                break;
            }
        }

        if (isJar)
        {
            return hasIngredients ? BenchVisualState.JarFilled : BenchVisualState.HasJar;
        }
        else
        {
            return hasIngredients ? BenchVisualState.Filled : BenchVisualState.HasCan;
        }
    }

    /// <summary>
    /// Swaps the bench block between its base, -can/-jar and -filled/-jarfilled variants, preserving orientation and wood variant.
    /// Called on server side when the inventory changes.
    /// </summary>
    private void UpdateBenchBlockVisual()
    {
        if (Api == null || Pos == null) return;
        // Block swaps run only on the server.
        if (Api.Side != EnumAppSide.Server) return;
        if (inv == null) return;
        if (isExchangingBlock) return;

        BenchVisualState desiredState = GetDesiredVisualState();
        // Skips the lookup when the state has not changed since the last swap or confirmed match.
        if (desiredState == lastVisualState) return;

        // Read orientation from current block
        string orientation = "north";
        // Falls back to "north" when the current block has no horizontalorientation variant.
        if (Block?.Variant != null && Block.Variant.TryGetValue("horizontalorientation", out string storedOrientation)
            && storedOrientation != null)
        {
            orientation = storedOrientation;
        }

        // Read wood variant from current block
        string woodType = null;
        // woodType stays null for blocks without a wood variant, which selects the shorter
        // two-part code further down.
        if (Block?.Variant != null && Block.Variant.TryGetValue("wood", out string w) && w != null)
        {
            woodType = w;
        }

        string targetBase = desiredState switch
        {
            BenchVisualState.Empty => "canningbench",
            BenchVisualState.HasCan => "canningbench-can",
            BenchVisualState.Filled => "canningbench-filled",
            BenchVisualState.HasJar => "canningbench-jar",
            BenchVisualState.JarFilled => "canningbench-jarfilled",
            _ => "canningbench"
        };

        // Check if current block code already matches the target visual
        string currentPath = Block?.Code?.Path ?? "";
        // The generic "canningbench-" prefix is tested last because it also begins every variant
        // path. For example, "canningbench-filled-oak-north" gives canningbench-filled, while
        // "canningbench-oak-north" gives canningbench. A path without any of these prefixes is
        // kept whole.
        string currentBase = currentPath.StartsWith("canningbench-jarfilled-") ? "canningbench-jarfilled" :
                             currentPath.StartsWith("canningbench-jar-") ? "canningbench-jar" :
                             currentPath.StartsWith("canningbench-filled-") ? "canningbench-filled" :
                             currentPath.StartsWith("canningbench-can-") ? "canningbench-can" :
                             currentPath.StartsWith("canningbench-") ? "canningbench" :
                             currentPath;
        // The block already shows the right variant, for example after a reload, so only the
        // cached state is updated.
        if (currentBase == targetBase)
        {
            lastVisualState = desiredState;
            return;
        }

        // Block code includes wood type if present
        AssetLocation targetLoc = woodType != null
            ? new AssetLocation(Block.Code.Domain, $"{targetBase}-{woodType}-{orientation}")
            : new AssetLocation(Block.Code.Domain, targetBase + "-" + orientation);
        // Example: HasJar with wood "oak" and orientation "east" looks up
        // "canningbench-jar-oak-east" in the current block's domain; without a wood variant it
        // becomes "canningbench-jar-east".
        Block newBlock = Api.World.GetBlock(targetLoc);
        // A missing variant leaves both the block and lastVisualState unchanged, so the next call
        // tries again.
        if (newBlock == null) return;

        // The finally clears the guard even if the exchange throws, so later calls are not
        // blocked.
        try
        {
            isExchangingBlock = true;
            Api.World.BlockAccessor.ExchangeBlock(newBlock.Id, Pos);
            // Recorded only after the exchange returns; if the exchange throws, the old state
            // stays cached.
            lastVisualState = desiredState;

            // Re-sync inventory to client so packing state reaches client BE
            MarkDirty(true);
            Api.World.BlockAccessor.MarkBlockEntityDirty(Pos);
        }
        finally
        {
            isExchangingBlock = false;
        }
    }

    public override void Initialize(ICoreAPI api)
    {
        // The inventory may already exist from FromTreeAttributes. Pos is assigned again because
        // the inventory may have been created before Pos was known.
        EnsureInventory(api);
        if (inv != null && Pos != null)
        {
            inv.Pos = Pos;
        }

        base.Initialize(api);

        if (inv != null && Pos != null)
        {
            // Gives the inventory its final id built from the position, replacing the temporary id
            // from EnsureInventory.
            inv.LateInitialize(InventoryClassName + "-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
        }

        // Server: register tick listener for packing timer
        if (api.Side == EnumAppSide.Server && tickListenerId == 0)
        {
            // Progress uses the real dt passed to each call, so the two seconds are measured in
            // elapsed time, at about 40 calls per pack.
            tickListenerId = RegisterGameTickListener(OnServerTick, 50); // every 50ms
            // Brings the block variant in line with slots loaded from save, because slot events
            // during loading arrived before Api was set.
            UpdateBenchBlockVisual();
        }

        // Client: load the packing sound
        if (api.Side == EnumAppSide.Client)
        {
            ICoreClientAPI capi = api as ICoreClientAPI;
            if (capi != null)
            {
                // Not looping and not disposed on finish, so ApplyClientProgress can restart the
                // same sound for each pack. It is disposed in OnBlockRemoved or OnBlockUnloaded;
                // the position is the block's centre.
                benchSound = capi.World.LoadSound(new SoundParams
                {
                    Location = new AssetLocation("gardario", "sounds/blocks/canning-bench"),
                    ShouldLoop = false,
                    Position = Pos.ToVec3f().Add(0.5f, 0.5f, 0.5f),
                    DisposeOnFinish = false,
                    Volume = 1.0f,
                    Range = 8f
                });
            }
        }
    }

    /// <summary>Called by client when receiving packing progress packet.</summary>
    public void ApplyClientProgress(float progress, bool packing)
    {
        // Only transitions touch the sound. Repeated packets with packing true leave a playing
        // sound alone, but restart it once it has finished.
        ClientProgress = GameMath.Clamp(progress, 0f, 1f);
        IsPackingClient = packing;

        if (benchSound != null)
        {
            if (packing && !benchSound.IsPlaying)
            {
                benchSound.Start();
            }
            else if (!packing && benchSound.IsPlaying)
            {
                benchSound.Stop();
            }
        }
    }

    private void SendProgressToClients(float progress, bool packing)
    {
        // Returns without sending on clients, where Api is not a server API.
        if (Api == null || Pos == null) return;

        ICoreServerAPI sapi = Api as ICoreServerAPI;
        if (sapi == null) return;

        Networking.CanningProgressPacket packet = new Networking.CanningProgressPacket
        {
            X = Pos.X,
            Y = Pos.Y,
            Z = Pos.Z,
            Progress = GameMath.Clamp(progress, 0f, 1f),
            IsPacking = packing
        };

        // Sent through the helper with a range of 24 around Pos; the position in the packet lets
        // each client find the matching bench.
        Networking.NetworkBroadcastHelper.SendToNearbyPlayers(sapi, Pos, packet, 24f);
    }

    // ======================== Server-Side Packing Timer ========================

    /// <summary>Called every 50ms on server. Accumulates packing progress.</summary>
    private void OnServerTick(float dt)
    {
        if (Api == null || inv == null) return;
        if (Api.Side != EnumAppSide.Server) return;
        // The listener fires for the bench's whole lifetime but does work only while a pack is
        // active.
        if (!isPacking) return;

        packElapsedSeconds += dt;
        // Example: after 1.5 s of accumulated dt, progress is 0.75; past 2 s it clamps to 1.
        float progress = GameMath.Clamp(packElapsedSeconds / 2.0f, 0f, 1f);
        ClientProgress = progress;

        // Throttle progress packet sends to reduce network overhead
        progressSendAccum += dt;
        if (progressSendAccum >= ProgressSendInterval)
        {
            progressSendAccum = 0f;
            SendProgressToClients(progress, true);
        }

        // Completion depends only on elapsed time, so the pack finishes at two seconds unless
        // OnPackingStop cancels it first.
        if (packElapsedSeconds >= 2.0f)
        {
            // Packing complete
            isPacking = false;
            // State is cleared before DoPackingResult, so when that returns early (no recipe, a
            // jam recipe in a can, a missing item) the pack still ends with nothing consumed.
            packElapsedSeconds = 0f;
            progressSendAccum = 0f;

            DoPackingResult();

            ClientProgress = 0f;
            packingPlayerUid = null;
            // A final packet with packing false tells clients to reset progress and stop the
            // sound.
            SendProgressToClients(0f, false);

            // Update bench visual after packing changes inventory
            UpdateBenchBlockVisual();
        }
    }

    // ======================== Packing Start/Stop/Step ========================

    /// <summary>Server-side check whether packing may start.</summary>
    public bool CanStartPacking(IPlayer player)
    {
        // Must be on server side
        if (Api.Side != EnumAppSide.Server) return false;
        // The cheap slot checks run first; the scan over all cooking recipes runs only after they
        // pass.
        if (inv == null) return false;

        // Result slot must be empty
        if (!inv[5].Empty) return false;

        // Container slot must have an item
        if (inv[0].Empty) return false;

        // At least one ingredient slot must be filled
        bool hasIngredient = false;
        for (int i = 1; i <= 4; i++)
        {
            if (!inv[i].Empty)
            {
                hasIngredient = true;
                break;
            }
        }
        if (!hasIngredient) return false;

        // If already packing, only the same player may continue
        if (isPacking && packingPlayerUid != null && player.PlayerUID != packingPlayerUid)
            return false;

        // Check for a valid recipe match
        if (!HasValidRecipeMatch()) return false;

        return true;
    }

    /// <summary>
    /// A repeated start from the packing player is ignored, so the timer is not reset. A different
    /// player is refused by CanStartPacking while a pack is active.
    /// </summary>
    public void OnPackingStart(IPlayer player)
    {
        // Server only
        if (Api.Side != EnumAppSide.Server) return;

        // If already packing with same player, ignore
        if (isPacking && packingPlayerUid != null && player.PlayerUID == packingPlayerUid) return;

        if (!CanStartPacking(player)) return;

        isPacking = true;
        packElapsedSeconds = 0f;
        progressSendAccum = 0f;
        // The starting player's UID is kept so that only this player can stop the pack.
        packingPlayerUid = player.PlayerUID;
        ClientProgress = 0f;

        SendProgressToClients(0f, true);
        // Marks the block entity dirty so clients receive updated block entity data.
        ForceInventorySync();
    }

    /// <summary>
    /// Progress does not use secondsUsed; OnServerTick alone times the pack.
    /// </summary>
    public void OnPackingStep(float secondsUsed, IPlayer player)
    {
        if (Api.Side != EnumAppSide.Server) return;
        if (!isPacking) return;

        // Validate the player hasn't switched or left
        if (packingPlayerUid != null && player.PlayerUID != packingPlayerUid)
            return;
    }

    public void OnPackingStop(float secondsUsed, IPlayer player)
    {
        if (Api.Side != EnumAppSide.Server) return;
        if (!isPacking) return;

        // Ignore stops from players who didn't start packing
        if (packingPlayerUid != null && player.PlayerUID != packingPlayerUid)
            return;

        // Cancelling discards all elapsed time and consumes nothing; a new start begins again from
        // zero.
        isPacking = false;
        packElapsedSeconds = 0f;
        progressSendAccum = 0f;
        ClientProgress = 0f;
        packingPlayerUid = null;

        SendProgressToClients(0f, false);
        ForceInventorySync();

        // Update bench visual after packing cancelled
        UpdateBenchBlockVisual();
    }

    // ======================== Recipe Validation ========================

    /// <summary>
    /// Check if the ingredient slots match any registered cooking recipe.
    /// </summary>
    private bool HasValidRecipeMatch()
    {
        if (Api == null || inv == null) return false;

        // Array index 0 holds ingredient slot 1; empty slots give null entries.
        ItemStack[] possIngredients = new ItemStack[4];
        for (int i = 0; i < 4; i++)
        {
            possIngredients[i] = inv[i + 1].Itemstack;
        }

        RecipeRegistrySystem rrs = Api.ModLoader.GetModSystem<RecipeRegistrySystem>();
        if (rrs?.CookingRecipes == null) return false;

        foreach (CookingRecipe recipe in rrs.CookingRecipes)
        {
            if (recipe?.Ingredients == null) continue;
            int finalServings = 0;
            // Matches reports servings through finalServings; a match with zero servings does not
            // count. The first qualifying recipe ends the scan.
            if (recipe.Matches(possIngredients, ref finalServings) && finalServings > 0)
            {
                return true;
            }
        }

        return false;
    }

    // ======================== Packing Result Logic ========================

    /// <summary>
    /// Computes and places the finished canned/jarred good into the result slot.
    /// Handles recipe matching, container detection, quantity limits, label assignment, and texture selection.
    /// </summary>
    private void DoPackingResult()
    {
        if (inv == null || Api == null) return;

        // Guard: container slot must be filled
        if (inv[0].Empty) return;

        // Guard: result slot must be empty
        if (!inv[5].Empty) return;

        // Build ingredient array from slots 1-4
        ItemStack[] possIngredients = new ItemStack[4];
        for (int i = 0; i < 4; i++)
        {
            // Clones are passed to matching and to the label and texture helpers; the live slot
            // stacks are read again when consuming.
            possIngredients[i] = inv[i + 1].Itemstack?.Clone();
        }

        // Find matching recipe — highest specificity score wins
        RecipeRegistrySystem rrs = Api.ModLoader.GetModSystem<RecipeRegistrySystem>();
        if (rrs?.CookingRecipes == null) return;

        CookingRecipe bestRecipe = null;
        int bestServings = 0;
        // The null test lets the first match win even with a negative score. Later matches must
        // score strictly higher, so on a tie the recipe earlier in registry order stays.
        int bestScore = int.MinValue;

        foreach (CookingRecipe recipe in rrs.CookingRecipes)
        {
            if (recipe?.Ingredients == null) continue;
            int finalServings = 0;
            if (recipe.Matches(possIngredients, ref finalServings) && finalServings > 0)
            {
                int candidateScore = ComputeRecipeSpecificityScore(recipe, finalServings);
                if (bestRecipe == null || candidateScore > bestScore)
                {
                    bestRecipe = recipe;
                    bestServings = finalServings;
                    bestScore = candidateScore;
                }
            }
        }

        if (bestRecipe == null || bestServings <= 0) return;

        // Check container type — can or jar
        AssetLocation containerCode = inv[0].Itemstack?.Collectible?.Code;
        bool isCanBench = containerCode != null && containerCode.Domain == "gardario" && containerCode.Path.StartsWith("can-");
        bool isJarBench = containerCode != null && containerCode.Domain == "gardario" && containerCode.Path.StartsWith("jar-");

        // Reject jam recipe in cans
        if (bestRecipe.Code != null && bestRecipe.Code.ToString().ToLowerInvariant().Contains("jam") && isCanBench)
        {
            // Any recipe whose code contains "jam" is refused for a can container; all inputs stay
            // in place and the pack yields nothing.
            return;
        }

        // Clamp servings by container max
        int maxServings = isJarBench ? ModSystemCannedGoodsConfig.ServingsPerJar : ModSystemCannedGoodsConfig.ServingsPerCan;
        // Example: 6 matched servings against a limit of 4 gives 4, so ingredients are consumed
        // for 4 servings only.
        bestServings = GameMath.Clamp(bestServings, 1, maxServings);

        // Determine label text from recipe or ingredients
        string labelCode = DetermineLabel(bestRecipe, possIngredients);
        string textureOverride = DetermineTexture(bestRecipe, possIngredients);

        // Build result item based on container type
        AssetLocation loc = inv[0].Itemstack?.Collectible?.Code;
        ItemStack result;
        // The jar branch needs a gardario "jar-…-empty" code: "jar-glass-empty" gives material
        // "glass" and block "jar-glass-filled". Any other container takes the can branch.
        if (loc != null && loc.Domain == "gardario" && loc.Path.StartsWith("jar-") && loc.Path.EndsWith("-empty"))
        {
            // Jar
            string material = loc.Path.Substring("jar-".Length).Replace("-empty", "");
            Block jarBlock = Api.World.GetBlock(new AssetLocation("gardario", "jar-" + material + "-filled"));
            if (jarBlock == null) return;
            result = new ItemStack(jarBlock, 1);
        }
        else
        {
            // Can — use collectible item
            Item cannedItem = Api.World.GetItem(new AssetLocation("gardario", "can-filled-" + labelCode));
            if (cannedItem == null) return;
            result = new ItemStack(cannedItem, 1);
        }

        // Build packed contents tree from the input stacks
        if (result.Attributes == null)
        {
            result.Attributes = new TreeAttribute();
        }

        result.Attributes.SetString("recipeCode", bestRecipe.Code.ToString());
        result.Attributes.SetFloat("quantityServings", bestServings);
        result.Attributes.SetString("mealName", bestRecipe.GetOutputName(Api.World, possIngredients));
        result.Attributes.SetString("contentTexture", textureOverride);

        // Jar packages: store label and transition state
        AssetLocation jarCheck = inv[0].Itemstack?.Collectible?.Code;
        // Label and freshness are added whenever the container path starts with "jar-".
        if (jarCheck != null && jarCheck.Path.StartsWith("jar-"))
        {
            result.Attributes.SetString("labelCode", DetermineJarLabel(bestRecipe, possIngredients));
            StampJarTransitionState(result, bestRecipe, possIngredients);
        }

        TreeAttribute packedContents = new TreeAttribute();
        // Entries are keyed "0", "1" and so on in the order of the slots that gave something, so
        // empty slots leave no gaps.
        int count = 0;

        for (int i = 1; i <= 4; i++)
        {
            if (inv[i].Empty) continue;

            ItemStack stack = inv[i].Itemstack;
            if (stack == null) continue;

            CookingRecipeIngredient ingredient = bestRecipe.GetIngrendientFor(stack);
            // Amount taken is the per-serving stack size times servings; 2 per serving at 3
            // servings takes 6. Without a matching ingredient entry the portion defaults to 1.
            int portionSize = ingredient?.GetMatchingStack(stack)?.StackSize ?? 1;
            int totalTook = portionSize * bestServings;

            // Handle liquid container portions
            WaterTightContainableProps liqProps = BlockLiquidContainerBase.GetContainableProps(stack);
            if (liqProps != null && ingredient != null)
            {
                // Liquids are measured in litres instead: 3 servings × 100 items per litre × 0.1
                // litres per portion gives 30 after truncation, which is then multiplied by
                // portionSize.
                int skipCount = (int)(bestServings * liqProps.ItemsPerLitre * ingredient.PortionSizeLitres);
                totalTook = portionSize * skipCount;
            }

            // Never takes more than the slot holds; a result of zero leaves the slot untouched and
            // adds no packed entry.
            totalTook = GameMath.Clamp(totalTook, 0, stack.StackSize);

            if (totalTook > 0)
            {
                // Store the ingredient item before consuming it (preserving its spoilage state)
                stack.Collectible.UpdateAndGetTransitionStates(Api.World, inv[i]);
                ItemStack pkg = stack.Clone();
                pkg.StackSize = totalTook;
                packedContents.SetAttribute(count.ToString(), new ItemstackAttribute(pkg));
                count++;
                inv[i].TakeOut(totalTook);
                inv[i].MarkDirty();
            }
        }

        result.Attributes["contents"] = packedContents;

        // Consume the container from slot 0
        inv[0].TakeOut(1);
        inv[0].MarkDirty();

        // Place result in slot 5
        inv[5].Itemstack = result;
        inv[5].MarkDirty();

        ForceInventorySync();
    }

    #region Label & Texture Detection

    /// <summary>
    /// A single distinct food ingredient picks its own fill texture; otherwise the dish keyword in
    /// the recipe code decides, with the red meat fill as the last fallback.
    /// </summary>
    private static string DetermineTexture(CookingRecipe recipe, ItemStack[] inputStacks)
    {
        string code = recipe.Code?.ToString()?.ToLowerInvariant() ?? "";

        // Single-ingredient meals: match the ingredient (most specific)
        System.Collections.Generic.HashSet<string> ingredients = new System.Collections.Generic.HashSet<string>();
        foreach (ItemStack stack in inputStacks)
        {
            if (stack == null) continue;
            // The full code, including its domain, is lowercased, so the tests below match
            // substrings anywhere in it.
            string ingredientCode = stack.Collectible?.Code?.ToString()?.ToLowerInvariant();
            if (string.IsNullOrEmpty(ingredientCode)) continue;
            // Skip non-food ingredients (liquids, sweeteners, salt)
            if (ingredientCode.Contains("honeyportion") || ingredientCode.Contains("agave")
                || ingredientCode.Contains("waterportion") || ingredientCode.Contains("salt"))
                continue;
            // Ingredients filtered out above are ignored, so fruit plus honey still counts as one
            // ingredient.
            ingredients.Add(ingredientCode);
        }

        // Duplicates across slots collapse in the set, so four stacks of the same item count as
        // one.
        if (ingredients.Count == 1)
        {
            string match = MatchIngredientTexture(System.Linq.Enumerable.First(ingredients));
            if (match != null) return match;
        }

        // Multi-ingredient meals: match the base dish type
        if (code.Contains("meatystew")) return "game:block/food/pie/fill-redmeat";
        if (code.Contains("vegetablestew")) return "game:block/food/pie/fill-mixedvegetable";
        if (code.Contains("porridge")) return "game:block/food/pie/fill-potato";
        if (code.Contains("scrambledeggs")) return "game:block/food/pie/fill-mixedcheese";
        if (code.Contains("soup")) return "game:block/food/pie/fill-mixedpotpie";
        if (code.Contains("jam")) return "game:block/food/pie/fill-mixedfruit";
        if (code.Contains("spam")) return "game:block/food/pie/fill-potato";
        if (code.Contains("augratin")) return "game:block/food/pie/fill-mixedcheese";
        if (code.Contains("compote")) return "game:block/food/pie/fill-mixedfruit";
        if (code.Contains("pastahot")) return "game:block/food/pie/fill-mixedpotpie";
        if (code.Contains("riceandbeans")) return "game:block/food/pie/fill-soybean";
        return "game:block/food/pie/fill-redmeat";
    }

    /// <summary>
    /// Substring tests run top to bottom and the first hit wins. "plumnatal" is tested before
    /// "plum", the coloured mushroom names before plain "mushroom", and the named cheeses before
    /// "cheese".
    /// </summary>
    private static string MatchIngredientTexture(string code)
    {
        // Fruits
        if (code.Contains("apple")) return "game:block/food/pie/fill-apple";
        if (code.Contains("blueberry")) return "game:block/food/pie/fill-blueberry";
        if (code.Contains("blackberry")) return "game:block/food/pie/fill-blackberry";
        if (code.Contains("blackcurrant")) return "game:block/food/pie/fill-blackcurrant";
        if (code.Contains("redcurrant")) return "game:block/food/pie/fill-redcurrant";
        if (code.Contains("whitecurrant")) return "game:block/food/pie/fill-whitecurrant";
        if (code.Contains("cherry")) return "game:block/food/pie/fill-cherry";
        if (code.Contains("cloudberry")) return "game:block/food/pie/fill-cloudberry";
        if (code.Contains("cranberry")) return "game:block/food/pie/fill-cranberry";
        if (code.Contains("gooseberry")) return "game:block/food/pie/fill-gooseberry";
        if (code.Contains("mango")) return "game:block/food/pie/fill-mango";
        if (code.Contains("orange")) return "game:block/food/pie/fill-orange";
        if (code.Contains("peach")) return "game:block/food/pie/fill-peach";
        if (code.Contains("pear")) return "game:block/food/pie/fill-pear";
        if (code.Contains("pineapple")) return "game:block/food/pie/fill-pineapple";
        if (code.Contains("plumnatal")) return "game:block/food/pie/fill-plumnatal";
        if (code.Contains("plum")) return "game:block/food/pie/fill-plum";
        if (code.Contains("pomegranate")) return "game:block/food/pie/fill-pomegranate";
        if (code.Contains("raspberry")) return "game:block/food/pie/fill-raspberry";
        if (code.Contains("strawberry")) return "game:block/food/pie/fill-strawberry";
        if (code.Contains("lychee")) return "game:block/food/pie/fill-lychee";
        if (code.Contains("guava")) return "game:block/food/pie/fill-guava";
        if (code.Contains("kumquat")) return "game:block/food/pie/fill-kumquat";
        if (code.Contains("beautyberry")) return "game:block/food/pie/fill-beautyberry";
        if (code.Contains("cactusfruit")) return "game:block/food/pie/fill-cactusfruit";
        if (code.Contains("naranjilla")) return "game:block/food/pie/fill-naranjilla";
        if (code.Contains("saguaro")) return "game:block/food/pie/fill-saguaro";

        // Vegetables
        if (code.Contains("cabbage")) return "game:block/food/pie/fill-cabbage";
        if (code.Contains("carrot")) return "game:block/food/pie/fill-carrot";
        if (code.Contains("turnip")) return "game:block/food/pie/fill-turnip";
        if (code.Contains("parsnip")) return "game:block/food/pie/fill-parsnip";
        if (code.Contains("onion")) return "game:block/food/pie/fill-onion";
        if (code.Contains("bellpepper")) return "game:block/food/pie/fill-bellpepper";
        if (code.Contains("aubergine")) return "game:block/food/pie/fill-aubergine";
        if (code.Contains("tomato")) return "game:block/food/pie/fill-tomato";
        if (code.Contains("pumpkin")) return "game:block/food/pie/fill-pumpkin";
        if (code.Contains("olive")) return "game:block/food/pie/fill-olive";
        if (code.Contains("fennel")) return "game:block/food/pie/fill-fennel";
        if (code.Contains("cassava")) return "game:block/food/pie/fill-cassava";
        if (code.Contains("breadfruit")) return "game:block/food/pie/fill-breadfruit";

        // Potato and meats
        if (code.Contains("potato")) return "game:block/food/pie/fill-potato";
        if (code.Contains("redmeat")) return "game:block/food/pie/fill-redmeat";
        if (code.Contains("poultry")) return "game:block/food/pie/fill-poultry";
        if (code.Contains("bushmeat")) return "game:block/food/pie/fill-bushmeat";
        if (code.Contains("fish")) return "game:block/food/pie/fill-fish";

        // Mushrooms
        if (code.Contains("mushroom-black")) return "game:block/food/pie/fill-mushroomblack";
        if (code.Contains("mushroom-blue")) return "game:block/food/pie/fill-mushroomblue";
        if (code.Contains("mushroom-brown")) return "game:block/food/pie/fill-mushroombrown";
        if (code.Contains("mushroom-orang")) return "game:block/food/pie/fill-mushroomorange";
        if (code.Contains("mushroom-red")) return "game:block/food/pie/fill-mushroomred";
        if (code.Contains("mushroom")) return "game:block/food/pie/fill-mushroomblack";

        // Cheese
        if (code.Contains("cottagecheese")) return "game:block/food/pie/fill-cottagecheese";
        if (code.Contains("bluecheese")) return "game:block/food/pie/fill-bluecheese";
        if (code.Contains("cheddar")) return "game:block/food/pie/fill-cheddar";
        if (code.Contains("cheese")) return "game:block/food/pie/fill-mixedcheese";

        // Nuts & Legumes
        if (code.Contains("peanut")) return "game:block/food/pie/fill-peanut";
        if (code.Contains("walnut")) return "game:block/food/pie/fill-walnut";
        if (code.Contains("soybean")) return "game:block/food/pie/fill-soybean";

        return null; // no match — caller handles fallback
    }

    /// <summary>Label names in priority order — specific labels before generic "meal".</summary>
    private static readonly string[] CanLabelNames = new string[] {
        "redmeat", "poultry", "fish", "bushmeat", "mushroom", "carrot",
        "porridge", "meal", "cabbage", "turnip", "parsnip", "onion",
    };

    /// <summary>
    /// Searched in order by DetermineJarLabel; the first name found in the recipe code or in the
    /// single ingredient's code wins.
    /// </summary>
    private static readonly string[] JarLabelNames = new string[] {
        "redmeat", "poultry", "fish", "bushmeat", "mushroom", "carrot",
        "porridge", "meal", "cabbage", "turnip", "parsnip", "onion",
    };

    /// <summary>
    /// The recipe code is checked first, including "meal", so a code containing "meal" returns it
    /// before cabbage, turnip, parsnip or onion. Ingredients are not filtered here, so carrot plus
    /// salt gives two codes and the label "meal".
    /// </summary>
    private static string DetermineLabel(CookingRecipe recipe, ItemStack[] inputStacks)
    {
        string recipeCode = recipe.Code?.ToString()?.ToLowerInvariant() ?? "";

        // Check if recipe code determines the label — first match in priority order wins
        foreach (string name in CanLabelNames)
        {
            if (recipeCode.Contains(name))
            {
                return name;
            }
        }

        // Check ingredient collectible codes
        System.Collections.Generic.HashSet<string> ingredientCodes = new System.Collections.Generic.HashSet<string>();
        foreach (ItemStack stack in inputStacks)
        {
            if (stack == null) continue;
            string code = stack.Collectible?.Code?.ToString()?.ToLowerInvariant();
            if (!string.IsNullOrEmpty(code))
            {
                ingredientCodes.Add(code);
            }
        }

        if (ingredientCodes.Count == 0)
        {
            return "meal";
        }

        // If only one distinct ingredient type, use it as label
        if (ingredientCodes.Count == 1)
        {
            // Only a single distinct ingredient is matched, for example a code containing "carrot"
            // gives "carrot"; a match on no name falls through to "meal".
            string singleIngredient = System.Linq.Enumerable.First(ingredientCodes);
            foreach (string name in CanLabelNames)
            {
                if (name == "meal") continue; // skip generic fallback here
                if (singleIngredient.Contains(name))
                {
                    return name;
                }
            }
        }

        return "meal"; // mixed ingredients
    }

    private static string DetermineJarLabel(CookingRecipe recipe, ItemStack[] inputStacks)
    {
        string recipeCode = recipe.Code?.ToString()?.ToLowerInvariant() ?? "";

        // Jam gets special fruit name
        if (recipeCode == "jam")
        {
            foreach (ItemStack stack in inputStacks)
            {
                if (stack == null) continue;
                string code = stack.Collectible?.Code?.Path ?? "";
                // Returns the path after "fruit-", so "fruit-cherry" gives "cherry"; the first
                // fruit in slot order wins.
                if (code.StartsWith("fruit-"))
                {
                    return code.Substring("fruit-".Length);
                }
            }
            return "jam";
        }

        // Compotes — extract fruit name from ingredient
        if (recipeCode.Contains("compote"))
        {
            foreach (ItemStack stack in inputStacks)
            {
                if (stack == null) continue;
                string code = stack.Collectible?.Code?.Path ?? "";
                // Each stack is tried against every prefix in turn, so "dryfruit-apple" gives
                // "apple". A compote with no fruit-prefixed stack is labelled "meal" and skips the
                // name checks below.
                foreach (string prefix in CompoteFruitPrefixes)
                {
                    if (code.StartsWith(prefix))
                    {
                        return code.Substring(prefix.Length);
                    }
                }
            }
            return "meal";
        }

        // Check recipe name
        foreach (string name in JarLabelNames)
        {
            if (recipeCode.Contains(name))
            {
                return name;
            }
        }

        // Check ingredient collectible codes
        System.Collections.Generic.HashSet<string> ingredientCodes = new System.Collections.Generic.HashSet<string>();
        foreach (ItemStack stack in inputStacks)
        {
            if (stack == null) continue;
            string code = stack.Collectible?.Code?.ToString()?.ToLowerInvariant();
            if (!string.IsNullOrEmpty(code))
            {
                ingredientCodes.Add(code);
            }
        }

        // Zero or several distinct codes give "meal"; only a single distinct ingredient is matched
        // against the names.
        if (ingredientCodes.Count == 0 || ingredientCodes.Count > 1)
        {
            return "meal";
        }

        string singleIngredient = System.Linq.Enumerable.First(ingredientCodes);
        foreach (string name in JarLabelNames)
        {
            if (name == "meal") continue;
            if (singleIngredient.Contains(name))
            {
                return name;
            }
        }

        return "meal";
    }

    /// <summary>Fruit prefixes used by compote ingredients.</summary>
    private static readonly string[] CompoteFruitPrefixes = new string[]
    {
        "fruit-", "dryfruit-", "dehydratedfruit-", "candiedfruit-",
    };

    #endregion

    #region Recipe Scoring

    /// <summary>
    /// Score is 1000 per ingredient entry, plus 50 × each MinQuantity, minus 10 × each (MaxQuantity
    /// − MinQuantity), plus servings. Example: entries with min/max 1/2 and 2/2 at 3 servings give
    /// 2000 + 150 − 10 + 3 = 2143. The ingredient count dominates, and tighter quantity ranges
    /// separate close cases.
    /// </summary>
    private static int ComputeRecipeSpecificityScore(CookingRecipe recipe, int servings)
    {
        int score = 0;
        int requiredIngredientCount = recipe.Ingredients?.Length ?? 0;

        score += requiredIngredientCount * 1000;

        if (recipe.Ingredients != null)
        {
            for (int i = 0; i < recipe.Ingredients.Length; i++)
            {
                CookingRecipeIngredient ingredient = recipe.Ingredients[i];
                if (ingredient == null) continue;

                score += ingredient.MinQuantity * 50;
                score -= (ingredient.MaxQuantity - ingredient.MinQuantity) * 10;
            }
        }

        score += servings;
        return score;
    }

    #endregion

    #region Jar Transition State

    /// <summary>
    /// Compute and store a fresh transition state for jar packages,
    /// taken from the recipe's perishable settings or the shortest fresh time of the inputs.
    /// </summary>
    private void StampJarTransitionState(ItemStack jarStack, CookingRecipe recipe, ItemStack[] inputStacks)
    {
        if (Api == null) return;

        // Use recipe's perishable settings if available
        float freshHours;
        float transitionHours;

        // The recipe's perishable settings take priority; only their avg values are used.
        if (recipe.PerishableProps != null)
        {
            freshHours = recipe.PerishableProps.FreshHours.avg;
            transitionHours = recipe.PerishableProps.TransitionHours.avg;
        }
        else
        {
            // Calculate from input ingredients' transition times
            float minFreshTime = float.MaxValue;

            foreach (ItemStack stack in inputStacks)
            {
                ITreeAttribute transAttr = stack?.Attributes?["transitionstate"] as ITreeAttribute;
                if (transAttr == null) continue;

                FloatArrayAttribute fh = transAttr["freshHours"] as FloatArrayAttribute;
                float itemFreshHours = fh?.value?[0] ?? -1f;

                // Only the first fresh-hours value of each input is read, and only if it is
                // positive and under 720. Inputs at 96 and 240 hours give 96.
                if (itemFreshHours > 0f && itemFreshHours < 720f)
                {
                    minFreshTime = System.Math.Min(minFreshTime, itemFreshHours);
                }
            }

            // With no qualifying input, 168 fresh hours are used. Transition time is a seventh of
            // fresh time, so 168 gives 24.
            freshHours = minFreshTime < float.MaxValue ? minFreshTime : 168f;
            transitionHours = freshHours / 7f;
        }

        // Prepare initial decay state
        jarStack.Attributes.RemoveAttribute("transitionstate");

        // The jar starts at zero transitioned hours, stamped with the current world time as both
        // created and last updated.
        TreeAttribute decayAttr = new TreeAttribute();
        decayAttr["freshHours"] = new FloatArrayAttribute(new float[] { freshHours });
        decayAttr["transitionHours"] = new FloatArrayAttribute(new float[] { transitionHours });
        decayAttr["transitionedHours"] = new FloatArrayAttribute(new float[] { 0f });
        decayAttr.SetDouble("createdTotalHours", Api.World.Calendar.TotalHours);
        decayAttr.SetDouble("lastUpdatedTotalHours", Api.World.Calendar.TotalHours);

        jarStack.Attributes["transitionstate"] = decayAttr;
    }

    #endregion

    #region Server Infrastructure

    /// <summary>
    /// Works only on the server; it marks the block entity dirty both directly and through the
    /// block accessor.
    /// </summary>
    private void ForceInventorySync()
    {
        if (Api == null || Pos == null) return;
        if (Api.Side != EnumAppSide.Server) return;

        MarkDirty(true);
        Api.World.BlockAccessor.MarkBlockEntityDirty(Pos);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        // May run before Initialize, so the inventory is created here first to receive the saved
        // slots.
        EnsureInventory(worldAccessForResolve.Api);
        base.FromTreeAttributes(tree, worldAccessForResolve);

        // Reset client progress on each sync
        ClientProgress = 0f;
        // Each sync clears the client's progress and packing flag until the next progress packet
        // arrives.
        IsPackingClient = false;
    }

    /// <summary>
    /// Releases the client sound, the server tick listener and the slot subscription.
    /// </summary>
    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        benchSound?.Stop();
        benchSound?.Dispose();
        benchSound = null;

        if (tickListenerId != 0)
        {
            UnregisterGameTickListener(tickListenerId);
            tickListenerId = 0;
        }

        if (inv != null)
        {
            inv.SlotModified -= OnInvSlotModified;
        }
    }

    /// <summary>
    /// Same cleanup as OnBlockRemoved, so an unloaded bench stops ticking; a later Initialize
    /// registers a new listener because tickListenerId is back to zero.
    /// </summary>
    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        benchSound?.Stop();
        benchSound?.Dispose();
        benchSound = null;

        if (tickListenerId != 0)
        {
            UnregisterGameTickListener(tickListenerId);
            tickListenerId = 0;
        }

        if (inv != null)
        {
            inv.SlotModified -= OnInvSlotModified;
        }
    }

    #endregion
}
