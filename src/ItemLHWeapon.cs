/*
 * Runs a melee weapon whose swing timing, hit detection and damage are driven by authored
 * properties loaded once per item type. A press (OnHeldAttackStart) or an attack animation started
 * another way (OnHeldActionAnimStart) passes the cooldown gates, stamps millisecond times into the
 * wielder's Attributes and calls OnSwingBegun. OnSwingBegun schedules delayed callbacks for the
 * move lock, swing sound, recovery slowdown and the after-swing verdict, and on the wielder's
 * client it starts the sampled hit window. OnAttackingWith stamps the hit time, which the hit
 * window and AfterStrike read to tell a landed swing from a miss. On the server, GetDamageToEntity
 * finds the wielder by matching the held stack and applies the repeat-hit gate and the
 * multipliers. Render, animation and tooltip hooks complete the item.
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

namespace LHArmory;

/// <summary>
/// A melee weapon with authored swing feel in its JSON: a timed swing cycle (HitSeconds
/// plus Cooldown per strike), a hit window sampled along the crosshair (cone + distance
/// from the eyes), a MissCooldown pause on a miss, a self-hit chance per swing, randomized
/// damage (DamageSpread), extra durability wear per hit, armor breaking, and damage
/// multipliers for mounted, combo, riposte and animal hits.
/// </summary>
public class ItemLHWeapon : Item
{
    /// <summary>
    /// Every key holds an ElapsedMilliseconds stamp in the wielder's Attributes: ReadyKey is the
    /// earliest next swing, StartKey the swing start, StrikeKey the swing awaiting a verdict,
    /// HitKey the last OnAttackingWith, DamageKey the last damaging hit on the server, RecoverKey
    /// the end of the recovery slowdown, and PullKey the next allowed shield pull.
    /// </summary>
    const string ReadyKey = "lhweaponReadyAt", HitKey = "lhweaponHitAt", StrikeKey = "lhweaponStrikeAt", DamageKey = "lhweaponDamageAt", StartKey = "lhweaponStartAt", RecoverKey = "lhweaponRecoverUntil", PullKey = "lhweaponPullAt";
    /// <summary>
    /// The combo pair stores the last hit's time and target id; LockKey stores when the move lock
    /// may lift.
    /// </summary>
    const string ComboTimeKey = "lhcomboAt", ComboTargetKey = "lhcomboTarget", LockKey = "lhweaponLockUntil";
    LHWeaponProps props;
    /// <summary>
    /// Static, so it is shared by every weapon type and only ever grows. Example: HitSeconds 0.6,
    /// Cooldown 1.2, MissCooldown 2 gives (0.6 + 2) * 1000 + 1000 = 3600, which leaves the 10000
    /// floor in place.
    /// </summary>
    static long maxWaitAll = 10000; // the longest swing of all loaded weapons
    public LHChainProps Chain { get; private set; }
    public LHWeaponProps Props => props;

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        // Props can be null for an item with no authored weapon data; every later path checks for
        // that and falls back to vanilla behaviour.
        props = LHWeaponProps.From(this);
        Chain = LHChainProps.From(this);
        if (props != null) // widen the bound to this weapon if its swing outlasts the longest seen so far
        {
            // The larger of the two recharges is used, plus one second of margin.
            long pad = (long)((props.HitSeconds + Math.Max(props.Cooldown, props.MissCooldown)) * 1000f) + 1000;
            if (pad > maxWaitAll) maxWaitAll = pad;
        }
    }

    /// <summary>
    /// The gates run in order: unable to strike, stuck weapon, occupied off hand for two-handed
    /// weapons, a swing already in progress, then the cooldown stamp. Any refusal marks the press
    /// handled, so vanilla never starts a swing.
    /// </summary>
    public override void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling)
    {
        if (LHCombat.CannotStrike(byEntity)) { handling = EnumHandHandling.Handled; return; }
        // The stuck flag is read from WatchedAttributes, unlike the timing stamps, which all live
        // in Attributes.
        if (byEntity.WatchedAttributes.GetBool(EntityBehaviorLHWeaponFx.StuckKey)) // still freeing a struck weapon
        {
            handling = EnumHandHandling.Handled;
            (api as ICoreClientAPI)?.TriggerIngameError(this, "lhstuck", Lang.Get("lhinsignia:weapon-stuck-msg"));
            return;
        }
        // two-handed: an occupied off hand refuses the strike, with a message
        if (props?.TwoHanded == true && byEntity.LeftHandItemSlot?.Empty == false)
        {
            handling = EnumHandHandling.Handled;
            (api as ICoreClientAPI)?.TriggerIngameError(this, "lhtwohanded", Lang.Get("lhinsignia:weapon-twohanded-error"));
            return;
        }
        // mid-swing: ignored, so an early click does not re-set the cooldown clock
        bool swinging = (byEntity.AnimManager as PlayerAnimationManager)?.IsHeldHitActive(0.95f) ?? false;
        long now = api.World.ElapsedMilliseconds;
        // A weapon with neither Cooldown nor MissCooldown skips the ReadyKey gate and can be swung
        // as fast as vanilla allows.
        bool cycling = props != null && (props.Cooldown > 0f || props.MissCooldown > 0f);
        // Only authored weapons are refused mid-swing; weapons without props fall through to the
        // vanilla path.
        if (swinging && props != null) { handling = EnumHandHandling.Handled; return; }
        if (cycling)
        {
            // ReadyKey is set the moment the press passes, before the vanilla attack runs.
            // Example: HitSeconds 0.5, Cooldown 1 and a press at 10000 give ReadyKey 11500.
            if (LHCooldown.Blocked(api, this, byEntity.Attributes.GetLong(ReadyKey), now, maxWaitAll)) { handling = EnumHandHandling.Handled; return; }
            // swing length plus recharge, added to the click; the stamp is armed now so
            // a re-click is already refused
            byEntity.Attributes.SetLong(ReadyKey, now + (long)((props.HitSeconds + props.Cooldown) * 1000f));
            byEntity.Attributes.SetLong(StartKey, now);
        }
        base.OnHeldAttackStart(slot, byEntity, blockSel, entitySel, ref handling);
        LHWeapon.StartHitIfIdle(this, slot, byEntity);
        // At this point swinging can only be true when props is null, so only authored weapons
        // reach the swing cycle.
        if (swinging || props == null) return;
        // re-stamp to the press (after the vanilla path) and fire the on-swing cycle
        byEntity.Attributes.SetLong(StartKey, now);
        OnSwingBegun(byEntity, now);
    }

    /// <summary>
    /// The shield pull when ShieldDisarm is authored: once per press, on its own
    /// DisarmCooldown. The client plays the pull animation; the server asks every online
    /// player's weapon effects whether the pull hooked them, and tells the wielder when
    /// nobody was hooked. If ShieldDisarm is zero, the vanilla use is left untouched.
    /// </summary>
    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        if (LHStandYield.Yield(byEntity, entitySel)) return;
        // A weapon with no ShieldDisarm keeps the vanilla use action, including its handling
        // value.
        if (props == null || props.ShieldDisarm <= 0) { base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling); return; }
        if (!firstEvent) return; // one pull per press, not one per frame of it
        handling = EnumHandHandling.Handled;
        if (LHCombat.CannotStrike(byEntity)) return;
        long now = api.World.ElapsedMilliseconds;
        // The pull's recharge is kept under its own key, so it neither reads nor moves ReadyKey.
        if (byEntity.Attributes.GetLong(PullKey) > now) return; // on its own recharge: the swing sequence is untouched
        byEntity.Attributes.SetLong(PullKey, now + (long)(props.DisarmCooldown * 1000f));
        // The client only plays the animation; deciding who was hooked happens on the server
        // alone.
        if (api.Side == EnumAppSide.Client) LHWeapon.StartExtra(byEntity, props.PullAnim);
        if (api.Side != EnumAppSide.Server) return;
        EntityPlayer attacker = byEntity as EntityPlayer;
        bool sent = false;
        // The loop does not stop at the first hooked player, so every online player's behaviour is
        // asked about this pull.
        foreach (IPlayer bp in api.World.AllOnlinePlayers)
        {
            var bfx = bp.Entity?.GetBehavior<EntityBehaviorLHWeaponFx>();
            if (bfx != null && bfx.PullHooked(byEntity, props)) sent = true;
        }
        if (!sent && attacker?.Player is IServerPlayer ap) // nobody holding a shield was hooked
            ap.SendIngameError("lhpullnone", Lang.GetL(ap.LanguageCode, "lhinsignia:weapon-shieldpull-none"));
    }

    /// <summary>
    /// Called from both swing entry points on each side; every branch checks the side, so each
    /// effect is armed once per swing where it belongs. The callbacks capture byEntity and the
    /// swing's start time.
    /// </summary>
    void OnSwingBegun(EntityAgent byEntity, long now)
    {
        LHParrySystem.OpenWindow(byEntity);
        // Sampling needs a non-empty window and a player wielder, and runs only on the client,
        // which then sends the attack.
        if (api.Side == EnumAppSide.Client && props.HitWindowEnd > props.HitWindowStart && byEntity is EntityPlayer) StartHitWindow(byEntity, now);
        if (api.Side == EnumAppSide.Server && props.FatigueSwings > 0) LHWeaponFatigue.OnSwing(byEntity, props, now);
        // the authored move-lock: walking stops for LockMove of the swing, and the lock is
        // lifted unless a later swing has extended it
        if (api.Side == EnumAppSide.Server && props.LockMove > 0f && props.HitSeconds > 0f)
        {
            LHWeaponProps lp = props;
            byEntity.Attributes.SetLong(LockKey, now + (long)(lp.HitSeconds * lp.LockMove * 1000f));
            byEntity.Stats.Set("walkspeed", "lhlock", -1f, false);
            api.Event.RegisterCallback(_ =>
            {
                if (byEntity == null) return;
                // The 50 ms slack absorbs callback jitter; if a later swing pushed LockKey further
                // out, this callback leaves the lock for that swing's own callback to remove.
                if (api.World.ElapsedMilliseconds + 50 < byEntity.Attributes.GetLong(LockKey)) return;
                byEntity.Stats?.Remove("walkspeed", "lhlock");
            }, (int)(props.HitSeconds * props.LockMove * 1000f));
        }
        // the authored swing sound plays a beat into the swing, server side so every
        // client in earshot gets it; "#" draws a random 1..2 for variations
        if (api.Side == EnumAppSide.Server && !string.IsNullOrEmpty(props.SwingSound) && props.HitSeconds > 0f)
        {
            LHWeaponProps lp = props;
            // NextDouble() * 2 truncates to 0 or 1, so "#" becomes "1" or "2".
            string loc = lp.SwingSound.Contains("#") ? lp.SwingSound.Replace("#", (1 + (int)(api.World.Rand.NextDouble() * 2)).ToString()) : lp.SwingSound;
            // The position is taken at swing start, so the sound plays where the wielder stood
            // then, not where they are when it fires.
            Vec3d soundPos = byEntity.Pos.XYZ.Add(0, 1.2, 0); // chest-high
            // Example: HitSeconds 0.8 and SwingAt 0.5 play the sound 400 ms after the swing
            // starts.
            api.Event.RegisterCallback(_ => api.World.PlaySoundAt(new AssetLocation(loc), soundPos.X, soundPos.Y, soundPos.Z, null, true, 16f, 0.9f), (int)(lp.HitSeconds * lp.SwingAt * 1000f));
        }
        // one recovery slowdown per swing: start after RecoverDelay, end RecoverSeconds
        // later; armed server side only (it owns the walkspeed stat)
        if (api.Side == EnumAppSide.Server && props.RecoverSeconds > 0f)
        {
            LHWeaponProps lp = props;
            // Example: RecoverDelay 0.3 and RecoverSeconds 1 set the end to now + 1300; the
            // slowdown applies at +300 and its removal is checked at +1300.
            long end = now + (long)((lp.RecoverDelay + lp.RecoverSeconds) * 1000f);
            byEntity.Attributes.SetLong(RecoverKey, end);
            api.Event.RegisterCallback(_ =>
            {
                byEntity.Stats.Set("walkspeed", "lhrecover", lp.RecoverWalk, false);
                api.Event.RegisterCallback(__ =>
                {
                    // A later swing moves RecoverKey further out, so this removal is skipped and
                    // the newer swing's callback lifts the slowdown instead.
                    if (api.World.ElapsedMilliseconds + 50 >= byEntity.Attributes.GetLong(RecoverKey))
                        byEntity.Stats.Remove("walkspeed", "lhrecover");
                }, (int)(lp.RecoverSeconds * 1000f));
            }, (int)(lp.RecoverDelay * 1000f));
        }
        // The verdict is only scheduled when it has something to do: a miss penalty or a self-hit
        // roll.
        if (props.MissCooldown > 0f || props.SelfHitChance > 0f)
        {
            byEntity.Attributes.SetLong(StrikeKey, now); // before the hit lands, so it reads as unset when it does
            // the verdict comes after the swing; the server allows an extra 300 ms
            int verdict = (int)(props.HitSeconds * 1000f) + (api.Side == EnumAppSide.Server ? 300 : 0);
            api.Event.RegisterCallback(_ => AfterStrike(byEntity, now), Math.Max(100, verdict));
        }
    }

    /// <summary>
    /// The hit window: the wielder's client samples the crosshair every 50 ms between
    /// HitWindowStart and HitWindowEnd after the strike, and attacks the first target found.
    /// Sampling stops early on death, a new swing, a weapon switch or a landed hit.
    /// </summary>
    void StartHitWindow(EntityAgent byEntity, long strikeAt)
    {
        // The window samples the local crosshair, so only a client runs it.
        if (!(api is ICoreClientAPI capi)) return;
        // Example: a strike at 10000 with a window of 0.2 to 0.5 s samples between 10200 and
        // 10500.
        long t0 = strikeAt + (long)(props.HitWindowStart * 1000f), t1 = strikeAt + (long)(props.HitWindowEnd * 1000f);
        // The id is declared before registration so the listener can unregister itself from inside
        // its own body.
        long id = 0;
        id = capi.Event.RegisterGameTickListener(LHCore.LHTicks.W("LHWeapon HitWindow", dt =>
        {
            long now = capi.World.ElapsedMilliseconds;
            // A changed StartKey means a newer swing has begun, and that swing runs its own
            // window.
            bool done = now > t1 || !byEntity.Alive || byEntity.Attributes.GetLong(StartKey) != strikeAt
                || (byEntity as EntityPlayer)?.Player?.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible != this // the swing ends early at a weapon switch
                || byEntity.Attributes.GetLong(HitKey) >= strikeAt; // the strike landed
            if (done) { capi.Event.UnregisterGameTickListener(id); return; }
            // Before the window opens the listener keeps ticking without sampling, so the first
            // sample lands at or just after t0.
            if (now < t0) return;
            EntitySelection es = FindSwingTarget(capi, byEntity);
            if (es == null) return;
            // At most one attack per window: the listener unregisters as soon as it has attacked.
            byEntity.Attributes.SetInt("didattack", 1);
            capi.World.TryAttackEntity(es);
            capi.Event.UnregisterGameTickListener(id);
        }), 50);
    }

    /// <summary>
    /// What the wielder's swing reaches: the crosshair's entity when it is within the
    /// attack range (plus a small margin), otherwise the nearest living agent inside
    /// HitCone around the view direction, within range and with a clear line of sight.
    /// </summary>
    EntitySelection FindSwingTarget(ICoreClientAPI capi, EntityAgent by)
    {
        float range = GetAttackRange(null);
        // Example: with range 3, a crosshair target 3.8 blocks away still counts because of the
        // one-block margin.
        if (by is EntityPlayer p && p.EntitySelection is EntitySelection es && es.Entity is Entity t && t.Alive && t.Pos.DistanceTo(by.Pos) <= range + 1f) return es; // small margin for the swing window
        Vec3d from = by.Pos.XYZ.Add(0, by.LocalEyePos.Y, 0);
        Vec3f view = by.Pos.GetViewVector();
        var aim = new Vec3d(view.X, view.Y, view.Z).Normalize();
        // HitCone is a half-angle in degrees; 30 gives a minimum cosine near 0.866, so targets
        // more than 30 degrees off the aim are skipped.
        double mincos = Math.Cos(props.HitCone * GameMath.DEG2RAD);
        Entity best = null;
        double bestd = double.MaxValue;
        Vec3d bestAt = null;
        long mount = by.MountedOn?.Entity?.EntityId ?? 0; // the steed is never struck by its rider
        // The search box is two blocks wider than the range, because range is checked against box
        // surfaces below.
        foreach (Entity e in capi.World.GetEntitiesAround(from, range + 2, range + 2, x => x != by && x.Alive && x.IsInteractable && x is EntityAgent && x.EntityId != mount))
        {
            double eh = e.SelectionBox?.Y2 ?? 1;
            // The aim point sits at 55% of the selection box height, or 0.55 blocks up when there
            // is no box.
            Vec3d eyes = e.Pos.XYZ.Add(0, eh * 0.55, 0);
            Vec3d to = eyes.SubCopy(from);
            double d = to.Length();
            if (d < 0.001) continue;
            // range is measured to the box's surface, not its center
            double surfaceD = d - Math.Max(0.3, (e.SelectionBox?.XSize ?? 0.6) / 2);
            if (surfaceD > range) continue;
            // Because aim is normalized, the dot product divided by d is the cosine of the angle
            // between the aim and the target.
            if ((to.X * aim.X + to.Y * aim.Y + to.Z * aim.Z) / d < mincos) continue;
            if (d >= bestd) continue;
            // The line-of-sight test runs last, so it is only paid for a candidate that would
            // become the new nearest.
            if (!LHSight.Clear(capi.World, from, e)) continue; // no cover in between
            bestd = d;
            best = e;
            bestAt = eyes;
        }
        if (best == null) return null;
        // HitPosition is relative to the target's position, and Face is always NORTH because no
        // block face is involved.
        return new EntitySelection { Entity = best, Position = bestAt, HitPosition = bestAt.SubCopy(best.Pos.XYZ), Face = BlockFacing.NORTH };
    }

    /// <summary>
    /// Scheduled on both sides; the client posts the miss message, and the server applies the walk
    /// slowdown and the self-hit.
    /// </summary>
    void AfterStrike(EntityAgent byEntity, long strikeAt)
    {
        // a stale verdict (wielder gone, dead, or swung again since) does nothing
        if (byEntity == null || !byEntity.Alive || byEntity.Attributes.GetLong(StrikeKey) != strikeAt) return;
        // Any OnAttackingWith stamp at or after the swing start counts as this swing's hit.
        bool hit = byEntity.Attributes.GetLong(HitKey) >= strikeAt;
        LHWeaponProps lp = props;
        if (!hit && lp.MissCooldown > 0f)
        {
            long now = api.World.ElapsedMilliseconds;
            byEntity.Attributes.SetLong(ReadyKey, Math.Max(byEntity.Attributes.GetLong(ReadyKey), now + (long)(lp.MissCooldown * 1000f)));
            (api as ICoreClientAPI)?.TriggerIngameError(this, "lhmiss", Lang.Get("lhinsignia:weapon-miss-error"));
            if (api.Side == EnumAppSide.Server && lp.MissSeconds > 0f) LHCore.LHStats.SetFor(api, byEntity, "walkspeed", "lhmiss", lp.MissWalk, lp.MissSeconds);
        }
        // Self-hit is rolled once per verdict, whether the swing hit or missed; a chance of 0.05
        // hurts the wielder on about one swing in twenty.
        if (api.Side == EnumAppSide.Server && lp.SelfHitChance > 0f && api.World.Rand.NextDouble() < lp.SelfHitChance)
        {
            byEntity.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Suicide, Type = EnumDamageType.BluntAttack }, lp.SelfHitDamage);
            if (byEntity is EntityPlayer ap && ap.Player is IServerPlayer sp) sp.SendIngameError("lhselfhit", Lang.GetL(sp.LanguageCode, "lhinsignia:weapon-selfhit-error"));
        }
    }

    public override void OnAttackingWith(IWorldAccessor world, Entity byEntity, Entity attackedEntity, ItemSlot itemslot)
    {
        bool hit = attackedEntity != null && attackedEntity.Alive;
        // The stamp is written only for a living target, so a swing into air or at a body is
        // judged a miss.
        if (byEntity != null && hit) byEntity.Attributes.SetLong(HitKey, world.ElapsedMilliseconds);
        // also runs on a swing into air: everything below is gated on a valid hit
        base.OnAttackingWith(world, byEntity, attackedEntity, itemslot);
        // DurabilityPerHit wear on top of the vanilla payment, which lands first.
        // Server only (owns the item slot).
        if ((props?.DurabilityPerHit ?? 1) > 1 && hit && world.Side == EnumAppSide.Server && itemslot?.Itemstack != null)
            DamageItem(world, byEntity, itemslot, props.DurabilityPerHit - 1);
        if ((props?.BreakChance ?? 0f) > 0f && props.BreakDurability > 0 && props.BreakArmor != null
            && hit && world.Side == EnumAppSide.Server && itemslot?.Itemstack != null && byEntity != null && attackedEntity != null)
        {
            string armor = EntityBehaviorLHWeaponFx.ArmorAt(byEntity, attackedEntity);
            // The target's armor string must appear in BreakArmor before the BreakChance roll is
            // made.
            if (armor != null && Array.IndexOf(props.BreakArmor, armor) >= 0 && world.Rand.NextDouble() < props.BreakChance)
            {
                DamageItem(world, byEntity, itemslot, props.BreakDurability);
                Vec3d at = attackedEntity.Pos.XYZ.Add(0, 1.2, 0);
                world.PlaySoundAt(new AssetLocation("game:sounds/held/shieldblock-metal-light"), at.X, at.Y, at.Z, null, true, 16f, 1f);
                if (byEntity is EntityPlayer sp && sp.Player is IServerPlayer ssp) ssp.SendIngameError("lhbreak", Lang.GetL(ssp.LanguageCode, "lhinsignia:weapon-break-msg"));
            }
        }
    }

    /// <summary>
    /// Damage on the server: a second hit within most of a swing cycle deals nothing, then
    /// the mounted/on-foot, heavy-armor, combo, riposte and animal multipliers and the
    /// random spread are applied.
    /// </summary>
    public override float GetDamageToEntity(float baseDamage, Entity entity, ItemStack itemStack, ref bool isCriticalHit)
    {
        // The vanilla damage is the starting value that every step below scales or replaces.
        float damage = base.GetDamageToEntity(baseDamage, entity, itemStack, ref isCriticalHit);
        // one swing cycle never lands twice: a hit within it deals nothing
        if (props != null && props.Cooldown > 0f && api.Side == EnumAppSide.Server && entity != null)
        {
            Entity g = FindAttacker(entity, itemStack);
            if (g != null)
            {
                long nowMs = api.World.ElapsedMilliseconds;
                // Example: HitSeconds 0.6 and Cooldown 1 give a gap of 0.51 + 1 = 1510 ms; a
                // second hit 1200 ms after the last deals 0, one 1600 ms after deals full damage.
                long gap = (long)((props.HitSeconds * 0.85f + props.Cooldown) * 1000f);
                long last = g.Attributes.GetLong(DamageKey);
                // The nowMs >= last check lets a stamp that lies in the future pass instead of
                // blocking damage.
                if (last > 0L && nowMs - last < gap && nowMs >= last) return 0f;
                g.Attributes.SetLong(DamageKey, nowMs);
            }
        }
        if (props != null && (props.MountedMul != 1f || props.FootMul != 1f))
        {
            if (api.Side == EnumAppSide.Server && entity != null)
            {
                // The attacker is only found on the server, so the mounted or on-foot factor is
                // never applied on the client.
                EntityAgent a = FindAttacker(entity, itemStack) as EntityAgent;
                if (a != null)
                {
                    bool mounted = a.MountedOn != null;
                    damage *= mounted ? props.MountedMul : props.FootMul;
                    if (mounted && props.MountedMul > 1f) isCriticalHit = true; // the flash reads as the charge landing
                }
            }
        }
        // An invulnerable target skips the heavy-armor, combo and riposte steps, but the mounted,
        // animal and spread factors still apply.
        bool invulnerable = entity != null && entity.IsActivityRunning("invulnerable");
        if (!invulnerable && props != null && (props.ComboMul > 1f || (props.HeavyMul != 1f && props.HeavyArmor != null)))
        {
            if (api.Side == EnumAppSide.Server && entity != null && damage > 0f)
            {
                Entity attacker = FindAttacker(entity, itemStack);
                if (attacker != null)
                {
                    if (props.HeavyMul != 1f && props.HeavyArmor != null)
                    {
                        string armor = EntityBehaviorLHWeaponFx.ArmorAt(attacker, entity);
                        if (armor != null && Array.IndexOf(props.HeavyArmor, armor) >= 0) damage *= props.HeavyMul;
                    }
                    if (props.ComboMul > 1f)
                    {
                        long t = api.World.ElapsedMilliseconds;
                        long last = attacker.Attributes.GetLong(ComboTimeKey);
                        // Example with ComboSeconds 2: a hit at 10000 stores the target and time;
                        // a hit on the same target at 11500 gets ComboMul, and the stored time is
                        // cleared so a third hit starts a new combo.
                        if (attacker.Attributes.GetLong(ComboTargetKey, -1L) == entity.EntityId && last > 0L && t >= last && t - last <= props.ComboSeconds * 1000f)
                        {
                            damage *= props.ComboMul;
                            isCriticalHit = true;
                            attacker.Attributes.SetLong(ComboTimeKey, 0L);
                        }
                        else
                        {
                            attacker.Attributes.SetLong(ComboTargetKey, entity.EntityId); // a new target starts a new combo
                            attacker.Attributes.SetLong(ComboTimeKey, t);
                        }
                    }
                }
            }
        }
        if (!invulnerable && props != null && props.RiposteMul > 1f && api.Side == EnumAppSide.Server && entity != null && damage > 0f)
        {
            Entity attacker = FindAttacker(entity, itemStack);
            // The multiplier applies only when LHParrySystem.TakeRiposte returns true for this
            // attacker, target and RiposteSeconds.
            if (attacker != null && LHParrySystem.TakeRiposte(attacker, entity, props.RiposteSeconds))
            {
                damage *= props.RiposteMul;
                isCriticalHit = true;
            }
        }
        // Unlike the steps above, the animal factor is not limited to the server; only the
        // critical flash is.
        if (props != null && LHArrowProps.IsAnimal(entity))
        {
            float mul = props.AnimalMul;
            Vec3d mo = entity.Pos.Motion;
            // Squared horizontal speed is compared with 0.04 squared to avoid a square root.
            // Example: motion (0.03, 0.03) gives 0.0018, above 0.0016, so the target counts as
            // charging.
            if (props.ChargeMul > 0f && mo.X * mo.X + mo.Z * mo.Z > 0.04 * 0.04)
            {
                // A charging animal uses whichever of AnimalMul and ChargeMul is larger.
                mul = Math.Max(mul, props.ChargeMul);
                if (api.Side == EnumAppSide.Server) isCriticalHit = true; // the flash reads as the charge landing
            }
            damage *= mul;
        }
        if (props?.DamageSpread > 0f) // after the other multipliers
        {
            double roll = api.World.Rand.NextDouble();
            // The factor spans 1 - DamageSpread to 1 + DamageSpread. Example: spread 0.2 with roll
            // 0.9 gives 1.16; roll 0 gives 0.8.
            damage *= 1f + props.DamageSpread * (float)(2 * roll - 1);
            // Only the top fifth of rolls flash, and only on the server.
            if (roll > 0.8 && api.Side == EnumAppSide.Server) isCriticalHit = true; // and the red flash reads as it
        }
        return damage;
    }

    /// <summary>
    /// Whether a delayed strike may still land: the wielder is alive and still holds this item in
    /// the same right-hand slot it was started from.
    /// </summary>
    protected bool Wields(EntityAgent by, ItemSlot slot) => by is { Alive: true } && by.RightHandItemSlot == slot && slot?.Itemstack?.Collectible == this;

    /// <summary>
    /// The wielder is found by reference equality between each nearby online player's active hotbar
    /// stack and the stack being scored; the first match wins, and a non-player wielder gives null.
    /// </summary>
    protected Entity FindAttacker(Entity target, ItemStack stack)
    {
        foreach (IPlayer bp in api.World.AllOnlinePlayers)
        {
            // 64 is the squared distance, so the search reaches 8 blocks.
            if (bp.Entity is EntityPlayer attacker && attacker != target && attacker.Pos.SquareDistanceTo(target.Pos) <= 64f) // within 8 blocks
            {
                if (bp.InventoryManager?.ActiveHotbarSlot?.Itemstack == stack) return attacker;
            }
        }
        return null;
    }

    public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
    {
        base.OnBeforeRender(capi, itemstack, target, ref renderinfo);
        if (Chain == null) return;
        // Only the GUI and third-person hand targets get the flail meshes, and only when
        // FlailChainSystem has an instance that returns one.
        MultiTextureMeshRef shaped = target switch
        {
            EnumItemRenderTarget.Gui => FlailChainSystem.Instance?.GuiMesh(this, Chain),
            EnumItemRenderTarget.HandTp => FlailChainSystem.Instance?.HaftMesh(this, Chain),
            _ => null // other targets keep the default mesh
        };
        if (shaped != null) renderinfo.ModelRef = shaped;
    }

    /// <summary>
    /// An attack animation starting outside the click path also begins a swing: unless a
    /// swing started within the last 300 ms or the weapon is still inside its own cycle,
    /// the cooldown stamp is re-armed and the on-swing cycle fires.
    /// </summary>
    public override void OnHeldActionAnimStart(ItemSlot slot, EntityAgent byEntity, EnumHandInteract type)
    {
        base.OnHeldActionAnimStart(slot, byEntity, type);
        // Only attack animations count; other held actions and weapons without props keep the
        // vanilla behaviour.
        if (type != EnumHandInteract.HeldItemAttack || props == null || byEntity == null) return;
        long now = api.World.ElapsedMilliseconds;
        long start = byEntity.Attributes.GetLong(StartKey);
        // Example: a press at 10000 that started the swing makes an animation start at 10150 a
        // no-op.
        if (now - start < 300) return; // the same press that already began the swing
        long ready = byEntity.Attributes.GetLong(ReadyKey);
        // A ReadyKey 10 s or more away is ignored, so a far-future stamp cannot silence the weapon
        // for good.
        if ((props.Cooldown > 0f || props.MissCooldown > 0f) && now < ready && ready - now < 10000) return; // inside a swing's own cycle; capped the way the strike gates are, so a far-future stamp cannot mute the wielder for good
        // Only Cooldown re-arms ReadyKey here; a weapon with only MissCooldown begins the cycle
        // without a new stamp.
        if (props.Cooldown > 0f) byEntity.Attributes.SetLong(ReadyKey, now + (long)((props.HitSeconds + props.Cooldown) * 1000f));
        byEntity.Attributes.SetLong(StartKey, now);
        OnSwingBegun(byEntity, now);
    }

    /// <summary>
    /// The hit animation, picked from the authored variants; on the client, while the
    /// weapon recharges and no hit is playing, the motionless cooldown animation instead.
    /// </summary>
    public override string GetHeldTpHitAnimation(ItemSlot slot, Entity byEntity)
    {
        string hit = base.GetHeldTpHitAnimation(slot, byEntity);
        // Variants, when authored, replace the vanilla hit animation through LHWeapon.PickHitAnim.
        string[] variants = props?.HitAnims;
        if (variants?.Length > 0 && byEntity is EntityAgent wieldHit)
            hit = LHWeapon.PickHitAnim(wieldHit, variants, hit);
        // The cooldown pose is a client-side display choice only; the server always returns the
        // hit animation.
        if (props == null || props.Cooldown <= 0f || byEntity == null || api == null || api.Side != EnumAppSide.Client) return hit;
        long now = api.World.ElapsedMilliseconds;
        long ready = byEntity.Attributes.GetLong(ReadyKey);
        long start = byEntity.Attributes.GetLong(StartKey);
        bool firing = ((byEntity as EntityAgent)?.AnimManager as PlayerAnimationManager)?.IsHeldHitActive() ?? false;
        // The first 200 ms after a start still return the hit animation, so a fresh swing is not
        // replaced by the cooldown pose. Example: start 10000, ready 11500 and now 10500 return
        // CooldownAnim if no hit is playing.
        if (!firing && now < ready && now - start > 200 && ready - now < 10000) return CooldownAnim; // inside a swing's own cycle, capped the way the strike gates are
        return hit;
    }

    /// <summary>
    /// The authored idle, walk or run pose for the right hand, when one is set.
    /// </summary>
    public override string GetHeldTpIdleAnimation(ItemSlot activeHotbarSlot, Entity forEntity, EnumHand hand)
    {
        // Custom poses apply only to the right hand and only when PoseIdle is set; PoseWalk and
        // PoseRun are passed along with it.
        if (hand == EnumHand.Right && forEntity is EntityAgent agent && props?.PoseIdle != null)
        {
            // When PoseFor returns null, the vanilla idle animation is used, and stale held
            // animations are cleared for that pose as well.
            string pose = LHWeapon.PoseFor(agent, props.PoseIdle, props.PoseWalk, props.PoseRun) ?? base.GetHeldTpIdleAnimation(activeHotbarSlot, forEntity, hand);
            LHWeapon.ClearStaleHeld(agent, pose);
            return pose;
        }
        return base.GetHeldTpIdleAnimation(activeHotbarSlot, forEntity, hand);
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        // Weapon and parry lines are appended after the vanilla tooltip text, in that order.
        LHWeapon.AppendInfo(props, dsc);
        LHParryProps.AppendInfo(this, dsc);
    }

    /// <summary>
    /// The animation code returned while a swing's recharge is running and no hit animation is
    /// active.
    /// </summary>
    const string CooldownAnim = "lhweapon-cooldown-none";
}
