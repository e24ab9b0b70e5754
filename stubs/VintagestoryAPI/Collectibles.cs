/*
 * Stand-in for the game: collectibles (items and blocks), item stacks, slots and inventories,
 * written from this mod's calls. The base behaviours are the plain ones that the mod's overrides
 * build on: one durability point per hit, drops of the block itself, no use action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class CompositeShape
    {
        public AssetLocation Base;
        public CompositeShape[] Alternates;
    }

    public interface IRecipeBase
    {
        string Name { get; }
    }

    public class RecipeBase : IRecipeBase
    {
        public string Name { get; set; }
        public JsonObject Attributes;
        /// <summary>Ingredient item codes, matched by code against the input slots.</summary>
        public AssetLocation[] Ingredients = Array.Empty<AssetLocation>();
        public AssetLocation Output;
    }

    public abstract class CollectibleObject
    {
        public int Id;
        public AssetLocation Code;
        public JsonObject Attributes;
        public Dictionary<string, string> Variant = new();
        public CompositeShape Shape;
        public int ToolTier;
        public float AttackPower = 0.5f;
        public float AttackRange = 1.5f;
        public int Durability;
        public int MaxStackSize = 64;
        public EnumDamageType DamageType = EnumDamageType.BluntAttack;
        protected ICoreAPI api;

        public virtual void OnLoaded(ICoreAPI api) { this.api = api; }

        public virtual float GetAttackPower(ItemStack withItemStack) => AttackPower;
        public virtual float GetAttackRange(ItemStack withItemStack) => AttackRange;
        public virtual int GetMaxDurability(ItemStack itemstack) => Durability;
        public virtual int GetRemainingDurability(ItemStack itemstack) => itemstack?.Attributes.GetInt("durability", GetMaxDurability(itemstack)) ?? 0;
        public T GetCollectibleInterface<T>() where T : class => this as T;

        /// <summary>Wears the stack; at zero durability the stack is destroyed.</summary>
        public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1, bool destroyOnZero = true)
        {
            ItemStack stack = itemslot?.Itemstack;
            if (stack == null || GetMaxDurability(stack) <= 0) return;
            int left = GetRemainingDurability(stack) - amount;
            stack.Attributes.SetInt("durability", Math.Max(0, left));
            if (left <= 0 && destroyOnZero)
            {
                itemslot.Itemstack = null;
                if (byEntity != null) world.PlaySoundAt(new AssetLocation("game:sounds/effect/toolbreak"), byEntity.Pos.X, byEntity.Pos.Y, byEntity.Pos.Z);
            }
            itemslot.MarkDirty();
        }

        public virtual void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling) { }
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) { }
        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) => false;
        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) { }
        public virtual bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason) => true;
        public virtual void OnHeldIdle(ItemSlot slot, EntityAgent byEntity) { }
        public virtual void OnHeldActionAnimStart(ItemSlot slot, EntityAgent byEntity, EnumHandInteract type) { }

        /// <summary>The plain payment for a hit: one durability point on the server.</summary>
        public virtual void OnAttackingWith(IWorldAccessor world, Entity byEntity, Entity attackedEntity, ItemSlot itemslot)
        {
            // The stub wears any item that has durability. The game's OnAttackingWith wears the
            // item only when its DamagedBy list includes attacking.
            if (world.Side == EnumAppSide.Server && attackedEntity != null && attackedEntity.Alive && itemslot?.Itemstack != null && GetMaxDurability(itemslot.Itemstack) > 0)
                DamageItem(world, byEntity, itemslot, 1);
        }

        public virtual float GetDamageToEntity(float baseDamage, Entity entity, ItemStack itemStack, ref bool isCriticalHit) => baseDamage;

        public virtual string GetHeldTpHitAnimation(ItemSlot slot, Entity byEntity) => Attributes?["heldTpHitAnimation"].AsString("hit") ?? "hit";
        public virtual string GetHeldTpIdleAnimation(ItemSlot activeHotbarSlot, Entity forEntity, EnumHand hand) => Attributes?["heldTpIdleAnimation"].AsString(null);
        public virtual string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity forEntity) => Attributes?["heldTpUseAnimation"].AsString(null);

        public virtual string GetHeldItemName(ItemStack itemStack)
        {
            // Blocks are looked up under item- here, and an untranslated name falls back to the
            // code's path. The game uses block- for blocks and returns the untranslated key
            // itself.
            string key = Code.Domain + ":item-" + Code.Path;
            return Lang.HasTranslation(key) ? Lang.Get(key) : Code.Path;
        }

        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            ItemStack stack = inSlot?.Itemstack;
            if (stack != null && GetMaxDurability(stack) > 0) dsc.AppendLine(Lang.Get("Durability: {0} / {1}", GetRemainingDurability(stack), GetMaxDurability(stack)));
        }

        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) => Array.Empty<WorldInteraction>();
        public virtual void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe) { }
        public virtual void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo) { }

        /// <summary>Fills an emptied slot from the first matching stack in the player's hotbar or backpack.</summary>
        protected void RefillSlotIfEmpty(ItemSlot slot, EntityAgent byEntity, ActionConsumable<ItemStack> matcher)
        {
            if (!slot.Empty || byEntity is not EntityPlayer ep || ep.Player?.InventoryManager == null) return;
            var im = ep.Player.InventoryManager;
            foreach (var inv in new[] { im.GetHotbarInventory(), im.GetOwnInventory("backpack") })
            {
                if (inv == null) continue;
                foreach (var s in inv)
                {
                    if (s == slot || s == ep.LeftHandItemSlot || s is ItemSlotBackpack || s.Empty || !matcher(s.Itemstack)) continue;
                    s.TryPutInto(byEntity.World, slot, s.StackSize);
                    s.MarkDirty();
                    slot.MarkDirty();
                    return;
                }
            }
        }
    }

    public class Item : CollectibleObject { }

    public class Block : CollectibleObject
    {
        public Cuboidf[] CollisionBoxes;
        public int Replaceable;
        public AssetLocation[] DropCodes;

        public virtual bool IsReplacableBy(Block block) => Replaceable >= 6000;

        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null) { }
        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos) { }
        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos) { }

        /// <summary>Drops what GetDrops gives at the block's centre, then clears the block.</summary>
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            // Drops are spawned on either side and for any player. The game's OnBlockBroken spawns
            // them only on the server, and never for a player in creative mode.
            foreach (var stack in GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? Array.Empty<ItemStack>())
                world.SpawnItemEntity(stack, new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5));
            world.BlockAccessor.SetBlock(0, pos);
        }

        /// <summary>
        /// The stub ignores dropQuantityMultiplier, which the game applies to each drop's quantity.
        /// </summary>
        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            if (Id == 0) return Array.Empty<ItemStack>();
            if (DropCodes == null) return new[] { new ItemStack(this) };
            return DropCodes.Select(c => (CollectibleObject)world.GetBlock(c) ?? world.GetItem(c)).Where(c => c != null).Select(c => new ItemStack(c)).ToArray();
        }
    }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public int StackSize;
        public ITreeAttribute Attributes = new TreeAttribute();
        public ITreeAttribute TempAttributes = new TreeAttribute();

        public ItemStack() { }
        public ItemStack(CollectibleObject collectible, int stacksize = 1) { Collectible = collectible; StackSize = stacksize; }

        public Item Item => Collectible as Item;
        public Block Block => Collectible as Block;
        public int Id => Collectible?.Id ?? 0;
        public JsonObject ItemAttributes => Collectible?.Attributes;
        public ItemStack Clone() => new ItemStack(Collectible, StackSize) { Attributes = Attributes.Clone(), TempAttributes = TempAttributes.Clone() };
        public override string ToString() => $"{StackSize}x {Collectible?.Code}";
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;
        public InventoryBase Inventory;
        /// <summary>Raised by MarkDirty, so the stand-in game can send the slot to the client.</summary>
        public bool Dirty;

        public ItemSlot(InventoryBase inventory) { Inventory = inventory; }

        public bool Empty => Itemstack == null;
        public int StackSize => Itemstack?.StackSize ?? 0;
        /// <summary>
        /// The game's ItemSlot default is 999999, so there the collectible's MaxStackSize is the
        /// limit. Here any stack is capped at 64.
        /// </summary>
        public virtual int MaxSlotStackSize => 64;
        public void MarkDirty() { Dirty = true; }

        public virtual bool CanHold(ItemSlot sourceSlot) => sourceSlot?.Itemstack != null;

        public ItemStack TakeOut(int quantity)
        {
            if (Itemstack == null) return null;
            if (quantity >= Itemstack.StackSize) return TakeOutWhole();
            ItemStack split = Itemstack.Clone();
            split.StackSize = quantity;
            Itemstack.StackSize -= quantity;
            return split;
        }

        public ItemStack TakeOutWhole()
        {
            ItemStack s = Itemstack;
            Itemstack = null;
            return s;
        }

        /// <summary>Moves up to quantity items into an empty or matching sink slot; returns how many moved.</summary>
        public virtual int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity = 1)
        {
            if (Itemstack == null || sinkSlot == null || !sinkSlot.CanHold(this)) return 0;
            if (sinkSlot.Itemstack == null)
            {
                int n = Math.Min(quantity, Math.Min(Itemstack.StackSize, Math.Min(sinkSlot.MaxSlotStackSize, Itemstack.Collectible.MaxStackSize)));
                sinkSlot.Itemstack = TakeOut(n);
                return n;
            }
            // Stacks merge here whenever they share a collectible, whatever their attributes. The
            // game merges only stacks whose attributes match, apart from a set of ignored ones.
            if (sinkSlot.Itemstack.Collectible != Itemstack.Collectible) return 0;
            int room = Math.Min(sinkSlot.MaxSlotStackSize, Itemstack.Collectible.MaxStackSize) - sinkSlot.Itemstack.StackSize;
            int moved = Math.Min(room, Math.Min(quantity, Itemstack.StackSize));
            if (moved <= 0) return 0;
            sinkSlot.Itemstack.StackSize += moved;
            Itemstack.StackSize -= moved;
            if (Itemstack.StackSize <= 0) Itemstack = null;
            return moved;
        }
    }

    /// <summary>A backpack's bag slot: it holds the bag itself, never loose items.</summary>
    public class ItemSlotBackpack : ItemSlot
    {
        public ItemSlotBackpack(InventoryBase inventory) : base(inventory) { }
        /// <summary>
        /// The stub caps only the stack size. It keeps the base CanHold, which takes any stack,
        /// while the game's backpack slot accepts only bags.
        /// </summary>
        public override int MaxSlotStackSize => 1;
    }

    public class InventoryBase : IInventory
    {
        public string ClassName { get; }
        readonly ItemSlot[] slots;

        public InventoryBase(string className, int count, Func<InventoryBase, int, ItemSlot> makeSlot = null)
        {
            ClassName = className;
            slots = new ItemSlot[count];
            for (int i = 0; i < count; i++) slots[i] = makeSlot?.Invoke(this, i) ?? new ItemSlot(this);
        }

        public int Count => slots.Length;
        public ItemSlot this[int slotId] { get => slotId >= 0 && slotId < slots.Length ? slots[slotId] : null; set => slots[slotId] = value; }
        public IEnumerator<ItemSlot> GetEnumerator() => ((IEnumerable<ItemSlot>)slots).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => slots.GetEnumerator();
    }
}
