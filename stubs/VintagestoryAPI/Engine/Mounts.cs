/*
 * Stand-in for the game: the facade's part for mounts, written from the mod's calls. A rider
 * urges its mount into one of the gaits its type lists; the mount then moves at that gait (see
 * Move), on the server and on the client's mirror alike.
 */
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace Vintagestory.StandIn
{
    public partial class StandInGame
    {
        /// <summary>Puts a mount into one of its gaits by code, on both sides.</summary>
        public void SetGait(Entity mount, string code)
        {
            foreach (var e in new[] { mount, ClientEntity(mount) })
                if (e?.GetBehavior<EntityBehaviorGait>() is EntityBehaviorGait g) g.CurrentGait = g.Gaits[code];
        }
    }
}
