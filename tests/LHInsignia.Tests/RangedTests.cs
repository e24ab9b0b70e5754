/*
 * Jobs 27 to 30: the bow (ItemLHBow), the arrow hit (EntityLHArrow), the arrow tooltip
 * (ItemLHArrow) and throwing (ItemLHThrowing), driven through the stand-in game; then the rules
 * they rest on: draw stages, minimum and quick draw, shelter from rain, the damage modifiers,
 * armour at the hit zone, armour stops, bounce, aborted aims and the refill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LHArmory;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

namespace LHInsignia.Tests
{
    public class RangedTests : Play
    {
        /// <summary>ann (local) holds a longbow with the arrows in her backpack; bob stands 8 blocks ahead and she aims at his body.</summary>
        (StandInGame g, JoinedPlayer ann, JoinedPlayer bob) Range(int seed, bool justice, params string[] arrows)
        {
            var g = Start(seed, justice);
            var ann = g.Join("ann");
            // bob joins as a non-local player at z 8, on the line ann is made to look along below.
            var bob = g.Join("bob", 0, 0, 8, local: false);
            g.Give(ann, "lhinsignia:longbow");
            // Each arrow code gets 5 arrows in backpack slot 4, then 5, and so on, so the first
            // listed arrow fires first; tests that want the second type cut slot 4 down to one
            // arrow.
            for (int i = 0; i < arrows.Length; i++) g.GiveInto(ann, "backpack", 4 + i, arrows[i], 5);
            // Height 1.0 at z 8 aims at bob's body; raising the aim to 1.7 later moves the hit to
            // a zone the body armour does not cover.
            g.LookAt(ann.Server.Entity, 0, 1.0, 8);
            return (g, ann, bob);
        }

        /// <summary>Draws for ms, releases, and gives the arrow that flew (null when none did).</summary>
        static EntityLHArrow Shoot(StandInGame g, JoinedPlayer p, int ms = 1100)
        {
            // Snapshot of arrows already in the world, so one still flying from an earlier shot is
            // not mistaken for the new one.
            var before = g.Server.Entities.Values.OfType<EntityLHArrow>().ToList();
            g.RightDown(p); g.Tick(ms); g.RightUp(p);
            // SingleOrDefault gives null when the draw fired nothing, and throws if one release
            // spawned two arrows.
            return g.Server.Entities.Values.OfType<EntityLHArrow>().Except(before).SingleOrDefault();
        }

        /// <summary>
        /// Takes the last matching effect, so after several hits the newest bleed or poison is the
        /// one checked; null when none is active.
        /// </summary>
        static DamageOverTimeEffect Dot(Entity e, EnumDamageOverTimeEffectType t) => e.GetBehavior<EntityBehaviorHealth>().ActiveDoTEffects.LastOrDefault(d => d.EffectType == t);

        /// <summary>Ticks until the arrow has hit something (at most a second).</summary>
        static void Fly(StandInGame g, Func<bool> hit) { for (int i = 0; i < 100 && !hit(); i++) g.Tick(10); }

        [Fact]
        public void BowDrawsInStagesAndFiresThroughTheGameBowWornByRain()
        {
            var (g, ann, _) = Range(1, false, "lhinsignia:arrow-broadhead");
            var bow = ann.Server.Inventories.Hotbar[0].Itemstack;
            // Full rain with no roof over ann, so the shot should cost extra durability and send
            // lhrainwear.
            g.SetRain(1);
            g.RightDown(ann);
            var stages = new List<int>();
            // Sampled every 100 ms: variant 1 through 300 ms, 2 from 400 to 600 ms, 3 from 700 ms.
            for (int i = 0; i < 8; i++) { g.Tick(100); stages.Add(bow.Attributes.GetInt("renderVariant")); }
            Assert.Equal(new[] { 1, 1, 1, 2, 2, 2, 3, 3 }, stages);
            // Three hotbar broadcasts, one for each variant change (0 to 1, 1 to 2, 2 to 3), not
            // one per tick.
            Assert.Equal(3, ann.Server.Inventories.HotbarBroadcasts);
            // Brings the draw to 1200 ms, past the 1 s minimum the tooltip states.
            g.Tick(400);
            g.RightUp(ann);
            var arrow = g.Server.Entities.Values.OfType<EntityLHArrow>().Single();
            Assert.Same(ann.Server.Entity, arrow.FiredBy);
            // Damage 5 and tier 3 are the broadhead's values, and the arrow entity carries the
            // fired arrow stack.
            Assert.Equal((5f, 3, "arrow-broadhead"), (arrow.Damage, arrow.DamageTier, arrow.ProjectileStack.Collectible.Code.Path));
            // Slot 4 started with 5 broadheads; one was used.
            Assert.Equal(4, ann.Server.Inventories.Backpack[4].StackSize);
            // 400 durability, minus 1 for the shot and 2 more for shooting in the rain.
            Assert.Equal(400 - 1 - 2, bow.Collectible.GetRemainingDurability(bow));
            Assert.Equal(new[] { "lhrainwear" }, g.ErrorCodes(ann));
            // Releasing resets the draw stage to 0.
            Assert.Equal(0, bow.Attributes.GetInt("renderVariant"));
            string tip = g.Tooltip(ann, 0);
            Assert.Contains("Damage tier: 3", tip);
            Assert.Contains("Draw for at least 1 s", tip);
            Assert.Contains("Loses 2 durability per shot in the rain", tip);
        }

        [Fact]
        public void ShortDrawsAreRefusedQuickDrawCountsAndARoofKeepsTheBowDry()
        {
            var (g, ann, _) = Range(1, false, "lhinsignia:arrow-broadhead");
            var bow = ann.Server.Inventories.Hotbar[0].Itemstack;
            g.SetRain(1);
            // A rock three blocks above ann roofs her, so the rain no longer wears the bow.
            g.PlaceBlock("game:rock", new BlockPos(0, 3, 0));
            // An 800 ms draw is under the 1 s minimum: no arrow, and the client gets lhdraw.
            Assert.Null(Shoot(g, ann, 800));
            Assert.Equal(new[] { "lhdraw" }, g.ClientErrorCodes);
            // A draw cancelled by moving away after 300 ms adds no second error and uses no arrow.
            g.RightDown(ann); g.Tick(300); g.CancelUse(ann, EnumItemUseCancelReason.MovedAway);
            Assert.Single(g.ClientErrorCodes);
            Assert.Equal(5, ann.Server.Inventories.Backpack[4].StackSize);
            Assert.NotNull(Shoot(g, ann));
            // Under the roof the shot costs only the ordinary 1 durability, and no lhrainwear is
            // sent.
            Assert.Equal(399, bow.Collectible.GetRemainingDurability(bow));
            Assert.Empty(g.ErrorCodes(ann));
            // the short bow's quick draw (0.2) reaches the last stage sooner and shoots from 0.45 s
            var shortbow = g.Give(ann, "lhinsignia:shortbow");
            // After 300 ms the shortbow already shows stage 2, where the longbow showed stage 1.
            g.RightDown(ann); g.Tick(300);
            Assert.Equal(2, shortbow.Attributes.GetInt("renderVariant"));
            // 500 ms in total passes the 0.45 s threshold; one arrow flies and slot 4 drops from 4
            // to 3.
            g.Tick(200); g.RightUp(ann);
            Assert.Single(g.Server.Entities.Values.OfType<EntityLHArrow>());
            Assert.Equal(3, ann.Server.Inventories.Backpack[4].StackSize);
        }

        [Fact]
        public void BroadheadHitBleedsPoisonsLaterAndIsSpent()
        {
            var (g, ann, bob) = Range(1, false, "lhinsignia:arrow-broadhead");
            var be = bob.Server.Entity;
            var arrow = Shoot(g, ann);
            // Gives the arrow 100 ms to cross the 8 blocks and land.
            g.Tick(100);
            // 5 damage with up to 10% spread either way leaves bob between 14.5 and 15.5 of his
            // 20.
            Assert.InRange(g.Health(be), 20 - 5.5f, 20 - 4.5f);
            // Bleeding deals 0.5 damage with 4 ticks left, the tooltip's 0.5 per second for 4 s.
            Assert.Equal((0.5f, 4), (Dot(be, EnumDamageOverTimeEffectType.Bleeding).Damage, Dot(be, EnumDamageOverTimeEffectType.Bleeding).TicksLeft));
            Assert.Equal(new[] { "lhbleed", "lhpoisonhit" }, g.ErrorCodes(bob));
            // A broadhead that hits a body is lost, so its drop chance becomes 0.
            Assert.Equal(0f, arrow.DropOnImpactChance);
            // No poison yet: it starts only after the 2 s delay.
            Assert.Null(Dot(be, EnumDamageOverTimeEffectType.Poison));
            // 2 s later poison runs at 0.5 damage with 4 ticks left, and bob's newest message is
            // lhpoison.
            g.Tick(2000);
            Assert.Equal((0.5f, 4), (Dot(be, EnumDamageOverTimeEffectType.Poison).Damage, Dot(be, EnumDamageOverTimeEffectType.Poison).TicksLeft));
            Assert.Equal("lhpoison", g.ErrorCodes(bob).Last());
            Assert.False(arrow.Alive);
            // No arrow item was dropped for pickup.
            Assert.DoesNotContain(g.Server.Entities.Values, e => e is EntityItem);
        }

        [Fact]
        public void BleedFollowsTheArmourAtTheHitZone()
        {
            var (g, ann, bob) = Range(1, false, "lhinsignia:arrow-broadhead");
            // Chain body armour in character slot 13 covers the body zone the first shot hits.
            g.GiveInto(bob, "character", 13, "game:armor-body-chain-iron");
            Shoot(g, ann); g.Tick(100);
            // The 0.5 bleed is cut by the tooltip's 60% through armour: 0.5 × 0.4 = 0.2.
            Assert.Equal(0.2f, Dot(bob.Server.Entity, EnumDamageOverTimeEffectType.Bleeding).Damage, 4);
            // Aiming at height 1.7 hits a zone without armour: tier 0 is reported and the bleed
            // stays 0.5.
            g.LookAt(ann.Server.Entity, 0, 1.7, 8);
            var arrow = Shoot(g, ann); g.Tick(100);
            Assert.Equal(0, arrow.ArmorZoneTier);
            Assert.Equal(0.5f, Dot(bob.Server.Entity, EnumDamageOverTimeEffectType.Bleeding).Damage);
            // a wolf has no armour zones: no tier is known and it wears no body armour
            var wolf = g.Spawn("game:wolf", 2, 0, 8);
            g.LookAt(ann.Server.Entity, 2, 0.5, 8);
            arrow = Shoot(g, ann); g.Tick(100);
            // -1 means no armour tier could be read for the hit zone, and the bleed is not
            // reduced.
            Assert.Equal(-1, arrow.ArmorZoneTier);
            Assert.Equal(0.5f, Dot(wolf, EnumDamageOverTimeEffectType.Bleeding).Damage);
        }

        [Fact]
        public void ArmourStoppedArrowKeepsItsDropChanceAndTellsTheShooter()
        {
            var (g, ann, bob) = Range(1, false, "lhinsignia:arrow-broadhead");
            // Iron plate meets the tooltip's tier 3 threshold for stopping a broadhead.
            g.GiveInto(bob, "character", 13, "game:armor-body-plate-iron");
            var arrow = Shoot(g, ann); g.Tick(100);
            Assert.True(arrow.ArmorStopped);
            // A stopped arrow still takes a little health, less than 1 point.
            Assert.InRange(g.Health(bob.Server.Entity), 19f, 19.99f);
            // Only the shooter is told; bob gets no message and no bleed starts.
            Assert.Equal(new[] { "lharmorstop" }, g.ErrorCodes(ann));
            Assert.Empty(g.ErrorCodes(bob));
            Assert.Null(Dot(bob.Server.Entity, EnumDamageOverTimeEffectType.Bleeding));
            // The stopped arrow keeps the 0.5 drop chance that goes with its 50% break chance,
            // unlike a broadhead that enters a body.
            Assert.Equal(0.5f, arrow.DropOnImpactChance);
        }

        [Fact]
        public void AnimalBonusAndSpreadThenTheNonLethalCap()
        {
            var (g, ann, bob) = Range(1, false, "lhinsignia:arrow-broadhead", "lhinsignia:arrow-blunt");
            // One broadhead left, so the shot after it draws from the blunt stack in slot 5.
            ann.Server.Inventories.Backpack[4].Itemstack.StackSize = 1;
            // bob is moved aside so the wolf at z 8 is the first thing on the line.
            g.Teleport(bob.Server.Entity, 20, 0, 0);
            var wolf = g.Spawn("game:wolf", 0, 0, 8);
            g.LookAt(ann.Server.Entity, 0, 0.5, 8);
            Shoot(g, ann); g.Tick(100);
            float lost = 20 - g.Health(wolf);
            // The +25% animal bonus gives 5 × 1.25 = 6.25 before the ±10% spread; with seed 1 the
            // spread is not zero, so the loss differs from 6.25.
            Assert.InRange(lost, 6.25f * 0.9f, 6.25f * 1.1f);
            Assert.NotEqual(6.25f, lost, 3);
            // blunt arrows now: non-lethal, so a hit leaves at least 1 health and at 1 lands nothing
            var be = bob.Server.Entity;
            g.Teleport(be, 0, 0, 8);
            g.LookAt(ann.Server.Entity, 0, 1.0, 8);
            // 1.5 health: the blunt hit is capped so bob keeps at least 1.
            be.GetBehavior<EntityBehaviorHealth>().Health = 1.5f;
            Shoot(g, ann); g.Tick(100);
            Assert.Equal(1f, g.Health(be), 4);
            // Waits out the 1 s slow and puts bob back on the line after the knockback.
            g.Tick(1500);
            g.Teleport(be, 0, 0, 8);
            Shoot(g, ann); g.Tick(100);
            // At exactly 1 health a blunt hit does nothing, not even the slow.
            Assert.Equal(1f, g.Health(be), 4);
            Assert.False(be.Stats["walkspeed"].ValuesByKey.ContainsKey("lharrowstun"));
        }

        [Fact]
        public void BluntArrowStrikesBluntAtLowerTierStunsKnocksBackAndOut()
        {
            var (g, ann, bob) = Range(9, true, "lhinsignia:arrow-broadhead", "lhinsignia:arrow-blunt");
            ann.Server.Inventories.Backpack[4].Itemstack.StackSize = 1;
            var be = bob.Server.Entity;
            var hits = new List<DamageSource>();
            // Records only damage from arrow entities and passes the amount through unchanged.
            be.GetBehavior<EntityBehaviorHealth>().onDamaged += (d, s) => { if (s.SourceEntity is EntityLHArrow) hits.Add(s); return d; };
            // bob's sideways push from the step the arrow hit him; then a second passes and he is put back
            double Knock() { Fly(g, () => hits.Count > 0); var m = be.Pos.Motion; double kb = Math.Sqrt(m.X * m.X + m.Z * m.Z); g.Tick(1000); g.Teleport(be, 0, 0, 8); return kb; }
            // A broadhead shot first gives the baseline knockback to compare against.
            Shoot(g, ann);
            double sharp = Knock();
            hits.Clear();
            Shoot(g, ann);
            Fly(g, () => hits.Count > 0);
            // Blunt arrows deal blunt damage one tier below the broadhead's tier 3.
            Assert.Equal((EnumDamageType.BluntAttack, 2), (hits[0].Type, hits[0].DamageTier));
            // The slow is a -0.4 walkspeed modifier keyed lharrowstun, the tooltip's 40%.
            Assert.Equal(-0.4f, be.Stats["walkspeed"].ValuesByKey["lharrowstun"].Value);
            // Horizontal push from the blunt hit is 1.5 times the broadhead's; Knock also ticks a
            // second, after which the slow is gone.
            Assert.Equal(1.5, Knock() / sharp, 3);
            Assert.False(be.Stats["walkspeed"].ValuesByKey.ContainsKey("lharrowstun"));
            // Shooter and target are both told of the knockout.
            Assert.Contains("lhwko", g.ErrorCodes(ann));
            Assert.Contains("lhwko", g.ErrorCodes(bob));
        }

        [Fact]
        public void BouncingArrowGlancesOffOnceThenHitsNothing()
        {
            var (g, ann, bob) = Range(1, false, "lhinsignia:arrow-blunt");
            // bob leaves the line; two wolves share one spot, so a bounce could carry into the
            // second.
            g.Teleport(bob.Server.Entity, 20, 0, 0);
            var wolves = new[] { g.Spawn("game:wolf", 0, 0, 8), g.Spawn("game:wolf", 0, 0, 8) };
            g.LookAt(ann.Server.Entity, 0, 0.5, 8);
            var arrow = Shoot(g, ann);
            // Flies until either wolf is hurt.
            Fly(g, () => wolves.Any(w => g.Health(w) < 20));
            // After the first hit the arrow is still alive and rising, glancing off instead of
            // stopping.
            Assert.True(arrow.Alive);
            Assert.True(arrow.Pos.Motion.Y > 0.1);
            g.Tick(1000);
            // A second later just one wolf was hurt and the arrow is gone: the glance hits nothing
            // more.
            Assert.Single(wolves, w => g.Health(w) < 20);
            Assert.False(arrow.Alive);
        }

        [Fact]
        public void ArrowTooltipShowsDamageBreakChanceAndEachChangedEffect()
        {
            var g = Start();
            var p = g.Join("ann");
            g.Give(p, "lhinsignia:arrow-broadhead", 1);
            g.Give(p, "lhinsignia:arrow-blunt", 2);
            // Slot 1's broadhead lists its effects in this exact order; Lines drops blank lines
            // and trims each one.
            Assert.Equal(new[] { "+2 piercing damage", "50% chance to break on impact", "+25% damage to animals",
                "Bleeding: 0.5 per second for 4 s (60% less through armour)", "Poison after 2 s: 0.5 damage every 1.5 s for 6 s",
                "Lost when it hits a body", "Stopped by armour of tier 3 or higher" }, Lines(g.Tooltip(p, 1)));
            Assert.Equal(new[] { "+1 piercing damage", "10% chance to break on impact", "Damage tier -1", "Non-lethal",
                "Knockback x1.5", "Slows by 40% for 1 s" }, Lines(g.Tooltip(p, 2)));
            g = Start(justice: true);
            p = g.Join("ann");
            g.Give(p, "lhinsignia:arrow-blunt", 2);
            Assert.Contains("10% chance to knock out for 2 to 4 s", Lines(g.Tooltip(p, 2)));
        }

        /// <summary>
        /// Splits a tooltip into trimmed, non-empty lines so line order can be compared exactly.
        /// </summary>
        static string[] Lines(string s) => s.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        [Fact]
        public void JavelinAimsThrowsHitsAndDropsBackDamaged()
        {
            var g = Start();
            var p = g.Join("ann");
            var se = p.Server.Entity;
            // Two javelins in slot 0, so one stays in hand after the throw.
            g.Give(p, "lhinsignia:javelin", 0, 2);
            // With a bowDrawingStrength modifier of 0.5 under the key test, the throw's speed is
            // expected to be 0.65 × 1.5.
            se.Stats.Set("bowDrawingStrength", "test", 0.5f);
            var wolf = g.Spawn("game:wolf", 0, 0, 6);
            g.LookAt(se, 0, 0.5, 6);
            g.RightDown(p);
            // Pressing sets the aiming attribute and starts the aim animation at once.
            Assert.Equal(1, se.Attributes.GetInt("aiming"));
            Assert.True(se.AnimManager.IsAnimationActive("aim"));
            g.Tick(500);
            g.RightUp(p);
            Assert.Equal(0, se.Attributes.GetInt("aiming"));
            Assert.True(se.AnimManager.IsAnimationActive("throw") && !se.AnimManager.IsAnimationActive("aim"));
            // One client camera shake of 0.17 for the throw.
            Assert.Equal(new[] { 0.17f }, g.Client.WorldImpl.CameraShakes);
            Assert.Equal(1, p.Server.Inventories.Hotbar[0].StackSize);
            var jav = g.Server.Entities.Values.OfType<EntityProjectile>().Single();
            Assert.Equal("lhinsignia:thrownjavelin", jav.Code.ToString());
            // The thrown entity carries a single javelin: 6 damage, tier 3, weight 0.4.
            Assert.Equal((6f, 3, 0.4f, 1), (jav.Damage, jav.DamageTier, jav.Weight, jav.ProjectileStack.StackSize));
            Assert.Equal(0.65 * 1.5, jav.Pos.Motion.Length(), 3);
            g.Tick(1000);
            // The wolf takes the 6 damage: 20 to 14.
            Assert.Equal(14f, g.Health(wolf));
            var drop = g.Server.Entities.Values.OfType<EntityItem>().Single().Itemstack;
            // The javelin falls back as an item with one durability lost, 149 of 150.
            Assert.Equal(("javelin", 149), (drop.Collectible.Code.Path, drop.Collectible.GetRemainingDurability(drop)));
        }

        [Fact]
        public void AbortedAndShortAimsThrowNothingRefillOnlyFromThrowingWeaponsAndLeftClickHits()
        {
            var g = Start();
            var p = g.Join("ann");
            var se = p.Server.Entity;
            var hotbar = p.Server.Inventories.Hotbar;
            // One javelin in slot 0, a stick in slot 1 and three javelins in slot 2, to see which
            // slot refills the hand.
            g.Give(p, "lhinsignia:javelin", 0);
            g.Give(p, "game:stick", 1);
            g.Give(p, "lhinsignia:javelin", 2, 3);
            // Cancelling after 600 ms sets aimingCancel and throws nothing.
            g.RightDown(p); g.Tick(600); g.CancelUse(p, EnumItemUseCancelReason.MovedAway);
            Assert.Equal(1, se.Attributes.GetInt("aimingCancel"));
            // A 300 ms aim is too short: no throw animation, no projectile and no camera shake.
            g.RightDown(p); g.Tick(300); g.RightUp(p);
            Assert.DoesNotContain("throw", se.TpAnimManager.Started);
            Assert.Empty(g.Server.Entities.Values.OfType<EntityProjectile>());
            Assert.Empty(g.Client.WorldImpl.CameraShakes);
            // 500 ms is long enough; the emptied slot 0 is refilled with slot 2's three javelins
            // and the stick in slot 1 is passed over.
            g.RightDown(p); g.Tick(500); g.RightUp(p);
            Assert.Single(g.Server.Entities.Values.OfType<EntityProjectile>());
            Assert.Equal(("javelin", 3), (hotbar[0].Itemstack.Collectible.Code.Path, hotbar[0].StackSize));
            Assert.True(hotbar[2].Empty && hotbar[1].Itemstack.Collectible.Code.Path == "stick");
            var wolf = g.Spawn("game:wolf", 2, 0, 0);
            g.Tick(1000);
            // A left click on the selected wolf is a plain melee hit: 3 damage, 20 to 17.
            g.Select(p, wolf);
            Assert.True(g.LeftClick(p));
            Assert.Equal(17f, g.Health(wolf));
            // The held javelin now shows one durability lost and its thrown damage.
            Assert.Equal(new[] { "Durability: 149 / 150", "6 piercing damage when thrown" }, Lines(g.Tooltip(p, 0)));
            var slot = p.Client.Inventories.Hotbar[0];
            // Held help for the javelin offers throwing.
            Assert.Equal("heldhelp-throw", slot.Itemstack.Collectible.GetHeldInteractionHelp(slot)[0].ActionLangCode);
        }
    }
}
