namespace rustboundmagic.src.system.spells;

/// <summary>The spellcasting modifiers a spell item holds; the items only create it.</summary>
public class SpellcastingModifierSystemRM { }
