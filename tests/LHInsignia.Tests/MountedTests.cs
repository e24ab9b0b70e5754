/*
 * Jobs 24 to 26: the mounted lance charge, the boar spear brace and the unhorsed shock, driven
 * through the stand-in game; then the rules they rest on (top gait, the charge corridor and band,
 * the brace's closing speed and box, the 1.5 s window of the shock).
 */
using System;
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
    /// <summary>
    /// Drives mounted combat through the test game. Riders, horses and wolves are spawned at fixed
    /// coordinates along +Z, then gaits and controls are set and the clock is ticked. The tests
    /// assert on health, durability, walk speed, watched attributes and the error codes each player
    /// receives. The lance tests cover the couch and the charge against targets ahead, the boar
    /// spear tests the brace toggle and its impacts, and the unhorsed tests the shock after a mount
    /// dies.
    /// </summary>
    public class MountedTests : Play
    {
        /// <summary>
        /// Sets health directly, so a target can survive a 22-point charge or an impact and show
        /// the exact damage taken.
        /// </summary>
        static void Hp(Entity e, float hp) => e.GetBehavior<EntityBehaviorHealth>().Health = hp;
        /// <summary>
        /// Remaining durability as the item computes it, compared with the starting value minus
        /// wear.
        /// </summary>
        static int Durability(ItemSlot s) => s.Itemstack.Collectible.GetRemainingDurability(s.Itemstack);

        /// <summary>A horse at a gait with a rider on it, heading along +Z.</summary>
        Entity Ride(JoinedPlayer p, double x, double z, string gait)
        {
            var horse = G.Spawn("game:horse", x, 0, z);
            G.Mount(p.Server.Entity, horse);
            G.SetGait(horse, gait);
            return horse;
        }

        [Fact]
        public void LanceChargeStrikesUnhorsesPushesSlowsAndWears()
        {
            var g = Start(3);
            var ann = g.Join("ann");
            // The remote rider sits 20 blocks ahead on a horse with 100 health. The wolf 1.5
            // blocks behind is also in reach when the charge lands.
            var bob = g.Join("bob", 0.5, 1, 20, local: false);
            var bobHorse = g.Spawn("game:horse", 0.5, 0, 20);
            g.Mount(bob.Server.Entity, bobHorse);
            Hp(bob.Server.Entity, 100);
            var wolf = g.Spawn("game:wolf", 0.5, 0, 21.5);
            g.Give(ann, "lhinsignia:lance");
            // The tooltip and the first held-interaction hint describe the couch before any mount.
            Assert.Contains("Charge: 22 damage, reach 4.2 blocks, every 2.5 s\nWeak on foot", g.Tooltip(ann));
            var slot = ann.Client.Inventories.Hotbar[0];
            Assert.Equal("lhinsignia:heldhelp-lance-couch", slot.Itemstack.Collectible.GetHeldInteractionHelp(slot)[0].ActionLangCode);
            Ride(ann, 0.5, 0, "gallop");
            // Pressing at gallop couches the lance; the client sees the flag and the couch pose
            // 100 ms later.
            Assert.True(g.RightDown(ann));
            g.Tick(100);
            Assert.True(ann.Client.Entity.WatchedAttributes.GetBool(ItemLHLance.CouchKey));
            Assert.Equal("lhlance-couch", ann.Client.Entity.TpAnimManager.lastRunningHeldIdleAnimation);
            // After 3 s of galloping the rider has been struck: unhorsed, more than 10 health
            // lost, pushed past z 23 and slowed by 0.5. Both players are messaged, and the lance
            // wears from 300 to 292.
            g.Tick(3000);
            var b = bob.Server.Entity;
            Assert.Null(b.MountedOn);
            Assert.True(g.Health(b) < 100 - 10);
            Assert.True(b.Pos.Z > 23, "pushed along the charge, harder than the knockback alone");
            Assert.Equal(-0.5f, b.Stats["walkspeed"].ValuesByKey["lhlanceslow"].Value);
            Assert.Contains("lhlanceslow", g.ErrorCodes(bob));
            Assert.Contains("lhlancehit", g.ErrorCodes(ann));
            Assert.Equal(300 - 8, Durability(ann.Server.Inventories.Hotbar[0]));
            Assert.Equal(20, g.Health(wolf)); // the cooldown held while the wolf was in reach
            // Dropping to a walk leaves the top gait, and the lance returns to its rest pose.
            g.SetGait(ann.Server.Entity.MountedOn.Entity, "walk");
            g.Tick(100);
            Assert.Equal("lhlance-rest", ann.Client.Entity.TpAnimManager.lastRunningHeldIdleAnimation);
        }

        [Fact]
        public void TopGaitIsTheSecondFastestLandGaitFromThreeOnJumpExcluded()
        {
            var g = Start();
            var horse = g.Spawn("game:horse", 0, 0, 0);
            // Sets the gait, then asks whether it counts as top gait.
            bool At(string gait) { g.SetGait(horse, gait); return ItemLHLance.AtTopGait(horse); }
            Assert.False(At("idle"));
            Assert.False(At("trot"));
            Assert.True(At("canter"));
            Assert.True(At("gallop"));
            Assert.False(At("swim"));
            // Back to canter, then trot and canter are removed, leaving fewer land gaits.
            At("canter");
            var gaits = horse.GetBehavior<EntityBehaviorGait>().Gaits;
            gaits.Remove("trot"); gaits.Remove("canter");
            Assert.False(ItemLHLance.AtTopGait(horse)); // walk and gallop left: only the fastest counts
        }

        [Fact]
        public void LanceRefusesOnFootStrikesBeforeTheFirstSampleAndLowersBelowMinSpeed()
        {
            var g = Start(4);
            var ann = g.Join("ann");
            g.Give(ann, "lhinsignia:lance");
            // On foot the press is refused with a mount message and no couch.
            g.RightDown(ann);
            g.RightUp(ann);
            Assert.Contains("lhlancemount", g.ClientErrorCodes);
            Assert.False(ann.Server.Entity.WatchedAttributes.GetBool(ItemLHLance.CouchKey));
            var near = g.Spawn("game:wolf", 0.5, 0, 3);
            var far = g.Spawn("game:wolf", 0.5, 0, 12);
            var horse = g.Spawn("game:horse", 0.5, 0, 0);
            // Trimmed gaits leave gallop as the top gait, but at 2.4 blocks/s it is below the
            // lance's minimum speed.
            var gaits = horse.GetBehavior<EntityBehaviorGait>().Gaits;
            gaits.Remove("trot"); gaits.Remove("canter"); gaits.Remove("jump");
            gaits["gallop"].MoveSpeed = 0.04f; // 2.4 blocks/s: the top gait, under minSpeed 3
            g.Mount(ann.Server.Entity, horse);
            g.SetGait(horse, "gallop");
            g.Tick(20);
            // By 520 ms the speed sample has lowered the lance.
            Assert.True(g.Health(near) < 20); // not yet sampled: couched and struck
            g.Tick(500);
            Assert.False(ann.Server.Entity.WatchedAttributes.GetBool(ItemLHLance.CouchKey));
            // About 6 s at 2.4 blocks/s takes the horse past z 13 and the far wolf, which stays
            // untouched.
            g.Tick(5500);
            Assert.True(horse.Pos.Z > 13);
            Assert.Equal(20, g.Health(far));
        }

        [Fact]
        public void LanceStrikesTheNearestFoeInTheCorridorBandAndSight()
        {
            var g = Start(5);
            var ann = g.Join("ann");
            g.Give(ann, "lhinsignia:lance");
            // Two stacked blocks at x 1, z 9 stand between the rider and the wolf at z 10.
            g.SetBlockId(1, new BlockPos(1, 0, 9));
            g.SetBlockId(1, new BlockPos(1, 1, 9));
            var walled = g.Spawn("game:wolf", 1.5, 0, 10);
            // The other targets sit off to the side at x 3 and three blocks up at y 3. Only the
            // wolf at z 14 is in the corridor, the band and sight.
            var beside = g.Spawn("game:wolf", 3.0, 0, 8);
            var above = g.Spawn("game:wolf", 0.5, 3, 7);
            var ahead = g.Spawn("game:wolf", 0.5, 0, 14);
            Hp(ahead, 40);
            Ride(ann, 0.5, 0, "gallop");
            g.Tick(2500);
            // After 2.5 s only the wolf ahead is hit: 40 - 22 = 18, pushed past z 16.8 and slowed.
            Assert.Equal(new float[] { 20, 20, 20 }, new[] { walled, beside, above }.Select(g.Health));
            Assert.Equal(40 - 22, g.Health(ahead));
            Assert.True(ahead.Pos.Z > 16.8, "pushed by motion");
            Assert.Equal(-0.5f, ahead.Stats["walkspeed"].ValuesByKey["lhlanceslow"].Value);
        }

        [Fact]
        public void BoarSpearBraceImpalesAChargingWolfAndLocksTheClient()
        {
            var g = Start(6);
            var ann = g.Join("ann");
            var me = ann.Server.Entity;
            g.Give(ann, "lhinsignia:boarspear");
            g.Tick(400);
            // 350% hunger in the tooltip matches the 3.5 hunger rate asserted below.
            Assert.Contains("Braced: 350% hunger, 5% wear per impact", g.Tooltip(ann));
            var slot = ann.Client.Inventories.Hotbar[0];
            Assert.Equal("lhinsignia:heldhelp-boarspear-brace", slot.Itemstack.Collectible.GetHeldInteractionHelp(slot)[0].ActionLangCode);
            // Forward is held before bracing, to check that the brace lets it go.
            g.SetControl(ann, EnumEntityAction.Forward, true);
            g.RightDown(ann);
            g.RightUp(ann);
            g.Tick(60);
            // Braced after 60 ms: no walking, hunger 3.5, brace pose, forward released and jump
            // refused.
            Assert.True(LHBoarSpearSystem.IsBraced(ann.Client.Entity));
            Assert.Equal(0f, me.Stats.GetBlended("walkspeed"));
            Assert.Equal(3.5f, me.Stats.GetBlended("hungerrate"));
            Assert.Equal("lhboarspear-brace", ann.Client.Entity.TpAnimManager.lastRunningHeldIdleAnimation);
            Assert.False(me.Controls.Forward); // a key held from before is let go
            Assert.False(g.SetControl(ann, EnumEntityAction.Jump, true));
            // Turning is locked: the client's mouse yaw stays 0 after a look to yaw 1. A left
            // click then starts no hit animation.
            g.Look(me, 1f);
            g.Tick(10);
            Assert.Equal(0f, g.Client.MouseYaw);
            g.LeftClick(ann);
            Assert.Null(me.TpAnimManager.lastRunningHeldHitAnimation);
            // A wolf with 40 health runs at the spear from 8 blocks. One impact takes 20, ends the
            // brace, restores walking and wears 20 of 400 (5%).
            var wolf = g.Spawn("game:wolf", 0, 0, 8, (float)Math.PI);
            Hp(wolf, 40);
            ((EntityAgent)wolf).Controls.Forward = true;
            g.Tick(3000);
            Assert.Equal(20, g.Health(wolf));
            Assert.False(LHBoarSpearSystem.IsBraced(ann.Client.Entity));
            Assert.Equal(1f, me.Stats.GetBlended("walkspeed"));
            Assert.Equal(400 - 20, Durability(ann.Server.Inventories.Hotbar[0]));
            // Once released, the same look moves the mouse yaw to 1.
            g.Look(me, 1f);
            g.Tick(10);
            Assert.Equal(1f, g.Client.MouseYaw);
        }

        [Fact]
        public void BraceIsRefusedDebouncedAndReleasedWhenItsHoldIsLost()
        {
            var g = Start(7);
            var ann = g.Join("ann");
            var me = ann.Server.Entity;
            g.Give(ann, "lhinsignia:boarspear");
            g.Tick(400);
            // Each press is a right down and up, then a wait of 400 ms unless another is given.
            void Press(int wait = 400) { g.RightDown(ann); g.RightUp(ann); g.Tick(wait); }
            // A stick in the other hand, riding, and being airborne with jump held are each
            // refused with an lhbrace message.
            g.Give(ann, "game:stick", 10);
            Press();
            Assert.Equal(("lhbrace", "This weapon needs both hands"), g.Client.IngameErrors.Last());
            ann.Server.Inventories.Hotbar[10].Itemstack = null;
            var horse = g.Spawn("game:horse", 0, 0, 0);
            g.Mount(me, horse);
            Press();
            g.Mount(me, null);
            g.SetControl(ann, EnumEntityAction.Jump, true);
            g.Tick(20);
            Press(0);
            g.SetControl(ann, EnumEntityAction.Jump, false);
            Assert.Equal(new[] { "lhbrace", "lhbrace", "lhbrace" }, g.ClientErrorCodes);
            Assert.False(LHBoarSpearSystem.IsBraced(me));
            g.Tick(1000);
            Press(100);
            Press(); // within 300 ms of the toggle: ignored
            Assert.True(LHBoarSpearSystem.IsBraced(me));
            // A press 400 ms after the ignored one toggles the brace off.
            Press();
            Assert.False(LHBoarSpearSystem.IsBraced(me));
            // Braced again, the brace is released within 60 ms by a stick in the other hand.
            // Braced once more, switching slots releases it as well, and walking comes back.
            Press();
            g.Give(ann, "game:stick", 10);
            g.Tick(60);
            Assert.False(LHBoarSpearSystem.IsBraced(me));
            ann.Server.Inventories.Hotbar[10].Itemstack = null;
            Press();
            g.SwitchSlot(ann, 1);
            g.Tick(60);
            Assert.False(LHBoarSpearSystem.IsBraced(me));
            Assert.Equal(1f, me.Stats.GetBlended("walkspeed"));
        }

        [Fact]
        public void BraceHitsOnlyWildAnimalsAndMountsClosingFastInsideTheBox()
        {
            var g = Start(8);
            var ann = g.Join("ann");
            var bob = g.Join("bob", 0, 1, 9, local: false);
            g.Give(ann, "lhinsignia:boarspear");
            g.Tick(400);
            // Braces; each wolf below is spawned running forward.
            g.RightDown(ann);
            g.RightUp(ann);
            EntityAgent Wolf(double x, double z, float yaw)
            {
                var w = (EntityAgent)g.Spawn("game:wolf", x, 0, z, yaw);
                w.Controls.Forward = true;
                return w;
            }
            float back = (float)Math.PI;
            // Targets that must not trigger: one wolf slowed by 0.3, one bred (generation 1), one
            // owned, one at x -3 turned a quarter off the others' heading, and one 1.6 blocks off
            // the line.
            var slow = Wolf(0, 6, back);
            slow.Stats.Set("walkspeed", "test", -0.3f);
            var bred = Wolf(0.4, 7, back);
            bred.WatchedAttributes.SetInt("generation", 1);
            var owned = Wolf(-0.4, 8, back);
            owned.WatchedAttributes.SetAttribute("ownedby", new Vintagestory.API.Datastructures.TreeAttribute());
            var across = Wolf(-3, 2, back / 2);
            var wide = Wolf(1.6, 6, back);
            // A horse trotting toward the spear carries the remote rider.
            var horse = g.Spawn("game:horse", 0, 0, 9, back);
            g.Mount(bob.Server.Entity, horse);
            g.SetGait(horse, "trot"); // 3 blocks/s, under riderSpeed 3.5
            g.Tick(4500);
            Assert.True(LHBoarSpearSystem.IsBraced(ann.Server.Entity));
            // After 4.5 s the brace holds and nothing is hurt: horse 30, wolves 20.
            Assert.All(new Entity[] { slow, bred, owned, across, wide, horse }, e => Assert.Equal(e == horse ? 30 : 20, g.Health(e)));
            // Reset to z 9 and galloping, the horse dies and the rider drops with 6 damage, is
            // knocked back along +Z and gets the hit message. The brace ends.
            g.Teleport(horse, 0, 0, 9);
            g.SetGait(horse, "gallop");
            g.Tick(1000);
            Assert.False(horse.Alive);
            Assert.Null(bob.Server.Entity.MountedOn);
            Assert.Equal(20 - 6, g.Health(bob.Server.Entity));
            Assert.Contains("lhbracehit", g.ErrorCodes(bob));
            Assert.True(bob.Server.Entity.Pos.Motion.Z > 0, "knocked back away from the spear");
            Assert.Contains("lhunhorsed", g.ErrorCodes(bob)); // the mount died under its rider
            Assert.False(LHBoarSpearSystem.IsBraced(ann.Server.Entity));
        }

        [Fact]
        public void ASecondBracedPlayerMeasuresSpeedSinceThePreviousTickToo()
        {
            var g = Start(9);
            var ann = g.Join("ann");
            var bob = g.Join("bob", 1.5, 0, 0, local: false);
            foreach (var p in new[] { ann, bob }) g.Give(p, "lhinsignia:boarspear");
            g.Tick(400);
            // Both players brace 1.5 blocks apart, and the wolf runs down the second player's
            // line.
            foreach (var p in new[] { ann, bob }) { g.RightDown(p); g.RightUp(p); }
            var wolf = (EntityAgent)g.Spawn("game:wolf", 1.5, 0, 8, (float)Math.PI);
            Hp(wolf, 40);
            wolf.Controls.Forward = true;
            // Only the second player's brace takes the impact (20 damage) and ends; the first
            // stays braced.
            g.Tick(3000);
            Assert.Equal(20, g.Health(wolf));
            Assert.False(LHBoarSpearSystem.IsBraced(bob.Server.Entity));
            Assert.True(LHBoarSpearSystem.IsBraced(ann.Server.Entity));
        }

        [Fact]
        public void UnhorsedRiderIsShockedCountedDownAndHeldBack()
        {
            var g = Start(9);
            var ann = g.Join("ann");
            var me = ann.Server.Entity;
            var horse = g.Spawn("game:horse", 0, 0, 0);
            var wolf = g.Spawn("game:wolf", 1, 0, 1);
            g.Mount(me, horse);
            g.Tick(300);
            // Killing the horse after 300 ms of riding unhorses the rider. By 250 ms the client
            // sees 6 s of shock, fatigue 6 and walk speed 1 - 0.8 = 0.2.
            g.Kill(horse);
            g.Tick(250);
            Assert.Null(me.MountedOn);
            Assert.Equal(6f, ann.Client.Entity.WatchedAttributes.GetFloat(LHUnhorsedSystem.LeftKey));
            Assert.Equal(6f, ann.Client.Entity.WatchedAttributes.GetFloat("lhfatigue"));
            Assert.Equal(1 - 0.8f, me.Stats.GetBlended("walkspeed"), 3);
            Assert.Contains("lhunhorsed", g.ErrorCodes(ann));
            // While shocked, jump, sprint, attack, right press and entity interaction are all
            // refused.
            Assert.False(g.SetControl(ann, EnumEntityAction.Jump, true));
            Assert.False(g.SetControl(ann, EnumEntityAction.Sprint, true));
            Assert.False(g.LeftClick(ann));
            Assert.False(g.RightDown(ann));
            Assert.False(g.InteractEntity(ann, wolf));
            // The shock counts down in seconds: 5 after one more second, 0 after six. Walking,
            // jump and interaction then come back, and fatigue clears 600 ms later.
            g.Tick(1000);
            Assert.Equal(5f, ann.Client.Entity.WatchedAttributes.GetFloat(LHUnhorsedSystem.LeftKey));
            g.Tick(5000);
            Assert.Equal(0f, ann.Client.Entity.WatchedAttributes.GetFloat(LHUnhorsedSystem.LeftKey));
            Assert.Equal(1f, me.Stats.GetBlended("walkspeed"));
            Assert.True(g.SetControl(ann, EnumEntityAction.Jump, true));
            Assert.True(g.InteractEntity(ann, wolf));
            g.Tick(600);
            Assert.Equal(0f, ann.Client.Entity.WatchedAttributes.GetFloat("lhfatigue"));
        }

        [Fact]
        public void ShockOnlyWithinOneAndAHalfSecondsAfterDismountAndJoiningOrDeathClearsIt()
        {
            var g = Start(10);
            var ann = g.Join("ann");
            var bob = g.Join("bob", local: false);
            var h1 = g.Spawn("game:horse", 0, 0, 0);
            var h2 = g.Spawn("game:horse", 3, 0, 0);
            // Both riders are mounted for 300 ms and then dismount. One second later the first
            // horse dies and its former rider is shocked.
            g.Mount(ann.Server.Entity, h1);
            g.Mount(bob.Server.Entity, h2);
            g.Tick(300);
            g.Mount(ann.Server.Entity, null);
            g.Mount(bob.Server.Entity, null);
            g.Tick(1000);
            g.Kill(h1);
            g.Tick(400); // 1.6 s after bob was last seen riding, before his record is dropped
            // The second horse dies later, and its former rider is not shocked.
            g.Kill(h2);
            g.Tick(400);
            Assert.True(LHUnhorsedSystem.IsShocked(ann.Server.Entity));
            Assert.False(LHUnhorsedSystem.IsShocked(bob.Server.Entity));
            g.Rejoin(ann); // joining clears it too
            Assert.False(LHUnhorsedSystem.IsShocked(ann.Server.Entity));
            // Shocking the player directly and then killing them clears the shock and its
            // slowdown.
            g.Server.GetModSystem<LHUnhorsedSystem>().Shock(ann.Server.Entity);
            g.Kill(ann.Server.Entity);
            Assert.False(LHUnhorsedSystem.IsShocked(ann.Server.Entity));
            Assert.Equal(1f, ann.Server.Entity.Stats.GetBlended("walkspeed"));
        }
    }
}
