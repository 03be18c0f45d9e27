namespace rustboundmagic.src.system.spells;

/// <summary>A spell as read from config/spells.json; its tier sets the durability of the items carrying it.</summary>
public class SpellRM
{
    public int Tier;
}
