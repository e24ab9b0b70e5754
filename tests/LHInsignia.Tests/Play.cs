/*
 * Starts the stand-in game on the built mod (this test's output folder holds the mod's dll,
 * modinfo.json and assets) with a seeded World.Rand; with justice, the 'lhjustice' stand-in
 * loads too. Tests run one at a time: the mod keeps static state.
 */
using System;
using LHJustice;
using Vintagestory.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LHInsignia.Tests
{
    public abstract class Play : IDisposable
    {
        protected StandInGame G;

        protected StandInGame Start(int seed = 1, bool justice = false)
        {
            G?.Dispose();
            G = justice ? StandInGame.Start(AppContext.BaseDirectory, seed, typeof(JusticeKnockoutSystem).Assembly) : StandInGame.Start(AppContext.BaseDirectory, seed);
            return G;
        }

        public void Dispose() => G?.Dispose();
    }
}
