// The start: does the game's part and no more. It builds the stand-in client and world, loads the
// mod as the game would, then reads one command a line and prints what the mod shows.
using OpenTK;
using OpenTK.Graphics.OpenGL;
using QuarryGuide;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

// The first command-line argument, where one is given, replaces the current directory as the path
// handed to the client API.
var api = new ClientCoreAPI(args.Length > 0 ? args[0] : Environment.CurrentDirectory);
var world = api.World;
Lang.LoadAssets(Path.Combine(AppContext.BaseDirectory, "assets"));
// The assignments inside the call set the frame size that the API reports and give the window the
// same size, so layout, rendering and the pixel read-back below all use 960 by 540.
using var window = new GameWindow(api.Render.FrameWidth = 960, api.Render.FrameHeight = 540) { Title = "Quarry Guide", Visible = true };
window.MakeCurrent();
var mod = new QuarryGuideSystem();
// A mod that declines the client side ends the program before any command is read.
if (!mod.ShouldLoad(EnumAppSide.Client)) return;
mod.StartClientSide(api);
// Level finalize fires only after StartClientSide, so handlers the mod registers there receive it.
api.Event.TriggerLevelFinalize();

var colours = new Dictionary<int, string> { [0xDFB04D] = "blue", [0x89E053] = "green", [0x39AFFF] = "orange" };
// Only the low 24 bits are looked up, and the top byte is printed as alpha: 0x80DFB04D gives
// "blue/128", and a colour not in the table prints as its hex code, such as "#123456/255".
string Colour(int c) => $"{colours.GetValueOrDefault(c & 0xFFFFFF, $"#{c & 0xFFFFFF:x6}")}/{(c >> 24) & 255}";
// Each *Shown value holds what was last printed, so Print writes a line only when it changes.
// chatShown counts the chat lines already echoed.
int chatShown = 0; string hudShown = null, marksShown = "", outlineShown = null, frameShown = null;
string[] dialogShown = null;
var pixels = new byte[api.Render.FrameWidth * api.Render.FrameHeight * 4];
// The open dialog is the first opened GUI that is not a HUD element; it is null when only HUDs are
// open.
GuiComposer Dialog() => api.OpenedGuis.FirstOrDefault(g => g is not HudElement)?.SingleComposer;

void Print(string line, ref string shown) { if (line != shown) Console.WriteLine(shown = line); }
void Report()
{
    foreach (var line in api.ChatLines.Skip(chatShown)) Console.WriteLine("chat: " + line);
    chatShown = api.ChatLines.Count;
    // The HUD's dynamic text keyed "guide" is flattened to one line, with " | " between its lines.
    var hud = api.OpenedGuis.OfType<HudElement>().FirstOrDefault()?.SingleComposer?.GetDynamicText("guide")?.Text;
    Print("hud: " + (hud?.Replace("\n", " | ") ?? "(hidden)"), ref hudShown);
    // All highlight colours, across every highlight, are counted by their printed colour, giving
    // for example "12 blue/128, 3 green/255".
    var marks = world.Highlights.Values.SelectMany(h => h.Colors).GroupBy(Colour).Select(g => $"{g.Count()} {g.Key}");
    Print("highlights: " + (marks.Any() ? string.Join(", ", marks) : "none"), ref marksShown);
    // Elements with neither text nor key are skipped. Each other element becomes a line naming the
    // command and key that would work it, so the output can be replayed as input.
    string[] dialog = Dialog()?.Elements.Where(e => e.Text is not null || e.Key is not null).Select(e => e switch
    {
        GuiElementDropDown d => $"  select {d.Key} = {d.Values[d.SelectedIndex]} of {string.Join(", ", d.Values.Zip(d.Names, (v, n) => v == n ? v : $"{v} ({n})"))}",
        GuiElementSwitch s => $"  switch {s.Key} {(s.On ? "on" : "off")}",
        GuiElementTextButton b => $"  click {b.Key}: {b.Text}{(b.Enabled ? "" : " (disabled)")}",
        _ => $"  {e.Kind}: {e.Text}"
    }).ToArray();
    // An opened dialog is listed whole, then only the lines that change.
    if (dialog is not null && dialogShown is null) Console.WriteLine("dialog opened:");
    else if (dialog is null && dialogShown is not null) Console.WriteLine("dialog closed");
    // Except is a set difference. While the dialog stays open, only lines not shown last time are
    // printed, and repeated lines print once. When dialogShown is null, every line prints.
    foreach (var line in dialog?.Except(dialogShown ?? []) ?? []) Console.WriteLine(line);
    dialogShown = dialog;
    var mesh = api.Render.Uploaded.LastOrDefault(m => !m.Disposed)?.Data;
    // Two indices are counted per edge, so 24 indices report 12 edges.
    if (mesh is not null) Print($"outline: {mesh.IndicesCount / 2} edges uploaded", ref outlineShown);
}

void Frame()
{
    GL.Viewport(0, 0, api.Render.FrameWidth, api.Render.FrameHeight);
    GL.ClearColor(0.1f, 0.1f, 0.12f, 1);
    GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
    api.Event.Render(1 / 60f);
    // The pixels are read before SwapBuffers, from the frame just rendered.
    GL.ReadPixels(0, 0, api.Render.FrameWidth, api.Render.FrameHeight, PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
    int lit = 0;
    // Only the red byte of each RGBA pixel is tested. The clear colour's red of 0.1 is about 26 of
    // 255, so the background never counts as lit.
    for (int i = 0; i < pixels.Length; i += 4) if (pixels[i] > 100) lit++;
    Print(lit == 0 ? "frame: no outline drawn" : $"frame: outline drawn ({lit} pixels)", ref frameShown);
    window.SwapBuffers();
    window.ProcessEvents();
}

// The starting state is reported and drawn once before any input is read.
Report(); Frame();
string input;
while ((input = Console.ReadLine()) != null)
{
    var words = input.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with '#' are skipped, so command scripts can carry notes.
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    BlockPos Pos(int from) => new(int.Parse(words[from]), int.Parse(words[from + 1]), int.Parse(words[from + 2]));
    var player = world.Player;
    // The second word names a control in the open dialog. It is null when no dialog is open or no
    // element has that key.
    var control = words.Length > 1 ? Dialog()?.Elements.FirstOrDefault(e => e.Key == words[1]) : null;
    switch (words[0])
    {
        // Lines starting with '.' run as chat commands. A failure's message is printed as chat,
        // while success output appears through Report.
        case var chat when chat.StartsWith('.'):
            var result = api.ChatCommands.Execute(input.Trim());
            if (!result.Succeeded) Console.WriteLine("chat: " + result.StatusMessage);
            break;
        case "key":
            var keys = words[1].ToLowerInvariant().Split('+');
            // "key shift+ctrl+f" parses the last part, "f", as the key, ignoring case, and sets
            // each modifier that is named.
            api.Input.Press(Enum.Parse<GlKeys>(keys[^1], true), keys.Contains("shift"), keys.Contains("ctrl"), keys.Contains("alt"));
            break;
        case "aim":
            // Form "aim x y z face", where the face code is the fifth word; "aim none" clears the
            // selection.
            player.CurrentBlockSelection = words[1] == "none" ? null : new() { Position = Pos(1), Face = BlockFacing.FromCode(words[4]) };
            break;
        case "at": (player.Entity.Pos.X, player.Entity.Pos.Y, player.Entity.Pos.Z) = (double.Parse(words[1]), double.Parse(words[2]), double.Parse(words[3])); break;
        case "dim": player.Entity.Pos.Dimension = int.Parse(words[1]); break;
        case "break": world.SetBlock(world.Air, Pos(1)); break;
        case "hold": player.InventoryManager.ActiveHotbarSlot.Itemstack = words[1] == "pickaxe" ? new(world.Pickaxe) : null; break;
        // "tick 5" runs five ticks and reports after each one; with no count, it runs one.
        case "tick": for (int i = words.Length > 1 ? int.Parse(words[1]) : 1; i > 0; i--) { api.Event.Tick(); Report(); } break;
        case "config":
            // A value that parses as true or false is stored as a bool, and any other value as a
            // string.
            if (bool.TryParse(words[2], out var flag)) world.Config.SetBool(words[1], flag); else world.Config.SetString(words[1], words[2]);
            break;
        // When the key names no control of the matching type, the when clause fails and the line
        // falls to "unknown command".
        case "select" when control is GuiElementDropDown dropDown: if (!dropDown.Select(words[2])) Console.WriteLine("no such choice"); break;
        case "switch" when control is GuiElementSwitch toggle: toggle.Toggle(words[2] == "on"); break;
        case "click" when control is GuiElementTextButton button: if (!button.Click()) Console.WriteLine("that button is disabled"); break;
        case "marks":
            foreach (var (cells, colors) in world.Highlights.Values)
                for (int i = 0; i < cells.Count; i++) Console.WriteLine($"mark {cells[i]} {Colour(colors[i])}");
            break;
        case "leave": api.Event.TriggerLeaveWorld(); break;
        // quit returns from the top-level program here, so the Dispose after the loop does not run
        // a second time.
        case "quit": mod.Dispose(); return;
        default: Console.WriteLine("unknown command: " + input); break;
    }
    // Tasks the mod queued for the main thread run after every command and before the report, so
    // their effects show at once.
    api.Event.RunMainThreadTasks();
    Report();
    Frame();
}
// End of input also disposes the mod.
mod.Dispose();
