/*
 * Parry settings for an item are read from its lhparry attribute object, with a default for every
 * field the data leaves out. The class also adds a tooltip line for parries usable in the right
 * hand.
 */
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using LHCore;

namespace LHArmory;

public class LHParryProps
{
    public string Hand = "left";               // or "right" / "any"
    public string Animation = "lhdagger-parry";
    public float Window = 1f;
    public float Armed = .6f;
    public float BlockMul = .1f;
    public float HeavyMul = .5f;
    public float ReflectMul;
    public float Range = 4;
    public float Arc = 60;
    public float Cooldown = 1;
    public float Fumble = .8f;
    public int Wear = 1;
    public int HeavyWear = 4;
    public string Sound = "game:sounds/held/shieldblock-metal-light";

    /// <summary>
    /// Goes through a per-type cache, with From as its builder.
    /// </summary>
    public static LHParryProps Of(CollectibleObject obj) => LHPropsCache<LHParryProps>.Get(obj, From);

    public static LHParryProps From(CollectibleObject obj)
    {
        var jo = obj?.Attributes?["lhparry"];
        // Items without an lhparry object yield null, not defaults.
        if (jo == null || !jo.Exists) return null;
        var p = new LHParryProps();
        p.Hand = jo["hand"].AsString(p.Hand);
        // Any hand other than left switches the default animation before the data is read, so an
        // explicit animation value still overrides either default.
        if (p.Hand != "left") p.Animation = "shieldblockr";
        p.Window = jo["window"].AsFloat(p.Window);
        p.Armed = jo["armed"].AsFloat(p.Armed);
        p.BlockMul = jo["blockMul"].AsFloat(p.BlockMul);
        p.HeavyMul = jo["heavyMul"].AsFloat(p.HeavyMul);
        p.ReflectMul = jo["reflectMul"].AsFloat(p.ReflectMul);
        p.Range = jo["range"].AsFloat(p.Range);
        p.Arc = jo["arc"].AsFloat(p.Arc);
        p.Cooldown = jo["cooldown"].AsFloat(p.Cooldown);
        p.Fumble = jo["fumble"].AsFloat(p.Fumble);
        p.Wear = jo["wear"].AsInt(p.Wear);
        p.HeavyWear = jo["heavyWear"].AsInt(p.HeavyWear);
        p.Animation = jo["animation"].AsString(p.Animation);
        p.Sound = jo["sound"].AsString(p.Sound);
        return p;
    }

    /// <summary>
    /// A hand value of "any" counts as both hands.
    /// </summary>
    public bool InLeft => Hand == "left" || Hand == "any";
    public bool InRight => Hand == "right" || Hand == "any";

    public static void AppendInfo(CollectibleObject obj, StringBuilder dsc)
    {
        // Reads the data fresh through From rather than through the cache.
        var p = From(obj);
        // Left-hand-only parries add no tooltip line.
        if (p == null || p.Hand == "left") return;
        // Shows the two reductions as percentages, so the defaults of 0.1 and 0.5 give 90 and 50.
        dsc.AppendLine(Lang.Get("lhinsignia:parry-info", (int)System.Math.Round((1 - p.BlockMul) * 100), (int)System.Math.Round((1 - p.HeavyMul) * 100)));
    }
}
