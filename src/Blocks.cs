/*
 * The pavise is a two-block shield. On the server, placing the lower block puts a matching top
 * block above it when that space is empty or replaceable. Removing or breaking the lower block
 * clears the top. The top removes itself once the lower block is gone, breaking the top breaks the
 * lower one, and the top drops nothing, so drops come only from the lower block.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LHArmory
{
    // ----------------------------------------------------------------------- Pavise

    public class BlockPavise : Block
    {
        public override void OnBlockPlaced(IWorldAccessor world, BlockPos pos, ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(world, pos, byItemStack);
            if (world == null || world.Side != EnumAppSide.Server) return;

            // A null result or id 0 means there is no top variant, and the pavise stands as one
            // block.
            Block top = TopFor(world, Code);
            if (top == null || top.Id == 0) return;

            BlockPos upper = pos.UpCopy();
            Block cur = world.BlockAccessor.GetBlock(upper);
            // The lower block stays placed even when its top cannot be.
            if (cur.Id != 0 && !cur.IsReplacableBy(top)) return;    // the space above is taken

            world.BlockAccessor.SetBlock(top.Id, upper);
        }

        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            // Both the removal and the break paths clear the top half.
            RemoveTop(world, pos);
            base.OnBlockRemoved(world, pos);
        }

        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            RemoveTop(world, pos);
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
        }

        Block TopFor(IWorldAccessor world, AssetLocation code)
        {
            // The variant suffix after the last dash carries over, so "pavise-north" maps to
            // "pavisetop-north" in the same domain. A path without a dash gives null.
            string path = code?.Path ?? "";
            int dash = path.LastIndexOf('-');
            if (dash < 0) return null;
            return world.GetBlock(new AssetLocation(code.Domain, "pavisetop" + path.Substring(dash)));
        }

        void RemoveTop(IWorldAccessor world, BlockPos pos)
        {
            if (world?.Side != EnumAppSide.Server || world.BlockAccessor == null) return;
            BlockPos upper = pos.UpCopy();
            // Only a pavise top is cleared, so an unrelated block above is left alone.
            if (world.BlockAccessor.GetBlock(upper) is BlockPaviseTop)
                world.BlockAccessor.SetBlock(0, upper);
        }
    }

    /// <summary>Upper half of the pavise: it goes together with the pavise below and drops nothing.</summary>
    public class BlockPaviseTop : Block
    {
        public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
        {
            base.OnNeighbourBlockChange(world, pos, neibpos);
            if (world?.Side != EnumAppSide.Server || world.BlockAccessor == null) return;
            // A top whose lower half is gone removes itself.
            if (world.BlockAccessor.GetBlock(pos.DownCopy()) is not BlockPavise)
                world.BlockAccessor.SetBlock(0, pos);
        }

        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            Block below = world?.BlockAccessor?.GetBlock(pos.DownCopy());
            if (world?.Side == EnumAppSide.Server && below is BlockPavise)
                world.BlockAccessor.BreakBlock(pos.DownCopy(), byPlayer, 1f);
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
        }

        /// <summary>
        /// No drops, so breaking either half yields only the lower block's drops.
        /// </summary>
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
            => Array.Empty<ItemStack>();
    }
}
