/*
 * Gives a hit a server-side chance to knock out a player for a random duration through the
 * LHBridge.KnockOut delegate. It then tells the victim, and tells the attacker if a player struck
 * directly or fired the projectile.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace LHArmory;

public static class LHWeaponKnockout
{
 public static bool ClientHasProvider = false;

 public static bool Available => LHCore.LHBridge.KnockOut != null || ClientHasProvider;

 public static void TryKnockOut(Entity by, Entity target, float chance, float min, float max) {
  if (chance <= 0 || LHCore.LHBridge.KnockOut == null || target is not EntityPlayer victim || !victim.Alive || target.World.Side != EnumAppSide.Server) return;
  var world = target.World; if (world.Rand.NextDouble() >= chance) return;
  // no stacking: skip if the victim is already out or still inside the immunity time
  long now = world.ElapsedMilliseconds; if (LHCore.LHKeys.IsKnockedOut(victim) || victim.Attributes.GetLong("lhkoImmuneUntil") > now) return;
  if ((victim.ServerControls?.Sneak ?? false) && (victim.LeftHandItemSlot?.Itemstack?.Collectible is ItemShield || victim.RightHandItemSlot?.Itemstack?.Collectible is ItemShield)) return;   // kneeling behind a raised shield: the blow is held off, nothing lands
  // e.g. min 2, max 5 and a roll of 0.5 give 3.5 seconds, rounded to one decimal; max below min
  // gives exactly min
  var duration = (float)System.Math.Round(min + world.Rand.NextDouble() * System.Math.Max(0, max - min), 1);
  LHCore.LHBridge.KnockOut(victim, duration);
  if (victim.Player is IServerPlayer vp) vp.SendIngameError("lhwko", Lang.GetL(vp.LanguageCode, "lhinsignia:weapon-knockout-victim"));
  if (((by as EntityPlayer) ?? (by as EntityProjectile)?.FiredBy as EntityPlayer) is { Player: IServerPlayer shooter }) shooter.SendIngameError("lhwko", Lang.GetL(shooter.LanguageCode, "lhinsignia:weapon-knockout-hit", duration));
 }
}
