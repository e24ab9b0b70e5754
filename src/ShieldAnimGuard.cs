/*
 * Clears raise animations left playing on players after the shield that started them is gone. The
 * set of codes grows as shields register their animations through Add. A 250 ms client tick walks
 * every online player and stops any listed animation that neither hand's item accounts for. Reads
 * go through the codes array snapshot, so the tick never iterates the set while Add changes it.
 */
using System.Collections.Generic;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace LHArmory
{
    // Clears a stuck shield raise animation on players who no longer hold a shield for it.
    public class ShieldAnimGuard : ModSystem
    {
        private static readonly HashSet<string> anims = new HashSet<string>
            { "raiseshield-left", "raiseshield-right" };
        // Volatile snapshot for the 250ms client poll; Add() swaps in a fresh array, never mutates.
        private static volatile string[] codes = { "raiseshield-left", "raiseshield-right" };

        /// <summary>
        /// Null codes and codes already known are ignored, and a new array is published only when
        /// the set actually grew.
        /// </summary>
        public static void Add(params string[] add)
        {
            lock (anims)
            {
                bool grew = false;
                foreach (var a in add) if (a != null && anims.Add(a)) grew = true;
                if (grew) { var arr = new string[anims.Count]; anims.CopyTo(arr); codes = arr; }
            }
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            api.Event.RegisterGameTickListener(LHTicks.W("ShieldAnimGuard Tick", _ =>
            {
                // Errors in a tick are swallowed so the next tick still runs.
                try
                {
                    foreach (var p in api.World.AllOnlinePlayers)
                    {
                        var e = p?.Entity;
                        if (e != null) Check(e);
                    }
                }
                catch { }
            }), 250);
        }

        // A shield is an ItemShield or any item with a "shield" attribute block.
        private static bool HasShield(ItemSlot s) =>
            s?.Itemstack?.Collectible is ItemShield || s?.Itemstack?.ItemAttributes?["shield"].Exists == true;

        private static void Check(EntityPlayer e)
        {
            var am = e.AnimManager;
            if (am?.ActiveAnimationsByAnimCode == null) return;
            // Players with no running animation are skipped.
            if (am.ActiveAnimationsByAnimCode.Count == 0) return;
            // Dual-wielding two real shields legitimately animates both.
            if (HasShield(e.LeftHandItemSlot) && HasShield(e.RightHandItemSlot)) return;
            // Copying the reference once keeps the loop on one consistent array even if Add
            // publishes a new one meanwhile.
            string[] snap = codes;
            for (int i = 0; i < snap.Length; i++)
            {
                string a = snap[i];
                if (am.ActiveAnimationsByAnimCode.ContainsKey(a)
                    && !Holds(e.LeftHandItemSlot, a) && !Holds(e.RightHandItemSlot, a)) am.StopAnimation(a);
            }
        }

        private static bool Holds(ItemSlot s, string anim)
        {
            if (!HasShield(s)) return false;
            var at = s.Itemstack.Collectible.Attributes;
            string l = at?["raiseAnimation"].AsString("raiseshield-left") ?? "raiseshield-left";
            string r = at?["raiseAnimationRight"].AsString("raiseshield-right") ?? "raiseshield-right";
            // Once the slot has a shield, any code starting with raiseshield counts as held. So
            // while a shield is in either hand, the default raise codes are never stopped here.
            return anim == l || anim == r || anim.StartsWith("raiseshield");
        }

        /// <summary>
        /// Stops every known raise animation on the entity, whatever it holds.
        /// </summary>
        public static void StopRaise(EntityAgent e)
        {
            var am = e?.AnimManager;
            if (am == null) return;
            string[] snap = codes;
            for (int i = 0; i < snap.Length; i++)
                if (am.IsAnimationActive(snap[i])) am.StopAnimation(snap[i]);
        }
    }
}
