/*
 * Holds a lance's charge settings, filled from the lhlance attribute block of an item, with fixed
 * defaults for anything absent. From always builds a new instance, so changes to one result never
 * reach another.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace LHArmory
{
    // Per-lance charge tuning. Any knob missing from the item's "lhlance" attribute block
    // keeps its default below.
    public class LHLanceProps
    {
        public float ChargeDamage = 22f;
        public int ChargeTier = 6;
        public float ChargePierce = 1f;
        public float ChargeShieldPierce = 1f;
        public float Reach = 4.2f;
        public float MinSpeed = 3f;
        public float Cooldown = 2.5f;
        public int Wear = 8;
        public float Knockback = 1.6f;
        public bool Unhorse = true;
        public float Push = 0.45f;
        public float SlowSeconds = 4f;
        public float SlowWalk = -0.5f;
        public string CouchAnim = "lhlance-couch";
        public string RestAnim = "lhlance-rest";

        public static LHLanceProps From(CollectibleObject obj)
        {
            var j = obj?.Attributes?["lhlance"];
            var p = new LHLanceProps();
            // With no item, no attributes or no lhlance block, every field keeps its default.
            if (j == null || !j.Exists) return p;
            // Each key is read on its own, with the current default as the fallback. For example,
            // a block holding only reach 5 gives Reach 5 and ChargeDamage 22, and every other
            // field stays as declared.
            p.ChargeDamage = j["chargeDamage"].AsFloat(p.ChargeDamage);
            p.ChargeTier = j["chargeTier"].AsInt(p.ChargeTier);
            p.ChargePierce = j["chargePierce"].AsFloat(p.ChargePierce);
            p.ChargeShieldPierce = j["chargeShieldPierce"].AsFloat(p.ChargeShieldPierce);
            p.Reach = j["reach"].AsFloat(p.Reach);
            p.MinSpeed = j["minSpeed"].AsFloat(p.MinSpeed);
            p.Cooldown = j["cooldown"].AsFloat(p.Cooldown);
            p.Wear = j["wear"].AsInt(p.Wear);
            p.Knockback = j["knockback"].AsFloat(p.Knockback);
            p.Unhorse = j["unhorse"].AsBool(p.Unhorse);
            p.Push = j["push"].AsFloat(p.Push);
            p.SlowSeconds = j["slowSeconds"].AsFloat(p.SlowSeconds);
            p.SlowWalk = j["slowWalk"].AsFloat(p.SlowWalk);
            // The two animation keys are couchAnimation and restAnimation, which differ from the
            // field names.
            p.CouchAnim = j["couchAnimation"].AsString(p.CouchAnim);
            p.RestAnim = j["restAnimation"].AsString(p.RestAnim);
            return p;
        }
    }
}
