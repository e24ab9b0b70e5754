/*
 * Attribute keys shared between this module and the mods it links to. The knockout provider
 * ('lhjustice') keeps whether a player is knocked out in a watched flag.
 */
using Vintagestory.API.Common.Entities;

namespace LHCore
{
    public static class LHKeys
    {
        const string KnockedOut = "lhKnockedOut";

        public static bool IsKnockedOut(Entity e) => e?.WatchedAttributes?.GetBool(KnockedOut, false) == true;
    }
}
