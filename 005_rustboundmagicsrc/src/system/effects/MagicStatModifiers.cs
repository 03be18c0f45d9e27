namespace rustboundmagic.src.system.effects;

/// <summary>The magic stat modifiers a wearable reads from its "magicStatModifiers" attribute; nothing reads them yet.</summary>
public class MagicStatModifiers { }
