/*
 * Shield item that raises on whichever arm holds it while its holder sneaks. When loaded, it reads
 * its two animation codes from the item attributes and registers them with ShieldAnimGuard so
 * stray copies can be cleared later. On each idle tick it starts or stops the code for its own
 * arm.
 */
using LHCore;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace LHArmory
{
    // Dual-wield aware raise animation: each shield animates its own arm. The raise animations
    // can be overridden with raiseAnimation / raiseAnimationRight in the item JSON.
    public class ItemLHShield : ItemShield
    {
        private string animL = "raiseshield-left", animR = "raiseshield-right";

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            animL = Attributes?["raiseAnimation"].AsString(animL) ?? animL;
            animR = Attributes?["raiseAnimationRight"].AsString(animR) ?? animR;
            ShieldAnimGuard.Add(animL, animR);
        }

        public override void OnHeldIdle(ItemSlot slot, EntityAgent byEntity)
        {
            // A shield in any slot other than the left hand uses the right-arm code.
            bool left = byEntity.LeftHandItemSlot == slot;
            string code = left ? animL : animR;
            // The shield is raised while sneaking, unless the right mouse button is held.
            bool want = byEntity.Controls.Sneak && !byEntity.Controls.RightMouseDown;
            var am = byEntity.AnimManager;
            if (am == null) return;
            if (want && !am.IsAnimationActive(code)) am.StartAnimation(code);
            else if (!want && am.IsAnimationActive(code)) am.StopAnimation(code);
            // When a custom code replaces the default, a default raise still running on the same
            // arm is stopped so the two never play together.
            if (left && am.IsAnimationActive("raiseshield-left") && code != "raiseshield-left") am.StopAnimation("raiseshield-left");
            if (!left && am.IsAnimationActive("raiseshield-right") && code != "raiseshield-right") am.StopAnimation("raiseshield-right");
        }
    }
}
