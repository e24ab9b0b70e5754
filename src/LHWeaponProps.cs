/*
 * Turns the "lhweapon" attribute block of an item's JSON into a plain settings object that the
 * rest of the mod reads. Of is the entry point: an ItemLHWeapon supplies its own Props, while any
 * other collectible goes through LHPropsCache with From passed as the builder. From reads each key
 * with its own fallback, parses the hit window and the numeric maps, and returns null when the
 * block is absent. Callers must therefore handle a null result for items without weapon settings.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace LHArmory;

public class LHWeaponProps
{
    /// <summary>
    /// These settings stay 0 when From finds no key for them, and 0 turns the matching effect off;
    /// AppendInfo adds a tooltip line only for non-zero values.
    /// </summary>
    public float WalkSpeed, HungerRate, StunSeconds, KnockoutChance, RecoverDelay, RecoverSeconds, HitSeconds, Cooldown, MissCooldown, MissSeconds, DamageSpread, ShieldPierce, ShieldWear, SelfHitChance, MinDraw, AimWalk, QuickDraw, RainWear, BleedDamage, BleedSeconds, BleedCritChance, ShieldHook, ShieldBreak, ChargeMul, ShieldDisarm, HitWindowStart, HitWindowEnd, LockMove, SneakWalk, ArmorPierce, HeadStunSeconds, StuckChance, BreakChance;
    public bool KnockoutHeadOnly, StunMountedOnly, TwoHanded;
    public string SwingSound, PoseIdle, PoseWalk, PoseRun, ParryClass;
    public string[] BleedArmor, BleedArmorThrust, HeavyArmor, BreakArmor, HitAnims;
    public int FatigueSwings, BreakDurability;
    /// <summary>
    /// From sets every field itself with its own fallbacks, so these initializers only hold for
    /// instances made another way. The walk values are negative speed changes, e.g. StunWalk -0.5
    /// shows as 50 in the tooltip.
    /// </summary>
    public float Knockback = 1f, StunWalk = -0.5f, KnockoutMin = 2f, KnockoutMax = 7f, RecoverWalk = -0.6f, MissWalk = -0.4f, SelfHitDamage = 1.5f;
    public int DurabilityPerHit = 1;
    public float BleedChance = 1f, BleedCritMul = 1f, AnimalMul = 1f, DisarmDistance = 4.5f, PinSeconds = 5f, DisarmChance = 0.35f, DisarmCooldown = 1f;
    public string PullAnim = "lhguisarme-yank";
    public float HitCone = 30f;
    /// <summary>
    /// Per-armour bleed chances read from the "bleedArmorChance" object; AppendInfo looks up only
    /// the "plate" key. After From it is never null, because ReadStats returns an empty map when
    /// the block is missing.
    /// </summary>
    public Dictionary<string, float> BleedArmorChance = new Dictionary<string, float>();
    public float FatigueGap = 1.5f, FatigueSeconds = 8f, FatigueWalk = -0.25f;
    public float ExposedMul = 1f, MountedMul = 1f, FootMul = 1f, HeadStunWalk = -0.6f, StuckSeconds = 1f;
    public float HeavyMul = 1f;
    public float ComboMul = 1f, ComboSeconds = 2f;
    public float RiposteMul = 1f, RiposteSeconds = 1.5f;
    public float SwingAt = 0.2f;
    /// <summary>
    /// Numeric stat modifiers from the "stats" object; AppendInfo reads "rangedWeaponsAcc" and
    /// "bowDrawingStrength" and shows them as signed percents.
    /// </summary>
    public Dictionary<string, float> Stats = new Dictionary<string, float>();
    /// <summary>
    /// True when any of the five shield effects is positive; zero or negative values count as off.
    /// </summary>
    public bool HasShieldEffect => ShieldPierce > 0 || ShieldWear > 0 || ShieldHook > 0 || ShieldBreak > 0 || ShieldDisarm > 0;

    /// <summary>
    /// Reads entry i of the optional "hitWindow" array and gives 0 when the key is missing or the
    /// array is too short. With [0.3, 0.6], start is 0.3 and end is 0.6; with [0.3], end becomes 0,
    /// so end &gt; start fails and the hit-window tooltip line is left out.
    /// </summary>
    private static float HitWin(JsonObject a, int i)
    {
        float[] w = a["hitWindow"].Exists ? a["hitWindow"].AsArray<float>() : null;
        return w != null && w.Length > i ? w[i] : 0f;
    }

    /// <summary>
    /// Copies a JSON object's members into a name-to-float map; a null, missing or non-object value
    /// yields an empty map rather than null. Each value goes through the explicit JToken-to-float
    /// cast, so entries must be numeric.
    /// </summary>
    private static Dictionary<string, float> ReadStats(JsonObject j)
    {
        Dictionary<string, float> s = new Dictionary<string, float>();
        if (j?.Exists == true && j.Token is JObject o)
            foreach (KeyValuePair<string, JToken> kv in o) s[kv.Key] = (float)kv.Value;
        return s;
    }

    public static LHWeaponProps Of(CollectibleObject obj)
    {
        return obj is ItemLHWeapon lw ? lw.Props : LHPropsCache<LHWeaponProps>.Get(obj, From);
    }

    /// <summary>
    /// Returns null when the item has no attributes or no "lhweapon" key; otherwise every field is
    /// set here. Optional string arrays stay null when their key is absent, as do ParryClass and
    /// the three pose strings, while the two maps come back empty.
    /// </summary>
    public static LHWeaponProps From(CollectibleObject obj)
    {
        JsonObject a = obj?.Attributes?["lhweapon"];
        if (a == null || !a.Exists) return null;
        return new LHWeaponProps
        {
            WalkSpeed = a["walkspeed"].AsFloat(), HungerRate = a["hungerrate"].AsFloat(), TwoHanded = a["twohanded"].AsBool(false),
            Knockback = a["knockback"].AsFloat(1f), LockMove = a["lockMove"].AsFloat(0f), SwingSound = a["swingSound"].Exists ? a["swingSound"].AsString() : null, SwingAt = a["swingAt"].AsFloat(0.2f),
            StunSeconds = a["stunSeconds"].AsFloat(0f), StunWalk = a["stunWalk"].AsFloat(-0.5f),
            RecoverDelay = a["recoverDelay"].AsFloat(0f), RecoverSeconds = a["recoverSeconds"].AsFloat(0f), RecoverWalk = a["recoverWalk"].AsFloat(-0.6f),
            HitSeconds = a["hitSeconds"].AsFloat(0f), Cooldown = a["cooldown"].AsFloat(0f),
            MissCooldown = a["missCooldown"].AsFloat(0f), MissSeconds = a["missSeconds"].AsFloat(0f), MissWalk = a["missWalk"].AsFloat(-0.4f),
            DamageSpread = a["damageSpread"].AsFloat(0f), ShieldPierce = a["shieldPierce"].AsFloat(0f), ShieldWear = a["shieldWear"].AsFloat(0f),
            SelfHitChance = a["selfHitChance"].AsFloat(0f), SelfHitDamage = a["selfHitDamage"].AsFloat(1.5f), DurabilityPerHit = a["durabilityPerHit"].AsInt(1),
            MinDraw = a["minDraw"].AsFloat(0f), AimWalk = a["aimWalk"].AsFloat(0f), QuickDraw = a["quickDraw"].AsFloat(0f),
            BleedDamage = a["bleedDamage"].AsFloat(0f), BleedSeconds = a["bleedSeconds"].AsFloat(5f), BleedChance = a["bleedChance"].AsFloat(1f),
            BleedCritChance = a["bleedCritChance"].AsFloat(0f), BleedCritMul = a["bleedCritMul"].AsFloat(1f),
            ShieldHook = a["shieldHook"].AsFloat(0f), ShieldBreak = a["shieldBreak"].AsFloat(0f), AnimalMul = a["animalMul"].AsFloat(1f),
            ChargeMul = a["chargeMul"].AsFloat(0f), RainWear = a["rainWear"].AsFloat(0f),
            ShieldDisarm = a["shieldDisarm"].AsFloat(0f), DisarmDistance = a["disarmDistance"].AsFloat(4.5f), PinSeconds = a["pinSeconds"].AsFloat(5f), DisarmChance = a["disarmChance"].AsFloat(0.35f), DisarmCooldown = a["disarmCooldown"].AsFloat(1f), PullAnim = a["pullAnimation"].AsString("lhguisarme-yank"),
            Stats = ReadStats(a["stats"]), HitWindowStart = HitWin(a, 0), HitWindowEnd = HitWin(a, 1), HitCone = a["hitCone"].AsFloat(30f),
            SneakWalk = a["sneakWalk"].AsFloat(0f), ArmorPierce = a["armorPierce"].AsFloat(0f),
            ExposedMul = a["exposedMul"].AsFloat(1f),
            MountedMul = a["mountedMul"].AsFloat(1f), FootMul = a["footMul"].AsFloat(1f),
            StunMountedOnly = a["stunMountedOnly"].AsBool(false), HeadStunSeconds = a["headStunSeconds"].AsFloat(0f),
            KnockoutChance = a["knockoutChance"].AsFloat(0f), KnockoutMin = a["knockoutMin"].AsFloat(2f), KnockoutMax = a["knockoutMax"].AsFloat(7f), KnockoutHeadOnly = a["knockoutHeadOnly"].AsBool(false),
            HeadStunWalk = a["headStunWalk"].AsFloat(-0.6f), StuckChance = a["stuckChance"].AsFloat(0f), StuckSeconds = a["stuckSeconds"].AsFloat(1f),
            BleedArmor = a["bleedArmor"].Exists ? a["bleedArmor"].AsArray<string>() : null, BleedArmorThrust = a["bleedArmorThrust"].Exists ? a["bleedArmorThrust"].AsArray<string>() : null,
            HeavyArmor = a["heavyArmor"].Exists ? a["heavyArmor"].AsArray<string>() : null, BleedArmorChance = ReadStats(a["bleedArmorChance"]),
            FatigueSwings = a["fatigueSwings"].AsInt(0), FatigueGap = a["fatigueGap"].AsFloat(1.5f), FatigueSeconds = a["fatigueSeconds"].AsFloat(8f), FatigueWalk = a["fatigueWalk"].AsFloat(-0.25f),
            HeavyMul = a["heavyMul"].AsFloat(1f),
            ComboMul = a["comboMul"].AsFloat(1f), ComboSeconds = a["comboSeconds"].AsFloat(2f),
            BreakArmor = a["breakArmor"].Exists ? a["breakArmor"].AsArray<string>() : null, BreakChance = a["breakChance"].AsFloat(0f), BreakDurability = a["breakDurability"].AsInt(0),
            RiposteMul = a["riposteMul"].AsFloat(1f), RiposteSeconds = a["riposteSeconds"].AsFloat(1f),
            ParryClass = a["parryClass"].AsString(), PoseIdle = a["poses"]["idle"].AsString(), PoseWalk = a["poses"]["walk"].AsString(), PoseRun = a["poses"]["run"].AsString(),
            HitAnims = a["hitAnimations"].Exists ? a["hitAnimations"].AsArray<string>() : null
        };
    }
}
