/*
 * Boar spear whose right-click toggles a brace held by LHBoarSpearSystem. A first press is
 * debounced through a per-entity timestamp attribute. On both sides the press is refused with an
 * error when the system reports a reason, and only the server actually sets or releases the brace.
 * While braced, a left click is swallowed and the right-hand idle pose becomes the brace pose from
 * the LHBraceProps loaded at start-up.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace LHArmory
{
    /// <summary>
    /// Braceable polearm. Right-click toggles the brace (LHBoarSpearSystem); while braced
    /// the spear shows the brace pose in the right hand and left click does not attack.
    /// </summary>
    public class ItemLHBoarSpear : ItemLHWeapon
    {
        /// <summary>lhbrace attribute block — <c>From</c>() with built-in defaults.</summary>
        public LHBraceProps Brace { get; private set; }

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // Loaded once per item type, so every stack of this spear shares the same brace
            // settings.
            Brace = LHBraceProps.From(this);
        }

        /// <summary>Entity attribute holding the time of the last brace toggle.</summary>
        private const string ToggleKey = "lhbraceToggleAt";

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (LHStandYield.Yield(byEntity, entitySel)) return;
            // The interaction is always claimed, even when the press then turns out to be ignored.
            handling = EnumHandHandling.PreventDefault;
            // Only the first event of a press counts, so holding the button cannot toggle
            // repeatedly.
            if (!firstEvent) return;

            // Debounce: one toggle per 300 ms per entity.
            long now = api.World.ElapsedMilliseconds;
            // The time is stored on the entity, so it applies across all spears it holds. For
            // example, a press 200 ms after the last toggle is dropped, while one after 300 ms
            // goes through.
            if (now - byEntity.Attributes.GetLong(ToggleKey, 0) < 300) return;
            byEntity.Attributes.SetLong(ToggleKey, now);

            bool braced = LHBoarSpearSystem.IsBraced(byEntity);

            // Refuse to brace where LHBoarSpearSystem reports a reason.
            if (!braced) {
                // Checked only when bracing, never when releasing. The error reaches the player on
                // the client, while on the server a refusal just ends the press.
                string braceError = LHBoarSpearSystem.CantBrace(byEntity);
                if (braceError != null) {
                    (api as ICoreClientAPI)?.TriggerIngameError(this, "lhbrace",
                        Lang.Get(braceError));
                    return;
                }
            }

            if (api.Side != EnumAppSide.Server) return;   // server decides

            if (braced) {
                LHBoarSpearSystem.Release(byEntity);
            } else {
                LHBoarSpearSystem.Set(byEntity, this);
            }
        }

        // Bracing is toggle-only — holding the button does nothing more.
        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            // Returning false ends the use at once.
            return false;
        }

        public override void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling)
        {
            // Braced: left click does not attack
            if (LHBoarSpearSystem.IsBraced(byEntity)) {
                // The attack is claimed but does nothing, so a braced spear cannot swing.
                handling = EnumHandHandling.PreventDefault;
                return;
            }
            base.OnHeldAttackStart(slot, byEntity, blockSel, entitySel, ref handling);
        }

        // Braced in the right hand → brace pose instead of the held pose.
        public override string GetHeldTpIdleAnimation(ItemSlot activeHotbarSlot, Entity forEntity, EnumHand hand)
        {
            if (hand == EnumHand.Right && LHBoarSpearSystem.IsBraced(forEntity)) {
                return Brace.Pose;
            }
            return base.GetHeldTpIdleAnimation(activeHotbarSlot, forEntity, hand);
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            // Percentages are rounded; for example, the default HungerMul 3.5 shows as 350 and
            // Wear 0.3 as 30.
            dsc.AppendLine(Lang.Get("lhinsignia:boarspear-brace-info",
                (int)Math.Round(Brace.HungerMul * 100),
                (int)Math.Round(Brace.Wear * 100)));
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            var help = new List<WorldInteraction> {
                new WorldInteraction {
                    ActionLangCode = "lhinsignia:heldhelp-boarspear-brace",
                    MouseButton = EnumMouseButton.Right
                }
            };
            // A null from the base is treated as no extra hints.
            help.AddRange(base.GetHeldInteractionHelp(inSlot) ?? Array.Empty<WorldInteraction>());
            return help.ToArray();
        }
    }
}
