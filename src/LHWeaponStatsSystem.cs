/*
 * Keeps each online player's stats in step with the weapons held in both hands. A server tick
 * every 250 ms builds the wanted modifier set from the main hand and the off hand, adds the two
 * together per stat key, and writes the result under one shared source code. It writes only when
 * the result differs from the set last applied to that player. Applied sets are kept per player
 * UID and dropped on disconnect. Per-entity timers and flags are cleared when a player starts
 * playing, so they never carry across sessions.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using LHCore;

namespace LHArmory;

// Held-weapon stat modifiers (walk speed, aim walk, sneak walk, hunger rate, and any custom stat key).
// Main hand and off hand contributions are added together.
public class LHWeaponStatsSystem : ModSystem
{
    /// <summary>
    /// Every modifier is set and removed under this one source code, so removing a key takes out
    /// the summed contribution of both hands at once.
    /// </summary>
    const string Code = "lhweapon";
    /// <summary>
    /// Holds the last set written for each player UID, which serves as the baseline for the change
    /// check and for finding keys to remove.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, float>> applied = new();
    /// <summary>
    /// Limits tick error logging to the first exception for the lifetime of this system.
    /// </summary>
    bool warned;

    // per-entity timer attributes that must not carry over into a new session
    static readonly string[] StaleKeys = [
        "lhweaponReadyAt", "lhweaponHitAt", "lhweaponStrikeAt", "lhweaponDamageAt", "lhweaponStartAt",
        "lhweaponRecoverUntil", "lhweaponPullAt", "lhcomboAt", "lhcomboTarget", "lhweaponLockUntil",
        "lhweaponHitPickAt", "lhShieldHookedUntil", "lhbraceToggleAt", "lhcleaveReadyAt", "lhcleaveAt",
        "lhcleaveGuardUntil", "lhthrustReadyAt", "lhthrustAt", "lhlanceReadyAt", "lhlancePt", "lhlanceChargeAt",
        "lhlanceDbg2", "lhsweepReadyAt", "lhsweepAt", "lhdanceUntil", "lhpokeReadyAt", "lhpokeStartAt",
        "lhparryUntil", "lhparryArmed", "lhparryCd", "lhriposteAt", "lhriposteTarget", "lhfatigueAt",
        "lhfatigueUntil"
    ];

    // removes leftover timers and resets the stuck and parry-hit watched flags
    static void ClearStale(Entity e)
    {
        if (e == null) return;
        foreach (string k in StaleKeys)
            if (e.Attributes.HasAttribute(k)) e.Attributes.RemoveAttribute(k);
        if (e.WatchedAttributes.GetBool(EntityBehaviorLHWeaponFx.StuckKey, false)) e.WatchedAttributes.SetBool(EntityBehaviorLHWeaponFx.StuckKey, false);
        if (e.WatchedAttributes.HasAttribute("lhparryHit")) e.WatchedAttributes.RemoveAttribute("lhparryHit");
    }

    /// <summary>
    /// Loads only on the server, where the stat writes and timer clearing take place.
    /// </summary>
    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

    public override void StartServerSide(ICoreServerAPI api)
    {
        LHArmorPatches.Apply(api);
        api.Event.PlayerNowPlaying += plr =>
        {
            try { ClearStale(plr?.Entity); } catch (Exception e) { api.Logger.Warning("[lhinsignia] clear stale timers: {0}", e.Message); }
        };
        api.Event.RegisterGameTickListener(LHTicks.W("WeaponStats Tick", _ =>
        {
            foreach (IServerPlayer player in api.World.AllOnlinePlayers)
            {
                // Players still connecting are skipped here and picked up on a later tick.
                if (player == null || player.ConnectionState != EnumClientState.Playing) continue;
                try
                {
                    var ent = player.Entity;
                    var hotbar = player.InventoryManager?.ActiveHotbarSlot;
                    if (ent?.Stats == null || hotbar == null) continue;

                    // A main hand without weapon properties gives an empty set, and the off hand
                    // values are then added into it.
                    Dictionary<string, float> wanted = Wanted(LHWeaponProps.Of(hotbar.Itemstack?.Collectible), ent);
                    var off = LHWeaponProps.Of(ent.LeftHandItemSlot?.Itemstack?.Collectible);
                    // Shared keys are summed, so a main hand walkspeed of -0.1 and an off hand
                    // walkspeed of -0.05 give -0.15.
                    if (off != null) foreach (var c in Wanted(off, ent))
                        wanted[c.Key] = (wanted.TryGetValue(c.Key, out var p) ? p : 0f) + c.Value;
                    applied.TryGetValue(player.PlayerUID, out var prev);
                    // On a player's first tick there is no baseline, so an empty wanted set
                    // matches it and nothing is written.
                    prev ??= new();

                    // Skipping unchanged sets avoids rewriting the same stats every 250 ms.
                    if (Same(wanted, prev)) continue;
                    // Keys applied last time but now absent, such as walkspeed after the weapon
                    // leaves the hand, must be removed or their old modifier would stay on the
                    // entity.
                    foreach (var k in prev.Keys) if (!wanted.ContainsKey(k)) ent.Stats.Remove(k, Code);
                    foreach (var kv in wanted) ent.Stats.Set(kv.Key, Code, kv.Value);
                    applied[player.PlayerUID] = wanted;
                }
                catch (Exception e) { if (!warned) { warned = true; api.Logger.Warning("[lhinsignia] weapon stats: {0}", e); } }
            }
        }), 250);
        // Removing the entry means a returning player starts from an empty baseline instead of the
        // set written to their previous entity.
        api.Event.PlayerDisconnect += plr => applied.Remove(plr.PlayerUID);
    }

    // comes out empty when the item has no weapon properties
    static Dictionary<string, float> Wanted(LHWeaponProps p, EntityPlayer ent)
    {
        var d = new Dictionary<string, float>();
        if (p == null) return d;
        // The aim and sneak bonuses are added only while active, so a WalkSpeed of -0.1 with an
        // AimWalk of -0.2 while aiming gives -0.3.
        float walk = p.WalkSpeed + (p.AimWalk != 0f && ent.Attributes.GetInt("aiming") == 1 ? p.AimWalk : 0f) + (p.SneakWalk != 0f && (ent.ServerControls?.Sneak ?? false) ? p.SneakWalk : 0f);
        if (walk != 0f) d["walkspeed"] = walk;
        if (p.HungerRate != 0f) d["hungerrate"] = p.HungerRate;
        // Custom entries are written last, so a custom walkspeed or hungerrate key replaces the
        // computed value.
        foreach (var c in p.Stats) d[c.Key] = c.Value;
        return d;
    }

    static bool Same(Dictionary<string, float> a, Dictionary<string, float> b)
    {
        if (a.Count != b.Count) return false;
        // Values are compared as exact floats, so any change, however small, counts as different.
        foreach (var kv in a) if (!b.TryGetValue(kv.Key, out var v) || v != kv.Value) return false;
        return true;
    }
}
