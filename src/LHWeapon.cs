/*
 * Shared helpers that drive a held weapon's animations and its tooltip. StartHitIfIdle and
 * StartExtra start hit and full-body animations. PickHitAnim chooses among a weapon's hit
 * animations and keeps that choice for the rest of a swing by storing it in the entity's
 * attributes. PoseFor picks a movement pose, and ClearStaleHeld resets a player's held-animation
 * records once that pose has stopped. AppendInfo turns LHWeaponProps into one localized tooltip
 * line per active effect.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace LHArmory
{
    public static class LHWeapon
    {
        /// <summary>
        /// Entity attribute keys holding the last hit animation PickHitAnim chose and the
        /// elapsed-milliseconds time of that choice.
        /// </summary>
        private const string PickKey = "lhweaponHitPick", PickAtKey = "lhweaponHitPickAt";
        /// <summary>
        /// Starts the item's third-person hit animation only when none is running, so calling it on
        /// every tick of a held attack does not restart the swing. Players go through
        /// PlayerAnimationManager's held-hit slot, other agents check the named animation directly,
        /// and an empty code does nothing.
        /// </summary>
        public static void StartHitIfIdle(CollectibleObject item, ItemSlot slot, EntityAgent byEntity)
        {
            string anim = item.GetHeldTpHitAnimation(slot, byEntity);
            if (string.IsNullOrEmpty(anim)) return;
            PlayerAnimationManager pam = byEntity.AnimManager as PlayerAnimationManager;
            if (pam != null) { if (!pam.IsHeldHitActive(0.95f)) pam.StartHeldHitAnim(anim); }
            else if (!byEntity.AnimManager.IsAnimationActive(anim)) byEntity.AnimManager.StartAnimation(anim);
        }

        /// <summary>
        /// Plays code as an extra animation on the twelve listed body elements, each at weight 100
        /// with Average blending, easing in at 8 and out at 10. An empty code or a missing
        /// AnimManager makes it a no-op.
        /// </summary>
        public static void StartExtra(EntityAgent by, string code)
        {
            if (string.IsNullOrEmpty(code) || by?.AnimManager == null) return;
            AnimationMetaData m = new AnimationMetaData { Code = code, Animation = code, BlendMode = EnumAnimationBlendMode.Average, EaseInSpeed = 8, EaseOutSpeed = 10 };
            foreach (string el in new[] { "LowerTorso", "UpperTorso", "Head", "UpperArmR", "LowerArmR", "UpperArmL", "LowerArmL", "ItemAnchor", "UpperFootR", "LowerFootR", "UpperFootL", "LowerFootL" })
            { m.ElementWeight[el] = 100; m.ElementBlendMode[el] = EnumAnimationBlendMode.Average; }
            by.AnimManager.TryStartAnimation(m);
        }

        /// <summary>
        /// Picks a random entry of list, but keeps the previous pick while it is still in list and
        /// either a held hit is active or under 400 ms have passed since it was chosen. E.g. picked
        /// at 10000 ms, a call at 10250 returns it again, while a call at 10500 with no held hit
        /// draws anew (possibly the same entry). An empty list gives fallback; without a world, the
        /// first entry is returned and nothing is stored.
        /// </summary>
        public static string PickHitAnim(EntityAgent e, string[] list, string fallback)
        {
            if (list == null || list.Length == 0) return fallback;
            if (e?.World == null) return list[0];
            long now = e.World.ElapsedMilliseconds;
            string picked = e.Attributes.GetString(PickKey);
            if (picked != null && Array.IndexOf(list, picked) >= 0
                && ((e.AnimManager as PlayerAnimationManager)?.IsHeldHitActive(1f) == true
                    || (now >= e.Attributes.GetLong(PickAtKey) && now - e.Attributes.GetLong(PickAtKey) < 400))) return picked;
            string next = list[e.World.Rand.Next(list.Length)];
            e.Attributes.SetString(PickKey, next);
            e.Attributes.SetLong(PickAtKey, now);
            return next;
        }

        /// <summary>
        /// Only players are handled, and a null pose does nothing; the third-person manager is
        /// always checked, the first-person one only on the client side.
        /// </summary>
        public static void ClearStaleHeld(EntityAgent agent, string pose)
        {
            if (pose == null || !(agent is EntityPlayer epl)) return;
            ClearStale(epl.TpAnimManager, pose);
            if (epl.Api?.Side == EnumAppSide.Client) ClearStale(epl.SelfFpAnimManager, pose);
        }

        /// <summary>
        /// Forgets a held use or hit record only when it still names this pose and that animation
        /// is no longer active, so records of other animations and a pose still playing are left
        /// alone.
        /// </summary>
        private static void ClearStale(PlayerAnimationManager pam, string pose)
        {
            if (pam == null) return;
            if (pam.lastRunningHeldUseAnimation == pose && !pam.IsHeldUseActive()) pam.lastRunningHeldUseAnimation = null;
            if (pam.lastRunningHeldHitAnimation == pose && !pam.IsHeldHitActive(1f)) pam.lastRunningHeldHitAnimation = null;
        }

        /// <summary>
        /// Server controls win over local ones when present, and null controls give idle. Mounted,
        /// floor-sitting, swimming, climbing or sneaking agents get null, meaning no pose. A
        /// sprinting mover gets run, else walk, else idle; e.g. run null and walk "w" gives "w".
        /// </summary>
        public static string PoseFor(EntityAgent agent, string idle, string walk, string run)
        {
            EntityControls c = agent.ServerControls ?? agent.Controls;
            if (c == null) return idle;
            if (agent.MountedOn != null || c.FloorSitting || agent.Swimming || c.IsClimbing || c.Sneak) return null;
            if (c.TriesToMove) return c.Sprint ? (run ?? walk ?? idle) : (walk ?? idle);
            return idle;
        }

        /// <summary>
        /// Appends one line per effect in this fixed order and skips effects at their neutral
        /// value; a null props object adds nothing. Fractions become whole percents via Math.Round,
        /// e.g. KnockoutChance 0.35 shows 35, and negative walk changes are negated, so StunWalk
        /// -0.5 shows 50.
        /// </summary>
        public static void AppendInfo(LHWeaponProps p, StringBuilder dsc)
        {
            if (p == null) return;
            if (p.TwoHanded) dsc.AppendLine(Lang.Get("lhinsignia:weapon-twohanded"));
            // Knockback must exceed 1.01, so the default of 1 adds no line.
            if (p.Knockback > 1.01f) dsc.AppendLine(Lang.Get("lhinsignia:weapon-knockback", p.Knockback));
            // The knockout line also needs LHWeaponKnockout.Available; the head-only flag picks
            // the text key.
            if (p.KnockoutChance > 0 && LHWeaponKnockout.Available) dsc.AppendLine(Lang.Get(p.KnockoutHeadOnly ? "lhinsignia:weapon-knockout-head" : "lhinsignia:weapon-knockout", (int)System.Math.Round(p.KnockoutChance * 100), p.KnockoutMin, p.KnockoutMax));
            if (p.StunSeconds > 0) dsc.AppendLine(Lang.Get(p.StunMountedOnly ? "lhinsignia:weapon-stun-mounted" : "lhinsignia:weapon-stun", p.StunSeconds, (int)System.Math.Round(-p.StunWalk * 100)));
            if (p.MountedMul != 1 || p.FootMul != 1) dsc.AppendLine(Lang.Get("lhinsignia:weapon-mounted", (int)System.Math.Round(p.MountedMul * 100), (int)System.Math.Round(p.FootMul * 100)));
            // Multipliers show only their bonus: ComboMul 1.25 shows 25.
            if (p.ComboMul > 1) dsc.AppendLine(Lang.Get("lhinsignia:weapon-combo", (int)System.Math.Round((p.ComboMul - 1) * 100), p.ComboSeconds));
            if (p.HeavyMul != 1 && p.HeavyArmor != null) dsc.AppendLine(Lang.Get("lhinsignia:weapon-heavyarmor", (int)System.Math.Round(p.HeavyMul * 100)));
            if (p.BreakChance > 0 && p.BreakDurability > 0 && p.BreakArmor != null) dsc.AppendLine(Lang.Get("lhinsignia:weapon-breakarmor", (int)System.Math.Round(p.BreakChance * 100), p.BreakDurability));
            if (p.RiposteMul > 1) dsc.AppendLine(Lang.Get("lhinsignia:weapon-riposte", (int)System.Math.Round((p.RiposteMul - 1) * 100), p.RiposteSeconds));
            if (p.HeadStunSeconds > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-headstun", p.HeadStunSeconds, (int)System.Math.Round(-p.HeadStunWalk * 100)));
            if (p.StuckChance > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-stuck", (int)System.Math.Round(p.StuckChance * 100), p.StuckSeconds));
            if (p.ArmorPierce > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-armorpierce", (int)System.Math.Round(p.ArmorPierce * 100)));
            if (p.ShieldPierce > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-shieldpierce", (int)System.Math.Round(p.ShieldPierce * 100)));
            if (p.ShieldWear > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-shieldwear", p.ShieldWear));
            if (p.ShieldBreak > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-shieldbreak", (int)System.Math.Round(p.ShieldBreak * 100)));
            if (p.ShieldHook > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-shieldhook", p.ShieldHook));
            if (p.ShieldDisarm > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-shieldpin", (int)System.Math.Round(p.ShieldDisarm * 100), p.PinSeconds, (int)System.Math.Round(p.DisarmChance * 100), p.DisarmDistance));
            // A chance below 1 picks the variant that also shows the percentage.
            if (p.BleedDamage > 0) dsc.AppendLine(p.BleedChance < 1 ? Lang.Get("lhinsignia:weapon-bleed-chance", (int)System.Math.Round(p.BleedChance * 100), p.BleedDamage, p.BleedSeconds) : Lang.Get("lhinsignia:weapon-bleed", p.BleedDamage, p.BleedSeconds));
            if (p.BleedDamage > 0 && p.BleedCritChance > 0 && p.BleedCritMul > 1) dsc.AppendLine(Lang.Get("lhinsignia:weapon-bleed-crit", (int)System.Math.Round(p.BleedCritChance * 100), (int)System.Math.Round((p.BleedCritMul - 1) * 100)));
            if (p.BleedDamage > 0 && p.BleedArmorChance.TryGetValue("plate", out float bp)) dsc.AppendLine(Lang.Get("lhinsignia:weapon-bleed-plate", (int)System.Math.Round(bp * 100)));
            if (p.FatigueSwings > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-fatigue", p.FatigueSwings, p.FatigueSeconds, (int)System.Math.Round(-p.FatigueWalk * 100)));
            // The plus sign is added by hand because a negative integer already prints its minus:
            // AnimalMul 1.2 shows +20, and 0.8 shows -20.
            if (p.AnimalMul != 1) dsc.AppendLine(Lang.Get("lhinsignia:arrow-animals", (p.AnimalMul > 1 ? "+" : "") + ((int)System.Math.Round((p.AnimalMul - 1) * 100)).ToString()));
            if (p.ChargeMul > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-charge", p.ChargeMul));
            if (p.DamageSpread > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-spread", (int)System.Math.Round(p.DamageSpread * 100)));
            // Shown only when a real window was configured, that is, when end comes after start.
            if (p.HitWindowEnd > p.HitWindowStart) dsc.AppendLine(Lang.Get("lhinsignia:weapon-hitwindow", p.HitCone));
            if (p.Cooldown > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-cooldown", p.Cooldown));
            if (p.MissCooldown > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-miss", p.MissCooldown, (int)System.Math.Round(-p.MissWalk * 100)));
            if (p.SelfHitChance > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-selfhit", (int)System.Math.Round(p.SelfHitChance * 100)));
            if (p.DurabilityPerHit > 1) dsc.AppendLine(Lang.Get("lhinsignia:weapon-dulls", p.DurabilityPerHit));
            if (p.RecoverSeconds > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-recover", p.RecoverSeconds, (int)System.Math.Round(-p.RecoverWalk * 100)));
            if (p.Stats.TryGetValue("rangedWeaponsAcc", out float c)) dsc.AppendLine(Lang.Get("lhinsignia:weapon-accuracy", (c > 0 ? "+" : "") + ((int)System.Math.Round(c * 100)).ToString()));
            if (p.Stats.TryGetValue("bowDrawingStrength", out float d)) dsc.AppendLine(Lang.Get("lhinsignia:weapon-drawstrength", (d > 0 ? "+" : "") + ((int)System.Math.Round(d * 100)).ToString()));
            if (p.MinDraw > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-mindraw", p.MinDraw));
            if (p.AimWalk != 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-aimwalk", (int)System.Math.Round(p.AimWalk * 100)));
            // Shows 0.65 minus QuickDraw rounded to two places, e.g. QuickDraw 0.15 shows 0.5.
            if (p.QuickDraw > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-quickdraw", System.Math.Round(0.65 - p.QuickDraw, 2)));
            if (p.RainWear > 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-rainwear", p.RainWear));
            if (p.WalkSpeed != 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-walkspeed", (int)System.Math.Round(p.WalkSpeed * 100)));
            if (p.HungerRate != 0) dsc.AppendLine(Lang.Get("lhinsignia:weapon-hunger", (int)System.Math.Round(p.HungerRate * 100)));
        }
    }
}
