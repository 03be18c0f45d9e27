using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// The reverberatory furnace's core (behind its hatch). Once the structure is formed, its fire
/// heats the hearth heaps standing in the structure's slots, passing them the game hours that go
/// by; a hammer on a metal output taps their molten metal into the casting sand or metal sink below
/// that output.
/// </summary>
public class BlockEntityReverberatoryFurnace : BlockEntity, IMultiblockCore
{
    public const float TapTemperature = 1200f;

    private double lastTickTotalHours;
    private int structureCheckCountdown;

    public bool IsFormed { get; private set; }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        lastTickTotalHours = api.World.Calendar.TotalHours;
        if (api.Side == EnumAppSide.Server)
        {
            // Heat arrives every 100 ms, so a heap never sees a pause long enough to start cooling.
            RegisterGameTickListener(OnServerTick, 100);
        }
    }

    /// <summary>The hearth heaps in the structure's slots (those the structure validates but keeps).</summary>
    public List<BlockEntityHearthHeap> Heaps()
    {
        var heaps = new List<BlockEntityHearthHeap>();
        var structure = Block.GetBehavior<MultiblockBehavior>()?.Structure;
        if (structure?.TransformedOffsets == null) return heaps;
        foreach (var offset in structure.TransformedOffsets)
        {
            if (Api.World.BlockAccessor.GetBlockEntity(Pos.AddCopy(offset.X, offset.Y, offset.Z)) is BlockEntityHearthHeap heap) heaps.Add(heap);
        }
        return heaps;
    }

    private void OnServerTick(float dt)
    {
        double hoursPassed = Api.World.Calendar.TotalHours - lastTickTotalHours;
        lastTickTotalHours = Api.World.Calendar.TotalHours;
        if (!IsFormed) return;

        // As the blast furnace does: the structure is rechecked about every 5 seconds (50 ticks),
        // and a missing block dismantles it before any heat is given.
        if (--structureCheckCountdown <= 0)
        {
            structureCheckCountdown = 50;
            MultiblockBehavior behavior = Block.GetBehavior<MultiblockBehavior>();
            if (behavior?.Structure != null && behavior.Structure.InCompleteBlockCountFormed(Api.World, Pos) > 0)
            {
                behavior.DismantleMultiblock(Api.World, Pos, null);
                return;
            }
        }

        if (hoursPassed <= 0) return;
        foreach (var heap in Heaps()) heap.ReceiveHeat((float)hoursPassed);
    }

    /// <summary>
    /// Pours the heaps' molten metal, 2 units at a time, into the sink under the tapped output
    /// until the heaps are drained or the sink is full.
    /// </summary>
    public bool TryTapMoltenMetal(BlockPos tapPos, IPlayer byPlayer)
    {
        if (!IsFormed) return false;
        BlockEntity below = Api.World.BlockAccessor.GetBlockEntity(tapPos.DownCopy());
        ILiquidMetalSink target = below is BlockEntityCastingSand sand ? (sand.IsChannel || sand.HasDynamicMold ? sand : null) : below as ILiquidMetalSink;
        if (target == null)
        {
            (Api as ICoreClientAPI)?.TriggerIngameError(this, "nocastingsand", Lang.Get("industrialstory:ingameerror-nocastingsand"));
            return false;
        }
        if (Api.Side != EnumAppSide.Server) return true;

        bool poured = false;
        target.BeginFill(tapPos.ToVec3d().Add(0.5, 0.5, 0.5));
        foreach (var heap in Heaps())
        {
            Item bit = MetalResolve.BitItem(Api.World, heap.MoltenMetalType);
            if (!heap.HasTappableMetal || bit == null) continue;
            var metalStack = new ItemStack(bit);
            while (heap.HasTappableMetal && target.CanReceive(metalStack))
            {
                int offered = Math.Min(2, heap.MoltenUnits);
                int left = offered;
                target.ReceiveLiquidMetal(metalStack, ref left, TapTemperature);
                if (offered - left <= 0) break;
                heap.DrainMoltenUnits(offered - left);
                poured = true;
            }
        }
        target.OnPourOver();
        if (poured) Api.World.PlaySoundAt(new AssetLocation("sounds/pourmetal"), tapPos, 0.5, byPlayer, true, 32f, 1f);
        return poured;
    }

    public void OnMultiblockFormed()
    {
        IsFormed = true;
        MarkDirty(true);
    }

    public void OnMultiblockDismantled()
    {
        IsFormed = false;
        MarkDirty(true);
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        dsc.AppendLine(Lang.Get(IsFormed ? "industrialstory:reverb-formed" : "industrialstory:reverb-not-formed"));
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetBool("isFormed", IsFormed);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        IsFormed = tree.GetBool("isFormed");
    }
}
