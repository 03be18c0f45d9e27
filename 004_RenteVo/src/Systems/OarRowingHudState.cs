/*
 * Byte-backed oar stroke qualities, explicitly numbered 0 to 9, and the rowing HUD phases.
 */
namespace RenteVo.Systems;

public enum OarStrokeQuality : byte
{
    None = 0, Miss = 1, Half = 2, Full = 3,
    Missed = 4, Crab = 5, Short = 6,
    Good = 7, Clean = 8, Dragged = 9
}

public enum OarRowingHudPhase : byte { Hidden = 0, Waiting = 1, Active = 2 }
