/*
 * Jobs 1 and 2: the mod starts on both sides, its classes resolve from the assets, and the
 * bridge links it to the core module and the knockout provider, whose own-animation sync plays
 * the registered families' animations of the own client on its server entity.
 */
using System;
using System.Linq;
using LHArmory;
using LHCore;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.StandIn;
using Xunit;

namespace LHInsignia.Tests
{
    /// <summary>
    /// Each test builds a fresh game through the inherited Start, adds players with Join and
    /// advances it with Tick, then checks state on the server side, the client side or both.
    /// Assertions read shared static state such as LHOwnAnimSyncSystem.Families,
    /// LHWeaponKnockout.ClientHasProvider, LHBridge.ArmorStopped and ScreenFx.Target, so a game
    /// must be disposed before the next Start sees the statics reset.
    /// </summary>
    public class StartTests : Play
    {
        [Fact]
        public void ModStartsOnBothSidesAndAssetsResolveToItsClasses()
        {
            var g = Start();
            Assert.Contains(g.Server.Systems, s => s is LHWeaponStatsSystem);
            // Pairing Contains with DoesNotContain pins each system to exactly one side, so
            // registering either system on both sides fails the test.
            Assert.DoesNotContain(g.Client.Systems, s => s is LHWeaponStatsSystem);
            Assert.Contains(g.Client.Systems, s => s is FlailChainSystem);
            Assert.DoesNotContain(g.Server.Systems, s => s is FlailChainSystem);
            foreach (var side in new GameSide[] { g.Server, g.Client })
            {
                Assert.IsType<ItemLHHalberd>(side.GetItem(new AssetLocation("lhinsignia:halberd")));
                Assert.IsType<ItemLHBoarSpear>(side.GetItem(new AssetLocation("lhinsignia:boarspear")));
                Assert.IsType<BlockPavise>(side.GetBlock(new AssetLocation("lhinsignia:pavise-north")));
                // Entity types hold only a class name, so the resolved type is found by looking
                // that name up in EntityClasses.
                Assert.Equal(typeof(EntityLHArrow), side.EntityClasses[side.EntityTypes[new AssetLocation("lhinsignia:arrow")].Class]);
            }
            var p = g.Join("ann");
            Assert.NotNull(p.Server.Entity.GetBehavior<EntityBehaviorLHWeaponFx>());
            // Any warning containing "not registered" fails the test, catching asset codes whose
            // classes were never registered.
            Assert.DoesNotContain(g.Warnings, w => w.Contains("not registered"));
        }

        [Fact]
        public void BridgeRegistersFamiliesArmorCheckAndScreenEffect()
        {
            var g = Start();
            Assert.Contains("lhhalberd", LHOwnAnimSyncSystem.Families);
            // A plain Start leaves the client without a knockout provider; the Start with justice:
            // true at the end shows that flag turning it on.
            Assert.False(LHWeaponKnockout.ClientHasProvider);
            var arrow = (EntityLHArrow)g.Server.CreateEntity(g.Server.EntityTypes[new AssetLocation("lhinsignia:arrow")]);
            arrow.ArmorStopped = true;
            Assert.True(LHBridge.ArmorStopped(arrow));
            var p = g.Join("ann");
            g.Tick(100);
            // The checked screen effect entry stays 0 until lhfatigue is set to 3, then reads 1
            // after another tick.
            Assert.Equal(0, ScreenFx.Target[13]);
            p.Server.Entity.WatchedAttributes.SetFloat("lhfatigue", 3);
            g.Tick(100);
            Assert.Equal(1, ScreenFx.Target[13]);
            g.Dispose();
            // Dispose must clear the static ArmorStopped hook, or a stale delegate would stay set
            // for later tests.
            Assert.Null(LHBridge.ArmorStopped);
            Start(justice: true);
            Assert.True(LHWeaponKnockout.ClientHasProvider);
        }

        [Fact]
        public void RegisteredFamiliesAnimationsOfTheOwnClientPlayOnItsServerEntity()
        {
            var g = Start();
            var ann = g.Join("ann");
            var bob = g.Join("bob", 0, 0, 2, local: false);
            EntityPlayer se = ann.Server.Entity, be = bob.Server.Entity;
            // Bob is turned by pi, and ann looks one unit above bob's position, so her attacks are
            // aimed at him.
            g.Look(be, (float)Math.PI);
            g.LookAt(se, be.Pos.X, be.Pos.Y + 1, be.Pos.Z);
            g.Give(ann, "lhinsignia:guisarme");
            g.Give(ann, "lhinsignia:sword", 1);
            g.Give(bob, "lhinsignia:sword");
            g.Tick(1000);
            g.RightDown(ann);
            g.RightUp(ann);
            g.Tick(100);
            Assert.True(se.AnimManager.IsAnimationActive("lhguisarme-yank"));
            g.Give(ann, "lhinsignia:guardspear", 2);
            g.SwitchSlot(ann, 2);
            string[] Thrusts() => se.AnimManager.ActiveAnimationsByAnimCode.Keys.Where(c => c.StartsWith("lhspear-thrust")).ToArray();
            // In each of six rounds, a second click 100 after the first must leave the same single
            // thrust code active rather than start another thrust. The 750 wait lets the thrust
            // finish before the next round.
            for (int i = 0; i < 6; i++)
            {
                g.LeftClick(ann);
                g.Tick(150);
                string[] swing = Thrusts();
                Assert.Single(swing);
                g.LeftClick(ann);
                g.Tick(100);
                Assert.Equal(swing, Thrusts());
                g.Tick(750);
            }
            g.SwitchSlot(ann, 1);
            g.SetControl(ann, EnumEntityAction.LeftMouseDown, true);
            g.Tick(600);
            g.SetControl(ann, EnumEntityAction.LeftMouseDown, false);
            // Holding the left button with the sword selects the cooldown-none variant on the
            // client, yet no lhweapon animation may be started on the server entity.
            Assert.Equal("lhweapon-cooldown-none", ann.Client.Entity.TpAnimManager.lastRunningHeldHitAnimation);
            g.Tick(100);
            Assert.DoesNotContain(se.TpAnimManager.Started, a => a.StartsWith("lhweapon"));
            g.Give(ann, "lhinsignia:dagger", 10);
            g.Tick(2000);
            g.LeftClick(bob);
            // Ann starts sneaking with the dagger just before bob's server attack lands, which
            // must start lhdagger-parry. The animation must be gone 600 later.
            g.SetControl(ann, EnumEntityAction.Sneak, true);
            g.Tick(60);
            g.ServerAttack(bob, se.EntityId);
            g.Tick(100);
            Assert.True(se.AnimManager.IsAnimationActive("lhdagger-parry"));
            g.Tick(600);
            Assert.False(se.AnimManager.IsAnimationActive("lhdagger-parry"));
        }
    }
}
