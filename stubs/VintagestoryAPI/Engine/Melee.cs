/*
 * Stand-in for the game: a player who left coming back. The game loads the saved player entity,
 * with what its attributes and stats held when it left, and raises PlayerNowPlaying again.
 * Written from this mod's calls.
 */
using Vintagestory.API.Common;

namespace Vintagestory.StandIn
{
    public partial class StandInGame
    {
        /// <summary>A player rejoins with the entity they left with.</summary>
        public void Rejoin(JoinedPlayer p)
        {
            p.Server.ConnectionState = EnumClientState.Playing;
            Server.Events.RaiseNowPlaying(p.Server);
            Sync();
        }
    }
}
