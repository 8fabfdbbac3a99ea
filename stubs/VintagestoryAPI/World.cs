// A stand-in for the game's client world: a bounded loaded region of blocks held in memory, with
// the player in it. The game itself is not available here.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.API.Datastructures
{
    /// <summary>Named settings, such as the world's configuration.</summary>
    public class TreeAttribute
    {
        private readonly Dictionary<string, object> values = [];
        public bool GetBool(string key, bool defaultValue = false) => values.TryGetValue(key, out var v) && v is bool b ? b : defaultValue;
        public string GetString(string key, string defaultValue = null) => values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public void SetBool(string key, bool value) => values[key] = value;
        public void SetString(string key, string value) => values[key] = value;
    }
}

namespace Vintagestory.API.Client
{
    public class PlayerInventoryManager
    {
        public ItemSlot ActiveHotbarSlot = new();
    }

    public class PlayerWorldData
    {
        public float PickingRange = 4.5f;
    }

    public class ClientPlayer
    {
        public EntityPlayer Entity = new() { EntityId = 1 };
        public BlockSelection CurrentBlockSelection;
        public PlayerInventoryManager InventoryManager = new();
        public PlayerWorldData WorldData = new();
    }

    public delegate bool BlockFilter(BlockPos pos, Block block);
    public delegate bool EntityFilter(Entity entity);

    /// <summary>
    /// The sample terrain: air above y 100, granite from y 97 to 100 and andesite below, a patch of
    /// soil and a chest in the surface. Only the blocks from <see cref="LoadedMin"/> to
    /// <see cref="LoadedMax"/> (exclusive) are loaded; changes are kept over the terrain.
    /// </summary>
    public class ClientWorld : IBlockAccessor
    {
        /// <summary>
        /// The map size is fixed in this stub. The game takes it from the loaded world.
        /// </summary>
        public const int MapSizeX = 1024, MapSizeY = 256, MapSizeZ = 1024, Surface = 100;
        public readonly BlockPos LoadedMin = new(480, 0, 480), LoadedMax = new(544, MapSizeY, 544);
        public readonly List<Block> Blocks = [];
        public readonly Block Air, Granite, Andesite, Soil, Chest;
        public readonly CollectibleObject Pickaxe = new() { Code = new("game:pickaxe-copper"), Tool = EnumTool.Pickaxe, ToolTier = 2 };
        public readonly ClientPlayer Player = new();
        public readonly TreeAttribute Config = new();
        /// <summary>The last blocks and colours highlighted in each slot.</summary>
        public readonly Dictionary<int, (List<BlockPos> Blocks, List<int> Colors)> Highlights = [];
        private readonly Dictionary<(int, int, int, int), Block> changes = [];

        public ClientWorld()
        {
            Air = Register(new() { Code = new("game:air"), BlockMaterial = EnumBlockMaterial.Air, Name = "Air" }, false);
            Granite = Register(Rock("granite", "Granite"), true);
            Andesite = Register(Rock("andesite", "Andesite"), true);
            Soil = Register(new() { Code = new("game:soil-medium-none"), BlockMaterial = EnumBlockMaterial.Soil, Name = "Medium fertility soil" }, true);
            Chest = Register(new() { Code = new("game:chest-east"), EntityClass = "GenericTypedContainer", BlockMaterial = EnumBlockMaterial.Wood, Name = "Chest" }, false);
            Player.Entity.Pos = new EntityPos { X = 512.5, Y = Surface + 1, Z = 512.5 };
            // The game's default: blocks such as gravel fall, cave-ins stay off.
            Config.SetBool("allowFallingBlocks", true);
        }

        private static Block Rock(string kind, string name)
        {
            var rock = new Block { Code = new("game:rock-" + kind), BlockMaterial = EnumBlockMaterial.Stone, RequiredMiningTier = 1, Name = name };
            rock.BlockBehaviors = [new BlockBehaviorBreakIfFloating(rock)];
            return rock;
        }

        private Block Register(Block block, bool solid)
        {
            block.Id = Blocks.Count;
            Array.Fill(block.SideSolid, solid);
            Blocks.Add(block);
            return block;
        }

        public IBlockAccessor BlockAccessor => this;

        private Block Terrain(int x, int y, int z, int layer)
        {
            if (layer == BlockLayersAccess.Fluid || y > Surface || y < 0) return Air;
            if (x == 509 && z == 512 && y == Surface) return Chest;
            if (x is >= 514 and < 518 && z is >= 506 and < 510 && y == Surface) return Soil;
            return y >= Surface - 3 ? Granite : Andesite;
        }

        private Block At(int x, int internalY, int z, int layer) =>
            changes.TryGetValue((x, internalY, z, layer), out var block) ? block
            : internalY >= BlockPos.DimensionBoundary ? Air : Terrain(x, internalY, z, layer);

        public void SetBlock(Block block, BlockPos pos, int layer = BlockLayersAccess.SolidBlocks) =>
            changes[(pos.X, pos.InternalY, pos.Z, layer)] = block;

        public bool IsValidPos(BlockPos pos) =>
            pos.X is >= 0 and < MapSizeX && pos.Y is >= 0 and < MapSizeY && pos.Z is >= 0 and < MapSizeZ;

        public WorldChunk GetChunkAtBlockPos(BlockPos pos) =>
            pos.dimension == 0 && pos.X >= LoadedMin.X && pos.X < LoadedMax.X && pos.Y >= LoadedMin.Y && pos.Y < LoadedMax.Y
            && pos.Z >= LoadedMin.Z && pos.Z < LoadedMax.Z ? new(pos.X / 32, pos.InternalY / 32, pos.Z / 32) : null;

        public Block GetBlock(BlockPos pos, int layer) => At(pos.X, pos.InternalY, pos.Z, layer);

        public bool IsSideSolid(int x, int internalY, int z, BlockFacing facing) =>
            At(x, internalY, z, BlockLayersAccess.SolidBlocks).SideSolid[facing.Index];

        /// <summary>
        /// The highlight is only recorded, as copies of both lists, and nothing is drawn. The game
        /// draws the highlighted blocks in the player's view.
        /// </summary>
        public void HighlightBlocks(ClientPlayer player, int slotId, List<BlockPos> blocks, List<int> colors) =>
            Highlights[slotId] = ([.. blocks], [.. colors]);

        /// <summary>
        /// Walks the voxels from <paramref name="from"/> to <paramref name="to"/> and selects the first
        /// block with a solid-layer block in it, or an entity the filter accepts if that is nearer.
        /// </summary>
        public void RayTraceForSelection(Vec3d from, Vec3d to, ref BlockSelection blockSelection, ref EntitySelection entitySelection,
            BlockFilter bfilter = null, EntityFilter efilter = null)
        {
            blockSelection = null; entitySelection = null;
            double[] start = [from.X, from.Y, from.Z], delta = [to.X - from.X, to.Y - from.Y, to.Z - from.Z];
            int[] cell = [.. start.Select(v => (int)Math.Floor(v))], step = [.. delta.Select(d => Math.Sign(d))];
            // The ray parameter at which the next boundary on each axis is crossed, and the step
            // between boundaries, both in fractions of the whole segment.
            double[] next = new double[3], each = new double[3];
            for (int a = 0; a < 3; a++)
            {
                each[a] = step[a] == 0 ? double.PositiveInfinity : Math.Abs(1 / delta[a]);
                next[a] = step[a] == 0 ? double.PositiveInfinity : (step[a] > 0 ? cell[a] + 1 - start[a] : start[a] - cell[a]) * each[a];
            }
            double t = 0; int axis = -1;
            while (t <= 1)
            {
                var pos = new BlockPos(cell[0], cell[1], cell[2]);
                var block = GetBlock(pos, BlockLayersAccess.SolidBlocks);
                // Any block other than air counts as a full cube here, whereas the game tests each
                // block's selection boxes, so partial blocks are hit where the game would miss
                // them.
                if (block.Id != 0 && (bfilter is null || bfilter(pos, block)))
                {
                    var face = axis < 0 ? null : BlockFacing.FromNormal(new(axis == 0 ? -step[0] : 0, axis == 1 ? -step[1] : 0, axis == 2 ? -step[2] : 0));
                    blockSelection = new() { Position = pos, Face = face, HitPosition = new(from.X + delta[0] * t - cell[0], from.Y + delta[1] * t - cell[1], from.Z + delta[2] * t - cell[2]) };
                    break;
                }
                axis = next[0] <= next[1] && next[0] <= next[2] ? 0 : next[1] <= next[2] ? 1 : 2;
                t = next[axis]; next[axis] += each[axis]; cell[axis] += step[axis];
            }
            var hit = blockSelection is null ? 1 : t;
            // Only the player's own entity is tested in this stub. The game tests the entities
            // loaded in the world.
            foreach (var entity in new Entity[] { Player.Entity })
                if ((efilter is null || efilter(entity)) && Hits(entity, start, delta) is { } at && at <= hit)
                {
                    entitySelection = new() { Entity = entity }; blockSelection = null; hit = at;
                }
        }

        /// <summary>Where along the segment it enters the entity's collision box, or null.</summary>
        private static double? Hits(Entity entity, double[] start, double[] delta)
        {
            var box = entity.CollisionBox;
            double[] min = [entity.Pos.X + box.X1, entity.Pos.Y + box.Y1, entity.Pos.Z + box.Z1], max = [entity.Pos.X + box.X2, entity.Pos.Y + box.Y2, entity.Pos.Z + box.Z2];
            double enter = 0, leave = 1;
            for (int a = 0; a < 3; a++)
            {
                if (delta[a] == 0) { if (start[a] < min[a] || start[a] > max[a]) return null; continue; }
                double t1 = (min[a] - start[a]) / delta[a], t2 = (max[a] - start[a]) / delta[a];
                enter = Math.Max(enter, Math.Min(t1, t2)); leave = Math.Min(leave, Math.Max(t1, t2));
            }
            return enter <= leave ? enter : null;
        }
    }
}
