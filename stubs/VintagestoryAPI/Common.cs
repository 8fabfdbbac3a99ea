// A stand-in for the game's API (mod systems, blocks, items, entities, strings, chat commands),
// written from what the mod calls; the game itself is not available here.
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server, Client }
    public enum EnumBlockMaterial { Air, Stone, Soil, Gravel, Wood, Liquid }
    public enum EnumTool { Pickaxe, Shovel, Axe }

    public abstract class ModSystem
    {
        public virtual bool ShouldLoad(EnumAppSide side) => true;
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface ICoreAPICommon
    {
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T config, string filename);
    }

    public class AssetLocation
    {
        public string Domain { get; }
        public string Path { get; }
        public AssetLocation(string code)
        {
            int colon = code.IndexOf(':');
            Domain = colon < 0 ? "game" : code[..colon];
            Path = code[(colon + 1)..];
        }
        public override string ToString() => Domain + ":" + Path;
    }

    public class CollectibleObject
    {
        public int Id;
        public AssetLocation Code;
        public EnumTool? Tool;
        public int ToolTier;
        public EnumTool? GetTool(ItemSlot slot) => Tool;
        public int GetToolTier(ItemSlot slot) => ToolTier;
    }

    public class BlockBehavior
    {
        public Block block;
        public BlockBehavior(Block block) { this.block = block; }
    }

    public class Block : CollectibleObject
    {
        public string EntityClass;
        public EnumBlockMaterial BlockMaterial;
        public int RequiredMiningTier;
        public BlockBehavior[] BlockBehaviors = [];
        /// <summary>Which faces are solid, by <see cref="BlockFacing.Index"/>.</summary>
        public bool[] SideSolid = new bool[6];
        /// <summary>The block's name as the game's language file gives it.</summary>
        public string Name;

        public bool HasBehavior<T>() where T : BlockBehavior => BlockBehaviors.Any(b => b is T);
        /// <summary>
        /// Both arguments are ignored here, and the name set on the block, else its code, is
        /// returned. The game's method works out the name of the block placed at that position.
        /// </summary>
        public string GetPlacedBlockName(ClientWorld world, BlockPos pos) => Name ?? Code?.ToString() ?? "";
    }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public ItemStack(CollectibleObject collectible) { Collectible = collectible; }
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;
    }

    public static class BlockLayersAccess
    {
        public const int SolidBlocks = 1, Fluid = 2;
    }

    public interface IBlockAccessor
    {
        bool IsValidPos(BlockPos pos);
        WorldChunk GetChunkAtBlockPos(BlockPos pos);
        Block GetBlock(BlockPos pos, int layer);
        bool IsSideSolid(int x, int internalY, int z, BlockFacing facing);
    }

    /// <summary>A loaded chunk of 32 blocks each way, by chunk coordinates.</summary>
    public record WorldChunk(int X, int Y, int Z);

    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face;
        public Vec3d HitPosition;
        public BlockSelection Clone() => new() { Position = Position?.Copy(), Face = Face, HitPosition = HitPosition };
    }

    public class EntitySelection
    {
        public Entity Entity;
    }

    public class EntityPlayer : Entity
    {
        public EntityPlayer() { LocalEyePos = new(0, 1.7, 0); CollisionBox = new(-0.3f, 0, -0.3f, 0.3f, 1.85f, 0.3f); }
        /// <summary>Where the camera is: at the player's eye.</summary>
        public Vec3d CameraPos => Pos.XYZ.AddCopy(LocalEyePos);
    }

    public class Logger
    {
        public void Warning(string format, params object[] args) => Log("Warning", format, args);
        public void Error(string format, params object[] args) => Log("Error", format, args);
        private void Log(string level, string format, object[] args)
        {
            Console.Error.WriteLine($"[{level}] {string.Format(format, args)}");
        }
    }

    public class TextCommandResult
    {
        public bool Succeeded;
        public string StatusMessage;
        public static TextCommandResult Success(string message = "") => new() { Succeeded = true, StatusMessage = message };
        public static TextCommandResult Error(string message) => new() { StatusMessage = message };
    }

    public class TextCommandCallingArgs
    {
        public object[] Parsers;
        public object this[int index] => Parsers[index];
    }

    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    /// <summary>A word argument: the next word of the typed line, or null where it is optional and missing.</summary>
    public class WordArgParser
    {
        public readonly string Name;
        public readonly bool IsMandatory;
        public WordArgParser(string name, bool isMandatory) { Name = name; IsMandatory = isMandatory; }
        public object Parse(Queue<string> words) => words.Count > 0 ? words.Dequeue()
            : IsMandatory ? throw new ArgumentException("Missing argument: " + Name) : null;
    }

    public class CommandArgumentParsers
    {
        public WordArgParser OptionalWord(string argName) => new(argName, false);
    }

    public class ChatCommand
    {
        public readonly string Name;
        public string Description;
        public WordArgParser[] Arguments = [];
        public OnCommandDelegate Handler;
        public ChatCommand(string name) { Name = name; }
        public ChatCommand WithDescription(string description) { Description = description; return this; }
        public ChatCommand WithArgs(params WordArgParser[] parsers) { Arguments = parsers; return this; }
        public ChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }
    }

    public class ChatCommandApi
    {
        private readonly Dictionary<string, ChatCommand> commands = new(StringComparer.OrdinalIgnoreCase);
        public CommandArgumentParsers Parsers { get; } = new();
        public ChatCommand Create(string name) => commands[name] = new ChatCommand(name);

        /// <summary>Runs a typed line such as ".name word" through its command's handler.</summary>
        public TextCommandResult Execute(string line)
        {
            var words = new Queue<string>(line.TrimStart('.').Split(' ', StringSplitOptions.RemoveEmptyEntries));
            if (words.Count == 0 || !commands.TryGetValue(words.Dequeue(), out var command) || command.Handler is null)
                return TextCommandResult.Error("No such command");
            try { return command.Handler(new() { Parsers = [.. command.Arguments.Select(a => a.Parse(words))] }); }
            catch (ArgumentException e) { return TextCommandResult.Error(e.Message); }
        }
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public int Dimension;
        public Vec3d XYZ => new(X, Y, Z);
    }

    public class Entity
    {
        public long EntityId;
        public EntityPos Pos = new();
        public Vec3d LocalEyePos = new();
        public Cuboidf CollisionBox;
    }
}

namespace Vintagestory.API.Config
{
    /// <summary>The game version that the mod is written for.</summary>
    public static class GameVersion
    {
        public const string OverallVersion = "1.22.7";
    }

    public static class RuntimeEnv
    {
        public static float GUIScale = 1;
    }

    /// <summary>Strings of each loaded mod's assets/&lt;domain&gt;/lang/en.json, by "domain:key".</summary>
    public static class Lang
    {
        private static readonly Dictionary<string, string> entries = [];

        /// <summary>Loads the English strings of every domain in a mod's assets folder.</summary>
        public static void LoadAssets(string assetsFolder)
        {
            foreach (var domain in Directory.GetDirectories(assetsFolder))
            {
                var file = Path.Combine(domain, "lang", "en.json");
                if (!File.Exists(file)) continue;
                foreach (var (key, value) in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)))
                    entries[Path.GetFileName(domain) + ":" + key] = value;
            }
        }

        public static string Get(string key, params object[] args) =>
            entries.TryGetValue(key, out var value) ? string.Format(value, args) : key;
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>Marks a block that breaks when nothing holds it up.</summary>
    public class BlockBehaviorBreakIfFloating : Vintagestory.API.Common.BlockBehavior
    {
        public BlockBehaviorBreakIfFloating(Vintagestory.API.Common.Block block) : base(block) { }
    }
}
