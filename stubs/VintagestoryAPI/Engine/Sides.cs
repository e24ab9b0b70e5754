/*
 * Stand-in for the game: the in-memory game's two sides. Each side has its own api object, class
 * registry, collectibles and entity types loaded from the mods' assets, entities, scheduler and
 * network channels; the server is authoritative and the client mirrors it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.StandIn
{
    /// <summary>Log lines are kept, so runs and tests can read the warnings.</summary>
    public class Logger : ILogger
    {
        public readonly List<string> Lines = new();
        readonly string side;
        public Logger(string side) { this.side = side; }
        /// <summary>
        /// Lines are only kept in memory here, each prefixed with the side and the level, whereas
        /// the game's logger writes them to its log files and console. String.Format runs only when
        /// arguments are given, so a message holding braces but no arguments is stored unchanged.
        /// </summary>
        void Add(string level, string f, object[] a) { string s = $"[{side} {level}] " + (a == null || a.Length == 0 ? f : string.Format(f, a)); lock (Lines) Lines.Add(s); }
        public void Notification(string format, params object[] args) => Add("Notification", format, args);
        public void Warning(string format, params object[] args) => Add("Warning", format, args);
        public void Error(string format, params object[] args) => Add("Error", format, args);
        public void VerboseDebug(string format, params object[] args) => Add("VerboseDebug", format, args);
    }

    public class SoundRecord
    {
        public EnumAppSide Side;
        public AssetLocation Location;
        public Vec3d Pos;
        public float Range, Volume;
        /// <summary>Whether the sound is an asset of a loaded mod; sounds of the game's own domain are not checked.</summary>
        public bool Found;
        public override string ToString() => $"{Side} {Location}";
    }

    public abstract class GameSide : ICoreAPI, IModLoader, IClassRegistryAPI, IAssetSource
    {
        public readonly StandInGame Game;
        public abstract EnumAppSide Side { get; }
        public Logger Log;
        public ILogger Logger => Log;
        public IModLoader ModLoader => this;
        public IClassRegistryAPI ClassRegistry => this;
        public abstract IWorldAccessor World { get; }
        public abstract IEventAPI Event { get; }
        public abstract INetworkAPI Network { get; }

        public readonly Dictionary<string, Type> ItemClasses = new(), BlockClasses = new(), EntityClasses = new(), BehaviorClasses = new();
        public readonly Dictionary<AssetLocation, Item> Items = new();
        public readonly List<Block> Blocks = new();
        public readonly Dictionary<AssetLocation, EntityProperties> EntityTypes = new();
        public readonly List<ModSystem> Systems = new();
        public readonly Scheduler Scheduler;
        public readonly Dictionary<long, Entity> Entities = new();

        protected GameSide(StandInGame game, string name) { Game = game; Log = new Logger(name); Scheduler = new Scheduler(game); }

        public void RegisterItemClass(string className, Type itemType) => ItemClasses[className] = itemType;
        public void RegisterBlockClass(string className, Type blockType) => BlockClasses[className] = blockType;
        public void RegisterEntity(string className, Type entityType) => EntityClasses[className] = entityType;
        public void RegisterEntityBehaviorClass(string className, Type behaviorType) => BehaviorClasses[className] = behaviorType;

        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem =>
            Systems.FirstOrDefault(s => withInheritance ? s is T : s.GetType() == typeof(T)) as T;
        public bool IsModEnabled(string modId) => Game.ModIds.Contains(modId);
        public string TryGetAsset(AssetLocation location) => Game.Assets.TryGetValue(location.ToString(), out var text) ? text : null;

        public Entity CreateEntity(EntityProperties type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type), "no such entity type");
            if (!EntityClasses.TryGetValue(type.Class, out var t)) throw new InvalidOperationException("Entity class not registered: " + type.Class);
            var e = (Entity)Activator.CreateInstance(t);
            e.Properties = type.Clone();
            e.Code = type.Code;
            return e;
        }

        /// <summary>Initializes an entity on this side: its api, its boxes and the behaviours its type lists for this side.</summary>
        public void InitEntity(Entity e, long id)
        {
            e.EntityId = id;
            e.Initialize(e.Properties, this, 0);
            foreach (var bj in Side == EnumAppSide.Server ? e.Properties.ServerBehaviors : e.Properties.ClientBehaviors)
            {
                string code = bj["code"].AsString();
                if (code == null || !BehaviorClasses.TryGetValue(code, out var bt)) { Log.Warning("No entity behavior class {0}", code); continue; }
                var b = (EntityBehavior)Activator.CreateInstance(bt, e);
                b.Initialize(e.Properties, bj);
                e.AddBehavior(b);
            }
            if (e is EntityPlayer ep) ep.ServerControls = Side == EnumAppSide.Server ? ep.Controls : null;
            Entities[id] = e;
        }

        public Item GetItem(AssetLocation code) => Items.TryGetValue(code, out var i) ? i : null;
        public Block GetBlock(AssetLocation code) => Blocks.FirstOrDefault(b => b.Code == code);
        public Block BlockById(int id) => id >= 0 && id < Blocks.Count ? Blocks[id] : Blocks[0];
        public CollectibleObject Collectible(AssetLocation code) => (CollectibleObject)GetItem(code) ?? GetBlock(code);

        // ICoreAPI explicit members are declared by the two sides.
    }

    public class ServerSide : GameSide, ICoreServerAPI, IServerAPI, IServerConfig
    {
        public readonly ServerWorld WorldImpl;
        public readonly ServerEvents Events;
        public readonly ServerNetwork Net;
        public ServerSide(StandInGame game) : base(game, "server") { WorldImpl = new ServerWorld(this); Events = new ServerEvents(this); Net = new ServerNetwork(this); }
        public override EnumAppSide Side => EnumAppSide.Server;
        public override IWorldAccessor World => WorldImpl;
        public override IEventAPI Event => Events;
        public override INetworkAPI Network => Net;
        IServerWorldAccessor ICoreServerAPI.World => WorldImpl;
        IServerEventAPI ICoreServerAPI.Event => Events;
        IServerNetworkAPI ICoreServerAPI.Network => Net;
        public IServerAPI Server => this;
        public IServerConfig Config => this;
        public bool AllowPvP { get; set; } = true;
    }

    public class ClientSide : GameSide, ICoreClientAPI, IInputAPI
    {
        public readonly ClientWorld WorldImpl;
        public readonly ClientEvents Events;
        public readonly ClientNetwork Net;
        public readonly RenderApi RenderImpl;
        /// <summary>Ingame errors the client showed: code and text.</summary>
        public readonly List<(string Code, string Text)> IngameErrors = new();
        public event OnEntityAction InWorldAction;
        public float MouseYaw { get; set; }
        public float MousePitch { get; set; }

        public ClientSide(StandInGame game) : base(game, "client") { WorldImpl = new ClientWorld(this); Events = new ClientEvents(this); Net = new ClientNetwork(this); RenderImpl = new RenderApi(this); }
        public override EnumAppSide Side => EnumAppSide.Client;
        public override IWorldAccessor World => WorldImpl;
        public override IEventAPI Event => Events;
        public override INetworkAPI Network => Net;
        IClientWorldAccessor ICoreClientAPI.World => WorldImpl;
        IClientEventAPI ICoreClientAPI.Event => Events;
        IClientNetworkAPI ICoreClientAPI.Network => Net;
        public IInputAPI Input => this;
        public IRenderAPI Render => RenderImpl;
        public ITesselatorAPI Tesselator => RenderImpl;

        /// <summary>
        /// Here the error is only recorded in IngameErrors and the sender is ignored, whereas the
        /// game's client shows the error text on screen to the player.
        /// </summary>
        public void TriggerIngameError(object sender, string errorCode, string text) { lock (IngameErrors) IngameErrors.Add((errorCode, text)); }

        /// <summary>Runs the InWorldAction handlers; false when one of them prevented the action.</summary>
        public bool RaiseAction(EnumEntityAction action, bool on)
        {
            EnumHandling handled = EnumHandling.PassThrough;
            if (InWorldAction != null) foreach (OnEntityAction h in InWorldAction.GetInvocationList())
            {
                h(action, on, ref handled);
                if (handled == EnumHandling.PreventSubsequent) break;
            }
            return handled == EnumHandling.PassThrough || handled == EnumHandling.Handled;
        }
    }

    /// <summary>One clock-driven queue of delayed callbacks and repeating tick listeners.</summary>
    public class Scheduler
    {
        class Job { public long Id, Due; public int Interval; public Action<float> Act; public long Last; }
        readonly StandInGame game;
        readonly List<Job> jobs = new();
        long nextId = 1;
        public Scheduler(StandInGame game) { this.game = game; }

        public long Callback(Action<float> a, int ms) { var j = new Job { Id = nextId++, Due = game.ElapsedMilliseconds + Math.Max(0, ms), Interval = -1, Act = a, Last = game.ElapsedMilliseconds }; jobs.Add(j); return j.Id; }
        public long Listener(Action<float> a, int ms, int offset) { var j = new Job { Id = nextId++, Due = game.ElapsedMilliseconds + Math.Max(1, ms) + offset, Interval = Math.Max(1, ms), Act = a, Last = game.ElapsedMilliseconds }; jobs.Add(j); return j.Id; }
        public void Remove(long id) => jobs.RemoveAll(j => j.Id == id);
        public int Count => jobs.Count;

        /// <summary>Runs every job that is due, in due order; a job may add or remove jobs.</summary>
        public void RunDue(long now)
        {
            while (true)
            {
                Job next = null;
                foreach (var j in jobs) if (j.Due <= now && (next == null || j.Due < next.Due || (j.Due == next.Due && j.Id < next.Id))) next = j;
                if (next == null) return;
                float dt = (now - next.Last) / 1000f;
                next.Last = now;
                if (next.Interval < 0) jobs.Remove(next); else next.Due = Math.Max(next.Due + next.Interval, now + 1);
                next.Act(dt);
            }
        }
    }

    public abstract class EventsBase : IEventAPI
    {
        protected readonly GameSide side;
        protected EventsBase(GameSide side) { this.side = side; }
        public long RegisterCallback(Action<float> onDelayed, int millisecondDelay) => side.Scheduler.Callback(onDelayed, millisecondDelay);
        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0) => side.Scheduler.Listener(onGameTick, millisecondInterval, initialDelayOffsetMs);
        public void UnregisterGameTickListener(long listenerId) => side.Scheduler.Remove(listenerId);
        public void UnregisterCallback(long listenerId) => side.Scheduler.Remove(listenerId);
    }

    public class ServerEvents : EventsBase, IServerEventAPI
    {
        public ServerEvents(ServerSide s) : base(s) { }
        public event PlayerDelegate PlayerNowPlaying;
        public event PlayerDelegate PlayerDisconnect;
        public event PlayerDeathDelegate PlayerDeath;
        public event ActiveSlotChangeDelegate BeforeActiveSlotChanged;
        public event PlayerInteractEntityDelegate OnPlayerInteractEntity;

        public void RaiseNowPlaying(IServerPlayer p) => PlayerNowPlaying?.Invoke(p);
        public void RaiseDisconnect(IServerPlayer p) => PlayerDisconnect?.Invoke(p);
        public void RaiseDeath(IServerPlayer p, DamageSource s) => PlayerDeath?.Invoke(p, s);

        public bool RaiseSlotChange(IServerPlayer p, ActiveSlotChangeEventArgs a)
        {
            if (BeforeActiveSlotChanged != null) foreach (ActiveSlotChangeDelegate d in BeforeActiveSlotChanged.GetInvocationList())
                if (d(p, a) == EnumHandling.PreventDefault) return false;
            return true;
        }

        public bool RaiseInteractEntity(Entity e, IPlayer p, ItemSlot slot, Vec3d hit, int mode)
        {
            EnumHandling h = EnumHandling.PassThrough;
            if (OnPlayerInteractEntity != null) foreach (PlayerInteractEntityDelegate d in OnPlayerInteractEntity.GetInvocationList()) d(e, p, slot, hit, mode, ref h);
            return h == EnumHandling.PassThrough || h == EnumHandling.Handled;
        }
    }

    public class ClientEvents : EventsBase, IClientEventAPI
    {
        public readonly List<(IRenderer R, EnumRenderStage Stage, string Name)> Renderers = new();
        public ClientEvents(ClientSide s) : base(s) { }
        public event ClientActiveSlotChangeDelegate BeforeActiveSlotChanged;
        public event Action LeaveWorld;
        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add((renderer, renderStage, profilingName));
        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.RemoveAll(r => r.R == renderer && r.Stage == renderStage);
        public void RaiseLeaveWorld() => LeaveWorld?.Invoke();

        public bool RaiseSlotChange(ActiveSlotChangeEventArgs a)
        {
            if (BeforeActiveSlotChanged != null) foreach (ClientActiveSlotChangeDelegate d in BeforeActiveSlotChanged.GetInvocationList())
                if (d(a) == EnumHandling.PreventDefault) return false;
            return true;
        }
    }
}
