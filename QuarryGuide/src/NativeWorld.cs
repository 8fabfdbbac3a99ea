/*
 * Wraps the Vintage Story client block accessor for one dimension and turns cells into cached
 * samples, each holding a material class, a six-bit solid-face mask and a block code, plus checks
 * for mining, footing and visibility. Read is the base step: Name, CanMine, Visible and LoadedRay
 * all call it, and Name and CanMine rely on the block it stores in the blocks cache. Samples,
 * blocks, visibility and the eye position are filled on first use and never cleared here, so an
 * instance keeps the world as it was first read.
 */
using QuarryGuide.Core;
using System;
using System.Linq;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace QuarryGuide;

internal sealed class NativeWorld
{
    private ICoreClientAPI capi; private int dim;
    private readonly Dictionary<Cell, Sample> samples;
    private readonly Dictionary<Cell, Block> blocks;
    private readonly Dictionary<Cell, bool> visibility;
    private readonly Dictionary<int, Material> materials;
    private Vec3d eye;

    public NativeWorld(ICoreClientAPI api, int dimension)
    {
        capi = api;
        dim = dimension;
        samples = new();
        blocks = new();
        visibility = new();
        materials = new();
    }

    public BlockPos Position(Cell cell) => new(cell.X, cell.Y, cell.Z, dim);
    /// <summary>
    /// Index f here matches Cell.Directions[f], so bit f of a sample's side mask refers to the same
    /// direction throughout.
    /// </summary>
    private static readonly BlockFacing[] Faces = Cell.Directions.Select(d => BlockFacing.FromNormal(new Vec3i(d.X, d.Y, d.Z))).ToArray();
    /// <summary>
    /// Each face is probed at its centre and at two points shifted 0.32 either side along an
    /// in-face axis.
    /// </summary>
    private static readonly double[] FaceOffsets = [0, -0.32, 0.32];
    public static Cell CellOf(BlockPos pos) => new(pos.X, pos.Y, pos.Z);

    public Sample Read(Cell cell)
    {
        if (samples.TryGetValue(cell, out Sample read)) return read;
        // Stop caching once the sample budget is spent.
        if (samples.Count >= QuarrySizes.MaxWorldSamples) return new Sample(Material.Unknown, 63, null);
        BlockPos position = Position(cell);
        IBlockAccessor accessor = capi.World.BlockAccessor;
        // Invalid or unloaded positions are cached as Unknown with all six side bits set (mask
        // 63), and no block is stored for them.
        if (!accessor.IsValidPos(position) || accessor.GetChunkAtBlockPos(position) == null) return samples[cell] = new Sample(Material.Unknown, 63, null);
        Block block = accessor.GetBlock(position, BlockLayersAccess.SolidBlocks), fluid = accessor.GetBlock(position, BlockLayersAccess.Fluid);
        blocks[cell] = block;
        // Air needs both the solid and fluid layers empty; the solid-layer block is still recorded
        // for Name.
        if (block.Id == 0 && fluid.Id == 0) return samples[cell] = Sample.Air;
        // Use Vintagestory's own stairs, trapdoors and partial-face shapes for passable and routing decisions.
        int sides = 0;
        // Bit f is set when the face toward Directions[f] is solid, so 63 means all six faces are
        // solid.
        for (int f = 0; f < Cell.Directions.Length; f++) if (accessor.IsSideSolid(position.X, position.InternalY, position.Z, Faces[f])) sides |= 1 << f;
        // Classification depends only on the block type, so it is cached per block id.
        if (!materials.TryGetValue(block.Id, out Material material)) materials[block.Id] = material = Classify(block);
        // Fluid or any non-solid face overrides the cached class, so only full solid cubes keep
        // Rock or Loose.
        if (fluid.Id != 0 || sides != 63) material = Material.Obstacle;
        return samples[cell] = new Sample(material, sides, block.Code?.ToString());
    }

    internal static Material Classify(Block block)
    {
        // Blocks outside the game domain or carrying a block entity are obstacles; Rock also needs
        // the BreakIfFloating behavior, and Loose needs the soil- or gravel- prefix with the
        // matching block material.
        if (block.Code?.Domain != "game" || block.EntityClass != null) return Material.Obstacle;
        string path = block.Code.Path;
        if (path.StartsWith("rock-", StringComparison.Ordinal) && block.HasBehavior<BlockBehaviorBreakIfFloating>()) return Material.Rock;
        return path.StartsWith("soil-", StringComparison.Ordinal) && block.BlockMaterial == EnumBlockMaterial.Soil
            || path.StartsWith("gravel-", StringComparison.Ordinal) && block.BlockMaterial == EnumBlockMaterial.Gravel ? Material.Loose : Material.Obstacle;
    }
    /// <summary>
    /// Returns an empty string for cells whose block was never stored, such as unloaded cells or
    /// reads past the sample budget.
    /// </summary>
    public string Name(Cell p) { Read(p); return blocks.TryGetValue(p, out Block b) ? b.GetPlacedBlockName(capi.World, Position(p)) : ""; }

    public bool CanMine(Cell p)
    {
        Material type = Read(p).Material;
        if (type != Material.Rock && type != Material.Loose) return false;
        ItemSlot slot = capi.World.Player.InventoryManager.ActiveHotbarSlot;
        CollectibleObject active = slot?.Itemstack?.Collectible;
        // Loose accepts any tool, Rock needs a pickaxe; both need a tier at least the block's
        // RequiredMiningTier, with an empty hand counting as tier 0. blocks[p] is present because
        // Rock and Loose only come from reads that stored the block.
        return (type == Material.Loose || active?.GetTool(slot) == EnumTool.Pickaxe)
            && (active?.GetToolTier(slot) ?? 0) >= blocks[p].RequiredMiningTier;
    }
    public Vec3d Eye
    {
        get
        {
            EntityPlayer player = capi.World.Player.Entity;
            // Computed on first access and reused for every later check.
            return eye ??= player.Pos.XYZ.AddCopy(player.LocalEyePos);
        }
    }
    public bool IsFooting(Cell p)
    {
        Entity entity = capi.World.Player.Entity;
        EntityPos pos = entity.Pos;
        Cuboidf body = entity.CollisionBox;
        double feet = pos.Y + body.Y1;
        // The cell top must lie from 0.65 below to 0.12 above the feet, with horizontal overlap;
        // with feet at 64.0, cell Y 63 (top 64) passes and cell Y 64 (top 65) fails.
        return p.Y + 1 <= feet + 0.12 && p.Y + 1 >= feet - 0.65
            && p.X < pos.X + body.X2 && p.X + 1 > pos.X + body.X1
            && p.Z < pos.Z + body.Z2 && p.Z + 1 > pos.Z + body.Z1;
    }


    public bool Visible(Cell p)
    {
        if (visibility.TryGetValue(p, out bool read)) return read;
        if (Read(p).Material == Material.Unknown) return visibility[p] = false;
        Vec3d eye = Eye;
        double range = capi.World.Player.WorldData.PickingRange;
        // Distance from the eye to the nearest point of the cell's box; a cell beyond picking
        // range is not visible.
        double dx = Math.Clamp(eye.X, p.X, p.X + 1) - eye.X, dy = Math.Clamp(eye.Y, p.Y, p.Y + 1) - eye.Y, dz = Math.Clamp(eye.Z, p.Z, p.Z + 1) - eye.Z;
        if (dx * dx + dy * dy + dz * dz > range * range) return visibility[p] = false;

        foreach (Cell direction in Cell.Directions)
        {
            // Skip faces turned away from the eye.
            double cx = p.X + 0.5 + direction.X * 0.5, cy = p.Y + 0.5 + direction.Y * 0.5, cz = p.Z + 0.5 + direction.Z * 0.5;
            if ((eye.X - cx) * direction.X + (eye.Y - cy) * direction.Y + (eye.Z - cz) * direction.Z <= 0) continue;
            // An unloaded neighbour is unknown, not a proof of exposure.
            if (Read(p + direction).SolidToward(direction * -1)) continue;
            foreach (double offset in FaceOffsets)
            {
                // X faces shift along Y, Z faces along X, and Y faces along X and Z together.
                double tx = cx + (direction.X == 0 ? offset : 0), ty = cy + (direction.Y == 0 && direction.X != 0 ? offset : 0), tz = cz + (direction.Z == 0 && direction.Y != 0 ? offset : 0);
                double fx = tx - eye.X, fy = ty - eye.Y, fz = tz - eye.Z;
                if (fx * fx + fy * fy + fz * fz > range * range) continue;
                // The target sits 0.002 inside the cell so the trace ends on this block rather
                // than at the neighbour's surface.
                Vec3d target = new(tx - direction.X * 0.002, ty - direction.Y * 0.002, tz - direction.Z * 0.002);
                if (!LoadedRay(eye, target)) continue;
                BlockSelection block = null;
                EntitySelection entity = null;
                capi.World.RayTraceForSelection(eye, target, ref block, ref entity, null, IsNotPlayer);
                // Visible only when the first block hit is this cell and no entity blocked the
                // ray.
                if (block?.Position != null && CellOf(block.Position) == p && entity == null) return visibility[p] = true;
            }
        }
        return visibility[p] = false;
    }

    // Only trust the ray trace where every cell along the ray is loaded.
    private bool LoadedRay(Vec3d start, Vec3d end)
    {
        double length = start.DistanceTo(end);
        // About eight probes per block of length; a ray of length 3.2 gives 26 steps, checked at
        // 27 points including both ends.
        int samplesAlongRay = Math.Max(1, (int)Math.Ceiling(length * 8));
        for (int i = 0; i <= samplesAlongRay; i++)
        {
            double t = (double)i / samplesAlongRay;
            Cell c = new((int)Math.Floor(start.X + (end.X - start.X) * t), (int)Math.Floor(start.Y + (end.Y - start.Y) * t), (int)Math.Floor(start.Z + (end.Z - start.Z) * t));
            if (Read(c).Material == Material.Unknown) return false;
        }
        return true;
    }
    // Ignore the player's own entity when tracing.
    private bool IsNotPlayer(Entity entity) { return entity.EntityId != capi.World.Player.Entity.EntityId; }
}
