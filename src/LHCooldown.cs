/*
 * Helpers for timestamp-based weapon cooldowns: testing a ready time against now, showing the
 * remaining time on the client, and reading a stored stamp with an upper bound.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace LHArmory
{
    public static class LHCooldown
    {
        public const long ServerSlack = 300;

        /// <summary>
        /// Идёт ли ещё перезарядка до readyAt. Сервер даёт запас ServerSlack мс на задержку сети;
        /// значения дальше plausibleMs считаются неправдоподобными и не блокируют.
        /// </summary>
        public static bool Waiting(ICoreAPI api, long readyAt, long now, long plausibleMs)
        {
            long slack = api.Side == EnumAppSide.Server ? ServerSlack : 0;
            // On the server a ready time up to 300 ms ahead already counts as ready, e.g. readyAt
            // = now + 200 passes.
            return readyAt - slack > now && readyAt - now < plausibleMs;
        }

        public static bool Blocked(ICoreAPI api, CollectibleObject item, long readyAt, long now, long plausibleMs = 10000)
        {
            if (!Waiting(api, readyAt, now, plausibleMs)) return false;
            (api as ICoreClientAPI)?.TriggerIngameError(item, "lhcooldown", Lang.Get("lhinsignia:weapon-cooldown-error", Math.Ceiling((readyAt - now) / 100.0) / 10.0));
            return true;
        }

        /// <summary>Метка по ключу; значение больше limit сбрасывается в 0.</summary>
        public static long Stamp(Entity e, string key, long limit)
        {
            // A stored value above limit is treated as invalid and overwritten with 0.
            long lastAt = e.Attributes.GetLong(key, 0L);
            if (lastAt > limit)
            {
                e.Attributes.SetLong(key, 0L);
                return 0L;
            }
            return lastAt;
        }
    }
}
