/*
 * Jobs 3 to 9 (swing cycle, hit window, damage rules, shield pull, animations and tooltip,
 * fatigue, held-weapon stats), then the rules under them: LHCooldown, LHCombat, the props
 * readers' defaults, LHStandYield. The clock is moved past 0 first: a stamp of 0 reads as unset.
 */
using System.Linq;
using System.Text;
using HarmonyLib;
using LHArmory;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

namespace LHInsignia.Tests
{
    /// <summary>
    /// Runs melee through a test game. Each test starts a seeded game, joins players and hands out
    /// weapons. It then advances the shared clock in milliseconds and asserts on attribute stamps,
    /// walk-speed modifiers, health, sounds and the error codes each player receives. The tick
    /// amounts between actions decide which side of a timing window each check falls on. The later
    /// tests call the cooldown, combat, stand-yield and props-reader rules directly with hand-built
    /// inputs.
    /// </summary>
    public class MeleeTests : Play
    {
        /// <summary>
        /// Attribute keys for the swing's ready and start stamps, and the stat name that carries
        /// the slowdown modifiers checked here.
        /// </summary>
        const string Ready = "lhweaponReadyAt", StartAt = "lhweaponStartAt", Walk = "walkspeed";
        /// <summary>
        /// Tells an absent modifier from one worth zero; Mod cannot, since it returns 0 for both.
        /// </summary>
        static bool Has(Entity e, string stat, string code) => e.Stats[stat].ValuesByKey.ContainsKey(code);
        static float Mod(Entity e, string stat, string code) => e.Stats[stat].ValuesByKey.TryGetValue(code, out var v) ? v.Value : 0f;
        /// <summary>
        /// GetLong gives 0 for a missing key, so a swing that never stamped reads as 0.
        /// </summary>
        static long At(Entity e, string key) => e.Attributes.GetLong(key);
        /// <summary>
        /// Builds a bare item whose attributes are exactly the given JSON, so a props reader sees
        /// only that block of settings.
        /// </summary>
        static Item Make(string json) => new Item { Code = new AssetLocation("lhinsignia:test"), Attributes = new JsonObject(JToken.Parse(json)) };

        (StandInGame, JoinedPlayer) Begin(int seed, string weapon)
        {
            // Joins one local player and hands over the weapon if one is named; null leaves the
            // hands empty. It then ticks a second before returning game and player.
            var g = Start(seed);
            var p = g.Join("ann");
            if (weapon != null) g.Give(p, weapon);
            g.Tick(1000);
            return (g, p);
        }

        [Fact]
        public void SwingCycleStampsOpensParryPlaysItsSoundAndJudgesAMiss()
        {
            var (g, p) = Begin(3, "lhinsignia:sword");
            EntityPlayer se = p.Server.Entity, ce = p.Client.Entity;
            // A remote dagger holder stands two blocks along X, turned a quarter turn; the sword
            // swing is expected to prompt that player's parry.
            var bob = g.Join("bob", 2, 0, 0, local: false);
            g.Give(bob, "lhinsignia:dagger");
            g.Look(bob.Server.Entity, -1.5708f);
            long t0 = g.ElapsedMilliseconds;
            g.LeftClick(p);
            // Both sides stamp at click time: start is t0 and ready is t0 + 1200 for the sword.
            foreach (var e in new[] { se, ce }) { Assert.Equal(t0 + 1200, At(e, Ready)); Assert.Equal(t0, At(e, StartAt)); }
            Assert.Contains("lhparry", g.ErrorCodes(bob));
            // The strike sound is checked on both sides of 150 ms: absent after 140 ms, present
            // after 160 ms.
            g.Tick(140);
            bool Swish() => g.Sounds.Any(s => s.Location.Path == "sounds/player/strike");
            Assert.False(Swish());
            g.Tick(20);
            Assert.True(Swish());
            // At 510 ms the client has judged the miss and pushed its own ready stamp from t0 +
            // 1200 to t0 + 1500. The server has not yet applied the miss slowdown.
            g.Tick(350);
            Assert.Contains("lhmiss", g.ClientErrorCodes);
            Assert.Equal(t0 + 1500, At(ce, Ready));
            Assert.False(Has(se, Walk, "lhmiss"));
            // By 810 ms the server has caught up: a -0.4 walk modifier, the 40% of the tooltip,
            // and a server ready stamp of t0 + 1800.
            g.Tick(300);
            Assert.Equal(-0.4f, Mod(se, Walk, "lhmiss"));
            Assert.Equal(t0 + 1800, At(se, Ready));
            // 1660 ms after the click the miss slowdown has worn off.
            g.Tick(850);
            Assert.False(Has(se, Walk, "lhmiss"));
            g.Kill(bob.Server.Entity);
            g.Select(p, bob.Server.Entity);               // a swing at a body is a miss as well
            g.Tick(1000);
            // Cleared so the next assertion sees only the miss from this second swing.
            g.Client.IngameErrors.Clear();
            g.LeftClick(p);
            g.Tick(510);
            Assert.Contains("lhmiss", g.ClientErrorCodes);
        }

        [Fact]
        public void SwingLocksMovementSlowsRecoveryAndMayHitTheWielder()
        {
            var (g, p) = Begin(14, "lhinsignia:zweihander");
            var se = p.Server.Entity;
            // The lock takes walking away entirely at click time (-1). The recovery slowdown of
            // -0.5 is present by 310 ms and outlasts the lock, which is gone by 460 ms. The
            // recovery itself clears by 1110 ms.
            g.LeftClick(p);
            Assert.Equal(-1f, Mod(se, Walk, "lhlock"));
            g.Tick(310);
            Assert.Equal(-0.5f, Mod(se, Walk, "lhrecover"));
            g.Tick(150);
            Assert.False(Has(se, Walk, "lhlock"));
            g.Tick(650);
            Assert.False(Has(se, Walk, "lhrecover"));
            // With seed 14 the flail swing ends on the wielder: health is untouched at 1090 ms and
            // 1.5 lower at 1110 ms, with a self-hit message.
            g.Give(p, "lhinsignia:flail");
            g.Tick(1100);
            g.LeftClick(p);
            g.Tick(1090);
            Assert.Equal(20f, g.Health(se));
            g.Tick(20);
            Assert.Equal(18.5f, g.Health(se));
            Assert.Contains("lhselfhit", g.ErrorCodes(p));
        }

        [Fact]
        public void GatesRefuseTheSwingWithoutStamping()
        {
            var (g, p) = Begin(1, "lhinsignia:sword");
            EntityPlayer se = p.Server.Entity, ce = p.Client.Entity;
            // The stuck flag is set on the server and synced, so the client-side gate sees it
            // before the click.
            se.WatchedAttributes.SetBool("lhweaponStuck", true);
            g.Sync();
            g.LeftClick(p);
            Assert.Contains("lhstuck", g.ClientErrorCodes);
            se.WatchedAttributes.SetBool("lhweaponStuck", false);
            // A positive shock timer refuses the click too; the zero stamps checked below cover
            // this refusal as well.
            se.WatchedAttributes.SetFloat("lhshockLeft", 3);
            g.Sync();
            g.LeftClick(p);
            se.WatchedAttributes.SetFloat("lhshockLeft", 0);
            g.Give(p, "lhinsignia:zweihander");
            // A stick in hotbar slot 10 fills the other hand, which the two-handed zweihander
            // refuses.
            g.Give(p, "game:stick", 10);
            g.LeftClick(p);
            Assert.Contains("lhtwohanded", g.ClientErrorCodes);
            // Both sides' ready stamps sum to 0, so none of the three refused clicks stamped
            // anything.
            Assert.Equal(0, At(se, Ready) + At(ce, Ready));
            // Emptying slot 10 and syncing lets the next click through.
            p.Server.Inventories.Hotbar[10].Itemstack = null;
            g.Sync();
            long t1 = g.ElapsedMilliseconds;
            g.LeftClick(p);
            g.Tick(100);
            // A click 100 ms into the swing raises no cooldown message. One at 600 ms does, and
            // reports the time left.
            g.LeftClick(p);
            Assert.DoesNotContain("lhcooldown", g.ClientErrorCodes);
            g.Tick(500);
            g.LeftClick(p);
            Assert.Equal(("lhcooldown", "Weapon not ready (1.5 s)"), g.Client.IngameErrors.Last());
            // StartAt still holds t1 on both sides, so neither later click restarted the swing.
            Assert.Equal((t1, t1), (At(ce, StartAt), At(se, StartAt)));
        }

        [Fact]
        public void HeldButtonShowsTheCooldownPoseThenSwingsAgain()
        {
            var (g, p) = Begin(1, "lhinsignia:sword");
            EntityPlayer se = p.Server.Entity, ce = p.Client.Entity;
            // The button is held instead of clicked: the swing fires on the next tick, so s0 is
            // read after it.
            g.SetControl(p, EnumEntityAction.LeftMouseDown, true);
            g.Tick(10);
            long s0 = g.ElapsedMilliseconds;
            Assert.Equal((s0, s0 + 1200, s0), (At(ce, StartAt), At(ce, Ready), At(se, StartAt)));
            // At 610 ms the client shows the cooldown pose in the hit slot; the server never
            // starts it.
            g.Tick(600);
            Assert.Equal("lhweapon-cooldown-none", ce.TpAnimManager.lastRunningHeldHitAnimation);
            Assert.DoesNotContain("lhweapon-cooldown-none", se.TpAnimManager.Started);
            Assert.Equal(s0, At(ce, StartAt));
            // With nothing in reach the swing is a miss, and the first test shows a miss moving
            // the client's ready stamp to 1500 ms. The held button starts the next swing at
            // exactly s0 + 1500.
            g.Tick(1000);
            Assert.Equal(s0 + 1500, At(ce, StartAt));
        }

        [Fact]
        public void HitWindowStrikesTheAgentInTheConeOnceThroughTheServer()
        {
            var (g, p) = Begin(1, "lhinsignia:sword");
            var wolf = g.Spawn("game:wolf", 0, 0, 2);
            // Aims at the wolf's body two blocks ahead without selecting it.
            g.LookAt(p.Server.Entity, 0, 0.55, 2);
            // The click itself reports no hit; the damage comes later from the hit window.
            Assert.False(g.LeftClick(p));
            // Nothing lands before 140 ms. By 760 ms there is one 4-point hit (20 to 16), not
            // several, though the wolf stayed in the cone all the while.
            g.Tick(140);
            Assert.Equal(20f, g.Health(wolf));
            g.Tick(20);
            g.Tick(600);
            Assert.Equal(16f, g.Health(wolf));
            Assert.DoesNotContain("lhmiss", g.ClientErrorCodes);
        }

        [Fact]
        public void HitWindowFollowsTheCrosshairSkipsCoverAndTheMountAndEndsOnASwitch()
        {
            var (g, p) = Begin(1, "lhinsignia:sword");
            var se = p.Server.Entity;
            var wolf = g.Spawn("game:wolf", 2, 0, 0);
            // Each swing first waits 2 s so the previous cooldown has passed.
            void Swing(int ms) { g.Tick(2000); g.LeftClick(p); g.Tick(ms); }
            // The wolf sits off to the side; selecting it 100 ms in, while the window is open,
            // still lands the hit.
            Swing(100);
            g.Select(p, wolf);
            g.Tick(100);
            Assert.Equal(16f, g.Health(wolf));
            g.Select(p, null);
            g.Teleport(wolf, 0, 0, 2);
            g.LookAt(se, 0, 0.55, 2);
            // A rock block stands between the eye and the wolf for a swing lasting the whole
            // window: health stays 16.
            var wall = new BlockPos(0, 1, 1);
            g.PlaceBlock("game:rock", wall);
            Swing(500);
            // The block is set back to id 0. A slot switch 50 ms into the next swing ends the
            // window before it can strike.
            g.Server.WorldImpl.SetBlock(0, wall);
            Swing(50);
            g.SwitchSlot(p, 1);
            g.Tick(500);
            Assert.Equal(16f, g.Health(wolf));
            g.SwitchSlot(p, 0);
            // Mounted and looking steeply down, the swing spares both the mount (30) and the wolf
            // (16).
            var horse = g.Spawn("game:horse", 0, 0, 0);
            g.Mount(se, horse);
            g.Look(se, 0, 1.5f);
            Swing(500);
            Assert.Equal((30f, 16f), (g.Health(horse), g.Health(wolf)));
        }

        [Fact]
        public void DamageRulesGateRepeatsAndRewardCombosAndRipostes()
        {
            var (g, p) = Begin(1, "lhinsignia:sword");
            var se = p.Server.Entity;
            var wolf = g.Spawn("game:wolf", 0, 0, 2);
            g.LookAt(se, 0, 0.55, 2);
            g.Select(p, wolf);
            // A selected, direct click is accepted: 4 damage, not critical.
            Assert.True(g.LeftClick(p));
            Assert.Equal((4f, false, true), g.LastAttack);
            g.Tick(600);
            g.Teleport(wolf, 0, 0, 2);
            // A server attack 600 ms later is refused and logs 0 damage; each teleport puts the
            // wolf back at its spot before the attack.
            Assert.False(g.ServerAttack(p, wolf.EntityId));
            Assert.Equal(0f, g.LastAttack.Damage);
            g.Tick(700);
            g.Teleport(wolf, 0, 0, 2);
            // 1300 ms after the first hit the second is a combo: 4 × 1.2 = 4.8, flagged critical,
            // matching the tooltip's 20% within 2 s.
            Assert.True(g.LeftClick(p));
            Assert.Equal((4.8f, true), (g.LastAttack.Damage, g.LastAttack.Critical));
            g.Tick(1300);
            g.Teleport(wolf, 0, 0, 2);
            // A riposte stamped 500 ms ago against this wolf raises the hit to 6 and sends a
            // riposte message.
            se.Attributes.SetLong("lhriposteAt", g.ElapsedMilliseconds - 500);
            se.Attributes.SetLong("lhriposteTarget", wolf.EntityId);
            Assert.True(g.LeftClick(p));
            Assert.Equal(6f, g.LastAttack.Damage);
            Assert.Contains("lhriposte", g.ErrorCodes(p));
        }

        [Fact]
        public void DamageFactorsForFootArmourAnimalsSpreadWearBreakingAndMount()
        {
            var g = Start(14);
            var p = g.Join("ann");
            var se = p.Server.Entity;
            var bob = g.Join("bob", 0, 0, 3, local: false);
            // The remote player wears iron plate in character slot 13.
            g.GiveInto(bob, "character", 13, "game:armor-body-plate-iron");
            g.LookAt(se, 0, 1.0, 3);
            ItemStack held = null;
            // Swaps the held weapon and waits out the cooldown. It then attacks through the
            // server, either the given target moved three blocks ahead or a fresh wolf, after
            // setting the target's X motion. It returns the logged damage and leaves the weapon's
            // stack in held.
            float Hit(string weapon, Entity target = null, double motion = 0)
            {
                held = g.Give(p, weapon);
                g.Tick(2000);
                if (target == null) target = g.Spawn("game:wolf", 1, 0, 2); else g.Teleport(target, 0, 0, 3);
                target.Pos.Motion.X = motion;
                g.ServerAttack(p, target.EntityId);
                return g.LastAttack.Damage;
            }
            // Saber on plate: 4 damage, durability reads 389, and a break message and a light
            // metal shield-block sound follow.
            Assert.Equal(4f, Hit("lhinsignia:saber", bob.Server.Entity));
            Assert.Equal(389, held.Attributes.GetInt("durability"));
            Assert.Contains("lhbreak", g.ErrorCodes(p));
            Assert.Contains(g.Sounds, s => s.Location.Path == "sounds/held/shieldblock-metal-light");
            // Against the same plate the warhammer deals 7.5, while the lance on foot deals only 2
            // to a wolf.
            Assert.Equal((7.5f, 2f), (Hit("lhinsignia:warhammer", bob.Server.Entity), Hit("lhinsignia:lance")));
            // The boar spear gives 6.5 on a still wolf. With the wolf moving at 0.1 along X it
            // gives 10 and a critical.
            Assert.Equal(6.5f, Hit("lhinsignia:boarspear"), 3);
            Assert.Equal((10f, true), (Hit("lhinsignia:boarspear", null, 0.1), g.LastAttack.Critical));
            // Flail damage spreads between 3.5 and 6.5, is not the flat 5, and is critical exactly
            // when above 5.9.
            float d = Hit("lhinsignia:flail");
            Assert.True(d >= 3.5f && d <= 6.5f && d != 5f && g.LastAttack.Critical == d > 5.9f);
            // One zweihander hit leaves its durability at 498.
            Hit("lhinsignia:zweihander");
            Assert.Equal(498, held.Attributes.GetInt("durability"));
            // Mounted, the same lance goes from 2 to 6 and is critical.
            g.Mount(se, g.Spawn("game:horse", 0, 0, 0));
            Assert.Equal((6f, true), (Hit("lhinsignia:lance"), g.LastAttack.Critical));
        }

        [Fact]
        public void ShieldPullRunsOnItsOwnCooldownAndSaysWhenNobodyWasHooked()
        {
            var (g, p) = Begin(1, "lhinsignia:guisarme");
            var started = p.Client.Entity.TpAnimManager.Started;
            g.Join("bob", 0, 0, 2, local: false);
            int Pulls() => g.ErrorCodes(p).Count(c => c == "lhpullnone");
            // With an armor stand selected, the right press returns false.
            g.Select(p, g.Spawn("game:armorstand", 0, 0, 1));
            Assert.False(g.RightDown(p));
            g.RightUp(p);
            g.Select(p, null);
            // With nothing selected the pull plays its yank animation and reports that nobody was
            // hooked, though a remote player stands two blocks away along Z.
            Assert.True(g.RightDown(p));
            Assert.Contains("lhguisarme-yank", started);
            Assert.Equal(1, Pulls());
            // The pull leaves the swing's ready stamp at 0, so its cooldown is kept apart from the
            // swing's.
            Assert.Equal(0, At(p.Server.Entity, Ready));
            g.RightUp(p);
            g.Tick(500);
            // A press 500 ms after the pull adds neither a message nor an animation; one at 1100
            // ms pulls again.
            g.RightDown(p);
            g.RightUp(p);
            Assert.Equal((1, 1), (Pulls(), started.Count(a => a == "lhguisarme-yank")));
            g.Tick(600);
            g.RightDown(p);
            Assert.Equal(2, Pulls());
        }

        [Fact]
        public void HitAnimationKeepsItsPickPosesFollowMovementAndTooltipShowsTheEffects()
        {
            var (g, p) = Begin(5, "lhinsignia:sword");
            var tp = p.Client.Entity.TpAnimManager;
            g.LeftClick(p);
            // The first swing starts two sword animations with the same name, so the pose picked
            // at the start is kept through the swing.
            var picks = tp.Started.Where(a => a.StartsWith("lhsword-")).ToList();
            Assert.Equal(2, picks.Count);
            Assert.Single(picks.Distinct());
            // Over six swings the server sees exactly two distinct sword poses.
            for (int i = 0; i < 5; i++) { g.Tick(2000); g.LeftClick(p); }
            Assert.Equal(2, p.Server.Entity.TpAnimManager.Started.Where(a => a.StartsWith("lhsword-")).Distinct().Count());
            g.Give(p, "lhinsignia:warhammer");
            g.Tick(500);
            Assert.Equal("lhwarhammer-idle", tp.lastRunningHeldIdleAnimation);
            // A hit slot left holding the idle pose is cleared within 10 ms.
            tp.lastRunningHeldHitAnimation = "lhwarhammer-idle";
            g.Tick(10);
            Assert.Null(tp.lastRunningHeldHitAnimation);
            // Controls are added without being released: forward gives walk, then adding sprint
            // gives run, then adding sneak clears the held idle pose.
            foreach (var (key, pose) in new[] { (EnumEntityAction.Forward, "lhwarhammer-walk"), (EnumEntityAction.Sprint, "lhwarhammer-run"), (EnumEntityAction.Sneak, null) })
            {
                g.SetControl(p, key, true);
                g.Tick(20);
                Assert.Equal(pose, tp.lastRunningHeldIdleAnimation);
            }
            g.Give(p, "lhinsignia:dagger", 1);
            g.Give(p, "lhinsignia:sword", 2);
            // The sword tooltip lists the combo and the miss effects but no parry; the dagger in
            // slot 1 lists its parry.
            string sword = g.Tooltip(p, 2);
            Assert.Contains("20% more damage on a second hit within 2 s", sword);
            Assert.Contains("A miss costs 1 s and slows you by 40%", sword);
            Assert.DoesNotContain("Parry", sword);
            Assert.Contains("Parry: stops 90% of light and 50% of heavy blows", g.Tooltip(p, 1));
        }

        [Fact]
        public void QuickSwingsTireTheWielderUntilTheLastSwingWearsOff()
        {
            var (g, p) = Begin(1, "lhinsignia:zweihander");
            var se = p.Server.Entity;
            // After three swings 2200 ms apart, fatigue reads 8 and walking is slowed by 0.25.
            for (int i = 0; i < 3; i++) { if (i > 0) g.Tick(2200); g.LeftClick(p); }
            Assert.Equal((-0.25f, 8f), (Mod(se, Walk, "lhfatigue"), se.WatchedAttributes.GetFloat("lhfatigue")));
            g.Tick(200);
            // The client plays a breath sound it can find and shakes the camera by 0.04.
            Assert.Contains(g.Client.WorldImpl.Sounds, s => s.Location.Path.StartsWith("sounds/breath") && s.Found);
            Assert.Contains(0.04f, g.Client.WorldImpl.CameraShakes);
            g.Tick(2000);
            // A fourth swing still leaves exactly one fatigue message among the player's codes.
            g.LeftClick(p);
            Assert.Single(g.ErrorCodes(p), "lhfatigue");
            // The wielder is still tired 6 s after the last swing and rested by 8.1 s, with the
            // synced fatigue back to 0 on the client.
            g.Tick(6000);
            Assert.True(Has(se, Walk, "lhfatigue"));
            g.Tick(2100);
            Assert.False(Has(se, Walk, "lhfatigue"));
            Assert.Equal(0f, p.Client.Entity.WatchedAttributes.GetFloat("lhfatigue"));
        }

        [Fact]
        public void TheServersSlowdownsMoveThePlayerOnHerOwnClient()
        {
            var (g, p) = Begin(1, "lhinsignia:zweihander");
            var ce = p.Client.Entity;
            // Holding the zweihander alone leaves the blended walk speed at 0.9.
            Assert.Equal(0.9f, ce.Stats.GetBlended(Walk), 3);
            for (int i = 0; i < 3; i++) { if (i > 0) g.Tick(2200); g.LeftClick(p); }
            g.Tick(50);
            Assert.Equal(-0.35f, ce.Stats.GetBlended(Walk), 3); // locked, held, tired
            // After the lock ends only the fatigue remains: 0.9 - 0.25 = 0.65.
            g.Tick(2200);
            Assert.Equal(0.65f, ce.Stats.GetBlended(Walk), 3);
            // Walks forward for one second, lets go, waits half a second to stop, and returns the
            // distance covered on the client.
            double Walked()
            {
                var from = ce.Pos.XYZ;
                g.SetControl(p, EnumEntityAction.Forward, true);
                g.Tick(1000);
                g.SetControl(p, EnumEntityAction.Forward, false);
                g.Tick(500);
                return ce.Pos.XYZ.DistanceTo(from);
            }
            double tired = Walked();
            g.Tick(9000);
            // Once fatigue is gone, the ratio of the two walks matches 0.65 / 0.9 ≈ 0.72 to one
            // decimal.
            Assert.Equal(0.65 / 0.9, tired / Walked(), 1);
        }

        [Fact]
        public void HeldWeaponStatsSumBothHandsAndFollowChanges()
        {
            var (g, p) = Begin(1, "lhinsignia:warhammer");
            var se = p.Server.Entity;
            // Checks that the armor patch on the wearable-stats damage handler is registered under
            // its Harmony owner.
            Assert.Contains("lharmory.armor", Harmony.GetPatchInfo(AccessTools.Method(typeof(ModSystemWearableStats), "handleDamaged")).Owners);
            // Warhammer and tower shield together give -0.15, and the warhammer alone gives -0.05
            // below, so both hands are summed.
            g.Give(p, "lhinsignia:towershield", 10);
            g.Tick(300);
            Assert.Equal(-0.15f, Mod(se, Walk, "lhweapon"), 4);
            // The same modifier object is kept across ticks when nothing changed.
            var written = se.Stats[Walk].ValuesByKey["lhweapon"];
            g.Tick(500);
            Assert.Same(written, se.Stats[Walk].ValuesByKey["lhweapon"]);
            g.Give(p, "lhinsignia:longbow");
            g.GiveInto(p, "backpack", 5, "lhinsignia:arrow-broadhead", 5);
            // Drawing the longbow with arrows in the backpack gives -0.4 walk and +0.2 bow draw
            // strength under the same key.
            g.RightDown(p);
            g.Tick(300);
            Assert.Equal(-0.4f, Mod(se, Walk, "lhweapon"), 4);
            Assert.Equal(0.2f, Mod(se, "bowDrawingStrength", "lhweapon"), 4);
            g.RightUp(p);
            g.Give(p, "lhinsignia:dagger");
            // A dagger with an empty other hand removes both modifiers; sneaking with it then
            // gives +0.05.
            p.Server.Inventories.Hotbar[10].Itemstack = null;
            g.Tick(300);
            Assert.False(Has(se, Walk, "lhweapon") || Has(se, "bowDrawingStrength", "lhweapon"));
            g.SetControl(p, EnumEntityAction.Sneak, true);
            g.Tick(300);
            Assert.Equal(0.05f, Mod(se, Walk, "lhweapon"), 4);
            // Runs twice, so a second join under the same name after a leave still gets the
            // warhammer modifier.
            for (int i = 0; i < 2; i++)
            {
                var bob = g.Join("bob", 3, 0, 0, local: false);
                g.Give(bob, "lhinsignia:warhammer");
                g.Tick(300);
                Assert.Equal(-0.05f, Mod(bob.Server.Entity, Walk, "lhweapon"), 4);
                g.Leave(bob);
            }
        }

        [Fact]
        public void RejoiningClearsLeftoverTimersFlagsAndFatigue()
        {
            var (g, p) = Begin(1, null);
            var se = p.Server.Entity;
            // Leftover state is written after leaving; the rejoin must clear the ready timer, the
            // combo target, the stuck flag and fatigue.
            g.Leave(p);
            se.Attributes.SetLong(Ready, 99999);
            se.Attributes.SetLong("lhcomboTarget", 7);
            se.WatchedAttributes.SetBool("lhweaponStuck", true);
            se.WatchedAttributes.SetFloat("lhfatigue", 5);
            se.Stats.Set(Walk, "lhfatigue", -0.25f);
            g.Rejoin(p);
            Assert.False(se.Attributes.HasAttribute(Ready) || se.Attributes.HasAttribute("lhcomboTarget") || se.WatchedAttributes.GetBool("lhweaponStuck") || Has(se, Walk, "lhfatigue"));
            Assert.Equal(0f, se.WatchedAttributes.GetFloat("lhfatigue"));
        }

        [Fact]
        public void CooldownWaitsWithServerSlackAndAPlausibleBound()
        {
            var g = Start();
            g.Tick(1000);
            long now = g.ElapsedMilliseconds;
            // W asks whether a ready stamp wait ms ahead still counts as waiting, with 10000 as
            // the plausible bound.
            bool W(ICoreAPI api, long wait) => LHCooldown.Waiting(api, now + wait, now, 10000);
            // 200 ms is waiting on the client but not on the server, which allows slack. 400 ms
            // waits on the server. 20000 exceeds the bound and 0 has already passed, so neither
            // waits.
            Assert.Equal((true, false, true, false, false), (W(g.Client, 200), W(g.Server, 200), W(g.Server, 400), W(g.Client, 20000), W(g.Client, 0)));
            var sword = g.Client.GetItem(new AssetLocation("lhinsignia:sword"));
            // 1250 ms ahead blocks on both sides and the client message rounds it to 1.3 s. 10000
            // ms ahead does not block, and only one message reaches the client.
            Assert.True(LHCooldown.Blocked(g.Client, sword, now + 1250, now));
            Assert.True(LHCooldown.Blocked(g.Server, sword, now + 1250, now));
            Assert.False(LHCooldown.Blocked(g.Client, sword, now + 10000, now));
            Assert.Equal(("lhcooldown", "Weapon not ready (1.3 s)"), g.Client.IngameErrors.Single());
            var wolf = g.Spawn("game:wolf", 0, 0, 0);
            wolf.Attributes.SetLong("k", 5000);
            // Tuple items run left to right: the first stamp returns 5000 and the second 0.
            // Reading k with default -1 then gives 0, so the key is still present and holds 0.
            Assert.Equal((5000L, 0L, 0L), (LHCooldown.Stamp(wolf, "k", 6000), LHCooldown.Stamp(wolf, "k", 4000), wolf.Attributes.GetLong("k", -1)));
        }

        [Fact]
        public void StandYieldGivesWayToStandsTakersAndCtrlUseOnAttachables()
        {
            var g = Start();
            var e = g.Join("ann").Server.Entity;
            EntitySelection Sel(Entity t) => new EntitySelection { Entity = t };
            var wolf = g.Spawn("game:wolf", 0, 0, 2);
            // An ordinary wolf, a null selection and a null entity do not yield.
            Assert.False(LHStandYield.Yield(e, Sel(wolf)) || LHStandYield.Yield(e, null) || LHStandYield.Yield(null, Sel(wolf)));
            Assert.True(LHStandYield.Yield(e, Sel(g.Spawn("game:armorstand", 0, 0, 3))));
            // An attachable entity yields only while Ctrl is held; an entity whose properties set
            // lhTakesItems yields without it.
            wolf.AddBehavior(new EntityBehaviorAttachable(wolf));
            Assert.False(LHStandYield.Yield(e, Sel(wolf)));
            e.Controls.CtrlKey = true;
            Assert.True(LHStandYield.Yield(e, Sel(wolf)));
            e.Controls.CtrlKey = false;
            wolf.Properties.Attributes = new JsonObject(JObject.Parse("{lhTakesItems:true}"));
            Assert.True(LHStandYield.Yield(e, Sel(wolf)));
        }

        [Fact]
        public void CombatRulesFollowPvpPrivilegesAndTheHands()
        {
            var g = Start();
            var p = g.Join("ann");
            var bob = g.Join("bob", 0, 0, 2, local: false);
            var wolf = (EntityAgent)g.Spawn("game:wolf", 2, 0, 0);
            EntityPlayer a = p.Server.Entity, b = bob.Server.Entity;
            bool Can(EntityAgent x, Entity y) => LHCombat.CanHit(g.Server, x, y);
            // With PvP allowed, hitting a player passes; with PvP off players are spared but the
            // wolf is not.
            Assert.True(Can(a, b));
            g.Server.AllowPvP = false;
            Assert.Equal((false, true), (Can(a, b), Can(a, wolf)));
            // On the client the same check still passes with PvP off.
            Assert.True(LHCombat.CanHit(g.Client, p.Client.Entity, g.ClientEntity(b)));
            g.Server.AllowPvP = true;
            // Without attackplayers the other player is spared; without attackcreatures the wolf
            // is too, yet the wolf can still hit the player.
            p.Server.Privileges.Remove("attackplayers");
            Assert.False(Can(a, b));
            p.Server.Privileges.Remove("attackcreatures");
            Assert.Equal((false, true), (Can(a, wolf), Can(wolf, a)));
            // A tower shield in the other hand, or a running shock timer, stops striking.
            Assert.False(LHCombat.CannotStrike(a));
            g.Give(p, "lhinsignia:towershield", 10);
            Assert.True(LHCombat.CannotStrike(a));
            b.WatchedAttributes.SetFloat("lhshockLeft", 2);
            Assert.True(LHCombat.CannotStrike(b));
        }

        [Fact]
        public void PropsReadersFallBackToTheirDefaults()
        {
            Start();
            // Items without an lhweapon or lhparry block give null.
            Assert.Null(LHWeaponProps.From(Make("{}")));
            // A one-element hit window sets only the start; end 0 and cone 30 are defaults.
            var w = LHWeaponProps.From(Make("{lhweapon:{hitWindow:[0.3]}}"));
            Assert.Equal((0.3f, 0f, 30f), (w.HitWindowStart, w.HitWindowEnd, w.HitCone));
            Assert.Equal((1f, 1, 1f, 0.35f, 1f), (w.Knockback, w.DurabilityPerHit, w.RiposteSeconds, w.DisarmChance, w.AnimalMul));
            Assert.Equal(("lhguisarme-yank", null, 0), (w.PullAnim, w.HeavyArmor, w.Stats.Count));
            var sb = new StringBuilder();
            // A weapon with only defaults adds nothing to the tooltip.
            LHWeapon.AppendInfo(w, sb);
            Assert.Equal("", sb.ToString());
            Assert.Null(LHParryProps.From(Make("{}")));
            // An empty lhparry block gives the left hand, the dagger parry animation, window 1,
            // range 4 and arc 60.
            var left = LHParryProps.From(Make("{lhparry:{}}"));
            Assert.Equal(("left", "lhdagger-parry", 1f, 4f, 60f), (left.Hand, left.Animation, left.Window, left.Range, left.Arc));
            // The right hand switches the default animation, and an explicit animation wins for
            // any hand.
            var right = LHParryProps.From(Make("{lhparry:{hand:'right'}}"));
            Assert.Equal(("shieldblockr", true, false), (right.Animation, right.InRight, right.InLeft));
            Assert.Equal("x", LHParryProps.From(Make("{lhparry:{hand:'any',animation:'x'}}")).Animation);
            // The builder is shared across calls: defaults append nothing, and blockMul 0.2
            // appends a line reading 1 - 0.2 = 80% of light blows.
            LHParryProps.AppendInfo(Make("{lhparry:{}}"), sb);
            Assert.Equal("", sb.ToString());
            LHParryProps.AppendInfo(Make("{lhparry:{hand:'right',blockMul:0.2}}"), sb);
            Assert.Equal("Parry: stops 80% of light and 50% of heavy blows", sb.ToString().Trim());
        }
    }
}
