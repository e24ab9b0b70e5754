/*
 * Stand-in for the game: players. Each joined player has a server player and, when it is the
 * local player or has a mirror on the client, a client player; each has its own inventories on its
 * side (hotbar of ten slots plus the left hand at index 10, a backpack with four bag slots, and a
 * character inventory of fifteen slots). What the game would show a player is recorded.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace Vintagestory.StandIn
{
    public class PlayerInventories : IPlayerInventoryManager
    {
        public readonly InventoryBase Hotbar = new InventoryBase("hotbar", 11);
        public readonly InventoryBase Backpack = new InventoryBase("backpack", 20, (inv, i) => i < 4 ? new ItemSlotBackpack(inv) : new ItemSlot(inv));
        public readonly InventoryBase Character = new InventoryBase("character", 15);
        public int ActiveHotbarSlotNumber { get; set; }
        public int HotbarBroadcasts;

        public ItemSlot ActiveHotbarSlot => Hotbar[ActiveHotbarSlotNumber];
        public IInventory GetHotbarInventory() => Hotbar;
        public IInventory GetOwnInventory(string className) => className switch { "hotbar" => Hotbar, "backpack" => Backpack, "character" => Character, _ => null };
        public void BroadcastHotbarSlot() { HotbarBroadcasts++; ActiveHotbarSlot.MarkDirty(); }
        public IEnumerable<InventoryBase> All => new[] { Hotbar, Backpack, Character };
    }

    /// <summary>What a player is on either side: its entity, inventories and crosshair.</summary>
    public abstract class PlayerBase : IPlayer
    {
        public string PlayerUID { get; set; }
        public string PlayerName { get; set; }
        public EntityPlayer Entity { get; set; }
        public readonly PlayerInventories Inventories = new();
        public IPlayerInventoryManager InventoryManager => Inventories;
        public EntitySelection CurrentEntitySelection { get; set; }
        public BlockSelection CurrentBlockSelection { get; set; }
    }

    public class ServerPlayer : PlayerBase, IServerPlayer
    {
        public string LanguageCode => "en";
        public EnumClientState ConnectionState { get; set; } = EnumClientState.Playing;
        public readonly HashSet<string> Privileges = new() { "attackplayers", "attackcreatures" };
        /// <summary>Ingame errors sent to this player: code and text.</summary>
        public readonly List<(string Code, string Text)> IngameErrors = new();
        /// <summary>Chat messages sent to this player: group and text.</summary>
        public readonly List<(int Group, string Text)> Messages = new();

        public bool HasPrivilege(string privilegeCode) => Privileges.Contains(privilegeCode);
        public void SendIngameError(string code, string message = null, params object[] langparams) { lock (IngameErrors) IngameErrors.Add((code, message)); }
        public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null) { lock (Messages) Messages.Add((groupId, message)); }
    }

    public class ClientPlayer : PlayerBase, IClientPlayer { }

    /// <summary>A joined player: its server side, its client side when it has one, and what it is doing with its mouse buttons.</summary>
    public class JoinedPlayer
    {
        public ServerPlayer Server;
        public ClientPlayer Client;
        public bool IsLocal;
        internal Use ServerUse, ClientUse;
    }

    /// <summary>A held right-button use on one side.</summary>
    internal class Use
    {
        public long StartMs;
        public CollectibleObject Item;
        public ItemSlot Slot;
    }
}
