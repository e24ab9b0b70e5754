/*
 * Delegate slots through which other mods plug into this one: the knockout provider sets KnockOut
 * and Wake, the server sets ArmorStopped, and a melee-effects mod may set MeleeHit. Each stays null
 * until something assigns it.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace LHCore
{
    public static class LHBridge
    {
        // knocks a player out for the given seconds
        public static Action<EntityPlayer, float> KnockOut;
        // wakes a knocked-out entity; the flag says whether it was woken by a hit
        public static Action<Entity, bool> Wake;
        // whether the entity (an arrow) was stopped by armour
        public static Func<Entity, bool> ArmorStopped;
        // a melee hit landed: attacker, target, source
        public static Action<EntityAgent, EntityAgent, DamageSource> MeleeHit;
    }
}
