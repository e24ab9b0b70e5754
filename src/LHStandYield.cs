/*
 * Decides whether a use aimed at an entity gives way: yes for armour stands, for entities whose
 * properties set lhTakesItems, or for a Ctrl-use on attachable entities; a missing target or user
 * means no.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace LHArmory
{
    public static class LHStandYield
    {
        public static bool Yield(EntityAgent byEntity, EntitySelection entitySel)
        {
            Entity t = entitySel?.Entity;
            if (t == null || byEntity == null) return false;
            if (byEntity.Controls.CtrlKey && t.GetBehavior<EntityBehaviorAttachable>() != null) return true;
            if (t.Properties?.Attributes?["lhTakesItems"]?.AsBool(false) == true) return true;
            return t is EntityArmorStand;
        }
    }
}
