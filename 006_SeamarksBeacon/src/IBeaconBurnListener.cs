/*
 * Callback told whether a beacon is now burning or not.
 */
namespace Seamarks.Beacon;

public interface IBeaconBurnListener
{
	void OnBurnStateChanged(bool burning);
}
