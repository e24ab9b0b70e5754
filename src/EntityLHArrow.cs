/*
 * Turns an arrow or bolt hit into damage plus side effects, steered by the LHArrowProps that
 * LHArrowProps.Of finds for the fired stack's collectible. DealDamage adjusts the damage through
 * ApplyModifiers, builds the damage source and, only if the target accepted the damage, runs
 * AfterHit for bleeding, delayed poison, knockout, extra knockback and slowing. ImpactOnEntity
 * lets a bouncing arrow glance off once, and from then on CanHitTarget refuses every target.
 * Whenever P is null, each override falls back to the plain projectile behaviour.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace LHArmory
{
    /// <summary>
    /// Arrow / bolt entity driven by the LHArrowProps of the fired stack.
    ///   DealDamage      blunt / tier bonus and damped knockback, then the after-hit effects
    ///   ImpactOnEntity  bouncing arrows glance off sideways once
    ///   CanHitTarget    a bounced-off arrow can never hurt again
    ///   ApplyModifiers  animal multiplier, damage spread, non-lethal clamp
    ///   AfterHit        bleed / delayed poison / knockout / knockback / stun, after damage landed
    /// </summary>
    /// <remarks>
    /// • Effects are server-side only; the delayed poison looks the target up again by
    ///   its EntityId when it sets in.
    /// </remarks>
    public class EntityLHArrow : EntityProjectile
    {
        /// <summary>
        /// Reset to false at the start of every DealDamage, before ReceiveDamage; AfterHit reads it
        /// to skip bleed and poison and to keep the arrow droppable.
        /// </summary>
        public bool ArmorStopped;
        /// <summary>
        /// Set once by the first bounce and never cleared, so CanHitTarget stays false for the rest
        /// of this projectile's life.
        /// </summary>
        private bool bounced;
        /// <summary>
        /// Reset to -1 before each hit; AfterHit trusts it over WearsBodyArmor only when it is 0 or
        /// more.
        /// </summary>
        public int ArmorZoneTier = -1;

        /// <summary>
        /// Looked up again on every access; null when the stack or its collectible has no arrow
        /// props.
        /// </summary>
        public LHArrowProps P => LHArrowProps.Of(ProjectileStack?.Collectible);

        /// <summary>
        /// Returns false when the target rejected the damage, so no after-hit effect runs for a
        /// blocked or ignored hit.
        /// </summary>
        protected override bool DealDamage(Entity target)
        {
            LHArrowProps p = P;
            if (p == null) return base.DealDamage(target);

            // Both armour fields are cleared before ReceiveDamage so that a value left over from
            // an earlier hit is never read.
            ArmorStopped = false;
            ArmorZoneTier = -1;  // -1 = unknown, 0 = hit zone unarmored, > 0 = armored

            bool isPlayer = FiredBy is EntityPlayer;
            float damage = Damage;
            // Modifiers run before the damage source is built, so the animal bonus, spread and
            // non-lethal cap all act on the figure that is sent.
            ApplyModifiers(ref damage, target);
            // Tier is clamped at 0, e.g. DamageTier 1 with TierBonus -2 gives tier 0. Knockback
            // can only be damped here (Knockback 0.5 halves it, 3 leaves it unchanged); AfterHit
            // applies the larger multiplier.
            DamageSource dmgSource = new DamageSource() {
                Source = isPlayer ? EnumDamageSource.Player : EnumDamageSource.Entity,
                SourceEntity = this,
                CauseEntity = FiredBy,
                Type = p.Blunt ? EnumDamageType.BluntAttack : DamageType,
                DamageTier = Math.Max(0, DamageTier + p.TierBonus),
                IgnoreInvFrames = IgnoreInvFrames,
                KnockbackStrength = Weight * (float)Pos.Motion.Length() * knockbackFactor * Math.Min(1f, p.Knockback)
            };

            if (!target.ReceiveDamage(dmgSource, damage)) return false;

            // Effects are wrapped so that a failure is only logged and the hit still counts as
            // landed.
            try {
                AfterHit(target, p);
            }
            catch (Exception ex) {
                // A bad effect config must never disturb the core projectile damage path.
                Api.Logger.Warning("[lhinsignia] arrow effects: {0}", ex.Message);
            }
            return true;
        }

        protected override void ImpactOnEntity(Entity target)
        {
            // The motion is captured before the base impact runs, so the bounce direction comes
            // from the incoming flight.
            Vec3d beforeMotion = Pos.Motion.Clone();
            base.ImpactOnEntity(target);  // after a bounce this impact does no damage (CanHitTarget)
            LHArrowProps p = P;
            // Bounces at most once, only on the server, and only while the projectile is still
            // alive after the base impact.
            if (bounced || p == null || p.Bounce <= 0 || !Alive || Api.Side != EnumAppSide.Server) return;
            bounced = true;
            Random rand = World.Rand;

            // Yaw points back against the horizontal motion. If the horizontal speed is under
            // 0.001, the squared check picks a random heading instead.
            double yaw = Math.Atan2(-beforeMotion.Z, -beforeMotion.X);
            if (beforeMotion.X * beforeMotion.X + beforeMotion.Z * beforeMotion.Z < 0.000001) yaw = rand.NextDouble() * Math.PI * 2.0;
            // Adds up to ±100 degrees of sideways scatter.
            yaw += (rand.NextDouble() * 2.0 - 1.0) * 100.0 * GameMath.DEG2RAD;
            // Example with Bounce 1: the factor 0.67–1.34 divided by 0.8 and by 60 gives a
            // horizontal speed of about 0.014–0.028.
            double speed = p.Bounce * (0.67 + rand.NextDouble() * 0.67) / 0.8 / 60.0;
            // A small fixed upward push and the 0.1 lift move the arrow clear of the body it
            // glanced off.
            Pos.Motion.Set(Math.Cos(yaw) * speed, 0.12, Math.Sin(yaw) * speed);
            Pos.Y += 0.1;
        }

        protected override bool CanHitTarget(Entity target)
        {
            // Bounced-off arrows are done; otherwise the engine's ignore list already ruled.
            return !bounced && base.CanHitTarget(target);
        }

        /// <summary>
        /// Order matters: the spread scales the figure already multiplied for animals, and the
        /// non-lethal cap comes last so it can never be exceeded.
        /// </summary>
        protected override void ApplyModifiers(ref float damage, Entity target)
        {
            base.ApplyModifiers(ref damage, target);
            LHArrowProps p = P;
            if (p == null) return;

            // Animal-only bonus.
            if (p.AnimalMul != 1f && LHArrowProps.IsAnimal(target)) {
                damage *= p.AnimalMul;
            }
            // Damage spread — uneven shots: ±DamageSpread of the (post-animalMul) figure.
            if (p.DamageSpread > 0f) {
                // Example: 10 damage with DamageSpread 0.2 comes out anywhere from 8 to 12.
                damage *= 1f + p.DamageSpread * (float)(World.Rand.NextDouble() * 2 - 1);
            }
            if (p.NonLethal) {
                // Non-lethal shots leave the target at least 1 health.
                var health = target.GetBehavior<EntityBehaviorHealth>();
                if (health != null) {
                    // Health 5 caps the damage at 4. Health 0.5 caps it at 0, never at a negative
                    // value. Targets without a health behaviour are not capped.
                    damage = Math.Min(damage, Math.Max(0f, health.Health - 1f));
                }
            }
        }

        /// <summary>
        /// Applies the non-damage effects after the hitting damage landed — all rolled depending
        /// on the arrow's rules + target type. No-op outside the server.
        /// </summary>
        private void AfterHit(Entity target, LHArrowProps p)
        {
            if (Api.Side != EnumAppSide.Server) return;

            var health = target.GetBehavior<EntityBehaviorHealth>();
            // This is the hit entity's own player when the target is a player; the bleed and
            // poison-hit messages go to them.
            var targetPlayer = (target as EntityPlayer)?.Player as IServerPlayer;
            bool mechanical = LHArrowProps.IsMechanical(target);

            // Removing the drop chance means the arrow is not recovered after a body hit; an
            // armour-stopped arrow keeps its normal drop chance.
            if (p.SpentOnHit && !ArmorStopped) {
                DropOnImpactChance = 0f;  // a living body ate it — armor-stopped arrows clatter off
            }
            if (ArmorStopped) {
                var shooter = (FiredBy as EntityPlayer)?.Player as IServerPlayer;
                shooter?.SendIngameError("lharmorstop", Lang.GetL(shooter.LanguageCode, "lhinsignia:arrow-armorstop-msg"));
            }

            if (p.BleedDamage > 0 && health != null && target.Alive && !mechanical && !ArmorStopped) {
                // A known zone tier decides; when it is unknown, the code falls back to checking
                // the body-armour slot.
                bool armored = ArmorZoneTier >= 0 ? ArmorZoneTier > 0 : WearsBodyArmor(target);
                float perSecond = p.BleedDamage * (armored ? p.BleedArmorMul : 1f);
                // One tick per second of bleeding, at least one; for example, 4.4 s gives 4 ticks.
                int ticks = Math.Max(1, (int)Math.Round(p.BleedSeconds));
                health.ApplyDoTEffect(EnumDamageSource.Internal, EnumDamageType.Injury, 0,
                    perSecond, TimeSpan.FromSeconds(p.BleedSeconds), ticks, EnumDamageOverTimeEffectType.Bleeding);
                targetPlayer?.SendIngameError("lhbleed", Lang.GetL(targetPlayer.LanguageCode, "lhinsignia:arrow-bleed-msg"));
            }
            if (p.PoisonDamage > 0 && health != null && target.Alive && !mechanical && !ArmorStopped) {
                // Delayed — the poison sets in after PoisonDelay seconds.
                targetPlayer?.SendIngameError("lhpoisonhit", Lang.GetL(targetPlayer.LanguageCode, "lhinsignia:arrow-poison-hit-msg"));
                // Only the id and API are captured. When the timer fires, the entity is fetched
                // again and the captured reference is used only if that lookup yields null.
                long id = target.EntityId;
                ICoreAPI api = Api;
                api.Event.RegisterCallback(delegate (float dt) {
                    Entity still = api.World.GetEntityById(id) ?? target;
                    if (!still.Alive) return;
                    var h = still.GetBehavior<EntityBehaviorHealth>();
                    if (h == null) return;
                    // One tick per 1.5 s, at least one; for example, 6 s of poison gives 4 ticks.
                    int ticks = Math.Max(1, (int)Math.Round(p.PoisonSeconds / 1.5f));
                    h.ApplyDoTEffect(EnumDamageSource.Internal, EnumDamageType.Poison, 0,
                        p.PoisonDamage, TimeSpan.FromSeconds(p.PoisonSeconds), ticks, EnumDamageOverTimeEffectType.Poison);
                    api.Logger.VerboseDebug("[lharmory] poison applied to {0}: {1} dmg / {2} s", still.Code, p.PoisonDamage, p.PoisonSeconds);
                    var poisoned = (still as EntityPlayer)?.Player as IServerPlayer;
                    poisoned?.SendIngameError("lhpoison", Lang.GetL(poisoned.LanguageCode, "lhinsignia:arrow-poison-msg"));
                }, (int)(p.PoisonDelay * 1000f));
            }

            LHWeaponKnockout.TryKnockOut(this, target, p.KnockoutChance, p.KnockoutMin, p.KnockoutMax);

            // A Knockback above 1 multiplies the knockback direction (vertical capped at 2x); a
            // lower one has already damped the damage source.
            if (p.Knockback > 1.01f) {
                SyncedTreeAttribute attrs = target.WatchedAttributes;
                attrs.SetDouble("kbdirX", attrs.GetDouble("kbdirX", 0) * p.Knockback);
                attrs.SetDouble("kbdirY", attrs.GetDouble("kbdirY", 0) * Math.Min(p.Knockback, 2f));
                attrs.SetDouble("kbdirZ", attrs.GetDouble("kbdirZ", 0) * p.Knockback);
            }

            if (p.StunSeconds > 0 && target is EntityPlayer stunned) {
                // Slowing applies to player targets only; StunWalk and StunSeconds are passed
                // through unchanged under the "lharrowstun" key.
                LHCore.LHStats.SetFor(Api, stunned, "walkspeed", "lharrowstun", p.StunWalk, p.StunSeconds);
            }
        }

        /// <summary>
        /// Character body-armour slot holds an undamaged piece.
        /// </summary>
        private static bool WearsBodyArmor(Entity target)
        {
            if (target is not EntityPlayer player) return false;
            IInventory inv = player.Player?.InventoryManager?.GetOwnInventory("character");
            // Returns false when the character inventory has no body-armour slot, so non-player
            // and short inventories count as unarmoured.
            if (inv == null || inv.Count <= (int)EnumCharacterDressType.ArmorBody) return false;
            ItemSlot slot = inv[(int)EnumCharacterDressType.ArmorBody];
            if (slot == null || slot.Empty) return false;
            // A worn-out piece with no durability left does not count as armour.
            return slot.Itemstack.Collectible.GetRemainingDurability(slot.Itemstack) > 0;
        }
    }
}
