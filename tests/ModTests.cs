/*
 * Exercises the client-side mod end to end through the Game harness. Each test builds a fresh Game
 * with its own temporary settings folder, then drives it with chat commands, F9 presses with
 * modifier keys, aims and ticks. It reads back the last chat line, the HUD text, the highlight
 * colours and the saved settings file. Replies are checked against localised strings from L, or
 * against Like patterns when the text carries arguments. Planning runs across ticks, so tests call
 * Settle after anything that starts or changes a plan and before reading the HUD.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using QuarryGuide.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Xunit;

namespace QuarryGuide.Tests;

/// <summary>Does the game's part as the example does: the stand-in client and world, the mod loaded
/// into them, typed commands and keys in, chat, HUD and highlights out.</summary>
internal sealed class Game : IDisposable
{
    /// <summary>
    /// Loads the language files once per test run from the output folder, so L yields real strings
    /// before any Game exists.
    /// </summary>
    static Game() => Lang.LoadAssets(Path.Combine(AppContext.BaseDirectory, "assets"));
    public readonly string Folder;
    public readonly ClientCoreAPI Api;
    public readonly QuarryGuideSystem Mod = new();

    /// <summary>Starts with the given settings file; by default the smallest preset, 7 x 7 x 4.</summary>
    public Game(string? settings = "{\"SizeIndex\": 0}", string? folder = null)
    {
        // An existing folder can be passed in so a second Game reads the settings file the first
        // one saved.
        Folder = folder ?? Directory.CreateTempSubdirectory("quarryguide").FullName;
        Api = new(Folder);
        // A null settings string writes nothing, so the mod starts from whatever file already sits
        // in the folder.
        if (settings is not null) Api.StoreModConfig(JsonConvert.DeserializeObject(settings), "quarryguide.json");
        Assert.True(Mod.ShouldLoad(EnumAppSide.Client));
        // The mod is started first and the level-finalise event fired after it, so handlers
        // registered during start-up receive that event.
        Mod.StartClientSide(Api);
        Api.Event.TriggerLevelFinalize();
    }

    public static string L(string key, params object[] args) => QuarryGuideSystem.L(key, args);
    /// <summary>Matches the string of a key with any arguments.</summary>
    internal static string Like(string key) => "^" + Regex.Escape(L(key, "\u0001", "\u0001", "\u0001")).Replace("\u0001", ".*") + "$";
    /// <summary>
    /// Null when nothing has been said yet.
    /// </summary>
    public string? Chat => Api.ChatLines.LastOrDefault();
    /// <summary>
    /// Null whenever no HUD is open, which the tests use to check that the guide is hidden or
    /// stopped.
    /// </summary>
    public string? Hud => Api.OpenedGuis.OfType<HudElement>().FirstOrDefault()?.SingleComposer.GetDynamicText("guide").Text;
    public string[] HudLines => Hud?.Split('\n') ?? [];
    /// <summary>
    /// Flattens the colours of every highlight slot; a count of zero means nothing is highlighted.
    /// </summary>
    public List<int> Colors => Api.World.Highlights.Values.SelectMany(h => h.Colors).ToList();
    public GuiComposer? Dialog => Api.OpenedGuis.FirstOrDefault(g => g is not HudElement)?.SingleComposer;
    /// <summary>
    /// Reads the file from disk on each access, so it reflects only what the mod has actually
    /// saved.
    /// </summary>
    public GuideSettings Saved => Api.LoadModConfig<GuideSettings>("quarryguide.json");

    /// <summary>
    /// Queued main-thread tasks run before the reply is read. Because it returns the last chat
    /// line, a command that prints nothing returns an older line.
    /// </summary>
    public string? Type(string line) { Api.ChatCommands.Execute(line); Api.Event.RunMainThreadTasks(); return Chat; }
    public string? Key(bool shift = false, bool ctrl = false, bool alt = false)
    {
        // Four bindings share F9. Judged by the tests, plain starts or extends a quarry, shift
        // toggles the guide, ctrl cycles the size and alt opens or closes the options dialog.
        Api.Input.Press(GlKeys.F9, shift, ctrl, alt);
        Api.Event.RunMainThreadTasks();
        return Chat;
    }
    public void Aim(int x, int y, int z, string face = "up") =>
        Api.World.Player.CurrentBlockSelection = new() { Position = new(x, y, z), Face = BlockFacing.FromCode(face) };
    /// <summary>
    /// A count of zero or less runs no ticks.
    /// </summary>
    public void Tick(int count = 1) { while (count-- > 0) Api.Event.Tick(); }
    /// <summary>Ticks until a requested plan is taken over, as the game's ticks go on.</summary>
    public void Settle()
    {
        // Always ticks at least once, then keeps ticking while the HUD still reads
        // calculating-area, up to 40 ticks. If planning takes longer, the loop gives up quietly
        // and the next assertion fails instead.
        for (int ticks = 0; ticks < 40 && (ticks == 0 || Regex.IsMatch(Hud ?? "", Like("calculating-area"))); ticks++) Tick();
    }

    /// <summary>Starts a quarry at the rock under the player's feet and lets it plan.</summary>
    public Game Planned()
    {
        // Uses the same rock position as the other tests, so area sizes such as 196 hold for every
        // planned game.
        Aim(512, 100, 512);
        Type(".quarryguide new");
        Settle();
        Assert.Matches(Like("started-target"), Chat);
        // Returns the same game so a test can write new Game().Planned().
        return this;
    }

    /// <summary>
    /// The mod is disposed before its folder goes. The Exists check matters because two games can
    /// share one folder, and whichever is disposed last finds it already deleted.
    /// </summary>
    public void Dispose() { Mod.Dispose(); if (Directory.Exists(Folder)) Directory.Delete(Folder, true); }
}

public class PlayerTests
{
    [Fact]
    public void InvalidSettingsAreNormalisedAndTheCycledSizeIsLoadedAtTheNextStart()
    {
        // Width, Method, Access and SizeIndex are all out of range here. Later assertions show
        // Method and Access falling back to Automatic and Connected.
        using var game = new Game("{\"Width\": 4, \"Method\": 9, \"Access\": 5, \"SizeIndex\": 7}");
        Assert.False(game.Mod.ShouldLoad(EnumAppSide.Server));
        // One hotkey per modifier combination used by Game.Key.
        Assert.Equal(4, game.Api.Input.HotKeys.Values.Count(h => h.Keys.KeyCode == GlKeys.F9));
        Assert.Equal(Game.L("size-next", "21 x 21 x 12"), game.Key(ctrl: true));
        // The saved width follows the chosen preset, so 21 replaces the invalid 4.
        Assert.Equal((21, 2, QuarryMethod.Automatic, AccessPolicy.Connected), (game.Saved.Width, game.Saved.SizeIndex, game.Saved.Method, game.Saved.Access));
        using var next = new Game(null, game.Folder);
        // The second game reads index 2 from the file, and the next size wraps back to the
        // smallest preset.
        Assert.Equal(Game.L("size-next", "7 x 7 x 4"), next.Type(".quarryguide size"));
    }

    [Fact]
    public void AnUnknownWordGetsHelpAndNothingToShowSaysSo()
    {
        using var game = new Game();
        Assert.Equal(Game.L("help"), game.Type(".quarryguide dig"));
        Assert.Equal(Game.L("no-area"), game.Key(shift: true));
        // A fresh game has no block selected, so starting needs an aim.
        Assert.Equal(Game.L("aim"), game.Type(".quarryguide new"));
    }

    [Fact]
    public void ANewQuarryAtTheAimedRockPlansThenGuidesEachTick()
    {
        using var game = new Game();
        game.Aim(512, 100, 512);
        game.Key();
        // The HUD shows the plan before it finishes: 7 x 7 x 4 gives 196 cells.
        Assert.Equal(Game.L("calculating-area", 196), game.Hud);
        game.Settle();
        Assert.Matches(Game.Like("started-target"), game.Chat);
        Assert.Contains("Granite", game.Chat);
        // The 196 cells survive planning unchanged.
        Assert.Equal(Game.L("area-status", 196, 16000), game.HudLines[2]);
        Assert.Matches(Game.Like("status-resource"), game.HudLines[0]);
        // Standing on the aimed block, the guide says to step off it.
        Assert.Equal(Game.L("footing"), game.HudLines[1]);
        Assert.Contains(ColorUtil.ColorFromRgba(255, 175, 57, 145), game.Colors);
        Assert.Contains(game.Colors, c => c == ColorUtil.ColorFromRgba(77, 176, 223, 65));
    }

    [Fact]
    public void GuidanceFollowsMinedBlocksAndAsksForAPickaxe()
    {
        using var game = new Game();
        // Moves the player off the default spot so the footing instruction no longer applies.
        game.Api.World.Player.Entity.Pos.X = game.Api.World.Player.Entity.Pos.Z = 520.5;
        game.Aim(520, 100, 520);
        game.Type(".quarryguide new");
        game.Settle();
        game.Api.World.Player.CurrentBlockSelection = null;
        game.Tick();
        Assert.Equal(Game.L("pickaxe"), game.HudLines[1]);
        game.Api.World.Player.InventoryManager.ActiveHotbarSlot.Itemstack = new(game.Api.World.Pickaxe);
        game.Tick();
        Assert.Matches(Game.Like("mine"), game.HudLines[1]);
        // Exactly one highlight slot is expected. The recommended cell is found by its colour.
        var (cells, colors) = game.Api.World.Highlights.Values.Single();
        var recommended = cells[colors.IndexOf(ColorUtil.ColorFromRgba(255, 175, 57, 145))];
        // Mining the recommended cell must drop it from the highlights and pass the colour on to
        // another cell.
        game.Api.World.SetBlock(game.Api.World.Air, recommended);
        game.Tick();
        (cells, colors) = game.Api.World.Highlights.Values.Single();
        Assert.DoesNotContain(recommended, cells);
        Assert.Contains(ColorUtil.ColorFromRgba(255, 175, 57, 145), colors);
    }

    [Fact]
    public void ExtendAtTheAimedFaceRefusesBadAimsAndUndoRestoresTheArea()
    {
        using var game = new Game().Planned();
        game.Api.World.Player.CurrentBlockSelection = null;
        // Without a selection, plain F9 tries to extend rather than start a new quarry.
        Assert.Equal(Game.L("extend-aim"), game.Key());
        game.Aim(530, 100, 530);
        // Aiming at 530, well outside the planned area, is refused as not connected.
        Assert.Equal(Game.L("extend-disconnected"), game.Key());
        game.Aim(512, 101, 512, "down");
        // The top face seen from above counts as the entrance and cannot be extended.
        Assert.Equal(Game.L("extend-entrance"), game.Type(".quarryguide extend"));
        game.Aim(516, 99, 512, "east");
        game.Key();
        game.Settle();
        // Extending from the east face grows the area from 196 to 252 cells.
        Assert.Equal(Game.L("area-status", 252, 16000), game.HudLines[2]);
        // A refused undo keeps its history.
        game.Api.World.Config.SetString("caveIns", "on");
        Assert.Equal(Game.L("caveins"), game.Type(".quarryguide undo"));
        game.Api.World.Config.SetString("caveIns", "off");
        game.Type(".quarryguide undo");
        game.Settle();
        Assert.Equal(Game.L("area-status", 196, 16000), game.HudLines[2]);
    }

    [Fact]
    public void ToggleHidesAndShowsTheGuideAndStopHidesIt()
    {
        using var game = new Game().Planned();
        game.Key(shift: true);
        // Hiding clears both the HUD and every highlight.
        Assert.Equal((null, 0), (game.Hud, game.Colors.Count));
        game.Key(shift: true);
        Assert.NotNull(game.Hud);
        Assert.NotEmpty(game.Colors);
        game.Type(".quarryguide stop");
        Assert.Equal((null, 0), (game.Hud, game.Colors.Count));
    }

    [Fact]
    public void AnotherDimensionCaveInsAndUnloadedCellsAreRefused()
    {
        using var game = new Game();
        game.Aim(512, 100, 512);
        game.Api.World.Player.Entity.Pos.Dimension = 1;
        Assert.Equal(Game.L("dimension"), game.Type(".quarryguide new"));
        game.Api.World.Player.Entity.Pos.Dimension = 0;
        game.Api.World.Config.SetString("caveIns", "on");
        Assert.Equal(Game.L("caveins"), game.Type(".quarryguide new"));
        game.Api.World.Config.SetString("caveIns", "off");
        game.Aim(482, 100, 512);
        // The position at 482 is refused as unloaded, while 512 loads.
        Assert.Equal(Game.L("unloaded"), game.Type(".quarryguide new"));
        // A guide that is running stops when the player leaves the dimension.
        game.Planned().Api.World.Player.Entity.Pos.Dimension = 1;
        game.Tick();
        Assert.Null(game.Hud);
    }

    [Fact]
    public void LeavingTheWorldClearsTheGuideAndIgnoresCommands()
    {
        using var game = new Game().Planned();
        game.Api.Event.TriggerLeaveWorld();
        Assert.Equal((null, 0), (game.Hud, game.Colors.Count));
        // Counting chat lines is needed here because Chat would still return an older line when
        // nothing new is said.
        var shown = game.Api.ChatLines.Count;
        game.Type(".quarryguide new");
        Assert.Equal(shown, game.Api.ChatLines.Count);
    }
}

public class OptionsDialogTests
{
    /// <summary>
    /// Fails with a clear message when alt-F9 opens no dialog, instead of a null reference later.
    /// </summary>
    private static GuiComposer Open(Game game)
    {
        game.Key(alt: true);
        return game.Dialog ?? throw new InvalidOperationException("The options dialog did not open.");
    }

    [Fact]
    public void ApplySavesTheSettingsAndReplansTheArea()
    {
        using var game = new Game().Planned();
        var dialog = Open(game);
        // Select returns whether the option exists, so a missing choice fails here.
        Assert.True(dialog.GetDropDown("width").Select("9"));
        Assert.True(dialog.GetDropDown("method").Select("Benches"));
        Assert.True(dialog.GetDropDown("access").Select("Manual"));
        // The access hint updates as soon as the selection changes, before Apply.
        Assert.Equal(Game.L("access-hint-Manual"), dialog.GetDynamicText("access-hint").Text);
        dialog.GetSwitch("boundary").Toggle(false);
        dialog.GetButton("apply").Click();
        game.Api.Event.RunMainThreadTasks();
        Assert.Null(game.Dialog);
        Assert.Equal((9, QuarryMethod.Benches, AccessPolicy.Manual, false), (game.Saved.Width, game.Saved.Method, game.Saved.Access, game.Saved.ShowBoundary));
        // Applying starts a new plan at once, so the HUD is back to calculating.
        Assert.Equal(Game.L("calculating-area", 196), game.Hud);
        game.Settle();
        Assert.Matches(Game.Like("manual-estimate"), game.Chat);
        Assert.Matches(Game.Like("status-resource-manual"), game.HudLines[0]);
    }

    [Fact]
    public void CancelClosesWithNothingChanged()
    {
        using var game = new Game().Planned();
        // Captures the raw file text so any rewrite, even with equal values, would show.
        var (hud, saved) = (game.Hud, File.ReadAllText(Path.Combine(game.Folder, "ModConfig", "quarryguide.json")));
        var dialog = Open(game);
        dialog.GetDropDown("depth").Select("12");
        dialog.GetButton("cancel").Click();
        game.Api.Event.RunMainThreadTasks();
        Assert.Null(game.Dialog);
        Assert.Equal((saved, hud), (File.ReadAllText(Path.Combine(game.Folder, "ModConfig", "quarryguide.json")), game.Hud));
    }

    [Fact]
    public void NewQuarryStartsAtTheBlockAimedAtOpeningAndUndoTakesBackAnExtension()
    {
        using var game = new Game().Planned();
        // With no extension made yet, there is nothing to undo.
        Assert.False(Open(game).GetButton("undo").Enabled);
        // A second alt-F9 closes the dialog before aiming.
        game.Key(alt: true);
        game.Aim(516, 99, 512, "east");
        game.Key();
        game.Settle();
        Open(game).GetButton("undo").Click();
        game.Api.Event.RunMainThreadTasks();
        game.Settle();
        Assert.Equal(Game.L("area-status", 196, 16000), game.HudLines[2]);
        // The aim at the moment the dialog opens is the one Restart uses, even though it changes
        // before the click.
        game.Aim(514, 100, 514);
        var dialog = Open(game);
        game.Aim(512, 100, 512);
        dialog.GetButton("restart").Click();
        game.Api.Event.RunMainThreadTasks();
        game.Settle();
        // At x 517 the block is three from the opening aim at 514 and five from the later 512 aim,
        // so it ties the restarted area to the earlier aim.
        Assert.Contains(new BlockPos(517, 100, 514), game.Api.World.Highlights.Values.Single().Blocks);
    }
}
