/*
 * Decides whether a player may strike a target under server PvP and privilege settings, and
 * whether shield or unhorsing rules forbid striking at all.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace LHArmory
{
    /// <summary>
    /// Разрешение удара по сущности: игрок–существо требует права attackcreatures;
    /// игрок–игрок — PvP в конфиге сервера и права attackplayers у атакующего.
    /// На клиенте и если атакует не игрок — удар разрешён.
    /// </summary>
    public static class LHCombat
    {
        public static bool CanHit(ICoreAPI api, EntityAgent by, Entity target)
        {
            IServerPlayer sp = (by as EntityPlayer)?.Player as IServerPlayer;
            // Checks apply only on the server and only to player attackers; all other cases allow
            // the hit.
            if (sp == null || !(api is ICoreServerAPI sapi)) return true;
            if (target is EntityPlayer)
            {
                if (!sapi.Server.Config.AllowPvP || !sp.HasPrivilege("attackplayers")) return false;
            }
            // A player target is also an EntityAgent, so hitting a player additionally needs
            // attackcreatures.
            if (target is EntityAgent && !sp.HasPrivilege("attackcreatures")) return false;
            return true;
        }

        // Щит без атаки в руке или оглушение после падения с коня запрещают удар.
        public static bool CannotStrike(EntityAgent e)
        {
            return LHHandRulesSystem.HoldsNoAttackShield(e) || LHUnhorsedSystem.IsShocked(e);
        }
    }
}
