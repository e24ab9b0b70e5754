/*
 * Reads the lhchain item attribute into chain display settings: haft, link, ball and inventory
 * shapes, the anchor point, link count and scale step, and ball distance and mass.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace LHArmory
{
    /// <summary>
    /// Настройки предмета с цепью (свойство lhchain у предмета); без него предмет остаётся обычным.
    /// </summary>
    public class LHChainProps
    {
        public AssetLocation Haft;       // рукоять
        public AssetLocation Link;       // звено цепи
        public AssetLocation Ball;       // груз на конце цепи
        public AssetLocation Gui;        // вид предмета в инвентаре
        public Vec3f Anchor;             // точка крепления цепи на предмете
        public int Links;                // число звеньев
        public float LinkStep;           // масштаб каждого следующего звена
        public float BallDist;           // расстояние до центра груза
        public float BallMass;           // масса груза

        public static LHChainProps From(CollectibleObject obj)
        {
            JsonObject jp = obj?.Attributes?["lhchain"];
            // Returns null when the attribute is absent, so callers can treat the item as a plain
            // one.
            if (jp == null || !jp.Exists) return null;
            // The anchor defaults to (0, 0, 8).
            float[] a = jp["anchor"].AsArray(new[] { 0f, 0f, 8f }, "game");
            return new LHChainProps
            {
                Haft = new AssetLocation(jp["haft"].AsString()),
                Link = new AssetLocation(jp["link"].AsString()),
                Ball = new AssetLocation(jp["ball"].AsString()),
                Gui = jp["gui"].Exists ? new AssetLocation(jp["gui"].AsString()) : null,
                Anchor = new Vec3f(a[0], a[1], a[2]),
                Links = jp["links"].AsInt(5),
                LinkStep = jp["linkStep"].AsFloat(0.92f),
                BallDist = jp["ballDist"].AsFloat(2f),
                BallMass = jp["ballMass"].AsFloat(4f),
            };
        }
    }
}
