/*
 * Runs a saber's right-click sweep attack. At load, tuning values are read from the item's
 * "lhsaber" attributes into LHSaberProps. A right-click stamps the sweep's start time and its
 * cooldown end into the entity's attributes. Sweeping() reads that start stamp to pick the
 * animation, block left-click attacks and keep the use held. On the server, DoSweep runs after
 * SweepDelay: it gathers creatures in range, in the arc and in sight, damages the most central
 * ones with edge and per-target falloff, and then BladeDance stacks a timed walkspeed bonus.
 */
using LHCore;
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace LHArmory
{
    /// <summary>
    /// Field values are the defaults that apply when the item has no "lhsaber" attributes.
    /// </summary>
    public class LHSaberProps
    {
        public float SweepDamageMul = 0.6f;
        public float SweepRange = 2.8f;
        public float SweepArc = 60;
        public float SweepDelay = 0.43f;
        public float SweepCooldown = 2.5f;
        public float SweepSeconds = 1;
        public string SweepAnimation = "lhsaber-sweep";
        public float SweepEdgeMul = 0.6f;
        public float SweepTargetFalloff = 0.2f;
        public float SweepBleedCenter = 0.34f;
        public int SweepMaxTargets = 3;
        public float DanceSpeed = 0.04f;
        public float DanceSeconds = 3;
        public int DanceMaxStacks = 3;

        /// <summary>
        /// Returns pure defaults when obj, its attributes or the "lhsaber" entry is missing. Each
        /// key falls back to its own default, so partial JSON only overrides the keys it names.
        /// </summary>
        public static LHSaberProps From(CollectibleObject obj)
        {
            JsonObject j = obj?.Attributes?["lhsaber"];
            LHSaberProps p = new LHSaberProps();
            if (j == null || !j.Exists) return p;
            p.SweepDamageMul = j["sweepDamageMul"].AsFloat(p.SweepDamageMul);
            p.SweepRange = j["sweepRange"].AsFloat(p.SweepRange);
            p.SweepArc = j["sweepArc"].AsFloat(p.SweepArc);
            p.SweepDelay = j["sweepDelay"].AsFloat(p.SweepDelay);
            p.SweepCooldown = j["sweepCooldown"].AsFloat(p.SweepCooldown);
            p.SweepSeconds = j["sweepSeconds"].AsFloat(p.SweepSeconds);
            p.SweepAnimation = j["sweepAnimation"].AsString(p.SweepAnimation);
            p.SweepEdgeMul = j["sweepEdgeMul"].AsFloat(p.SweepEdgeMul);
            p.SweepMaxTargets = j["sweepMaxTargets"].AsInt(p.SweepMaxTargets);
            p.SweepTargetFalloff = j["sweepTargetFalloff"].AsFloat(p.SweepTargetFalloff);
            p.SweepBleedCenter = j["sweepBleedCenter"].AsFloat(p.SweepBleedCenter);
            p.DanceSpeed = j["danceSpeed"].AsFloat(p.DanceSpeed);
            p.DanceMaxStacks = j["danceMaxStacks"].AsInt(p.DanceMaxStacks);
            p.DanceSeconds = j["danceSeconds"].AsFloat(p.DanceSeconds);
            return p;
        }
    }

    public class ItemLHSaber : ItemLHWeapon
    {
        /// <summary>
        /// These keys into the entity's Attributes are shared between methods: SweepReadyKey holds
        /// the millisecond time when the next sweep is allowed, and SweepAtKey holds the start time
        /// of the current sweep.
        /// </summary>
        const string SweepReadyKey = "lhsweepReadyAt";
        const string SweepAtKey = "lhsweepAt";
        const string DanceStat = "lhsaberdance";
        const string DanceStacksKey = "lhdanceStacks";
        const string DanceUntilKey = "lhdanceUntil";
        /// <summary>
        /// Stays null until OnLoaded runs, and every sweep method reads it.
        /// </summary>
        LHSaberProps hp;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            hp = LHSaberProps.From(this);
        }

        /// <summary>
        /// True for SweepSeconds after the stamp. For example, with at=10000 and SweepSeconds=1 it
        /// is true while the elapsed time is in [10000, 11000). A stamp of 0 means no sweep has
        /// happened, and a clock behind the stamp gives false.
        /// </summary>
        bool Sweeping(Entity byEntity)
        {
            if (byEntity == null || api == null) return false;
            long at = byEntity.Attributes.GetLong(SweepAtKey, 0);
            long d = api.World.ElapsedMilliseconds - at;
            return at > 0 && d >= 0 && d < hp.SweepSeconds * 1000f;
        }

        public override string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity byEntity)
        {
            // Returning null outside a sweep leaves the normal animation choice.
            return Sweeping(byEntity) ? hp.SweepAnimation : null;
        }

        public override void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling)
        {
            // A left-click during a sweep is swallowed so no normal swing overlaps it.
            if (Sweeping(byEntity)) { handling = EnumHandHandling.PreventDefaultAction; return; }
            base.OnHeldAttackStart(slot, byEntity, blockSel, entitySel, ref handling);
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (LHStandYield.Yield(byEntity, entitySel)) return;
            // Only the first event of a hold can start a sweep. Later events keep the use alive
            // through OnHeldInteractStep.
            if (!firstEvent) return;
            // Set before the guards below, so even a refused right-click suppresses the default
            // use action.
            handling = EnumHandHandling.PreventDefaultAction;
            if (byEntity == null) return;
            if (Props?.TwoHanded == true && byEntity.LeftHandItemSlot?.Empty == false)
            {
                (api as ICoreClientAPI)?.TriggerIngameError(this, "lhtwohanded", Lang.Get("lhinsignia:weapon-twohanded-error"));
                return;
            }
            if (LHCombat.CannotStrike(byEntity)) return;
            if (byEntity.WatchedAttributes.GetBool(EntityBehaviorLHWeaponFx.StuckKey, false)) return;
            // No sweep starts while a regular swing is still reported active by IsHeldHitActive.
            if ((byEntity.AnimManager as PlayerAnimationManager)?.IsHeldHitActive(0.95f) == true) return;
            if (Sweeping(byEntity)) return;
            long now = api.World.ElapsedMilliseconds;
            // If blocked, neither stamp changes, so a refused press does not restart the cooldown.
            if (LHCooldown.Blocked(api, this, byEntity.Attributes.GetLong(SweepReadyKey, 0), now, 10000)) return;
            // Both stamps are written on each side so client and server agree on Sweeping(). The
            // cooldown counts from the press: SweepCooldown 2.5 puts the next allowed time at
            // now+2500.
            byEntity.Attributes.SetLong(SweepReadyKey, now + (long)(hp.SweepCooldown * 1000));
            byEntity.Attributes.SetLong(SweepAtKey, now);
            // Damage is applied only on the server, SweepDelay*1000 ms later (0.43 gives 430 ms).
            if (api.Side == EnumAppSide.Server) api.Event.RegisterCallback(_ => DoSweep(byEntity, slot), (int)(hp.SweepDelay * 1000));
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            return Sweeping(byEntity);
        }

        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
        {
            // Releasing the mouse cannot cancel a running sweep; any other cancel reason always
            // cancels.
            return cancelReason != EnumItemUseCancelReason.ReleasedMouse || !Sweeping(byEntity);
        }

        void DoSweep(EntityAgent by, ItemSlot slot)
        {
            try
            {
                // Rechecked after the delay because the attacker may have died or switched items
                // in the meantime.
                if (!Wields(by, slot)) return;
                Vec3f vf = by.Pos.GetViewVector();
                double fx = vf.X, fz = vf.Z;
                // The facing is flattened to the horizontal plane and normalised. Looking almost
                // straight up or down leaves nearly zero length, so no sweep happens.
                double flat = Math.Sqrt(fx * fx + fz * fz); if (flat < 0.001) return;
                fx /= flat; fz /= flat;
                Vec3d eye = by.Pos.XYZ.Add(0, by.LocalEyePos.Y, 0);
                float power = GetAttackPower(slot.Itemstack) * by.Stats.GetBlended("meleeWeaponsDamage") * hp.SweepDamageMul;
                // tuple is (entity, edge fraction 0..1, distance)
                List<(Entity e, double frac, double dist)> hits = new List<(Entity, double, double)>();
                // The search box extends SweepRange + 2 horizontally and 3 vertically, which
                // leaves room for target widths, since gap is measured to the target's edge.
                foreach (Entity e in api.World.GetEntitiesAround(by.Pos.XYZ, hp.SweepRange + 2, 3, x => x != by && x.Alive && x.IsInteractable && x is EntityAgent))
                {
                    double dx = e.Pos.X - by.Pos.X, dz = e.Pos.Z - by.Pos.Z;
                    double horiz = Math.Sqrt(dx * dx + dz * dz);
                    // Radius is half the selection box width, at least 0.3. For example, horiz 3.0
                    // with XSize 0.6 gives radius 0.3 and gap 2.7, which is kept at SweepRange
                    // 2.8.
                    double radius = Math.Max(0.3, (e.SelectionBox?.XSize ?? 0.6) / 2.0);
                    double gap = Math.Max(0, horiz - radius);
                    if (gap > hp.SweepRange) continue;
                    // The target's top must not be more than 0.5 below the attacker's feet, and
                    // its feet must not be more than 1 above the eye.
                    if (e.Pos.Y + (e.SelectionBox?.Y2 ?? 1) < by.Pos.Y - 0.5 || e.Pos.Y > eye.Y + 1) continue;
                    // Targets within 0.05 horizontally count as dead centre.
                    double frac = 0;
                    if (horiz > 0.05)
                    {
                        // This is the angle in degrees between the facing and the direction to the
                        // target. The target's angular half-width atan(radius/horiz) is then
                        // subtracted, so its edge counts. For example, 45° off with radius 0.3 at
                        // horiz 1 gives 45 − 16.7 = 28.3.
                        double a = Math.Acos(GameMath.Clamp((dx * fx + dz * fz) / horiz, -1, 1)) * GameMath.RAD2DEG;
                        frac = Math.Max(0, a - Math.Atan2(radius, horiz) * GameMath.RAD2DEG);
                    }
                    // SweepArc is the allowed deviation to either side, so 60 gives a 120° cone.
                    if (frac > hp.SweepArc) continue;
                    if (!CanHit(by, e)) continue;
                    if (!InSight(eye, e)) continue;
                    // frac is normalised to 0..1 of the arc, with a divisor of at least 1. The
                    // distance stored is the edge gap, not the centre distance.
                    hits.Add((e, frac / Math.Max(1f, hp.SweepArc), gap));
                }
                // Most central targets come first. Fractions within 0.05 of each other are ordered
                // by nearer gap.
                hits.Sort((a, b) => Math.Abs(a.frac - b.frac) > 0.05 ? a.frac.CompareTo(b.frac) : a.dist.CompareTo(b.dist));
                int n = 0;
                foreach (var h in hits)
                {
                    // n counts only damage that landed, so a rejected hit does not use up a target
                    // slot.
                    if (n >= hp.SweepMaxTargets) break;
                    // The multiplier runs linearly from 1 at the centre to SweepEdgeMul at the arc
                    // edge. For example, frac 0.5 with SweepEdgeMul 0.6 gives 0.8.
                    float shave = 1f + (hp.SweepEdgeMul - 1f) * (float)GameMath.Clamp(h.frac, 0, 1);
                    // Each landed hit lowers the next target's share: 1, 0.8, 0.6 at the default
                    // 0.2, never below 0.3.
                    float falloff = Math.Max(0.3f, 1f - hp.SweepTargetFalloff * n);
                    LHPierceSource src = new LHPierceSource()
                    {
                        Source = by is EntityPlayer ? EnumDamageSource.Player : EnumDamageSource.Entity,
                        SourceEntity = by, CauseEntity = by,
                        Type = EnumDamageType.SlashingAttack,
                        DamageTier = Math.Max(1, ToolTier),
                        ArmorPierce = Props?.ArmorPierce ?? 0,
                        KnockbackStrength = 0,
                        NoBleed = h.frac > hp.SweepBleedCenter
                    };
                    // Worked total: power 10 × shave 0.8 × falloff 0.8 = 6.4.
                    if (h.e.ReceiveDamage(src, power * shave * falloff))
                        if (h.e is EntityAgent v) { by.DidAttack(src, v); n++; }
                }
                // The sound and the speed boost happen only if at least one hit landed.
                if (n > 0)
                {
                    api.World.PlaySoundAt(new AssetLocation("game:sounds/player/strike"), by, null, true, 32);
                    BladeDance(by, n);
                }
            }
            catch (Exception e) { api.Logger.Warning("[lhinsignia] круговой рез: {0}", e.Message); }
        }

        /// <summary>
        /// Casts a ray from the eye to 60% of the target box's height. Only blocks with collision
        /// boxes stop it, and the entity filter rejects all entities, so any block hit means the
        /// target is not visible.
        /// </summary>
        bool InSight(Vec3d eye, Entity e)
        {
            Vec3d tgt = e.Pos.XYZ.Add(0, (e.SelectionBox?.Y2 ?? 1) * 0.6, 0);
            BlockSelection bsel = null;
            EntitySelection esel = null;
            api.World.RayTraceForSelection(eye, tgt, ref bsel, ref esel, (pos, block) => block?.CollisionBoxes != null && block.CollisionBoxes.Length > 0, _ => false);
            return bsel == null;
        }

        void BladeDance(EntityAgent by, int hits)
        {
            if (hp.DanceSpeed <= 0 || hp.DanceMaxStacks <= 0 || by.Stats == null) return;
            long now = api.World.ElapsedMilliseconds;
            // Old stacks carry over only while the previous boost has not expired; otherwise
            // counting restarts at zero.
            int stacks = by.Attributes.GetLong(DanceUntilKey, 0) > now ? by.Attributes.GetInt(DanceStacksKey, 0) : 0;
            // For example, 2 live stacks plus 3 hits at a max of 3 gives 3 stacks, and walkspeed
            // rises by 0.04 × 3 = 0.12.
            stacks = Math.Min(hp.DanceMaxStacks, stacks + hits);
            int ms = (int)(hp.DanceSeconds * 1000);
            by.Attributes.SetInt(DanceStacksKey, stacks);
            by.Attributes.SetLong(DanceUntilKey, now + ms);
            by.Stats.Set("walkspeed", DanceStat, hp.DanceSpeed * stacks, false);
            // Every call schedules its own removal. Earlier callbacks see the expiry pushed later
            // and return, so only the last one clears the stat. The extra 50 ms lets its time
            // check pass.
            api.Event.RegisterCallback(_ =>
            {
                if (by.Attributes.GetLong(DanceUntilKey, 0) > api.World.ElapsedMilliseconds) return;
                by.Stats?.Remove("walkspeed", DanceStat);
                by.Attributes.SetInt(DanceStacksKey, 0);
            }, ms + 50);
        }

        /// <summary>
        /// Shares the combat eligibility rule used by LHCombat.CanHit.
        /// </summary>
        bool CanHit(EntityAgent by, Entity target) => LHCombat.CanHit(api, by, target);

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            // The edge damage shown is SweepDamageMul × SweepEdgeMul, so 0.6 × 0.6 gives 36%.
            dsc.AppendLine(Lang.Get("lhinsignia:saber-sweep", (int)Math.Round(hp.SweepArc), hp.SweepRange, (int)Math.Round(hp.SweepDamageMul * 100), hp.SweepCooldown, hp.SweepMaxTargets, (int)Math.Round(hp.SweepDamageMul * hp.SweepEdgeMul * 100), (int)Math.Round(hp.DanceSpeed * 100), hp.DanceSeconds, hp.DanceMaxStacks));
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            List<WorldInteraction> list = new List<WorldInteraction> { new WorldInteraction { ActionLangCode = "lhinsignia:heldhelp-saber-sweep", MouseButton = EnumMouseButton.Right } };
            // The saber hint is listed first; a null base result is treated as empty.
            list.AddRange(base.GetHeldInteractionHelp(inSlot) ?? Array.Empty<WorldInteraction>());
            return list.ToArray();
        }
    }
}
