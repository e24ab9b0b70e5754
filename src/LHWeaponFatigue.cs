/*
 * Counts quick successive weapon swings per entity on the server and, once enough come in a row,
 * cuts walking speed for a set time. The tally, last swing time and end time sit in entity
 * Attributes, and a watched float marks the tired state for clients. Each tiring swing schedules a
 * clear that only runs if no later swing moved the end time. Clients poll every 100 ms and play
 * breathing near tired players every three seconds.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace LHArmory;
public class LHWeaponFatigue : ModSystem
{
 public const string FxKey = "lhfatigue";
 const string CountKey = "lhfatigueN", LastKey = "lhfatigueAt", UntilKey = "lhfatigueUntil", Stat = "lhfatigue";
 const double BreathPeriod = 3;
 ICoreClientAPI capi;
 // per-swing tally: enough swings in quick succession and you pant
 public static void OnSwing(EntityAgent e, LHWeaponProps p, long now) {
  if (e == null || p == null || p.FatigueSwings <= 0) return;
  // window in ms, e.g. HitSeconds 0.5, Cooldown 1 and FatigueGap 0.5 give 2000, so a swing within
  // 2 s of the last one counts on.
  long last = e.Attributes.GetLong(LastKey), window = (long)((p.HitSeconds + p.Cooldown + p.FatigueGap) * 1000f);
  // recent swings are still remembered, stale ones are forgotten and the tally starts over
  int tally = last > 0 && now >= last && now - last <= window ? e.Attributes.GetInt(CountKey) + 1 : 1;
  e.Attributes.SetInt(CountKey, tally); e.Attributes.SetLong(LastKey, now);
  if (tally < p.FatigueSwings) return;   // not enough swings in a row yet
  // a further swing while already tired just tops it up, without another message
  bool already = e.WatchedAttributes.GetFloat(Stat) > 0;
  int ms = (int)(p.FatigueSeconds * 1000f);
  e.Attributes.SetLong(UntilKey, now + ms);
  e.Stats?.Set("walkspeed", Stat, p.FatigueWalk, false);   // a flat cut to walking speed
  e.WatchedAttributes.SetFloat(Stat, p.FatigueSeconds);
  if (!already && (e as EntityPlayer)?.Player is IServerPlayer sp) sp.SendIngameError(Stat, Vintagestory.API.Config.Lang.GetL(sp.LanguageCode, "lhinsignia:weapon-fatigue-msg"));
  // every tiring swing schedules its own clear, and the 50 ms slack lets the newest one pass its
  // own check if it fires slightly early
  e.Api.Event.RegisterCallback(_ => {
   // a later swing pushed the end further out, so this earlier callback bows out
   if (e.World.ElapsedMilliseconds + 50 < e.Attributes.GetLong(UntilKey)) return;
   // tally back to 0, so a full FatigueSwings run is needed to tire again
   e.Stats?.Remove("walkspeed", Stat); e.WatchedAttributes.SetFloat(Stat, 0); e.Attributes.SetInt(CountKey, 0);
  }, ms);
 }
 public override void StartServerSide(ICoreServerAPI api) {
  // the speed debuff lives on the entity, so it is cleared on joining, or you come back in still slowed
  api.Event.PlayerNowPlaying += p => {
   if (p?.Entity == null) return;
   p.Entity.Stats?.Remove("walkspeed", Stat);
   if (p.Entity.WatchedAttributes.GetFloat(Stat) > 0) p.Entity.WatchedAttributes.SetFloat(Stat, 0);
  };
 }
 readonly Dictionary<long, double> nextBreath = new();
 readonly Random rnd = new();
 public override void StartClientSide(ICoreClientAPI api) {
  capi = api;
  api.Event.RegisterGameTickListener(LHCore.LHTicks.W("WeaponFatigue Tick", Tick), 100);
 }
 static float Breath(double t) { return (float)(0.5 - 0.5 * Math.Cos(t / BreathPeriod * Math.PI * 2)); }
 void Tick(float dt) {
  try {
  double now = capi.World.ElapsedMilliseconds / 1000.0;
  foreach (var pl in capi.World.AllOnlinePlayers) {
   if (pl?.Entity is not EntityPlayer e) continue;
    if (e.WatchedAttributes.GetFloat(Stat) <= 0) { nextBreath.Remove(e.EntityId); continue; }
   // a newly tired player breathes on the very first tick
   if (!nextBreath.TryGetValue(e.EntityId, out double due)) due = now;
   if (now < due) continue;
   nextBreath[e.EntityId] = now + BreathPeriod;
    var head = e.Pos.XYZ.Add(0, 1.5, 0);
   // rnd.Next(2) is 0 or 1, so breath1 or breath2 plays
   capi.World.PlaySoundAt(new Vintagestory.API.Common.AssetLocation("lhinsignia:sounds/breath" + (1 + rnd.Next(2))), head.X, head.Y, head.Z, null, true, 10f, .45f);
    if (e == capi.World.Player?.Entity) capi.World.AddCameraShake(.04f);   // a slight camera shake for your own breathing
  }
  } catch { }
 }
}
