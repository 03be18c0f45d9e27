using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// A block of casting sand. Its "mold" variant says what it is: "channel" sand carries poured metal
/// on to the molds beside it; a mold name from CastingSandMoldRegistry is a mold stamped from that
/// voxel pattern (a dynamic mold, whose shape can be exported) and fills with up to capacityUnits
/// units of one metal. Poured metal cools from the hour the pour began; once a full mold has cooled
/// the player takes the cast out: the fired mold's drop in that metal.
/// </summary>
public class BlockEntityCastingSand : BlockEntity, ILiquidMetalSink
{
    private string metal;
    private int units;
    private float temperature;
    private double temperatureHours;      // the calendar hour the metal had that temperature

    /// <summary>Poured metal loses this many degrees an in-game hour, as a hearth heap's contents do.</summary>
    public const float CoolingPerHour = 500f;

    /// <summary>Below this the metal has set and the cast can be taken out.</summary>
    public const float HardenedTemperature = 300f;

    public string MoldName => Block?.Variant != null && Block.Variant.TryGetValue("mold", out string mold) ? mold : null;

    public bool IsChannel => MoldName == "channel";

    public bool HasDynamicMold => MoldName != null && CastingSandMoldRegistry.Molds.ContainsKey(MoldName);

    public int CapacityUnits => Block?.Attributes?["capacityUnits"].AsInt(100) ?? 100;

    private static string MetalOf(ItemStack stack) =>
        stack.Collectible.Variant.TryGetValue("metal", out string m) ? m : stack.Collectible.LastCodePart();

    /// <summary>The molds on the four sides that a channel pours into.</summary>
    private IEnumerable<BlockEntityCastingSand> NeighbourMolds()
    {
        foreach (BlockFacing face in BlockFacing.HORIZONTALS)
        {
            if (Api.World.BlockAccessor.GetBlockEntity(Pos.AddCopy(face)) is BlockEntityCastingSand sand && !sand.IsChannel) yield return sand;
        }
    }

    public bool CanReceive(ItemStack metalStack)
    {
        if (metalStack?.Collectible == null) return false;
        if (IsChannel)
        {
            foreach (var mold in NeighbourMolds()) if (mold.CanReceive(metalStack)) return true;
            return false;
        }
        return HasDynamicMold && units < CapacityUnits && (metal == null || metal == MetalOf(metalStack));
    }

    /// <summary>The metal's temperature now, cooled since the pour began.</summary>
    public float Temperature => units <= 0 ? 20f :
        Math.Max(20f, temperature - (float)(Api.World.Calendar.TotalHours - temperatureHours) * CoolingPerHour);

    public bool IsFull => units >= CapacityUnits;

    public bool IsHardened => IsFull && Temperature < HardenedTemperature;

    /// <summary>A pour begins: a channel passes it on to its molds; a mold's metal cools from now.</summary>
    public void BeginFill(Vec3d hitPosition)
    {
        if (IsChannel)
        {
            foreach (var mold in NeighbourMolds()) mold.BeginFill(hitPosition);
            return;
        }
        temperatureHours = Api.World.Calendar.TotalHours;
    }

    /// <summary>
    /// The cast of a full, cooled mold: the fired clay mold's drop ("game:toolmold-burned-" + the
    /// mold name) in the poured metal; null when there is none.
    /// </summary>
    public ItemStack TakeCast()
    {
        if (!HasDynamicMold || !IsHardened) return null;
        Block firedMold = Api.World.GetBlock(new AssetLocation("game:toolmold-burned-" + MoldName));
        JsonItemStack drop = firedMold?.Attributes?["drop"].AsObject<JsonItemStack>(null);
        if (drop == null) return null;
        drop.Code = new AssetLocation(drop.Code.ToString().Replace("{metal}", metal));
        if (!drop.Resolve(Api.World, "casting sand cast")) return null;
        ItemStack cast = drop.ResolvedItemstack.Clone();
        cast.Collectible.SetTemperature(Api.World, cast, Temperature);
        units = 0;
        metal = null;
        MarkDirty(true);
        return cast;
    }

    public void ReceiveLiquidMetal(ItemStack metalStack, ref int amount, float temperature)
    {
        if (IsChannel)
        {
            foreach (var mold in NeighbourMolds())
            {
                if (!mold.CanReceive(metalStack)) continue;
                mold.ReceiveLiquidMetal(metalStack, ref amount, temperature);
                return;
            }
            return;
        }
        int taken = Math.Min(amount, CapacityUnits - units);
        if (taken <= 0) return;
        units += taken;
        amount -= taken;
        metal = MetalOf(metalStack);
        this.temperature = temperature;
        MarkDirty();
    }

    public void OnPourOver()
    {
        MarkDirty(true);
    }

    /// <summary>
    /// Writes the stamped mold's shape (one cube element per voxel of its pattern) to a JSON file
    /// in the data folder and returns its path; on failure logs why and returns null.
    /// </summary>
    public string ExportShapeJson()
    {
        try
        {
            ClayFormingRecipe recipe = CastingSandMoldRegistry.Molds[MoldName];
            var elements = new List<object>();
            for (int y = 0; y < recipe.Pattern.Length; y++)
            for (int z = 0; z < recipe.Pattern[y].Length; z++)
            for (int x = 0; x < recipe.Pattern[y][z].Length; x++)
            {
                if (recipe.Pattern[y][z][x] != '#') continue;
                elements.Add(new { name = $"voxel{x}-{y}-{z}", from = new[] { x, y, z }, to = new[] { x + 1, y + 1, z + 1 } });
            }
            string dir = Api.GetOrCreateDataPath("CastingSandShapes");
            string file = Path.Combine(dir, $"castingsand-{MoldName}.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(new { elements }, Formatting.Indented));
            return file;
        }
        catch (Exception e)
        {
            Api.Logger.Error("[IndustrialStory] Casting sand shape export failed: {0}", e.Message);
            return null;
        }
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        if (IsChannel) dsc.AppendLine(Lang.Get("industrialstory:castingsand-channel"));
        else if (HasDynamicMold) dsc.AppendLine(Lang.Get("industrialstory:castingsand-mold", MoldName));
        if (units > 0) dsc.AppendLine(Lang.Get("industrialstory:castingsand-metal", units, CapacityUnits, MetalResolve.Name(metal)));
        if (units > 0) dsc.AppendLine(Lang.Get("Temperature: {0}°C", (int)Temperature));
        if (IsHardened) dsc.AppendLine(Lang.Get("industrialstory:castingsand-hardened"));
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetString("metal", metal ?? "");
        tree.SetInt("units", units);
        tree.SetFloat("temperature", temperature);
        tree.SetDouble("temperatureHours", temperatureHours);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        metal = tree.GetString("metal", null);
        if (string.IsNullOrEmpty(metal)) metal = null;
        units = tree.GetInt("units");
        temperature = tree.GetFloat("temperature");
        temperatureHours = tree.GetDouble("temperatureHours");
    }
}
