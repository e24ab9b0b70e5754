/*
 * Jobs 10 to 16: the defender chain, shield blocking, the shield pin and disarm, the attacker's
 * on-hit effects, the aimed armour zone and pierce, knockouts and parries, driven through the
 * stand-in game. Ann (local) and bob (server-side) stand two blocks apart, facing each other.
 */
using System;
using System.Linq;
using LHArmory;
using LHCore;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

namespace LHInsignia.Tests
{
    /// <summary>
    /// Each test drives one or two duels through the game object from Start and checks health, stat
    /// modifiers, error codes, messages, sounds and packets on the server entities. A few tests
    /// read client state instead.
    /// </summary>
    public class HitsTests : Play
    {
        /// <summary>
        /// Duel replaces g, A and B each time it is called. A test that calls Duel again, as the
        /// pin and knockout tests do, works on a new game from then on.
        /// </summary>
        StandInGame g;
        JoinedPlayer A, B;
        /// <summary>
        /// Ae and Be are the server-side entities. Health, stats and attributes asserted through
        /// them show the server's view; the parry test reads A.Client.Entity when it needs the
        /// client's animations.
        /// </summary>
        EntityPlayer Ae => A.Server.Entity;
        EntityPlayer Be => B.Server.Entity;

        /// <summary>
        /// Duel starts a game with the given seed and justice flag and joins ann at the default
        /// spot and bob two blocks away on z, not local. It turns bob to face ann, arms ann unless
        /// weapon is null, aims at bob's body and ticks 100 before the test acts.
        /// </summary>
        void Duel(string weapon, int seed = 1, bool justice = false)
        {
            g = Start(seed, justice);
            A = g.Join("ann");
            B = g.Join("bob", 0, 0, 2, local: false);
            // A yaw of pi makes bob face ann. The shield tests turn him to 0 to expose his back,
            // and turn him back to pi to restore the front.
            g.Look(Be, (float)Math.PI);
            if (weapon != null) g.Give(A, weapon);
            Aim(1.0);
            g.Tick(100);
        }

        /// <summary>Ann looks at bob's body at height h above his feet.</summary>
        void Aim(double h) => g.LookAt(Ae, Be.Pos.X, Be.Pos.Y + h, Be.Pos.Z);

        /// <summary>Every later World.Rand roll on the server gives v.</summary>
        void Roll(double v) => g.Server.WorldImpl.Rand = new Fixed(v);
        /// <summary>
        /// Sample is overridden as well as NextDouble, so Random methods built on Sample also
        /// return v. This lets a test pick which side of a chance check a roll falls on, for
        /// example 0.4 against the disarm chance of 0.35.
        /// </summary>
        class Fixed : Random { readonly double v; public Fixed(double v) { this.v = v; } public override double NextDouble() => v; protected override double Sample() => v; }

        /// <summary>What t (bob) lost to a blow (ann's plain attack); then t is healed, gates pass and both stand back.</summary>
        float Took(Action blow = null, Entity t = null, int wait = 2100)
        {
            // Passing Ae as t lets the parry tests measure ann's loss while the blow comes from
            // bob.
            t ??= Be;
            float h = g.Health(t);
            (blow ?? (() => g.ServerAttack(A, Be.EntityId)))();
            // d is health before minus health after, so a result of 4 means four points lost. The
            // heal below does not enter the result, because it comes after d is taken.
            float d = h - g.Health(t);
            // Healing 40 after every blow stops losses from adding up, so each Took in a test
            // starts from the health the previous one started from.
            t.ReceiveDamage(new DamageSource { Type = EnumDamageType.Heal }, 40);
            // The default wait of 2100 lets timed effects from the blow lapse before the next one.
            // The shield hook test passes 1700 so that its next blow lands inside the hook's 2 s.
            g.Tick(wait);
            // Both players go back to their Duel spots after knockback or after a test moves them;
            // the overhead shield case relies on this to stand down again.
            g.Teleport(Ae, 0, 0, 0);
            g.Teleport(Be, 0, 0, 2);
            return d;
        }

        /// <summary>
        /// Strike goes through the client, selecting bob and left-clicking. g.ServerAttack applies
        /// a hit on the server directly.
        /// </summary>
        void Strike() { g.Select(A, Be); g.LeftClick(A); }
        void Sneak(JoinedPlayer p, bool on) => g.SetControl(p, EnumEntityAction.Sneak, on);
        /// <summary>
        /// A pin shows up as a walkspeed modifier keyed "lhpinned"; the disarm test finds it on
        /// both the pinned target and the holder.
        /// </summary>
        bool Pinned(Entity e) => e.Stats["walkspeed"].ValuesByKey.ContainsKey("lhpinned");
        int Durability(ItemSlot s) => s.Itemstack.Collectible.GetRemainingDurability(s.Itemstack);

        /// <summary>
        /// Shoot holds the right button for 1100 ms, then releases. Taking the largest EntityId
        /// returns the arrow from this shot rather than one left over from an earlier Shoot in the
        /// same test.
        /// </summary>
        EntityLHArrow Shoot()
        {
            g.RightDown(A); g.Tick(1100); g.RightUp(A);
            return g.Server.Entities.Values.OfType<EntityLHArrow>().MaxBy(e => e.EntityId);
        }

        [Fact]
        public void DefenderChainWakesScalesByExposedWeaponAndAsksAccessoryArmour()
        {
            // Knocking bob out for 30 and then striking checks that the blow wakes him. The
            // expected health is 20 - (4 * 1.2 - 1) = 16.2: the sword's 4 is scaled to 4.8, then
            // the hook takes 1 off.
            Duel("lhinsignia:sword", justice: true);
            g.Give(B, "lhinsignia:dagger");
            double hy = -1;
            // The hook records the hit height it receives and returns one point less. It is
            // static, so finally resets it to keep it from reaching other tests.
            LHArmoryHooks.AccessoryArmor = (pl, d, src, y) => { hy = y; return d - 1; };
            try
            {
                LHBridge.KnockOut(Be, 30);
                g.LeftClick(A);
                g.Tick(300);
                Assert.False(LHKeys.IsKnockedOut(Be));
                Assert.Equal(20 - (4 * 1.2f - 1), g.Health(Be), 3);
                // A height of 1.0 matches the Aim(1.0) that Duel set.
                Assert.Equal(1.0, hy, 2);
            }
            finally { LHArmoryHooks.AccessoryArmor = null; }
        }

        [Fact]
        public void NoAttackShieldOrShockedAttackerDealsNothing()
        {
            Duel("lhinsignia:sword");
            // With the tower shield in ann's slot 10 her attack deals nothing. The slot is cleared
            // before the next case, so only the LeftKey value of 3 can account for the second
            // zero.
            g.Give(A, "lhinsignia:towershield", 10);
            Assert.Equal(0, Took());
            A.Server.Inventories.Hotbar[10].Itemstack = null;
            Assert.Equal(0, Took(() => { Ae.WatchedAttributes.SetFloat(LHUnhorsedSystem.LeftKey, 3); g.ServerAttack(A, Be.EntityId); }));
            // With LeftKey back at 0 the plain sword blow deals its full 4, which shows that the
            // two zeros above came from the shield and the key.
            Ae.WatchedAttributes.SetFloat(LHUnhorsedSystem.LeftKey, 0);
            Assert.Equal(4, Took());
        }

        [Fact]
        public void ArrowsStopAtArmourOfTheirHeightAndAtShields()
        {
            Duel("lhinsignia:longbow");
            // Arrows aimed at 0.8 meet the body plate in character slot 13, which reports zone
            // tier 3.
            g.Give(A, "lhinsignia:arrow-broadhead", 1, 5);
            g.GiveInto(B, "character", 13, "game:armor-body-plate-iron");
            Aim(0.8);
            var arrow = Shoot();
            g.Tick(100);
            Assert.True(arrow.ArmorStopped);
            Assert.Equal(3, arrow.ArmorZoneTier);
            B.Server.Inventories.Character[13].Itemstack = null;
            g.Give(B, "lhinsignia:shield", 10);
            double speed = -1;
            // The hook records the arrow's speed when armour is asked. The test expects 0, along
            // with a passive shield message, once bob holds a shield and no plate.
            LHArmoryHooks.AccessoryArmor = (pl, d, src, y) => { speed = src.SourceEntity.Pos.Motion.Length(); return d; };
            try
            {
                arrow = Shoot();
                g.Tick(100);
                Assert.False(arrow.ArmorStopped);
                Assert.Equal(0, speed);
                Assert.Contains(B.Server.Messages, m => m.Text.EndsWith("(passive)"));
            }
            finally { LHArmoryHooks.AccessoryArmor = null; }
        }

        [Fact]
        public void ShieldBlockAbsorbsLogsSoundsSignalsWearsAndMovesTheHitPositionBack()
        {
            Duel("lhinsignia:sword");
            g.Give(B, "lhinsignia:shield", 10);
            // Sneaking with the shield in slot 10 makes the block active; Roll(0.5) sets the
            // result of the chance rolls.
            Sneak(B, true);
            Roll(0.5);
            Vec3d moved = null, back = null;
            // The position is cloned because the later MeleeHit hook sees a different HitPosition;
            // without the clone, moved could show the later value.
            LHArmoryHooks.AccessoryArmor = (pl, d, src, y) => { moved = src.HitPosition.Clone(); return d; };
            LHBridge.MeleeHit = (a, t, src) => back = src.HitPosition;
            try { g.LeftClick(A); g.Tick(300); }
            finally { LHArmoryHooks.AccessoryArmor = null; LHBridge.MeleeHit = null; }
            // The block takes 2 of the sword's 4, leaving 18. One block wears the shield from 300
            // to 299.
            Assert.Equal(18, g.Health(Be), 3);
            Assert.Contains((-5, "2 of 4 damage blocked by shield (active)"), B.Server.Messages);
            Assert.Contains(g.Sounds, s => s.Found && s.Location.ToString() == "game:sounds/held/shieldblock-wood-light.ogg");
            Assert.Contains(g.EntityPackets, p => p.EntityId == Be.EntityId && p.PacketId == 200 && SerializerUtil.Deserialize<string>(p.Data) == "shieldBlockL");
            Assert.Equal(299, Durability(B.Server.Inventories.Hotbar[10]));
            Assert.Equal(1, moved.Z, 3);
            Assert.Equal(new Vec3d(0, 1, 0).ToString(), back.ToString());
        }

        [Fact]
        public void ShieldCoversOnlyItsSectorHeightAndLevelAndPierceWearFullBlockFollowTheWeapon()
        {
            Duel("lhinsignia:sword");
            g.Give(B, "lhinsignia:shield", 10);
            Sneak(B, true);
            Roll(0.5);
            g.Look(Be, 0);
            // Facing away from ann, bob's shield covers nothing and the full 4 lands.
            Assert.Equal(4, Took());                      // from behind
            g.Look(Be, (float)Math.PI);
            Aim(0.3);
            Assert.Equal(4, Took());                      // below minHitY
            Aim(1.0);
            // The rock at y 2 gives ann a place to stand at y 3 above bob, so the next blows come
            // from overhead.
            g.PlaceBlock("game:rock", new BlockPos(0, 2, 1));
            g.Teleport(Ae, 0.5, 3, 1.5);
            g.Teleport(Be, 0.5, 0, 2);
            Assert.Equal(4, Took(() => g.ServerAttack(A, Be.EntityId)));   // from overhead
            // A pitch of -1.4 turns bob's view up toward ann, and only then does the overhead blow
            // lose 2.
            g.Look(Be, (float)Math.PI, -1.4f);
            Assert.Equal(2, Took(() => g.ServerAttack(A, Be.EntityId)));   // overhead, shield raised to it
            g.Look(Be, (float)Math.PI);
            Sneak(B, false);
            // Without sneaking the block is passive. A roll of 0.4 passes the passive chance of
            // 0.5, and the message says so.
            Roll(0.4);
            Assert.Equal(2, Took());                      // passive chance 0.5
            Assert.Equal((-5, "2 of 4 damage blocked by shield (passive)"), B.Server.Messages.Last());
            Sneak(B, true);
            Roll(0.5);
            g.Give(A, "lhinsignia:flail");
            // The flail's 5 less half of the 2 absorbed gives 4.
            Assert.Equal(4, Took());                      // 5 less half the absorption of 2
            g.Give(A, "lhinsignia:warhammer");
            g.Give(B, "lhinsignia:shield", 10);
            Took();
            // A fresh shield takes a single warhammer blow, leaving 300 - 1 - 3 - 15 = 281.
            Assert.Equal(300 - 1 - 3 - 15, Durability(B.Server.Inventories.Hotbar[10]));
            g.Give(B, "lhinsignia:towershield", 10);
            Assert.Equal(0, Took());                      // full block when active
        }

        [Fact]
        public void ShieldHookDisablesTheShieldsForLaterHits()
        {
            // The first daneaxe blow against the raised shield loses 3 and sets the hook. wait:
            // 1700 keeps the second blow inside the 2 s hook, so it lands the full 5. The default
            // wait of 2100 that follows lets the hook end, and the block returns.
            Duel("lhinsignia:daneaxe");
            g.Give(B, "lhinsignia:shield", 10);
            Sneak(B, true);
            Roll(0.5);
            Assert.Equal(3, Took(wait: 1700));
            Assert.Contains("lhshieldhook", g.ErrorCodes(B));
            Assert.Equal(5, Took());                      // within the 2 s hook: no block
            Assert.Equal(3, Took());
        }

        [Fact]
        public void ShieldDisarmWeaponPinsAndAPullFlingsTheShieldAway()
        {
            Duel("lhinsignia:guisarme");
            g.Give(B, "lhinsignia:shield", 10);
            // Roll(0.4) lets the strike pin bob: his walkspeed modifier is -1 and ann is marked
            // pinned too.
            Roll(0.4);
            Strike();
            Assert.Equal((-1f, true), (Be.Stats["walkspeed"].ValuesByKey["lhpinned"].Value, Pinned(Ae)));
            Assert.Contains("lhpinned", g.ErrorCodes(B));
            Assert.Contains("lhpinok", g.ErrorCodes(A));
            g.Tick(1100);
            // The pull reuses the roll of 0.4, which misses the 0.35 disarm chance. Rolling 0.3
            // then lets the second pull succeed.
            g.RightDown(A); g.RightUp(A);                 // 0.4 misses the disarm chance of 0.35
            Assert.Contains("lhpullfail", g.ErrorCodes(A));
            Roll(0.3);
            Sneak(B, true);
            g.Tick(1100);
            Assert.True(Be.AnimManager.IsAnimationActive("raiseshield-left"));
            g.RightDown(A); g.RightUp(A);
            Assert.Null(B.Server.Inventories.Hotbar[10].Itemstack);
            Assert.False(Be.AnimManager.IsAnimationActive("raiseshield-left"));   // the flung shield's raise stops
            var item = g.Server.Entities.Values.OfType<EntityItem>().Single();
            Assert.Equal("lhinsignia:shield", item.Itemstack.Collectible.Code.ToString());
            Assert.Equal(Be.PlayerUID, item.WatchedAttributes.GetString("byPlayerUid"));
            // Positive z motion sends the shield away from ann, who stands at z 0 while bob is at
            // z 2.
            Assert.True(item.Pos.Motion.Z > 0);
            Assert.False(Pinned(Be) || Pinned(Ae));
            Assert.Contains("lhdisarm", g.ErrorCodes(B));
            Assert.Contains("lhdisarmok", g.ErrorCodes(A));
        }

        [Fact]
        public void PinEndsOnExpiryDistanceSneakNoShieldOrTheHoldersDeath()
        {
            // The lambdas read g, A and B when they run, so each one acts on the game made by that
            // pass's Duel. The five cases are: expiry, distance, ann sneaking, the shield removed,
            // and ann's death.
            Action[] ends = { () => g.Tick(4000), () => g.Teleport(Be, 0, 0, 9), () => Sneak(A, true), () => B.Server.Inventories.Hotbar[10].Itemstack = null, () => g.Kill(Ae) };
            foreach (var end in ends)
            {
                Duel("lhinsignia:guisarme");
                g.Give(B, "lhinsignia:shield", 10);
                Roll(0.4);
                Strike();
                g.Tick(500);
                Assert.True(Pinned(Be));
                end();
                g.Tick(100);
                Assert.False(Pinned(Be) || Pinned(Ae));
                Assert.Contains("lhpinfree", g.ErrorCodes(B));
            }
            Duel("lhinsignia:guisarme");
            g.Give(B, "lhinsignia:shield", 10);
            // Cid joins beside bob with a guisarme. His blow moves the pin to himself: bob stays
            // pinned and ann is freed.
            var C = g.Join("cid", 2, 0, 2, local: false);
            g.Give(C, "lhinsignia:guisarme");
            Roll(0.4);
            Strike();
            g.Tick(600);
            g.ServerAttack(C, Be.EntityId);               // a second holder takes the pin over
            Assert.True(Pinned(Be) && Pinned(C.Server.Entity));
            Assert.False(Pinned(Ae));
        }

        [Fact]
        public void AttackerEffectsStunHeadStunAndCallTheMeleeHitSlot()
        {
            Duel("lhinsignia:warhammer");
            // Aiming at 1.6 hits the head, which adds the head stun to the plain stun.
            Aim(1.6);
            EntityAgent by = null;
            LHBridge.MeleeHit = (a, t, src) => by = a;
            try { Strike(); }
            finally { LHBridge.MeleeHit = null; }
            Assert.Same(Ae, by);
            // ws is the live modifier dictionary, so the later checks see entries being removed as
            // ticks pass.
            var ws = Be.Stats["walkspeed"].ValuesByKey;
            Assert.Equal((-0.5f, -0.6f), (ws["lhstun"].Value, ws["lhheadstun"].Value));
            Assert.Contains("lhheadstun", g.ErrorCodes(B));
            Assert.Contains("lhheadstunok", g.ErrorCodes(A));
            // After 1100 ms the plain stun is gone while the head stun remains. It is gone too
            // after another 1000.
            g.Tick(1100);
            Assert.False(ws.ContainsKey("lhstun"));
            Assert.True(ws.ContainsKey("lhheadstun"));
            g.Tick(1000);
            Assert.False(ws.ContainsKey("lhheadstun"));
            Aim(1.0);
            Took();
            Assert.False(ws.ContainsKey("lhheadstun"));  // a body hit does not daze
        }

        [Fact]
        public void KnockbackScalesStunNeedsTheSaddleAndAWeaponMayStick()
        {
            Duel("lhinsignia:zweihander");
            Took(() =>
            {
                g.ServerAttack(A, Be.EntityId);
                // The knockback direction is checked inside the blow because Took's wait and
                // teleports come before it returns. Both parts are scaled by 1.4: 0.28 on z and
                // 0.07 on y.
                Assert.Equal(0.2 * 1.4, Be.WatchedAttributes.GetDouble("kbdirZ"), 3);
                Assert.Equal(0.05 * 1.4, Be.WatchedAttributes.GetDouble("kbdirY"), 3);
            });
            var ws = Be.Stats["walkspeed"].ValuesByKey;
            g.Give(A, "lhinsignia:lance");
            Took(() => { g.ServerAttack(A, Be.EntityId); Assert.False(ws.ContainsKey("lhstun")); });   // on foot
            // The lance stuns only while ann rides the spawned horse; the same blow on foot adds
            // no "lhstuck"-style stun key.
            g.Mount(Ae, g.Spawn("game:horse", 0, 0, 0));
            Took(() => { g.ServerAttack(A, Be.EntityId); Assert.True(ws.ContainsKey("lhstun")); });
            Assert.Contains("lhstun", g.ErrorCodes(B));
            g.Mount(Ae, null);
            g.Give(A, "lhinsignia:daneaxe");
            // A roll of 0.05 makes the daneaxe stick, which puts a -0.6 walkspeed modifier on ann.
            // A left click 50 ms later reports "lhstuck" on the client, and 1000 ms later the flag
            // and the modifier are both gone.
            Roll(0.05);
            g.ServerAttack(A, Be.EntityId);
            Assert.Equal(-0.6f, Ae.Stats["walkspeed"].ValuesByKey["lhstuck"].Value);
            Assert.Contains("lhstuck", g.ErrorCodes(A));
            g.Tick(50);
            g.LeftClick(A);
            Assert.Contains("lhstuck", g.ClientErrorCodes);
            g.Tick(1000);
            Assert.False(Ae.WatchedAttributes.GetBool(EntityBehaviorLHWeaponFx.StuckKey) || Ae.Stats["walkspeed"].ValuesByKey.ContainsKey("lhstuck"));
        }

        [Fact]
        public void BleedingFollowsArmourListsZoneChanceAndCritAndNeverStacks()
        {
            Duel("lhinsignia:halberd");
            var bh = Be.GetBehavior<EntityBehaviorHealth>();
            // Bleeds counts only bleeding effects among the health behaviour's damage-over-time
            // effects.
            int Bleeds() => bh.ActiveDoTEffects.Count(e => e.EffectType == EnumDamageOverTimeEffectType.Bleeding);
            Took();                                       // no armour: the halberd always bleeds
            // Took's 2100 ms wait leaves 2 ticks of the 0.4 bleed.
            Assert.Equal((0.4f, 2), (bh.ActiveDoTEffects.Single().Damage, bh.ActiveDoTEffects.Single().TicksLeft));   // 4 s, two ticks gone
            Assert.Contains("lhbleed", g.ErrorCodes(B));
            Took(() => { g.ServerAttack(A, Be.EntityId); Assert.Equal(1, Bleeds()); });   // not stacked
            g.GiveInto(B, "character", 13, "game:armor-body-plate-iron");
            Took();
            Assert.Equal(0, Bleeds());                    // plate is not on its list
            g.GiveInto(B, "character", 13, "game:armor-body-leather-leather");
            Took();
            Assert.Equal(1, Bleeds());
            // The 2000 ms tick lets the leather bleed run out before the saber cases.
            g.Tick(2000);
            g.Give(A, "lhinsignia:saber");
            g.GiveInto(B, "character", 13, "game:armor-body-chain-iron");
            // A roll of 0.35 passes the 0.6 chance but not chain's own 0.3, so no bleed starts.
            Roll(0.35);
            Took();
            Assert.Equal(0, Bleeds());                    // chain's own chance 0.3 replaces 0.6
            B.Server.Inventories.Character[13].Itemstack = null;
            Took();
            Assert.Equal(0.5f, bh.ActiveDoTEffects.Single().Damage);
            g.Tick(3000);
            // The 3000 ms tick lets the saber's 0.5 bleed end. Roll(0.1) then gives a deep wound
            // of 1.0, and ann is told.
            Roll(0.1);
            Took();
            Assert.Equal(1f, bh.ActiveDoTEffects.Single().Damage);   // a deep wound
            Assert.Contains("lhbleedcrit", g.ErrorCodes(A));
        }

        [Fact]
        public void ArmourTakesTheAimedZoneAndPierceGivesBackAShare()
        {
            Duel("lhinsignia:sword");
            Roll(0.5);
            Assert.True(LHArmorPatches.ZonePatched);
            var inv = B.Server.Inventories.Character;
            g.GiveInto(B, "character", 12, "game:armor-head-plate-iron");
            g.GiveInto(B, "character", 13, "game:armor-body-plate-iron");
            g.GiveInto(B, "character", 14, "game:armor-legs-plate-iron");
            foreach (var (slot, aim) in new[] { (12, 1.6), (13, 1.0), (14, 0.4) })
            {
                Aim(aim);
                // Each zone loses (4 - 1) * 0.7 = 2.1. Each pass wears only the aimed slot, so
                // after aiming at slot s every slot up to s shows 299: for example, after the body
                // pass the three read 299, 299, 300.
                Assert.Equal((4 - 1) * 0.7f, Took(), 3);
                Assert.Equal(new[] { 12, 13, 14 }.Select(s => s <= slot ? 299 : 300), new[] { 12, 13, 14 }.Select(s => Durability(inv[s])));
            }
            g.Give(A, "lhinsignia:dagger");
            Aim(1.6);
            float armoured = (2.5f - 1) * 0.7f;
            // The dagger's 2.5 against head plate leaves (2.5 - 1) * 0.7 = 1.05. Pierce returns
            // 0.4 * 0.5 * (2.5 - 1.05) = 0.29, so the loss is 1.34.
            Assert.Equal(armoured + 0.4f * 0.5f * (2.5f - armoured), Took(), 3);   // bronze against tier 3 halves the pierce
        }

        [Fact]
        public void KnockoutTakesAPlayerOutForARoundedTimeAndTellsBoth()
        {
            Duel("lhinsignia:flail", justice: true);
            Roll(0.1);
            Strike();
            Assert.True(LHKeys.IsKnockedOut(Be));
            Assert.Contains("lhwko", g.ErrorCodes(B));
            // Ann is told bob's knockout time, shown rounded as 2.3 s. The 2400 ms tick passes it.
            Assert.Contains(("lhwko", "Knocked out for 2.3 s"), A.Server.IngameErrors);
            g.Tick(2400);
            Assert.False(LHKeys.IsKnockedOut(Be));
        }

        [Fact]
        public void KnockoutNeedsTheHeadWhenSetAndSparesKneelingShieldsAndTheImmune()
        {
            Duel("lhinsignia:warhammer", justice: true);
            Roll(0.1);
            // A knockout roll of 0.1 on a body hit does nothing here, because the warhammer needs
            // the head.
            Took();
            Assert.False(LHKeys.IsKnockedOut(Be));        // head only
            Aim(1.6);
            g.Give(B, "lhinsignia:shield", 10);
            Sneak(B, true);
            Took(() => { g.ServerAttack(A, Be.EntityId); Assert.False(LHKeys.IsKnockedOut(Be)); });
            Sneak(B, false);
            // With the shield lowered the head blow knocks bob out. The next Took wakes him, and
            // he is not knocked out again.
            Took(() => { g.ServerAttack(A, Be.EntityId); Assert.True(LHKeys.IsKnockedOut(Be)); });
            Took();                                       // woken by the blow, then immune
            Assert.False(LHKeys.IsKnockedOut(Be));
            Duel("lhinsignia:longbow", justice: true);
            // A blunt arrow with a roll of 0.05 knocks bob out in the new duel, and the error code
            // reaches the shooter.
            g.Give(A, "lhinsignia:arrow-blunt", 1);
            Roll(0.05);
            Shoot();
            g.Tick(100);
            Assert.True(LHKeys.IsKnockedOut(Be));
            Assert.Contains("lhwko", g.ErrorCodes(A));    // the shooter hears of it
        }

        [Fact]
        public void ParryBlocksAnArmedBlowReflectsItAndOpensARiposte()
        {
            Duel("lhinsignia:sword");
            g.Give(A, "lhinsignia:dagger", 10);
            g.Give(B, "lhinsignia:sword");
            // Bob's swing puts lhparry 1 on ann, and sneaking within 60 ms makes the parry.
            g.LeftClick(B);                               // bob's swing opens ann's window
            Assert.Equal(1f, Ae.WatchedAttributes.GetFloat("lhparry"));
            Assert.Contains("lhparry", g.ErrorCodes(A));
            Sneak(A, true);
            g.Tick(60);
            g.ServerAttack(B, Ae.EntityId);
            // The parry leaves ann losing 0.4 of bob's 4, and bob takes back 1, a quarter.
            Assert.Equal(20 - 0.4f, g.Health(Ae), 3);
            Assert.Equal(19, g.Health(Be), 3);            // a quarter turned back
            Assert.Equal(249, Durability(A.Server.Inventories.Hotbar[10]));
            Assert.Contains("lhparryok", g.ErrorCodes(A));
            Assert.Contains("lhparried", g.ErrorCodes(B));
            g.Tick(100);
            var am = A.Client.Entity.AnimManager;
            Assert.True(am.IsAnimationActive("lhdagger-parry"));
            g.Tick(600);
            Assert.False(am.IsAnimationActive("lhdagger-parry"));
            // The riposte makes ann's next plain blow 4 * 1.5 = 6.
            Assert.Equal(4 * 1.5f, Took(), 3);
            Assert.Contains("lhriposte", g.ErrorCodes(A));
        }

        [Fact]
        public void ParryFumblesEarlyOrUnusedAndKnowsArcHeavyAndUnparryableBlows()
        {
            Duel(null);
            g.Give(A, "lhinsignia:dagger", 10);
            g.Give(B, "lhinsignia:javelin");
            // Sneaking with no window open fumbles as too early.
            Sneak(A, true);                               // no window, an armed player near
            g.Tick(60);
            Assert.Contains(("lhparryfumble", "You parried too early"), A.Server.IngameErrors);
            Sneak(A, false);
            g.Tick(900);
            g.LeftClick(B);                               // the server sees the javelin's hit animation start
            g.Tick(60);
            Sneak(A, true);
            g.Tick(60);
            // Turning ann to pi faces her away from bob. The javelin's 3 lands in full, and the
            // parry caught nothing.
            g.Look(Ae, (float)Math.PI);
            Assert.Equal(3, Took(() => g.ServerAttack(B, Ae.EntityId), Ae));   // from outside the arc
            Assert.Contains(("lhparryfumble", "Your parry caught nothing"), A.Server.IngameErrors);
            Sneak(A, false);
            g.Look(Ae, 0);
            g.Tick(60);
            g.Give(B, "lhinsignia:zweihander");
            g.LeftClick(B);
            Sneak(A, true);
            g.Tick(60);
            // Against the heavy zweihander the parry halves the blow to 3 and sends nothing back,
            // so bob stays at 20.
            Assert.Equal(3, Took(() => g.ServerAttack(B, Ae.EntityId), Ae));   // heavy: half, no reflection
            Assert.Equal(20, g.Health(Be));
            Assert.Equal(246, Durability(A.Server.Inventories.Hotbar[10]));
            Assert.Contains(("lhparried", "Your blow was parried"), B.Server.IngameErrors);
            g.Give(B, "lhinsignia:flail");
            g.LeftClick(B);
            // The flail's swing never sets lhparryUntil, so it stays 0.
            Assert.Equal(0, Ae.Attributes.GetLong("lhparryUntil"));        // a flail cannot be parried
        }
    }
}
