/*
 * Gives the warhammer a right-click poke that checks readiness, stores cooldown and start times in
 * the attacker's Attributes and starts the poke animation on both sides. Only the server schedules
 * DoPoke after PokeDelay. DoPoke takes the nearest living, interactable agent lying close to the
 * look ray within range and in clear sight, damages it and may push it. For 860 ms after the start
 * time the held idle and use poses are withheld so they do not play over the poke.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace LHArmory;

public class ItemLHWarhammer : ItemLHWeapon
{
    #region pose
    private const string PokeReadyKey = "lhpokeReadyAt", PokeStartKey = "lhpokeStartAt";
    private const long PokeMs = 860;
    static readonly string[] HoldPoses = { "lhwarhammer-idle", "lhwarhammer-walk", "lhwarhammer-run" };
    /// <summary>
    /// The -100000 default keeps an entity that never poked out of the [0, 860) ms window.
    /// </summary>
    private bool Poking(Entity e) => e != null && api != null &&
        api.World.ElapsedMilliseconds - e.Attributes.GetLong(PokeStartKey, -100000) is >= 0 and < PokeMs;
    public override string GetHeldTpIdleAnimation(ItemSlot activeHotbarSlot, Entity forEntity, EnumHand hand)
    {
        if (hand == EnumHand.Right && Poking(forEntity)) return null;
        return base.GetHeldTpIdleAnimation(activeHotbarSlot, forEntity, hand);
    }
    public override string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity forEntity)
    {
        if (Poking(forEntity)) return null;
        var idle = base.GetHeldTpIdleAnimation(activeHotbarSlot, forEntity, EnumHand.Right);
        // Only the listed poses get a hold variant, so "lhwarhammer-walk" becomes
        // "lhwarhammer-walk-hold".
        if (idle == null || Array.IndexOf(HoldPoses, idle) < 0) return null;
        return idle + "-hold";
    }
    #endregion pose

    LHWarhammerProps hp;

    /// <summary>
    /// Motion per block of push distance, also reused as the minimum distance along the ray: a 1.5
    /// block push gives 0.3 horizontal motion.
    /// </summary>
    const double KbPerBlock = 0.2;

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        hp = LHWarhammerProps.From(this);
    }

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        if (LHStandYield.Yield(byEntity, entitySel)) return;
        if (!firstEvent) return;
        // Set before the refusals below, so a blocked press still does not fall through to the
        // default action.
        handling = EnumHandHandling.PreventDefaultAction;
        if (byEntity == null) return;
        if (Props?.TwoHanded == true && byEntity.LeftHandItemSlot?.Empty == false)
        {
            (api as ICoreClientAPI)?.TriggerIngameError(this, "lhtwohanded", Lang.Get("lhinsignia:weapon-twohanded-error"));
            return;
        }
        if (LHCombat.CannotStrike(byEntity)) return;
        if (byEntity.WatchedAttributes.GetBool(EntityBehaviorLHWeaponFx.StuckKey)) return;
        if ((byEntity.AnimManager as PlayerAnimationManager)?.IsHeldHitActive(0.95f) == true) return;
        long now = api.World.ElapsedMilliseconds;
        if (LHCooldown.Blocked(api, this, byEntity.Attributes.GetLong(PokeReadyKey), now)) return;
        // Cooldown counts from the press: 0.9 s makes the next poke ready at now + 900 ms.
        byEntity.Attributes.SetLong(PokeReadyKey, now + (long)(hp.PokeCooldown * 1000f));
        byEntity.Attributes.SetLong(PokeStartKey, now);
        if (api.Side == EnumAppSide.Client) LHWeapon.StartExtra(byEntity, hp.PokeAnimation);
        else byEntity.AnimManager.StartAnimation(hp.PokeAnimation);
        // Damage is server-only and delayed, 430 ms by default, with attacker and slot captured
        // for the callback.
        if (api.Side == EnumAppSide.Server)
            api.Event.RegisterCallback(_ => DoPoke(byEntity, slot), (int)(hp.PokeDelay * 1000));
    }

    public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
    {
        // Returning false ends the hold at once, since the poke needs no holding.
        return false;
    }

    private void DoPoke(EntityAgent by, ItemSlot slot)
    {
        try
        {
            // Rechecked at callback time, so a dead attacker or a swapped item cancels the poke.
            if (!Wields(by, slot)) return;
            var eye = by.Pos.XYZ.Add(0, by.LocalEyePos.Y, 0);
            var look = by.Pos.GetViewVector();
            var dir = new Vec3d(look.X, look.Y, look.Z).Normalize();
            // ближайшая видимая цель вдоль линии взгляда
            float range = hp.PokeRange;
            Entity hit = null;
            double best = double.MaxValue;
            foreach (var c in api.World.GetEntitiesAround(eye, range + 2, range + 2,
                c => c != by && c.Alive && c.IsInteractable && c is EntityAgent))
            {
                var box = c.SelectionBox;
                // The aim point is 60% of the selection box height above the entity's position,
                // and along is its projection on the unit look vector.
                var rel = c.Pos.XYZ.Add(0, (box?.Y2 ?? 1.0) * 0.6, 0).SubCopy(eye);
                double along = rel.X * dir.X + rel.Y * dir.Y + rel.Z * dir.Z;
                if (along < KbPerBlock || along > range) continue;
                // The perpendicular offset from the ray gives the miss distance.
                double px = rel.X - dir.X * along, py = rel.Y - dir.Y * along, pz = rel.Z - dir.Z * along;
                double dist = Math.Sqrt(px * px + py * py + pz * pz);
                // Tolerance is the larger of half the width (at least 0.3) plus 0.3, and 45% of
                // the height: width 0.6 and height 1.8 give max(0.6, 0.81) = 0.81.
                double ent = Math.Max(0.3, (box?.XSize ?? 0.6) / 2) + 0.3;
                if (dist > Math.Max(ent, (box?.Y2 ?? 1.0) * 0.45)) continue;
                if (along >= best) continue;
                // Sight is checked only for candidates nearer than the current best.
                if (!LHSight.Clear(api.World, eye, c)) continue;
                best = along; hit = c;
            }
            if (hit == null || !CanHit(by, hit)) return;
            var ps = new LHPierceSource
            {
                Source = by is EntityPlayer ? EnumDamageSource.Player : EnumDamageSource.Entity,
                SourceEntity = by, CauseEntity = by, Type = EnumDamageType.BluntAttack, DamageTier = hp.PokeTier,
                ArmorPierce = hp.PokePierce, KnockbackStrength = 0
            };
            // Example: 1.5 base with a blended stat of 1.2 deals 1.8.
            float dmg = hp.PokeDamage * by.Stats.GetBlended("meleeWeaponsDamage");
            bool dealt = hit.ReceiveDamage(ps, dmg);
            // The sound plays even when the damage is refused.
            api.World.PlaySoundAt(new AssetLocation("game:sounds/player/strike"), by, null, true, 32);
            if (!dealt || hit is not EntityAgent target) return;
            if (LHArmorPatches.ZoneSlot(target, EntityBehaviorLHWeaponFx.MeleeHitHeight(by, target)) <= hp.PokePushMinZone
                && api.World.Rand.NextDouble() < hp.PokePushChance) Push(target, dir);
        }
        catch (Exception e) { api.Logger.Warning("[lhinsignia] молот, тычок: {0}", e.Message); }
    }

    // тычок отталкивает цель по горизонтали
    private void Push(EntityAgent target, Vec3d dir)
    {
        double dx = dir.X, dz = dir.Z;
        double hlen = Math.Sqrt(dx * dx + dz * dz);
        // A straight up or down look has no horizontal part, so non-players then get only the 0.12
        // upward motion.
        if (hlen > 1e-3) { dx /= hlen; dz /= hlen; } else { dx = 0; dz = 0; }
        if (target is EntityPlayer player) LHShoveSystem.Shove(player, dx, dz, hp.PokePushDistance, 300, 0.06f);
        else target.Pos.Motion.Add(dx * hp.PokePushDistance * KbPerBlock, 0.12, dz * hp.PokePushDistance * KbPerBlock);
        if ((target as EntityPlayer)?.Player is IServerPlayer pl2)
            pl2.SendIngameError("lhpoke", Lang.GetL(pl2.LanguageCode, "lhinsignia:weapon-poke-pushed"));
    }

    private bool CanHit(EntityAgent by, Entity target) => LHCombat.CanHit(api, by, target);

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        // Push chance is shown as a whole percent, so 0.3 shows as 30.
        dsc.AppendLine(Lang.Get("lhinsignia:warhammer-poke", hp.PokeDamage, (int)Math.Round(hp.PokePushChance * 100), hp.PokePushDistance, hp.PokeCooldown));
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }

    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
    {
        var list = new List<WorldInteraction>
        {
            new WorldInteraction { ActionLangCode = "lhinsignia:heldhelp-hammer-poke", MouseButton = EnumMouseButton.Right }
        };
        // The poke hint comes first, and a null base list is treated as empty.
        list.AddRange(base.GetHeldInteractionHelp(inSlot) ?? Array.Empty<WorldInteraction>());
        return list.ToArray();
    }
}
