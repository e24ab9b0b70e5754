/*
 * Server ticks watch each player's right-hand swing animation, and when a swing starts OpenWindow
 * gives every nearby player who faces the swinger and holds a parry item a short timed window,
 * replicated to the client as a float for the indicator. A sneak press inside that window turns it
 * into an armed stance. A press with no window while an armed player is near, or a stance that
 * runs out unused, goes through Fumble and extends the cooldown. TryParry consumes the stance when
 * damage arrives, wears the item, may strike back, records a riposte target and returns a damage
 * multiplier. All timers are absolute world-millisecond deadlines in entity attributes, with 0
 * meaning unset, and the client plays a short parry animation when the hit timestamp changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;

namespace LHArmory
{
    /// <summary>
    /// Server and client share only the watched attributes FxKey and HitKey, and the instance
    /// fields below belong to one side each.
    /// </summary>
    public class LHParrySystem : ModSystem
    {
        // watched float: length of the open parry window, shown to the client as the indicator
        public const string FxKey = "lhparry";
        // server: until / armed / cooldown
        const string UntilKey = "lhparryUntil";
        /// <summary>
        /// Deadline of the armed stance. Only a value later than now lets TryParry catch a blow.
        /// </summary>
        const string ArmedKey = "lhparryArmed";
        /// <summary>
        /// Cooldown deadline. Arming needs it to have passed, and OpenWindow skips a player whose
        /// cooldown outlasts the window.
        /// </summary>
        const string CdKey = "lhparryCd";
        // watched long: time of the last successful parry, the client plays the parry animation for it
        internal const string HitKey = "lhparryHit";
        /// <summary>
        /// Last seen state of the swing animation, kept so only its start opens windows.
        /// </summary>
        const string SwingAnimKey = "lhparrySwingAnim";
        const string SneakKey = "lhparrySneak";
        /// <summary>
        /// Time of the last successful parry, reset to 0 once a riposte is taken.
        /// </summary>
        const string RiposteAtKey = "lhriposteAt";
        const string RiposteTargetKey = "lhriposteTarget";

        ICoreClientAPI capi;
        ICoreServerAPI sapi;
        /// <summary>
        /// Throttle stamp for swing warnings whose item could not be read.
        /// </summary>
        long lastSwingWarn;

        // ---------------- props ----------------

        public static LHParryProps PropsOf(EntityAgent e, out ItemSlot slot)
        {
            // The left hand is checked first, so a suitable left-hand item wins over the right.
            // Each item only counts in a hand its props allow, and slot stays null when neither
            // matches.
            slot = null;
            if (e == null) return null;
            var left = LHParryProps.Of(e.LeftHandItemSlot?.Itemstack?.Collectible);
            if (left != null && left.InLeft) { slot = e.LeftHandItemSlot; return left; }
            var right = LHParryProps.Of(e.RightHandItemSlot?.Itemstack?.Collectible);
            if (right != null && right.InRight) { slot = e.RightHandItemSlot; return right; }
            return null;
        }

        public static LHParryProps PropsOf(EntityAgent e) => PropsOf(e, out _);

        static string ClassOf(Entity attacker)
        {
            // An attacker whose right-hand item has no weapon props counts as light. An explicit
            // ParryClass wins, otherwise two-handed means heavy. "none" marks blows that cannot be
            // parried.
            var w = LHWeaponProps.Of((attacker as EntityAgent)?.RightHandItemSlot?.Itemstack?.Collectible);
            return w == null ? "light" : (w.ParryClass ?? (w.TwoHanded ? "heavy" : "light"));
        }

        // ---------------- geometry ----------------

        // the attacker stands in the arc that the player is watching. 180° = a full circle.
        static bool InFront(Entity defender, Entity attacker, float arc)
        {
            Vec3f view = defender.SidedPos.GetViewVector();
            double dx = attacker.SidedPos.X - defender.SidedPos.X;
            double dz = attacker.SidedPos.Z - defender.SidedPos.Z;
            // Only horizontal components are used, so height differences and pitch are ignored.
            double len = Math.Sqrt(view.X * view.X + view.Z * view.Z), dist = Math.Sqrt(dx * dx + dz * dz);
            // An attacker directly above or below, or a straight-down view, is always treated as
            // in front.
            if (len < 0.0001 || dist < 0.0001) return true;
            double dot = (view.X * dx + view.Z * dz) / (len * dist);
            // arc is a half-angle around the view direction. With arc 60 the attacker must be
            // within 60° either side, and with 180 cos is -1, so every direction passes.
            return dot >= Math.Cos(arc * GameMath.DEG2RAD);
        }

        // ---------------- riposte ----------------

        // After a successful parry, the next blow on the same attacker within `seconds` counts as a riposte (once).
        public static bool TakeRiposte(Entity by, Entity target, float seconds)
        {
            if (by == null || target == null) return false;
            long at = by.Attributes.GetLong(RiposteAtKey, 0), now = by.World.ElapsedMilliseconds;
            // A stamp of 0 means no riposte, and a stamp later than now is rejected. Example with
            // seconds 1.5: a parry at 10000 ms allows a blow at 11200 but not at 11600.
            if (at <= 0 || now < at || now - at > seconds * 1000f) return false;
            // Only the entity that was parried can be riposted.
            if (by.Attributes.GetLong(RiposteTargetKey, -1) != target.EntityId) return false;
            by.Attributes.SetLong(RiposteAtKey, 0);
            if ((by as EntityPlayer)?.Player is IServerPlayer p) p.SendIngameError("lhriposte", Lang.GetL(p.LanguageCode, "lhinsignia:riposte-ok"));
            return true;
        }

        /// <summary>
        /// A swing is about to land: open the parry window for every player in range who faces the attacker
        /// and holds a parry item.
        /// </summary>
        public static void OpenWindow(EntityAgent attacker)
        {
            // Only the server opens windows, and attackers of class "none" open none.
            if (attacker == null || attacker.Api?.Side != EnumAppSide.Server) return;
            if (ClassOf(attacker) == "none") return;
            long now = attacker.World.ElapsedMilliseconds;
            foreach (var pl in attacker.World.AllOnlinePlayers)
            {
                var e = pl?.Entity;
                if (e == null || e == attacker || !e.Alive) continue;
                var pp = PropsOf(e);
                // Range is a 3D distance to the swinger, and the defender must face the swinger
                // within the item's arc.
                if (pp == null || e.Pos.DistanceTo(attacker.Pos) > pp.Range || !InFront(e, attacker, pp.Arc)) continue;
                // An open window is never extended. A cooldown ending after the window would close
                // means a press inside it could not arm, so no window is opened.
                if (e.Attributes.GetLong(UntilKey) > now || e.Attributes.GetLong(CdKey) > now + (long)(pp.Window * 1000f)) continue;
                e.Attributes.SetLong(UntilKey, now + (long)(pp.Window * 1000f));
                // The window length goes to the client through the watched attribute. ServerTick
                // zeroes it when the window expires or is armed.
                e.WatchedAttributes.SetFloat(FxKey, pp.Window);
                if (pl is IServerPlayer f) f.SendIngameError(FxKey, Lang.GetL(f.LanguageCode, "lhinsignia:parry-hint"));
            }
        }

        // ---------------- server side ----------------

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            api.Event.RegisterGameTickListener(LHTicks.W("Parry ServerTick", _ => ServerTick()), 50);
        }

        /// <summary>
        /// How long the client keeps the parry animation running.
        /// </summary>
        const int ParryShowMs = 450;

        void ServerTick()
        {
            // Per player the order is: detect a swing (which may open windows for others), track
            // sneak, expire the stance, expire the window, then handle a sneak press.
            long now = sapi.World.ElapsedMilliseconds;
            foreach (var p in sapi.World.AllOnlinePlayers)
            {
                EntityAgent e = p?.Entity;
                // Offline players and players without an inventory are skipped.
                if (e == null || (p is IServerPlayer ip && ip.ConnectionState == EnumClientState.Offline) || p.InventoryManager == null) continue;

                try { WatchSwing(e); } catch (Exception ex)
                {
                    // the wind-up reads GetAttackPower/GetHeldTpHitAnimation of the item in hand every tick: a failure must not break the whole player loop
                    string item = null;
                    try { item = e.RightHandItemSlot?.Itemstack?.Collectible?.Code?.ToString(); } catch { }
                    // an unreadable item is throttled by time; a named collectible is logged once per session
                    if (item == null ? now - lastSwingWarn > 10000 : SwingFailItems.Add(item))
                    {
                        if (item == null) lastSwingWarn = now;
                        sapi.Logger.Warning("[lhinsignia] парирование, замах: игрок {0}, предмет в руке {1}: {2}", p.PlayerName, item ?? "(нет)", ex.ToString());
                    }
                }

                // sneak is mirrored into an attribute; only the press edge counts
                bool sneak = e.Controls.Sneak, was = e.Attributes.GetBool(SneakKey);
                // The attribute is written only on change.
                if (sneak != was) e.Attributes.SetBool(SneakKey, sneak);
                bool edge = sneak && !was;

                long armed = e.Attributes.GetLong(ArmedKey);
                // Clearing before Fumble makes the whiff fire once per expired stance.
                if (armed > 0 && armed <= now)
                {
                    // the stance ran out without a blow to parry
                    e.Attributes.SetLong(ArmedKey, 0);
                    var lp = PropsOf(e); if (lp != null) Fumble(e, p, lp, now, false);
                }

                long till = e.Attributes.GetLong(UntilKey);
                // An expired window is cleared and its indicator zeroed. till is reset so the
                // press below sees no window.
                if (till > 0 && till < now)
                {
                    e.Attributes.SetLong(UntilKey, 0);
                    if (e.WatchedAttributes.GetFloat(FxKey) > 0f) e.WatchedAttributes.SetFloat(FxKey, 0f);
                    till = 0;
                }

                // Everything below runs only on the tick the sneak key goes down.
                if (!edge) continue;
                var pr = PropsOf(e);
                if (pr == null)
                {
                    // no parry item in hand — drop the window and its indicator
                    if (till > 0) { e.Attributes.SetLong(UntilKey, 0); e.WatchedAttributes.SetFloat(FxKey, 0f); }
                    continue;
                }
                // A press during a live stance changes nothing.
                if (e.Attributes.GetLong(ArmedKey) > now) continue;    // already armed
                if (till <= 0)
                {
                    // no window open: pressed too early
                    if (ArmedNear(e, pr.Range)) Fumble(e, p, pr, now, true);
                }
                else if (e.Attributes.GetLong(CdKey) <= now)
                {
                    // the window turns into an armed stance and the indicator is cleared
                    e.Attributes.SetLong(UntilKey, 0);
                    // With Armed 0.4 and now 20000, the stance lasts until 20400.
                    e.Attributes.SetLong(ArmedKey, now + (long)(pr.Armed * 1000f));
                    e.WatchedAttributes.SetFloat(FxKey, 0f);
                }
            }
        }

        // A missed parry: the cooldown is extended and the player is told whether he was early or whiffed.
        static void Fumble(EntityAgent e, IPlayer p, LHParryProps pp, long now, bool early)
        {
            // A Fumble of 0 or less disables both the penalty and the message.
            if (pp.Fumble <= 0) return;
            long fumbled = now + (long)(pp.Fumble * 1000f);
            // The cooldown is only lengthened. With now 5000 and Fumble 1.5 the target is 6500,
            // and an existing 7000 is kept.
            if (e.Attributes.GetLong(CdKey) < fumbled) e.Attributes.SetLong(CdKey, fumbled);
            if (p is IServerPlayer ip) ip.SendIngameError("lhparryfumble", Lang.GetL(ip.LanguageCode, early ? "lhinsignia:parry-early" : "lhinsignia:parry-whiff"));
        }

        // is another player with a real weapon in hand nearby? Without one an early press is not punished
        static bool ArmedNear(EntityAgent e, float range)
        {
            foreach (var op in e.World.AllOnlinePlayers)
            {
                var oe = op?.Entity;
                // One block of slack beyond the parry range.
                if (oe == null || oe == e || !oe.Alive || oe.Pos.DistanceTo(e.Pos) > range + 1f) continue;
                var s = oe.RightHandItemSlot;
                // Attack power above 1.5 counts as a weapon. An item whose code throws counts as
                // unarmed.
                try { if (s?.Itemstack?.Collectible != null && s.Itemstack.Collectible.GetAttackPower(s.Itemstack) > 1.5f) return true; } catch { }
            }
            return false;
        }

        /// <summary>
        /// Item codes whose GetAttackPower or GetHeldTpHitAnimation threw. From then on their hit
        /// animation is read from the item attributes.
        /// </summary>
        static readonly HashSet<string> BadHitAnim = new();
        /// <summary>
        /// Item codes already logged for a failed swing check.
        /// </summary>
        static readonly HashSet<string> SwingFailItems = new();

        void WatchSwing(EntityAgent e)
        {
            if (e?.Attributes == null || sapi?.Logger == null) return;
            var slot = e.RightHandItemSlot; var st = slot?.Itemstack; var col = st?.Collectible;
            bool swinging = false;
            string tp = col?.Code?.ToString(); var am = e.AnimManager;
            // ItemLHWeapon holders are skipped, so this path never opens a window for them.
            if (col != null && col is not ItemLHWeapon && tp != null && !BadHitAnim.Contains(tp))
            {
                string an = null;
                // Only items above 1.5 attack power count. An item with no hit animation yields an
                // empty string, so no swing is seen.
                try { if (col.GetAttackPower(st) > 1.5f) an = col.GetHeldTpHitAnimation(slot, e) ?? ""; }
                catch (Exception ex)
                {
                    // The code goes into BadHitAnim, so later ticks take the attribute branch and
                    // this warning is logged once per item.
                    BadHitAnim.Add(tp); sapi.Logger.Warning("[lhinsignia] парирование: предмет {0} ({1}) — GetAttackPower/GetHeldTpHitAnimation упал на сервере, беру heldTpHitAnimation из атрибутов. {2}", tp, col.GetType().FullName, ex.ToString());
                }
                swinging = !string.IsNullOrEmpty(an) && am != null && am.IsAnimationActive(new[] { an });
            }
            else if (col != null && tp != null && BadHitAnim.Contains(tp))
            {
                string an = null; try { an = col.Attributes?["heldTpHitAnimation"]?.AsString(null); } catch { }
                swinging = !string.IsNullOrEmpty(an) && am != null && am.IsAnimationActive(new[] { an });
            }

            bool was = e.Attributes.GetBool(SwingAnimKey);
            if (swinging != was) e.Attributes.SetBool(SwingAnimKey, swinging);
            // Only the start of the animation opens windows, so one swing opens them once however
            // long it plays.
            if (swinging && !was) OpenWindow(e);
        }

        // Returns the multiplier of the incoming damage: 1 if the blow is not parried, otherwise the item's block multiplier.
        public static float TryParry(Entity target, DamageSource src, float damage)
        {
            // Anything not handled returns 1, which leaves the damage unchanged.
            if (target == null || damage <= 0 || src == null || target.Api?.Side != EnumAppSide.Server) return 1f;
            if (src is LHParrySource) return 1f;   // counter blow is neither blocked, nor countered (no infinite loop)
            // Only melee damage types can be parried.
            if (src.Type != EnumDamageType.BluntAttack && src.Type != EnumDamageType.SlashingAttack && src.Type != EnumDamageType.PiercingAttack) return 1f;
            var atk = src.SourceEntity;
            // A blow whose cause entity is set and differs from its source entity passes
            // unparried.
            if (atk == null || atk != (src.GetCauseEntity() ?? atk)) return 1f;
            if (target is not EntityAgent e) return 1f;

            long now = target.World.ElapsedMilliseconds;
            if (e.Attributes.GetLong(ArmedKey) <= now) return 1f;
            var p = PropsOf(e, out var mySlot);
            if (p == null) return 1f;
            // An attacker outside the arc leaves the stance armed for a later blow.
            if (!InFront(e, atk, p.Arc)) return 1f;
            e.Attributes.SetLong(ArmedKey, 0);      // one window — one blow, not a shield
            e.WatchedAttributes.SetFloat(FxKey, 0f);
            var plr = (e as EntityPlayer)?.Player as IServerPlayer;
            // the attacker's weapon decides the parry class
            string cls = ClassOf(atk);
            // The stance is already consumed here, so an unparryable blow uses it up without
            // starting a cooldown.
            if (cls == "none")
            {
                // cannot be parried: the blow goes through
                if (plr != null) plr.SendIngameError("lhparryfail", Lang.GetL(plr.LanguageCode, "lhinsignia:parry-chain"));
                return 1f;
            }
            bool heavy = cls == "heavy";
            // The cooldown is set outright from now, unlike Fumble, which only extends it.
            e.Attributes.SetLong(CdKey, now + (long)(p.Cooldown * 1000f));

            // The client compares this stamp with the last one it played, so each parry plays
            // once.
            e.WatchedAttributes.SetLong(HitKey, now);                // the client plays the parry animation
            // remember the attacker for a riposte
            e.Attributes.SetLong(RiposteAtKey, now);
            e.Attributes.SetLong(RiposteTargetKey, atk.EntityId);

            // The sound plays 1.2 blocks above the defender's feet.
            var sp = e.Pos.XYZ.Add(0, 1.2, 0);
            target.World.PlaySoundAt(new AssetLocation(p.Sound), sp.X, sp.Y, sp.Z, null, true, 16, 1f);

            // Heavy blows use HeavyWear and others use Wear. A missing stack in the matching slot
            // skips wear.
            int wear = heavy ? p.HeavyWear : p.Wear;
            if (wear > 0 && mySlot?.Itemstack != null) mySlot.Itemstack.Collectible.DamageItem(target.World, e, mySlot, wear);

            if (plr != null) plr.SendIngameError("lhparryok", Lang.GetL(plr.LanguageCode, heavy ? "lhinsignia:parry-heavy" : "lhinsignia:parry-ok"));

            // a light parry: a small counter blow on the attacker
            if (!heavy && p.ReflectMul > 0f && atk is EntityAgent ea && ea.Alive)
            {
                // The counter deals the incoming damage times ReflectMul, for example 6 × 0.25 =
                // 1.5. Its LHParrySource type makes TryParry ignore it, so it cannot be parried
                // back.
                ea.ReceiveDamage(new LHParrySource { Source = EnumDamageSource.Entity, SourceEntity = e, CauseEntity = e, Type = EnumDamageType.PiercingAttack, DamageTier = 3, KnockbackStrength = 0.2f }, damage * p.ReflectMul);
                if ((ea as EntityPlayer)?.Player is IServerPlayer ipr) ipr.SendIngameError("lhparried", Lang.GetL(ipr.LanguageCode, "lhinsignia:parry-reflected"));
            }
            else if ((atk as EntityPlayer)?.Player is IServerPlayer ia) ia.SendIngameError("lhparried", Lang.GetL(ia.LanguageCode, "lhinsignia:parry-blocked"));

            // A caller multiplying 8 damage by a BlockMul of 0.25 would apply 2.
            return heavy ? p.HeavyMul : p.BlockMul;
        }

        // ---------------- client side ----------------

        long seenEntity = -1;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            api.Event.RegisterGameTickListener(LHTicks.W("Parry ClientTick", _ => ClientTick()), 50);
        }

        long lastHit;
        string shownAnim;
        /// <summary>
        /// Raised for every parry shown, so only the newest stop callback acts.
        /// </summary>
        long shownSeq;

        void ClientTick()
        {
            try
            {
                var me = capi.World?.Player?.Entity; if (me == null) return;
                long hit = me.WatchedAttributes.GetLong(HitKey);
                // a new player entity: drop a stale hit instead of playing it
                if (me.EntityId != seenEntity) { seenEntity = me.EntityId; if (hit > 0) me.WatchedAttributes.SetLong(HitKey, 0); lastHit = hit; return; }
                if (hit <= 0) return;
                // The local copy is zeroed so the same stamp is not read on the next tick.
                me.WatchedAttributes.SetLong(HitKey, 0);
                // An equal stamp has already been played.
                if (hit == lastHit) return;
                lastHit = hit;
                // play the parry animation of the item in hand for a short while
                var p = PropsOf(me);
                // Without parry props in hand, a fixed default animation is used.
                string an = p?.Animation ?? "lhdagger-parry";
                // A different animation still running from an earlier parry is stopped before the
                // new one starts.
                if (shownAnim != null && shownAnim != an) me.AnimManager.StopAnimation(shownAnim);
                me.AnimManager.StartAnimation(an);
                shownAnim = an;
                long seq = ++shownSeq;
                capi.Event.RegisterCallback(_ =>
                {
                    // A newer parry has taken over, so this older callback leaves its animation
                    // running.
                    if (seq != shownSeq) return;
                    capi.World?.Player?.Entity?.AnimManager?.StopAnimation(an);
                    shownAnim = null;
                }, ParryShowMs);
            }
            catch (Exception ex) { capi.Logger.Warning("[lhinsignia] парирование (клиент): {0}", ex.Message); }
        }
    }

    /// <summary>
    /// Marker type for counter blows. TryParry ignores damage of this type.
    /// </summary>
    public class LHParrySource : DamageSource { }
}
