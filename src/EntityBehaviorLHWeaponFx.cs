/*
 * Adds server-side combat effects for players and for the entities they fight, as one behavior on
 * both sides of a hit. On the defending player, OnDamaged is chained to the health behavior's
 * damage hook. It runs parry, guard, shield blocking, accessory armor and arrow stopping in a
 * fixed order, each stage passing the damage it returns to the next. On the attacker, DidAttack
 * adds the on-hit effects: knockback scaling, knockout, bleeding, stuns, dagger poison and a stuck
 * weapon. ShieldDamaged may pin the defender to the attacker; OnGameTick keeps that pin alive and
 * PullHooked can turn it into a shield disarm. ShieldDamaged also rewrites the source's hit
 * position, and DidAttack restores it through two thread-static fields.
 */
using LHCore;
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace LHArmory;

public class EntityBehaviorLHWeaponFx : EntityBehavior
{
    /// <summary>
    /// Player attribute key holding an ElapsedMilliseconds timestamp; while it lies in the future,
    /// ShieldDamaged skips every shield the player holds.
    /// </summary>
    private const string HookKey = "lhShieldHookedUntil";

    /// <summary>
    /// Carries the source whose HitPosition ShieldDamaged overwrote, so the attacker's DidAttack
    /// can recognise the same object and put the position back. ThreadStatic gives each thread its
    /// own copy, so the handoff only works when both calls run on one thread.
    /// </summary>
    [ThreadStatic]
    private static DamageSource movedSource;

    [ThreadStatic]
    private static Vec3d movedHitPos;

    public const int PierceFullTier = 3;
    public const float PierceTierMul = 0.5f;
    public const string StuckKey = "lhweaponStuck";

    /// <summary>
    /// Pin state on the pinned player: who holds the pin and the ElapsedMilliseconds time at which
    /// it expires. A null pinnedBy means no pin.
    /// </summary>
    private Entity pinnedBy;
    private long pinUntil;
    private const string PinStat = "lhpinned";
    public EntityBehaviorLHWeaponFx(Entity entity) : base(entity) { }
    public override string PropertyName() => "lhweaponfx";

    public override void AfterInitialized(bool onFirstSpawn)
    {
        base.AfterInitialized(onFirstSpawn);
        // Only server-side players subscribe to damage, so OnDamaged and the shield, accessory and
        // arrow stages never run for other entities, while DidAttack still runs for any attacker
        // carrying this behavior.
        if (entity.Api.Side != EnumAppSide.Server || entity is not EntityPlayer)
        {
            return;
        }
        EntityBehaviorHealth health = entity.GetBehavior<EntityBehaviorHealth>();
        if (health != null)
        {
            health.onDamaged += OnDamaged;
        }
    }

    /// <summary>
    /// Players are read from the active hotbar slot, other agents from the right hand, and any
    /// other entity passes a null collectible to LHWeaponProps.Of.
    /// </summary>
    private static LHWeaponProps PropsOf(Entity attacker) => LHWeaponProps.Of((attacker is EntityPlayer ep ? ep.Player?.InventoryManager?.ActiveHotbarSlot : attacker is EntityAgent ag ? ag.RightHandItemSlot : null)?.Itemstack?.Collectible);

    /// <summary>
    /// Estimates how high above the target's feet a melee swing lands. It projects the target's
    /// horizontal offset onto the attacker's horizontal view direction to get a distance along the
    /// look ray, then takes the ray's height there. Example: eye at 1.5, view (0, -0.2, 0.98),
    /// target 2 blocks ahead gives along ≈ 2.04 and dy ≈ 1.09, which stays 1.09 after clamping to a
    /// target height of 1.8.
    /// </summary>
    internal static double MeleeHitHeight(Entity cause, Entity target)
    {
        double eye = (cause as EntityAgent)?.LocalEyePos.Y ?? 1.5;
        double sx = cause.Pos.X, sy = cause.Pos.Y + eye, sz = cause.Pos.Z;
        Vec3f v = cause.Pos.GetViewVector();
        double d = v.X * v.X + v.Z * v.Z;
        // A view almost straight up or down has no usable horizontal direction, so a fixed height
        // of 1.0 is returned.
        if (d < 1e-4)
        {
            return 1.0;
        }
        double along = ((target.Pos.X - sx) * v.X + (target.Pos.Z - sz) * v.Z) / d;
        double dy = sy + v.Y * along - target.Pos.Y;
        double hit = LHArmorPatches.TargetHeight(target);
        // A ray passing more than 0.5 above the target's height or 0.5 below its feet counts as a
        // miss of the body, and the result falls back to 55% of the target height; otherwise it is
        // clamped into [0, height].
        return dy > hit + 0.5 || dy < -0.5
            ? hit * 0.55
            : GameMath.Clamp(dy, 0.0, hit);
    }

    private static bool IsAttack(EnumDamageType t) => t is EnumDamageType.BluntAttack or EnumDamageType.SlashingAttack or EnumDamageType.PiercingAttack;

    private float OnDamaged(float damage, DamageSource src)
    {
        // Any positive damage wakes a knocked-out player first, before parry or shields can reduce
        // it.
        if (damage > 0f && LHKeys.IsKnockedOut(entity))
        {
            LHBridge.Wake?.Invoke(entity, true);
        }
        if (damage > 0f)
        {
            // TryParry returns a multiplier rather than a new amount; it is only consulted for
            // positive damage.
            damage *= LHParrySystem.TryParry(entity, src, damage);
        }
        damage = LHCleave.Guard(entity, damage, src);
        if (src != null && IsAttack(src.Type) && src.Source != EnumDamageSource.Internal && src.SourceEntity is EntityAgent cause)
        {
            // Source entity equal to the cause means a direct melee hit rather than a projectile.
            // Such a hit deals nothing when the attacker holds a no-attack shield or is shocked.
            if (src.SourceEntity == (src.GetCauseEntity() ?? src.SourceEntity))
            {
                if (LHHandRulesSystem.HoldsNoAttackShield(cause) || LHUnhorsedSystem.IsShocked(cause))
                {
                    return 0f;
                }
            }
        }
        // A direct hit against a player whose right-hand weapon has ExposedMul above 1 is
        // multiplied by it, before shields get a chance to absorb anything.
        if (src != null && IsAttack(src.Type) && src.Source != EnumDamageSource.Internal && entity is EntityAgent target && src.SourceEntity != null && src.SourceEntity == (src.GetCauseEntity() ?? src.SourceEntity) && LHWeaponProps.Of(target.RightHandItemSlot?.Itemstack?.Collectible) is LHWeaponProps exposedProps && exposedProps.ExposedMul > 1f)
        {
            damage *= exposedProps.ExposedMul;
        }
        // Shield first, then accessory armor, then arrow stopping; each stage sees the damage the
        // previous one left, and the last two are wrapped so a failure only logs and keeps the
        // incoming damage.
        damage = ShieldDamaged(damage, src);
        try
        {
            damage = AccessoryArmor(damage, src);
        }
        catch (Exception ex)
        {
            entity.Api.Logger.Warning("[lhinsignia] accessory armor: {0}", ex.Message);
        }
        try
        {
            damage = ArrowStop(damage, src);
        }
        catch (Exception ex)
        {
            entity.Api.Logger.Warning("[lhinsignia] arrow vs armor: {0}", ex.Message);
        }
        return damage;
    }

    private float AccessoryArmor(float damage, DamageSource src)
    {
        if (damage <= 0f || src?.SourceEntity == null || entity is not EntityPlayer pl || src.Source == EnumDamageSource.Internal || !IsAttack(src.Type))
        {
            return damage;
        }
        Entity cause = src.GetCauseEntity() ?? src.SourceEntity;
        // Projectiles are located by their actual height relative to the player, melee hits by the
        // estimated swing height. With no AccessoryArmor hook set, damage passes through
        // unchanged.
        double hy = src.SourceEntity != cause ? src.SourceEntity.Pos.Y - pl.Pos.Y : MeleeHitHeight(cause, pl);
        return LHArmoryHooks.AccessoryArmor?.Invoke(pl, damage, src, hy) ?? damage;
    }
    /// <summary>
    /// Only LHArrowProps arrows with HandlesArmor react to armor here. The armor tier at the
    /// arrow's height relative to the player decides it, and the result is written back onto the
    /// arrow entity.
    /// </summary>
    private float ArrowStop(float damage, DamageSource src)
    {
        if (damage <= 0f || src == null || entity is not EntityPlayer pl || src.Source == EnumDamageSource.Internal || !IsAttack(src.Type))
        {
            return damage;
        }
        if (src.SourceEntity is not EntityLHArrow arrow)
        {
            return damage;
        }
        LHArrowProps arrowProps = arrow.P;
        if (arrowProps == null || !arrowProps.HandlesArmor)
        {
            return damage;
        }
        int protection = LHArmorPatches.ArmorTierAt(pl, LHArmorPatches.ZoneSlot(pl, arrow.Pos.Y - pl.Pos.Y));
        // A negative tier is stored as 0, and any tier of 0 or more as at least 1. Example: tier 0
        // becomes 1 and tier 3 stays 3.
        arrow.ArmorZoneTier = protection < 0 ? 0 : Math.Max(1, protection);
        // Example: ArmorStopTier 2 against armor tier 3 stops the arrow and scales damage by
        // ArmorStopMul; an ArmorStopTier of 0 never stops.
        if (protection >= 0 && arrowProps.ArmorStopTier > 0 && protection >= arrowProps.ArmorStopTier)
        {
            arrow.ArmorStopped = true;
            damage *= arrowProps.ArmorStopMul;
        }
        return damage;
    }

    /// <summary>
    /// Halves once per protection tier above the full tier. Example: tier 5 with full tier 3 gives
    /// 0.5^2 = 0.25; tiers at or below 3 give 1.
    /// </summary>
    public static float PierceTierFactor(int protectionTier, int fullTier = PierceFullTier) => (float)Math.Pow(0.5, Math.Max(0, protectionTier - fullTier));

    /// <summary>
    /// Reads the item's "metal" variant: copper gives 1, any value ending in "bronze" gives 2, and
    /// everything else, including items with no such variant, gives PierceFullTier.
    /// </summary>
    public static int PierceFullTierOf(CollectibleObject item) => item?.Variant != null && item.Variant.TryGetValue("metal", out string metal) && metal != null
        ? metal == "copper" ? 1 : metal.EndsWith("bronze") ? 2 : PierceFullTier
        : PierceFullTier;

    /// <summary>
    /// Both the target and the pinning entity get the same -1 walkspeed modifier under one code, so
    /// EndPin can remove it from both. A running pin ends first, so an old holder is freed.
    /// </summary>
    private void StartPin(EntityPlayer target, Entity by, float seconds)
    {
        EndPin(notify: false);
        pinnedBy = by;
        pinUntil = entity.World.ElapsedMilliseconds + (long)(seconds * 1000f);
        target.Stats.Set("walkspeed", PinStat, -1f, false);
        (by as EntityAgent)?.Stats.Set("walkspeed", PinStat, -1f, false);
        if (target.Player is IServerPlayer pt)
        {
            pt.SendIngameError("lhpinned", Lang.GetL(pt.LanguageCode, "lhinsignia:weapon-shieldpin-msg"));
        }
        if ((by as EntityPlayer)?.Player is IServerPlayer pc)
        {
            pc.SendIngameError("lhpinok", Lang.GetL(pc.LanguageCode, "lhinsignia:weapon-shieldpin-ok"));
        }
    }

    /// <summary>
    /// Returns true only while this player is pinned by the same entity. On a DisarmChance roll the
    /// pin ends silently and the shield is flung away; otherwise the puller gets a failure message
    /// and a light block sound plays.
    /// </summary>
    public bool PullHooked(Entity by, LHWeaponProps p)
    {
        if (pinnedBy == by && entity.World.ElapsedMilliseconds < pinUntil && entity is EntityPlayer targetPl)
        {
            if (entity.World.Rand.NextDouble() < p.DisarmChance)
            {
                EndPin(notify: false);
                TryDisarmShield(targetPl, by, p.DisarmDistance);
            }
            else
            {
                if ((by as EntityPlayer)?.Player is IServerPlayer p2)
                {
                    p2.SendIngameError("lhpullfail", Lang.GetL(p2.LanguageCode, "lhinsignia:weapon-shieldpull-fail"));
                }
                entity.World.PlaySoundAt(new AssetLocation("game:sounds/held/shieldblock-wood-light"), targetPl, null, true, 32f);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clears the walkspeed modifier from both sides and resets the state. It is a no-op when no
    /// pin is active, so repeated calls are harmless.
    /// </summary>
    private void EndPin(bool notify)
    {
        if (pinnedBy == null)
        {
            return;
        }
        (pinnedBy as EntityAgent)?.Stats.Remove("walkspeed", PinStat);
        pinnedBy = null;
        pinUntil = 0L;
        (entity as EntityAgent)?.Stats.Remove("walkspeed", PinStat);
        if (notify && (entity as EntityPlayer)?.Player is IServerPlayer p)
        {
            p.SendIngameError("lhpinfree", Lang.GetL(p.LanguageCode, "lhinsignia:weapon-shieldpin-free"));
        }
    }

    public override void OnGameTick(float deltaTime)
    {
        // Runs every tick but does work only while a pin is active on a server-side player.
        if (pinnedBy == null || entity.Api.Side != EnumAppSide.Server || entity is not EntityPlayer pl)
        {
            return;
        }
        try
        {
            // The pin survives only while it has not expired and both entities are alive. The
            // branch below adds that the player still holds a shield, the holder's weapon still
            // has ShieldDisarm, the holder is not sneaking and is within 6 blocks (36 squared).
            bool ok = entity.World.ElapsedMilliseconds < pinUntil && pl.Alive && pinnedBy.Alive;
            if (ok)
            {
                bool shieldUp = false;
                ItemSlot[] slots =
                [
                    pl.LeftHandItemSlot,
                    pl.RightHandItemSlot
                ];
                foreach (ItemSlot s in slots)
                {
                    if (s?.Itemstack?.ItemAttributes?["shield"].Exists == true)
                    {
                        shieldUp = true;
                    }
                }
                EntityAgent heldBy = pinnedBy as EntityAgent;
                LHWeaponProps clinchP = heldBy != null ? PropsOf(heldBy) : null;
                // A holder that is not an agent has no controls, so it is treated as sneaking,
                // which ends the pin.
                bool holderSneaks = heldBy == null || heldBy.ServerControls?.Sneak == true;
                ok = shieldUp && clinchP != null && clinchP.ShieldDisarm > 0f && !holderSneaks && pinnedBy.Pos.SquareDistanceTo(pl.Pos) <= 36f;
            }
            if (!ok)
            {
                EndPin(notify: true);
            }
        }
        catch (Exception ex)
        {
            // Any failure releases the pin without a message, so neither entity stays slowed.
            EndPin(notify: false);
            entity.Api.Logger.Warning("[lhinsignia] pin: {0}", ex.Message);
        }
    }

    public override void OnEntityDespawn(EntityDespawnData despawn)
    {
        EndPin(notify: false);
        base.OnEntityDespawn(despawn);
    }
    /// <summary>
    /// Checks the left hand before the right and takes only the first shield found, removing the
    /// whole stack.
    /// </summary>
    private void TryDisarmShield(EntityPlayer target, Entity attacker, float distance)
    {
        ItemSlot shieldSlot = null;
        ItemSlot[] slots =
        [
            target.LeftHandItemSlot,
            target.RightHandItemSlot
        ];
        foreach (ItemSlot s in slots)
        {
            if (s != null)
            {
                if (s.Itemstack?.ItemAttributes?["shield"].Exists == true)
                {
                    shieldSlot = s;
                    break;
                }
            }
        }
        if (shieldSlot == null)
        {
            return;
        }
        ItemStack stack = shieldSlot.TakeOutWhole();
        shieldSlot.MarkDirty();
        if (stack == null)
        {
            return;
        }
        (target.Player as IServerPlayer)?.InventoryManager?.BroadcastHotbarSlot();
        // ShieldAnimGuard.StopRaise runs right after the slot is emptied and the hotbar broadcast.
        ShieldAnimGuard.StopRaise(target);
        double dx = target.Pos.X - attacker.Pos.X;
        double dz = target.Pos.Z - attacker.Pos.Z;
        double h = Math.Sqrt(dx * dx + dz * dz);
        // When attacker and target stand on the same spot there is no push direction, so the
        // target's yaw is used instead.
        if (h < 0.001)
        {
            dx = Math.Sin(target.Pos.Yaw);
            dz = Math.Cos(target.Pos.Yaw);
            h = 1.0;
        }
        dx /= h;
        dz /= h;
        // Horizontal speed is distance/36 along the push direction with a fixed 0.2 upward.
        // Example: distance 6 gives 0.1667 per axis unit.
        double k = distance / 36.0;
        Vec3d motion = new(dx * k, 0.2, dz * k);
        // Spawned 0.7 ahead of the target in the push direction and 1.1 up. The dropped shield is
        // tagged with the target's player UID, and the motion is set again on the spawned entity.
        Entity item = entity.World.SpawnItemEntity(stack, target.Pos.XYZ.Add(dx * 0.7, 1.1, dz * 0.7), motion);
        if (item != null)
        {
            item.WatchedAttributes.SetString("byPlayerUid", target.PlayerUID);
            item.Pos.Motion.Set(motion.X, motion.Y, motion.Z);
        }
        entity.World.PlaySoundAt(new AssetLocation("game:sounds/held/shieldblock-wood-heavy"), target, null, true, 32f);
        if (target.Player is IServerPlayer pt)
        {
            pt.SendIngameError("lhdisarm", Lang.GetL(pt.LanguageCode, "lhinsignia:weapon-shielddisarm-msg"));
        }
        if ((attacker as EntityPlayer)?.Player is IServerPlayer pa)
        {
            pa.SendIngameError("lhdisarmok", Lang.GetL(pa.LanguageCode, "lhinsignia:weapon-shielddisarm-ok"));
        }
    }
    private float ShieldDamaged(float damage, DamageSource src)
    {
        try
        {
            // Only attack damage from a real entity against a player passes; zero or negative
            // damage is returned untouched.
            if (src?.SourceEntity == null || entity is not EntityPlayer pl || !IsAttack(src.Type) || src.Source == EnumDamageSource.Internal || damage <= 0f)
            {
                return damage;
            }
            IWorldAccessor world = entity.World;
            long now = world.ElapsedMilliseconds;
            Entity cause = src.GetCauseEntity() ?? src.SourceEntity;
            Entity projectile = src.SourceEntity;
            bool isArrow;
            // A source entity other than the cause is a projectile. A self-caused source also
            // counts as one when its properties carry isProjectile.
            if (projectile == cause)
            {
                isArrow = projectile.Properties?.Attributes?["isProjectile"].AsBool() == true;
            }
            else
            {
                isArrow = true;
            }
            ItemSlot[] slots =
            [
                pl.LeftHandItemSlot,
                pl.RightHandItemSlot
            ];
            bool shielded = false;
            foreach (ItemSlot sc in slots)
            {
                if (sc?.Itemstack?.ItemAttributes?["shield"].Exists == true)
                {
                    shielded = true;
                }
            }
            if (!shielded)
            {
                return damage;
            }
            // A running hook disables every shield for this hit, though pinning, the hit-position
            // rewrite and arrow stopping below still run.
            bool blocked = pl.Attributes.GetLong(HookKey) > now;
            LHWeaponProps sP = isArrow ? LHWeaponProps.Of((projectile as EntityProjectileBase)?.ProjectileStack?.Collectible) : PropsOf(cause);
            // A melee weapon with ShieldDisarm rolls to pin the player. No new pin starts while
            // the same attacker's pin is still running or the shield is hooked.
            if (!isArrow && sP != null && sP.ShieldDisarm > 0f && (pinnedBy != cause || now >= pinUntil) && !blocked && world.Rand.NextDouble() < sP.ShieldDisarm)
            {
                StartPin(pl, cause, sP.PinSeconds);
            }
            double fx, fy, fz;
            bool ceiling;
            // Arrows come from the reverse of their velocity, or from the shooter's position if
            // they are nearly still. They count as overhead when vertical travel exceeds 1.2 times
            // horizontal.
            if (isArrow)
            {
                Vec3d vel = projectile.Pos.Motion;
                if (vel.LengthSq() > 1e-06)
                {
                    fx = -vel.X;
                    fy = -vel.Y;
                    fz = -vel.Z;
                }
                else
                {
                    fx = cause.Pos.X - pl.Pos.X;
                    fy = cause.Pos.Y - pl.Pos.Y;
                    fz = cause.Pos.Z - pl.Pos.Z;
                }
                ceiling = Math.Sqrt(fx * fx + fz * fz) * 1.2 < Math.Abs(fy);
            }
            else
            {
                // Melee direction runs from attacker eye to defender eye; it counts as overhead
                // when its elevation angle exceeds 65 degrees.
                double atkEye = (cause as EntityAgent)?.LocalEyePos.Y ?? 0.0;
                fx = cause.Pos.X - pl.Pos.X;
                fy = cause.Pos.Y + atkEye - (pl.Pos.Y + pl.LocalEyePos.Y);
                fz = cause.Pos.Z - pl.Pos.Z;
                ceiling = Math.Abs(Math.Atan2(fy, Math.Sqrt(fx * fx + fz * fz))) > 65f * GameMath.DEG2RAD;
            }
            double blockYaw = Math.Atan2(fx, fz);
            double blockPitch = Math.Atan2(fy, Math.Sqrt(fx * fx + fz * fz));
            double hitY = isArrow ? projectile.Pos.Y - pl.Pos.Y : MeleeHitHeight(cause, pl);
            // Sneaking without aiming selects the "active" shield values; everything else is
            // "passive".
            string mode = pl.Controls.Sneak && pl.Attributes.GetInt("aiming") != 1 ? "active" : "passive";
            IServerPlayer sp = pl.Player as IServerPlayer;
            // Index 0 is the left hand and 1 the right, which the L/R block packet relies on.
            for (int i = 0; i < slots.Length; i++)
            {
                ItemSlot slot = slots[i];
                JsonObject shield = slot?.Itemstack?.ItemAttributes?["shield"];
                if (shield == null || !shield.Exists || blocked)
                {
                    continue;
                }

                JsonObject cfg = slot.Itemstack.ItemAttributes["lhshield"];
                // Sector is configured in degrees, default 60, which is about 1.047 radians either
                // side of facing.
                double sector = cfg["sector"].AsFloat(60f) * GameMath.DEG2RAD;
                double minHitY = cfg["minHitY"].AsFloat(-10f) * LHArmorPatches.HeightScale(pl);
                float chance;
                float pierce;
                // Projectile-specific chance and absorption are used only when the shield defines
                // a projectile chance for the current mode; absorption defaults to 2 either way.
                if (isArrow && shield["protectionChance"][mode + "-projectile"].Exists)
                {
                    chance = shield["protectionChance"][mode + "-projectile"].AsFloat();
                    pierce = shield["projectileDamageAbsorption"].AsFloat(2f);
                }
                else
                {
                    chance = shield["protectionChance"][mode].AsFloat();
                    pierce = shield["damageAbsorption"].AsFloat(2f);
                }
                // Overhead attacks are covered when π minus the player's pitch is within 30
                // degrees of the attack pitch. Other attacks are covered when the attack's yaw
                // lies within the sector of the player's yaw.
                bool cover = ceiling
                    ? Math.Abs(GameMath.AngleRadDistance((float)Math.PI - pl.Pos.Pitch, (float)blockPitch)) < 30f * GameMath.DEG2RAD
                    : Math.Abs(GameMath.AngleRadDistance(pl.Pos.Yaw, (float)blockYaw)) < sector;
                if (!cover || hitY < minHitY)
                {
                    continue;
                }

                float was = damage;
                bool absorbed = world.Rand.NextDouble() < chance;
                // The larger of the weapon's and the pierce source's ShieldPierce, clamped to [0,
                // 1]. Example: damage 5, absorption 2, pierce 0.25 leaves 5 - 1.5 = 3.5.
                float pierceFrac = GameMath.Clamp(Math.Max(sP != null ? sP.ShieldPierce : 0f, (src as LHPierceSource)?.ShieldPierce ?? 0f), 0f, 1f);
                if (absorbed)
                {
                    damage = Math.Max(0f, damage - pierce * (1f - pierceFrac));
                }
                // A full block needs an absorbed hit in active mode with fullBlockActive set and
                // zero pierce.
                if (absorbed && mode == "active" && cfg["fullBlockActive"].AsBool() && pierceFrac <= 0f)
                {
                    damage = 0f;
                }
                sp?.SendMessage(GlobalConstants.DamageLogChatGroup, Lang.GetL(sp.LanguageCode, "absorbed-damageamount-of-total-damageamount-blocked-by-shield-in-mode", Math.Round(was - damage, 2), Math.Round(was, 2), mode), EnumChatType.Notification);
                // The damage log, sound and wear below apply to every covering shield, absorbed or
                // not; the heavy sound is chosen when pre-block damage exceeds 6.
                string sound = "blockSound" + (was > 6f ? "Heavy" : "Light");
                AssetLocation loc = AssetLocation.Create(shield[sound].AsString("held/shieldblock-wood-light"), slot.Itemstack.Collectible.Code.Domain).WithPathPrefixOnce("sounds/").WithPathAppendixOnce(".ogg");
                world.PlaySoundAt(loc, pl, null, true, 32f);
                if (absorbed && world.Api is ICoreServerAPI sapi)
                {
                    sapi.Network.BroadcastEntityPacket(pl.EntityId, 200, SerializerUtil.Serialize("shieldBlock" + (i == 0 ? "L" : "R")));
                }

                // One point of wear per covered hit, plus the rounded ShieldWear when absorbed,
                // plus ShieldBreak times max durability rounded up. Example: 400 durability and
                // ShieldBreak 0.1 add 40.
                int wear = 1 + (absorbed && sP != null ? (int)Math.Round(sP.ShieldWear) : 0);
                if (sP != null && sP.ShieldBreak > 0f)
                {
                    wear += (int)Math.Ceiling(slot.Itemstack.Collectible.GetMaxDurability(slot.Itemstack) * sP.ShieldBreak);
                }
                // The hook timestamp only affects later hits, since blocked was read before the
                // loop; the second shield is still tried in this call.
                if (sP != null && sP.ShieldHook > 0f)
                {
                    pl.Attributes.SetLong(HookKey, now + (long)(sP.ShieldHook * 1000f));
                    sp?.SendIngameError("lhshieldhook", Lang.GetL(sp.LanguageCode, "lhinsignia:weapon-shieldhook-msg"));
                }
                slot.Itemstack.Collectible.DamageItem(world, projectile, slot, wear, true);
                slot.MarkDirty();
                // Once damage reaches zero the other hand's shield is not tried.
                if (damage <= 0f)
                {
                    break;
                }
            }
            // The original hit position is stashed and replaced with a unit vector from the
            // player's yaw plus π; the attacker's DidAttack restores it when it receives this same
            // source object.
            movedSource = src;
            movedHitPos = src.HitPosition;
            double ya = pl.Pos.Yaw + Math.PI;
            src.HitPosition = new Vec3d(Math.Sin(ya), 0.0, Math.Cos(ya));
            if (isArrow)
            {
                // Arrows that reach a shielded player are stopped dead whether or not a shield
                // covered them.
                projectile.Pos.Motion.Set(0.0, 0.0, 0.0);
            }
        }
        catch (Exception ex)
        {
            entity.Api.Logger.Warning("[lhinsignia] shield: {0}", ex.Message);
        }
        return damage;
    }

    /// <summary>
    /// Returns the third dash-separated part of the armor code at the melee hit zone, for example
    /// "b" from "armor-a-b-c". It returns null for non-players, a character inventory of 14 slots
    /// or fewer, an empty slot, non-armor items or broken armor.
    /// </summary>
    internal static string ArmorAt(Entity cause, Entity target)
    {
        if (target is not EntityPlayer pl)
        {
            return null;
        }
        IInventory inv = pl.Player?.InventoryManager?.GetOwnInventory("character");
        if (inv == null || inv.Count <= 14)
        {
            return null;
        }
        ItemSlot piece = inv[LHArmorPatches.ZoneSlot(target, MeleeHitHeight(cause, target))];
        if (piece?.Itemstack == null)
        {
            return null;
        }
        IWearableStatsSupplier wearable = piece.Itemstack.Collectible.GetCollectibleInterface<IWearableStatsSupplier>();
        if (wearable == null || !wearable.IsArmorType(piece) || piece.Itemstack.Collectible.GetRemainingDurability(piece.Itemstack) <= 0)
        {
            return null;
        }
        string[] parts = piece.Itemstack.Collectible.Code.Path.Split('-');
        return parts.Length < 3 || parts[0] != "armor" ? null : parts[2];
    }
    /// <summary>
    /// No allow list, a non-player, no armor or broken armor all let bleeding through. Otherwise
    /// the armor's third code part must appear in the allow list. Unlike ArmorAt, the swing height
    /// comes from this behavior's own entity.
    /// </summary>
    private bool ArmorLetsBleed(Entity target, string[] allow)
    {
        if (allow == null || target is not EntityPlayer pl)
        {
            return true;
        }
        IInventory inv = pl.Player?.InventoryManager?.GetOwnInventory("character");
        if (inv == null || inv.Count <= 14)
        {
            return true;
        }
        ItemSlot piece = inv[LHArmorPatches.ZoneSlot(target, MeleeHitHeight(entity, target))];
        if (piece?.Itemstack == null)
        {
            return true;
        }
        IWearableStatsSupplier wearable = piece.Itemstack.Collectible.GetCollectibleInterface<IWearableStatsSupplier>();
        if (wearable == null || !wearable.IsArmorType(piece) || piece.Itemstack.Collectible.GetRemainingDurability(piece.Itemstack) <= 0)
        {
            return true;
        }
        string[] parts = piece.Itemstack.Collectible.Code.Path.Split('-');
        return parts.Length >= 3 && parts[0] == "armor" && Array.IndexOf(allow, parts[2]) >= 0;
    }

    /// <summary>
    /// Runs on the attacker after a hit, server side only.
    /// </summary>
    public override void DidAttack(DamageSource source, EntityAgent targetEntity, ref EnumHandling handled)
    {
        if (entity.Api.Side != EnumAppSide.Server || targetEntity == null)
        {
            return;
        }
        if (movedSource == source)
        {
            // Puts back the hit position ShieldDamaged replaced and clears the stash, so later
            // sources are not matched against a stale object.
            source.HitPosition = movedHitPos;
            movedSource = null;
            movedHitPos = null;
        }
        try
        {
            LHBridge.MeleeHit?.Invoke(entity as EntityAgent, targetEntity, source);
        }
        catch (Exception ex)
        {
            entity.Api.Logger.Warning("[lhinsignia] verva on DidAttack: {0}", ex.Message);
        }
        if (entity is EntityAgent self && source != null && source.Source != EnumDamageSource.Internal && source.SourceEntity == entity && IsAttack(source.Type))
        {
            ItemSlot rhs = self.RightHandItemSlot;
            // Dagger poison only applies to direct melee hits made by this entity with the dagger
            // in its right hand.
            if (rhs != null && rhs.Itemstack?.Collectible is ItemLHDagger dagger)
            {
                try
                {
                    dagger.PoisonOnHit(entity.World, self, targetEntity, rhs);
                }
                catch (Exception ex)
                {
                    entity.Api.Logger.Warning("[lhinsignia] dagger poison: {0}", ex.Message);
                }
            }
        }
        LHWeaponProps p = PropsOf(entity);
        if (p == null)
        {
            return;
        }
        // Scales the target's stored knockback direction. Vertical is capped at a factor of 2, so
        // Knockback 3 triples X and Z but only doubles Y. Values within 0.01 of 1 are skipped.
        if (Math.Abs(p.Knockback - 1f) > 0.01f)
        {
            SyncedTreeAttribute w = targetEntity.WatchedAttributes;
            w.SetDouble("kbdirX", w.GetDouble("kbdirX") * p.Knockback);
            w.SetDouble("kbdirY", w.GetDouble("kbdirY") * Math.Min(p.Knockback, 2f));
            w.SetDouble("kbdirZ", w.GetDouble("kbdirZ") * p.Knockback);
        }
        // With KnockoutHeadOnly, only swings landing in the head zone can knock out.
        if (p.KnockoutChance > 0f && (!p.KnockoutHeadOnly || LHArmorPatches.ZoneSlot(targetEntity, MeleeHitHeight(entity, targetEntity)) == (int)EnumCharacterDressType.ArmorHead))
        {
            LHWeaponKnockout.TryKnockOut(entity, targetEntity, p.KnockoutChance, p.KnockoutMin, p.KnockoutMax);
        }
        // A piercing-attack LHPierceSource uses the thrust allow list, falling back to BleedArmor
        // when that is null.
        string[] allow = (source is LHPierceSource && source.Type == EnumDamageType.PiercingAttack ? p.BleedArmorThrust : null) ?? p.BleedArmor;
        float chance = p.BleedChance;
        // A per-zone chance for the armor struck replaces the base BleedChance.
        if (p.BleedArmorChance.Count > 0)
        {
            string zone = ArmorAt(entity, targetEntity);
            if (zone != null && p.BleedArmorChance.TryGetValue(zone, out float zc))
            {
                chance = zc;
            }
        }
        if (p.BleedDamage > 0f)
        {
            bool noBleed = source is LHPierceSource psrc && psrc.NoBleed;
            // NoBleed pierce sources, dead or mechanical targets and blocking armor skip bleeding;
            // a chance of 1 or more skips the roll.
            if (!noBleed && targetEntity.Alive && !LHArrowProps.IsMechanical(targetEntity) && ArmorLetsBleed(targetEntity, allow) && (chance >= 1f || entity.World.Rand.NextDouble() < chance))
            {
                EntityBehaviorHealth bhp = targetEntity.GetBehavior<EntityBehaviorHealth>();
                bool alreadyBleeding = false;
                if (bhp != null)
                {
                    foreach (DamageOverTimeEffect active in bhp.ActiveDoTEffects)
                    {
                        if (active.EffectType == EnumDamageOverTimeEffectType.Bleeding && active.TicksLeft > 0)
                        {
                            alreadyBleeding = true;
                        }
                    }
                }
                // An active bleed is never stacked or refreshed; a new one starts only once the
                // old one has run out.
                if (bhp != null && !alreadyBleeding)
                {
                    // One tick per second, rounded, at least 1. Example: 4.6 seconds gives 5
                    // ticks.
                    int ticks = Math.Max(1, (int)Math.Round(p.BleedSeconds));
                    bool crit = p.BleedCritChance > 0f && p.BleedCritMul > 1f && entity.World.Rand.NextDouble() < p.BleedCritChance;
                    float damage = p.BleedDamage * (crit ? p.BleedCritMul : 1f);
                    bhp.ApplyDoTEffect(EnumDamageSource.Internal, EnumDamageType.Injury, 0, damage, TimeSpan.FromSeconds(p.BleedSeconds), ticks, EnumDamageOverTimeEffectType.Bleeding);
                    if (targetEntity is EntityPlayer tgtp && tgtp.Player is IServerPlayer sp)
                    {
                        sp.SendIngameError("lhbleed", Lang.GetL(sp.LanguageCode, crit ? "lhinsignia:weapon-bleed-crit-msg" : "lhinsignia:arrow-bleed-msg"));
                    }
                    if (crit && entity is EntityPlayer atkp && atkp.Player is IServerPlayer atk)
                    {
                        atk.SendIngameError("lhbleedcrit", Lang.GetL(atk.LanguageCode, "lhinsignia:weapon-bleed-crit-hit"));
                    }
                }
            }
        }
        bool mounted = (entity as EntityAgent)?.MountedOn != null;
        // StunMountedOnly requires the attacker itself to be mounted, not the target.
        if (p.StunSeconds > 0f && targetEntity.Stats != null && (!p.StunMountedOnly || mounted))
        {
            LHCore.LHStats.SetFor(entity.Api, targetEntity, "walkspeed", "lhstun", p.StunWalk, p.StunSeconds);
            if (p.StunMountedOnly && targetEntity is EntityPlayer mtp && mtp.Player is IServerPlayer mtps)
            {
                mtps.SendIngameError("lhstun", Lang.GetL(mtps.LanguageCode, "lhinsignia:weapon-mountedstun-msg"));
            }
        }
        // The head stun uses the same head zone test as the head-only knockout.
        if (p.HeadStunSeconds > 0f && targetEntity.Stats != null && LHArmorPatches.ZoneSlot(targetEntity, MeleeHitHeight(entity, targetEntity)) == (int)EnumCharacterDressType.ArmorHead)
        {
            LHCore.LHStats.SetFor(entity.Api, targetEntity, "walkspeed", "lhheadstun", p.HeadStunWalk, p.HeadStunSeconds);
            if (targetEntity is EntityPlayer hsp && hsp.Player is IServerPlayer hsps)
            {
                hsps.SendIngameError("lhheadstun", Lang.GetL(hsps.LanguageCode, "lhinsignia:weapon-headstun-msg"));
            }
            if (entity is EntityPlayer hap && hap.Player is IServerPlayer haps)
            {
                haps.SendIngameError("lhheadstunok", Lang.GetL(haps.LanguageCode, "lhinsignia:weapon-headstun-ok"));
            }
        }
        if (p.StuckChance <= 0f)
        {
            return;
        }
        // The stuck penalty falls on the attacker: a synced flag and a -0.6 walkspeed modifier,
        // both cleared by a callback after StuckSeconds.
        if (entity is EntityAgent wielder && entity.World.Rand.NextDouble() < p.StuckChance)
        {
            wielder.WatchedAttributes.SetBool(StuckKey, true);
            wielder.Stats.Set("walkspeed", "lhstuck", -0.6f, false);
            entity.Api.Event.RegisterCallback(delegate
            {
                wielder.WatchedAttributes.SetBool(StuckKey, false);
                wielder.Stats.Remove("walkspeed", "lhstuck");
            }, (int)(p.StuckSeconds * 1000f));
            if (entity is EntityPlayer sp2 && sp2.Player is IServerPlayer sps2)
            {
                sps2.SendIngameError("lhstuck", Lang.GetL(sps2.LanguageCode, "lhinsignia:weapon-stuck-msg"));
            }
        }
    }
}
