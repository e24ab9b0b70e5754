/*
 * Links this module to the core module: it registers the weapon animation families for sync, gives
 * the server the arrow-stopped check, and on the client keeps the fatigue screen effect in step
 * with the lhfatigue attribute.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using LHCore;

namespace LHArmory;

public class LHArmoryBridgeSystem : ModSystem
{
    ICoreAPI api;

    public override void Start(ICoreAPI api)
    {
        this.api = api;
        // Registered on both sides, because Start runs on client and server alike.
        LHOwnAnimSyncSystem.Register(WeaponAnimFamilies);
    }

    static readonly string[] WeaponAnimFamilies = { "lhsword", "lhvsword", "lhsaber", "lhrapier", "lhdagger", "lhwarhammer", "lhhalberd", "lhzweihander", "lhdaneaxe", "lhspear", "lhboarspear", "lhguisarme", "lhlance", "lhflail", "lhfrancisca", "lhwaraxe", "lhwarpick", "lhlongbow", "lhtowershield" };

    public override void StartServerSide(ICoreServerAPI sapi) =>
        LHBridge.ArmorStopped = e => (e as EntityLHArrow)?.ArmorStopped == true;

    public override void StartClientSide(ICoreClientAPI capi)
    {
        // Knockout features count as available on the client only when the lhjustice mod is
        // loaded.
        LHWeaponKnockout.ClientHasProvider = capi.ModLoader.IsModEnabled("lhjustice");
        capi.Event.RegisterGameTickListener(LHTicks.W("ArmoryBridge ScreenFx", dt =>
        {
            EntityPlayer pl = capi.World?.Player?.Entity;
            // Polled every 50 ms. The effect target is 1 while the local player's lhfatigue is
            // above zero, and 0 when there is no player.
            ScreenFx.Target[13] = pl != null && pl.WatchedAttributes.GetFloat(LHWeaponFatigue.FxKey, 0f) > 0f ? 1 : 0;
        }), 50);
    }

    public override void Dispose()
    {
        // The delegate was set only on the server, so only the server clears it.
        if (api?.Side != EnumAppSide.Server) return;
        LHBridge.ArmorStopped = null;
    }
}
