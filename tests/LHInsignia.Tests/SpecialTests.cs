/*
 * Jobs 17 to 23: the special weapons driven through the stand-in game: halberd thrust, splash and
 * close range; guard spear poses; saber sweep and blade dance; cleave; warhammer poke and push;
 * the shove; dagger poison.
 */
using System.Collections.Generic;
using System.Linq;
using LHArmory;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;
using static Vintagestory.API.Common.EnumEntityAction;

namespace LHInsignia.Tests
{
    public class SpecialTests : Play
    {
        /// <summary>A fresh game with ann joined, holding the item (or nothing), a second into the clock.</summary>
        JoinedPlayer Armed(string code = null)
        {
            // Start disposes any earlier game; ann is joined first, which is who Me reads.
            var p = Start().Join("ann");
            if (code != null) G.Give(p, "lhinsignia:" + code);
            G.Tick(1000);
            return p;
        }

        /// <summary>
        /// ann's server entity, since each test joins her first.
        /// </summary>
        EntityPlayer Me => G.Players[0].Server.Entity;
        static InventoryBase Hotbar(JoinedPlayer p) => p.Server.Inventories.Hotbar;
        Entity Wolf(double x, double z) => G.Spawn("game:wolf", x, 0, z);

        // reloads an item on both sides with some keys of an attribute block changed
        void Retune(string code, string block, string json)
        {
            // Server and client each hold their own item, so both are changed.
            foreach (GameSide side in new GameSide[] { G.Server, G.Client })
            {
                var item = side.GetItem(new AssetLocation("lhinsignia:" + code));
                // The attribute token is deep-cloned before merging so the loaded token is not
                // edited in place; only the keys in json are replaced and the rest of the block is
                // kept.
                var root = (JObject)item.Attributes.Token.DeepClone();
                ((JObject)root[block]).Merge(JObject.Parse(json));
                item.Attributes = new JsonObject(root);
                // OnLoaded runs again so the item re-reads the merged attributes.
                item.OnLoaded(side);
            }
        }

        // the hits an entity takes from now on (not its damage over time)
        static List<(float Dmg, DamageSource Src)> Hits(Entity e)
        {
            var l = new List<(float, DamageSource)>();
            // Damage with source Internal is skipped; the handler returns d, so it leaves the
            // amount unchanged.
            e.GetBehavior<EntityBehaviorHealth>().onDamaged += (d, s) => { if (s.Source != EnumDamageSource.Internal) l.Add((d, s)); return d; };
            return l;
        }

        /// <summary>
        /// Reads 0 when the entity has no modifier under that code, so a cleared effect and an
        /// absent one look alike.
        /// </summary>
        static float Stat(Entity e, string stat, string code) => e.Stats[stat].ValuesByKey.TryGetValue(code, out var v) ? v.Value : 0;
        static List<DamageOverTimeEffect> DoTs(Entity e) => e.GetBehavior<EntityBehaviorHealth>().ActiveDoTEffects;
        static float Walk(Entity e, string code) => Stat(e, "walkspeed", code);
        static bool Plays(EntityPlayer e, string anim) => e.TpAnimManager.ActiveAnimationsByAnimCode.ContainsKey(anim);
        /// <summary>
        /// Casts the first recorded hit's source, and throws if that hit was not an LHPierceSource.
        /// </summary>
        static bool NoBleed(List<(float Dmg, DamageSource Src)> hits) => ((LHPierceSource)hits[0].Src).NoBleed;

        // lets go of the right button, presses it again and lets the clock run
        void Press(JoinedPlayer p, int ms = 0) { G.RightUp(p); G.RightDown(p); G.Tick(ms); }

        // the coating recipe comes from another mod: a dagger out, lhpoisonHours in its attributes
        ItemSlot Coat(JoinedPlayer p, double hours, params ItemSlot[] inputs) =>
            G.Craft(p, new RecipeBase { Output = new AssetLocation("lhinsignia:dagger"), Attributes = new JsonObject(new JObject { ["lhpoisonHours"] = hours }) }, inputs);

        /// <summary>
        /// Reads the name from the client's active slot, so the poisoned suffix is checked as the
        /// player sees it.
        /// </summary>
        static string Name(JoinedPlayer p) { var s = p.Client.Inventories.ActiveHotbarSlot; return s.Itemstack.Collectible.GetHeldItemName(s.Itemstack); }

        /// <summary>
        /// A left click during a special must not start the ordinary held hit.
        /// </summary>
        void Swallowed(JoinedPlayer p) { G.LeftClick(p); Assert.False(Me.TpAnimManager.IsHeldHitActive()); }

        /// <summary>
        /// First held-interaction help entry of the server's active slot.
        /// </summary>
        string Help(JoinedPlayer p) { var s = p.Server.Inventories.ActiveHotbarSlot; return s.Itemstack.Collectible.GetHeldInteractionHelp(s)[0].ActionLangCode; }

        // 17 halberd

        [Fact]
        public void HalberdThrustStrikesTheNearestOnTheLineWithoutSplash()
        {
            var p = Armed("halberd");
            // Nearest wolf 3 blocks ahead on the line, another 1 block behind it, and one off to
            // the side at (1.5, 2).
            var (near, behind, side) = (Hits(Wolf(0, 3)), Hits(Wolf(0, 4)), Hits(Wolf(1.5, 2)));
            G.LookAt(Me, 0, 0.6, 3);
            // 200 ms into the thrust the animation plays but nothing has been hit yet.
            Press(p, 200);
            Assert.True(Plays(Me, "lhhalberd-thrust"));
            Swallowed(p);
            Assert.Empty(near);
            // At 450 ms the thrust lands on the nearest wolf only: 6 damage, piercing 25% of
            // armour, with no splash to the others.
            G.Tick(250);
            Assert.Equal(6, near.Single().Dmg);
            Assert.Equal(0.25f, ((LHPierceSource)near[0].Src).ArmorPierce);
            Assert.Empty(behind); Assert.Empty(side);
            Assert.Contains(G.Sounds, s => s.Location.Path == "sounds/player/strike");
            G.RightUp(p);
            // After release and 600 ms more the thrust animation has ended.
            G.Tick(600);
            Assert.False(Plays(Me, "lhhalberd-thrust"));
            Assert.Equal("lhinsignia:heldhelp-halberd-thrust", Help(p));
            string tip = G.Tooltip(p);
            Assert.Contains("Chops others nearby for 60% within 3.2 blocks", tip);
            Assert.Contains("Thrust: 6 damage, tier 5, pierces 25% of armour, every 1.4 s", tip);
            Assert.Contains("Within 1.6 blocks: 50% less damage", tip);
        }

        [Fact]
        public void HalberdRefusesWithAnOccupiedHandMidThrustAndOnCooldown()
        {
            var p = Armed("halberd");
            var hits = Hits(Wolf(0, 3));
            G.LookAt(Me, 0, 0.6, 3);
            // A stick in hotbar slot 10 fills the other hand, so the thrust is refused with
            // lhtwohanded.
            G.Give(p, "game:stick", 10);
            Press(p, 500);
            Assert.Contains("lhtwohanded", G.ClientErrorCodes);
            Assert.Empty(hits);
            Hotbar(p)[10].Itemstack = null;
            // An ordinary held hit is now running, and pressing during it thrusts nothing.
            G.LeftClick(p);
            Assert.True(Me.TpAnimManager.IsHeldHitActive());
            Press(p, 500);
            Assert.Empty(hits);
            // Two presses in a row end in a single hit, and no cooldown message yet.
            Press(p, 100);
            Press(p, 700);
            Assert.Single(hits);
            Assert.DoesNotContain("lhcooldown", G.ClientErrorCodes);
            G.Tick(200);
            // Pressing again 200 ms later falls inside the 1.4 s cooldown and is refused.
            Press(p);
            Assert.Contains("lhcooldown", G.ClientErrorCodes);
            G.Tick(600);
            Assert.Single(hits);
            // Once the cooldown has passed, a new thrust lands.
            Press(p, 500);
            Assert.Equal(2, hits.Count);
        }

        [Fact]
        public void HalberdCutsDamageUpCloseAndAnOrdinaryHitSplashesTheArc()
        {
            var p = Armed("halberd");
            // close stands 1 block ahead, inside the 1.6-block close range; main stands 2.5 ahead.
            var close = Wolf(0, 1); var main = Wolf(0, 2.5);
            // arc at (1.5, 2) is inside the splash arc, aside at (2.5, 0) is off to the side, and
            // far at (0.5, 3.6) is beyond 3.2 blocks.
            var (c, arc, aside, far) = (Hits(close), Hits(Wolf(1.5, 2)), Hits(Wolf(2.5, 0)), Hits(Wolf(0.5, 3.6)));
            G.LookAt(Me, 0, 0.6, 1);
            Press(p, 450);
            // Close thrust: 6 halved to 3 by the 50% close penalty.
            Assert.Equal(3, c.Single().Dmg);
            G.Tick(1000);
            G.Teleport(close, 0, 0, 1);
            // Faces straight ahead for an ordinary attack on main.
            G.Look(Me, 0);
            G.ServerAttack(p, main.EntityId);
            // Splash is 60% of the ordinary hit, 3 here, and it is slashing.
            Assert.Equal(3, arc.Single().Dmg);
            Assert.Equal(EnumDamageType.SlashingAttack, arc[0].Src.Type);
            // close is also in the arc but within 1.6 blocks, so its splash is halved again: 1.5.
            Assert.Equal(1.5f, c[1].Dmg);
            Assert.Empty(aside); Assert.Empty(far);
            G.Tick(1700);
            G.ServerAttack(p, close.EntityId);
            // A direct ordinary hit on the close wolf is halved too: the hit that splashed 3 at
            // 60% is 5, and half of it is 2.5.
            Assert.Equal(2.5f, G.LastAttack.Damage);
        }

        [Fact]
        public void HalberdWithoutCloseDamageRefusesCloseThrustsHitsAndSplash()
        {
            var p = Armed("halberd");
            // closeMul 0 leaves no close damage, and the halberd then refuses close strikes.
            Retune("halberd", "lhhalberd", "{closeMul:0}");
            var close = Wolf(0, 1); var main = Wolf(0, 2.5);
            var c = Hits(close);
            G.LookAt(Me, 0, 0.6, 1);
            Press(p, 450);
            Assert.Empty(c);
            // The refused thrust sends lhtooclose to ann.
            Assert.Contains("lhtooclose", G.ErrorCodes(p));
            G.Tick(1000);
            G.Look(Me, 0);
            G.ServerAttack(p, main.EntityId);
            // No splash reaches the close wolf.
            Assert.Empty(c);
            G.Tick(1700);
            G.ServerAttack(p, close.EntityId);
            // The direct hit deals 0 and brings the second lhtooclose.
            Assert.Equal(0, G.LastAttack.Damage);
            Assert.Equal(2, G.ErrorCodes(p).Count(c => c == "lhtooclose"));
            Assert.Contains("Useless within 1.6 blocks", G.Tooltip(p));
        }

        // 18 guard spear

        [Fact]
        public void GuardSpearThrustsInTwoVariantsAndCarriesByGait()
        {
            var p = Armed("guardspear");
            var pam = Me.TpAnimManager;
            // Sets one control, lets 50 ms pass and reads which held idle pose the player took.
            string Pose(EnumEntityAction a, bool on) { G.SetControl(p, a, on); G.Tick(50); return pam.lastRunningHeldIdleAnimation; }
            // Standing still gives the grounded pose, walking the shoulder pose, sprinting the
            // port pose; sneaking falls back to spearidle.
            Assert.Equal("lhspear-ground", Pose(Jump, false));
            Assert.Equal("lhspear-shoulder", Pose(Forward, true));
            Assert.Equal("lhspear-port", Pose(Sprint, true));
            Assert.Equal("spearidle", Pose(Sneak, true));
            Pose(Sneak, false); Pose(Sprint, false); Pose(Forward, false);
            // Mounted, the spear also falls back to spearidle.
            G.Mount(Me, G.Spawn("game:horse", 3, 0, 3));
            Assert.Equal("spearidle", Pose(Jump, false));
            G.Mount(Me, null);
            // Eight left clicks 600 ms apart: both thrust variants appear among them and the
            // vanilla hit never starts.
            for (int i = 0; i < 8; i++) { G.LeftClick(p); G.Tick(600); }
            Assert.Contains("lhspear-thrust", pam.Started);
            Assert.Contains("lhspear-thrust-high", pam.Started);
            Assert.DoesNotContain("hit", pam.Started);
        }

        // 19 saber

        [Fact]
        public void SaberSweepStrikesTheMostCentralWithFalloffAndDances()
        {
            var p = Armed("saber");
            // Angles from straight ahead: mid at 0, half at about 27 degrees, off at 45, edge at
            // about 63, past the 60-degree arc.
            var (off, mid, edge, half) = (Hits(Wolf(-1.5, 1.5)), Hits(Wolf(0, 2)), Hits(Wolf(2, 1)), Hits(Wolf(1, 2)));
            // behind is at z -2, and beyond at 3.4 is past the 2.8-block reach.
            var (behind, beyond) = (Hits(Wolf(0, -2)), Hits(Wolf(0, 3.4)));
            Press(p, 200);
            Assert.True(Plays(Me, "lhsaber-sweep"));
            Swallowed(p);
            Assert.Empty(mid);
            G.Tick(250);
            // mid takes the full 60% sweep damage, 2.4; half and off take less as the angle grows,
            // 1.7098 and 1.1105.
            Assert.Equal(2.4, mid.Single().Dmg, 0.001);
            Assert.Equal(1.7098, half.Single().Dmg, 0.001);
            Assert.Equal(1.1105, off.Single().Dmg, 0.001);
            // half keeps its bleed, while off at 45 degrees gets a hit marked NoBleed.
            Assert.False(NoBleed(half));
            Assert.True(NoBleed(off));
            Assert.Empty(edge); Assert.Empty(behind); Assert.Empty(beyond);
            // Three targets hit, each adding 0.04 walkspeed from the blade dance: 0.12.
            Assert.Equal(0.12f, Walk(Me, "lhsaberdance"), 4);
            // The dance bonus is gone 3.1 s later.
            G.Tick(3100);
            Assert.Equal(0, Walk(Me, "lhsaberdance"));
            Assert.Equal("lhinsignia:heldhelp-saber-sweep", Help(p));
            Assert.Contains("Sweep: 60 degrees either side, 2.8 blocks, 60% damage, every 2.5 s, up to 3 targets (36% at the edge)", G.Tooltip(p));
        }

        [Fact]
        public void SaberSweepSparesTheHiddenAndForbiddenAndOnlyTheLastDanceCallbackClears()
        {
            var p = Armed("saber");
            var mid = Hits(Wolf(0, 2)); var hidden = Hits(Wolf(-1.5, 1.5)); var high = Hits(G.Spawn("game:wolf", 1, 3, 2));
            // Rocks block sight to the wolf at (-1.5, 1.5) and to the one raised at (1, 3, 2).
            G.PlaceBlock("game:rock", new BlockPos(-1, 1, 0));
            G.PlaceBlock("game:rock", new BlockPos(1, 2, 2));
            Press(p, 450);
            Assert.Single(mid);
            Assert.Empty(hidden); Assert.Empty(high);
            // Only mid was hit, so the dance is 0.04.
            Assert.Equal(0.04f, Walk(Me, "lhsaberdance"), 4);
            G.Tick(1500);
            // About 1.95 s after the first press the 2.5 s cooldown still runs.
            Press(p);
            Assert.Contains("lhcooldown", G.ClientErrorCodes);
            G.Tick(600);
            Press(p, 450);
            Assert.Equal(2, mid.Count);
            // The second sweep stacks the dance to 0.08.
            Assert.Equal(0.08f, Walk(Me, "lhsaberdance"), 4);
            G.Tick(1000);
            // 1 s later the first sweep's dance has run its time, yet the bonus stays 0.08: its
            // callback does not clear the newer dance.
            Assert.Equal(0.08f, Walk(Me, "lhsaberdance"), 4);
            G.Tick(2100);
            Assert.Equal(0, Walk(Me, "lhsaberdance"));
            // Without attackcreatures the sweep hits nothing.
            p.Server.Privileges.Remove("attackcreatures");
            Press(p, 450);
            Assert.Equal(2, mid.Count);
        }

        // 20 cleave

        [Fact]
        public void CleaveGuardsLocksThenStrikesDebuffsWearsAndCutsTheNextCooldown()
        {
            var p = Armed("daneaxe");
            // bob is a second player standing inside the arc at (-0.5, 2.5).
            var bob = G.Join("bob", -0.5, 0, 2.5, local: false);
            var be = bob.Server.Entity; var side = Wolf(1.5, 2);
            // Four possible targets for a cleave of at most 3: mid, bob, side and the wolf at (2,
            // 1).
            var (mid, aside, fourth, b) = (Hits(Wolf(0, 2)), Hits(side), Hits(Wolf(2, 1)), Hits(be));
            Press(p, 100);
            Assert.True(Plays(Me, "lhdaneaxe-sweep"));
            Swallowed(p);
            // During the wind-up a -1 walkspeed modifier holds ann in place.
            Assert.Equal(-1, Walk(Me, "lhcleavelock"));
            float hp = G.Health(Me);
            var blow = new DamageSource { Source = EnumDamageSource.Entity, Type = EnumDamageType.BluntAttack, KnockbackStrength = 1 };
            // A 4-damage blunt blow during the wind-up is halved to 2 and its knockback set to 0.
            Me.ReceiveDamage(blow, 4);
            Assert.Equal(hp - 2, G.Health(Me));
            Assert.Equal(0, blow.KnockbackStrength);
            Assert.Empty(mid);
            G.Tick(550);
            // At 650 ms mid takes the full 80%, 4; bob at 3.2886 and side at 2.2445 fall off
            // toward the edge; the fourth is left out by the 3-target cap.
            Assert.Equal(4, mid.Single().Dmg, 0.001);
            Assert.Equal(3.2886, b.Single().Dmg, 0.001);
            Assert.Equal(2.2445, aside.Single().Dmg, 0.001);
            Assert.Empty(fourth);
            // bob, as a player, is told of both the hamstring and the fall.
            Assert.Equal(new[] { "cleave-hamstring-msg", "cleave-felled-msg" }, G.ErrorCodes(bob));
            // bob gets -20% melee damage and is felled with -1 walkspeed; the wolf gets only a
            // -0.3 walkspeed hamstring.
            Assert.Equal(-0.2f, Stat(be, "meleeWeaponsDamage", "lhhamstring"), 4);
            Assert.Equal(-1, Walk(be, "lhfelled"));
            Assert.Equal(-0.3f, Walk(side, "lhhamstring"), 4);
            Assert.Equal(0, Stat(side, "meleeWeaponsDamage", "lhhamstring"));
            // ann's own -0.3 recovery slow after the swing.
            Assert.Equal(-0.3f, Walk(Me, "lhcleaverecover"), 4);
            var axe = p.Server.Inventories.ActiveHotbarSlot.Itemstack;
            // The cleave cost 2 of the axe's 400 durability.
            Assert.Equal(398, axe.Collectible.GetRemainingDurability(axe));
            // 0.5 is stored as a cut to the next cooldown.
            Assert.Equal(0.5f, Me.WatchedAttributes.GetFloat("lhcleaveCdCut"));
            G.Tick(3000);
            // 3.65 s after the press the shortened cooldown still runs; 0.8 s later the cleave
            // starts and the cut is used up.
            Press(p);
            Assert.Contains("lhcooldown", G.ClientErrorCodes);
            G.Tick(800);
            Press(p, 50);
            Assert.True(Plays(Me, "lhdaneaxe-sweep"));
            Assert.Equal(0, Me.WatchedAttributes.GetFloat("lhcleaveCdCut"));
            Assert.Equal("lhinsignia:heldhelp-cleave-hamstring", Help(p));
            Assert.Contains("Cleave: up to 3 targets in a 140 degree arc within 3 blocks, 80% damage (40% at the edge), every 6 s.", G.Tooltip(p));
        }

        [Fact]
        public void CleaveWithoutSweetHitsKeepsTheFullCooldownAndTheReachProfileStrikesFarthestFirst()
        {
            var p = Armed("daneaxe");
            // A cleave with nothing in range: 4.5 s later it is still on the full 6 s cooldown,
            // since no cut was earned.
            Press(p, 4500);
            Press(p);
            Assert.Contains("lhcooldown", G.ClientErrorCodes);
            // The reach profile with at most 2 targets picks the farthest first.
            Retune("daneaxe", "lhcleave", "{profile:'reach',maxTargets:2}");
            var near = Hits(Wolf(0, 1.4)); var mid = Hits(Wolf(0.5, 2.4)); var tip = Hits(Wolf(-0.5, 3.2));
            G.Tick(3000);
            Press(p, 650);
            // tip at 3.2 takes the full 4; mid at about 2.45 takes 3.156 with no bleed; near at
            // 1.4 is past the 2-target cap.
            Assert.Equal(4, tip.Single().Dmg, 0.001);
            Assert.Equal(3.156, mid.Single().Dmg, 0.001);
            Assert.Empty(near);
            Assert.False(NoBleed(tip));
            Assert.True(NoBleed(mid));
            G.Tick(7000);
            Press(p, 100);
            G.SwitchSlot(p, 1);                          // the axe leaves the hand during the wind-up
            G.Tick(600);
            // No third hit: putting the axe away during the wind-up cancels the strike.
            Assert.Equal(2, tip.Count + mid.Count + near.Count);
        }

        // 21 warhammer

        [Fact]
        public void WarhammerPokeStrikesTheNearestOnTheRayPushesAndWithholdsThePoses()
        {
            var p = Armed("warhammer");
            // near straight ahead at 2, behind at 2.8 on the same ray, aside at (1.5, 2).
            var near = Wolf(0, 2); var hits = Hits(near); var behind = Hits(Wolf(0, 2.8)); var aside = Hits(Wolf(1.5, 2));
            Assert.Equal("lhwarhammer-idle", Me.TpAnimManager.lastRunningHeldIdleAnimation);
            G.LookAt(Me, 0, 0.6, 2);
            Press(p, 100);
            // The poke starts on the server entity and on ann's client entity alike.
            Assert.Contains("lhwarhammer-poke", Me.TpAnimManager.Started);
            Assert.Contains("lhwarhammer-poke", ((EntityPlayer)G.ClientEntity(Me)).TpAnimManager.Started);
            // While poking, no held idle or use animation runs.
            Assert.Null(Me.TpAnimManager.lastRunningHeldIdleAnimation);
            Assert.Null(Me.TpAnimManager.lastRunningHeldUseAnimation);
            G.Tick(350);
            // At 450 ms the nearest on the ray takes 1.5 blunt damage piercing 20% of armour.
            Assert.Equal(1.5f, hits.Single().Dmg);
            Assert.Equal(EnumDamageType.BluntAttack, hits[0].Src.Type);
            Assert.Equal(0.2f, ((LHPierceSource)hits[0].Src).ArmorPierce);
            Assert.Empty(behind); Assert.Empty(aside);
            G.Tick(100);
            // 100 ms later the wolf has been pushed past z 2.5; with seed 1 the 30% push roll
            // succeeds.
            Assert.True(near.Pos.Z > 2.5);
            Press(p);
            // Pressing again at once hits the 0.9 s cooldown; 450 ms later the idle pose is back
            // and there is still one hit.
            Assert.Contains("lhcooldown", G.ClientErrorCodes);
            G.Tick(450);
            Assert.Equal("lhwarhammer-idle", Me.TpAnimManager.lastRunningHeldIdleAnimation);
            Assert.Single(hits);
            Assert.Equal("lhinsignia:heldhelp-hammer-poke", Help(p));
            Assert.Contains("Poke: 1.5 damage, 30% chance to push 1.5 blocks, every 0.9 s", G.Tooltip(p));
        }

        [Fact]
        public void WarhammerPushesAPlayerThroughItsOwnClientButNotFromTheLegs()
        {
            // ann stands at z 2 as the local player; bob, remote, holds the warhammer.
            var ann = Start().Join("ann", 0, 0, 2);
            var bob = G.Join("bob", local: false);
            G.Give(bob, "lhinsignia:warhammer");
            // pokePushChance 1 makes every landed poke try to push.
            Retune("warhammer", "lhwarhammer", "{pokePushChance:1}");
            G.Tick(1000);
            var c = G.ClientEntity(Me);
            G.LookAt(bob.Server.Entity, 0, 0.4, 2);
            Press(bob, 500);
            // Aimed at her legs at height 0.4, the 1.5 damage lands but ann's client entity does
            // not move.
            Assert.Equal(18.5f, G.Health(Me));
            Assert.True(c.Pos.Z < 2.01);
            G.Tick(1000);
            G.LookAt(bob.Server.Entity, 0, 1.2, 2);
            Press(bob, 450);
            // Aimed at height 1.2 the push goes through: ann is told lhpoke, her client moves her
            // past z 2.5, and the server position matches the client's.
            Assert.Contains("lhpoke", G.ErrorCodes(ann));
            G.Tick(300);
            Assert.True(c.Pos.Z > 2.5);
            Assert.Equal(c.Pos.Z, Me.Pos.Z);
        }

        // 22 shove

        [Fact]
        public void ShoveTopsUpTheOwnPlayersMotionWithOneHopUntilTimeRunsOut()
        {
            var ann = Armed();
            var c = G.ClientEntity(Me);
            // Shove on ann's own player entity; the test reads her client entity, where the
            // movement shows.
            LHShoveSystem.Shove(Me, 2, 0, 1.8, 300, 0.05f);
            G.Tick(30);
            // Within 30 ms she has hopped and started moving along +x.
            Assert.True(c.Pos.Y > 0 && c.Pos.X > 0);
            G.Tick(400);
            double x = c.Pos.X;
            // By 430 ms she has gone more than a block on x and none on z.
            Assert.True(x > 1);
            Assert.Equal(0, c.Pos.Z);
            G.Tick(500);
            // After the shove's 300 ms she is back on the ground and has drifted less than 0.3
            // further; server and client agree on x.
            Assert.Equal(0, c.Pos.Y);
            Assert.True(c.Pos.X - x < 0.3);
            Assert.Equal(c.Pos.X, Me.Pos.X);
            // A short jump puts her in the air before the second shove.
            G.SetControl(ann, Jump, true);
            G.Tick(10);
            G.SetControl(ann, Jump, false);
            G.Tick(200);
            double y = c.Pos.Y;
            LHShoveSystem.Shove(Me, 2, 0, 1.8, 300, 0.05f);
            G.Tick(60);
            // Already airborne, the second shove adds no hop: she keeps falling.
            Assert.True(c.Pos.Y < y);
        }

        [Fact]
        public void ShoveIgnoresBadInputsAndEndsAtAWall()
        {
            var ann = Armed();
            var c = G.ClientEntity(Me);
            // A zero first or third argument is ignored, as is a shove on a player whose client is
            // offline.
            LHShoveSystem.Shove(Me, 0, 0, 1.8);
            LHShoveSystem.Shove(Me, 1, 0, 0);
            ann.Server.ConnectionState = EnumClientState.Offline;
            LHShoveSystem.Shove(Me, 1, 0, 1.8);
            G.Tick(300);
            // None of the three moved her.
            Assert.Equal(0, c.Pos.X);
            ann.Server.ConnectionState = EnumClientState.Playing;
            G.PlaceBlock("game:rock", new BlockPos(1, 0, 0));
            // A rock at x 1 stands in her way; the 800 ms shove runs into it.
            LHShoveSystem.Shove(Me, 1, 0, 2.4, 800);
            G.Tick(450);
            Assert.True(c.CollidedHorizontally);
            G.PlaceBlock("game:air", new BlockPos(1, 0, 0));
            G.Tick(300);
            // Removing the rock does not resume the shove: she stays short of x 1.
            Assert.True(c.Pos.X < 1);
        }

        // 23 dagger poison

        [Fact]
        public void DaggerCoatedByARecipeCarriesPoisonIntoAHit()
        {
            var p = Armed("dagger");
            var slot = Hotbar(p)[0];
            // Two daggers with different lhedge values: 3 in slot 0, 5 in slot 2.
            slot.Itemstack.Attributes.SetInt("lhedge", 3);
            G.Give(p, "lhinsignia:dagger", 2).Attributes.SetInt("lhedge", 5);
            var made = Coat(p, 2, slot, Hotbar(p)[2]);
            // The crafted dagger keeps 3, the value on slot 0's dagger.
            Assert.Equal(3, made.Itemstack.Attributes.GetInt("lhedge"));
            // The poison expiry is the current calendar hour plus the recipe's 2 hours.
            Assert.Equal(G.Server.World.Calendar.TotalHours + 2, made.Itemstack.Attributes.GetDouble(ItemLHDagger.PoisonKey), 6);
            slot.Itemstack = made.Itemstack;
            // Sync brings the changed stack to the client before its name is read.
            G.Sync();
            Assert.Equal("Dagger (poisoned)", Name(p));
            Assert.Contains("Poisoned for 2 more hours: 5 damage every 1.5 s for 12 s", G.Tooltip(p));
            var wolf = Wolf(0, 1.5);
            G.ServerAttack(p, wolf.EntityId);
            G.Tick(1900);
            // At 1.9 s no poison yet; by 2.1 s one poison effect runs, after the 2 s delay.
            Assert.Empty(DoTs(wolf));
            G.Tick(200);
            Assert.Equal(EnumDamageOverTimeEffectType.Poison, DoTs(wolf).Single().EffectType);
            // A second hit while poisoned adds no second effect.
            G.ServerAttack(p, wolf.EntityId);
            G.Tick(2100);
            Assert.Single(DoTs(wolf));
        }

        [Fact]
        public void TwoDaggerHitsInsideThePoisonDelayPoisonOnce()
        {
            var p = Armed("dagger");
            var slot = Hotbar(p)[0];
            G.Give(p, "game:stick", 1);
            // Here the stick is the first input and the dagger the second; the output replaces the
            // held dagger.
            slot.Itemstack = Coat(p, 2, Hotbar(p)[1], slot).Itemstack;
            var wolf = Wolf(0, 1.5);
            G.ServerAttack(p, wolf.EntityId);
            G.Tick(750);
            // The second hit comes 750 ms after the first, inside the 2 s delay, and still only
            // one poison results.
            G.ServerAttack(p, wolf.EntityId);
            G.Tick(2100);
            Assert.Single(DoTs(wolf));
        }

        [Fact]
        public void DaggerPoisonSparesMachinesForbiddenTargetsAndRunsOutWithTheCalendar()
        {
            var p = Armed("dagger");
            var slot = Hotbar(p)[0];
            G.Give(p, "game:stick", 1);
            // A 0.05-hour coating, which has run out by the end of this test.
            slot.Itemstack = Coat(p, 0.05, Hotbar(p)[1], slot).Itemstack;
            G.Sync();
            var bot = Wolf(0, 1.5);
            // Marking the wolf isMechanical keeps poison off it.
            bot.Properties.Attributes = new JsonObject(JObject.Parse("{isMechanical:true}"));
            G.ServerAttack(p, bot.EntityId);
            G.Tick(2100);
            Assert.Empty(DoTs(bot));
            G.Kill(bot);
            var wolf = Wolf(0, 1.5);
            // Without attackcreatures the hit brings no poison.
            p.Server.Privileges.Remove("attackcreatures");
            G.ServerAttack(p, wolf.EntityId);
            G.Tick(2100);
            Assert.Empty(DoTs(wolf));
            p.Server.Privileges.Add("attackcreatures");
            G.Tick(2000);
            // By now the calendar has passed the coating's end: the name and tooltip are plain
            // again and a hit brings no poison.
            Assert.Equal("Dagger", Name(p));
            Assert.DoesNotContain("Poisoned", G.Tooltip(p));
            G.ServerAttack(p, wolf.EntityId);
            G.Tick(2100);
            Assert.Empty(DoTs(wolf));
        }
    }
}
