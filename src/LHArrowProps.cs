/*
 * Reads an arrow's lharrow JSON attribute into a property object, using fixed defaults for every
 * missing key. Of returns the result through a per-collectible cache, while ItemLHArrow reads its
 * own copy once in OnLoaded. That copy drives the held-item tooltip, which adds base damage and
 * break chance, then one line per effect that differs from its default.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace LHArmory;

/// <summary>свойства стрелы из атрибута «lharrow»</summary>
public class LHArrowProps
{
    public int TierBonus;
    public float BleedDamage, BleedSeconds, BleedArmorMul = 1f;
    public float PoisonDelay, PoisonDamage, PoisonSeconds;
    public bool SpentOnHit;
    public bool Blunt;
    public bool NonLethal;
    public float AnimalMul = 1f;
    public float DamageSpread;
    public float Knockback = 1f, StunSeconds;
    public float StunWalk = -0.5f;
    public float KnockoutChance;
    public float KnockoutMin = 2f, KnockoutMax = 7f;
    public float ArmorPierce;
    public float Bounce;
    /// <summary>
    /// An arrow takes part in armour handling when it pierces or can be stopped by armour from some
    /// tier up.
    /// </summary>
    public bool HandlesArmor => ArmorPierce > 0f || ArmorStopTier > 0;
    public int ArmorStopTier;
    public float ArmorStopMul = 0.3f;

    public static LHArrowProps Of(CollectibleObject obj) => LHPropsCache<LHArrowProps>.Get(obj, From);

    public static LHArrowProps From(CollectibleObject obj)
    {
        JsonObject j = obj?.Attributes?["lharrow"];
        // No lharrow attribute means no properties; callers get null, and the tooltip then shows
        // only base damage and break chance.
        if (j == null || !j.Exists) return null;
        return new LHArrowProps
        {
            TierBonus = j["tierBonus"].AsInt(0),
            AnimalMul = j["animalMul"].AsFloat(1f),
            BleedDamage = j["bleedDamage"].AsFloat(0f),
            BleedSeconds = j["bleedSeconds"].AsFloat(0f),
            BleedArmorMul = j["bleedArmorMul"].AsFloat(1f),
            PoisonDelay = j["poisonDelay"].AsFloat(0f),
            PoisonDamage = j["poisonDamage"].AsFloat(0f),
            PoisonSeconds = j["poisonSeconds"].AsFloat(0f),
            SpentOnHit = j["spentOnHit"].AsBool(false),
            Blunt = j["blunt"].AsBool(false),
            NonLethal = j["nonLethal"].AsBool(false),
            Knockback = j["knockback"].AsFloat(1f),
            StunSeconds = j["stunSeconds"].AsFloat(0f),
            StunWalk = j["stunWalk"].AsFloat(-0.5f),
            KnockoutChance = j["knockoutChance"].AsFloat(0f),
            KnockoutMin = j["knockoutMin"].AsFloat(2f),
            KnockoutMax = j["knockoutMax"].AsFloat(7f),
            DamageSpread = j["damageSpread"].AsFloat(0f),
            ArmorPierce = j["armorPierce"].AsFloat(0f),
            ArmorStopTier = j["armorStopTier"].AsInt(0),
            ArmorStopMul = j["armorStopMul"].AsFloat(0.3f),
            Bounce = j["bounce"].AsFloat(0f),
        };
    }

    /// <summary>
    /// An animal here is any agent that is neither a player nor a humanoid.
    /// </summary>
    public static bool IsAnimal(Entity e) => e is EntityAgent && !(e is EntityPlayer) && !(e is EntityHumanoid);

    /// <summary>
    /// A missing isMechanical attribute counts as not mechanical.
    /// </summary>
    public static bool IsMechanical(Entity e) => e.Properties?.Attributes?["isMechanical"].AsBool() == true;
}

/// <summary>предмет-стрела с описанием своих свойств</summary>
public class ItemLHArrow : Item
{
    LHArrowProps props;

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        // Read once at load without the cache, so the tooltip keeps the values this item had when
        // it loaded.
        this.props = LHArrowProps.From(this);
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        // With no attributes the tooltip stays as the base game built it.
        if (Attributes == null) return;
        float dmg = Attributes["damage"].AsFloat(0f);
        // A positive or zero damage gets an explicit plus sign, so 2 shows as +2; a negative value
        // uses the removal text.
        dsc.AppendLine(dmg >= 0 ? Lang.Get("arrow-piercingdamage-add", "+" + dmg) : Lang.Get("arrow-piercingdamage-remove", dmg));
        // The break chance defaults to 0.5 and is shown as a whole percent, here 50.
        dsc.AppendLine(Lang.Get("breakchanceonimpact", (int)(Attributes["breakChanceOnImpact"].AsFloat(0.5f) * 100f)));
        var p = props;
        if (p == null) return;
        if (p.TierBonus != 0) dsc.AppendLine(Lang.Get("lhinsignia:arrow-tier", (p.TierBonus > 0 ? "+" : "") + p.TierBonus));
        // The multiplier is shown as a percent change: 1.25 shows as +25, and 0.8 shows as -20,
        // with the minus coming from the number itself.
        if (p.AnimalMul != 1f) dsc.AppendLine(Lang.Get("lhinsignia:arrow-animals", (p.AnimalMul > 1f ? "+" : "") + (int)Math.Round((p.AnimalMul - 1f) * 100f)));
        // The armour share is what armour takes off the bleed: BleedArmorMul 0.6 shows as 40.
        if (p.BleedDamage > 0) dsc.AppendLine(Lang.Get("lhinsignia:arrow-bleed", p.BleedDamage, p.BleedSeconds, (int)Math.Round((1f - p.BleedArmorMul) * 100f)));
        if (p.PoisonDamage > 0) dsc.AppendLine(Lang.Get("lhinsignia:arrow-poison", p.PoisonDelay, p.PoisonDamage, p.PoisonSeconds));
        if (p.SpentOnHit) dsc.AppendLine(Lang.Get("lhinsignia:arrow-spent"));
        if (p.NonLethal) dsc.AppendLine(Lang.Get("lhinsignia:arrow-nonlethal"));
        // Knockback is listed only when clearly above the neutral 1, which leaves room for float
        // noise.
        if (p.Knockback > 1.01f) dsc.AppendLine(Lang.Get("lhinsignia:weapon-knockback", p.Knockback));
        // The knockout line is hidden unless knockout support is available.
        if (p.KnockoutChance > 0f && LHWeaponKnockout.Available) dsc.AppendLine(Lang.Get("lhinsignia:weapon-knockout", (int)Math.Round(p.KnockoutChance * 100f), p.KnockoutMin, p.KnockoutMax));
        // StunWalk is negative, so -0.5 shows as a 50 percent slowdown.
        if (p.StunSeconds > 0f) dsc.AppendLine(Lang.Get("lhinsignia:weapon-stun", p.StunSeconds, (int)Math.Round(-p.StunWalk * 100f)));
        if (p.ArmorPierce > 0f) dsc.AppendLine(Lang.Get("lhinsignia:arrow-armorpierce", (int)Math.Round(p.ArmorPierce * 100f)));
        if (p.ArmorStopTier > 0) dsc.AppendLine(Lang.Get("lhinsignia:arrow-armorstop", p.ArmorStopTier));
    }
}
