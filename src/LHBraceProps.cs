/*
 * Reads the brace settings for one collectible from its "lhbrace" attribute block. When the block
 * is missing, all the defaults below are returned, and each key that is absent keeps its own
 * default.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace LHArmory
{
    /// <summary>
    /// Brace settings read from a collectible's <c>lhbrace</c> attribute block; every value
    /// missing there keeps its default.
    /// </summary>
    public class LHBraceProps
    {
        public string Pose = "lhboarspear-brace";
        public float HungerMul = 3.5f;
        public float Reach = 2.6f;
        public float Width = 0.55f;
        public float RiderSpeed = 3.5f;
        public float AnimalSpeed = 2f;
        public bool KillMount = true;
        public float RiderDamage = 6f;
        public float RiderKnockback = 1.5f;
        public float AnimalDamage = 20f;
        public float AnimalSlow = 0.25f;
        public float SlowSeconds = 3f;
        public float Wear = 0.3f;
        public bool ReleaseOnImpact = true;

        public static LHBraceProps From(CollectibleObject obj)
        {
            // The attribute lookup is null-guarded, so a collectible without attributes also gets
            // the defaults.
            JsonObject json = obj.Attributes?["lhbrace"];
            LHBraceProps props = new LHBraceProps();
            if (json == null || !json.Exists) return props;

            // Each reader is given the current field as its fallback, which is why the defaults
            // only need to be written once, on the fields.
            props.Pose = json["pose"].AsString(props.Pose);
            props.HungerMul = json["hungerMul"].AsFloat(props.HungerMul);
            props.Reach = json["reach"].AsFloat(props.Reach);
            props.Width = json["width"].AsFloat(props.Width);
            props.RiderSpeed = json["riderSpeed"].AsFloat(props.RiderSpeed);
            props.AnimalSpeed = json["animalSpeed"].AsFloat(props.AnimalSpeed);
            props.RiderDamage = json["riderDamage"].AsFloat(props.RiderDamage);
            props.KillMount = json["killMount"].AsBool(props.KillMount);
            props.RiderKnockback = json["riderKnockback"].AsFloat(props.RiderKnockback);
            props.AnimalDamage = json["animalDamage"].AsFloat(props.AnimalDamage);
            props.AnimalSlow = json["animalSlow"].AsFloat(props.AnimalSlow);
            props.SlowSeconds = json["slowSeconds"].AsFloat(props.SlowSeconds);
            props.Wear = json["wear"].AsFloat(props.Wear);
            props.ReleaseOnImpact = json["releaseOnImpact"].AsBool(props.ReleaseOnImpact);
            return props;
        }
    }
}
