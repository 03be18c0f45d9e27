/*
 * Data record for one placed totem: its block position and numeric key, template and type ids,
 * tier, current and maximum charge, and an optional owner uid.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace RenteVo.Totem;

public class DeployedTotem
{
    public long PosKey { get; set; }
    public BlockPos Pos { get; set; } = new BlockPos(0);
    public string TemplateId { get; set; } = "";
    public string TotemTypeId { get; set; } = "";
    public string Tier { get; set; } = "novice";
    public float Charge { get; set; } = 0f;
    public float MaxCharge { get; set; }
    public string? OwnerPlayerUid { get; set; }
}
