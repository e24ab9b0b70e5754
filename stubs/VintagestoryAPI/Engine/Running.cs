/*
 * Stand-in for the game: players joining and leaving, the clock's steps (scheduled work,
 * behaviours, held items, motion), the server-to-client sync and the client's frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.StandIn
{
    public partial class StandInGame
    {
        /// <summary>
        /// Joins a player. The first local player is the client's own player; any other player
        /// is seen by the client as a mirror.
        /// </summary>
        public JoinedPlayer Join(string name, double x = 0, double y = 0, double z = 0, bool local = true)
        {
            // Runs both sides in one process. Tick splits time into steps, and each step runs the
            // server side, then the client side, then Sync, then one client frame. Join spawns the
            // player's entity on the server and syncs once so the client mirror exists before the
            // now-playing event is raised. The Died hook is attached only after that event. Sync
            // pushes server state into the client mirrors and the local player's position and
            // controls back, then flushes queued packets. Move is a plain block-collision walk
            // with gravity and friction, much simpler than the game's physics.
            local = local && LocalPlayer == null;
            var jp = new JoinedPlayer { IsLocal = local };
            jp.Server = new ServerPlayer { PlayerUID = "uid-" + name, PlayerName = name, ConnectionState = EnumClientState.Playing };
            var e = (EntityPlayer)Server.CreateEntity(Server.EntityTypes[new AssetLocation("game:player")]);
            e.PlayerUID = jp.Server.PlayerUID;
            e.Pos.SetPos(x, y, z);
            jp.Server.Entity = e;
            Players.Add(jp);
            SpawnServerEntity(e);
            jp.Client = new ClientPlayer { PlayerUID = jp.Server.PlayerUID, PlayerName = name };
            Sync();
            Server.Events.RaiseNowPlaying(jp.Server);
            e.Died += (ent, src) => Server.Events.RaiseDeath(jp.Server, src);
            Sync();
            return jp;
        }

        public void Leave(JoinedPlayer p)
        {
            p.Server.ConnectionState = EnumClientState.Offline;
            Server.Events.RaiseDisconnect(p.Server);
        }

        /// <summary>Advances the clock by ms in steps of StepMs.</summary>
        public void Tick(int ms)
        {
            // The last step takes the remainder: with a StepMs of 50, Tick(125) runs steps of 50,
            // 50 and 25 ms.
            for (int t = 0; t < ms; t += StepMs) Step(Math.Min(StepMs, ms - t));
        }

        void Step(int ms)
        {
            ElapsedMilliseconds += ms;
            float dt = ms / 1000f;
            StepSide(Server, dt);
            StepSide(Client, dt);
            Sync();
            Frame(dt);
        }

        void StepSide(GameSide side, float dt)
        {
            side.Scheduler.RunDue(ElapsedMilliseconds);
            foreach (var e in side.Entities.Values.ToArray())
            {
                // Dead entities stop ticking, except players and projectiles.
                if (e.Alive || e is EntityPlayer || e is EntityProjectileBase) e.OnGameTick(dt);
                if (e.AnimManager is AnimationManager am) am.Expire();
            }
            foreach (var p in Players)
            {
                var ent = side == Server ? p.Server.Entity : p.Client?.Entity;
                if (ent == null || !ent.Alive || (side == Client && !p.IsLocal)) continue;
                var inv = side == Server ? p.Server.Inventories : p.Client.Inventories;
                HeldAnimations(ent, inv, ent.Controls.RightMouseDown || (side == Server ? p.ServerUse : p.ClientUse) != null);
                foreach (var slot in new[] { inv.ActiveHotbarSlot, inv.Hotbar[10] })
                    slot?.Itemstack?.Collectible.OnHeldIdle(slot, ent);
                StepUse(p, side, ent);
            }
            foreach (var e in side.Entities.Values.ToArray())
                if (e.Alive && !(e is EntityProjectileBase) && Simulates(side, e)) Move(e, dt);
        }

        /// <summary>The server moves everything but the local player, whom the client moves.</summary>
        bool Simulates(GameSide side, Entity e)
        {
            // With no local player, the server moves every entity and the client moves none.
            bool own = e is EntityPlayer ep && LocalPlayer?.Server.PlayerUID == ep.PlayerUID;
            return side == Server ? !own : own;
        }

        /// <summary>
        /// The held item's animations, asked each step and played: idle for the right hand, use while
        /// the right button is held or its use runs, and while the left button is held the hit again whenever the
        /// last one has run out (the game keeps swinging).
        /// </summary>
        void HeldAnimations(EntityPlayer e, PlayerInventories inv, bool inUse)
        {
            var slot = inv.ActiveHotbarSlot;
            var item = slot?.Itemstack?.Collectible;
            var pam = e.TpAnimManager;
            if (item != null && e.Controls.LeftMouseDown && !pam.IsHeldHitActive(1f)) pam.StartHeldHitAnim(item.GetHeldTpHitAnimation(slot, e));
            pam.StartHeldIdleAnim(item?.GetHeldTpIdleAnimation(slot, e, EnumHand.Right));
            string use = inUse ? item?.GetHeldTpUseAnimation(slot, e) : null;
            if (use != null || pam.lastRunningHeldUseAnimation != null) pam.StartHeldUseAnim(use);
        }

        /// <summary>
        /// Moves an entity one step: knockback, walking by its controls or its gait, gravity, then
        /// collision with the blocks. Motion is in blocks per 1/60 s.
        /// </summary>
        void Move(Entity e, float dt)
        {
            // k scales per-1/60 s motion to the step: a 50 ms step gives k = 3, so a motion of 0.1
            // covers 0.3 blocks and gravity takes 0.03.
            double k = dt * 60;
            var w = e.WatchedAttributes;
            double kx = w.GetDouble("kbdirX"), ky = w.GetDouble("kbdirY"), kz = w.GetDouble("kbdirZ");
            if (kx != 0 || ky != 0 || kz != 0)
            {
                e.Pos.Motion.Add(kx, ky, kz);
                // Knockback is a single impulse: the server writes zeros and the client drops the
                // keys.
                if (e.World.Side == EnumAppSide.Server) { w.SetDouble("kbdirX", 0); w.SetDouble("kbdirY", 0); w.SetDouble("kbdirZ", 0); }
                else { w.RemoveAttribute("kbdirX"); w.RemoveAttribute("kbdirY"); w.RemoveAttribute("kbdirZ"); }
                e.OnGround = false;
            }
            if (e is EntityAgent a)
            {
                if (a.MountedOn?.Entity is Entity mount)
                {
                    e.Pos.SetPos(mount.Pos.X, mount.Pos.Y + 1, mount.Pos.Z);
                    e.Pos.Motion.Set(mount.Pos.Motion);
                    return;
                }
                var gait = e.GetBehavior<EntityBehaviorGait>()?.CurrentGait;
                if (gait != null && gait.HasForwardMotion && gait.MoveSpeed > 0)
                {
                    e.Pos.Motion.X = Math.Sin(e.Pos.Yaw) * gait.MoveSpeed;
                    e.Pos.Motion.Z = Math.Cos(e.Pos.Yaw) * gait.MoveSpeed;
                }
                else if (a.Controls.TriesToMove && e.OnGround)
                {
                    double speed = 0.04 * Math.Max(0, a.Stats.GetBlended("walkspeed")) * (a.Controls.Sprint ? 1.5 : 1);
                    double f = (a.Controls.Forward ? 1 : 0) - (a.Controls.Backward ? 1 : 0), s = (a.Controls.Left ? 1 : 0) - (a.Controls.Right ? 1 : 0);
                    double yaw = e.Pos.Yaw;
                    e.Pos.Motion.X = (Math.Sin(yaw) * f + Math.Cos(yaw) * s) * speed;
                    e.Pos.Motion.Z = (Math.Cos(yaw) * f - Math.Sin(yaw) * s) * speed;
                }
                if (a.Controls.Jump && e.OnGround) { e.Pos.Motion.Y = 0.1; e.OnGround = false; }
            }
            if (!e.OnGround) e.Pos.Motion.Y -= 0.01 * k;
            var m = e.Pos.Motion;
            if (m.X == 0 && m.Y == 0 && m.Z == 0) return;
            e.CollidedHorizontally = false;
            double nx = e.Pos.X + m.X * k, nz = e.Pos.Z + m.Z * k;
            // Probes at foot and head height; a hit cancels all horizontal motion for this step.
            if (Solid(nx, e.Pos.Y + 0.1, nz) || Solid(nx, e.Pos.Y + 1, nz)) { e.CollidedHorizontally = true; m.X = 0; m.Z = 0; nx = e.Pos.X; nz = e.Pos.Z; }
            double ny = e.Pos.Y + m.Y * k;
            // Landing snaps to the block top: falling to y = 4.7 inside a full block gives y = 5.
            if (m.Y <= 0 && Solid(nx, ny, nz)) { ny = Math.Floor(ny) + 1; m.Y = 0; e.OnGround = true; }
            else e.OnGround = m.Y <= 0 && Solid(nx, ny - 0.01, nz);
            e.Pos.SetPos(nx, ny, nz);
            // ground friction, and in the air a drag that carries a push about five times its motion (the mod's 0.2 motion per block)
            double fr = Math.Pow(e.OnGround ? 0.6 : 0.8, k);
            // On the ground with k = 3, 0.6^3 = 0.216 of the horizontal motion is kept.
            m.X *= fr; m.Z *= fr;
            if (Math.Abs(m.X) < 1e-4) m.X = 0;
            if (Math.Abs(m.Z) < 1e-4) m.Z = 0;
        }

        bool Solid(double x, double y, double z)
        {
            var b = Server.BlockById(BlockIdAt(new BlockPos((int)Math.Floor(x), (int)Math.Floor(y), (int)Math.Floor(z))));
            if (b.Id == 0 || b.CollisionBoxes == null) return false;
            double fx = x - Math.Floor(x), fy = y - Math.Floor(y), fz = z - Math.Floor(z);
            return b.CollisionBoxes.Any(c => fx >= c.X1 && fx <= c.X2 && fy >= c.Y1 && fy <= c.Y2 && fz >= c.Z1 && fz <= c.Z2);
        }

        // ---------------------------------------------------------------- sync

        /// <summary>
        /// Server to client: entity mirrors (position, motion, alive, mount, changed watched
        /// attributes), players' inventories, packets. The local player's position and controls go
        /// the other way.
        /// </summary>
        public void Sync()
        {
            var local = LocalPlayer;
            foreach (var p in Players)
            {
                if (p.Client == null) continue;
                var se = p.Server.Entity;
                if (p.Client.Entity == null && se != null)
                {
                    p.Client.Entity = (EntityPlayer)Mirror(se);
                }
                SyncInventory(p.Server.Inventories, p.Client.Inventories);
                if (p.Client.Inventories.ActiveHotbarSlotNumber != p.Server.Inventories.ActiveHotbarSlotNumber) p.Client.Inventories.ActiveHotbarSlotNumber = p.Server.Inventories.ActiveHotbarSlotNumber;
            }
            if (local?.Client?.Entity is EntityPlayer ce)
            {
                var se = local.Server.Entity;
                se.Pos.SetFrom(ce.Pos);
                se.OnGround = ce.OnGround;
                se.CollidedHorizontally = ce.CollidedHorizontally;
                CopyControls(ce.Controls, se.Controls);
            }
            foreach (var se in Server.Entities.Values.ToArray())
            {
                // Any server entity without a client copy gets a mirror here.
                var ce2 = Client.World.GetEntityById(se.EntityId) ?? Mirror(se);
                bool own = local != null && ce2 == local.Client?.Entity;
                if (!own)
                {
                    ce2.Pos.SetFrom(se.Pos);
                    ce2.OnGround = se.OnGround;
                    ce2.CollidedHorizontally = se.CollidedHorizontally;
                    if (se is EntityAgent sa && ce2 is EntityAgent ca && !(se is EntityPlayer)) CopyControls(sa.Controls, ca.Controls);
                }
                ce2.Alive = se.Alive;
                ce2.Swimming = se.Swimming;
                se.WatchedAttributes.SyncChangesInto(ce2.WatchedAttributes);
                se.Stats.SyncChangesInto(ce2.Stats);
                if (se is EntityAgent sag && ce2 is EntityAgent cag)
                {
                    long mountId = sag.MountedOn?.Entity?.EntityId ?? 0;
                    if ((cag.MountedOn?.Entity?.EntityId ?? 0) != mountId) cag.MountedOn = mountId == 0 ? null : new Seat(Client.World.GetEntityById(mountId));
                    if (!(se is EntityPlayer)) { SyncSlot(sag.OwnRightHand, cag.OwnRightHand); SyncSlot(sag.OwnLeftHand, cag.OwnLeftHand); }
                }
                if (se is EntityItem si && ce2 is EntityItem ci && (ci.Itemstack == null) != (si.Itemstack == null)) ci.Itemstack = ClientStack(si.Itemstack);
                if (se is EntityProjectileBase sp && ce2 is EntityProjectileBase cp && cp.ProjectileStack == null && sp.ProjectileStack != null) cp.ProjectileStack = ClientStack(sp.ProjectileStack);
            }
            // Client entities unknown to the server are dropped, and dead non-player entities are
            // removed from both sides.
            foreach (var id in Client.Entities.Keys.Where(id => !Server.Entities.ContainsKey(id)).ToArray()) Client.Entities.Remove(id);
            foreach (var id in Server.Entities.Where(kv => !kv.Value.Alive && kv.Value is not EntityPlayer).Select(kv => kv.Key).ToArray()) { Server.Entities.Remove(id); Client.Entities.Remove(id); }
            DeliverPackets();
        }

        static void CopyControls(EntityControls from, EntityControls to)
        {
            to.Forward = from.Forward; to.Backward = from.Backward; to.Left = from.Left; to.Right = from.Right;
            to.Jump = from.Jump; to.Sneak = from.Sneak; to.Sprint = from.Sprint; to.FloorSitting = from.FloorSitting;
            to.IsClimbing = from.IsClimbing; to.CtrlKey = from.CtrlKey; to.ShiftKey = from.ShiftKey;
            to.LeftMouseDown = from.LeftMouseDown; to.RightMouseDown = from.RightMouseDown;
        }

        Entity Mirror(Entity se)
        {
            var type = Client.World.GetEntityType(se.Code) ?? se.Properties;
            var ce = Client.CreateEntity(type);
            if (ce is EntityPlayer cp && se is EntityPlayer sp) cp.PlayerUID = sp.PlayerUID;
            ce.Pos.SetFrom(se.Pos);
            ((TreeAttribute)se.WatchedAttributes).CopyInto(ce.WatchedAttributes);
            ce.WatchedAttributes.ClearDirty();
            Client.InitEntity(ce, se.EntityId);
            foreach (var b in ce.Behaviors.ToArray()) b.AfterInitialized(false);
            return ce;
        }

        /// <summary>The client's copy of a server stack: the same code, size and attributes, on the client's collectible.</summary>
        public ItemStack ClientStack(ItemStack s)
        {
            if (s == null) return null;
            var c = Client.Collectible(s.Collectible.Code);
            return new ItemStack(c, s.StackSize) { Attributes = s.Attributes.Clone(), TempAttributes = s.TempAttributes.Clone() };
        }

        void SyncInventory(PlayerInventories from, PlayerInventories to)
        {
            foreach (var (a, b) in from.All.Zip(to.All))
                for (int i = 0; i < a.Count; i++) SyncSlot(a[i], b[i]);
        }

        void SyncSlot(ItemSlot a, ItemSlot b)
        {
            var s = a.Itemstack; var c = b.Itemstack;
            if (s == null) { if (c != null) b.Itemstack = null; return; }
            // The client stack is replaced only when code, size or attributes differ.
            if (c == null || c.Collectible.Code != s.Collectible.Code || c.StackSize != s.StackSize || !((TreeAttribute)c.Attributes).SameAs(s.Attributes as TreeAttribute))
                b.Itemstack = ClientStack(s);
            a.Dirty = false;
        }

        internal void QueuePacket(bool fromServer, string channel, Type t, byte[] data, IServerPlayer[] to) { lock (packets) packets.Add((fromServer, channel, t, data, to)); }
        internal void QueueEntityPacket(long entityId, int packetId, byte[] data) { lock (EntityPackets) EntityPackets.Add((entityId, packetId, data)); }

        void DeliverPackets()
        {
            List<(bool FromServer, string Channel, Type Type, byte[] Data, IServerPlayer[] To)> batch;
            lock (packets) { batch = packets.ToList(); packets.Clear(); }
            foreach (var p in batch)
            {
                if (p.FromServer)
                {
                    // only the local player has a client here
                    if (p.To.Length > 0 && !p.To.Any(t => t.PlayerUID == LocalPlayer?.Server.PlayerUID)) continue;
                    Client.Net.Channels.GetValueOrDefault(p.Channel)?.Deliver(p.Type, p.Data);
                }
                else Server.Net.Channels.GetValueOrDefault(p.Channel)?.Deliver(p.Type, p.Data, LocalPlayer?.Server);
            }
        }

        // ---------------------------------------------------------------- client frames

        /// <summary>
        /// One client frame: Before-stage renderers, the entity pass (each player's held item:
        /// OnBeforeRender for the hand, then the renderer's item pass), then the Opaque-stage
        /// renderers and the rest.
        /// </summary>
        void Frame(float dt)
        {
            var rs = Client.Events.Renderers.ToArray();
            foreach (var r in rs.Where(r => r.Stage == EnumRenderStage.Before).OrderBy(r => r.R.RenderOrder)) r.R.OnRenderFrame(dt, EnumRenderStage.Before);
            foreach (var p in Players)
            {
                var e = p.Client?.Entity;
                if (e == null || !e.Alive) continue;
                var slot = e.RightHandItemSlot;
                if (slot?.Itemstack == null) continue;
                var esr = e.Properties.Client.Renderer as EntityShapeRenderer;
                if (esr == null) e.Properties.Client.Renderer = esr = new EntityShapeRenderer(e, Client);
                var info = new ItemRenderInfo { ModelRef = new MultiTextureMeshRef(), Transform = new ModelTransform() };
                slot.Itemstack.Collectible.OnBeforeRender(Client, slot.Itemstack, EnumItemRenderTarget.HandTp, ref info);
                esr.RenderItem(dt, false, slot.Itemstack, new AttachmentPointAndPose { AttachPoint = new AttachmentPoint { Code = "RightHand" } }, info);
            }
            foreach (var r in rs.Where(r => r.Stage != EnumRenderStage.Before).OrderBy(r => r.Stage).ThenBy(r => r.R.RenderOrder)) r.R.OnRenderFrame(dt, r.Stage);
        }

        public class Seat : IMountableSeat
        {
            public Entity Entity { get; }
            public Seat(Entity mount) { Entity = mount; }
        }
    }
}
