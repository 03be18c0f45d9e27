/*
 * Keeps a pile of single-count stacks on a block, each paired by index with a progress value in
 * heat-hours, under a category that locks the pile to roasting, smelting or puddling once the
 * first item is added. On the server, ReceiveHeat raises the temperature and hands the hours to
 * the Advance method for that category. Smelting turns finished items into a pool of metal units
 * that DrainMoltenUnits empties. Puddling melts pig iron into a count of molten bars that later
 * become rough wrought iron stacks. A two-second server tick cools the heap once heat stops
 * arriving, and ResetIfEmpty returns an emptied heap to the Empty category.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace IndustrialStory;

/// <summary>
/// Holds up to twelve raw items on the ground over a fire. Each heat delivery advances one of three
/// processes: roasting (combustibles turn into their smelted or hightemp product), smelting (ores melt
/// into a tappable pool of metal) or puddling (pig iron melts, then converts into rough wrought iron).
/// The heap cools on its own once heat stops arriving.
/// </summary>
public partial class BlockEntityHearthHeap : BlockEntity
{
    public const int MaxRoastables = 12;
    public const int MaxSmeltables = 20;
    /// <summary>
    /// Counts unmelted bars in contents and bars already melted into moltenIngots together, so the
    /// limit holds through the melting stage.
    /// </summary>
    public const int MaxPuddleIngots = 8;
    /// <summary>
    /// These durations are heat-hours: progress grows only by the hours passed to ReceiveHeat, not
    /// by calendar time.
    /// </summary>
    public const float RoastHours = 8f;
    public const float SmeltHours = 8f;
    public const float PigIronMeltHours = 2f;
    public const float PuddleConversionHours = 10f;
    public const int MaxItemTemperature = 1400;
    /// <summary>
    /// From cold, 2.8 heat-hours reach the 1400 cap (2.8 × 500).
    /// </summary>
    public const int ItemTemperatureGainPerHour = 500;
    /// <summary>
    /// At the same rate, a heap at 1400 degrees falls to zero after 2.8 game hours with no heat.
    /// </summary>
    private const float CoolPerHour = 500f;
    private const float RecessY = -0.25f;
    public const string PigIronCode = "industrialstory:ingot-pigiron";
    public const string RoughWroughtIronCode = "industrialstory:ingot-roughwroughtiron";

    /// <summary>
    /// contents and progress are parallel lists: every add and remove touches both at the same
    /// index, and the Advance methods and block info read progress by the item's position in
    /// contents.
    /// </summary>
    private readonly List<ItemStack> contents = new();
    private readonly List<float> progress = new();
    private HearthSlotCategory category;
    /// <summary>
    /// Set by the first smelt item to its recipe's output metal, or to "pigiron" for puddling, and
    /// cleared only by ResetIfEmpty.
    /// </summary>
    private string moltenMetal;
    private int moltenUnits;
    /// <summary>
    /// Pig iron bars that have melted but are not yet converted; they no longer appear in contents.
    /// </summary>
    private int moltenIngots;
    /// <summary>
    /// Heat-hours towards converting the molten bars, counted only once no unmelted pig iron is
    /// left.
    /// </summary>
    private float puddleHours;
    private float temperature;
    /// <summary>
    /// A value of -1 means the heap has never been heated, and the cooling tick then treats it as
    /// long since heated.
    /// </summary>
    private double lastHeatHours = -1;
    private float lastHeatSpan;
    /// <summary>
    /// A value of -1 means there is no cooling baseline yet, so the first tick that cools only sets
    /// one.
    /// </summary>
    private double lastCoolHours = -1;

    private ICoreClientAPI capi;
    private HearthHeapRenderer heapRenderer;

    /// <summary>Items on the ground.</summary>
    public int Count => contents.Count;

    /// <summary>Which of the three processes this heap feeds. Empty until the first item arrives.</summary>
    public HearthSlotCategory Category => category;

    /// <summary>
    /// Only the smelting category offers its pool to a tap; molten pig iron cannot be drained.
    /// </summary>
    public bool HasTappableMetal => category == HearthSlotCategory.Smelt && moltenUnits > 0;

    /// <summary>Pool metal so the block-info text resolves a code even once the last item has left for it.</summary>
    public string MoltenMetalType => moltenMetal;

    /// <summary>Drainable molten, in metal units.</summary>
    public int MoltenUnits => moltenUnits;

    /// <summary>Client mesh/shader gate.</summary>
    public bool HasMoltenRender => moltenUnits > 0 || moltenIngots > 0;

    public string MoltenRenderMetal => moltenMetal;

    public float RenderTemperature => temperature;

    /// <summary>
    /// At or above 450 degrees, OnTesselation adds no static meshes and the registered renderer
    /// draws the contents instead.
    /// </summary>
    public bool UseHotRenderer => temperature >= 450f;
    /// <summary>
    /// Incremented each time the client reads new state from tree attributes.
    /// </summary>
    public int ContentsVersion { get; private set; }

    /// <summary>First non-null slot.</summary>
    public ItemStack FirstContentStack
    {
        get
        {
            // Null slots are skipped because FromTreeAttributes keeps a slot even when its stack
            // fails to load.
            foreach (var s in contents)
                if (s?.Collectible != null) return s;
            return null;
        }
    }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        // Null on the server; only the client keeps this reference.
        capi = api as ICoreClientAPI;
        if (api.Side == EnumAppSide.Server)
        {
            // Server-side cooling runs from this tick every 2000 ms.
            RegisterGameTickListener(OnServerTick, 2000);
        }
        else
        {
            heapRenderer = new HearthHeapRenderer(this, capi);
            capi.Event.RegisterRenderer(heapRenderer, EnumRenderStage.Opaque, "hearthheap");
        }
    }

    /// <summary>
    /// Yields null when the mod system or its registry is unavailable, which Classify then treats
    /// as not smeltable.
    /// </summary>
    private SmallSmelterRecipe GetReverbRecipe(ItemStack stack) =>
        Api?.ModLoader?.GetModSystem<IndustrialStoryModSystem>(true)?.SmelterRecipeRegistry?.GetReverbRecipe(stack);

    public static bool IsPigIron(ItemStack stack) =>
        stack?.Collectible?.Code?.ToString() == PigIronCode;

    /// <summary>
    /// The checks run in order, so an item matching a reverb recipe counts as Smelt even if it
    /// would also roast, and pig iron counts as Puddle before roastability is tested.
    /// </summary>
    public HearthSlotCategory Classify(ItemStack stack)
    {
        if (GetReverbRecipe(stack) != null)
            return HearthSlotCategory.Smelt;
        if (IsPigIron(stack))
            return HearthSlotCategory.Puddle;
        if (IsRoastable(Api.World, stack))
            return HearthSlotCategory.Roast;
        return HearthSlotCategory.Empty;
    }

    /// <summary>One liquid metal per heap.</summary>
    public bool CanAccept(ItemStack stack)
    {
        HearthSlotCategory kind = Classify(stack);
        if (kind == HearthSlotCategory.Empty) return false;
        // Once set, the category only admits items of the same kind until the heap resets.
        if (category != HearthSlotCategory.Empty && category != kind) return false;
        switch (kind)
        {
            case HearthSlotCategory.Roast:
                return contents.Count < MaxRoastables;
            case HearthSlotCategory.Smelt:
                // A heap whose pool is set to one metal refuses a smelt item whose recipe yields a
                // different metal.
                string metal = GetReverbRecipe(stack).GetOutputMetal(stack, Api);
                if (moltenMetal != null && metal != moltenMetal) return false;
                return contents.Count < MaxSmeltables;
            case HearthSlotCategory.Puddle:
                // Any non-pig-iron slot, such as rough wrought iron left from a finished
                // conversion, blocks adding more pig iron.
                foreach (ItemStack existing in contents) if (!IsPigIron(existing)) return false;
                // Example: 3 unmelted bars plus 4 molten ones make 7, so one more bar is accepted;
                // at 8 the heap is full.
                return contents.Count + moltenIngots < MaxPuddleIngots;
        }
        return false;
    }

    public bool TryAddProcessable(ItemStack stack)
    {
        if (stack == null || !CanAccept(stack))
            return false;
        var kind = Classify(stack);
        if (category == HearthSlotCategory.Empty)
            category = kind;
        // Only the first smelt item sets the metal; CanAccept has already rejected any later item
        // of a different metal.
        if (kind == HearthSlotCategory.Smelt && moltenMetal == null)
            moltenMetal = GetReverbRecipe(stack).GetOutputMetal(stack, Api);
        if (kind == HearthSlotCategory.Puddle)
            moltenMetal = "pigiron";
        // Only one item of the offered stack is stored, as a copy; the caller's stack is not
        // reduced here.
        var unit = stack.Clone();
        unit.StackSize = 1;
        contents.Add(unit);
        progress.Add(0f);
        Api.World.PlaySoundAt(new AssetLocation("game:sounds/player/build"), Pos, 0, null, true, 32);
        MarkDirty(true);
        return true;
    }

    /// <summary>Pull the last item back out.</summary>
    public ItemStack TakeItem()
    {
        // Items come back last in, first out.
        int last = contents.Count - 1;
        if (last < 0)
            return null;
        var stack = contents[last];
        contents.RemoveAt(last);
        progress.RemoveAt(last);
        // The removed item carries the heap's current temperature, but only above 20 degrees.
        if (temperature > 20f)
            stack.Collectible.SetTemperature(Api.World, stack, temperature, true);
        // The category and metal survive this while a pool or molten bars remain.
        ResetIfEmpty();
        MarkDirty(true);
        return stack;
    }

    /// <summary>Drain for the tap: up to the asker's own remaining capacity.</summary>
    public int DrainMoltenUnits(int max)
    {
        if (!HasTappableMetal || max <= 0)
            return 0;
        // Example: a tap asking for 50 units from a 30-unit pool gets 30, and the heap resets if
        // no items remain.
        int drained = Math.Min(max, moltenUnits);
        moltenUnits -= drained;
        ResetIfEmpty();
        MarkDirty();   // silent
        return drained;
    }

    /// <summary>Back to a dead pile exactly when it is as if nothing ever happened: the pool gone too,
    /// or idle text keeps claiming metal that is no longer there.</summary>
    private void ResetIfEmpty()
    {
        // Every item, the pool and the molten bars must all be gone before the heap forgets its
        // category and metal.
        if (contents.Count == 0 && moltenUnits <= 0 && moltenIngots <= 0)
        {
            category = HearthSlotCategory.Empty;
            moltenMetal = null;
            moltenUnits = 0;
            moltenIngots = 0;
            puddleHours = 0f;
        }
    }

    /// <summary>Heat delivered by the fire below, in hours. Raises the temperature and advances the active process.</summary>
    public void ReceiveHeat(float hoursHeatReceived)
    {
        // Calls on the client, and deliveries of zero or fewer hours, change nothing, including
        // the cooling timestamps.
        if (hoursHeatReceived <= 0f || Api.Side != EnumAppSide.Server)
            return;
        lastHeatHours = Api.World.Calendar.TotalHours;
        // The time and span of this delivery are recorded so OnServerTick holds off cooling while
        // deliveries keep coming.
        lastHeatSpan = hoursHeatReceived;
        // Example: at 1000 degrees, one heat-hour would give 1500, which is clamped to 1400.
        temperature = Math.Min(MaxItemTemperature, temperature + hoursHeatReceived * ItemTemperatureGainPerHour);

        bool contentsChanged;
        switch (category)
        {
            case HearthSlotCategory.Smelt:
                contentsChanged = AdvanceSmelting(hoursHeatReceived);
                break;
            case HearthSlotCategory.Puddle:
                contentsChanged = AdvancePuddling(hoursHeatReceived);
                break;
            // Both Empty and Roast go here; with no contents the loop simply does nothing.
            default:
                contentsChanged = AdvanceRoasting(hoursHeatReceived);
                break;
        }

        // A full redraw is requested only when items changed; temperature-only updates are sent
        // without one.
        MarkDirty(contentsChanged);
    }

    private bool AdvanceRoasting(float hours)
    {
        bool roasted = false;
        for (int i = 0; i < contents.Count; i++)
        {
            // Items that no longer roast, such as finished products, are skipped and keep their
            // progress value.
            if (!IsRoastable(Api.World, contents[i]))
                continue;
            progress[i] += hours;
            // Example: with deliveries of 3 hours, an item reaches 9 on the third call and roasts;
            // the hour beyond 8 is dropped because progress restarts at 0.
            if (progress[i] >= RoastHours)
            {
                contents[i] = Roast(Api.World, contents[i]);
                progress[i] = 0f;
                roasted = true;
            }
        }
        return roasted;
    }

    private bool AdvanceSmelting(float hours)
    {
        bool changed = false;
        // Walking backwards keeps the indices of items not yet visited valid when a finished item
        // is removed.
        for (int i = contents.Count - 1; i >= 0; i--)
        {
            progress[i] += hours;
            if (progress[i] < SmeltHours)
                continue;
            var recipe = GetReverbRecipe(contents[i]);
            // An item whose recipe no longer resolves adds no metal but is still removed.
            moltenUnits += recipe?.GetMetalUnits(contents[i], Api) ?? 0;
            contents.RemoveAt(i);
            progress.RemoveAt(i);
            changed = true;
        }
        return changed;
    }

    private bool AdvancePuddling(float hours)
    {
        bool changed = false;
        bool hadPigIron = false;
        float overflow = 0f;
        for (int i = contents.Count - 1; i >= 0; i--)
        {
            if (!IsPigIron(contents[i]))
                continue;
            hadPigIron = true;
            progress[i] += hours;
            if (progress[i] < PigIronMeltHours)
                continue;
            // Keeps the largest excess among bars melting in this call; for example, a bar at 1.5
            // hours receiving 1.0 reaches 2.5, leaving 0.5.
            overflow = Math.Max(overflow, progress[i] - PigIronMeltHours);
            contents.RemoveAt(i);
            progress.RemoveAt(i);
            moltenIngots++;
            changed = true;
        }
        if (moltenIngots > 0 && moltenMetal == null)
            moltenMetal = "pigiron";
        bool unmelted = false;
        // Conversion waits until every pig iron bar in contents has melted.
        foreach (var stack in contents) if (IsPigIron(stack)) { unmelted = true; break; }
        if (moltenIngots > 0 && !unmelted)
        {
            // Time left over from melting the last bar counts towards the conversion.
            puddleHours += hadPigIron ? overflow : hours;
            // If no pig iron was present in this call, the whole delivery counts; 10 heat-hours
            // after the last bar melts, the bars convert.
            if (puddleHours >= PuddleConversionHours)
            {
                var wrought = Api.World.GetItem(new AssetLocation(RoughWroughtIronCode));
                if (wrought == null)
                {
                    Api.Logger.Warning("[IndustrialStory] Missing item {0}; puddled pig iron stays molten", RoughWroughtIronCode);
                    // Held at the threshold so each later delivery retries the item lookup (and
                    // logs the warning again) without the counter growing.
                    puddleHours = PuddleConversionHours;
                    return changed;
                }
                // Each molten bar becomes one rough wrought iron stack, with a progress entry
                // added to keep the lists aligned; the category stays Puddle.
                for (int i = 0; i < moltenIngots; i++)
                {
                    contents.Add(new ItemStack(wrought, 1));
                    progress.Add(0f);
                }
                moltenIngots = 0;
                puddleHours = 0f;
                changed = true;
            }
        }
        return changed;
    }

    private void OnServerTick(float dt)
    {
        var now = Api.World.Calendar.TotalHours;
        // A cold heap only moves its baseline forward, so heat that arrives later starts cooling
        // from a fresh time.
        if (temperature <= 0f) { lastCoolHours = now; return; }
        // Heat that arrived within the span the last delivery covered keeps the heap from cooling.
        if ((lastHeatHours < 0 ? double.MaxValue : now - lastHeatHours) <= Math.Max(0.001, lastHeatSpan)) { lastCoolHours = now; return; }
        // With no baseline yet this tick only records the time, so cooling is measured from here.
        float elapsed = lastCoolHours < 0 ? 0 : (float)(now - lastCoolHours);
        lastCoolHours = now;
        if (elapsed <= 0) return;
        // Example: 0.1 game hours since the last cooling tick removes 50 degrees.
        temperature = Math.Max(0f, temperature - CoolPerHour * elapsed);
        MarkDirty();
    }

    // MARK: - Rendering

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        // Returning false leaves the block's own default mesh to be drawn, for an empty heap or
        // when no client API is present.
        if (capi == null || contents.Count == 0)
            return false;

        // The hot renderer draws the contents itself.
        if (UseHotRenderer)
            return true;
        // Below the hot threshold, the contents are baked into the chunk mesh.
        foreach (var meshData in BuildContentsMeshes())
            mesher.AddMeshData(meshData, 1);
        return true;
    }

    // MARK: - Serialisation

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        // The count is written first so the reader knows how many itemN and progN pairs to read
        // back.
        tree.SetInt("count", contents.Count);
        for (int i = 0; i < contents.Count; i++)
        {
            tree.SetItemstack("item" + i, contents[i]);
            tree.SetFloat("prog" + i, progress[i]);
        }
        tree.SetInt("category", (int)category);
        // No key is written when there is no metal, so reading returns null.
        if (moltenMetal != null) tree.SetString("moltenMetal", moltenMetal);
        tree.SetInt("moltenUnits", moltenUnits);
        tree.SetInt("moltenIngots", moltenIngots);
        tree.SetFloat("puddleHours", puddleHours);
        tree.SetFloat("temperature", temperature);
        tree.SetDouble("lastHeatHours", lastHeatHours);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolve)
    {
        base.FromTreeAttributes(tree, worldForResolve);
        // Both lists are cleared first because the client reads the state again on each sync.
        contents.Clear();
        progress.Clear();
        int n = tree.GetInt("count");
        for (int i = 0; i < n; i++)
        {
            var stack = tree.GetItemstack("item" + i);
            // A stack that is missing or fails to resolve stays as a null slot, which block info
            // and FirstContentStack skip.
            stack?.ResolveBlockOrItem(worldForResolve);
            contents.Add(stack);
            progress.Add(tree.GetFloat("prog" + i));
        }
        category = (HearthSlotCategory)tree.GetInt("category", (int)HearthSlotCategory.Empty);
        if (category == HearthSlotCategory.Empty && contents.Count > 0)
            category = HearthSlotCategory.Roast;   // every heap predating the smelting lane
        moltenMetal = tree.GetString("moltenMetal");
        moltenUnits = tree.GetInt("moltenUnits");
        moltenIngots = tree.GetInt("moltenIngots");
        puddleHours = tree.GetFloat("puddleHours");
        temperature = tree.GetFloat("temperature");
        // A missing value falls back to -1, meaning never heated.
        lastHeatHours = tree.GetDouble("lastHeatHours", -1);

        // capi is set only on the client, so only there is the version bumped and a redraw
        // requested.
        if (capi != null)
        {
            ContentsVersion++;
            MarkDirty(true);
        }
    }

    /// <summary>Break-up: spill the contents, and the pool as bits, at the block's centre.</summary>
    public void DropContents()
    {
        if (Api.Side != EnumAppSide.Server)
            return;
        var center = Pos.ToVec3d().Add(0.5, 0.1, 0.5);
        foreach (var stack in contents)
        {
            if (stack == null)
                continue;
            var dropped = stack.Clone();
            // Dropped items carry the heap's heat when it is above 20 degrees.
            if (temperature > 20f)
                dropped.Collectible.SetTemperature(Api.World, dropped, temperature, true);
            Api.World.SpawnItemEntity(dropped, center, null);
        }
        if (moltenUnits > 0 && moltenMetal != null)
        {
            var bits = MetalResolve.BitItem(Api.World, moltenMetal);
            // Divides the units by five, rounding up: 12 units give 3 bits and 10 give 2.
            int ingots = (moltenUnits + 4) / 5;
            if (bits != null && ingots > 0)
            {
                var dropped = new ItemStack(bits, ingots);
                if (temperature > 20f)
                    dropped.Collectible.SetTemperature(Api.World, dropped, temperature, true);
                Api.World.SpawnItemEntity(dropped, center, null);
            }
        }
        if (moltenIngots > 0)
        {
            // Melted but unconverted bars drop back as pig iron ingots, without heat applied.
            var iron = Api.World.GetItem(new AssetLocation(PigIronCode));
            if (iron != null)
                Api.World.SpawnItemEntity(new ItemStack(iron, moltenIngots), center, null);
        }
        contents.Clear();
        progress.Clear();
        moltenUnits = 0;
        moltenIngots = 0;
        // With everything cleared, this always returns the heap to the Empty category with no
        // metal.
        ResetIfEmpty();
    }

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        // The renderer exists only on the client; it is unregistered and disposed on both removal
        // and unload so it does not outlive the block.
        if (heapRenderer != null)
        {
            capi?.Event.UnregisterRenderer(heapRenderer, EnumRenderStage.Opaque);
            heapRenderer.Dispose();
            heapRenderer = null;
        }
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        if (heapRenderer != null)
        {
            capi?.Event.UnregisterRenderer(heapRenderer, EnumRenderStage.Opaque);
            heapRenderer.Dispose();
            heapRenderer = null;
        }
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        // Stacks are grouped by collectible and counted, so twelve identical items show as one
        // "12x" entry.
        var distinct = new List<ItemStack>();
        var counts = new List<int>();
        foreach (var st in contents)
        {
            if (st?.Collectible == null) continue;
            int i = distinct.FindIndex(u => u.Collectible == st.Collectible);
            if (i < 0) { distinct.Add(st); counts.Add(1); }
            else counts[i]++;
        }
        var parts = new List<string>();
        for (int i = 0; i < distinct.Count; i++) parts.Add($"{counts[i]}x {distinct[i].GetName()}");
        if (moltenIngots > 0) parts.Add(Lang.Get("industrialstory:hearthheap-moltenpig", moltenIngots));
        if (moltenUnits > 0)
            parts.Add(Lang.Get("industrialstory:hearthheap-molten", moltenUnits, MetalResolve.Name(moltenMetal)));
        if (parts.Count == 0)
            return;
        string line = string.Join(", ", parts);
        if ((int)temperature > 0) line += Lang.Get(" ({0}°C)", (int)temperature);   // never "0°" for an unlit heap
        dsc.AppendLine(line);

        switch (category)
        {
            case HearthSlotCategory.Smelt:
                AppendMinProgress(dsc, "industrialstory:hearthheap-smelting", SmeltHours, true);
                break;
            case HearthSlotCategory.Puddle:
                // While any bar is unmelted, the slowest bar's melting is shown; once all have
                // melted, the conversion percentage is shown.
                bool hasPigIron = false;
                foreach (var stack in contents) if (IsPigIron(stack)) { hasPigIron = true; break; }
                if (hasPigIron)
                {
                    AppendMinProgress(dsc, "industrialstory:hearthheap-meltingpig", PigIronMeltHours, false);
                    break;
                }
                if (moltenIngots > 0)
                    dsc.AppendLine(Lang.Get("industrialstory:hearthheap-puddling",
                        (int)GameMath.Clamp(puddleHours / PuddleConversionHours * 100f, 0f, 100f)));
                break;
            default:
                float shortest = float.MaxValue;
                int counted = 0;
                for (int i = 0; i < contents.Count; i++)
                    if (IsRoastable(Api.World, contents[i])) { counted++; shortest = Math.Min(shortest, progress[i]); }
                if (counted > 0)
                    dsc.AppendLine(Lang.Get("industrialstory:hearthheap-roasting",
                        (int)GameMath.Clamp(shortest / RoastHours * 100f, 0f, 100f)));
                break;
        }
    }

    /// <summary>The minimum progress over the counted slots, as a percentage of <paramref name="totalHours"/>.</summary>
    private void AppendMinProgress(StringBuilder dsc, string langKey, float totalHours, bool alwaysCount)
    {
        float shortest = float.MaxValue;
        int counted = 0;
        for (int i = 0; i < contents.Count; i++)
            if (alwaysCount || IsPigIron(contents[i])) { counted++; shortest = Math.Min(shortest, progress[i]); }
        if (counted == 0) return;
        dsc.AppendLine(Lang.Get(langKey, (int)GameMath.Clamp(shortest / totalHours * 100f, 0f, 100f)));
    }

    // MARK: - Roast contents

    /// <summary>
    /// Whether <paramref name="stack"/> roasts on this heap: anything carrying <c>"hightempRoastProps"</c>,
    /// anything opted in with a <c>"heapRoastable"</c> collectible-attribute boolean, and otherwise any
    /// combustible with a smelted product of type <see cref="EnumSmeltType.Smelt"/> that needs no container.
    /// </summary>
    public static bool IsRoastable(IWorldAccessor world, ItemStack stack)
    {
        var collectible = stack?.Collectible;
        if (collectible == null)
            return false;
        // The two attribute opt-ins are checked before the combustible properties, so they roast
        // even without a smelted product.
        if (collectible.Attributes?["hightempRoastProps"].Exists ?? false) return true;
        if (collectible.Attributes?["heapRoastable"].AsBool(false) ?? false) return true;

        var combustible = collectible.GetCombustibleProperties(world, stack, null);
        return combustible?.SmeltedStack != null
            && !combustible.RequiresContainer
            && combustible.SmeltingType == EnumSmeltType.Smelt;
    }

    /// <summary>
    /// The roasted product: the hightemp output when the raw item carries those props, else the vanilla
    /// smelted product. Returns the raw stack unchanged when neither resolves.
    /// </summary>
    private static ItemStack Roast(IWorldAccessor world, ItemStack rawStack)
    {
        var hightemp = rawStack.Collectible.Attributes?["hightempRoastProps"];
        if (hightemp?.Exists == true)
        {
            var output = hightemp["output"].AsObject<JsonItemStack>(null);
            // Heap items are added with stack size 1, so 1 / ratio is 0 for any ratio above 1, and
            // the Math.Max below lifts the output to one item.
            int ratio = Math.Max(1, hightemp["ratio"].AsInt(1));
            // An output that is missing or cannot be resolved leaves the raw stack in place
            // unchanged.
            if (output == null || !output.Resolve(world, "reverb hightemp roast"))
                return rawStack;
            var roasted = output.ResolvedItemstack.Clone();
            roasted.StackSize = Math.Max(1, rawStack.StackSize / ratio);
            return roasted;
        }
        var vanillaProps = rawStack.Collectible.GetCombustibleProperties(world, rawStack, null);
        var vanillaProduct = vanillaProps?.SmeltedStack?.ResolvedItemstack;
        if (vanillaProduct == null)
            return rawStack;
        var product = vanillaProduct.Clone();
        // The vanilla ratio gets the same treatment: one raw item with a ratio of 4 still yields
        // one product.
        product.StackSize = Math.Max(1, rawStack.StackSize / Math.Max(1, vanillaProps.SmeltedRatio));
        return product;
    }
}
