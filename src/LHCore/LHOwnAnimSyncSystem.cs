/*
 * Keeps the animation families whose animations a player's own client plays and syncs; other
 * modules register theirs at start through Register.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace LHCore
{
    public class LHOwnAnimSyncSystem : ModSystem
    {
        static readonly HashSet<string> families = new();

        /// <summary>The registered family prefixes, e.g. "lhsword".</summary>
        public static IReadOnlyCollection<string> Families => families;

        public static void Register(string[] add)
        {
            lock (families) foreach (string f in add) if (!string.IsNullOrEmpty(f)) families.Add(f);
        }
    }
}
