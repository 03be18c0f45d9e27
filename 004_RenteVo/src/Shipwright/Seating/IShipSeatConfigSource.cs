/*
 * Builds a seat config for a seat id; the nullable result may be absent.
 */
using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Seating;

public interface IShipSeatConfigSource
{
    SeatConfig? TryBuildSeatConfig(string seatId);
}
