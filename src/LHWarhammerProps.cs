/*
 * Holds the warhammer poke's tuning, where every field starts at its listed default and is
 * overridden by the matching key in the item's "lhwarhammer" attributes block.
 */
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace LHArmory;

public class LHWarhammerProps
{
    public float PokeDamage = 1.5f;
    public int PokeTier = 4;
    public float PokePierce = 0f;
    public float PokeRange = 3f;
    public float PokeDelay = 0.43f;
    public float PokeCooldown = 0.9f;
    public string PokeAnimation = "lhwarhammer-poke";
    /// <summary>
    /// Chance in 0 to 1, compared against a random double, so 0.3 pushes about three pokes in ten.
    /// </summary>
    public float PokePushChance = 0.3f;
    public float PokePushDistance = 1.5f; // блоков
    /// <summary>
    /// A push is allowed only when the hit zone index is at most this value.
    /// </summary>
    public int PokePushMinZone = 13;

    /// <summary>
    /// A missing object, attributes or block returns all defaults, and each absent key keeps its
    /// default through the AsX fallback argument.
    /// </summary>
    public static LHWarhammerProps From(CollectibleObject obj)
    {
        var j = obj?.Attributes?["lhwarhammer"];
        var p = new LHWarhammerProps();
        if (j == null || !j.Exists) return p;
        p.PokeDamage = j["pokeDamage"].AsFloat(p.PokeDamage);
        p.PokeTier = j["pokeTier"].AsInt(p.PokeTier);
        p.PokePierce = j["pokePierce"].AsFloat(p.PokePierce);
        p.PokeRange = j["pokeRange"].AsFloat(p.PokeRange);
        p.PokeDelay = j["pokeDelay"].AsFloat(p.PokeDelay);
        p.PokeCooldown = j["pokeCooldown"].AsFloat(p.PokeCooldown);
        p.PokeAnimation = j["pokeAnimation"].AsString(p.PokeAnimation);
        p.PokePushChance = j["pokePushChance"].AsFloat(p.PokePushChance);
        p.PokePushDistance = j["pokePushDistance"].AsFloat(p.PokePushDistance);
        p.PokePushMinZone = j["pokePushMinZone"].AsInt(p.PokePushMinZone);
        return p;
    }
}
