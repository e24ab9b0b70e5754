/*
 * A dagger whose stack can carry poison until a game calendar hour. Crafting copies the attributes
 * of the first dagger ingredient and may set a new expiry from the recipe. On the server, a hit
 * with a poisoned blade schedules a poison damage-over-time effect after a delay, unless the
 * target is already poisoned. Name and tooltip show the remaining poison.
 */
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LHArmory
{
    /// <summary>
    /// Кинжал, который можно отравить: яд хранится в стеке до срока по календарю игры,
    /// удар отравленным клинком накладывает на цель урон ядом со временем.
    /// </summary>
    public class ItemLHDagger : ItemLHWeapon
    {
        public const string PoisonKey = "lhpoisonUntil"; // часов в календаре

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // Missing keys keep the defaults declared at the end of the class.
            JsonObject jpd = Attributes?["lhdaggerpoison"];
            if (jpd != null && jpd.Exists)
            {
                pDelay = jpd["delay"].AsFloat(pDelay);
                pDamage = jpd["damage"].AsFloat(pDamage);
                pSeconds = jpd["seconds"].AsFloat(pSeconds);
            }
        }


        /// <summary>Остаток яда, часов игры; 0 — чист или календаря нет (вне игры).</summary>
        public static double PoisonHoursLeft(ItemStack s, IWorldAccessor w)
        {
            double until = s?.Attributes?.GetDouble(PoisonKey, 0) ?? 0;
            // Remaining hours are the stored expiry minus the calendar's total hours, never
            // negative, e.g. expiry 100 at hour 94.5 leaves 5.5.
            return until > 0 && w?.Calendar != null ? System.Math.Max(0, until - w.Calendar.TotalHours) : 0;
        }

        public override void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe)
        {
            base.OnCreatedByCrafting(allInputslots, outputSlot, byRecipe);
            if (outputSlot?.Itemstack == null) return;
            // Атрибуты берутся у первого кинжала среди ингредиентов.
            foreach (var ing in allInputslots)
            {
                if (ing?.Itemstack?.Collectible is ItemLHDagger)
                {
                    // Copying the whole attribute tree carries the source dagger's state,
                    // including any poison expiry, to the result.
                    outputSlot.Itemstack.Attributes = ing.Itemstack.Attributes.Clone();
                    break;
                }
            }
            float poisonH = (byRecipe as RecipeBase)?.Attributes?["lhpoisonHours"].AsFloat(0) ?? 0;
            // A recipe with lhpoisonHours replaces any copied expiry with now plus that many
            // hours.
            if (poisonH > 0 && api?.World?.Calendar != null)
                outputSlot.Itemstack.Attributes.SetDouble(PoisonKey, api.World.Calendar.TotalHours + poisonH);
        }


        /// <summary>
        /// Отравление цели ударом: после задержки pDelay накладывает урон ядом на pSeconds,
        /// если на цели ещё нет действующего яда.
        /// </summary>
        public void PoisonOnHit(IWorldAccessor world, EntityAgent byEntity, Entity attackedEntity, ItemSlot itemslot)
        {
            // Урон решает сервер.
            if (world.Side != EnumAppSide.Server || !(attackedEntity is EntityAgent target) || !target.Alive) return;
            // Targets that LHArrowProps.IsMechanical reports as mechanical are never poisoned.
            if (LHArrowProps.IsMechanical(target)) return; // у механизма нет крови под ядом
            if (PoisonHoursLeft(itemslot?.Itemstack, world) <= 0) return;
            // The same permission rules as direct hits apply.
            if (!LHCombat.CanHit(world.Api, byEntity, target)) return;
            EntityBehaviorHealth bh = target.GetBehavior<EntityBehaviorHealth>();
            if (bh == null) return;
            // Any poison effect with ticks left blocks a new one, at the hit and again when the
            // delayed poison lands, so hits never stack poison.
            if (Poisoned(bh)) return; // не двоим яд
            long id = target.EntityId;
            world.Api.Event.RegisterCallback(delegate(float _)
            {
                // The target is looked up again by id after the delay, falling back to the
                // captured reference.
                Entity live = world.GetEntityById(id) ?? target;
                if (!live.Alive || !(live.GetBehavior<EntityBehaviorHealth>() is EntityBehaviorHealth b)) return;
                if (Poisoned(b)) return;
                // About one tick per 1.5 s, at least one, e.g. 12 s gives 8 ticks.
                int ticks = System.Math.Max(1, (int)System.Math.Round(pSeconds / 1.5f));
                b.ApplyDoTEffect(EnumDamageSource.Internal, EnumDamageType.Poison, 0, pDamage, System.TimeSpan.FromSeconds(pSeconds), ticks, EnumDamageOverTimeEffectType.Poison);
                IServerPlayer sp = (live as EntityPlayer)?.Player as IServerPlayer;
                // Only player targets receive a message.
                sp?.SendIngameError("lhpoison", Lang.GetL(sp.LanguageCode, "lhinsignia:arrow-poison-msg"));
            }, (int)(pDelay * 1000f));
        }

        static bool Poisoned(EntityBehaviorHealth h)
        {
            foreach (DamageOverTimeEffect eff in h.ActiveDoTEffects)
                if (eff.EffectType == EnumDamageOverTimeEffectType.Poison && eff.TicksLeft > 0) return true;
            return false;
        }


        public override string GetHeldItemName(ItemStack itemStack)
        {
            string n = base.GetHeldItemName(itemStack);
            return PoisonHoursLeft(itemStack, api?.World) > 0 ? Lang.Get("lhinsignia:dagger-poisoned-name", n) : n;
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            double left = PoisonHoursLeft(inSlot?.Itemstack, world);
            if (left > 0)
                dsc.AppendLine(Lang.Get("lhinsignia:dagger-poison-left", System.Math.Ceiling(left), pDamage, pSeconds));
            LHWeaponProps wp = LHWeaponProps.Of(this);
            // The exposed bonus line appears only when the multiplier is above 1, shown as the
            // excess in percent.
            if (wp != null && wp.ExposedMul > 1f) dsc.AppendLine(Lang.Get("lhinsignia:weapon-exposed", (int)System.Math.Round((wp.ExposedMul - 1f) * 100)));
            dsc.AppendLine(Lang.Get("lhinsignia:dagger-parry-hint"));
            // The coating hint is shown only when that translation exists.
            if (Lang.HasTranslation("lhverva:coat-howto")) dsc.AppendLine(Lang.Get("lhverva:coat-howto"));
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        }


        /// <summary>
        /// Defaults that the lhdaggerpoison attribute can override in OnLoaded.
        /// </summary>
        float pDelay = 2f;    // задержка яда, с
        float pDamage = 5f;   // урон ядом
        float pSeconds = 12f; // длительность яда, с

        public ItemLHDagger() { }
    }
}
