/*
 * Runs a delayed area melee strike. A right-click stamps the start time on the entity, checks
 * cooldown, fatigue and hand rules, and on the server schedules DoSweep after the wind-up. DoSweep
 * gathers agents in a horizontal cone in front of the view, orders them by profile, and damages up
 * to MaxTargets of them with per-target falloff. Each hit may apply timed slows, damage penalties
 * or a root through DebuffInto. Sweet hits store a cooldown reduction that the next right-click
 * reads. The stored start time also drives the use animation and keeps the interaction alive for
 * cp.Seconds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace LHArmory
{
    /// <summary>
    /// Удар по площади: после замаха (Delay) бьёт не одну цель, а всех, кого зацепил взмах в конусе
    /// наводки, — до MaxTargets. Профиль "reach" сильнее бьёт дальним концом, иначе — краем взмаха.
    /// Удачное попадание замедляет, ослабляет или валит цель и сокращает перезарядку.
    /// </summary>
    public class ItemLHCleave : ItemLHWeapon
    {
        const string ReadyKey = "lhcleaveReadyAt";
        const string AtKey = "lhcleaveAt";
        const string CutKey = "lhcleaveCdCut";
        LHCleaveProps cp;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // Settings are read once per load; without them a default LHCleaveProps is used, so cp
            // is never null afterwards.
            cp = LHCleaveProps.From(this) ?? new LHCleaveProps();
        }

        /// <summary>
        /// True while the time since the last recorded swing start lies in [0, Seconds*1000) ms; a
        /// stored 0 means no swing has started yet.
        /// </summary>
        bool Sweeping(Entity e)
        {
            if (e == null || api == null) return false;
            long at = e.Attributes.GetLong(AtKey, 0L);
            long since = api.World.ElapsedMilliseconds - at;
            return at > 0L && since >= 0L && since < cp.Seconds * 1000f;
        }

        public override string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity byEntity)
        {
            return Sweeping(byEntity) ? cp.Animation : null;
        }

        public override void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling)
        {
            // A running sweep suppresses the normal left-click attack.
            if (Sweeping(byEntity)) { handling = EnumHandHandling.PreventDefault; return; }
            base.OnHeldAttackStart(slot, byEntity, blockSel, entitySel, ref handling);
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // When LHStandYield claims the interaction, handling is left unchanged so another
            // handler can act.
            if (LHStandYield.Yield(byEntity, entitySel)) return;
            if (!firstEvent) return;
            handling = EnumHandHandling.PreventDefault;
            if (byEntity == null) return;
            ICoreClientAPI capi = api as ICoreClientAPI;
            if (Props?.TwoHanded ?? false)
            {
                ItemSlot other = byEntity.LeftHandItemSlot;
                // Two-handed weapons refuse to swing while the left hand holds anything; only the
                // client shows the error.
                if (other != null && !other.Empty) { if (capi != null) capi.TriggerIngameError(this, "lhtwohanded", Lang.Get("lhinsignia:weapon-twohanded-error")); return; }
            }
            if (LHCombat.CannotStrike(byEntity)) return;
            if (byEntity.WatchedAttributes.GetBool(EntityBehaviorLHWeaponFx.StuckKey, false)) return;
            if ((byEntity.AnimManager as PlayerAnimationManager)?.IsHeldHitActive(0.95f) == true) return;
            if (Sweeping(byEntity)) return;
            long now = api.World.ElapsedMilliseconds;
            long lastAt = byEntity.Attributes.GetLong(AtKey, 0L);
            // The stored reduction is clamped to 0..0.9, so at least a tenth of the cooldown
            // always remains.
            float cut = GameMath.Clamp(byEntity.WatchedAttributes.GetFloat(CutKey, 0f), 0f, 0.9f);
            // The next swing is allowed after the sweep time plus the reduced cooldown, e.g.
            // Seconds 0.8, Cooldown 4, cut 0.5 gives lastAt + 2800 ms; no previous swing gives 0,
            // which never blocks.
            long readyAt = lastAt > 0 ? lastAt + (long)((cp.Seconds + cp.Cooldown * (1f - cut)) * 1000f) : 0L;
            // A readyAt more than 20000 ms ahead is not treated as blocking.
            if (LHCooldown.Blocked(api, this, readyAt, now, 20000L)) return;
            // The start time is written on both sides, so the client's Sweeping check, and with it
            // the animation and held use, follows the swing too.
            byEntity.Attributes.SetLong(AtKey, now);
            if (api.Side != EnumAppSide.Server) return;
            // The reduction earned by earlier sweet hits has been used for this swing's check, so
            // it is cleared; DoSweep may set a new one.
            byEntity.WatchedAttributes.SetFloat(CutKey, 0f);
            if (Props != null && Props.FatigueSwings > 0) LHWeaponFatigue.OnSwing(byEntity, Props, now);
            int due = (int)(cp.Delay * 1000f);
            if (cp.GuardMul < 1f || cp.GuardKnockback)
            {
                // The guard values expire at the moment the sweep lands, so they cover only the
                // wind-up.
                byEntity.Attributes.SetLong(LHCleave.GuardUntilKey, now + due);
                byEntity.Attributes.SetFloat(LHCleave.GuardMulKey, cp.GuardMul);
                byEntity.Attributes.SetBool(LHCleave.GuardKbKey, cp.GuardKnockback);
            }
            // Passes a walkspeed change of -1 for the wind-up duration.
            if (cp.LockWindup) LHCleave.TimedStat(api, byEntity, "walkspeed", "lhcleavelock", -1f, cp.Delay);
            // The delayed DoSweep re-checks the attacker and the held item, because either may
            // change during the wind-up.
            api.Event.RegisterCallback(delegate(float _) { DoSweep(byEntity, slot); }, due);
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            // Keeps the held use running for exactly the sweep window.
            return Sweeping(byEntity);
        }

        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
        {
            // Releasing the mouse during the sweep window does not cancel it; any other cancel
            // reason always does.
            return cancelReason != EnumItemUseCancelReason.ReleasedMouse || !Sweeping(byEntity);
        }

        // Само попадание: дальше Delay замаха, на сервере.

        void DoSweep(EntityAgent by, ItemSlot slot)
        {
            try
            {
                // The strike is dropped if the attacker died or switched away from this item
                // during the wind-up.
                if (!Wields(by, slot)) return;
                Vec3f fv = by.Pos.GetViewVector();
                double vx = fv.X, vz = fv.Z;
                double vh = Math.Sqrt(vx * vx + vz * vz);
                // Only the horizontal view direction is used; looking almost straight up or down
                // leaves no direction, and nothing is struck.
                if (vh < 0.001) return;
                vx /= vh; vz /= vh;
                Vec3d eye = by.Pos.XYZ.Add(0, by.LocalEyePos.Y, 0);
                float dmg = GetAttackPower(slot.Itemstack) * by.Stats.GetBlended("meleeWeaponsDamage") * cp.DamageMul;
                bool tip = cp.Profile == "reach";
                List<(Entity e, double angle, double near)> hits = new List<(Entity, double, double)>();
                // Candidates come from a box Range+2 wide horizontally and 3 vertically; the exact
                // cone and range tests follow.
                foreach (Entity e0 in api.World.GetEntitiesAround(by.Pos.XYZ, cp.Range + 2f, 3f,
                    delegate(Entity x) { return x != by && x.Alive && x.IsInteractable && x is EntityAgent; }))
                {
                    double dx = e0.Pos.X - by.Pos.X, dz = e0.Pos.Z - by.Pos.Z;
                    double dist = Math.Sqrt(dx * dx + dz * dz);
                    double half = Math.Max(0.3, (e0.SelectionBox?.XSize ?? 0.6) / 2.0);
                    // near is the horizontal distance to the target's edge, with a half-width of
                    // at least 0.3, e.g. dist 2.5 and XSize 0.9 give half 0.45 and near 2.05.
                    double near = Math.Max(0.0, dist - half);
                    if (near > cp.Range) continue;
                    double feetY = e0.Pos.Y, headY = feetY + (e0.SelectionBox?.Y2 ?? 1.0);
                    // The target's box must overlap a band from 0.5 below the attacker's feet to
                    // 1.0 above the eye.
                    if (headY < by.Pos.Y - 0.5 || feetY > eye.Y + 1.0) continue;
                    double off = 0.0;
                    if (dist > 0.05)
                    {
                        // Angle in degrees between the view direction and the direction to the
                        // target; a target closer than 0.05 counts as dead ahead.
                        off = GameMath.RAD2DEG * Math.Acos(GameMath.Clamp((dx * vx + dz * vz) / dist, -1.0, 1.0));
                        // The target's angular half-width is subtracted, so a body partly inside
                        // the cone still counts, e.g. half 0.5 at dist 2 removes about 14 degrees.
                        off = Math.Max(0.0, off - GameMath.RAD2DEG * Math.Atan2(half, dist)); // окружность цели, не взгляд
                    }
                    if (off > cp.Arc) continue;
                    if (!CanHit(by, e0) || !InSight(eye, e0)) continue;
                    // The angle is stored as a fraction of Arc, the cone's half-angle, so 0 is the
                    // centre line and 1 the cone edge.
                    hits.Add((e0, off / Math.Max(1f, cp.Arc), near));
                }
                // The reach profile handles the farthest targets first; otherwise targets nearest
                // the centre line come first, and angles within 0.05 of each other are ordered
                // nearest first.
                if (tip) hits.Sort(delegate((Entity e, double angle, double near) a, (Entity e, double angle, double near) b)
                { return b.near.CompareTo(a.near); });
                else hits.Sort(delegate((Entity e, double angle, double near) a, (Entity e, double angle, double near) b)
                { return Math.Abs(a.angle - b.angle) > 0.05 ? a.angle.CompareTo(b.angle) : a.near.CompareTo(b.near); });
                int struck = 0;
                int sweet = 0;
                foreach ((Entity e, double angle, double near) in hits)
                {
                    // MaxTargets counts only successful hits, so rejected damage does not use up a
                    // slot.
                    if (struck >= cp.MaxTargets) break;
                    float mul;
                    float kb; bool edge;
                    if (tip)
                    {
                        // Reach profile: damage rises linearly from NearMul at the attacker to
                        // full at TipFrom, e.g. NearMul 0.5, TipFrom 2, near 1 gives t 0.5, mul
                        // 0.75 and half knockback.
                        float t = (float)GameMath.Clamp(near / Math.Max(0.1f, cp.TipFrom), 0.0, 1.0);
                        mul = cp.NearMul + (1f - cp.NearMul) * t;
                        kb = cp.Knockback * t;
                        edge = near >= cp.TipFrom;
                    }
                    else
                    {
                        // Otherwise the multiplier grows from 1 on the centre line to EdgeMul at
                        // the cone edge, and the edge flag is set within about a third of the
                        // half-angle.
                        mul = 1f + (cp.EdgeMul - 1f) * (float)GameMath.Clamp(angle, 0.0, 1.0);
                        kb = cp.Knockback;
                        edge = angle <= 0.34;
                    }
                    // Each earlier successful hit lowers damage, never below 30 %, e.g.
                    // TargetFalloff 0.2 gives 1.0, 0.8, 0.6.
                    float falloff = Math.Max(0.3f, 1f - cp.TargetFalloff * struck);
                    var src = new LHPierceSource
                    {
                        Source = by is EntityPlayer ? EnumDamageSource.Player : EnumDamageSource.Entity,
                        SourceEntity = by,
                        CauseEntity = by,
                        Type = EnumDamageType.PiercingAttack,
                        DamageTier = Math.Max(1, ToolTier),
                        ArmorPierce = Props?.ArmorPierce ?? 0f,
                        KnockbackStrength = kb,
                        NoBleed = !edge
                    };
                    // Counting, debuffs and sweet hits follow only when the target actually
                    // accepted the damage.
                    if (e.ReceiveDamage(src, dmg * mul * falloff))
                    {
                        if (e is EntityAgent ea)
                        {
                            by.DidAttack(src, ea);
                            struck++;
                            DebuffInto(by, ea, edge);
                            if (edge) sweet++;
                        }
                    }
                }
                if (struck > 0)
                {
                    // Sound and durability loss apply only when at least one target was struck.
                    api.World.PlaySoundAt(new AssetLocation("game:sounds/player/strike"), by, null, true, 32f);
                    if (cp.Wear > 0) DamageItem(api.World, by, slot, cp.Wear);
                    if (cp.SweetCdCut > 0f && sweet > 0)
                        by.WatchedAttributes.SetFloat(CutKey, Math.Min(cp.SweetCdCutMax, cp.SweetCdCut * sweet));
                }
                // The recovery walkspeed change applies after every sweep, even when nothing was
                // hit.
                if (cp.RecoverSeconds > 0f) LHCleave.TimedStat(api, by, "walkspeed", "lhcleaverecover", cp.RecoverWalk, cp.RecoverSeconds);
            }
            catch (Exception e) { api.Logger.Warning("[lhinsignia] удар по площади: {0}", e.Message); }
        }

        /// <summary>
        /// Every hit gets the walk slow; only sweet hits add the melee damage penalty and the root,
        /// and the target is told once per effect.
        /// </summary>
        void DebuffInto(EntityAgent by, EntityAgent t, bool sweet)
        {
            if (!t.Alive) return;
            if (cp.SlowWalk != 0f) LHCleave.TimedStat(api, t, "walkspeed", "lhhamstring", cp.SlowWalk, cp.SlowSeconds);
            if (!sweet) { if (cp.SlowWalk != 0f) LHCleave.Msg(t, "cleave-slow-msg"); return; }
            if (cp.SweetDmgDown > 0f)
            {
                LHCleave.TimedStat(api, t, "meleeWeaponsDamage", "lhhamstring", -cp.SweetDmgDown, cp.SweetSeconds);
                LHCleave.Msg(t, "cleave-hamstring-msg");
            }
            else if (cp.SlowWalk != 0f) LHCleave.Msg(t, "cleave-slow-msg");
            if (cp.SweetRoot > 0f)
            {
                LHCleave.TimedStat(api, t, "walkspeed", "lhfelled", -1f, cp.SweetRoot);
                LHCleave.Msg(t, "cleave-felled-msg");
            }
        }

        bool InSight(Vec3d eye, Entity e)
        {
            // The ray aims at 60 % of the target's box height, measured from its position.
            Vec3d cPos = e.Pos.XYZ.Add(0.0, (e.SelectionBox?.Y2 ?? 1.0) * 0.6, 0.0);
            BlockSelection blockSel = null; EntitySelection entitySel = null;
            // Only blocks with collision boxes stop the ray, and entities are never selected, so
            // other creatures do not shield the target.
            api.World.RayTraceForSelection(eye, cPos, ref blockSel, ref entitySel,
                delegate(BlockPos pos, Block block) { return block?.CollisionBoxes != null && block.CollisionBoxes.Length > 0; },
                delegate(Entity _) { return false; });
            return blockSel == null;
        }

        bool CanHit(EntityAgent by, Entity target)
        {
            return LHCombat.CanHit(api, by, target);
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            int Pct(float v) { return (int)Math.Round(v * 100); }
            // One language entry per style receives every value and chooses which ones to show;
            // Arc is doubled into the full cone width and multipliers become percentages.
            dsc.AppendLine(Lang.Get("lhinsignia:cleave-" + cp.Style, cp.MaxTargets, (int)Math.Round(cp.Arc * 2), cp.Range, Pct(cp.DamageMul), Pct(cp.DamageMul * (cp.Profile == "reach" ? cp.NearMul : cp.EdgeMul)), cp.Cooldown, Pct(1f - cp.GuardMul), Pct(-cp.SlowWalk), cp.SlowSeconds, Pct(cp.SweetDmgDown), cp.TipFrom, cp.SweetRoot, Pct(cp.SweetCdCut), Pct(cp.SweetCdCutMax), cp.RecoverSeconds, Pct(-cp.RecoverWalk), cp.Wear));
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            List<WorldInteraction> li = new List<WorldInteraction>();
            li.Add(new WorldInteraction { ActionLangCode = "lhinsignia:heldhelp-cleave-" + cp.Style, MouseButton = EnumMouseButton.Right });
            // The right-click entry comes first; a null base list is treated as empty.
            li.AddRange(base.GetHeldInteractionHelp(inSlot) ?? Array.Empty<WorldInteraction>());
            return li.ToArray();
        }
    }
}
