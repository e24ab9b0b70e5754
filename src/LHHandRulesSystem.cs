/*
 * Enforces the two-handed and no-attack-shield rules on both client and server. Client and server
 * each veto a hotbar switch onto a two-handed item while the left hand holds something, and the
 * client also blocks left-click attacks while a no-attack shield is held. Items can still reach
 * the left hand by other routes, so the server checks every playing player every 250 ms. When a
 * two-handed item meets an occupied left hand, Stash moves one of the two stacks away. The last
 * dictionary keeps each player's previous pair of item codes so Enforce can tell which hand
 * changed.
 */
using System;
using System.Collections.Generic;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace LHArmory
{
    public class LHHandRulesSystem : ModSystem
    {
        private ICoreClientAPI capi;
        private ICoreServerAPI sapi;
        /// <summary>
        /// Keyed by player UID, it holds the item codes last seen in the active hotbar slot and in
        /// the left hand. Enforce writes it each tick and the disconnect handler removes it.
        /// </summary>
        private readonly Dictionary<string, (string, string)> last = new Dictionary<string, (string, string)>();

        /// <summary>
        /// Each test reads a bool from the item attributes and treats a null stack, a missing block
        /// or a missing key as false.
        /// </summary>
        public static bool IsTwoHanded(ItemStack s) => s?.ItemAttributes?["lhweapon"]?["twohanded"].AsBool(false) == true;
        public static bool IsNoAttackShield(ItemStack s) => s?.ItemAttributes?["lhshield"]?["noAttack"].AsBool(false) == true;
        public static bool HoldsNoAttackShield(EntityAgent e) =>
            e != null && (IsNoAttackShield(e.LeftHandItemSlot?.Itemstack) || IsNoAttackShield(e.RightHandItemSlot?.Itemstack));

        // ---------------------------------------------------------------- client

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            // Runs the same CanSwitch check as the server, but with client set to true so the
            // player also sees an error message.
            api.Event.BeforeActiveSlotChanged += ev => CanSwitch(capi.World.Player, ev.ToSlot, true)
                ? EnumHandling.PassThrough : EnumHandling.PreventDefault;
            api.Input.InWorldAction += OnClientAction;
        }

        // Refuses switching to a two-handed item while the left hand is occupied.
        private bool CanSwitch(IPlayer plr, int toSlot, bool client)
        {
            try
            {
                var e = plr?.Entity;
                var inv = plr?.InventoryManager?.GetHotbarInventory();
                // An unknown player, a missing hotbar or an out-of-range target slot never blocks
                // the switch.
                if (e == null || inv == null || toSlot < 0 || toSlot >= inv.Count) return true;
                var slot = inv[toSlot];
                if (slot == e.LeftHandItemSlot) return true;
                // An empty or missing left-hand slot lets any item through, so only a two-handed
                // target with something in the left hand reaches the refusal below.
                if (!IsTwoHanded(slot?.Itemstack) || e.LeftHandItemSlot?.Empty != false) return true;

                if (client) capi?.TriggerIngameError(this, "lhtwohanded", Lang.Get("lhinsignia:weapon-twohanded-take-error"));
                return false;
            }
            catch { return true; }
        }

        private void OnClientAction(EnumEntityAction action, bool on, ref EnumHandling handled)
        {
            // Only button presses matter; releases and other actions pass untouched.
            if (!on || (action != EnumEntityAction.RightMouseDown && action != EnumEntityAction.LeftMouseDown)) return;
            var plr = capi?.World?.Player;
            var e = plr?.Entity;
            // Only left clicks are blocked, and only when either hand holds a no-attack shield.
            if (action != EnumEntityAction.LeftMouseDown || e == null || !HoldsNoAttackShield(e)) return;
            if (plr.CurrentEntitySelection == null && plr.CurrentBlockSelection != null) return; // mining a block with the shield
            // PreventDefault stops the attack from going ahead on the client.
            handled = EnumHandling.PreventDefault;
            capi.TriggerIngameError(this, "lhnoattack", Lang.Get("lhinsignia:shield-noattack-error"));
        }

        // ---------------------------------------------------------------- server

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            api.Event.BeforeActiveSlotChanged += (plr, ev) => CanSwitch(plr, ev.ToSlot, false)
                ? EnumHandling.PassThrough : EnumHandling.PreventDefault;
            // Dropping the entry on disconnect keeps a rejoining player from being compared with
            // old codes.
            api.Event.PlayerDisconnect += plr => last.Remove(plr.PlayerUID);
            api.Event.RegisterGameTickListener(LHTicks.W("HandRules EnforceAll", _ => EnforceAll()), 250);
        }

        private void EnforceAll()
        {
            // A failure for one player is logged and does not stop the others from being checked
            // this tick.
            foreach (IServerPlayer plr in sapi.World.AllOnlinePlayers)
                if (plr != null && plr.ConnectionState == EnumClientState.Playing)
                    try { Enforce(plr); }
                    catch (Exception e) { sapi.Logger.Warning("[lhinsignia] hand rules: {0}", e.Message); }
        }

        private void Enforce(IServerPlayer plr)
        {
            var e = plr.Entity;
            var active = plr.InventoryManager?.ActiveHotbarSlot;
            var left = e?.LeftHandItemSlot;
            if (active == null || left == null) return;

            var activeCode = active.Itemstack?.Collectible?.Code?.ToString();
            var leftCode = left.Itemstack?.Collectible?.Code?.ToString();

            // For a player not seen before, prev is the default pair of two nulls.
            last.TryGetValue(plr.PlayerUID, out var prev);
            if (IsTwoHanded(active.Itemstack) && !left.Empty)
            {
                // The left hand is blamed when its code changed since the last tick while the
                // active slot's code did not. For example, prev (A, null) and now (A, B) stashes
                // the left-hand stack B, while prev (C, B) and now (A, B) stashes the active stack
                // A.
                bool fromLeft = prev.Item2 != leftCode && prev.Item1 == activeCode;
                var cause = fromLeft ? left : active;
                Stash(plr, cause);
                plr.SendIngameError("lhtwohanded", Lang.GetL(plr.LanguageCode,
                    fromLeft ? "lhinsignia:weapon-twohanded-left-error" : "lhinsignia:weapon-twohanded-take-error"));
                // The codes are reread after stashing so the stored pair reflects the hands after
                // the move.
                activeCode = active.Itemstack?.Collectible?.Code?.ToString();
                leftCode = left.Itemstack?.Collectible?.Code?.ToString();
            }
            // The pair is written on every tick, even when nothing was wrong, so the next tick
            // compares against the latest state.
            last[plr.PlayerUID] = (activeCode, leftCode);
        }

        // Tries to put the offending stack into an empty slot of the player's hotbar or backpack,
        // skipping both hands; drops it at the player only when there is no room.
        private void Stash(IServerPlayer plr, ItemSlot from)
        {
            var e = plr.Entity;
            // Reserving the source slot and both hands keeps the stack from being moved into a
            // hand or back onto itself.
            var reserved = new HashSet<ItemSlot> {
                from, e.LeftHandItemSlot, plr.InventoryManager.ActiveHotbarSlot };
            var inventories = new List<IInventory>();
            var hotbar = plr.InventoryManager.GetHotbarInventory();
            if (hotbar != null) inventories.Add(hotbar);
            var backpack = plr.InventoryManager.GetOwnInventory("backpack");
            if (backpack != null) inventories.Add(backpack);
            foreach (var inv in inventories)
            {
                // The loop ends as soon as the source is empty, and each suitable free slot takes
                // as much of the stack as it will.
                for (int i = 0; i < inv.Count && !from.Empty; i++)
                {
                    var dst = inv[i];
                    // The loop skips occupied slots, ItemSlotBackpack slots and slots whose
                    // CanHold refuses the stack.
                    if (dst == null || reserved.Contains(dst) || !dst.Empty || dst is ItemSlotBackpack || !dst.CanHold(from)) continue;
                    from.TryPutInto(sapi.World, dst, from.StackSize);
                    dst.MarkDirty();
                }
                if (from.Empty) break;
            }
            if (!from.Empty)
            {
                // Whatever is left is dropped half a block above the player's position, with
                // byPlayerUid set to the player's UID.
                var stack = from.TakeOutWhole();
                var st = sapi.World.SpawnItemEntity(stack, e.Pos.XYZ.Add(0, 0.5, 0));
                if (st != null)
                    st.WatchedAttributes.SetString("byPlayerUid", plr.PlayerUID);
            }
            // The source is marked dirty on both routes, so its emptied state is flagged for
            // syncing.
            from.MarkDirty();
        }
    }
}
