/*
 * Routes a hit on a player to the armour piece the attacker aimed at, and lets piercing attacks
 * get back part of the damage that armour absorbed. Harmony wraps
 * ModSystemWearableStats.handleDamaged with a prefix, a postfix and a transpiler, and adds a
 * postfix on applyShieldProtection. The prefix fills per-thread state: the active flag, the forced
 * slot, the pierce share and the base damage. The shield postfix and the zone roll read that
 * state, and the damage postfix uses it and then clears it. Each hit's calls must stay on one
 * thread, in order.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LHArmory;

/// <summary>
/// Пробитие доспеха и зона попадания по прицелу: Harmony-патчи на ModSystemWearableStats.
/// </summary>
public static class LHArmorPatches
{
    /// <summary>
    /// Makes Apply a no-op after its first call, so the patches are never stacked.
    /// </summary>
    static bool patched;

    /// <summary>
    /// Per-thread state lets hits handled on different threads keep separate values; it is valid
    /// only between DamagedPre and DamagedPost.
    /// </summary>
    [ThreadStatic] static bool active;
    [ThreadStatic] static int forcedSlot;
    [ThreadStatic] static float pierce;
    [ThreadStatic] static float armorIn;

    public const double RefHeight = 1.85;

    /// <summary>удалось ли заменить ванильный бросок зоны</summary>
    public static bool ZonePatched { get; private set; }

    public static void Apply(ICoreAPI api)
    {
        if (patched) return;
        patched = true;
        // A failure on any patch jumps to the catch and logs an error; patches that were already
        // applied stay in place.
        var h = new Harmony("lharmory.armor");
        try
        {
            var t = typeof(ModSystemWearableStats);
            h.Patch(AccessTools.Method(t, "handleDamaged"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(LHArmorPatches), nameof(DamagedPre))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(LHArmorPatches), nameof(DamagedPost))),
                transpiler: new HarmonyMethod(AccessTools.Method(typeof(LHArmorPatches), nameof(ZoneTranspiler))));
            // урон после щита — база, от которой считается доля пробития
            h.Patch(AccessTools.Method(t, "applyShieldProtection"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(LHArmorPatches), nameof(ShieldPost))));
            // ZonePatched is set inside ZoneTranspiler while the handleDamaged patch is applied,
            // so it is already known at this point.
            if (!ZonePatched) api.Logger.Warning("[lharmory] доспех: бросок зоны в ModSystemWearableStats.handleDamaged не опознан (ваниль изменилась?) — зона по прицелу выключена, остаётся ванильная случайная; пробитие работает");
        }
        catch (Exception e)
        {
            api.Logger.Error("[lharmory] патч доспеха не лёг: {0}", e);
        }
    }

    /// <summary>ванильный случайник зоны (за ним сравнение с 0.2) заменяется на <see cref="ZoneRoll"/>; патч ставится, только если такой вызов ровно один</summary>
    static IEnumerable<CodeInstruction> ZoneTranspiler(IEnumerable<CodeInstruction> code)
    {
        // The transpiler targets a call to Random.NextDouble whose result is compared with the
        // constant 0.2 within the next four instructions.
        var next = AccessTools.Method(typeof(Random), nameof(Random.NextDouble));
        var repl = AccessTools.Method(typeof(LHArmorPatches), nameof(ZoneRoll));
        var ins = new List<CodeInstruction>(code);
        int call = -1, hits = 0;
        for (int i = 0; i < ins.Count; i++)
        {
            var c = ins[i];
            if (c.opcode != System.Reflection.Emit.OpCodes.Callvirt && c.opcode != System.Reflection.Emit.OpCodes.Call) continue;
            if (c.operand as System.Reflection.MethodInfo != next) continue;
            // Only the first 0.2 constant after a given call is counted, so each call adds at most
            // one hit.
            for (int j = i + 1; j < ins.Count && j <= i + 4; j++)
                if (ins[j].opcode == System.Reflection.Emit.OpCodes.Ldc_R8
                    && ins[j].operand is double d && System.Math.Abs(d - 0.2) < 1e-9)
                {
                    hits++;
                    if (call < 0) call = i;
                    break;
                }
        }
        // Finding zero or several matching calls leaves the IL unchanged, so the zone roll stays
        // vanilla.
        ZonePatched = hits == 1;
        // The call becomes a static call to ZoneRoll(Random); the Random instance already on the
        // stack becomes its argument.
        if (ZonePatched) { ins[call].opcode = System.Reflection.Emit.OpCodes.Call; ins[call].operand = repl; }
        return ins;
    }

    /// <summary>зона по прицелу: вместо случайного числа возвращается значение, которое ванильные границы отнесут к нужному слоту; без прицела — ванильный случайник</summary>
    public static double ZoneRoll(Random rnd)
    {
        // When the forced slot matches none of these three cases, such as the reset value 0 or a
        // case where no zone was found, the vanilla random roll is used.
        if (active)
            switch (forcedSlot)
            {
                case (int)EnumCharacterDressType.ArmorHead: return 0.1;
                case (int)EnumCharacterDressType.ArmorBody: return 0.45;
                case (int)EnumCharacterDressType.ArmorLegs: return 0.85;
            }
        return rnd.NextDouble();
    }

    static void DamagedPre(IPlayer player, float damage, DamageSource dmgSource)
    {
        // The state is reset first so that values left from an earlier hit, or from a prefix that
        // threw, never leak into this one.
        active = false;
        forcedSlot = 0;
        pierce = 0f;
        // Starts as the raw damage; ShieldPost replaces it with the damage left after the shield.
        armorIn = damage;
        try
        {
            EntityPlayer target = player?.Entity;
            if (target == null || target.Api.Side != EnumAppSide.Server || dmgSource == null) return;
            // Set before the height check, so ShieldPost still records damage even when no zone is
            // found; pierce stays 0, so DamagedPost then changes nothing.
            active = true;
            double hitY = HitHeight(dmgSource, target);
            if (double.IsNaN(hitY)) return;
            forcedSlot = ZoneSlot(target, hitY);
            float p = PierceOf(dmgSource);
            // The pierce share is clamped to 0..1 and scaled by a factor built from the armour
            // tier in the aimed slot and the attacker's full-pierce tier. A missing or broken
            // piece (-1) counts as tier 0.
            if (p > 0f) pierce = GameMath.Clamp(p, 0f, 1f) * EntityBehaviorLHWeaponFx.PierceTierFactor(Math.Max(0, ArmorTierAt(target, forcedSlot)), PierceFullTierOf(dmgSource));
        }
        catch (Exception e)
        {
            active = false;
            if (player != null) player.Entity?.Api?.Logger.Warning("[lharmory] доспех (пре): {0}", e.Message);
        }
    }

    static void ShieldPost(float __result)
    {
        if (active) armorIn = __result;
    }

    /// <summary>доля пробития возвращает часть урона, снятого доспехом</summary>
    static void DamagedPost(ref float __result)
    {
        if (active && pierce > 0f)
        {
            // The slice is the damage armour removed. Example: armorIn 10, result 6, pierce 0.5
            // give a slice of 4 and a result of 8.
            float slice = armorIn - __result;
            if (slice > 0f) __result += pierce * slice;
        }
        active = false;
        forcedSlot = 0;
        pierce = 0f;
    }

    static bool IsAttack(EnumDamageType t) => t == EnumDamageType.SlashingAttack || t == EnumDamageType.BluntAttack || t == EnumDamageType.PiercingAttack;

    /// <summary>высота удара относительно ног цели; для снаряда — его высота</summary>
    /// <returns>NaN — зона не определяется: не удар или бьёт не игрок</returns>
    public static double HitHeight(DamageSource src, Entity target)
    {
        if (src.SourceEntity == null || !IsAttack(src.Type)) return double.NaN;
        Entity cause = src.GetCauseEntity() ?? src.SourceEntity;
        // A projectile differs from its cause, so the projectile's height above the target's feet
        // decides the zone.
        if (src.SourceEntity != cause) return src.SourceEntity.Pos.Y - target.Pos.Y;
        // A direct melee hit only gets a zone when a player strikes; other attackers return NaN.
        if (cause is EntityPlayer) return EntityBehaviorLHWeaponFx.MeleeHitHeight(cause, target);
        return double.NaN;
    }

    /// <param name="hitY">см. <see cref="HitHeight"/></param>
    /// <summary>зона удара → слот доспеха: голова, корпус, ноги</summary>
    public static int ZoneSlot(Entity target, double hitY)
    {
        double h = TargetHeight(target);
        // Example with height 1.85: above 1.40045 is the head, above 0.74925 is the body, and
        // anything else is the legs, so a hit at 1.0 lands on the body.
        return hitY > h * 0.757 ? (int)EnumCharacterDressType.ArmorHead : hitY > h * 0.405 ? (int)EnumCharacterDressType.ArmorBody : (int)EnumCharacterDressType.ArmorLegs;
    }

    /// <summary>масштаб роста игрока относительно эталонного; не игрок — 1</summary>
    public static double HeightScale(Entity target)
    {
        if (!(target is EntityPlayer)) return 1.0;
        double refH = target.Properties?.SelectionBoxSize?.Y ?? RefHeight;
        // A selection box below 0.3 is treated as unusable.
        if (refH < 0.3) return 1.0;
        double h = refH / RefHeight;
        float size = target.WatchedAttributes?.GetFloat("entitySize", 0f) ?? 0f;
        // The watched entitySize raises the scale only for tall boxes. Example: box 2.0 gives
        // 1.081, size 1.2 raises it to 1.2, and the result is clamped to 0.5..1.5.
        if (size > 0.3f && refH >= 1.98)
        {
            h = Math.Max(h, size);
        }
        return GameMath.Clamp(h, 0.5, 1.5);
    }

    /// <summary>высота цели по рамке выделения; без рамки или при слишком малой — эталонный рост</summary>
    public static double TargetHeight(Entity target) => target?.SelectionBox?.Y2 is float y && y >= 0.3 ? y : RefHeight;

    public static int ArmorTierAt(EntityPlayer target, int slotId)
    {
        var inv = target.Player?.InventoryManager?.GetOwnInventory("character");
        // -1 means no protecting armour: a missing inventory, an empty slot, an item that is not
        // armour, or a piece with no durability left.
        if (inv == null || inv.Count <= slotId) return -1;
        ItemSlot slot = inv[slotId];
        if (slot?.Itemstack == null) return -1;
        CollectibleObject collect = slot.Itemstack.Collectible;
        var ws = collect.GetCollectibleInterface<IWearableStatsSupplier>();
        if (ws?.IsArmorType(slot) != true || collect.GetRemainingDurability(slot.Itemstack) <= 0) return -1;
        return ws.GetProtectionModifiers(slot)?.ProtectionTier ?? 0;
    }

    static int PierceFullTierOf(DamageSource src)
    {
        // Arrows and any other source fall back to the full tier; only a wielder hitting directly
        // uses its right-hand weapon's value.
        if (src.SourceEntity is EntityLHArrow) return EntityBehaviorLHWeaponFx.PierceFullTier;
        if (src.SourceEntity is EntityAgent a && src.SourceEntity == (src.GetCauseEntity() ?? src.SourceEntity))
            return EntityBehaviorLHWeaponFx.PierceFullTierOf(a.RightHandItemSlot?.Itemstack?.Collectible);
        return EntityBehaviorLHWeaponFx.PierceFullTier;
    }

    /// <summary>доля пробития источника урона: стрела, особый источник или оружие в правой руке</summary>
    public static float PierceOf(DamageSource src)
    {
        // Machine damage never pierces.
        if (src.Source == EnumDamageSource.Machine) return 0f;
        if (src.SourceEntity is EntityLHArrow lhArrow) return lhArrow.P?.ArmorPierce ?? 0f;
        if (src is LHPierceSource ps) return ps.ArmorPierce;
        // The source only counts as the wielder when it is also the cause, so projectiles fired by
        // an agent don't use the agent's held weapon.
        if (src.SourceEntity is EntityAgent agent && src.SourceEntity == (src.GetCauseEntity() ?? src.SourceEntity))
        {
            return LHWeaponProps.Of(agent.RightHandItemSlot?.Itemstack?.Collectible)?.ArmorPierce ?? 0f;
        }
        return 0f;
    }
}
