/*
 * Registers the armoury's item, entity, entity behaviour and block classes under string codes, on
 * both client and server, so that asset definitions can refer to them by those codes.
 */
using Vintagestory.API.Common;

namespace LHArmory {

  public class LHArmorySystem : ModSystem {
    public override void Start(ICoreAPI api) {
      api.RegisterItemClass("LHInsignia.GuardSpear", typeof(ItemGuardSpear));
      api.RegisterItemClass("LHInsignia.Weapon", typeof(ItemLHWeapon));
      api.RegisterEntityBehaviorClass("lhweaponfx", typeof(EntityBehaviorLHWeaponFx));
      api.RegisterItemClass("LHInsignia.Arrow", typeof(ItemLHArrow));
      // The arrow code is used twice, once in the item registry and once in the entity registry.
      api.RegisterEntity("LHInsignia.Arrow", typeof(EntityLHArrow));
      api.RegisterItemClass("LHInsignia.Bow", typeof(ItemLHBow));
      api.RegisterItemClass("LHInsignia.Throwing", typeof(ItemLHThrowing));
      api.RegisterItemClass("LHInsignia.Halberd", typeof(ItemLHHalberd));
      api.RegisterItemClass("LHInsignia.Warhammer", typeof(ItemLHWarhammer));
      api.RegisterItemClass("LHInsignia.Cleave", typeof(ItemLHCleave));
      api.RegisterItemClass("LHInsignia.Saber", typeof(ItemLHSaber));
      api.RegisterItemClass("LHInsignia.Lance", typeof(ItemLHLance));
      api.RegisterItemClass("LHInsignia.Shield", typeof(ItemLHShield));
      api.RegisterItemClass("LHInsignia.Dagger", typeof(ItemLHDagger));
      api.RegisterBlockClass("LHInsignia.Pavise", typeof(BlockPavise));
      api.RegisterBlockClass("LHInsignia.PaviseTop", typeof(BlockPaviseTop));
    }
  }
}
