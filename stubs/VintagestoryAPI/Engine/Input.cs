/*
 * Stand-in for the game: input as the game delivers it, on the client first, then on the server,
 * and the plain facade that the example and the tests drive the game with: join, give, look,
 * controls, mount, clicks, hotbar switches, crafting, blocks, ticks and the records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.StandIn
{
    public partial class StandInGame
    {
        /// <summary>Puts a stack of the item code into a slot of the player's hotbar (index 10 is the left hand) on the server.</summary>
        public ItemStack Give(JoinedPlayer p, string code, int slot = 0, int size = 1) => GiveInto(p, "hotbar", slot, code, size);

        /// <summary>Puts an item into an inventory slot ("hotbar", "backpack", "character").</summary>
        public ItemStack GiveInto(JoinedPlayer p, string inventory, int slot, string code, int size = 1)
        {
            var c = Server.Collectible(new AssetLocation(code)) ?? throw new ArgumentException("No item " + code);
            var stack = new ItemStack(c, size);
            p.Server.Inventories.GetOwnInventory(inventory)[slot].Itemstack = stack;
            Sync();
            return stack;
        }

        /// <summary>Turns an entity (on both sides) to look with yaw and pitch in radians; pitch 0 is level, a positive pitch looks down.</summary>
        public void Look(Entity e, float yaw, float pitch = 0)
        {
            foreach (var x in new[] { e, ClientEntity(e) }) if (x != null) { x.Pos.Yaw = yaw; x.Pos.Pitch = (float)Math.PI + pitch; }
            if (LocalPlayer?.Server.Entity == e) Client.MouseYaw = yaw;
        }

        /// <summary>Turns an entity to face a point.</summary>
        public void LookAt(Entity e, double x, double y, double z)
        {
            double dx = x - e.Pos.X, dz = z - e.Pos.Z, dy = y - (e.Pos.Y + e.LocalEyePos.Y);
            Look(e, (float)Math.Atan2(dx, dz), (float)-Math.Atan2(dy, Math.Sqrt(dx * dx + dz * dz)));
        }

        /// <summary>Places an entity (on both sides).</summary>
        public void Teleport(Entity e, double x, double y, double z)
        {
            foreach (var c in new[] { e, ClientEntity(e) }) if (c != null) { c.Pos.SetPos(x, y, z); c.Pos.Motion.Set(0, 0, 0); }
        }

        /// <summary>
        /// Sets a control of a player: for the local player the client's InWorldAction handlers may
        /// veto a press; the controls then reach the server.
        /// </summary>
        public bool SetControl(JoinedPlayer p, EnumEntityAction action, bool on)
        {
            if (p.IsLocal && !Client.RaiseAction(action, on)) return false;
            foreach (var e in new[] { p.Server.Entity, p.Client?.Entity })
            {
                if (e == null) continue;
                var c = e.Controls;
                switch (action)
                {
                    case EnumEntityAction.Forward: c.Forward = on; break;
                    case EnumEntityAction.Backward: c.Backward = on; break;
                    case EnumEntityAction.Left: c.Left = on; break;
                    case EnumEntityAction.Right: c.Right = on; break;
                    case EnumEntityAction.Jump: c.Jump = on; break;
                    case EnumEntityAction.Sneak: c.Sneak = on; break;
                    case EnumEntityAction.Sprint: c.Sprint = on; break;
                    case EnumEntityAction.FloorSit: c.FloorSitting = on; break;
                    case EnumEntityAction.CtrlKey: c.CtrlKey = on; break;
                    case EnumEntityAction.LeftMouseDown: c.LeftMouseDown = on; break;
                    case EnumEntityAction.RightMouseDown: c.RightMouseDown = on; break;
                }
            }
            return true;
        }

        /// <summary>Seats a rider on a mount (or takes it off with null).</summary>
        public void Mount(Entity rider, Entity mount)
        {
            var a = (EntityAgent)rider;
            if (mount == null) { a.TryUnmount(); Sync(); return; }
            a.MountedOn = new Seat(mount);
            a.WatchedAttributes.SetLong("mountedOnId", mount.EntityId);
            mount.WatchedAttributes.SetLong("riderId", rider.EntityId);
            Sync();
        }

        /// <summary>Points the player's crosshair at an entity (or at nothing with null), on both sides.</summary>
        public void Select(JoinedPlayer p, Entity target)
        {
            foreach (var side in new[] { true, false })
            {
                var e = side ? target : ClientEntity(target);
                var sel = e == null ? null : new EntitySelection { Entity = e, Position = e.Pos.XYZ.Add(0, 1, 0), HitPosition = new Vec3d(0, 1, 0), Face = BlockFacing.NORTH };
                if (side) { p.Server.CurrentEntitySelection = sel; p.Server.Entity.EntitySelection = sel; }
                else if (p.Client?.Entity != null) { p.Client.CurrentEntitySelection = sel; p.Client.Entity.EntitySelection = sel; }
            }
        }

        /// <summary>Points the player's crosshair at a block (or at nothing with null).</summary>
        public void SelectBlock(JoinedPlayer p, BlockPos pos)
        {
            p.Server.CurrentBlockSelection = pos == null ? null : new BlockSelection { Position = pos, Block = Server.World.BlockAccessor.GetBlock(pos), HitPosition = new Vec3d(0.5, 0.5, 0.5) };
            if (p.Client != null) p.Client.CurrentBlockSelection = pos == null ? null : new BlockSelection { Position = pos, Block = Client.World.BlockAccessor.GetBlock(pos), HitPosition = new Vec3d(0.5, 0.5, 0.5) };
        }

        /// <summary>
        /// A left click: the client's handlers may veto it; then OnHeldAttackStart on the client
        /// and on the server. Unless the item handled it, the hit animation starts, and with an
        /// entity in the crosshair the client asks the server for the plain attack.
        /// </summary>
        public bool LeftClick(JoinedPlayer p)
        {
            if (p.IsLocal && !Client.RaiseAction(EnumEntityAction.LeftMouseDown, true)) return false;
            EnumHandHandling hc = EnumHandHandling.NotHandled;
            if (p.Client?.Entity is EntityPlayer ce && p.IsLocal)
            {
                var slot = p.Client.Inventories.ActiveHotbarSlot;
                slot.Itemstack?.Collectible.OnHeldAttackStart(slot, ce, p.Client.CurrentBlockSelection, p.Client.CurrentEntitySelection, ref hc);
                if (hc == EnumHandHandling.NotHandled) ce.TpAnimManager.StartHeldHitAnim(slot.Itemstack?.Collectible.GetHeldTpHitAnimation(slot, ce) ?? "hit");
            }
            var se = p.Server.Entity;
            var ss = p.Server.Inventories.ActiveHotbarSlot;
            EnumHandHandling hs = EnumHandHandling.NotHandled;
            ss.Itemstack?.Collectible.OnHeldAttackStart(ss, se, p.Server.CurrentBlockSelection, p.Server.CurrentEntitySelection, ref hs);
            if (hs == EnumHandHandling.NotHandled) se.TpAnimManager.StartHeldHitAnim(ss.Itemstack?.Collectible.GetHeldTpHitAnimation(ss, se) ?? "hit");
            bool attacked = false;
            if (p.IsLocal ? hc == EnumHandHandling.NotHandled && p.Client.CurrentEntitySelection != null : hs == EnumHandHandling.NotHandled && p.Server.CurrentEntitySelection != null)
                attacked = p.IsLocal ? Client.WorldImpl.TryAttackEntity(p.Client.CurrentEntitySelection) : ServerAttack(p, p.Server.CurrentEntitySelection.Entity.EntityId);
            Sync();
            return attacked;
        }

        /// <summary>
        /// The plain attack on the server: attack power times meleeWeaponsDamage through
        /// GetDamageToEntity, ReceiveDamage, then OnAttackingWith and the attacker's DidAttack.
        /// </summary>
        public bool ServerAttack(JoinedPlayer p, long targetId)
        {
            var by = p.Server.Entity;
            var target = Server.World.GetEntityById(targetId);
            if (by == null || !by.Alive || target == null || !target.Alive) return false;
            var slot = p.Server.Inventories.ActiveHotbarSlot;
            var item = slot.Itemstack?.Collectible;
            float range = item?.GetAttackRange(slot.Itemstack) ?? 1.5f;
            if (target.Pos.DistanceTo(by.Pos) > range + 2) return false;
            float damage = (item?.GetAttackPower(slot.Itemstack) ?? 0.5f) * by.Stats.GetBlended("meleeWeaponsDamage");
            bool crit = false;
            if (item != null) damage = item.GetDamageToEntity(damage, target, slot.Itemstack, ref crit);
            var src = new DamageSource
            {
                Source = EnumDamageSource.Player, SourceEntity = by, CauseEntity = by, Type = item?.DamageType ?? EnumDamageType.BluntAttack,
                DamageTier = item?.ToolTier ?? 0, HitPosition = new Vec3d(0, 1, 0), KnockbackStrength = 1f
            };
            bool landed = target.ReceiveDamage(src, damage);
            item?.OnAttackingWith(Server.World, by, target, slot);
            if (target is EntityAgent ta) by.DidAttack(src, ta);
            LastAttack = (damage, crit, landed);
            return landed;
        }

        /// <summary>The last plain attack on the server: the damage it computed, the critical flag and whether it landed.</summary>
        public (float Damage, bool Critical, bool Landed) LastAttack;

        /// <summary>Right button pressed: the client's handlers may veto; then OnHeldInteractStart(firstEvent) on the client and on the server.</summary>
        public bool RightDown(JoinedPlayer p)
        {
            if (p.IsLocal && !Client.RaiseAction(EnumEntityAction.RightMouseDown, true)) return false;
            SetControl(p, EnumEntityAction.RightMouseDown, true);
            if (p.IsLocal) p.ClientUse = StartUse(p.Client.Entity, p.Client.Inventories.ActiveHotbarSlot, p.Client.CurrentBlockSelection, p.Client.CurrentEntitySelection);
            p.ServerUse = StartUse(p.Server.Entity, p.Server.Inventories.ActiveHotbarSlot, p.Server.CurrentBlockSelection, p.Server.CurrentEntitySelection);
            Sync();
            return (p.IsLocal ? p.ClientUse : p.ServerUse) != null;
        }

        Use StartUse(EntityPlayer e, ItemSlot slot, BlockSelection bs, EntitySelection es)
        {
            var item = slot?.Itemstack?.Collectible;
            if (item == null || e == null) return null;
            EnumHandHandling h = EnumHandHandling.NotHandled;
            item.OnHeldInteractStart(slot, e, bs, es, true, ref h);
            return h == EnumHandHandling.NotHandled ? null : new Use { StartMs = ElapsedMilliseconds, Item = item, Slot = slot };
        }

        /// <summary>Right button released: OnHeldInteractCancel(ReleasedMouse), and if that agrees, OnHeldInteractStop, on the client then the server.</summary>
        public void RightUp(JoinedPlayer p)
        {
            SetControl(p, EnumEntityAction.RightMouseDown, false);
            if (p.IsLocal) p.ClientUse = Release(p.ClientUse, p.Client.Entity, p.Client);
            p.ServerUse = Release(p.ServerUse, p.Server.Entity, p.Server);
            Sync();
        }

        /// <summary>Cancels a running use for another reason than a release (switching slot, death...).</summary>
        public void CancelUse(JoinedPlayer p, EnumItemUseCancelReason reason)
        {
            foreach (var (use, e, pl) in new[] { (p.ClientUse, (EntityAgent)p.Client?.Entity, (IPlayer)p.Client), (p.ServerUse, p.Server.Entity, p.Server) })
                if (use != null && e != null) Cancel(use, e, pl, reason);
            p.ClientUse = p.ServerUse = null;
            Sync();
        }

        /// <summary>A release ends the use unless the item refuses the cancel; then the use runs on.</summary>
        Use Release(Use use, EntityAgent e, IPlayer pl) => use == null || e == null || Cancel(use, e, pl, EnumItemUseCancelReason.ReleasedMouse) ? null : use;

        /// <summary>OnHeldInteractCancel for the reason, and if the item agrees, OnHeldInteractStop; says whether it agreed.</summary>
        bool Cancel(Use use, EntityAgent e, IPlayer pl, EnumItemUseCancelReason reason)
        {
            float secs = (ElapsedMilliseconds - use.StartMs) / 1000f;
            if (!use.Item.OnHeldInteractCancel(secs, use.Slot, e, pl.CurrentBlockSelection, pl.CurrentEntitySelection, reason)) return false;
            use.Item.OnHeldInteractStop(secs, use.Slot, e, pl.CurrentBlockSelection, pl.CurrentEntitySelection);
            return true;
        }

        /// <summary>Each step of a running use: OnHeldInteractStep; false ends the use with OnHeldInteractStop.</summary>
        void StepUse(JoinedPlayer p, GameSide side, EntityPlayer e)
        {
            var use = side == Server ? p.ServerUse : p.ClientUse;
            if (use == null) return;
            IPlayer pl = side == Server ? p.Server : p.Client;
            float secs = (ElapsedMilliseconds - use.StartMs) / 1000f;
            if (use.Slot.Itemstack?.Collectible != use.Item) Cancel(use, e, pl, EnumItemUseCancelReason.MovedAway);
            else if (use.Item.OnHeldInteractStep(secs, use.Slot, e, pl.CurrentBlockSelection, pl.CurrentEntitySelection)) return;
            else use.Item.OnHeldInteractStop(secs, use.Slot, e, pl.CurrentBlockSelection, pl.CurrentEntitySelection);
            if (side == Server) p.ServerUse = null; else p.ClientUse = null;
        }

        /// <summary>A hotbar switch: the client's handlers, then the server's, may veto it.</summary>
        public bool SwitchSlot(JoinedPlayer p, int toSlot)
        {
            var args = new ActiveSlotChangeEventArgs(p.Server.Inventories.ActiveHotbarSlotNumber, toSlot);
            if (p.IsLocal && !Client.Events.RaiseSlotChange(args)) return false;
            if (!Server.Events.RaiseSlotChange(p.Server, args)) return false;
            p.Server.Inventories.ActiveHotbarSlotNumber = toSlot;
            if (p.Client != null) p.Client.Inventories.ActiveHotbarSlotNumber = toSlot;
            Sync();
            return true;
        }

        /// <summary>Using the held item on an entity: the server's OnPlayerInteractEntity handlers may refuse it.</summary>
        public bool InteractEntity(JoinedPlayer p, Entity target, int mode = 1) =>
            Server.Events.RaiseInteractEntity(target, p.Server, p.Server.Inventories.ActiveHotbarSlot, new Vec3d(0, 1, 0), mode);

        /// <summary>Crafts a recipe on the server from the given input slots: the output is made and OnCreatedByCrafting runs.</summary>
        public ItemSlot Craft(JoinedPlayer p, RecipeBase recipe, ItemSlot[] inputs)
        {
            var output = new ItemSlot(null) { Itemstack = new ItemStack(Server.Collectible(recipe.Output)) };
            output.Itemstack.Collectible.OnCreatedByCrafting(inputs, output, recipe);
            foreach (var s in inputs) s.TakeOut(1);
            Sync();
            return output;
        }

        /// <summary>Places a block on the server as a player would: SetBlock, then the block's OnBlockPlaced.</summary>
        public Block PlaceBlock(string code, BlockPos pos)
        {
            var b = Server.GetBlock(new AssetLocation(code)) ?? throw new ArgumentException("No block " + code);
            Server.WorldImpl.SetBlock(b.Id, pos);
            b.OnBlockPlaced(Server.World, pos, new ItemStack(b));
            Sync();
            return b;
        }

        /// <summary>Breaks a block on the server as a player would.</summary>
        public void BreakBlock(BlockPos pos, JoinedPlayer by = null)
        {
            Server.WorldImpl.BreakBlock(pos, by?.Server, 1f);
            Sync();
        }

        public Block BlockAt(BlockPos pos) => Server.World.BlockAccessor.GetBlock(pos);

        /// <summary>The tooltip the player sees for a stack in its hotbar slot, from the client's item.</summary>
        public string Tooltip(JoinedPlayer p, int slot = -1)
        {
            var s = slot < 0 ? p.Client.Inventories.ActiveHotbarSlot : p.Client.Inventories.Hotbar[slot];
            var sb = new StringBuilder();
            s.Itemstack?.Collectible.GetHeldItemInfo(s, sb, Client.World, false);
            return sb.ToString();
        }

        /// <summary>Kills a player or entity on the server.</summary>
        public void Kill(Entity e) { e.Die(EnumDespawnReason.Death, new DamageSource { Source = EnumDamageSource.Void, Type = EnumDamageType.Gravity }); Sync(); }

        /// <summary>The client leaves the world: the LeaveWorld event.</summary>
        public void LeaveWorld() => Client.Events.RaiseLeaveWorld();

        // records
        public IEnumerable<string> ErrorCodes(JoinedPlayer p) => p.Server.IngameErrors.Select(e => e.Code);
        public IEnumerable<string> ClientErrorCodes => Client.IngameErrors.Select(e => e.Code);
        public IEnumerable<SoundRecord> Sounds => Server.WorldImpl.Sounds.Concat(Client.WorldImpl.Sounds);
        public float Health(Entity e) => e.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>()?.Health ?? 0;
        public IEnumerable<string> Warnings => Server.Log.Lines.Concat(Client.Log.Lines).Where(l => l.Contains("Warning") || l.Contains("Error"));
    }
}
