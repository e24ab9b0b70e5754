/*
 * Stand-in for the game: each side's world. Blocks are shared by both sides (the ground is solid
 * rock below y 0); entities, players and sounds are per side. Only the server world runs the block
 * hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.StandIn
{
    public abstract class WorldBase : IWorldAccessor, IBlockAccessor, IGameCalendar
    {
        protected readonly GameSide side;
        public Random Rand { get; set; }
        public readonly List<SoundRecord> Sounds = new();

        protected WorldBase(GameSide side, int seed) { this.side = side; Rand = new Random(seed); }

        public EnumAppSide Side => side.Side;
        public ICoreAPI Api => side;
        public long ElapsedMilliseconds => side.Game.ElapsedMilliseconds;
        public IBlockAccessor BlockAccessor => this;
        public IGameCalendar Calendar => this;
        public double TotalHours => side.Game.StartHours + side.Game.ElapsedMilliseconds / StandInGame.MsPerGameHour;
        public IClassRegistryAPI ClassRegistry => side;
        public abstract IPlayer[] AllOnlinePlayers { get; }
        public IPlayer PlayerByUid(string uid) => AllOnlinePlayers.FirstOrDefault(p => p.PlayerUID == uid) ?? AllPlayers.FirstOrDefault(p => p.PlayerUID == uid);
        protected abstract IEnumerable<IPlayer> AllPlayers { get; }

        public Entity GetEntityById(long entityId) => side.Entities.TryGetValue(entityId, out var e) ? e : null;

        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null) =>
            side.Entities.Values.Where(e => Math.Abs(e.Pos.X - position.X) <= horRange && Math.Abs(e.Pos.Z - position.Z) <= horRange && Math.Abs(e.Pos.Y - position.Y) <= vertRange && (matches == null || matches(e))).ToArray();

        public EntityProperties GetEntityType(AssetLocation entityCode) => entityCode != null && side.EntityTypes.TryGetValue(entityCode, out var t) ? t : null;
        public Block GetBlock(AssetLocation blockCode) => side.GetBlock(blockCode);
        public Item GetItem(AssetLocation itemCode) => side.GetItem(itemCode);

        /// <summary>
        /// Nothing is played here: each call only appends a SoundRecord, and the pitch,
        /// randomizePitch and dualCallByPlayer arguments are dropped, whereas the game plays the
        /// sound to the players in range.
        /// </summary>
        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1f) => Record(location, new Vec3d(posx, posy, posz), range, volume);
        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1f) => Record(location, atEntity.Pos.XYZ, range, volume);
        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1f) => Record(location, atEntity.Pos.XYZ, range, volume);

        void Record(AssetLocation loc, Vec3d pos, float range, float volume)
        {
            var path = loc.Path.EndsWith(".ogg") ? loc.Path : loc.Path + ".ogg";
            bool found = loc.Domain == AssetLocation.GameDomain || side.Game.AssetFiles.Contains(new AssetLocation(loc.Domain, path).ToString());
            lock (Sounds) Sounds.Add(new SoundRecord { Side = Side, Location = loc, Pos = pos, Range = range, Volume = volume, Found = found });
        }

        public virtual Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null) => null;
        public virtual void SpawnEntity(Entity entity) { }

        // Blocks
        public Block GetBlock(BlockPos pos) => side.BlockById(side.Game.BlockIdAt(pos));
        public virtual void SetBlock(int blockId, BlockPos pos) => side.Game.SetBlockId(blockId, pos);
        public virtual void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f) { }
        public int GetRainMapHeightAt(int posX, int posZ) => side.Game.RainMapHeight(posX, posZ);

        /// <summary>Walks the segment in small steps and returns the first block whose collision box it enters and that the filter accepts.</summary>
        public void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null)
        {
            blockSelection = null;
            // entitySelection stays null and efilter is never called, so unlike the game's ray
            // trace this one never selects an entity.
            entitySelection = null;
            Vec3d d = toPos.SubCopy(fromPos);
            double len = d.Length();
            int steps = Math.Max(1, (int)Math.Ceiling(len / 0.05));
            for (int i = 0; i <= steps; i++)
            {
                double f = (double)i / steps;
                double x = fromPos.X + d.X * f, y = fromPos.Y + d.Y * f, z = fromPos.Z + d.Z * f;
                var pos = new BlockPos((int)Math.Floor(x), (int)Math.Floor(y), (int)Math.Floor(z));
                Block b = GetBlock(pos);
                if (b.Id == 0 || b.CollisionBoxes == null || (bfilter != null && !bfilter(pos, b))) continue;
                foreach (var box in b.CollisionBoxes)
                {
                    double fx = x - pos.X, fy = y - pos.Y, fz = z - pos.Z;
                    if (fx < box.X1 || fx > box.X2 || fy < box.Y1 || fy > box.Y2 || fz < box.Z1 || fz > box.Z2) continue;
                    // The face is always north in this stub, whereas the game reports the face the
                    // ray entered through.
                    blockSelection = new BlockSelection { Position = pos, HitPosition = new Vec3d(fx, fy, fz), Block = b, Face = BlockFacing.NORTH };
                    return;
                }
            }
        }
    }

    public class ServerWorld : WorldBase, IServerWorldAccessor
    {
        readonly ServerSide server;
        public ServerWorld(ServerSide s) : base(s, s.Game.Seed) { server = s; }
        public override IPlayer[] AllOnlinePlayers => server.Game.Players.Where(p => p.Server.ConnectionState != EnumClientState.Offline).Select(p => (IPlayer)p.Server).ToArray();
        protected override IEnumerable<IPlayer> AllPlayers => server.Game.Players.Select(p => (IPlayer)p.Server);

        public override void SpawnEntity(Entity entity) => server.Game.SpawnServerEntity(entity);

        public override Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            if (itemstack == null) return null;
            var e = (EntityItem)server.CreateEntity(server.EntityTypes[new AssetLocation("game:item")]);
            e.Itemstack = itemstack;
            e.Pos.SetPos(position.X, position.Y, position.Z);
            if (velocity != null) e.Pos.Motion.Set(velocity);
            e.OnGround = false;
            SpawnEntity(e);
            return e;
        }

        /// <summary>Sets a block; a replaced block hears OnBlockRemoved and the six neighbours hear of the change.</summary>
        public override void SetBlock(int blockId, BlockPos pos)
        {
            Block old = GetBlock(pos);
            if (old.Id == blockId) return;
            base.SetBlock(blockId, pos);
            if (old.Id != 0) old.OnBlockRemoved(this, pos);
            foreach (var n in new[] { pos.UpCopy(), pos.DownCopy(), new BlockPos(pos.X + 1, pos.Y, pos.Z), new BlockPos(pos.X - 1, pos.Y, pos.Z), new BlockPos(pos.X, pos.Y, pos.Z + 1), new BlockPos(pos.X, pos.Y, pos.Z - 1) })
                GetBlock(n).OnNeighbourBlockChange(this, n, pos);
        }

        public override void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            Block b = GetBlock(pos);
            if (b.Id != 0) b.OnBlockBroken(this, pos, byPlayer, dropQuantityMultiplier);
        }
    }

    public class ClientWorld : WorldBase, IClientWorldAccessor
    {
        readonly ClientSide client;
        /// <summary>Camera shakes asked for, in order.</summary>
        public readonly List<float> CameraShakes = new();
        public ClientWorld(ClientSide s) : base(s, s.Game.Seed + 1) { client = s; }
        public override IPlayer[] AllOnlinePlayers => client.Game.Players.Where(p => p.Client != null && p.Server.ConnectionState != EnumClientState.Offline).Select(p => (IPlayer)p.Client).ToArray();
        protected override IEnumerable<IPlayer> AllPlayers => client.Game.Players.Where(p => p.Client != null).Select(p => (IPlayer)p.Client);
        public IClientPlayer Player => client.Game.LocalPlayer?.Client;
        public void AddCameraShake(float strength) { lock (CameraShakes) CameraShakes.Add(strength); }

        /// <summary>The own player's attack on the selected entity: the held item hears OnAttackingWith here, and the server makes the plain attack.</summary>
        public bool TryAttackEntity(EntitySelection sele)
        {
            var lp = client.Game.LocalPlayer;
            if (sele?.Entity == null || lp?.Client?.Entity == null) return false;
            var slot = lp.Client.Inventories.ActiveHotbarSlot;
            slot.Itemstack?.Collectible.OnAttackingWith(this, lp.Client.Entity, sele.Entity, slot);
            return client.Game.ServerAttack(lp, sele.Entity.EntityId);
        }
    }

    /// <summary>An item lying in the world: it falls to the ground and keeps its stack.</summary>
    public class EntityItem : Entity
    {
        public ItemStack Itemstack;
        public override bool IsInteractable => false;
    }
}
