namespace RenteVo.Shipwright.Fixtures;

using RenteVo.Shipwright.Behaviors;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

/// <summary>
/// One rowing frame for a built oar's mount bone: a side-to-side
/// <see cref="Sweep"/> and a depth <see cref="Dip"/> about the tenon
/// pivot. <see cref="Rest"/> is the pose with neither rotation.
/// </summary>
public readonly struct OarStrokePose
{
    /// <summary>Side-to-side angle about the tenon pivot.</summary>
    public readonly float Sweep;

    /// <summary>Depth angle about the tenon pivot.</summary>
    public readonly float Dip;

    /// <summary>Stores one Sweep/Dip pair.</summary>
    /// <param name="sweep">Side-to-side angle about the tenon pivot.</param>
    /// <param name="dip">Depth angle about the tenon pivot.</param>
    public OarStrokePose(float sweep, float dip)
    {
        // No normalising here: the angles are stored exactly as given.
        Sweep = sweep;
        Dip = dip;
    }

    /// <summary>True when Sweep and Dip are both zero.</summary>
    public bool IsAtRest => Sweep == 0f && Dip == 0f;

    /// <summary>The pose with neither rotation.</summary>
    public static readonly OarStrokePose Rest = new OarStrokePose(0f, 0f);
}
