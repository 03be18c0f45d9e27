namespace RenteVo.Anchor;

/// <summary>
/// One Anchor Stone's permanent record in the network registry: its signature, where it stands,
/// who owns it, its tier and whether it has been destroyed (records are never deleted).
/// </summary>
public sealed class AnchorRecord
{
    public string Signature { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public string OwnerUid { get; set; } = "";
    public string HotspotKey { get; set; } = "";
    public int Tier { get; set; }
    public double CreatedDay { get; set; }
    public bool Destroyed { get; set; }

    /// <summary>The record's position packed into one key for the position index.</summary>
    public long PosKey => PackPos(X, Y, Z);

    /// <summary>Packs a block position into a long: 26 bits of X, 12 of Y, 26 of Z.</summary>
    public static long PackPos(int x, int y, int z)
        => ((long)(x & 0x3FFFFFF) << 38) | ((long)(y & 0xFFF) << 26) | (long)(z & 0x3FFFFFF);
}
