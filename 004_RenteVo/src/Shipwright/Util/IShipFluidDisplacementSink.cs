/*
 * Exposes a single RestoreAllAndClear call on a fluid displacement sink.
 */
namespace RenteVo.Shipwright.Util;

public interface IShipFluidDisplacementSink
{
    void RestoreAllAndClear();
}
