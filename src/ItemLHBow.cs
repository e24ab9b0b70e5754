/*
 * Bow item whose drawn pose steps through staged render variants and whose release timing is
 * adjusted by per-item weapon properties. The properties are read once on load. They size the full
 * draw, reject releases shorter than a configured minimum draw, and add quick-draw time to the
 * base bow's release check. They also wear the bow when a shot is fired in rain. Tooltips add the
 * damage tier and the weapon property text.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using LHCore;

namespace LHArmory;

public class ItemLHBow : ItemBow
{
    LHWeaponProps props;
    const float VanillaMinDraw = 0.65f;

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        props = LHWeaponProps.From(this);
    }

    /// <summary>
    /// Gives the time to reach the last draw stage. With a minimum draw it is at least 0.75 s, so a
    /// MinDraw of 1.2 gives 1.2. Otherwise it is 0.75 s less QuickDraw but never under 0.3, so a
    /// QuickDraw of 0.25 gives 0.5.
    /// </summary>
    float FullDraw => props?.MinDraw > 0 ? Math.Max(.75f, props.MinDraw) : Math.Max(.3f, .75f - (props?.QuickDraw ?? 0));

    public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
    {
        // draw stages follow the shape's alternates, falling back to three; quickDraw shortens the clock
        // so it still reaches the last stage; ceil so any drawn time at all reaches past stage 0
        int levels = Math.Max(1, Shape?.Alternates?.Length ?? 3);
        // With three stages and a 0.75 s full draw, 0.3 s gives ceil(1.2) = 2.
        int lvl = GameMath.Clamp((int)Math.Ceiling(secondsUsed / FullDraw * levels), 0, levels);
        int prev = slot.Itemstack.Attributes.GetInt("renderVariant", 0);

        slot.Itemstack.TempAttributes.SetInt("renderVariant", lvl);
        slot.Itemstack.Attributes.SetInt("renderVariant", lvl);
        // The hotbar slot is broadcast only when the stage changes, not on every step.
        if (prev != lvl) (byEntity as EntityPlayer)?.Player?.InventoryManager.BroadcastHotbarSlot();
        return true;
    }

    public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
    {
        // A cancelled aim is left to the base bow even when the draw was short.
        if (props?.MinDraw > 0 && secondsUsed < props.MinDraw
            && byEntity.Attributes.GetInt("aimingCancel") != 1)
        {
            (api as ICoreClientAPI)?.TriggerIngameError(this, "lhdraw", Lang.Get("lhinsignia:weapon-mindraw-error", props.MinDraw));
            // Passes 0.1 s, well below the 0.65 s threshold used further down, so the draw ends
            // short of that threshold.
            base.OnHeldInteractStop(.1f, slot, byEntity, blockSel, entitySel);
            return;
        }

        // QuickDraw counts as extra draw time, so with 0.25 a release at 0.45 s is treated as 0.70
        // s and clears 0.65.
        float drawnSeconds = secondsUsed + (props?.QuickDraw ?? 0);
        // replicate vanilla's own preconditions for a real shot (arrow found, not cancelled)
        bool fired = api.Side == EnumAppSide.Server && drawnSeconds >= VanillaMinDraw && byEntity.Attributes.GetInt("aimingCancel") != 1 && GetNextArrow(byEntity) != null;
        base.OnHeldInteractStop(drawnSeconds, slot, byEntity, blockSel, entitySel);
        // Wear applies only to shots counted as fired on the server, after the base release, and
        // RainWear is rounded to whole durability points.
        if (fired && props?.RainWear > 0 && slot.Itemstack != null && IsWet(byEntity))
        {
            DamageItem(api.World, byEntity, slot, (int)Math.Round(props.RainWear));
            if ((byEntity as EntityPlayer)?.Player is IServerPlayer splr)
                splr.SendIngameError("lhrainwear", Lang.GetL(splr.LanguageCode, "lhinsignia:weapon-rainwear-msg"));
        }
    }

    // exposed to the sky while it is raining
    bool IsWet(EntityAgent e)
    {
        BlockPos pos = e.Pos.AsBlockPos;
        // A rain map height more than one block above the feet means something overhead shelters
        // the bow.
        if (api.World.BlockAccessor.GetRainMapHeightAt(pos.X, pos.Z) > pos.Y + 1) return false;

        var sys = api.ModLoader.GetModSystem<WeatherSystemBase>(true);
        // Without a weather system the bow never counts as wet.
        return sys != null && sys.GetPrecipitation(e.Pos.XYZ) > .05f;
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        // The tier line appears only for items with a positive damageTier.
        int tier = Attributes?["damageTier"].AsInt(0) ?? 0;
        if (tier > 0) dsc.AppendLine(Lang.Get("lhinsignia:bow-tier", tier));
        LHWeapon.AppendInfo(props, dsc);
    }
}
