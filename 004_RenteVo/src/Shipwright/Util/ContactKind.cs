/*
 * Byte-backed contact kinds: None by default, a scrape, or a wall.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util;

public enum ContactKind : byte
{
    None,
    Scrape,
    Wall
}
