/*
 * Keeps a totem's type, owner and charge on a block entity and saves them in tree attributes under
 * ra_totem_ keys. StampTotemData sets up a new totem at full charge, while SetCharge and
 * DrainCharge change the charge. Each change marks the block entity dirty and asks for a client
 * redraw.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace RenteVo.Totem;

/// <summary>
/// Battle-totem state on a placed chiseled idol: its totem type, owner and charge (0..max),
/// stamped when the idol is placed and kept in the block's attributes.
/// </summary>
public class BEBehaviorTotem : BlockEntityBehavior
{
    public string TotemTypeId { get; private set; } = "";
    public string OwnerPlayerUid { get; private set; } = "";
    public float Charge { get; private set; }
    public float MaxCharge { get; private set; }

    /// <summary>
    /// An empty type id marks a plain idol; the altar hosts skip such block entities.
    /// </summary>
    public bool IsTotem => !string.IsNullOrEmpty(TotemTypeId);
    public bool HasCharge => Charge > 0f;

    public BEBehaviorTotem(BlockEntity blockentity) : base(blockentity) { }

    public void StampTotemData(string totemTypeId, float maxCharge, string ownerPlayerUid)
    {
        // Null arguments are stored as empty strings, so stamping with a null type leaves the
        // block a non-totem.
        TotemTypeId = totemTypeId ?? "";
        OwnerPlayerUid = ownerPlayerUid ?? "";
        MaxCharge = maxCharge;
        Charge = maxCharge;
        Blockentity.MarkDirty(true);
    }

    public void SetCharge(float charge, float maxCharge)
    {
        MaxCharge = maxCharge;
        // Keeps the charge within 0 to max: SetCharge(150, 100) stores 100, and a negative value
        // stores 0.
        Charge = Math.Clamp(charge, 0f, maxCharge);
        Blockentity.MarkDirty(true);
    }

    public void DrainCharge(float amount)
    {
        // Only the lower bound is enforced: a charge of 3 drained by 5 becomes 0.
        Charge = Math.Max(0f, Charge - amount);
        Blockentity.MarkDirty(true);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetString("ra_totem_type", TotemTypeId);
        tree.SetString("ra_totem_owner", OwnerPlayerUid);
        tree.SetFloat("ra_totem_charge", Charge);
        tree.SetFloat("ra_totem_maxcharge", MaxCharge);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        // Missing keys load as an empty type and zero charge and max, so an unstamped block entity
        // reads back as a non-totem.
        TotemTypeId = tree.GetString("ra_totem_type", "") ?? "";
        OwnerPlayerUid = tree.GetString("ra_totem_owner", "") ?? "";
        Charge = tree.GetFloat("ra_totem_charge", 0f);
        MaxCharge = tree.GetFloat("ra_totem_maxcharge", 0f);
    }
}
