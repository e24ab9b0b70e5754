/*
 * Lets a player brace a spear and hit wild animals or mounts that charge into it. Each 50 ms
 * server tick, every braced player is checked: they must still hold the spear with an empty left
 * hand, be alive, unmounted and not swimming, or the brace is released. Otherwise nearby agents
 * are scanned, and each one's horizontal speed is worked out from where it stood on the previous
 * scan, kept in lastPos. An agent closing fast enough along the stored brace direction, inside the
 * reach box, in sight and hittable, goes to Impact, which damages and slows an animal or unhorses
 * a rider. The brace flag and direction live in watched attributes, so the client can block
 * movement and freeze yaw every frame while the flag is set.
 */
using System;
using System.Collections.Generic;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace LHArmory
{
    public class LHBoarSpearSystem : ModSystem
    {
        /// <summary>
        /// Watched flag read on both sides: the server checks it in ServerTick and Scan, the client
        /// in SelfBraced and LockFrame.
        /// </summary>
        public const string BraceKey = "lhbrace";
        /// <summary>
        /// Direction is fixed when bracing starts as a unit horizontal vector, so turning the head
        /// later does not move the spear's facing.
        /// </summary>
        public const string DirXKey = "lhbraceDirX";
        public const string DirZKey = "lhbraceDirZ";
        /// <summary>
        /// One modifier code is used for both walkspeed and hungerrate, so Release removes exactly
        /// what Set added.
        /// </summary>
        private const string StatCode = "lhbrace";

        ICoreServerAPI sapi;
        ICoreClientAPI capi;
        /// <summary>
        /// Keyed by entity id: position and server time at the last scan, the baseline for working
        /// out speed.
        /// </summary>
        readonly Dictionary<long, (Vec3d pos, long time)> lastPos = new Dictionary<long, (Vec3d, long)>();
        /// <summary>
        /// This tick's new baselines, moved into lastPos once every braced player has scanned.
        /// </summary>
        readonly Dictionary<long, (Vec3d pos, long time)> nextPos = new Dictionary<long, (Vec3d, long)>();
        /// <summary>
        /// Entities hit by the spear: id maps to the entity, the server time in ms when slowing
        /// ends, and the motion multiplier applied on every tick until then.
        /// </summary>
        readonly Dictionary<long, (Entity e, long until, float mul)> slowed = new Dictionary<long, (Entity, long, float)>();
        /// <summary>
        /// Client-side yaw captured on the first braced frame; null whenever the local player is
        /// not braced.
        /// </summary>
        float? lockYaw;

        public override void Start(ICoreAPI api)
        {
            api.RegisterItemClass("LHInsignia.BoarSpear", typeof(ItemLHBoarSpear));
        }

        public static bool IsBraced(Entity e) =>
            e?.WatchedAttributes?.GetBool(BraceKey, false) == true;

        /// Причина отказа.
        public static string CantBrace(EntityAgent e)
        {
            if (e.LeftHandItemSlot?.Empty == false) return "lhinsignia:weapon-twohanded-error";
            if (e.MountedOn != null || e.Swimming || !e.OnGround || e.Controls.IsClimbing)
                return "lhinsignia:boarspear-brace-cant";
            return null;
        }

        public static void Set(EntityAgent e, ItemLHBoarSpear item)
        {
            // Normalises the horizontal part of the view, e.g. view (3, y, 4) gives len 5 and
            // direction (0.6, 0.8); looking straight up or down gives len near zero, so +Z is used
            // instead.
            var view = e.Pos.GetViewVector();
            double len = Math.Sqrt(view.X * view.X + view.Z * view.Z);
            if (len < 0.001) { view = new Vec3f(0, 0, 1); len = 1; }
            e.WatchedAttributes.SetDouble(DirXKey, view.X / len);
            e.WatchedAttributes.SetDouble(DirZKey, view.Z / len);
            e.WatchedAttributes.SetBool(BraceKey, true);
            e.Stats.Set("walkspeed", StatCode, -1f);
            // Hunger multiplier stored as an offset, e.g. HungerMul 1.5 becomes +0.5.
            e.Stats.Set("hungerrate", StatCode, item.Brace.HungerMul - 1f);
            e.World.PlaySoundAt(new AssetLocation("game:sounds/block/planks"),
                e.Pos.X, e.Pos.Y + 1, e.Pos.Z, null, true, 12, 0.6f);
        }

        public static void Release(Entity e)
        {
            if (e == null) return;
            // Writes the flag only when it is set, so repeated calls make no needless attribute
            // write.
            if (e.WatchedAttributes.GetBool(BraceKey, false)) e.WatchedAttributes.SetBool(BraceKey, false);
            e.Stats?.Remove("walkspeed", StatCode);
            e.Stats?.Remove("hungerrate", StatCode);
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            // Clears any brace left on the player entity when they join or die.
            api.Event.PlayerNowPlaying += plr => Release(plr.Entity);
            api.Event.PlayerDeath += (plr, src) => Release(plr.Entity);
            api.Event.RegisterGameTickListener(LHTicks.W("BoarSpear ServerTick", ServerTick), 50);
        }

        void ServerTick(float dt)
        {
            try
            {
                long now = sapi.World.ElapsedMilliseconds;
                if (slowed.Count > 0)
                {
                    var undo = new List<long>();
                    foreach (var kv in slowed)
                    {
                        var (e, until, mul) = kv.Value;
                        // Dead, missing or expired entries are collected and removed after the
                        // loop, because the dictionary cannot change during foreach.
                        if (e == null || !e.Alive || now > until) { undo.Add(kv.Key); continue; }
                        // Multiplied every tick, so with mul 0.5 horizontal motion is halved every
                        // 50 ms until the end time.
                        e.ServerPos.Motion.X *= mul;
                        e.ServerPos.Motion.Z *= mul;
                    }
                    foreach (long id in undo) slowed.Remove(id);
                }
                // Keeps the table bounded; after a clear, every entity skips one scan because it
                // has no baseline.
                if (lastPos.Count > 512) lastPos.Clear();
                foreach (var pl in sapi.World.AllOnlinePlayers)
                {
                    if (pl is not IServerPlayer sp || sp.ConnectionState != EnumClientState.Playing) continue;
                    if (pl.Entity is not EntityPlayer p || !IsBraced(p)) continue;
                    ItemSlot slot = pl.InventoryManager?.ActiveHotbarSlot;
                    // A dead player gets a null item and so is released below.
                    ItemLHBoarSpear item = p.Alive ? slot?.Itemstack?.Collectible as ItemLHBoarSpear : null;
                    // A null left-hand slot counts as empty; while the brace holds, the walkspeed
                    // modifier is reasserted each tick.
                    if (item != null && p.LeftHandItemSlot?.Empty != false && p.MountedOn == null && !p.Swimming)
                        LHStats.SetIfChanged(p, "walkspeed", StatCode, -1f);
                    else
                    {
                        Release(p);
                        continue;
                    }
                    Scan(p, slot, item, now);
                }
                foreach (var kv in nextPos) lastPos[kv.Key] = kv.Value;
                nextPos.Clear();
            }
            catch (Exception ex)
            {
                sapi.Logger.Warning("[lhinsignia] упор рогатины: {0}", ex);
            }
        }

        void Scan(EntityPlayer p, ItemSlot slot, ItemLHBoarSpear item, long now)
        {
            LHBraceProps b = item.Brace;
            double dx = p.WatchedAttributes.GetDouble(DirXKey);
            double dz = p.WatchedAttributes.GetDouble(DirZKey);
            Vec3d origin = p.ServerPos.XYZ;
            // Search radius is reach plus 3 horizontally and 3 vertically.
            float range = b.Reach + 3;

            // Maps a mount's id to its rider, built before the main loop so a mount can be treated
            // as carrying a rider; riders sitting on the bracing player are left out.
            var mounted = new Dictionary<long, EntityAgent>();
            Entity[] all = sapi.World.GetEntitiesAround(origin, range, 3,
                e => e != p && e.Alive && e is EntityAgent);
            foreach (Entity oe in all)
            {
                if (oe is EntityAgent ag && ag.MountedOn?.Entity is Entity seat && seat != p)
                    mounted[seat.EntityId] = ag;
            }

            foreach (Entity e in all)
            {
                Vec3d cur = e.ServerPos.XYZ;
                bool had = lastPos.TryGetValue(e.EntityId, out var last);
                // The baseline is stored before any filtering, so entities skipped this tick still
                // get a speed on the next one; it replaces the old one after every scan of this tick.
                nextPos[e.EntityId] = (cur.Clone(), now);
                if (!had) continue;
                double sec = (now - last.time) / 1000.0;
                // Gaps over half a second give no speed; the entity simply waits for the next
                // scan.
                if (sec <= 0 || sec > 0.5) continue;

                EntityAgent rider = null;
                // A mount goes the rider path; an agent that is itself riding is skipped, since
                // its mount is handled instead; everything else must be a wild animal.
                if (mounted.TryGetValue(e.EntityId, out var ag)) rider = ag;
                else if (e is EntityAgent own && own.MountedOn?.Entity != null) continue;
                else if (!IsWildAnimal(e)) continue;

                double spx = (cur.X - last.pos.X) / sec, spz = (cur.Z - last.pos.Z) / sec;
                // Closing speed is the negative projection of velocity on the brace direction,
                // e.g. direction (0, 1) and velocity (0, -6) gives 6 blocks per second toward the
                // player.
                double closing = -(spx * dx + spz * dz);
                if (closing < (rider != null ? b.RiderSpeed : b.AnimalSpeed)) continue;

                double fx = cur.X - origin.X, fz = cur.Z - origin.Z;
                // ahead is the distance along the brace direction; side is the perpendicular
                // distance, exact because the direction has unit length. Half the selection width
                // widens the box, e.g. Reach 3 and hw 0.4 allow ahead between 0.2 and 3.4.
                double ahead = fx * dx + fz * dz;
                double side = Math.Abs(fx * dz - fz * dx);
                double hw = e.SelectionBox?.XSize / 2.0 ?? 0.4;
                double h = e.SelectionBox?.Y2 ?? 1;
                if (ahead < 0.2 || ahead > b.Reach + hw || side > b.Width + hw) continue;
                // The entity's feet must be no more than 2 blocks above the player's feet, and its
                // top at least 0.4 above them.
                if (cur.Y > origin.Y + 2 || cur.Y + h < origin.Y + 0.4) continue;
                if (!LHSight.Clear(sapi.World, origin.AddCopy(0, p.LocalEyePos.Y, 0), e)) continue;
                // With a rider, both rider and mount must pass the hit check.
                if (!LHCombat.CanHit(sapi, p, rider ?? e)) continue;
                if (rider != null && !LHCombat.CanHit(sapi, p, e)) continue;

                Impact(p, slot, item, e, rider, dx, dz);
                // Stops the scan after one impact if the brace has ended.
                if (b.ReleaseOnImpact || !IsBraced(p)) return;
            }
        }

        /// <summary>
        /// Pets, owned animals and any entity whose generation is not 0 are excluded.
        /// </summary>
        static bool IsWildAnimal(Entity e)
        {
            return LHArrowProps.IsAnimal(e) && !LHArrowProps.IsMechanical(e)
                && e.WatchedAttributes.GetTreeAttribute("ownedby") == null
                && e.WatchedAttributes.GetInt("generation", 0) == 0;
        }

        void Impact(EntityPlayer p, ItemSlot slot, ItemLHBoarSpear item, Entity body, EntityAgent rider, double dx, double dz)
        {
            LHBraceProps b = item.Brace;
            IServerWorldAccessor world = sapi.World;
            // Tier-4 piercing source, used both for hitting an animal and for killing a mount.
            var why = new DamageSource
            {
                Source = EnumDamageSource.Entity, SourceEntity = p, CauseEntity = p,
                Type = EnumDamageType.PiercingAttack, DamageTier = 4
            };
            if (rider != null)
            {
                // The rider is unmounted before the mount dies.
                if (b.KillMount) { rider.TryUnmount(); body.Die(EnumDespawnReason.Death, why); }
                var up = new DamageSource
                {
                    Source = EnumDamageSource.Entity, SourceEntity = p, CauseEntity = p,
                    Type = EnumDamageType.BluntAttack,
                    KnockbackStrength = b.RiderKnockback,
                    // The source sits a block back toward the spear, so the rider is thrown away.
                    SourcePos = rider.ServerPos.XYZ.Add(-dx, 0, -dz)
                };
                rider.ReceiveDamage(up, b.RiderDamage);
                if ((rider as EntityPlayer)?.Player is IServerPlayer riderSp)
                    riderSp.SendIngameError("lhbracehit", Lang.GetL(riderSp.LanguageCode, "lhinsignia:boarspear-brace-unhorsed"));
            }
            else
            {
                body.ReceiveDamage(why, b.AnimalDamage);
                // Only a living target is added for repeated slowing; the motion is also scaled at
                // once, so the effect starts on this tick.
                if (body.Alive)
                    slowed[body.EntityId] = (body, world.ElapsedMilliseconds + (long)(b.SlowSeconds * 1000), b.AnimalSlow);
                body.ServerPos.Motion.X *= b.AnimalSlow;
                body.ServerPos.Motion.Z *= b.AnimalSlow;
            }
            world.PlaySoundAt(new AssetLocation("game:sounds/player/strike"),
                body.Pos.X, body.Pos.Y + 1, body.Pos.Z, null, true, 24, 1);
            world.PlaySoundAt(new AssetLocation("game:sounds/effect/woodswitch"),
                p.Pos.X, p.Pos.Y + 1, p.Pos.Z, null, true, 16, 0.8f);
            // Wear is a fraction of max durability with a minimum of 1, e.g. max 400 and Wear 0.01
            // gives 4.
            int maxd = slot.Itemstack.Collectible.GetMaxDurability(slot.Itemstack);
            if (maxd > 0)
                item.DamageItem(world, p, slot, Math.Max(1, (int)Math.Ceiling(maxd * b.Wear)), true);
            slot.MarkDirty();
            if (b.ReleaseOnImpact) Release(p);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            api.Input.InWorldAction += OnAction;
            api.Event.RegisterRenderer(new BraceLock(this), EnumRenderStage.Before, "lhbracelock");
        }

        bool SelfBraced => IsBraced(capi?.World?.Player?.Entity);

        void OnAction(EnumEntityAction a, bool on, ref EnumHandling h)
        {
            // Only key presses are handled; releases pass through.
            if (!on || !SelfBraced) return;
            if (a == EnumEntityAction.Forward || a == EnumEntityAction.Backward
                || a == EnumEntityAction.Left || a == EnumEntityAction.Right
                || a == EnumEntityAction.Jump || a == EnumEntityAction.Sprint
                || a == EnumEntityAction.Sneak || a == EnumEntityAction.Glide
                || a == EnumEntityAction.FloorSit) h = EnumHandling.PreventDefault;
        }

        void LockFrame()
        {
            EntityPlayer p = capi?.World?.Player?.Entity;
            if (p == null || !IsBraced(p)) { lockYaw = null; return; }
            // Yaw is captured once, then pinned every frame; it resets to null on release, so the
            // next brace captures a fresh yaw.
            lockYaw ??= capi.Input.MouseYaw;
            capi.Input.MouseYaw = lockYaw.Value;
            EntityControls c = p.Controls;
            // Clearing the controls also stops keys already held before bracing, which OnAction
            // does not see because it only handles new presses.
            c.Forward = c.Backward = c.Left = c.Right = c.Jump = c.Sprint = c.Sneak = false;
        }

        /// <summary>
        /// Renderer at the Before stage so LockFrame runs once per frame.
        /// </summary>
        class BraceLock : IRenderer
        {
            readonly LHBoarSpearSystem sys;
            public BraceLock(LHBoarSpearSystem sys) { this.sys = sys; }
            public double RenderOrder => 0;
            public int RenderRange => 1;
            public void OnRenderFrame(float deltaTime, EnumRenderStage stage) => sys.LockFrame();
            public void Dispose() { }
        }
    }
}
