/*
 * Room classifications; the wind modifier only cools when the room type is Outside.
 */
namespace VS_ImmersiveBodyTemperature;

public enum RoomType
{
    Outside = 0,
    Room = 1,
    Cellar = 2,
    Greenhouse = 3,
    Shadehouse = 4,
}
