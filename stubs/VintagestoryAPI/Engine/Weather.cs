/*
 * Stand-in for the game: its weather, as far as the mod's calls reach: the precipitation at a
 * position (the same everywhere, as the host sets it; shelter is the rain map's business), and the
 * facade's switch that sets it on both sides.
 */
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.StandIn
{
    public class WeatherSystemStandIn : WeatherSystemBase
    {
        /// <summary>Rain intensity, 0 (dry) to 1.</summary>
        public double Precipitation;
        public override double GetPrecipitation(Vec3d pos) => Precipitation;
    }

    public partial class StandInGame
    {
        /// <summary>Sets the rain intensity (0 to 1) on both sides.</summary>
        public void SetRain(double precipitation)
        {
            foreach (var side in new GameSide[] { Server, Client }) side.GetModSystem<WeatherSystemStandIn>().Precipitation = precipitation;
        }
    }
}
