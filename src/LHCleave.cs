/*
 * Reads an item's "lhcleave" JSON attribute into a settings object, with each field falling back
 * to the same default as its initializer. From returns null when the attribute is absent, so
 * callers can treat null as an item without a cleave. LHCleave holds helpers: Guard scales
 * incoming damage while a guard deadline stored in entity attributes is still ahead, TimedStat
 * applies a temporary stat modifier, and Msg sends a localized error to a player.
 */
using System;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace LHArmory
{
    /// Параметры размашистого удара из атрибута вещи "lhcleave".
    public class LHCleaveProps
    {
        /// <summary>
        /// These initializers match the fallbacks in From and must be kept equal to them.
        /// </summary>
        public string Style = "hamstring";
        public string Animation = "lhdaneaxe-sweep";
        public string Profile = "arc";
        public float Seconds = 1.4f;
        public float Delay = 0.6f;
        public float Cooldown = 6;
        public float DamageMul = 0.8f;
        public float Range = 3;
        public float Arc = 70;
        public float TargetFalloff = 0.15f;
        public int MaxTargets = 5;
        public float EdgeMul = 0.5f;
        public float NearMul = 0.6f;
        public float TipFrom = 2.5f;
        public float Knockback = 0.3f;
        public int Wear = 1;
        public float GuardMul = 1f;
        public bool GuardKnockback;
        public bool LockWindup;
        public float RecoverSeconds;
        public float RecoverWalk;
        public float SlowWalk;
        public float SlowSeconds = 3;
        public float SweetDmgDown;
        public float SweetSeconds = 3;
        public float SweetRoot;
        public float SweetCdCut;
        public float SweetCdCutMax = 0.4f;

        public static LHCleaveProps From(CollectibleObject obj)
        {
            JsonObject j = obj?.Attributes?["lhcleave"];
            // A null or absent attribute means the item has no cleave.
            if (j == null || !j.Exists) return null;
            return new LHCleaveProps
            {
                Style = j["style"].AsString("hamstring"),
                Animation = j["animation"].AsString("lhdaneaxe-sweep"),
                Profile = j["profile"].AsString("arc"),
                Seconds = j["seconds"].AsFloat(1.4f),
                Delay = j["delay"].AsFloat(0.6f),
                Cooldown = j["cooldown"].AsFloat(6),
                DamageMul = j["damageMul"].AsFloat(0.8f),
                Range = j["range"].AsFloat(3),
                Arc = j["arc"].AsFloat(70),
                TargetFalloff = j["targetFalloff"].AsFloat(0.15f),
                MaxTargets = j["maxTargets"].AsInt(5),
                EdgeMul = j["edgeMul"].AsFloat(0.5f),
                NearMul = j["nearMul"].AsFloat(0.6f),
                TipFrom = j["tipFrom"].AsFloat(2.5f),
                Knockback = j["knockback"].AsFloat(0.3f),
                Wear = j["wear"].AsInt(1),
                GuardMul = j["guardMul"].AsFloat(1),
                GuardKnockback = j["guardKnockback"].AsBool(false),
                LockWindup = j["lockWindup"].AsBool(false),
                RecoverSeconds = j["recoverSeconds"].AsFloat(0),
                RecoverWalk = j["recoverWalk"].AsFloat(0),
                SlowWalk = j["slowWalk"].AsFloat(0),
                SlowSeconds = j["slowSeconds"].AsFloat(3),
                SweetDmgDown = j["sweetDmgDown"].AsFloat(0),
                SweetSeconds = j["sweetSeconds"].AsFloat(3),
                SweetRoot = j["sweetRoot"].AsFloat(0),
                SweetCdCut = j["sweetCdCut"].AsFloat(0),
                SweetCdCutMax = j["sweetCdCutMax"].AsFloat(0.4f)
            };
        }
    }

    public static class LHCleave
    {
        /// <summary>
        /// Entity attribute keys read by Guard: the deadline in world milliseconds, the damage
        /// multiplier, and whether knockback is cancelled.
        /// </summary>
        public const string GuardUntilKey = "lhcleaveGuardUntil";
        public const string GuardMulKey = "lhcleaveGuardMul";
        public const string GuardKbKey = "lhcleaveGuardKb";

        /// <summary>
        /// Returns damage unchanged for heals or once the deadline has passed; a missing key reads
        /// as 0 and so counts as expired. Knockback is zeroed before the damage check, so even a
        /// zero-damage hit loses it, and the source object itself is changed. E.g. multiplier 0.5
        /// turns 8 damage into 4.
        /// </summary>
        public static float Guard(Entity e, float damage, DamageSource src)
        {
            if (e == null || src == null || src.Type == EnumDamageType.Heal) return damage;
            if (e.Attributes.GetLong(GuardUntilKey) <= e.World.ElapsedMilliseconds) return damage;
            if (e.Attributes.GetBool(GuardKbKey)) src.KnockbackStrength = 0;
            if (damage <= 0) return damage;
            return damage * e.Attributes.GetFloat(GuardMulKey, 1f);
        }

        public static void TimedStat(ICoreAPI api, Entity e, string stat, string code, float value, float seconds)
        {
            // Does nothing when the entity has no stats, when seconds is not positive, or when the
            // value is zero and would change nothing.
            if (e?.Stats == null || seconds <= 0 || value == 0) return;
            LHStats.SetFor(api, e, stat, code, value, seconds);
        }

        public static void Msg(Entity e, string langKey, params object[] args)
        {
            // Only server players get the message; the bare key is the error code, and the
            // "lhinsignia:" prefixed key is looked up in the player's language.
            if ((e as EntityPlayer)?.Player is IServerPlayer sp)
                sp.SendIngameError(langKey, Lang.GetL(sp.LanguageCode, "lhinsignia:" + langKey, args));
        }
    }
}
