/*
 * Runs a mounted lance charge on the server. Each idle tick or held-use step while mounted feeds
 * ChargeTick, and OnHeldIdle first samples the mount's ground speed and heading through
 * TrackSpeed. ChargeTick throttles itself, checks the cooldown and the gait, then picks the
 * nearest foe in a forward corridor and vertical band that LHSight can see, and hands it to
 * Strike. Strike starts the cooldown, damages, and on a hit unhorses, pushes, slows and wears the
 * lance. All of this shares per-rider state in the rider's Attributes under the keys below, while
 * the watched couch flag drives the held animation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace LHArmory
{
    // The mounted lance charge. Secondary use while mounted couches the lance; it strikes only while the
    // mount is at its top gait, hitting the nearest foe straight ahead within reach. Releasing or
    // cancelling the use, or dismounting, lowers the lance again.
    public class ItemLHLance : ItemLHWeapon
    {
        /// <summary>
        /// Kept in WatchedAttributes so clients see it when choosing the idle animation.
        /// </summary>
        public const string CouchKey = "lhlancecouch";
        private const string ChargeReadyKey = "lhlanceReadyAt";
        /// <summary>
        /// PX, PZ and PT hold the last sampled mount position and its time, SPD the ground speed in
        /// blocks per second, and DX and DZ the unit heading; all live in the rider's plain
        /// Attributes.
        /// </summary>
        private const string PX = "lhlancePx";
        private const string PZ = "lhlancePz";
        private const string PT = "lhlancePt";
        private const string SPD = "lhlanceSpd";
        private const string DX = "lhlanceDx";
        private const string DZ = "lhlanceDz";
        /// <summary>
        /// Time of the last ChargeTick pass, used to throttle it.
        /// </summary>
        private const string ChargeAtKey = "lhlanceChargeAt";
        /// <summary>
        /// Set in OnLoaded; every other member reads it, so they assume loading has already run.
        /// </summary>
        private LHLanceProps lp;
        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            lp = LHLanceProps.From(this);
        }

        /// <summary>
        /// Null when there is no rider or the rider is not mounted.
        /// </summary>
        private static Entity MountOf(EntityAgent by) => by?.MountedOn?.Entity;
        private static long Stamp(Entity e, string key, long limit) => LHCooldown.Stamp(e, key, limit);

        // Mounted, the right hand shows the couch anim while charging and the rest anim otherwise.
        public override string GetHeldTpIdleAnimation(ItemSlot activeHotbarSlot, Entity forEntity, EnumHand hand)
        {
            if (hand == EnumHand.Right && forEntity is EntityAgent agent && agent.MountedOn != null)
            {
                return agent.WatchedAttributes.GetBool(CouchKey, false) ? lp.CouchAnim : lp.RestAnim;
            }
            return base.GetHeldTpIdleAnimation(activeHotbarSlot, forEntity, hand);
        }

        private void SetCouch(EntityAgent by, bool on)
        {
            // Writes only on change, so the repeated calls from idle and step ticks leave the
            // watched flag alone when nothing changed.
            if (by.WatchedAttributes.GetBool(CouchKey, false) == on) return;
            by.WatchedAttributes.SetBool(CouchKey, on);
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
            EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // When LHStandYield.Yield returns true, the interaction is left alone and handling is
            // untouched.
            if (LHStandYield.Yield(byEntity, entitySel)) return;
            if (!firstEvent) return;
            // Set before the mount check, so the default use is suppressed even when the error is
            // shown.
            handling = EnumHandHandling.PreventDefault;
            if (MountOf(byEntity) == null)
            {
                (api as ICoreClientAPI)?.TriggerIngameError(this, "lhlancemount", Lang.Get("lhinsignia:lance-mount-error"));
                return;
            }
            SetCouch(byEntity, true);
            byEntity.Attributes.SetLong(PT, 0); // restart the speed sampling
        }

        // While held and mounted, the server runs the charge each step; dismounting ends the use.
        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel)
        {
            Entity mount = MountOf(byEntity);
            if (mount == null) { SetCouch(byEntity, false); return false; }
            // The client only keeps the use alive; striking is decided on the server.
            if (api.Side == EnumAppSide.Server) ChargeTick(byEntity, mount, slot);
            return true;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel)
        {
            SetCouch(byEntity, false);
        }

        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
        {
            SetCouch(byEntity, false);
            return true;
        }

        // Carrying the lance mounted is enough: at the top gait, and either standing or above the minimum
        // speed, the lance couches and the charge runs; otherwise it is lowered.
        public override void OnHeldIdle(ItemSlot slot, EntityAgent byEntity)
        {
            base.OnHeldIdle(slot, byEntity);
            if (api.Side != EnumAppSide.Server) return;
            Entity mount = MountOf(byEntity);
            if (mount == null) { SetCouch(byEntity, false); return; }
            long now = api.World.ElapsedMilliseconds;
            TrackSpeed(byEntity, mount, now);
            double speed = byEntity.Attributes.GetDouble(SPD);
            // A speed at or below 0.01 also covers a sample just reset to 0. With MinSpeed 5, a
            // sampled 3 blocks/s lowers the lance, while 0 or 6 keeps it couched at the top gait.
            bool charging = AtTopGait(mount) && (speed <= 0.01 || speed >= lp.MinSpeed);
            SetCouch(byEntity, charging);
            if (charging) ChargeTick(byEntity, mount, slot);
        }

        // Whether the mount moves at its fastest forward land gait.
        public static bool AtTopGait(Entity mount)
        {
            var gait = mount?.GetBehavior<EntityBehaviorGait>();
            var cur = gait?.CurrentGait;
            if (cur == null || !cur.HasForwardMotion || cur.Environment != EnumHabitat.Land) return false;
            // Among the forward land gaits (jump excluded), with three or more the second fastest already
            // counts as top speed; otherwise the fastest does.
            int n = 0;
            // max1 and max2 track the fastest and second fastest qualifying MoveSpeed.
            float max1 = float.MinValue, max2 = float.MinValue;
            foreach (var kv in gait.Gaits)
            {
                GaitMeta g = kv.Value;
                if (g == null || !g.HasForwardMotion || g.Environment != EnumHabitat.Land) continue;
                if (g.Code == "jump") continue;
                float s = g.MoveSpeed;
                n++;
                // The >= makes a tie push the old maximum into max2, so two equal fastest gaits
                // give max2 equal to max1.
                if (s >= max1) { max2 = max1; max1 = s; }
                else if (s > max2) max2 = s;
            }
            if (n == 0) return false;
            float top = n >= 3 ? max2 : max1;
            // Example with walk 0.02, trot 0.05, canter 0.08 and gallop 0.12: n is 4 and top is
            // 0.08, so the threshold is 0.076 and canter counts. With only walk 0.02 and gallop
            // 0.1, the threshold is 0.095.
            return cur.MoveSpeed >= System.Math.Min(max1, top) * 0.95f;
        }

        // Samples the mount's position at most every 150 ms to keep its ground speed and heading; a gap
        // over two seconds restarts the sampling.
        private void TrackSpeed(EntityAgent by, Entity mount, long now)
        {
            var attr = by.Attributes;
            long stamp = Stamp(by, PT, now);
            var p = (mount ?? by).Pos;
            double x = p.X, z = p.Z;
            // A first or stale sample only records the position and zeroes the speed, so the next
            // real speed spans at least 150 ms.
            if (stamp == 0 || now - stamp > 2000)
            {
                attr.SetDouble(PX, x);
                attr.SetDouble(PZ, z);
                attr.SetLong(PT, now);
                attr.SetDouble(SPD, 0);
                return;
            }
            if (now - stamp < 150) return;
            double dx = x - attr.GetDouble(PX);
            double dz = z - attr.GetDouble(PZ);
            double dist = System.Math.Sqrt(dx * dx + dz * dz);
            // Example: the mount covers 1.5 blocks in 300 ms, giving 1.5 / 0.3 = 5 blocks/s.
            attr.SetDouble(SPD, dist / ((now - stamp) / 1000.0));
            // The heading is updated only after real movement, so a halted mount keeps its last
            // heading while its speed drops toward 0.
            if (dist > 0.001) { attr.SetDouble(DX, dx / dist); attr.SetDouble(DZ, dz / dist); }
            attr.SetDouble(PX, x);
            attr.SetDouble(PZ, z);
            attr.SetLong(PT, now);
        }

        // The charge: the nearest foe straight ahead, inside the reach and the mount's height band and in
        // plain view, takes one strike. The cooldown stamps when the strike is made.
        private void ChargeTick(EntityAgent by, Entity mount, ItemSlot slot)
        {
            try
            {
                long now = api.World.ElapsedMilliseconds;
                long last = Stamp(by, ChargeAtKey, now);
                if (last > 0 && now - last < 20) return; // one pass per 20 ms
                by.Attributes.SetLong(ChargeAtKey, now);
                // ChargeReadyKey holds the earliest time of the next strike and is written by Strike.
                if (Stamp(by, ChargeReadyKey, now + 600000) > now) return; // still on cooldown
                // No strike until the mount is at its top gait.
                if (!AtTopGait(mount)) return;
                double dx = by.Attributes.GetDouble(DX);
                double dz = by.Attributes.GetDouble(DZ);
                // A stored heading of (0,0) has a squared length under 0.5, and a speed at or
                // below 0.01 means no motion was measured; either case falls back to the body yaw.
                if (dx * dx + dz * dz < 0.5 || by.Attributes.GetDouble(SPD) <= 0.01)
                {
                    // No usable direction or motion (not yet sampled): aim ahead of the mount's body.
                    float y = mount.Pos.Yaw;
                    // The yaw becomes a unit vector as (sin, cos) and is stored, so Push uses the
                    // same direction.
                    dx = System.Math.Sin(y); dz = System.Math.Cos(y);
                    by.Attributes.SetDouble(DX, dx);
                    by.Attributes.SetDouble(DZ, dz);
                }
                double ox = mount.Pos.X, oz = mount.Pos.Z;
                double eye = mount.Pos.Y + 1 + by.LocalEyePos.Y;
                // The band runs from 0.1 above the mount's feet to 0.45 below the rider's eye.
                // Example: mount Y 64 and eye offset 1.5 give eye 66.5, upper 66.05 and lower
                // 64.1. A target passes if its top reaches 64.1 and its feet are at most 66.35.
                double upper = eye - 0.45, lower = (mount.Pos.Y + 1) - 0.9;
                Entity best = null;
                double bestAlong = double.MaxValue;
                // The search box adds 2 blocks beyond the reach horizontally and 4 vertically; the
                // filter already drops the rider, the mount, dead entities and non-agents.
                var around = api.World.GetEntitiesAround(mount.Pos.XYZ, lp.Reach + 2f, 4f,
                    (Entity x) => x != by && x != mount && x.Alive && x is EntityAgent);
                foreach (Entity e in around)
                {
                    if (e is EntityAgent ea && ea.MountedOn?.Entity == mount) continue; // a fellow rider of the mount
                    double rx = e.Pos.X - ox, rz = e.Pos.Z - oz;
                    // along is the distance ahead on the heading and perp the sideways offset.
                    // Example: heading (0,1) and a target at (0.5, 3) give along 3 and perp 0.5.
                    double along = rx * dx + rz * dz, perp = System.Math.Abs(rx * dz - rz * dx);
                    // Half the box width, at least 0.3, plus 0.7 of slack; a box 0.6 wide allows a
                    // perp of up to 1.0.
                    double width = System.Math.Max(0.3, (e.SelectionBox?.XSize ?? 0.6) / 2) + 0.7;
                    double top = e.SelectionBox?.Y2 ?? 1d;
                    if (along < 0 || along > lp.Reach || perp > width
                        || e.Pos.Y + top < lower || e.Pos.Y > upper + 0.3
                        || along >= bestAlong || !LHSight.Clear(api.World, LHSight.Eye(by), e)) continue;
                    bestAlong = along; best = e;
                }
                // The final permission check goes through LHCombat.CanHit.
                if (best == null || !CanHit(by, best)) return;
                Strike(by, best, slot, now);
            }
            catch (Exception ex) { api.Logger.Warning("[lharmory] lance charge: {0}", ex.Message); }
        }

        /// <summary>
        /// The cooldown is stamped before damage is dealt, so a strike that deals no damage still
        /// waits it out. A Cooldown of 3 sets it to now + 3000.
        /// </summary>
        private void Strike(EntityAgent by, Entity target, ItemSlot slot, long now)
        {
            by.Attributes.SetLong(ChargeReadyKey, now + (long)(lp.Cooldown * 1000));
            // Example: ChargeDamage 10 with a blended meleeWeaponsDamage of 1.2 gives 12.
            float amount = lp.ChargeDamage * by.Stats.GetBlended("meleeWeaponsDamage");
            var dmg = new LHPierceSource
            {
                Source = by is EntityPlayer ? EnumDamageSource.Player : EnumDamageSource.Entity,
                SourceEntity = by, CauseEntity = by,
                Type = EnumDamageType.PiercingAttack,
                DamageTier = lp.ChargeTier, ArmorPierce = lp.ChargePierce,
                ShieldPierce = lp.ChargeShieldPierce,
                KnockbackStrength = lp.Knockback
            };
            bool hit = target.ReceiveDamage(dmg, amount);
            api.World.PlaySoundAt(new AssetLocation("game:sounds/player/strike"), by, null, true, 32, 1);
            api.World.PlaySoundAt(new AssetLocation("game:sounds/held/shieldblock-wood-heavy"), target, null, true, 32, 1);
            // Both sounds play even on a miss, but unhorsing, push, slow, wear and the hit message
            // need damage to land.
            if (!hit) return;
            if (lp.Unhorse && target is EntityAgent mounted && mounted.MountedOn != null) mounted.TryUnmount();
            Push(by, target);
            Slow(target);
            if (lp.Wear > 0) this.DamageItem(api.World, by, slot, lp.Wear, true);
            if (by is EntityPlayer wielder && wielder.Player is IServerPlayer sp)
                sp.SendIngameError("lhlancehit", Lang.GetL(sp.LanguageCode, "lhinsignia:lance-hit-msg"));
            // Reported only when the target is an agent.
            if (target is EntityAgent victim) by.DidAttack(dmg, victim);
        }

        // Players are pushed through the knockback attributes; other entities get the motion directly.
        private void Push(EntityAgent by, Entity target)
        {
            if (lp.Push <= 0) return;
            // Along the charge direction, not the aim.
            double dx = by.Attributes.GetDouble(DX);
            double dz = by.Attributes.GetDouble(DZ);
            // Players get the push as the kbdir values plus a bump of onHurtCounter, with the
            // horizontal part doubled against the direct motion used for other entities and a lift
            // of 0.25 instead of 0.15.
            if (target is EntityPlayer)
            {
                SyncedTreeAttribute wa = target.WatchedAttributes;
                wa.SetDouble("kbdirX", dx * lp.Push * 2);
                wa.SetDouble("kbdirY", 0.25);
                wa.SetDouble("kbdirZ", dz * lp.Push * 2);
                wa.SetInt("onHurtCounter", wa.GetInt("onHurtCounter") + 1);
            }
            else target.Pos.Motion.Add(dx * lp.Push, 0.15, dz * lp.Push);
        }

        // Fixed walkspeed delta (not a multiplier), reapplied on every hit.
        private void Slow(Entity target)
        {
            // Skipped when the duration or the delta is zero, or the target has no stats.
            if (lp.SlowSeconds <= 0 || lp.SlowWalk == 0f || target is not EntityAgent agent || agent.Stats == null) return;
            // The same "lhlanceslow" code is passed on every hit, together with the value and
            // duration.
            LHStats.SetFor(api, agent, "walkspeed", "lhlanceslow", lp.SlowWalk, lp.SlowSeconds);
            if (agent is EntityPlayer p && p.Player is IServerPlayer sp)
                sp.SendIngameError("lhlanceslow", Lang.GetL(sp.LanguageCode, "lhinsignia:lance-slow-msg", lp.SlowSeconds));
        }

        private bool CanHit(EntityAgent by, Entity target) => LHCombat.CanHit(api, by, target);

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            // The tooltip shows damage, reach and cooldown from lp.
            dsc.AppendLine(Lang.Get("lhinsignia:lance-charge", lp.ChargeDamage, lp.Reach, lp.Cooldown));
            dsc.AppendLine(Lang.Get("lhinsignia:lance-onfoot"));
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            var list = new List<WorldInteraction>
            {
                new WorldInteraction { ActionLangCode = "lhinsignia:heldhelp-lance-couch", MouseButton = EnumMouseButton.Right }
            };
            // A null from the base is treated as no extra entries.
            list.AddRange(base.GetHeldInteractionHelp(inSlot) ?? System.Array.Empty<WorldInteraction>());
            return list.ToArray();
        }
    }

    // Whether the mounted lance's target stands in plain view, by rays from the eye to sampled heights
    // of the target's body.
    public static class LHSight
    {
        /// <summary>
        /// Fractions of the target's selection-box height.
        /// </summary>
        static readonly double[] Heights = { 0.6, 0.9 }; // the feet are excluded - the ground would mask mid-stride
        public static Vec3d Eye(Entity e) => e.Pos.XYZ.Add(0, e.LocalEyePos?.Y ?? 1.5, 0);

        // True when any sampled height is free of solid collision from the eyes; a missing world,
        // origin or target counts as clear, as does a failed ray trace.
        public static bool Clear(IWorldAccessor world, Vec3d from, Entity target)
        {
            if (world == null || from == null || target == null) return true;
            // Example: a box 1.8 high is sampled at 1.08 and 1.62 above its feet.
            double top = target.SelectionBox?.Y2 ?? 1d;
            foreach (double f in Heights)
            {
                Vec3d to = target.Pos.XYZ.Add(0, top * f, 0);
                BlockSelection bs = null;
                EntitySelection es = null;
                try
                {
                    // Only blocks with collision boxes can stop the ray; the entity filter rejects
                    // every entity, so other creatures never block the view.
                    world.RayTraceForSelection(from, to, ref bs, ref es,
                        (BlockPos pos, Block b) => b?.CollisionBoxes != null && b.CollisionBoxes.Length > 0,
                        _ => false);
                }
                catch (Exception) { return true; }
                // No block hit at this height means clear; false is returned only when every
                // sampled height is blocked.
                if (bs == null) return true;
            }
            return false;
        }
    }
}
