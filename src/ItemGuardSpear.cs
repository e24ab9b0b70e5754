/*
 * Defines two polearm items and the data they share. The guard spear only changes animations: it
 * picks a thrust hit animation and chooses its third-person idle pose from how the holder is
 * moving. The halberd reads its tuning from the item's "lhhalberd" attributes when it loads. A
 * right-click stores a cooldown deadline and a start time in the holder's entity attributes, and
 * the server then calls DoThrust after the configured delay to strike the nearest agent along the
 * view line with an LHPierceSource. Ordinary hits pass through OnAttackingWith, which adds
 * slashing splash damage in a forward arc, and both thrust and melee damage are cut for targets
 * inside CloseRange.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace LHArmory;

/// <summary>
/// Overrides only hit-animation choice, attack start and idle animation; everything else is
/// inherited from Item.
/// </summary>
public class ItemGuardSpear : Item
{
    public const string AnimThrust = "lhspear-thrust";
    public const string AnimThrustHigh = "lhspear-thrust-high";
    public const string AnimGround = "lhspear-ground";
    public const string AnimShoulder = "lhspear-shoulder";
    public const string AnimPort = "lhspear-port";
    public const string AnimFallback = "spearidle";
    /// <summary>
    /// Candidate hit animations passed to LHWeapon.PickHitAnim, with AnimThrust passed separately
    /// as the default.
    /// </summary>
    private static readonly string[] Thrusts = new string[] { AnimThrust, AnimThrustHigh };

    public override string? GetHeldTpHitAnimation(ItemSlot slot, Entity byEntity)
    {
        return LHWeapon.PickHitAnim(byEntity as EntityAgent, Thrusts, AnimThrust);
    }

    public override void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling)
    {
        base.OnHeldAttackStart(slot, byEntity, blockSel, entitySel, ref handling);
        // The base handler runs first and the handling it sets is left unchanged;
        // LHWeapon.StartHitIfIdle then receives this item, the slot and the attacker.
        LHWeapon.StartHitIfIdle(this, slot, byEntity);
    }

    public override string GetHeldTpIdleAnimation(ItemSlot activeHotbarSlot, Entity forEntity, EnumHand hand)
    {
        // Only the right hand of an EntityAgent gets the custom stances; other hands and non-agent
        // entities keep the base idle animation.
        if (hand != EnumHand.Right || forEntity is not EntityAgent entity)
        {
            return base.GetHeldTpIdleAnimation(activeHotbarSlot, forEntity, hand);
        }
        // Server-side controls are used when present, otherwise the local ones; with neither, the
        // grounded pose is returned.
        EntityControls? con = entity.ServerControls ?? entity.Controls;
        if (con == null)
        {
            return AnimGround;
        }
        // Checked before movement, so a holder who is sneaking while walking still gets
        // AnimFallback rather than a carry pose.
        if (entity.MountedOn != null || con.FloorSitting || entity.Swimming || con.IsClimbing || con.Sneak)
        {
            return AnimFallback;
        }
        // Standing still gives AnimGround, moving gives AnimShoulder, and moving while sprinting
        // gives AnimPort.
        return con.TriesToMove ? (con.Sprint ? AnimPort : AnimShoulder) : AnimGround;
    }
}

/// <summary>
/// The halberd thrust sets ArmorPierce on this source; ShieldPierce and NoBleed keep their defaults
/// in this code.
/// </summary>
public class LHPierceSource : DamageSource
{
    public float ArmorPierce;
    public float ShieldPierce;
    public bool NoBleed;
}

public class LHHalberdProps
{
    /// <summary>
    /// A missing "lhhalberd" object returns all defaults, and each missing key keeps its field
    /// default because the current value is passed as the fallback.
    /// </summary>
    public static LHHalberdProps From(CollectibleObject? obj)
    {
        JsonObject? attrs = obj?.Attributes?["lhhalberd"];
        LHHalberdProps props = new LHHalberdProps();
        if (attrs == null || !attrs.Exists)
        {
            return props;
        }
        props.ThrustDamage = attrs["thrustDamage"].AsFloat(props.ThrustDamage);
        props.ThrustTier = attrs["thrustTier"].AsInt(props.ThrustTier);
        props.ThrustPierce = attrs["thrustPierce"].AsFloat(props.ThrustPierce);
        props.ThrustRange = attrs["thrustRange"].AsFloat(props.ThrustRange);
        props.ThrustDelay = attrs["thrustDelay"].AsFloat(props.ThrustDelay);
        props.ThrustCooldown = attrs["thrustCooldown"].AsFloat(props.ThrustCooldown);
        props.ThrustSeconds = attrs["thrustSeconds"].AsFloat(props.ThrustSeconds);
        props.ThrustAnim = attrs["thrustAnimation"].AsString(props.ThrustAnim);
        props.SplashMul = attrs["splashMul"].AsFloat(props.SplashMul);
        props.SplashRadius = attrs["splashRadius"].AsFloat(props.SplashRadius);
        props.SplashArc = attrs["splashArc"].AsFloat(props.SplashArc);
        props.SplashTier = attrs["splashTier"].AsInt(props.SplashTier);
        props.CloseRange = attrs["closeRange"].AsFloat(props.CloseRange);
        props.CloseMul = attrs["closeMul"].AsFloat(props.CloseMul);
        return props;
    }

    /// <summary>
    /// Times are in seconds and are turned into milliseconds where they are used. Pierce and the
    /// multipliers are fractions, so 0.25 is shown as 25%. SplashArc is a half-angle in degrees: 70
    /// admits targets up to 70° either side of the facing.
    /// </summary>
    public float ThrustDamage = 6f;
    public float ThrustPierce = 0.25f;
    public float ThrustRange = 4.6f;
    public float ThrustDelay = 0.4f;
    public float ThrustCooldown = 1.4f;
    public float ThrustSeconds = 0.9f;
    public int ThrustTier = 5;
    public int SplashTier = 1;
    public string ThrustAnim = "lhhalberd-thrust";
    public float SplashMul = 0.6f;
    public float SplashRadius = 3.2f;
    public float SplashArc = 70f;
    public float CloseRange = 1.6f;
    public float CloseMul = 0.5f;
}

/// <summary>
/// Per-holder thrust state lives in the holder's Attributes, not on the item, because one item
/// instance serves every holder.
/// </summary>
public class ItemLHHalberd : ItemLHWeapon
{
    /// <summary>
    /// World time in milliseconds at which the next thrust is allowed.
    /// </summary>
    private const string ThrustReadyKey = "lhthrustReadyAt";
    /// <summary>
    /// World time in milliseconds at which the current thrust started; 0 means none was recorded.
    /// </summary>
    private const string ThrustAtKey = "lhthrustAt";
    /// <summary>
    /// Assigned in OnLoaded, so every use below assumes the item has already loaded.
    /// </summary>
    private LHHalberdProps hp = null!;
    /// <summary>
    /// Set while OnAttackingWith deals splash damage, so a nested call on the same thread cannot
    /// start a second splash.
    /// </summary>
    [System.ThreadStatic] private static bool inSplash;
    /// <summary>
    /// Set while DoThrust calls OnAttackingWith, so a thrust hit gets the base handling but no
    /// splash.
    /// </summary>
    [System.ThreadStatic] private static bool inThrust;

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        this.hp = LHHalberdProps.From(this);
    }

    private bool Thrusting(Entity? byEntity)
    {
        if (byEntity == null || this.api == null) return false;
        long at = byEntity.Attributes.GetLong(ThrustAtKey);
        long age = this.api.World.ElapsedMilliseconds - at;
        // True for ThrustSeconds after the recorded start: with 0.9 s, a thrust started at 10000
        // ms counts until 10899 ms. A start of 0, or a start later than now, gives false.
        return at > 0 && age >= 0 && age < this.hp.ThrustSeconds * 1000f;
    }

    public override string? GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity? byEntity)
    {
        // The thrust animation is requested only inside the thrust window; otherwise no use
        // animation is requested.
        return this.Thrusting(byEntity) ? this.hp.ThrustAnim : null;
    }

    public override void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling)
    {
        if (this.Thrusting(byEntity))
        {
            // A left-click during a thrust is swallowed, so a swing cannot overlap the thrust.
            handling = EnumHandHandling.PreventDefault;
            return;
        }
        base.OnHeldAttackStart(slot, byEntity, blockSel, entitySel, ref handling);
    }

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        // When LHStandYield.Yield returns true, the method returns without changing handling.
        if (LHStandYield.Yield(byEntity, entitySel))
        {
            return;
        }
        // Only the first event of a press can start a thrust; later events return before handling
        // is set.
        if (!firstEvent) return;
        // Set before the checks below, so even a refused thrust still blocks the default
        // interaction.
        handling = EnumHandHandling.PreventDefault;
        if (this.Props?.TwoHanded ?? false)
        {
            // A two-handed halberd refuses while the left hand holds anything; the error is shown
            // only on the client, where the cast succeeds.
            if (byEntity.LeftHandItemSlot?.Empty == false)
            {
                (this.api as ICoreClientAPI)?.TriggerIngameError(this, "lhtwohanded", Lang.Get("lhinsignia:weapon-twohanded-error"));
                return;
            }
        }
        if (LHCombat.CannotStrike(byEntity))
        {
            return;
        }
        // Refused while the player's held hit is reported active; a non-player animation manager
        // makes the cast null, which does not block.
        if ((byEntity.AnimManager as PlayerAnimationManager)?.IsHeldHitActive(0.95f) == true)
        {
            return;
        }
        if (this.Thrusting(byEntity))
        {
            return;
        }
        // Both sides run the cooldown check and record the state, so each side tracks the window;
        // only the server schedules the damage.
        long now = this.api.World.ElapsedMilliseconds;
        if (LHCooldown.Blocked(this.api, this, byEntity.Attributes.GetLong(ThrustReadyKey), now))
        {
            return;
        }
        // Example: with a 1.4 s cooldown and now = 5000 ms, the next thrust is allowed at 6400 ms,
        // while Thrusting stays true until 5900 ms.
        long ready = now + (long)(this.hp.ThrustCooldown * 1000f);
        byEntity.Attributes.SetLong(ThrustReadyKey, ready);
        byEntity.Attributes.SetLong(ThrustAtKey, now);
        if (this.api.Side == EnumAppSide.Server)
        {
            // DoThrust runs ThrustDelay later (400 ms by default) and rechecks the holder and slot
            // itself, since either may change during the wait.
            this.api.Event.RegisterCallback(_ => this.DoThrust(byEntity, slot), (int)(this.hp.ThrustDelay * 1000f));
        }
    }

    public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
    {
        // Keeps the interaction running until the thrust window ends.
        return this.Thrusting(byEntity);
    }

    public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
    {
        // Releasing the mouse cannot cancel a thrust in progress; any other reason, or a release
        // after the window, cancels.
        if (cancelReason == EnumItemUseCancelReason.ReleasedMouse && this.Thrusting(byEntity))
        {
            return false;
        }
        return true;
    }

    private void DoThrust(EntityAgent by, ItemSlot slot)
    {
        try
        {
            // Returns early if the holder has died, or no longer holds this slot or this item in
            // it, when the delayed call fires.
            if (!this.Wields(by, slot)) return;
            Vec3d eye = by.Pos.XYZ.Add(0, by.LocalEyePos.Y, 0);
            Vec3f view = by.Pos.GetViewVector();
            Vec3d dir = new Vec3d(view.X, view.Y, view.Z).Normalize();
            float reach = this.hp.ThrustRange;
            Entity? target = null;
            double best = double.MaxValue;
            // The box reaches reach + 2 around the eye so that agents near the edge are still
            // considered; the tests below do the exact filtering.
            foreach (Entity e in this.api.World.GetEntitiesAround(eye, reach + 2f, reach + 2f, (Entity x) => x != by && x.Alive && x.IsInteractable && x is EntityAgent))
            {
                // Aims at 60% of the selection-box height, or at 0.6 when there is no box; a
                // 1.8-high box gives 1.08 above the feet.
                double chest = (e.SelectionBox?.Y2 ?? 1.0) * 0.6;
                Vec3d rel = e.Pos.XYZ.Add(0, chest, 0).SubCopy(eye);
                // ahead is the distance along the view direction; targets nearer than 0.3 or
                // farther than reach are skipped.
                double ahead = rel.X * dir.X + rel.Y * dir.Y + rel.Z * dir.Z;
                if (ahead < 0.3 || ahead > reach) continue;
                // perp is the distance from the target's aim point to the view ray.
                double px = rel.X - dir.X * ahead, py = rel.Y - dir.Y * ahead, pz = rel.Z - dir.Z * ahead;
                double perp = System.Math.Sqrt(px * px + py * py + pz * pz);
                // The allowed miss is half the box width (at least 0.3) plus 0.3, or 45% of the
                // aim height if that is larger. For a 0.6-wide, 1.8-high agent this gives max(0.6,
                // 0.486) = 0.6.
                double girth = System.Math.Max(0.3, (e.SelectionBox?.XSize ?? 0.6) / 2) + 0.3;
                // Keeps the nearest qualifying agent along the ray that has a clear line of sight
                // from the eye.
                if (perp > System.Math.Max(girth, chest * 0.45) || ahead >= best || !LHSight.Clear(this.api.World, eye, e)) continue;
                best = ahead;
                target = e;
            }
            if (target == null || !this.CanHit(by, target)) return;
            float dmg = this.hp.ThrustDamage * by.Stats.GetBlended("meleeWeaponsDamage");
            if (this.TooClose(by, target))
            {
                // With CloseMul at or below zero, a too-close thrust is cancelled and the player
                // is told; otherwise the damage is cut, for example 6 × 0.5 = 3.
                if (this.hp.CloseMul <= 0f) { this.TooCloseMsg(by); return; }
                dmg *= this.hp.CloseMul;
            }
            LHPierceSource src = new LHPierceSource
            {
                Source = by is EntityPlayer ? EnumDamageSource.Player : EnumDamageSource.Entity,
                SourceEntity = by,
                CauseEntity = by,
                Type = EnumDamageType.PiercingAttack,
                DamageTier = this.hp.ThrustTier,
                ArmorPierce = this.hp.ThrustPierce,
                KnockbackStrength = 0.6f,
            };
            bool hit = target.ReceiveDamage(src, dmg);
            // The strike sound plays whether or not the damage was accepted.
            this.api.World.PlaySoundAt(new AssetLocation("game:sounds/player/strike"), by, null, true, 32f, 1f);
            if (!hit) return;
            // Runs only for an accepted hit, with inThrust set so that no splash follows; finally
            // clears the flag even if the call throws.
            inThrust = true;
            try { this.OnAttackingWith(this.api.World, by, target, slot); } finally { inThrust = false; }
            if (target is EntityAgent agent) by.DidAttack(src, agent);
        }
        catch (System.Exception ex)
        {
            // Only the exception message is logged, so a failing delayed thrust does not escape
            // the callback.
            this.api.Logger.Warning("[lhinsignia] halberd thrust: {0}", ex.Message);
        }
    }

    private bool CanHit(EntityAgent by, Entity target)
    {
        return LHCombat.CanHit(this.api, by, target);
    }

    public override void OnAttackingWith(IWorldAccessor world, Entity byEntity, Entity attackedEntity, ItemSlot itemslot)
    {
        base.OnAttackingWith(world, byEntity, attackedEntity, itemslot);
        // Splash runs only on the server, only for an agent attacker, never while a splash or
        // thrust is running, and not when SplashMul is zero or below.
        if (world.Side != EnumAppSide.Server || inSplash || inThrust || this.hp.SplashMul <= 0f || byEntity is not EntityAgent by) return;
        inSplash = true;
        try
        {
            // Damage per splash target is attack power × meleeWeaponsDamage × SplashMul, for
            // example 5 × 1 × 0.6 = 3 before any close-range cut.
            float dmg = this.GetAttackPower(itemslot.Itemstack) * by.Stats.GetBlended("meleeWeaponsDamage") * this.hp.SplashMul;
            Vec3f view = by.Pos.GetViewVector();
            double fx = view.X, fz = view.Z;
            double fl = System.Math.Sqrt(fx * fx + fz * fz);
            // Uses only the horizontal facing, so looking almost straight up or down skips the
            // splash; this return still passes through finally, which clears inSplash.
            if (fl < 0.001) return;
            fx /= fl; fz /= fl;
            double cos = System.Math.Cos(this.hp.SplashArc * (float)System.Math.PI / 180f);
            // Searches a box SplashRadius + 1 wide and 3 tall; the main target is excluded so it
            // is not hit twice.
            foreach (Entity e in world.GetEntitiesAround(by.Pos.XYZ, this.hp.SplashRadius + 1f, 3f, (Entity x) => x != by && x != attackedEntity && x.Alive && x.IsInteractable && x is EntityAgent))
            {
                double dx = e.Pos.X - by.Pos.X, dz = e.Pos.Z - by.Pos.Z;
                double dist = System.Math.Sqrt(dx * dx + dz * dz);
                // Horizontal distance must lie between 0.2 and SplashRadius, and the cosine
                // between the facing and the target direction must be at least cos(SplashArc).
                if (dist > this.hp.SplashRadius || dist < 0.2 || (dx * fx + dz * fz) / dist < cos) continue;
                if (!this.CanHit(by, e)) continue;
                if (dist < this.hp.CloseRange && this.hp.CloseMul <= 0f) continue;
                if (!LHSight.Clear(world, LHSight.Eye(by), e)) continue;
                // Agents inside CloseRange take CloseMul of the splash damage; when CloseMul is
                // zero or below they were already skipped above.
                float sd = dmg * (dist < this.hp.CloseRange ? this.hp.CloseMul : 1f);
                e.ReceiveDamage(new DamageSource
                {
                    Source = by is EntityPlayer ? EnumDamageSource.Player : EnumDamageSource.Entity,
                    SourceEntity = by,
                    CauseEntity = by,
                    Type = EnumDamageType.SlashingAttack,
                    DamageTier = this.hp.SplashTier,
                    KnockbackStrength = 0.4f,
                }, sd);
            }
        }
        finally
        {
            inSplash = false;
        }
    }

    public override float GetDamageToEntity(float baseDamage, Entity entity, ItemStack itemStack, ref bool isCriticalHit)
    {
        float dmg = base.GetDamageToEntity(baseDamage, entity, itemStack, ref isCriticalHit);
        // The close-range cut applies only on the server and only to positive damage; the attacker
        // comes from FindAttacker using the target and the stack.
        if (dmg <= 0f || this.api.Side != EnumAppSide.Server || entity == null) return dmg;
        Entity? by = this.FindAttacker(entity, itemStack);
        if (by != null && this.TooClose(by, entity))
        {
            // With CloseMul at or below zero the player is warned, and damage is still multiplied
            // by CloseMul.
            if (this.hp.CloseMul <= 0f) this.TooCloseMsg(by);
            dmg *= this.hp.CloseMul;
        }
        return dmg;
    }

    private bool TooClose(Entity by, Entity target)
    {
        double dx = target.Pos.X - by.Pos.X, dz = target.Pos.Z - by.Pos.Z;
        // Compares squared horizontal distance with CloseRange squared to avoid a square root;
        // differences in height are ignored.
        return dx * dx + dz * dz < this.hp.CloseRange * this.hp.CloseRange;
    }

    private void TooCloseMsg(Entity by)
    {
        // Only server-side players get the message, in their own language.
        if (by is EntityPlayer ep && ep.Player is IServerPlayer sp)
        {
            sp.SendIngameError("lhtooclose", Lang.GetL(sp.LanguageCode, "lhinsignia:halberd-tooclose"));
        }
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, System.Text.StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        if (this.hp.SplashMul > 0f)
        {
            // Multipliers are shown as whole percentages: SplashMul 0.6 shows 60, and CloseMul 0.5
            // shows a 50 reduction.
            dsc.AppendLine(Lang.Get("lhinsignia:halberd-chop", (int)System.Math.Round(this.hp.SplashMul * 100f), this.hp.SplashRadius));
        }
        dsc.AppendLine(Lang.Get("lhinsignia:halberd-thrust", this.hp.ThrustDamage, this.hp.ThrustTier, (int)System.Math.Round(this.hp.ThrustPierce * 100f), this.hp.ThrustCooldown));
        if (this.hp.CloseRange > 0f)
        {
            dsc.AppendLine(this.hp.CloseMul <= 0f
                ? Lang.Get("lhinsignia:halberd-close-none", this.hp.CloseRange)
                : Lang.Get("lhinsignia:halberd-close", this.hp.CloseRange, (int)System.Math.Round((1f - this.hp.CloseMul) * 100f)));
        }
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }

    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
    {
        List<WorldInteraction> list = new List<WorldInteraction>
        {
            new WorldInteraction
            {
                ActionLangCode = "lhinsignia:heldhelp-halberd-thrust",
                MouseButton = EnumMouseButton.Right
            }
        };
        // The thrust hint comes first, then any base hints; a null base result adds nothing.
        list.AddRange(base.GetHeldInteractionHelp(inSlot) ?? System.Array.Empty<WorldInteraction>());
        return list.ToArray();
    }
}
