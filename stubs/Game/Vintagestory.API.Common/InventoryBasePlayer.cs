// Plain stand-in for the game's player-owned inventories.
namespace Vintagestory.API.Common
{
    public abstract class InventoryBasePlayer : InventoryBase
    {
        public IPlayer Player;
        protected InventoryBasePlayer(string className, string playerUID, ICoreAPI api) : base(className, playerUID, api) { }
    }
}
