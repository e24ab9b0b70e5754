/*
 * Makes a rider whose mount dies briefly stunned, running a 200 ms server tick that records, for
 * every living online player, the living entity they sit on and when. If a player is no longer
 * mounted and that last mount is dead or gone within 1.5 s of the last sighting, Shock unmounts
 * them, applies a walk-speed modifier and starts a countdown. The exact remainder is kept in
 * Attributes, while the synced LeftKey holds whole seconds and is what IsShocked reads on both
 * sides. The server uses it to refuse entity interaction, and the client uses it to swallow
 * clicks, jump and sprint.
 */
using System;
using System.Collections.Generic;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace LHArmory;

public class LHUnhorsedSystem : ModSystem
{
    public const string LeftKey = "lhshockLeft";
    public const string Stat = "lhshock";
    const string ExactKey = "lhshockLeftExact";
    /// <summary>
    /// Window after the last sighting in the saddle during which a dead mount still counts as the
    /// cause.
    /// </summary>
    const long RecentMs = 1500;
    // всадник → (конь, когда последний раз видели в седле)
    readonly Dictionary<long, (long Mount, long At)> rides = new();

    public static float Seconds = 6f;
    /// <summary>
    /// Added to walkspeed under the Stat name, so Clear and Tick can remove exactly this modifier.
    /// </summary>
    public static float Walk = -0.8f;
    readonly Dictionary<long, Entity> shocked = new();
    ICoreServerAPI sapi;
    ICoreClientAPI capi;

    /// <summary>
    /// Reads the synced counter, so it gives the same answer on client and server.
    /// </summary>
    public static bool IsShocked(Entity e) => e != null && e.WatchedAttributes.GetFloat(LeftKey) > 0;

    // под шоком взаимодействие с сущностями запрещено
    void OnInteractEntity(Entity entity, IPlayer byPlayer, ItemSlot slot, Vintagestory.API.MathTools.Vec3d hitPosition, int mode, ref EnumHandling handling)
    {
        if (IsShocked(byPlayer?.Entity)) handling = EnumHandling.PreventDefault;
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        api.Event.RegisterGameTickListener(LHTicks.W("Unhorsed Tick", Tick), 200);
        // Tick only counts down entities held in shocked, so a leftover positive counter on a
        // joining or dying player would otherwise never expire.
        api.Event.PlayerNowPlaying += (plr) => Clear(plr?.Entity);
        api.Event.PlayerDeath += (plr, src) => Clear(plr?.Entity);
        api.Event.OnPlayerInteractEntity += OnInteractEntity;
    }

    // сбросить шок целиком — и стат, и счётчик, и точный остаток
    void Clear(Entity e)
    {
        if (e == null) return;
        shocked.Remove(e.EntityId);
        rides.Remove(e.EntityId);
        e.Stats?.Remove("walkspeed", Stat);
        e.Attributes.RemoveAttribute(ExactKey);
        if (e.WatchedAttributes.GetFloat(LeftKey) > 0) e.WatchedAttributes.SetFloat(LeftKey, 0);
    }

    void Tick(float dt)
    {
        var now = sapi.World.ElapsedMilliseconds;
        // всадник, чей конь только что погиб, получает шок
        foreach (var p in sapi.World.AllOnlinePlayers)
        {
            var rider = p?.Entity;
            if (rider == null || !rider.Alive) continue;
            try
            {
                var mount = rider.MountedOn?.Entity;
                // A living mount other than the rider refreshes the record and ends the check for
                // this player.
                if (mount is { Alive: true } && !ReferenceEquals(mount, rider))
                {
                    rides[rider.EntityId] = (mount.EntityId, now);
                    continue;
                }
                // Players never seen riding since the last reset are skipped.
                if (!rides.TryGetValue(rider.EntityId, out var last)) continue;
                // A mount still referenced but dead is used directly, otherwise it is looked up by
                // id, and a null lookup counts as not alive.
                var beast = mount ?? sapi.World.GetEntityById(last.Mount);
                if (beast is { Alive: true })
                {
                    // The mount is alive, so this was an ordinary dismount, and the record is kept
                    // only until the window passes.
                    if (now - last.At > RecentMs) rides.Remove(rider.EntityId);
                    continue;
                }
                rides.Remove(rider.EntityId);
                // Example: last seen riding at 10 000 ms and the dead mount noticed at 10 200
                // gives a shock, but noticed at 11 600 the record is just dropped.
                if (now - last.At <= RecentMs) Shock(rider);
            }
            catch (Exception ex) { sapi.Logger.Warning("[lhinsignia] шок всадника: {0}", ex.Message); }
        }
        if (shocked.Count == 0) return;
        var done = new List<Entity>();
        foreach (var e in shocked.Values)
        {
            if (e == null || !e.Alive) { done.Add(e); continue; }
            // точный остаток в атрибутах, а сам счётчик обновляем только сменой целых секунд
            var left = e.Attributes.GetFloat(ExactKey, e.WatchedAttributes.GetFloat(LeftKey)) - dt;
            if (left <= 0) { done.Add(e); continue; }
            e.Attributes.SetFloat(ExactKey, left);
            // Example: 4.3 s left shows 5, so the synced value changes only when a whole second is
            // crossed.
            var shown = (float)Math.Ceiling(left);
            if (Math.Abs(e.WatchedAttributes.GetFloat(LeftKey) - shown) > 0.001f)
                e.WatchedAttributes.SetFloat(LeftKey, shown);
            // Re-cleared every tick so held keys cannot restore sprint or jump during the stun.
            if (e is EntityAgent ag) { ag.Controls.Sprint = false; ag.Controls.Jump = false; }
        }
        // Removal happens after the loop because the dictionary cannot change while being
        // enumerated.
        foreach (var e in done)
        {
            if (e == null) continue;
            shocked.Remove(e.EntityId);
            e.Stats?.Remove("walkspeed", Stat);
            e.Attributes.RemoveAttribute(ExactKey);
            e.WatchedAttributes.SetFloat(LeftKey, 0);
        }
    }

    public void Shock(EntityAgent e)
    {
        if (e == null || !e.Alive || sapi == null) return;
        if (e.MountedOn != null) e.TryUnmount();
        e.Stats?.Set("walkspeed", Stat, Walk);
        e.Attributes.SetFloat(ExactKey, Seconds);
        e.WatchedAttributes.SetFloat(LeftKey, Seconds);
        e.Controls.Sprint = false;
        shocked[e.EntityId] = e;
        // Fatigue is set only if not already active, and the callback at Seconds × 1000 + 250 ms
        // (6250 with defaults) clears it only once the shock is over and no later fatigue deadline
        // is pending.
        if (e.WatchedAttributes.GetFloat(LHWeaponFatigue.FxKey) <= 0f)
        {
            e.WatchedAttributes.SetFloat(LHWeaponFatigue.FxKey, Seconds);
            sapi.Event.RegisterCallback(_ =>
            {
                if (!IsShocked(e)
                    && e.WatchedAttributes.GetFloat(LHWeaponFatigue.FxKey) > 0f
                    && e.Attributes.GetLong("lhfatigueUntil") <= e.World.ElapsedMilliseconds)
                    e.WatchedAttributes.SetFloat(LHWeaponFatigue.FxKey, 0f);
            }, (int)(Seconds * 1000f) + 250);
        }
        if ((e as EntityPlayer)?.Player is IServerPlayer sp)
            sp.SendIngameError("lhunhorsed", Lang.GetL(sp.LanguageCode, "lhinsignia:unhorsed-shock", Seconds));
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        api.Input.InWorldAction += OnAction;
    }

    void OnAction(EnumEntityAction action, bool on, ref EnumHandling handled)
    {
        // Only presses are blocked, so releases still pass through.
        if (on && IsShocked(capi?.World?.Player?.Entity)) switch (action)
        {
            case EnumEntityAction.LeftMouseDown: case EnumEntityAction.RightMouseDown:
            case EnumEntityAction.Jump: case EnumEntityAction.Sprint:
                handled = EnumHandling.PreventDefault; break;
        }
    }
}
