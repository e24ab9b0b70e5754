/*
 * Stand-in for the game: the api, world, event, network, player and inventory interfaces that this
 * mod's code calls, and ModSystem, written from its calls. The in-memory game under Engine/
 * implements them for a server side and a client side.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Declares the api as interfaces and a few plain selection and event records, split by side.
    /// ICoreServerAPI and ICoreClientAPI redeclare Event, World and Network with new, as their
    /// side's narrower interfaces. So code holding a side's api reaches that side's events, channel
    /// handlers and SendPacket, while code holding ICoreAPI sees only the shared members. A server
    /// message handler gets the sending player with the packet; a client handler gets the packet
    /// alone.
    /// </summary>
    public delegate bool ActionConsumable<T>(T t);
    public delegate bool BlockFilter(BlockPos pos, Block block);
    public delegate bool EntityFilter(Entity e);

    public abstract class ModSystem
    {
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual double ExecuteOrder() => 0.1;
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface ILogger
    {
        void Notification(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
        void VerboseDebug(string format, params object[] args);
    }

    public interface IModLoader
    {
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
        bool IsModEnabled(string modId);
    }

    public interface IClassRegistryAPI
    {
        Entity CreateEntity(EntityProperties type);
    }

    public interface IEventAPI
    {
        long RegisterCallback(Action<float> onDelayed, int millisecondDelay);
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        void UnregisterCallback(long listenerId);
    }

    public interface INetworkChannel
    {
        string ChannelName { get; }
        INetworkChannel RegisterMessageType<T>();
    }

    public interface INetworkAPI
    {
        INetworkChannel RegisterChannel(string channelName);
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        IEventAPI Event { get; }
        INetworkAPI Network { get; }
        IModLoader ModLoader { get; }
        ILogger Logger { get; }
        IClassRegistryAPI ClassRegistry { get; }
        void RegisterItemClass(string className, Type itemType);
        void RegisterBlockClass(string className, Type blockType);
        void RegisterEntity(string className, Type entityType);
        void RegisterEntityBehaviorClass(string className, Type behaviorType);
    }

    public interface IGameCalendar
    {
        double TotalHours { get; }
    }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        void SetBlock(int blockId, BlockPos pos);
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f);
        int GetRainMapHeightAt(int posX, int posZ);
    }

    public interface IWorldAccessor
    {
        EnumAppSide Side { get; }
        ICoreAPI Api { get; }
        long ElapsedMilliseconds { get; }
        Random Rand { get; }
        IBlockAccessor BlockAccessor { get; }
        IPlayer[] AllOnlinePlayers { get; }
        IGameCalendar Calendar { get; }
        IClassRegistryAPI ClassRegistry { get; }
        Entity GetEntityById(long entityId);
        IPlayer PlayerByUid(string playerUid);
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        EntityProperties GetEntityType(AssetLocation entityCode);
        Block GetBlock(AssetLocation blockCode);
        Item GetItem(AssetLocation itemCode);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1f);
        void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1f);
        void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1f);
        Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        void SpawnEntity(Entity entity);
        void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null);
    }

    public interface IInventory : IEnumerable<ItemSlot>
    {
        string ClassName { get; }
        int Count { get; }
        ItemSlot this[int slotId] { get; set; }
    }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        int ActiveHotbarSlotNumber { get; set; }
        IInventory GetOwnInventory(string className);
        IInventory GetHotbarInventory();
        void BroadcastHotbarSlot();
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IPlayerInventoryManager InventoryManager { get; }
        EntitySelection CurrentEntitySelection { get; }
        BlockSelection CurrentBlockSelection { get; }
    }

    public class ActiveSlotChangeEventArgs : EventArgs
    {
        public int FromSlot { get; }
        public int ToSlot { get; }
        public ActiveSlotChangeEventArgs(int fromSlot, int toSlot) { FromSlot = fromSlot; ToSlot = toSlot; }
    }

    public class BlockSelection
    {
        public BlockPos Position;
        public Vec3d HitPosition;
        public BlockFacing Face;
        public Block Block;
    }

    public class EntitySelection
    {
        public Entity Entity;
        public Vec3d Position;
        public Vec3d HitPosition;
        public BlockFacing Face;
    }

    public class WorldInteraction
    {
        public string ActionLangCode;
        public EnumMouseButton MouseButton;
        public string HotKeyCode;
        public ItemStack[] Itemstacks;
    }
}

namespace Vintagestory.API.Server
{
    using Vintagestory.API.Common;

    public delegate void PlayerDelegate(IServerPlayer byPlayer);
    public delegate void PlayerDeathDelegate(IServerPlayer byPlayer, DamageSource damageSource);
    public delegate EnumHandling ActiveSlotChangeDelegate(IServerPlayer byPlayer, ActiveSlotChangeEventArgs args);
    public delegate void PlayerInteractEntityDelegate(Entity entity, IPlayer byPlayer, ItemSlot slot, Vec3d hitPosition, int mode, ref EnumHandling handling);

    public interface IServerConfig { bool AllowPvP { get; set; } }
    public interface IServerAPI { IServerConfig Config { get; } }

    public interface IServerPlayer : IPlayer
    {
        string LanguageCode { get; }
        EnumClientState ConnectionState { get; }
        bool HasPrivilege(string privilegeCode);
        void SendIngameError(string code, string message = null, params object[] langparams);
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
    }

    public interface IServerEventAPI : IEventAPI
    {
        event PlayerDelegate PlayerNowPlaying;
        event PlayerDelegate PlayerDisconnect;
        event PlayerDeathDelegate PlayerDeath;
        event ActiveSlotChangeDelegate BeforeActiveSlotChanged;
        event PlayerInteractEntityDelegate OnPlayerInteractEntity;
    }

    public interface IServerNetworkChannel : INetworkChannel
    {
        new IServerNetworkChannel RegisterMessageType<T>();
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }

    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

    public interface IServerNetworkAPI : INetworkAPI
    {
        new IServerNetworkChannel RegisterChannel(string channelName);
        IServerNetworkChannel GetChannel(string channelName);
        void BroadcastEntityPacket(long entityid, int packetid, byte[] data = null);
    }

    public interface IServerWorldAccessor : IWorldAccessor { }

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerEventAPI Event { get; }
        new IServerWorldAccessor World { get; }
        new IServerNetworkAPI Network { get; }
        IServerAPI Server { get; }
    }
}

namespace Vintagestory.API.Client
{
    using Vintagestory.API.Common;

    public delegate EnumHandling ClientActiveSlotChangeDelegate(ActiveSlotChangeEventArgs args);
    public delegate void OnEntityAction(EnumEntityAction action, bool on, ref EnumHandling handled);
    public delegate void NetworkServerMessageHandler<T>(T packet);

    public interface IClientPlayer : IPlayer { }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        void AddCameraShake(float strength);
        bool TryAttackEntity(EntitySelection sele);
    }

    public interface IClientEventAPI : IEventAPI
    {
        event ClientActiveSlotChangeDelegate BeforeActiveSlotChanged;
        event Action LeaveWorld;
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    }

    public interface IInputAPI
    {
        event OnEntityAction InWorldAction;
        float MouseYaw { get; set; }
        float MousePitch { get; set; }
    }

    public interface IClientNetworkChannel : INetworkChannel
    {
        new IClientNetworkChannel RegisterMessageType<T>();
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }

    public interface IClientNetworkAPI : INetworkAPI
    {
        new IClientNetworkChannel RegisterChannel(string channelName);
        IClientNetworkChannel GetChannel(string channelName);
    }

    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientEventAPI Event { get; }
        new IClientWorldAccessor World { get; }
        new IClientNetworkAPI Network { get; }
        IInputAPI Input { get; }
        IRenderAPI Render { get; }
        ITesselatorAPI Tesselator { get; }
        void TriggerIngameError(object sender, string errorCode, string text);
    }
}
