/*
 * Jobs 31 to 34: the shield raise and its client guard, the hand rules (switch veto, no-attack
 * click block, the server's stash), the two-block pavise and the flail's chain, each driven
 * through the stand-in game.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using LHArmory;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

namespace LHInsignia.Tests
{
    public class HandsTests : Play
    {
        /// <summary>
        /// True while the entity's animation manager reports the given animation code as running.
        /// </summary>
        static bool Anim(Entity e, string code) => e.AnimManager.IsAnimationActive(code);

        /// <summary>
        /// Puts a fresh stack of the given item into hotbar index 10, which these tests use as the
        /// left hand, or empties it when the code is null, then syncs so the client sees the same
        /// slot.
        /// </summary>
        void SetLeft(JoinedPlayer p, string code)
        {
            p.Server.Inventories.Hotbar[10].Itemstack = code == null ? null : new ItemStack(G.Server.Collectible(new AssetLocation(code)));
            G.Sync();
        }

        // ------------------------------------------------------------ 31 shield raise

        [Fact]
        public void ShieldRaisesOnItsArmWhileSneakingAndLowersForTheRightButton()
        {
            var g = Start();
            var p = g.Join("ann");
            SetLeft(p, "lhinsignia:shield");
            g.SetControl(p, EnumEntityAction.Sneak, true);
            g.Tick(50);
            // The raise has to show on both the server entity and the client entity, so both
            // copies are checked.
            foreach (var e in new Entity[] { p.Server.Entity, p.Client.Entity }) Assert.True(Anim(e, "raiseshield-left"));
            g.SetControl(p, EnumEntityAction.RightMouseDown, true);
            g.Tick(50);
            // Holding the right button lowers the raised shield, and releasing it raises the
            // shield again.
            Assert.False(Anim(p.Server.Entity, "raiseshield-left"));
            g.SetControl(p, EnumEntityAction.RightMouseDown, false);
            g.Tick(50);
            Assert.True(Anim(p.Server.Entity, "raiseshield-left"));
            // the tower shield's own code takes over the left arm and the default raise stops
            SetLeft(p, "lhinsignia:towershield");
            g.Tick(50);
            Assert.True(Anim(p.Server.Entity, "lhtowershield-raise-left"));
            Assert.False(Anim(p.Server.Entity, "raiseshield-left"));
            // a shield in the active slot raises the right arm
            SetLeft(p, null);
            g.Give(p, "lhinsignia:shield");
            g.Tick(50);
            // With the left hand emptied and the shield in the active slot, the raise uses the
            // right-arm code.
            Assert.True(Anim(p.Server.Entity, "raiseshield-right"));
            g.SetControl(p, EnumEntityAction.Sneak, false);
            g.Tick(50);
            Assert.False(Anim(p.Server.Entity, "raiseshield-right"));
        }

        [Fact]
        public void ClientGuardStopsAStrayRaiseThatNoHeldShieldAccountsFor()
        {
            var g = Start();
            var p = g.Join("ann");
            SetLeft(p, "lhinsignia:towershield");
            g.SetControl(p, EnumEntityAction.Sneak, true);
            g.Tick(50);
            Assert.True(Anim(p.Client.Entity, "lhtowershield-raise-left"));
            // the tower shield leaves the hand; a plain shield goes to the right hand
            SetLeft(p, null);
            g.Give(p, "lhinsignia:shield");
            // The run lasts 300 ms so the client guard has time to notice that no held shield
            // accounts for the tower shield raise.
            g.Tick(300);
            Assert.False(Anim(p.Client.Entity, "lhtowershield-raise-left"));
            Assert.False(Anim(p.Server.Entity, "lhtowershield-raise-left"));
            Assert.True(Anim(p.Client.Entity, "raiseshield-right"));
        }

        // ------------------------------------------------------------ 32 hand rules

        [Fact]
        public void SwitchOntoTwoHanderWithOccupiedLeftHandIsVetoedOnBothSides()
        {
            var g = Start();
            var p = g.Join("ann");
            g.Give(p, "lhinsignia:zweihander", 1);
            SetLeft(p, "lhinsignia:shield");
            // Slot 1 holds the two-hander while the left hand is full, so the switch is refused:
            // the active slot stays 0 and the client shows its error code once.
            Assert.False(g.SwitchSlot(p, 1));
            Assert.Equal(0, p.Server.Inventories.ActiveHotbarSlotNumber);
            Assert.Equal(new[] { "lhtwohanded" }, g.ClientErrorCodes);
            // Slot 2 is empty, so switching onto it is allowed.
            Assert.True(g.SwitchSlot(p, 2));
            // a player without this client: the server vetoes on its own
            var bob = g.Join("bob", 3, 0, 0, local: false);
            g.Give(bob, "lhinsignia:zweihander", 1);
            SetLeft(bob, "lhinsignia:shield");
            Assert.False(g.SwitchSlot(bob, 1));
            Assert.Equal(0, bob.Server.Inventories.ActiveHotbarSlotNumber);
            SetLeft(bob, null);
            Assert.True(g.SwitchSlot(bob, 1));
            // Bob's veto adds no client error code, so the list still holds only ann's single
            // entry.
            Assert.Single(g.ClientErrorCodes);
        }

        [Fact]
        public void NoAttackShieldSwallowsLeftClicksButLetsBlockMiningThrough()
        {
            var g = Start();
            var p = g.Join("ann");
            var wolf = g.Spawn("game:wolf", 0, 0, 1.5);
            g.Give(p, "game:stick");
            SetLeft(p, "lhinsignia:towershield");
            g.Select(p, wolf);
            // The tower shield blocks the click, so it returns false and the wolf keeps its full
            // 20 health.
            Assert.False(g.LeftClick(p));
            Assert.Equal(20, g.Health(wolf));
            Assert.Equal(new[] { "lhnoattack" }, g.ClientErrorCodes);
            g.Select(p, null);
            // A block is selected instead of an entity, so this click counts as mining and adds no
            // second error code.
            g.SelectBlock(p, new BlockPos(0, -1, 1));
            g.LeftClick(p);
            Assert.Single(g.ClientErrorCodes);
            // a shield that allows attacks lets the click through
            SetLeft(p, "lhinsignia:shield");
            g.SelectBlock(p, null);
            g.Select(p, wolf);
            Assert.True(g.LeftClick(p));
            Assert.True(g.Health(wolf) < 20);
        }

        [Fact]
        public void ServerTickStashesTheLeftHandStackThatArrivedUnderATwoHander()
        {
            var g = Start();
            var p = g.Join("ann");
            var bob = g.Join("bob", 3, 0, 0, local: false);
            g.Give(p, "lhinsignia:zweihander");
            g.Give(bob, "lhinsignia:zweihander");
            SetLeft(bob, "lhinsignia:shield");
            // Bob's two-hander and shield arrive at the same time; ann holds only the two-hander
            // so far.
            g.Tick(300);
            // both hands filled at once: the active stack is the one moved
            Assert.Equal("lhinsignia:zweihander", bob.Server.Inventories.Hotbar[1].Itemstack?.Collectible.Code.ToString());
            Assert.False(bob.Server.Inventories.Hotbar[10].Empty);
            // Here the shield arrives after the two-hander is already held, so the shield is the
            // stack that moves.
            SetLeft(p, "lhinsignia:shield");
            g.Tick(300);
            var hb = p.Server.Inventories.Hotbar;
            Assert.True(hb[10].Empty);
            // The shield goes to the first free hotbar slot, index 1, while the two-hander stays
            // active in slot 0.
            Assert.Equal("lhinsignia:shield", hb[1].Itemstack?.Collectible.Code.ToString());
            Assert.Equal("lhinsignia:zweihander", hb[0].Itemstack?.Collectible.Code.ToString());
            // The server reports the error exactly once, with the twohanded code and the left-hand
            // text.
            Assert.Equal(("lhtwohanded", Lang.Get("lhinsignia:weapon-twohanded-left-error")), p.Server.IngameErrors.Single());
            Assert.Equal("lhinsignia:shield", p.Client.Inventories.Hotbar[1].Itemstack?.Collectible.Code.ToString());
        }

        [Fact]
        public void StashBlamesTheChangedActiveSlotSkipsBagSlotsThenDrops()
        {
            var g = Start();
            var p = g.Join("ann");
            g.Give(p, "lhinsignia:sword");
            SetLeft(p, "lhinsignia:shield");
            // Sticks fill hotbar slots 1 to 9, so the only free places are in the backpack.
            for (int i = 1; i < 10; i++) g.Give(p, "game:stick", i);
            g.Tick(300);
            // The two-hander lands in the active slot, so the blame falls on the active slot and
            // the two-hander moves instead of the shield.
            g.Give(p, "lhinsignia:zweihander");
            g.Tick(300);
            var inv = p.Server.Inventories;
            Assert.Equal("lhinsignia:shield", inv.Hotbar[10].Itemstack?.Collectible.Code.ToString());
            Assert.True(inv.Hotbar[0].Empty);
            // Backpack indices 0 to 3 have to stay empty, so the stash skips them and puts the
            // stack at index 4.
            Assert.All(Enumerable.Range(0, 4), i => Assert.True(inv.Backpack[i].Empty));
            Assert.Equal("lhinsignia:zweihander", inv.Backpack[4].Itemstack?.Collectible.Code.ToString());
            Assert.Equal(Lang.Get("lhinsignia:weapon-twohanded-take-error"), p.Server.IngameErrors.Single().Text);
            // no room left: the stack is dropped above the player, marked as the player's
            for (int i = 5; i < 20; i++) g.GiveInto(p, "backpack", i, "game:stick");
            g.Give(p, "lhinsignia:zweihander");
            g.Tick(300);
            Assert.True(inv.Hotbar[0].Empty);
            var drop = g.Server.Entities.Values.OfType<EntityItem>().Single();
            Assert.Equal("lhinsignia:zweihander", drop.Itemstack.Collectible.Code.ToString());
            // The dropped entity carries the owner's uid in its byPlayerUid attribute.
            Assert.Equal("uid-ann", drop.WatchedAttributes.GetString("byPlayerUid"));
            // The drop adds a second server error to the first one.
            Assert.Equal(2, p.Server.IngameErrors.Count);
        }

        // ------------------------------------------------------------ 33 pavise

        [Fact]
        public void PavisePlacesItsTopAndBreakingTheLowerClearsBoth()
        {
            var g = Start();
            var p = g.Join("ann");
            var low = new BlockPos(5, 0, 5);
            g.PlaceBlock("lhinsignia:pavise-north", low);
            // Placing the lower block also places the top block one position above it.
            Assert.IsType<BlockPaviseTop>(g.BlockAt(low.UpCopy()));
            g.BreakBlock(low, p);
            // Both positions end up with block id 0, so the top goes along with the lower block.
            Assert.Equal(0, g.BlockAt(low).Id);
            Assert.Equal(0, g.BlockAt(low.UpCopy()).Id);
            // Exactly one item drops, and it is the lower block's own code.
            var drop = g.Server.Entities.Values.OfType<EntityItem>().Single();
            Assert.Equal("lhinsignia:pavise-north", drop.Itemstack.Collectible.Code.ToString());
        }

        [Fact]
        public void PaviseTopNeedsRoomFollowsItsLowerBlockAndDropsNothing()
        {
            var g = Start();
            var p = g.Join("ann");
            // The four sites stand two blocks apart along x, so placing or breaking at one site
            // does not touch the neighbours of another.
            BlockPos a = new(1, 0, 5), b = new(3, 0, 5), c = new(5, 0, 5), d = new(7, 0, 5);
            // taken space: the lower block stands alone; replaceable space: the top replaces it
            g.PlaceBlock("game:rock", a.UpCopy());
            g.PlaceBlock("lhinsignia:pavise-north", a);
            Assert.IsType<BlockPavise>(g.BlockAt(a));
            Assert.Equal("game:rock", g.BlockAt(a.UpCopy()).Code.ToString());
            g.PlaceBlock("game:tallgrass", b.UpCopy());
            g.PlaceBlock("lhinsignia:pavise-north", b);
            Assert.IsType<BlockPaviseTop>(g.BlockAt(b.UpCopy()));
            // replacing the lower block clears the top, without drops
            g.PlaceBlock("game:rock", b);
            // After the lower block is replaced, the top is gone, and the test expects no drop
            // from it.
            Assert.Equal(0, g.BlockAt(b.UpCopy()).Id);
            // breaking the top breaks the lower one: one drop, the lower block's
            g.PlaceBlock("lhinsignia:pavise-north", c);
            g.BreakBlock(c.UpCopy(), p);
            Assert.Equal(0, g.BlockAt(c).Id);
            Assert.Equal(0, g.BlockAt(c.UpCopy()).Id);
            // Breaking the top at c yields a single drop, the lower block's code, and no separate
            // drop for the top.
            Assert.Equal(new[] { "lhinsignia:pavise-north" }, g.Server.Entities.Values.OfType<EntityItem>().Select(e => e.Itemstack.Collectible.Code.ToString()));
            // a top without its lower block goes at the next neighbour change
            g.PlaceBlock("lhinsignia:pavisetop-north", d.UpCopy());
            Assert.IsType<BlockPaviseTop>(g.BlockAt(d.UpCopy()));
            // (8,1,5) sits next to d's top at (7,1,5), so this placement counts as a neighbour
            // change for the lone top.
            g.PlaceBlock("game:rock", new BlockPos(8, 1, 5));
            Assert.Equal(0, g.BlockAt(d.UpCopy()).Id);
        }

        // ------------------------------------------------------------ 34 flail chain

        static bool Is(RenderedMesh r, string shape) => r.Mesh.Mesh?.Source?.Path == "item/flail-" + shape;
        /// <summary>
        /// Entries 12 to 14 of the column-major model matrix hold the translation relative to the
        /// camera, so adding the camera position gives the world position.
        /// </summary>
        static Vec3d At(RenderedMesh r, Vec3d cam) => new(cam.X + r.ModelMatrix[12], cam.Y + r.ModelMatrix[13], cam.Z + r.ModelMatrix[14]);
        /// <summary>
        /// Clears the list of drawn meshes, ticks 10 ms and returns whatever got drawn during that
        /// tick.
        /// </summary>
        RenderedMesh[] Frame() { G.Client.RenderImpl.Drawn.Clear(); G.Tick(10); return G.Client.RenderImpl.Drawn.ToArray(); }
        Vec3d Cam => G.LocalPlayer.Client.Entity.CameraPos;
        /// <summary>
        /// Reads a private dictionary field of the chain system by reflection and returns its entry
        /// count; a wrong field name throws.
        /// </summary>
        static int Count(FlailChainSystem s, string field) => ((IDictionary)typeof(FlailChainSystem).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(s)).Count;
        static readonly System.Reflection.MethodInfo RenderItem = AccessTools.Method(typeof(EntityShapeRenderer), "RenderItem");
        /// <summary>
        /// True only when EntityShapeRenderer.RenderItem carries a postfix owned by
        /// lharmory.flailchain; when there is no patch info at all, the null comparison gives
        /// false.
        /// </summary>
        static bool Patched => Harmony.GetPatchInfo(RenderItem)?.Postfixes.Any(x => x.owner == "lharmory.flailchain") == true;

        [Fact]
        public void FlailChainHangsFromTheCapturedAnchorAndIsDrawnEachFrame()
        {
            var g = Start();
            var p = g.Join("ann");
            g.Give(p, "lhinsignia:flail");
            Assert.True(Patched);
            // The first frame draws the chain before it has had any time to settle.
            var f = Frame();
            // the held item is drawn with the haft, then five links and the ball
            Assert.Contains(f, r => Is(r, "haft"));
            Assert.Equal(5, f.Count(r => Is(r, "link")));
            Assert.Single(f, r => Is(r, "ball"));
            // yaw 0: the item matrix puts the anchor (0,0,8)/16 at the hand plus half a block along z
            var anchor = new Vec3d(-0.4, 1.2, 0.5);
            Assert.True(At(f.First(r => Is(r, "link")), Cam).DistanceTo(anchor) < 1e-4);
            // At first the ball lies more than 0.4 blocks from the anchor.
            Assert.True(At(f.Single(r => Is(r, "ball")), Cam).DistanceTo(anchor) > 0.4); // laid out along the handle
            // After 4000 ms the chain has settled and hangs straight down.
            g.Tick(4000);
            f = Frame();
            var links = f.Where(r => Is(r, "link")).Select(r => At(r, Cam)).ToArray();
            // Each link is 0.92/16 blocks from the next one, which is about 0.0575.
            for (int i = 0; i < 4; i++) Assert.Equal(0.92 / 16, links[i].DistanceTo(links[i + 1]), 0.001);
            var ball = At(f.Single(r => Is(r, "ball")), Cam);
            // The ball hangs (5 × 0.92 + 2)/16 = 0.4125 below the anchor, so its y is 1.2 − 0.4125
            // = 0.7875, with x and z matching the anchor.
            Assert.Equal(1.2 - (5 * 0.92 + 2) / 16, ball.Y, 0.005);
            Assert.Equal(anchor.X, ball.X, 0.005);
            Assert.Equal(anchor.Z, ball.Z, 0.005);
            // Index 1 is the y part of the model's x axis, so −1 puts that axis straight down.
            Assert.Equal(-1, f.Single(r => Is(r, "ball")).ModelMatrix[1], 0.01); // oriented down the last segment
        }

        [Fact]
        public void ChainAnchorFollowsEachPlayersItemMatrixAndProjection()
        {
            var g = Start();
            var p = g.Join("ann");
            var bob = g.Join("bob", 3, 0, 0, local: false);
            g.Look(bob.Server.Entity, (float)Math.PI / 2);
            g.Give(p, "lhinsignia:flail");
            g.Give(bob, "lhinsignia:flail");
            var f = Frame();
            // Every chain draws five links, so with two flails the links at positions 0 and 5 are
            // the first link of each chain.
            var firsts = f.Where(r => Is(r, "link")).Where((r, i) => i % 5 == 0).ToArray();
            Assert.Equal(2, firsts.Length);
            // column-major: turned a quarter, bob's anchor lies half a block along +x
            Assert.True(At(firsts[1], Cam).DistanceTo(new Vec3d(3.5, 1.2, 0.4)) < 1e-4);
            // only the own player's chain uses the hand projection
            var esr = (EntityShapeRenderer)p.Client.Entity.Properties.Client.Renderer;
            Assert.Equal(esr.pMatrixHandFov, firsts[0].ProjectionMatrix);
            Assert.Equal(g.Client.RenderImpl.CurrentProjectionMatrix, firsts[1].ProjectionMatrix);
        }

        [Fact]
        public void ChainCollidesWithBlocksIsRebuiltAfterAGapAndPruned()
        {
            var g = Start();
            var p = g.Join("ann");
            // The rock fills y 0 to 1 at x −1, which is under the handle's side of the chain.
            g.PlaceBlock("game:rock", new BlockPos(-1, 0, 0));
            g.Give(p, "lhinsignia:flail");
            g.Tick(4000);
            var ball = At(Frame().Single(r => Is(r, "ball")), Cam);
            // The ball rests just above the rock's top face and does not hang to 0.7875, and it
            // stays at negative x.
            Assert.Equal(1.005, ball.Y, 0.002); // resting on the rock's top
            Assert.True(ball.X < 0);
            var sys = g.Client.Systems.OfType<FlailChainSystem>().Single();
            // a short gap keeps the chain where it was
            var stack = p.Server.Inventories.Hotbar[0].TakeOutWhole();
            g.Tick(300);
            Assert.Equal(0, Count(sys, "draws"));
            p.Server.Inventories.Hotbar[0].Itemstack = stack;
            g.Sync();
            // Put back within the gap, the chain carries on from where it rested.
            Assert.Equal(1.005, At(Frame().Single(r => Is(r, "ball")), Cam).Y, 0.002);
            // a gap over 500 ms lays it out again along the handle (+x at yaw 0)
            p.Server.Inventories.Hotbar[0].TakeOutWhole();
            g.Tick(600);
            // After 600 ms the chain record still exists, since it is not yet pruned.
            Assert.Equal(1, Count(sys, "chains"));
            p.Server.Inventories.Hotbar[0].Itemstack = stack;
            g.Sync();
            // Laid out again along +x: −0.4 + 0.4125 = 0.0125.
            Assert.Equal(-0.4 + (5 * 0.92 + 2) / 16, At(Frame().Single(r => Is(r, "ball")), Cam).X, 0.005);
            // a chain left alone for 2 s is dropped
            p.Server.Inventories.Hotbar[0].TakeOutWhole();
            g.Tick(2100);
            // After 2100 ms without a draw, the chain record is gone.
            Assert.Equal(0, Count(sys, "chains"));
        }

        [Fact]
        public void FlailMeshesReplaceGuiAndHandModelsAndLeaveWorldDisposes()
        {
            var g = Start();
            var p = g.Join("ann");
            var stack = g.ClientStack(g.Give(p, "lhinsignia:flail"));
            // Calls the item's OnBeforeRender with a fresh render info for the given target and
            // returns the info it leaves behind.
            ItemRenderInfo Before(EnumItemRenderTarget t)
            {
                var info = new ItemRenderInfo { ModelRef = new MultiTextureMeshRef(), Transform = new ModelTransform() };
                stack.Collectible.OnBeforeRender(g.Client, stack, t, ref info);
                return info;
            }
            var gui = Before(EnumItemRenderTarget.Gui).ModelRef;
            Assert.Equal("item/flail-gui", gui.Mesh?.Source.Path);
            // A second GUI call returns the same mesh reference, so the GUI mesh is kept and
            // reused.
            Assert.Same(gui, Before(EnumItemRenderTarget.Gui).ModelRef);
            Assert.Equal("item/flail-haft", Before(EnumItemRenderTarget.HandTp).ModelRef.Mesh?.Source.Path);
            // For the first-person hand the item leaves the mesh empty.
            Assert.Null(Before(EnumItemRenderTarget.HandFp).ModelRef.Mesh);
            Frame();
            g.LeaveWorld();
            // Leaving the world removes the postfix and disposes every mesh that was uploaded.
            Assert.False(Patched);
            Assert.All(g.Client.RenderImpl.Uploaded, m => Assert.True(m.Disposed));
            // unpatched, the anchor is read from the player's renderer at draw time
            var f = Frame();
            // Even without the patch, the next frame still puts the first link at the same anchor.
            Assert.True(At(f.First(r => Is(r, "link")), Cam).DistanceTo(new Vec3d(-0.4, 1.2, 0.5)) < 1e-4);
        }
    }
}
