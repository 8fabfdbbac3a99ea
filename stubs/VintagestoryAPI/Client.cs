// A stand-in for the game's client API (chat, logger, events, hotkeys, chat commands, mod config,
// renderer), written from what the mod calls; the game itself is not available here.
using Newtonsoft.Json;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client;

public delegate bool ActionConsumable();
public delegate bool ActionConsumable<T>(T t);
public enum GlKeys { F9 }
public enum HotkeyType { GUIOrOtherControls }
public enum EnumRenderStage { Opaque, OIT, AfterOIT }
public enum EnumDrawMode { Triangles, Lines }

public interface ICoreClientAPI : ICoreAPICommon
{
    ClientWorld World { get; }
    ClientEventAPI Event { get; }
    InputAPI Input { get; }
    ChatCommandApi ChatCommands { get; }
    Logger Logger { get; }
    RenderAPI Render { get; }
    ShaderAPI Shader { get; }
    GuiAPI Gui { get; }
    void ShowChatMessage(string message);
}

/// <summary>The client as the game hands it to a mod, with the host's side of it: the chat lines
/// shown, the open dialogs, and the folder that holds ModConfig.</summary>
public class ClientCoreAPI : ICoreClientAPI
{
    public ClientWorld World { get; } = new();
    public ClientEventAPI Event { get; } = new();
    public InputAPI Input { get; } = new();
    public ChatCommandApi ChatCommands { get; } = new();
    public Logger Logger { get; } = new();
    public RenderAPI Render { get; }
    public ShaderAPI Shader { get; }
    public GuiAPI Gui { get; } = new();
    public readonly List<string> ChatLines = [];
    public readonly List<GuiDialog> OpenedGuis = [];
    public readonly string DataPath;

    public ClientCoreAPI(string dataPath)
    {
        DataPath = dataPath;
        Render = new(this);
        Shader = new(Render);
    }

    public void ShowChatMessage(string message) => ChatLines.Add(message);

    private string ConfigFile(string filename) => Path.Combine(DataPath, "ModConfig", filename);

    public T LoadModConfig<T>(string filename)
    {
        var file = ConfigFile(filename);
        return File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) : default;
    }

    public void StoreModConfig<T>(T config, string filename)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile(filename)));
        File.WriteAllText(ConfigFile(filename), JsonConvert.SerializeObject(config, Formatting.Indented));
    }
}

/// <summary>Events, game ticks, main-thread tasks and renderers; the host drives them.</summary>
public class ClientEventAPI
{
    public const int TickMilliseconds = 300;
    public event Action LevelFinalize;
    public event Action LeaveWorld;
    private readonly Dictionary<long, (Action<float> Handler, int Interval, long Next)> listeners = [];
    private readonly Queue<Action> tasks = new();
    private readonly List<IRenderer> renderers = [];
    private long nextListener, elapsed;
    private DateTime lastTick = DateTime.UtcNow;

    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
    {
        listeners[++nextListener] = (onGameTick, millisecondInterval, elapsed + millisecondInterval);
        return nextListener;
    }
    public void UnregisterGameTickListener(long listenerId) => listeners.Remove(listenerId);
    /// <summary>
    /// The code argument is ignored, and queued tasks run only when the host calls Tick or
    /// RunMainThreadTasks. In the game, they run on the client's main thread without any such call.
    /// </summary>
    public void EnqueueMainThreadTask(Action action, string code) { lock (tasks) tasks.Enqueue(action); }
    /// <summary>
    /// The stage and profiling name are ignored. Render calls every renderer once per frame with
    /// AfterOIT, unlike the game, which calls a renderer only in the stage it was registered for.
    /// </summary>
    public void RegisterRenderer(IRenderer renderer, EnumRenderStage stage, string profilingName) => renderers.Add(renderer);
    /// <summary>
    /// The stage is ignored here, so the renderer is removed outright. In the game, only its
    /// registration for that stage is removed.
    /// </summary>
    public void UnregisterRenderer(IRenderer renderer, EnumRenderStage stage) => renderers.Remove(renderer);

    public void TriggerLevelFinalize() => LevelFinalize?.Invoke();
    public void TriggerLeaveWorld() => LeaveWorld?.Invoke();

    /// <summary>One game tick: waits until a tick's real time has passed since the last one, runs the
    /// listeners that are due, then the queued main-thread tasks.</summary>
    public void Tick()
    {
        var wait = lastTick.AddMilliseconds(TickMilliseconds) - DateTime.UtcNow;
        if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        lastTick = DateTime.UtcNow;
        elapsed += TickMilliseconds;
        foreach (var (id, (handler, interval, next)) in listeners.ToArray())
            if (next <= elapsed && listeners.ContainsKey(id))
            {
                listeners[id] = (handler, interval, elapsed + interval);
                handler(TickMilliseconds / 1000f);
            }
        RunMainThreadTasks();
    }

    public void RunMainThreadTasks()
    {
        while (true)
        {
            Action task;
            lock (tasks) if (!tasks.TryDequeue(out task)) return;
            task();
        }
    }

    /// <summary>One frame: every registered renderer, in render order.</summary>
    public void Render(float deltaTime)
    {
        foreach (var renderer in renderers.OrderBy(r => r.RenderOrder).ToArray()) renderer.OnRenderFrame(deltaTime, EnumRenderStage.AfterOIT);
    }
}

public class KeyCombination
{
    public GlKeys KeyCode;
    public bool Shift, Ctrl, Alt;
}

public class InputAPI
{
    public readonly Dictionary<string, (string Name, KeyCombination Keys, ActionConsumable<KeyCombination> Handler)> HotKeys = [];

    public void RegisterHotKey(string code, string name, GlKeys key, HotkeyType type, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false) =>
        HotKeys[code] = (name, new() { KeyCode = key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed }, null);

    public void SetHotKeyHandler(string code, ActionConsumable<KeyCombination> handler) => HotKeys[code] = HotKeys[code] with { Handler = handler };

    /// <summary>A key press: runs the handler of the hotkey with exactly these keys.</summary>
    public bool Press(GlKeys key, bool shift = false, bool ctrl = false, bool alt = false)
    {
        foreach (var (_, keys, handler) in HotKeys.Values)
            if (keys.KeyCode == key && keys.Shift == shift && keys.Ctrl == ctrl && keys.Alt == alt && handler is not null) return handler(keys);
        return false;
    }
}

public class GuiAPI
{
    public TextDrawUtil Text { get; } = new();
}

public interface IRenderer : IDisposable
{
    double RenderOrder { get; }
    int RenderRange { get; }
    void OnRenderFrame(float deltaTime, EnumRenderStage stage);
}

public interface IShaderProgram
{
    void Use();
    void Stop();
    void UniformMatrix(string uniformName, float[] matrix);
}

/// <summary>A shader program that keeps the matrices it is handed, for <see cref="RenderAPI.RenderMesh"/>.</summary>
public class ShaderProgram : IShaderProgram
{
    private readonly RenderAPI render;
    public readonly Dictionary<string, float[]> Matrices = [];
    public ShaderProgram(RenderAPI render) { this.render = render; }
    public void Use() => render.CurrentActiveShader = this;
    public void Stop() { if (render.CurrentActiveShader == this) render.CurrentActiveShader = null; }
    public void UniformMatrix(string uniformName, float[] matrix) => Matrices[uniformName] = [.. matrix];
}

public class ShaderAPI
{
    private readonly Dictionary<int, ShaderProgram> programs = [];
    private readonly RenderAPI render;
    public ShaderAPI(RenderAPI render) { this.render = render; }
    public IShaderProgram GetProgram(int id) => programs.TryGetValue(id, out var program) ? program : programs[id] = new(render);
}

public class MeshData
{
    public float[] xyz;
    public byte[] Rgba;
    public int[] Indices;
    public int VerticesCount, IndicesCount;
    public EnumDrawMode mode;

    /// <summary>
    /// Only positions, colours (when withRgba is set) and indices are allocated. The normals, UV
    /// and flags arguments are ignored, unlike the game's MeshData, which allocates those arrays
    /// when asked.
    /// </summary>
    public MeshData(int capacityVertices, int capacityIndices, bool withNormals, bool withUv, bool withRgba, bool withFlags)
    {
        xyz = new float[capacityVertices * 3];
        Rgba = new byte[withRgba ? capacityVertices * 4 : 0];
        Indices = new int[capacityIndices];
    }

    public void SetMode(EnumDrawMode drawMode) => mode = drawMode;

    public void AddVertexSkipTex(float x, float y, float z, int color)
    {
        if (VerticesCount * 3 >= xyz.Length) { Array.Resize(ref xyz, xyz.Length * 2 + 3); Array.Resize(ref Rgba, Rgba.Length * 2 + 4); }
        xyz[VerticesCount * 3] = x; xyz[VerticesCount * 3 + 1] = y; xyz[VerticesCount * 3 + 2] = z;
        BitConverter.GetBytes(color).CopyTo(Rgba, VerticesCount * 4);
        VerticesCount++;
    }

    public void AddIndex(int index)
    {
        if (IndicesCount >= Indices.Length) Array.Resize(ref Indices, Indices.Length * 2 + 1);
        Indices[IndicesCount++] = index;
    }
}

/// <summary>An uploaded mesh: it holds the mesh's data until disposed.</summary>
public class MeshRef : IDisposable
{
    public MeshData Data { get; private set; }
    public bool Disposed => Data is null;
    public MeshRef(MeshData data) { Data = data; }
    public void Dispose() => Data = null;
}

/// <summary>The renderer: a fixed perspective, a camera at the player's eye looking at the aimed
/// block, and meshes drawn as lines with GL from the active shader's matrices.</summary>
public class RenderAPI
{
    private readonly ClientCoreAPI api;
    public int FrameWidth = 1280, FrameHeight = 720;
    public IShaderProgram CurrentActiveShader { get; set; }
    public readonly List<MeshRef> Uploaded = [];
    public RenderAPI(ClientCoreAPI api) { this.api = api; }

    /// <summary>
    /// Nothing reaches the GPU here. The returned ref only keeps the MeshData, which RenderMesh
    /// reads back on every draw, whereas the game uploads the mesh to GPU buffers.
    /// </summary>
    public MeshRef UploadMesh(MeshData data)
    {
        var mesh = new MeshRef(data);
        Uploaded.Add(mesh);
        return mesh;
    }

    public float[] CurrentProjectionMatrix
    {
        get
        {
            // 70 degrees of vertical field of view, from 0.05 to 1000 blocks away.
            float f = 1 / MathF.Tan(35 * MathF.PI / 180), near = 0.05f, far = 1000;
            return [f * FrameHeight / FrameWidth, 0, 0, 0, 0, f, 0, 0, 0, 0, (far + near) / (near - far), -1, 0, 0, 2 * far * near / (near - far), 0];
        }
    }

    /// <summary>The view from the eye with the camera at the origin: toward the aimed block's centre,
    /// or straight down when none is aimed.</summary>
    public float[] CameraMatrixOriginf
    {
        get
        {
            var eye = api.World.Player.Entity.CameraPos;
            var aimed = api.World.Player.CurrentBlockSelection?.Position;
            var forward = aimed is null ? new[] { 0.0, -1, 0 } : [aimed.X + 0.5 - eye.X, aimed.Y + 0.5 - eye.Y, aimed.Z + 0.5 - eye.Z];
            var f = Normalize(forward);
            var up = Math.Abs(f[1]) > 0.99 ? new[] { 0.0, 0, -1 } : [0.0, 1, 0];
            var s = Normalize(Cross(f, up));
            var u = Cross(s, f);
            return [(float)s[0], (float)u[0], (float)-f[0], 0, (float)s[1], (float)u[1], (float)-f[1], 0, (float)s[2], (float)u[2], (float)-f[2], 0, 0, 0, 0, 1];
        }
    }

    private static double[] Cross(double[] a, double[] b) => [a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]];
    private static double[] Normalize(double[] v) { var l = Math.Sqrt(v.Sum(x => x * x)); return [.. v.Select(x => x / l)]; }

    /// <summary>Draws the mesh's lines in its colours with the active shader's matrices; needs a
    /// current GL context.</summary>
    public void RenderMesh(MeshRef mesh)
    {
        var shader = CurrentActiveShader as ShaderProgram ?? throw new InvalidOperationException("No active shader");
        var data = mesh.Data ?? throw new ObjectDisposedException(nameof(MeshRef));
        GL.MatrixMode(MatrixMode.Projection); GL.PushMatrix(); GL.LoadMatrix(shader.Matrices["projectionMatrix"]);
        GL.MatrixMode(MatrixMode.Modelview); GL.PushMatrix(); GL.LoadMatrix(shader.Matrices["modelViewMatrix"]);
        GL.Begin(data.mode == EnumDrawMode.Lines ? PrimitiveType.Lines : PrimitiveType.Triangles);
        for (int i = 0; i < data.IndicesCount; i++)
        {
            int v = data.Indices[i];
            GL.Color4(data.Rgba[v * 4], data.Rgba[v * 4 + 1], data.Rgba[v * 4 + 2], data.Rgba[v * 4 + 3]);
            GL.Vertex3(data.xyz[v * 3], data.xyz[v * 3 + 1], data.xyz[v * 3 + 2]);
        }
        GL.End();
        GL.PopMatrix(); GL.MatrixMode(MatrixMode.Projection); GL.PopMatrix(); GL.MatrixMode(MatrixMode.Modelview);
    }
}
