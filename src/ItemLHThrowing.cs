/*
 * Throwing weapon driven by hold and release: starting the interaction marks the entity as aiming
 * and plays the aim animation, and the step keeps the hold going. Cancelling for any reason other
 * than releasing the mouse sets an "aimingCancel" flag, so the stop handler throws nothing.
 * Releasing after at least minAimSeconds plays the throw on both sides, but only the server takes
 * one item from the slot and spawns the projectile entity named by spearEntityCode. That entity
 * carries the stack, with damage, tier and weight taken from the item attributes.
 */
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using LHCore;

namespace LHArmory
{
    /// <summary>
    /// Throwing weapon with hold-to-aim and release-to-throw.
    ///
    /// Hold to aim (aim animation), release after minAimSeconds to throw: spawns the
    /// <c>spearEntityCode</c> entity carrying the thrown stack, with <c>damage</c>,
    /// <c>damageTier</c> and <c>throwWeight</c> from the attributes and a speed of
    /// <c>throwSpeed</c> times the thrower's draw strength.
    /// </summary>
    public class ItemLHThrowing : Item
    {
        /// <summary>
        /// Animation codes are replaced in OnLoaded from aimAnimation / throwAnimation, keeping
        /// these defaults when the attribute is missing.
        /// </summary>
        private string aimAnim = "aim";
        private string throwAnim = "throw";
        private LHWeaponProps props;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // Built once at load and reused by GetHeldItemInfo.
            props = LHWeaponProps.From(this);
            aimAnim = Attributes?["aimAnimation"].AsString("aim") ?? "aim";
            throwAnim = Attributes?["throwAnimation"].AsString("throw") ?? "throw";
        }

        // No third-person use animation; the aim and throw animations are started directly
        public override string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity byEntity)
        {
            return null;
        }

        public override void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling)
        {
            base.OnHeldAttackStart(slot, byEntity, blockSel, entitySel, ref handling);
            // A left click still performs a normal melee hit through the shared weapon helper.
            LHWeapon.StartHitIfIdle(this, slot, byEntity);
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // When yielding applies, nothing starts and the handling flag is left untouched.
            if (LHStandYield.Yield(byEntity, entitySel)) return;
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);

            // If the base handler already took the interaction, aiming is not started a second
            // time.
            if (handling == EnumHandHandling.PreventDefault) return;
            handling = EnumHandHandling.PreventDefault;

            byEntity.Attributes.SetInt("aiming", 1);
            // The cancel flag from an earlier aborted aim is cleared here, otherwise the next
            // release would be ignored.
            byEntity.Attributes.SetInt("aimingCancel", 0);
            byEntity.StartAnimation(aimAnim);
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            return true;  // hold to aim — keep drawing until released
        }

        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
        {
            byEntity.Attributes.SetInt("aiming", 0);
            byEntity.StopAnimation(aimAnim);

            // Only a real mouse release may lead to a throw; any other cancel reason marks the aim
            // as aborted for OnHeldInteractStop.
            if (cancelReason != EnumItemUseCancelReason.ReleasedMouse) {
                byEntity.Attributes.SetInt("aimingCancel", 1);
            }
            return true;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            // An aborted aim leaves without stopping the animation again, since the cancel handler
            // already did that.
            if (byEntity.Attributes.GetInt("aimingCancel", 0) == 1) return;

            byEntity.Attributes.SetInt("aiming", 0);
            byEntity.StopAnimation(aimAnim);

            // A short tap throws nothing; the default minimum hold is 0.45 s.
            if (secondsUsed < Attributes["minAimSeconds"].AsFloat(0.45f)) return;

            byEntity.StartAnimation(throwAnim);
            (api as ICoreClientAPI)?.World.AddCameraShake(0.17f);

            // Animation and camera shake run on the client, while the item removal and spawn
            // happen only on the server.
            if (api.Side != EnumAppSide.Server) return;

            // The thrown entity carries exactly one item, and the rest of the stack stays in the
            // hand.
            ItemStack stack = slot.TakeOut(1);
            slot.MarkDirty();

            IPlayer player = (byEntity as EntityPlayer)?.Player;
            byEntity.World.PlaySoundAt(new AssetLocation("sounds/player/throw"), byEntity, player, false, 8);

            EntityProperties type = byEntity.World.GetEntityType(new AssetLocation(Attributes["spearEntityCode"].AsString(null)));
            Entity projectile = byEntity.World.ClassRegistry.CreateEntity(type);

            IProjectile projectileEntity = projectile as IProjectile;
            projectileEntity.FiredBy = byEntity;
            projectileEntity.Damage = Attributes["damage"].AsFloat(1.5f);
            projectileEntity.DamageTier = Attributes["damageTier"].AsInt(0);
            projectileEntity.ProjectileStack = stack;
            // Set above 1 and with stack damage on impact, so the thrown weapon is meant to come
            // back as a damaged item.
            projectileEntity.DropOnImpactChance = 1.1f;
            projectileEntity.DamageStackOnImpact = true;
            projectileEntity.Weight = Attributes["throwWeight"].AsFloat(0.4f);

            // Example: throwSpeed 0.65 with a blended drawing strength of 1.0 gives a launch speed
            // of 0.65.
            double speed = Attributes["throwSpeed"].AsDouble(0.65) * byEntity.Stats.GetBlended("bowDrawingStrength");
            EntityProjectileBase.SpawnProjectile(projectile, byEntity, speed, 0.75, 0.0, 0.3, -0.15, 20);

            if (byEntity is EntityPlayer) {
                // Refill the hand only from another throwing weapon
                RefillSlotIfEmpty(slot, byEntity, s => s.Collectible is ItemLHThrowing);
            }
            // Pitch varies randomly between 0.9 and 1.1.
            byEntity.World.PlaySoundAt(new AssetLocation("sounds/player/strike"), byEntity, player, 0.9f + (float)api.World.Rand.NextDouble() * 0.2f, 16, 0.35f);
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            // The damage line is shown only when the damage attribute is actually set, not from
            // the 1.5 default used at throw time.
            if (Attributes?["damage"].Exists == true) {
                dsc.AppendLine(Attributes["damage"].AsFloat(0f) + Lang.Get("piercing-damage-thrown"));
            }
            LHWeapon.AppendInfo(props, dsc);
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            // The throw hint comes first, ahead of the base item's hints.
            return new WorldInteraction[] {
                new WorldInteraction {
                    ActionLangCode = "heldhelp-throw",
                    MouseButton = EnumMouseButton.Right
                }
            }.Append(base.GetHeldInteractionHelp(inSlot));
        }
    }
}
