/*
 * Stand-in for the other mod 'lhjustice', which provides knockouts: on the server it fills
 * LHBridge.KnockOut and LHBridge.Wake. A knocked-out player carries the watched flag that
 * LHKeys.IsKnockedOut reads, wakes by itself after the given seconds or when woken, and is then
 * immune to a new knockout for ImmuneSeconds.
 */
using LHCore;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace LHJustice
{
    public class JusticeKnockoutSystem : ModSystem
    {
        public const string FlagKey = "lhKnockedOut", ImmuneKey = "lhkoImmuneUntil";
        public static float ImmuneSeconds = 10f;
        ICoreServerAPI sapi;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            LHBridge.KnockOut = KnockOut;
            LHBridge.Wake = Wake;
        }

        void KnockOut(EntityPlayer victim, float seconds)
        {
            victim.WatchedAttributes.SetBool(FlagKey, true);
            victim.Stats.Set("walkspeed", "lhknockout", -1f);
            sapi.Event.RegisterCallback(_ => Wake(victim, false), (int)(seconds * 1000f));
        }

        void Wake(Entity e, bool byHit)
        {
            if (e == null || !e.WatchedAttributes.GetBool(FlagKey)) return;
            e.WatchedAttributes.SetBool(FlagKey, false);
            e.Stats?.Remove("walkspeed", "lhknockout");
            e.Attributes.SetLong(ImmuneKey, sapi.World.ElapsedMilliseconds + (long)(ImmuneSeconds * 1000f));
        }

        public override void Dispose()
        {
            if (sapi == null) return;
            LHBridge.KnockOut = null;
            LHBridge.Wake = null;
        }
    }
}
