// Plain stand-in for the game's players: one joined player, seen from each side, with a shared
// inventory (hotbar, backpack, character slots) and the block the host says it looks at.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace Vintagestory.Common
{
    public class PlayerInventoryManager : IPlayerInventoryManager
    {
        public readonly InventoryGeneric Hotbar, Backpack, Character, Mouse;
        public int ActiveSlot;
        public Func<IWorldAccessor> ServerWorld;
        public Func<EntityPlayer> ServerEntity;
        public PlayerInventoryManager(string uid)
        {
            Hotbar = new InventoryGeneric(11, "hotbar", uid, null);
            Backpack = new InventoryGeneric(16, "backpack", uid, null);
            Character = new InventoryGeneric(15, "character", uid, null, (i, inv) => new ItemSlotCharacter((EnumCharacterDressType)i, inv));
            Mouse = new InventoryGeneric(1, "mouse", uid, null);
        }
        public ItemSlot ActiveHotbarSlot => Hotbar[ActiveSlot];
        public ItemSlot OffhandHotbarSlot => Hotbar[10];
        public ItemSlot MouseItemSlot => Mouse[0];
        public Dictionary<string, IInventory> Inventories => new Dictionary<string, IInventory>
        {
            ["hotbar-" + Hotbar.instanceID] = Hotbar, ["backpack-" + Hotbar.instanceID] = Backpack,
            ["character-" + Hotbar.instanceID] = Character, ["mouse-" + Hotbar.instanceID] = Mouse,
        };
        public IInventory GetOwnInventory(string className) => className switch { "hotbar" => Hotbar, "backpack" => Backpack, "character" => Character, "mouse" => Mouse, _ => null };
        public IInventory GetHotbarInventory() => Hotbar;
        public bool Find(Func<ItemSlot, bool> matcher) => Inventories.Values.Distinct().SelectMany(inv => inv).Any(matcher);
        /// <summary>
        /// Does nothing in this stub, whereas the game's inventory manager sends the active hotbar
        /// slot to other players.
        /// </summary>
        public void BroadcastHotbarSlot() { }
        public bool TryGiveItemstack(ItemStack itemstack, bool dropOnFloor = false)
        {
            if (itemstack == null) return false;
            foreach (var slot in Hotbar.Take(10).Concat(Backpack))
            {
                if (itemstack.StackSize <= 0) break;
                if (slot.Empty)
                {
                    int q = Math.Min(itemstack.StackSize, itemstack.Collectible.MaxStackSize);
                    var s = itemstack.Clone(); s.StackSize = q; slot.Itemstack = s; itemstack.StackSize -= q; slot.MarkDirty();
                }
                else if (slot.Itemstack.Equals(null, itemstack, Vintagestory.API.Config.GlobalConstants.IgnoredStackAttributes))
                {
                    int q = Math.Min(itemstack.StackSize, slot.GetRemainingSlotSpace(itemstack));
                    slot.Itemstack.StackSize += q; itemstack.StackSize -= q; slot.MarkDirty();
                }
            }
            return itemstack.StackSize <= 0;
        }
        /// <summary>Inventories the player has open (the server accepts slot moves only into these).</summary>
        public readonly Dictionary<string, IInventory> OpenedInventories = new Dictionary<string, IInventory>();
        public object OpenInventory(IInventory inventory) => OpenedInventories[inventory.InventoryID] = inventory;
        public object CloseInventoryAndSync(IInventory inventory) => OpenedInventories.Remove(inventory.InventoryID);
        InventoryPlayerGround ground;
        public bool DropItem(ItemSlot slot, bool fullStack = false)
        {
            if (slot?.Empty != false) return false;
            var stack = fullStack ? slot.TakeOutWhole() : slot.TakeOut(1);
            // The stack passes the player's ground inventory, which drops it at the player's feet.
            var world = ServerWorld?.Invoke();
            // With no server world set, the taken stack is simply lost here, whereas the game
            // spawns it as an item in the world.
            if (world != null)
            {
                ground ??= new InventoryPlayerGround(Hotbar.instanceID, world.Api);
                ground[0].Itemstack = stack;
                ground.OnItemSlotModified(ground[0]);
            }
            slot.MarkDirty();
            return true;
        }
    }

    public class WorldPlayerData : IWorldPlayerData
    {
        public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
        public float PickingRange { get; set; } = Vintagestory.API.Config.GlobalConstants.DefaultPickingRange;
        /// <summary>Set by the host: the player's entity controls.</summary>
        public EntityControls EntityControls { get; set; } = new EntityControls();
        public string PlayerUID { get; set; }
        public byte[] GetModdata(string key) => ModData.TryGetValue(key, out var d) ? d : null;
        public void SetModdata(string key, byte[] data) => ModData[key] = data;
        public System.Collections.Generic.Dictionary<string, byte[]> ModData = new();
        public void SetModData<T>(string key, T data) => ModData[key] = Vintagestory.API.Util.SerializerUtil.Serialize(data);
        public T GetModData<T>(string key, T defaultValue = default) => ModData.TryGetValue(key, out var d) ? Vintagestory.API.Util.SerializerUtil.Deserialize<T>(d) : defaultValue;
        public void RemoveModdata(string key) => ModData.Remove(key);
    }

    /// <summary>What the two sides' views of the one player share.</summary>
    public class PlayerState
    {
        public string Uid = "player-uid-1", Name = "Player";
        public PlayerInventoryManager Inventory;
        public WorldPlayerData WorldData;
        public BlockSelection BlockSelection;
        public EntitySelection EntitySelection;
        public readonly Dictionary<string, byte[]> ModData = new();
        /// <summary>
        /// This is a fixed list in this stub, whereas in the game a player's privileges come from
        /// their role on the server.
        /// </summary>
        public readonly List<string> Privileges = new() { "chat", "controlserver", "gamemode", "give", "root", "build", "useblock", "commandplayer", "tp", "worldedit", "time" };
        public Action<string> OnMessage = Console.WriteLine;
        public PlayerState() { Inventory = new PlayerInventoryManager(Uid); WorldData = new WorldPlayerData { PlayerUID = Uid }; }
    }

    public abstract class PlayerBase : IPlayer
    {
        public readonly PlayerState State;
        public EntityPlayer PlayerEntity;
        protected PlayerBase(PlayerState state) { State = state; }
        public string PlayerUID => State.Uid;
        public string PlayerName => State.Name;
        public EntityPlayer Entity => PlayerEntity;
        public BlockSelection CurrentBlockSelection => State.BlockSelection;
        public EntitySelection CurrentEntitySelection => State.EntitySelection;
        public IPlayerInventoryManager InventoryManager => State.Inventory;
        public EnumGameMode WorldData_CurrentGameMode => State.WorldData.CurrentGameMode;
        public IWorldPlayerData WorldData => State.WorldData;
        public string[] Privileges => State.Privileges.ToArray();
        public bool HasPrivilege(string privilegeCode) => State.Privileges.Contains(privilegeCode);
    }

    public class ClientPlayer : PlayerBase, IClientPlayer
    {
        public ClientPlayer(PlayerState state) : base(state) { }
        public float CameraPitch { get; set; }
        public float CameraYaw { get; set; }
        /// <summary>
        /// The message goes to OnMessage, by default the console, rather than to the game's chat
        /// window.
        /// </summary>
        public void ShowChatNotification(string message) => State.OnMessage(message);
        /// <summary>
        /// Plays no first-person animation in this stub, unlike the game's client player.
        /// </summary>
        public void TriggerFpAnimation(EnumHandInteract anim) { }
    }
}
