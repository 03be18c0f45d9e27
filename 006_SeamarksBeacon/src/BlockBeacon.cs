/*
 * Handles player clicks on a beacon block. Each right-click is routed by what the hand holds:
 * lighting or putting out the flame, refuelling, or fitting and removing a prism or reflector
 * plates, all acting on the BlockEntityBeacon and its reflector behaviour. On the client the
 * handlers return true early so the click counts as handled; only the server changes state, takes
 * items from the slot and sends chat notices. The block also shows burn, fuel, range and reflector
 * state in its info text, adds the fitted prism and plates to its drops, and turns a newly placed
 * beacon's beam to face whoever placed it.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Seamarks.Beacon;

public class BlockBeacon : Block
{
    /// <summary>
    /// The most liquid drawn from a container per click. Less is taken when the beacon has less
    /// room left.
    /// </summary>
    private const float LitresPerFuelClick = 1f;

    /// <summary>
    /// An igniter lights; a liquid container or solid fuel refuels; a prism or a reflector plate is
    /// fitted. With an empty hand a click toggles the flame, and a sneak-click takes off the prism,
    /// then the plates one by one.
    /// </summary>
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // With no beacon entity at the clicked position, the click falls back to default block
        // handling.
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityBeacon beacon)
        {
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }
        // The tier's archetype decides which fuels are accepted and sets the fuel and plate limits
        // used below.
        BeaconArchetypeData archetype = BeaconArchetypeData.ByTier[(int)beacon.Tier];
        ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
        if (slot.Empty)
        {
            if (byPlayer.Entity.Controls.Sneak)
            {
                // The prism comes off before any plate. Plates are only taken off once no prism is
                // fitted.
                return beacon.HasPrism ? TryDetachPrism(world, byPlayer, beacon) : TryRemovePlate(world, byPlayer, beacon);
            }
            return ToggleIgnition(world, byPlayer, beacon);
        }
        ItemStack stack = slot.Itemstack;
        // The checks run in order and the first match wins: igniter, liquid container, held solid
        // fuel, prism, plate. A check that returns false passes the click on to the next one.
        if (IsIgniter(stack))
        {
            return TryIgniteWithTorch(world, byPlayer, beacon);
        }
        // A container that is empty, or holds something this tier does not burn, returns false and
        // falls through to the later checks.
        if (stack.Collectible is BlockLiquidContainerBase container && TryFuelFromContainer(world, byPlayer, beacon, in archetype, slot, container))
        {
            return true;
        }
        // Held fuel is only tried on tiers that accept it. An item worth zero hours returns false
        // and falls through.
        if (archetype.AcceptsHeldItemFuel && TryFuelFromHeldItem(world, byPlayer, beacon, in archetype, slot))
        {
            return true;
        }
        if (IsPrism(stack))
        {
            return TryAttachPrism(world, byPlayer, beacon, slot);
        }
        if (TryGetPlateMetal(stack, out PlateMetal metal))
        {
            return TryAddPlate(world, byPlayer, beacon, slot, metal);
        }
        return base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    /// <summary>
    /// Returns false only when the beacon has no reflector behaviour, so the click reaches the base
    /// block. Otherwise it returns true whatever the outcome.
    /// </summary>
    private static bool TryAddPlate(IWorldAccessor world, IPlayer byPlayer, BlockEntityBeacon beacon, ItemSlot slot, PlateMetal metal)
    {
        BEBehaviorBeaconReflector reflector = beacon.GetBehavior<BEBehaviorBeaconReflector>();
        if (reflector == null)
        {
            return false;
        }
        if (world.Side != EnumAppSide.Server)
        {
            return true;
        }
        // Added uses up one plate. Full keeps the plate and quotes the tier's plate limit. Any
        // other result is reported as a mismatch naming the metal already fitted.
        switch (reflector.TryAddPlate(metal))
        {
            case PlateAddResult.Added:
                slot.TakeOut(1);
                slot.MarkDirty();
                Notify(byPlayer, Lang.Get("seamarks:notify-plate-added", PlateMetalName(metal), reflector.PlateCount));
                break;
            case PlateAddResult.Full:
                Notify(byPlayer, Lang.Get("seamarks:notify-plate-full", BeaconArchetypeData.ByTier[(int)beacon.Tier].MaxPlates));
                break;
            default:
                Notify(byPlayer, Lang.Get("seamarks:notify-plate-mismatch", PlateMetalName(reflector.PlateMetal)));
                break;
        }
        return true;
    }

    /// <summary>
    /// Shows burn state, fuel and range at the world's sea level. The reflector line appears only
    /// when the behaviour exists and the tier allows plates.
    /// </summary>
    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        string info = base.GetPlacedBlockInfo(world, pos, forPlayer);
        if (world.BlockAccessor.GetBlockEntity(pos) is not BlockEntityBeacon beacon)
        {
            return info;
        }
        BeaconArchetypeData archetype = BeaconArchetypeData.ByTier[(int)beacon.Tier];
        BEBehaviorBeaconReflector reflector = beacon.GetBehavior<BEBehaviorBeaconReflector>();
        string lines = info + Lang.Get(beacon.IsBurning ? "seamarks:blockinfo-burning" : "seamarks:blockinfo-unlit")
            + "\n" + FuelDescriptionLine(beacon.RemainingFuelHours, in archetype)
            + "\n" + Lang.Get("seamarks:blockinfo-range", beacon.MaxRangeAtSeaLevel(world.SeaLevel));
        if (reflector != null && archetype.MaxPlates > 0)
        {
            lines += "\n" + Lang.Get("seamarks:blockinfo-reflector", reflector.PlateCount, archetype.MaxPlates, PlateMetalName(reflector.PlateMetal))
                + (reflector.HasPrism ? "\n" + Lang.Get("seamarks:blockinfo-prism") : "");
        }
        return lines;
    }

    /// <summary>
    /// A firestarter item counts as an igniter, as does any block with the can-ignite behaviour.
    /// </summary>
    private static bool IsIgniter(ItemStack stack)
    {
        if (stack.Collectible is ItemFirestarter)
        {
            return true;
        }

        return stack.Collectible is Block block && block.HasBehavior<BlockBehaviorCanIgnite>();
    }

    private static bool TryIgniteWithTorch(IWorldAccessor world, IPlayer byPlayer, BlockEntityBeacon beacon)
    {
        // Every branch keeps the igniter, so there is no client prediction to do.
        if (world.Side != EnumAppSide.Server)
        {
            return true;
        }

        if (beacon.IsBurning)
        {
            // Already burning: nothing to do but acknowledge.
            return true;
        }

        // Burning was already ruled out above, and TryIgnite otherwise fails only when no fuel
        // remains, so a false result means the beacon is empty.
        if (beacon.TryIgnite())
        {
            Notify(byPlayer, Lang.Get("seamarks:notify-lit", beacon.RemainingFuelHours));
        }
        else
        {
            Notify(byPlayer, Lang.Get("seamarks:notify-no-fuel"));
        }

        return true;
    }

    /// <summary>
    /// Returns false when the container is empty or its liquid is not an accepted fuel, so the
    /// click can fall through to the other checks.
    /// </summary>
    private static bool TryFuelFromContainer(IWorldAccessor world, IPlayer byPlayer, BlockEntityBeacon beacon, in BeaconArchetypeData archetype, ItemSlot slot, BlockLiquidContainerBase container)
    {
        ItemStack stack = slot.Itemstack;
        ItemStack content = container.GetContent(stack);
        if (content == null || !archetype.AcceptsFuel(content))
        {
            return false;
        }

        if (world.Side != EnumAppSide.Server)
        {
            return true;
        }

        float headroom = archetype.MaxFuelHours - beacon.RemainingFuelHours;
        // The 0.0001 tolerance treats a float leftover as a full pool. A tier with zero hours per
        // litre is also reported as full, which keeps the division below from running on zero.
        if (headroom <= 0.0001f || archetype.FuelHoursPerLitre <= 0f)
        {
            Notify(byPlayer, Lang.Get("seamarks:notify-fuel-full"));
            return true;
        }

        // Draws whichever is less, one litre or the room left. For example, with a maximum of 10
        // h, 9.5 h remaining and 2 h per litre, the room is 0.5 h, so 0.25 litres are asked for.
        float wanted = MathF.Min(LitresPerFuelClick, headroom / archetype.FuelHoursPerLitre);
        float litresBefore = container.GetCurrentLitres(stack);
        container.TryTakeLiquid(stack, wanted);
        // The fuel added comes from the measured drop in the container's litres, not from the
        // amount requested.
        float taken = litresBefore - container.GetCurrentLitres(stack);

        // If nothing came out, nothing is added and no notice is sent, but the click still counts
        // as handled.
        if (taken > 0f)
        {
            beacon.AddFuel(archetype.FuelHoursPerLitre * taken);
            slot.MarkDirty();
            Notify(byPlayer, Lang.Get("seamarks:notify-fuel-added-liquid", taken, beacon.RemainingFuelHours));
        }

        return true;
    }

    private static bool TryFuelFromHeldItem(IWorldAccessor world, IPlayer byPlayer, BlockEntityBeacon beacon, in BeaconArchetypeData archetype, ItemSlot slot)
    {
        float hours = archetype.SolidFuelHours(slot.Itemstack);
        if (hours <= 0f)
        {
            return false;
        }

        if (world.Side != EnumAppSide.Server)
        {
            return true;
        }

        // Solid fuel is all or nothing: an item that would overfill the pool is refused, never
        // partly used. For example, with a maximum of 8 h, 6 h left and a 2 h item, 8 is within
        // 8.0001, so the item is accepted.
        if (beacon.RemainingFuelHours + hours > archetype.MaxFuelHours + 0.0001f)
        {
            Notify(byPlayer, Lang.Get("seamarks:notify-fuel-no-space", archetype.MaxFuelHours));
            return true;
        }

        beacon.AddFuel(hours);
        slot.TakeOut(1);
        slot.MarkDirty();

        // Chooses the hint text key by tier: the willow match gets one key, every other tier the
        // other.
        string igniter = Lang.Get(beacon.Tier == BeaconTier.WillowMatch ? "seamarks:hint-ignite-fire" : "seamarks:hint-ignite-oillamp");
        Notify(byPlayer, Lang.Get("seamarks:notify-fuel-added-solid", beacon.RemainingFuelHours, igniter));

        return true;
    }

    /// <summary>
    /// Returns false without a reflector behaviour. If a prism is already fitted, the held one
    /// stays in the slot.
    /// </summary>
    private static bool TryAttachPrism(IWorldAccessor world, IPlayer byPlayer, BlockEntityBeacon beacon, ItemSlot slot)
    {
        BEBehaviorBeaconReflector reflector = beacon.GetBehavior<BEBehaviorBeaconReflector>();
        if (reflector == null)
        {
            return false;
        }
        // Decide and mutate on the server; the fitted lens reaches the client
        // through the reflector behaviour's tree, then a remesh.
        if (world.Side != EnumAppSide.Server)
        {
            return true;
        }
        if (reflector.TryAttachPrism())
        {
            slot.TakeOut(1);
            slot.MarkDirty();
            Notify(byPlayer, Lang.Get("seamarks:notify-prism-attached"));
        }
        else
        {
            Notify(byPlayer, Lang.Get("seamarks:notify-prism-already-attached"));
        }
        return true;
    }

    private static bool TryDetachPrism(IWorldAccessor world, IPlayer byPlayer, BlockEntityBeacon beacon)
    {
        BEBehaviorBeaconReflector reflector = beacon.GetBehavior<BEBehaviorBeaconReflector>();
        if (reflector == null)
        {
            return false;
        }
        if (world.Side != EnumAppSide.Server)
        {
            return true;
        }
        if (reflector.TryDetachPrism())
        {
            // Gives back a newly created prism stack and drops it at the beacon if the player
            // cannot take it.
            GiveOrDrop(world, byPlayer, new ItemStack(world.GetBlock(new AssetLocation("seamarks", "prism")), 1), beacon.Pos);
            Notify(byPlayer, Lang.Get("seamarks:notify-prism-detached"));
        }
        else
        {
            Notify(byPlayer, Lang.Get("seamarks:notify-prism-not-attached"));
        }
        return true;
    }

    private static bool TryRemovePlate(IWorldAccessor world, IPlayer byPlayer, BlockEntityBeacon beacon)
    {
        BEBehaviorBeaconReflector reflector = beacon.GetBehavior<BEBehaviorBeaconReflector>();
        if (reflector == null)
        {
            return false;
        }
        // Decide and mutate on the server; the broadcast attribute update
        // carries the lost coverage down to the client's mesh.
        if (world.Side != EnumAppSide.Server)
        {
            return true;
        }
        // The removed plate's metal names the returned item, which is built as the game's
        // metalplate variant for that metal.
        if (reflector.TryRemovePlate(out PlateMetal metal))
        {
            Item plateItem = world.GetItem(new AssetLocation("game", "metalplate-" + PlateMetalCode(metal)));
            GiveOrDrop(world, byPlayer, new ItemStack(plateItem, 1), beacon.Pos);
            Notify(byPlayer, Lang.Get("seamarks:notify-plate-removed", PlateMetalName(metal), reflector.PlateCount));
        }
        else
        {
            Notify(byPlayer, Lang.Get("seamarks:notify-plate-none"));
        }
        return true;
    }

    /// <summary>
    /// Tries the player's inventory first and, if that fails, spawns the stack as an item at the
    /// beacon's position.
    /// </summary>
    private static void GiveOrDrop(IWorldAccessor world, IPlayer byPlayer, ItemStack stack, BlockPos pos)
    {
        if (!byPlayer.InventoryManager.TryGiveItemstack(stack, true))
        {
            world.SpawnItemEntity(stack, pos);
        }
    }

    /// <summary>
    /// Handles an empty-handed click: a burning beacon is put out; otherwise every tier except the
    /// willow match tries to light from its remaining fuel.
    /// </summary>
    private static bool ToggleIgnition(IWorldAccessor world, IPlayer byPlayer, BlockEntityBeacon beacon)
    {
        // Server decides; the carried block change in BlockEntityBeacon syncs
        // the burning state and its lit model to the client.
        if (world.Side != EnumAppSide.Server)
        {
            return true;
        }

        if (beacon.IsBurning)
        {
            beacon.Extinguish();
            Notify(byPlayer, Lang.Get("seamarks:notify-extinguished"));
        }
        else if (beacon.Tier == BeaconTier.WillowMatch)
        {
            // The willow match never ignites from here, so say what will do the job.
            Notify(byPlayer, Lang.Get("seamarks:notify-needs-torch"));
        }
        else if (beacon.TryIgnite())
        {
            Notify(byPlayer, Lang.Get("seamarks:notify-lit", beacon.RemainingFuelHours));
        }
        else
        {
            Notify(byPlayer, Lang.Get("seamarks:notify-no-fuel"));
        }

        return true;
    }

    /// <summary>
    /// Matches only the exact code seamarks:prism. A stack with no collectible gives a null code
    /// and returns false.
    /// </summary>
    private static bool IsPrism(ItemStack stack)
    {
        AssetLocation code = stack.Collectible?.Code;
        return code != null && code.Domain == "seamarks" && code.Path == "prism";
    }

    /// <summary>
    /// Only gold, silver and electrum metal plates are recognised. Any other metal returns false,
    /// leaving the click to the base block. On false, metal holds Gold only as a placeholder.
    /// </summary>
    private static bool TryGetPlateMetal(ItemStack stack, out PlateMetal metal)
    {
        metal = PlateMetal.Gold;
        if (stack.Collectible is not ItemMetalPlate)
        {
            return false;
        }
        switch (stack.Collectible.Variant["metal"])
        {
            case "gold":
                metal = PlateMetal.Gold;
                return true;
            case "silver":
                metal = PlateMetal.Silver;
                return true;
            case "electrum":
                metal = PlateMetal.Electrum;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The game's metalplate item variant for a metal.
    /// </summary>
    private static string PlateMetalCode(PlateMetal metal) => metal switch
    {
        PlateMetal.Gold => "gold",
        PlateMetal.Silver => "silver",
        PlateMetal.Electrum => "electrum",
        _ => "gold",
    };

    /// <summary>
    /// The name is localised through the game's material lang key for the plate's metal.
    /// </summary>
    private static string PlateMetalName(PlateMetal metal) => Lang.Get("material-" + PlateMetalCode(metal));

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        // The prism and the fitted plates are held onto: break the beacon and
        // they come away with it.
        List<ItemStack> drops = new(base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? []);
        // Fitted parts are read from the block entity at pos. If there is none there, only the
        // base drops are returned.
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityBeacon beacon)
        {
            BEBehaviorBeaconReflector reflector = beacon.GetBehavior<BEBehaviorBeaconReflector>();
            if (reflector != null)
            {
                if (reflector.HasPrism)
                {
                    drops.Add(new ItemStack(world.GetBlock(new AssetLocation("seamarks", "prism")), 1));
                }
                if (reflector.PlateCount > 0)
                {
                    // The reflector holds plates of a single metal, so they come back as one stack
                    // of PlateCount plates.
                    drops.Add(new ItemStack(world.GetItem(new AssetLocation("game", "metalplate-" + PlateMetalCode(reflector.PlateMetal))), reflector.PlateCount));
                }
            }
        }
        return drops.ToArray();
    }

    /// <summary>
    /// Liquid-fuelled tiers show litres as well as hours. For example, 6 h at 2 h per litre shows
    /// as 3 litres. Tiers with zero hours per litre show hours only.
    /// </summary>
    private static string FuelDescriptionLine(float remainingFuelHours, in BeaconArchetypeData archetype)
    {
        return archetype.FuelHoursPerLitre > 0f
            ? Lang.Get("seamarks:blockinfo-fuel-liquid", remainingFuelHours / archetype.FuelHoursPerLitre, remainingFuelHours)
            : Lang.Get("seamarks:blockinfo-fuel-solid", remainingFuelHours);
    }

    /// <summary>
    /// Only the willow match tier adds an extra hint, showing a lit torch on right-click. Every
    /// other beacon keeps the base hints.
    /// </summary>
    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
    {
        WorldInteraction[] interactions = base.GetPlacedBlockInteractionHelp(world, selection, forPlayer) ?? [];

        if (world.BlockAccessor.GetBlockEntity(selection.Position) is not BlockEntityBeacon beacon || beacon.Tier != BeaconTier.WillowMatch)
        {
            return interactions;
        }

        return
        [
            .. interactions,
            new WorldInteraction
            {
                ActionLangCode = "seamarks:blockhelp-light-fire",
                MouseButton = EnumMouseButton.Right,
                Itemstacks = [new ItemStack(world.GetBlock(new AssetLocation("game", "torch-basic-lit-up")))]
            }
        ];
    }

    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
    {
        // The beam is only turned after the base placement succeeds and the new block entity can
        // be fetched.
        bool placed = base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode);
        if (!placed)
        {
            return false;
        }

        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityBeacon placed_beacon)
        {
            BEBehaviorBeaconBeam beam = placed_beacon.GetBehavior<BEBehaviorBeaconBeam>();
            if (beam == null)
            {
                // A beacon with no beam behaviour keeps whatever heading it starts with.
                return true;
            }
            beam.SetHeadingFacingPlayer(byPlayer);
        }

        return true;
    }

    private static void Notify(IPlayer byPlayer, string message)
    {
        // Only server players receive chat notices. On the client the cast fails and nothing is
        // sent.
        if (byPlayer is IServerPlayer sp)
        {
            sp.SendMessage(GlobalConstants.CurrentChatGroup, message, EnumChatType.Notification, null);
        }
    }
}
