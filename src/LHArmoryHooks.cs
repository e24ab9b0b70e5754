/*
 * A shared delegate slot, null until assigned, for extra player armour.
 */
using System;
using Vintagestory.API.Common;

namespace LHArmory;

public static class LHArmoryHooks {
 // set by whatever mod owns armour stacking
 public static Func<EntityPlayer, float, DamageSource, double, float> AccessoryArmor;
}
